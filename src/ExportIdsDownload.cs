/*
 * Runs the person-ID export as a ProjectDownload. The constructor records the tree name and sets
 * the task type to ExportPersonsIDs. BeginDownload asks the sync manager to start the export and
 * then announces the start. TransformData reads the downloaded file into projectData, and
 * EndDownload does nothing.
 */
using System;
using FTM.Services;
using FTM.Shared;
using Sync.ATM3.JSON;

namespace FTM.Sync.Manager
{
    class ExportIdsDownload : ProjectDownload
    {
        private MemberTreeAttributes _treeInfo;

        internal ExportIdsDownload(MemberTreeAttributes treeInfo, string ftmTreeName)
        {
            _treeInfo = treeInfo;
            this.ProjectName = ftmTreeName;
            syncState.TaskType = SyncType.ExportPersonsIDs;
        }

        protected override void BeginDownload()
        {
            downloadState = DownloadState.Begin;

            syncManager.BeginExportIds(syncState.SyncId, this.ProjectName);

            // The start time is stamped only after BeginExportIds returns, just before
            // OnSyncStarted receives the state.
            this.syncState.SyncStart = DateTime.Now;
            syncManager.OnSyncStarted(this.syncState);
        }

        protected override void DownloadChanges()
        {
            base.DownloadChanges();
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
