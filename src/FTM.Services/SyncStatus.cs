namespace FTM.Services
{
    /// <summary>
    /// State of a sync job or of the local sync; stored as an int in the sync state.
    /// </summary>
    public enum SyncState
    {
        NotSet = 0,
        Processing,
        Complete,
        Synchronized,
        // The state row a finished sync leaves (SetSyncState) reads back as Synchronized.
        Success = Synchronized,
        Failed
    }

    /// <summary>
    /// Status of a sync job as the service reports it.
    /// </summary>
    public class SyncStatus
    {
        public SyncState State { get; set; }

        public long TreeId { get; set; }

        public int ErrorCode { get; set; }

        public string ErrorDetails { get; set; }
    }
}
