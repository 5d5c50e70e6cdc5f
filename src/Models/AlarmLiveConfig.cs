using System;
namespace ZENVIRIX.MAUIMobile.Models
{
    // server -> client, returned from GET /api/alarms/live
    public class AlarmLiveConfig
    {
        /// <summary>
        /// The hub URL comes from the server at run time, so the client never hard-codes where live
        /// alarms are pushed from.
        /// </summary>
        public string SignalRHubUrl { get; set; }
        public Guid ClientId { get; set; }
    }
}
