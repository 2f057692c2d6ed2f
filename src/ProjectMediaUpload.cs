using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Manager.Tasks;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using WebServiceProxies.API3.ServiceProvider;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Sends only the media of a project (deleted, changed and new media records, the files of the
    /// new ones, and the media lists of citations whose media changed) to the linked
    /// online tree; persons, sources and the mappings of other items are left alone.
    /// </summary>
    internal class ProjectMediaUpload : ProjectUpload
    {
        internal ProjectMediaUpload(Project project)
            : base(project, null, NewMediaFiles(project))
        {
            syncState.TaskType = SyncType.MediaExport;
        }

        internal new void DoUpload(object data)
        {
            UploadProject();
            syncManager.OnMediaUploaded(new FtmSyncProject(syncState, projectData));
        }

        /// <summary>
        /// No project file and no new upload session: the media go to the tree already linked.
        /// </summary>
        protected override void PrepareData()
        {
            uploadState = UploadState.Transform;
            projectData.AmtId = syncState.TreeId > 0 ? syncState.TreeId.ToString() : null;
        }

        protected override void PushChanges()
        {
            syncManager.OnUploadFileStarted(syncState);
            uploadState = UploadState.Upload;
            UploadMediaFiles();
            AP3TreesDataWriter writer = new AP3TreesDataWriter(SchemaType.ProjectPackage);
            writer.Project = projectData;
            writer.SetTreeID(syncState.TreeId);
            new ProjectUploaderMedia(projectData, syncManager, writer).Upload(MediasLocalPathes, 50);
            writer.UpdateProject(null, ref projectData);
            // Citations whose media changed carry their media list online (as in the tree upload, with their other changes).
            writer.ClearIndex();
            for (var request = writer.ModifyPersonCitations(projectData.People, null); request != null; request = writer.ModifyPersonCitations(projectData.People, null))
            {
                if (new UpdateContainerProvider(request).SendRequest()?.Errors?.Any() != false)
                    SyncLog.AddLogEntry("Error updating the media of citations: " + request.ToJson());
            }
            syncManager.OnUploadFileCompleted(syncState);
            uploadState = UploadState.Process;
        }

        /// <summary>
        /// Stores online the files of the new media items, so that the media uploader attaches them; a
        /// file that cannot be stored goes to MediaFilesErrors.
        /// </summary>
        private void UploadMediaFiles()
        {
            var failed = new List<Tuple<int, Exception>>();
            MediaFilesErrors.Clear();
            API3MediaFilesUploader.Instance.ProcessUploadMediaToAncestry(ref projectData, MediasLocalPathes, failed, new Dictionary<string, string>(),
                id => syncManager.IgnoreUnsupportedMedia(id), MAX_TASK_COUNT, MAX_FAIL_COUNT);
            foreach (var item in failed)
            {
                MediaFilesErrors[item.Item1] = Tuple.Create(item.Item2, MediasLocalPathes.First(m => m.Id == item.Item1).Path);
            }
        }

        protected override void PrepareImport()
        {
        }

        /// <summary>
        /// The media item mappings were imported by the media uploader; the media references are imported here.
        /// </summary>
        protected override void ImportMappings()
        {
            uploadState = UploadState.Import;
            syncManager.ImportMediaReferenceMappings(projectData);
            MappingsImported = true;
        }

        /// <summary>
        /// Records the online version after the upload so it is not taken for an online change.
        /// </summary>
        protected override void UploadComplete()
        {
            uploadState = UploadState.Complete;
            syncState.Status.State = SyncState.Synchronized;
            syncManager.UpdateOnlineTreeModified(syncState);
        }

        /// <summary>
        /// Removes a temporary media item from the online tree; true when the service reports no error.
        /// </summary>
        internal bool RemoveTempMediaByAmtID(string tempMediaAMTId)
        {
            if (string.IsNullOrEmpty(tempMediaAMTId) || syncState.TreeId <= 0)
                return false;
            try
            {
                var request = new API3UpdateContainerRequest
                {
                    Container = new Container
                    {
                        Media = new List<Media>
                        {
                            new Media
                            {
                                Us = EntityBase.UsEnum.Remove,
                                Tgid = GidHelper.GenerateTreeGID(syncState.TreeId),
                                Mid = tempMediaAMTId
                            }
                        }
                    }
                };
                var result = new UpdateContainerProvider(request).SendRequest();
                if (result == null || (result.Errors?.Any() ?? false))
                {
                    SyncLog.AddLogEntry($"Error removing temp media {tempMediaAMTId}: {result?.ToJson() ?? string.Empty}");
                    return false;
                }
                var settings = syncManager.GetSettings();
                if (settings != null && settings.TemporaryImageMediaID == tempMediaAMTId)
                {
                    settings.TemporaryImageMediaID = string.Empty;
                    syncManager.SetSetting(settings);
                }
                return true;
            }
            catch (Exception exc)
            {
                SyncLog.AddLogEntry(exc, $"Can't remove temp media {tempMediaAMTId}");
                return false;
            }
        }
    }
}
