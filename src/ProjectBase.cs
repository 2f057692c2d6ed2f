using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Base of the upload tasks: the sync state they work on and the failure handling they share.
    /// </summary>
    internal abstract class ProjectBase
    {
        protected FtmSyncState syncState;
        protected SyncManager syncManager;

        protected ProjectBase()
        {
            syncManager = SyncManager.Instance;
            syncState = syncManager.GetTaskState();
        }

        /// <summary>
        /// Path of the project file written for this task: "{projectId}_{TaskType}.xml" in the shared
        /// temp folder, so the clean-up by project id finds it.
        /// </summary>
        protected string CreateFile(string projectId)
        {
            string name = Guid.TryParse(projectId, out Guid id) ? id.ToString("D") : projectId;
            return FileUtils.CreateTempFile($"{name}_{syncState.TaskType}", ".xml", true);
        }

        /// <summary>
        /// The files of the project's new media items (not online yet, numeric local id), for the
        /// media uploader to store before the records are sent.
        /// </summary>
        internal static List<MediaUploaded> NewMediaFiles(Project project)
        {
            return project?.Artifacts
                .Where(a => a.Operation == OperationType.ModifyOnServer && string.IsNullOrEmpty(a.AmtId) && !string.IsNullOrEmpty(a.FileName))
                .Select(a => int.TryParse(string.IsNullOrEmpty(a.ClientId) ? a.Id : a.ClientId, out int id) ? new MediaUploaded { Id = id, Path = a.FileName } : null)
                .Where(m => m != null).ToList();
        }

        /// <summary>
        /// Records a failed task in the state (and in the sync database when one is open) and raises
        /// the manager's status event with the error.
        /// </summary>
        protected void AbortProcess(Exception exc, Guid monitorId)
        {
            SyncLog.AddLogEntry(exc, $"{syncState.TaskType} {monitorId} failed");
            syncState.Status = syncState.Status ?? new SyncStatus();
            syncState.Status.State = SyncState.Failed;
            syncState.Status.TreeId = syncState.TreeId;
            syncState.Status.ErrorDetails = exc.Message;
            syncManager.Error = exc;
            try
            {
                if (syncManager.IsSyncDataBaseExists())
                {
                    syncManager.UpdateState(syncState.Status, true);
                }
            }
            finally
            {
                syncManager.OnStatusChanged(new FtmSyncStatus(syncState, exc));
            }
        }
    }
}
