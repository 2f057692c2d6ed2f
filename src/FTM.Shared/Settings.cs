using System.IO;
using FTM.Sync.Shared;

namespace FTM.Shared
{
    /// <summary>
    /// Application settings shared by the sync code, the online stand-in and the host.
    /// </summary>
    public class Settings
    {
        public static Settings Default { get; } = new Settings();

        public SyncValidateState SyncValidateState { get; set; } = SyncValidateState.NotSet;

        public SyncValidateErrorType SyncValidateError { get; set; } = SyncValidateErrorType.NoFault;

        public bool SyncDoFullIncrementalSync { get; set; }

        /// <summary>
        /// The signed-in user id; null or empty means logged out.
        /// </summary>
        public string OnlineUser { get; set; }

        public string OnlineStoreFolder { get; set; } = Path.Combine(Path.GetTempPath(), "SyncManager", "OnlineStore");

        /// <summary>
        /// Loopback port of the online stand-in; 0 picks a free one.
        /// </summary>
        public int OnlineServicePort { get; set; }

        public string FtmApplicationDataFolder { get; set; } = Path.Combine(Path.GetTempPath(), "SyncManager", "AppData");

        public string SharedTempFolder { get; set; } = Path.Combine(Path.GetTempPath(), "SyncManager", "Temp");
    }
}
