using Microsoft.Maui.Storage;
using Microsoft.ML.OnnxRuntime;

namespace ZENVIRIX.MAUIMobile.Services
{
    /// <summary>
    /// Gates the ONNX Runtime NNAPI execution provider (hardware offload for model scoring).
    /// A pending flag is persisted once the provider has been appended and is cleared by
    /// <see cref="Succeeded"/> after a completed run. On this platform NNAPI is never
    /// allowed, so scoring stays on the CPU.
    /// </summary>
    public static class OnnxNnapi
    {
        private const string PendingKey = "Onnx.NnapiPending";
        private const string DisabledKey = "Onnx.NnapiDisabled";

        /// <summary>
        /// Cached for the rest of the process, so a change to the preferences only takes effect
        /// after a restart.
        /// </summary>
        private static bool? _allowed;

        /// <summary>
        /// True when this app launch may attempt NNAPI. Evaluated once per launch.
        /// </summary>
        public static bool Allowed => _allowed ??= Evaluate();

        private static bool Evaluate()
        {
            // NNAPI is not available on this platform; stay on CPU.
            return false;
        }

        /// <summary>
        /// Appends NNAPI to <paramref name="opts"/> and then persists the pending flag.
        /// Returns true only if the provider was actually registered; a throw here
        /// (provider missing, SDK mismatch) degrades to CPU rather than crashing.
        /// </summary>
        public static bool TryAppend(SessionOptions opts)
        {
            if (!Allowed)
            {
                return false;
            }
            try
            {
                // The flag is written only after this succeeds. A throw returns false and leaves
                // no pending marker.
                opts.AppendExecutionProvider_Nnapi(NnapiFlags.NNAPI_FLAG_USE_NONE);
            }
            catch (Exception) // provider registration can throw inline (missing lib, SDK mismatch)
            {
                return false;
            }
            // Stays set until Succeeded clears it, so a session that never completes a run leaves
            // the flag behind for the next launch.
            Preferences.Set(PendingKey, true);
            return true;
        }

        /// <summary>
        /// Call once a run through an NNAPI session has completed. Clears the pending flag.
        /// </summary>
        public static void Succeeded() => Preferences.Remove(PendingKey);
    }
}
