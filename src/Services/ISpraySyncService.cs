using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services
{
    /// <summary>
    /// Per-session uploader for the Spray Assistant.
    /// Contract for sending a finished spray session and its fixes; true means the upload
    /// succeeded.
    /// </summary>
    public interface ISpraySyncService
    {
        /// <summary>
        /// Returns false on failure instead of throwing, so the caller decides whether to keep the
        /// session and retry.
        /// </summary>
        Task<bool> TryUploadAsync(SpraySessionRecord session, IReadOnlyList<SprayFixRecord> fixes);
    }

    public class NotImplementedSpraySyncService : ISpraySyncService
    {
        /// <summary>
        /// Always reports failure without touching the session or fixes, so callers must keep their
        /// local data.
        /// </summary>
        public Task<bool> TryUploadAsync(SpraySessionRecord session, IReadOnlyList<SprayFixRecord> fixes)
            => Task.FromResult(false);
    }
}
