/*
 * Declares a GPS source with an async start that returns a bool, a synchronous stop, and events
 * for SprayGpsFix values and status strings.
 */
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services
{
    public interface IGpsSource
    {
        event EventHandler<SprayGpsFix> FixReceived;
        event EventHandler<string> StatusChanged;
        Task<bool> StartAsync();
        void Stop();
    }
}
