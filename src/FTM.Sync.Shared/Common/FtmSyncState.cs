using System;
using System.Text.Json.Serialization;
using FTM.Services;
using FTM.Shared;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// The sync state of a local tree: its link to the online tree, the running task and its status.
    /// </summary>
    public class FtmSyncState
    {
        public Guid SyncId { get; set; }

        public Guid FileId { get; set; }

        public Guid FtmId { get; set; }

        public long TreeId { get; set; }

        public string TreeName { get; set; }

        public int TreeRights { get; set; }

        public int LocaleId { get; set; }

        public DateTime TreeModified { get; set; }

        public DateTime SyncStart { get; set; }

        public DateTime SyncEnd { get; set; }

        public DateTime LastSync { get; set; }

        public bool IsSyncing { get; set; }

        public SyncType TaskType { get; set; }

        public HintsSyncState HintsSyncState { get; set; }

        public SyncStatus Status { get; set; }

        /// <summary>
        /// The state held in <see cref="Status"/>.
        /// </summary>
        [JsonIgnore]
        public SyncState State
        {
            get { return Status?.State ?? SyncState.NotSet; }
            set { (Status ??= new SyncStatus { TreeId = TreeId }).State = value; }
        }

        /// <summary>
        /// The project file a task uploads.
        /// </summary>
        public string ProjectFile { get; set; }

        /// <summary>
        /// The file a task downloaded.
        /// </summary>
        public string DownloadFile { get; set; }
    }

    /// <summary>
    /// Payload of SyncManager.StatusChanged: the task's state and the error that ended it, if any.
    /// </summary>
    public class FtmSyncStatus
    {
        public FtmSyncStatus(FtmSyncState syncState, Exception error)
        {
            SyncState = syncState;
            Error = error;
        }

        public FtmSyncState SyncState { get; }

        public Exception Error { get; }
    }

    /// <summary>
    /// Result of a download or media task: its state (the downloaded file is in DownloadFile) and
    /// the project read, or null when the task failed.
    /// </summary>
    public class FtmSyncProject
    {
        public FtmSyncProject(FtmSyncState syncState, FTM.Sync.Data.Project project)
        {
            SyncState = syncState;
            Project = project;
        }

        public FtmSyncState SyncState { get; }

        public FTM.Sync.Data.Project Project { get; }
    }

    /// <summary>
    /// What the user chose for a new online tree.
    /// </summary>
    public class SyncImportOptions
    {
        public string FtmFilename { get; set; }

        public string TreeName { get; set; }

        public int TreeRights { get; set; }

        public bool ExcludeInSearch { get; set; }
    }
}
