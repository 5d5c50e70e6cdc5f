using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services
{
    /// <summary>
    /// Per-session uploader for the Spray Assistant.
    /// </summary>
    public interface ISpraySyncService
    {
        /// <summary>
        /// Returns false on failure instead of throwing, so the caller decides whether to keep the
        /// session and retry.
        /// </summary>
        Task<bool> TryUploadAsync(SpraySessionRecord session, IReadOnlyList<SprayFixRecord> fixes);
    }
}
