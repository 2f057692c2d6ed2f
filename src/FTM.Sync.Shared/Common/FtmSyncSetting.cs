namespace FTM.Sync.Shared
{
    /// <summary>
    /// The per-tree sync settings kept in the Sync_ settings table (one row per property, by name).
    /// </summary>
    public class FtmSyncSetting
    {
        public bool AutoUpdate { get; set; }

        public bool IncludePrivateFacts { get; set; }

        public bool IncludePrivateNotes { get; set; }

        public bool IsRunningInPortableMode { get; set; }

        public bool WasMigratedFrom2012 { get; set; }

        public string CustomMachineName { get; set; }

        public string LastFtmFilePath { get; set; }

        public string LastOpenedOnMachine { get; set; }

        public string TemporaryImageMediaID { get; set; }

        /// <summary>
        /// Server time (invariant text) at which the running upload started; empty when none runs.
        /// </summary>
        public string StartUpdateByAncServerTime { get; set; }

        /// <summary>
        /// Server time (invariant text) up to which a failed upload may have written.
        /// </summary>
        public string CrashUpdateByAncServerTime { get; set; }

        /// <summary>
        /// Id (a Guid) of the current upload session.
        /// </summary>
        public string FTMSyncID { get; set; }

        public string SyncErrorLogID { get; set; }
    }
}
