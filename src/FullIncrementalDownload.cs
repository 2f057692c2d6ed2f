/*
 * Adapts the project download to a full incremental sync. Beginning asks the sync manager to start
 * the sync and then announces it, and the transform step parses the downloaded file with the
 * inherited schema type.
 */
using System;

using FTM.Sync.Data;
using FTM.Sync.Manager;
using FTM.Shared;

namespace FTM.Sync.Manager

{
    internal class FullIncrementalDownload : ProjectDownload
    {
        internal FullIncrementalDownload() : base ()
        {
            syncState.TaskType = SyncType.SyncFullIncrementalDownload;
        }

        protected override void BeginDownload()
        {
            downloadState = DownloadState.Begin;
            // The file id and start time are stored before OnSyncStarted runs, so the announced
            // state already carries both.
            syncState.FileId = syncManager.BeginFullIncrementalSync(syncState.SyncId, ProjectName);
            syncState.SyncStart = DateTime.Now;
            syncManager.OnSyncStarted(syncState);
        }

        protected override void EndDownload()
        {
        }

        protected override void TransformData()
        {
            downloadState = DownloadState.Transform;
            projectData = syncManager.ReadProject(schemaType, syncState.DownloadFile);
        }
    }
}
