using System;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Download task: starts a server job, waits for its file, reads it as project data and hands it
    /// back. Used as is for the bulk download of a whole online tree; the other downloads derive from it.
    /// </summary>
    internal class ProjectDownload
    {
        protected enum DownloadState
        {
            Begin,
            Process,
            Download,
            Transform
        }

        protected FtmSyncState syncState;
        protected SyncManager syncManager;
        protected DownloadState downloadState;
        protected SchemaType schemaType;
        protected Project projectData;

        // The file id held before BeginDownload; a Begin that hands out a new one names the server job by it.
        private readonly Guid startFileId;

        internal string ProjectName { get; set; }

        /// <summary>
        /// A download of the tree linked to the open sync database.
        /// </summary>
        internal ProjectDownload()
        {
            syncManager = SyncManager.Instance;
            syncState = syncManager.GetTaskState();
            startFileId = syncState.FileId;
            schemaType = SchemaType.Incremental;
            projectData = new Project
            {
                Id = syncState.FtmId.ToString("D"),
                AmtId = syncState.TreeId > 0 ? syncState.TreeId.ToString() : null
            };
        }

        /// <summary>
        /// The bulk download of an online tree into a new local tree.
        /// </summary>
        internal ProjectDownload(long treeId, string treeName)
        {
            syncManager = SyncManager.Instance;
            syncState = new FtmSyncState
            {
                TreeId = treeId,
                TreeName = treeName,
                TaskType = SyncType.Download,
                Status = new SyncStatus { TreeId = treeId }
            };
            ProjectName = treeName;
            schemaType = SchemaType.API3;
            projectData = new Project { AmtId = treeId.ToString() };
        }

        internal void DoDownload(object data)
        {
            syncManager.OnDownloadComplete(DownloadProject());
        }

        /// <summary>
        /// Runs the steps in order. A failure aborts the server session and is recorded in the
        /// returned state (Status Failed, no project).
        /// </summary>
        internal FtmSyncProject DownloadProject()
        {
            try
            {
                BeginDownload();
                DownloadChanges();
                TransformData();
                EndDownload();
            }
            catch (Exception exc)
            {
                SyncLog.AddLogEntry(exc, $"Download failed in step {downloadState} ({syncState.TaskType}, tree {syncState.TreeId})");
                syncState.Status = syncState.Status ?? new SyncStatus();
                syncState.Status.State = SyncState.Failed;
                syncState.Status.ErrorDetails = exc.Message;
                syncManager.Error = exc;
                try
                {
                    syncManager.AbortSync(syncState.SyncId);
                }
                catch (Exception abortExc)
                {
                    SyncLog.AddLogEntry(abortExc, "AbortSync after a failed download");
                }
                syncManager.OnStatusChanged(new FtmSyncStatus(syncState, exc));
                return new FtmSyncProject(syncState, null);
            }
            return new FtmSyncProject(syncState, projectData);
        }

        protected virtual void BeginDownload()
        {
            downloadState = DownloadState.Begin;
            syncState.SyncId = syncManager.BeginSyncExport(syncState.TreeId, ProjectName);
            syncState.SyncStart = DateTime.Now;
            syncManager.OnSyncStarted(syncState);
        }

        /// <summary>
        /// Waits for the server job to finish and downloads its file into syncState.DownloadFile.
        /// </summary>
        protected virtual void DownloadChanges()
        {
            downloadState = DownloadState.Process;
            syncManager.OnDownloadStarting(syncState);
            Guid jobId = syncState.FileId != startFileId ? syncState.FileId : syncState.SyncId;

            var monitor = new ProcessMonitor();
            monitor.SyncStatusUpdated += (sender, e) => syncManager.OnAmtRequestProcessingChanged(e.Data);
            syncState.Status = monitor.MonitorStatus(jobId);

            downloadState = DownloadState.Download;
            syncState.DownloadFile = new FileDownload().DownloadDataFile(jobId, syncState);
        }

        protected virtual void TransformData()
        {
            downloadState = DownloadState.Transform;
            projectData = syncManager.ReadProject(schemaType, syncState.DownloadFile);
        }

        /// <summary>
        /// Ends the export session and records the online version the new local tree is in step with.
        /// </summary>
        protected virtual void EndDownload()
        {
            syncManager.EndSyncExport(syncState.SyncId);
            MemberTreeAttributes tree = syncManager.GetSyncAttributes(syncState.TreeId, true);
            if (tree != null)
            {
                syncState.TreeModified = DateTime.SpecifyKind(tree.DateModified, DateTimeKind.Utc);
            }
            syncState.LastSync = DateTime.UtcNow;
        }
    }
}
