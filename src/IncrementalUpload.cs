using System.Collections.Generic;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Uploads local changes (a change set) to the online tree already linked: the tree, its id and
    /// its mappings stay; the mappings of the new items are added.
    /// </summary>
    internal class IncrementalUpload : ProjectUpload
    {
        internal IncrementalUpload(Project project, string extraDataZipFile, List<MediaUploaded> mediasLocalPathes)
            : base(project, extraDataZipFile, mediasLocalPathes)
        {
            this.schemaType = SchemaType.Incremental;
            syncState.TaskType = SyncType.IncrementalSync;
        }

        /// <summary>
        /// Nothing was imported: the tree id stays, and the session is ended by EndIncrementalSync.
        /// </summary>
        protected override void ChangesUploaded()
        {
        }

        /// <summary>
        /// The existing mappings are kept.
        /// </summary>
        protected override void PrepareImport()
        {
        }

        /// <summary>
        /// Ends the incremental session the download began.
        /// </summary>
        internal void EndIncrementalSync()
        {
            SyncStatus status = syncManager.EndIncrementalSync(syncState.SyncId);
            SyncLog.AddLogEntry($"Incremental sync {syncState.SyncId} ended: {status?.State}");
        }
    }
}
