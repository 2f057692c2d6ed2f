using System;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// Whether this machine and file hold the most recent version of a synced tree.
    /// </summary>
    public class SyncEditLockState
    {
        public bool IsSameMachine { get; set; }

        public bool IsMostRecentVersion { get; set; }

        public string MostRecenbtVersionMachine { get; set; }

        public string MostRecentVersionFilePath { get; set; }

        public DateTime MostRecentVersionDateTime { get; set; }
    }
}
