using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services
{
    /// <summary>
    /// Contract for sending a finished spray session and its fixes; true means the upload
    /// succeeded.
    /// </summary>
    public interface ISpraySyncService
    {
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
