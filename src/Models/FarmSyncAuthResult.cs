/*
 * Authentication result carrying client and user ids, a name, a GUID token with its expiry time,
 * integer role codes and a success flag.
 */
using System;
using System.Collections.Generic;
namespace ZENVIRIX.MAUIMobile.Models
{
    public class FarmSyncAuthResult
    {
        public Guid ClientId { get; set; }
        public long ClientUserId { get; set; }
        public string Name { get; set; } = "";
        public Guid Token { get; set; }
        public DateTime TokenExpiryDate { get; set; }
        public List<int> Roles { get; set; } = new();
        public bool Success { get; set; }
    }
}
