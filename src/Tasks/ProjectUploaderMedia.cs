/*
 * Pushes a project's media artifacts to the remote tree service in three passes, then gives the
 * writer a map from client ids to remote ids. Upload runs Delete, Add and Update in that order.
 * Delete sends batched removals and picks out the artifacts marked ModifyOnServer. Add sends those
 * through the writer's request builder, and Update sends the AddNew artifacts the same way. One
 * running synced count is passed through all three passes so that a single progress bar, sized in
 * Delete, covers them all, while a failed batch in Add is retried item by item and can abort the
 * sync with an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;

// ReSharper disable LoopCanBeConvertedToQuery

namespace FTM.Sync.Manager.Tasks
{
    internal class ProjectUploaderMedia
    {
        private readonly Project _project;

        private readonly SyncManager _syncManager;

        /// <summary>
        /// Builds the create/modify media requests one batch per call; its index is cleared before
        /// each pass, and it receives the id map at the end of Upload.
        /// </summary>
        private readonly AP3TreesDataWriter _writer;

        public ProjectUploaderMedia(Project project, SyncManager syncManager, AP3TreesDataWriter writer)
        {
            this._project = project;
            this._syncManager = syncManager;
            this._writer = writer;
        }

        /// <summary>
        /// mediaLocalPathes is only used for its count. When it is null or empty, the
        /// ModifyOnServer selection and the Add pass are skipped, but deletions and the AddNew pass
        /// still run. numberItemsInRequest sets the batch size for deletions only.
        /// </summary>
        internal void Upload(List<MediaUploaded> mediaLocalPathes, int numberItemsInRequest)
        {
            var state = this._syncManager.GetCurrentState();

            int? mediaUploadedCount = mediaLocalPathes?.Count;
            // The returned list holds the ModifyOnServer artifacts, or null when nothing was
            // uploaded, and it is what Add sends. The out list holds the AddNew artifacts and goes
            // to Update.
            var projectArtifactsToAdd = this.Delete(
                mediaUploadedCount ?? 0, 
                numberItemsInRequest, 
                state,
                out var projectArtifactsToChange,
                out var totalSyncMedias,
                out var syncedMedias);

            // Add returns the synced count after its requests, so Update continues the same
            // progress numbering.
            syncedMedias = this.Add(
                mediaUploadedCount ?? 0,
                projectArtifactsToAdd,
                syncedMedias,
                totalSyncMedias);

            this.Update(
                projectArtifactsToChange, 
                syncedMedias, 
                totalSyncMedias);

            //update ArtifacIDsMapping
            //update Sync.Data artifactId with media Id
            var dictionary = new Dictionary<string, string>();

            // Built after all three passes, so AmtId values set during them are included. Blank
            // client ids are skipped, and for a duplicate client id the first artifact's AmtId
            // wins.
            foreach (var mediaInProject in this._project.Artifacts)
            {
                if (string.IsNullOrWhiteSpace(mediaInProject.ClientId)) continue;
                if (!dictionary.ContainsKey(mediaInProject.ClientId))
                    dictionary.Add(mediaInProject.ClientId, mediaInProject.AmtId);
            }

            this._writer.MediaIDAmt = dictionary;
            this._syncManager.OnCurrentProgressIsMargee(GlobalStrings.UploadingDataToAncestry);
        }

        private List<Artifact> Delete(
        int mediaUploadedCount,
        int numberItemsInRequest, 
        FtmSyncState state,
        out List<Artifact> projectArtifactsToChange,
        out int totalSyncMedia, 
        out int syncedMedia)
        {
            var number = 0;

            this._syncManager.OnCurrentProgressIsMargee(GlobalStrings.UploadingDataToAncestry);

            // find artifacts we need to delete
            List<Artifact> projectArtifactsWithOpUpdate = null;

            var projectArtifactsToDelete = this._project.Artifacts.Where(
                x => x.Operation == OperationType.DeleteOnServer).ToList();

            projectArtifactsToChange = this._project
                .Artifacts
                .Where(x => x.Operation == OperationType.AddNew)
                .ToList();

            // Without uploaded media this list stays null; Add never reads it in that case because
            // it checks the same count.
            if (mediaUploadedCount > 0)
            {
                // we can only change media that were already exist on AMT side.
                projectArtifactsWithOpUpdate = this._project.Artifacts.Where(x =>
                        {
                            if (x.Operation != OperationType.ModifyOnServer) return false;
                            if (string.IsNullOrEmpty(x.AmtId)) return false;
                            return !Equals(x.AmtId, Guid.Empty.ToString());
                        })
                        .ToList();
            }

            var deleteRequests = new List<API3UpdateContainerRequest>();
            var requestDelete = new API3UpdateContainerRequest()
            {
                Container = new Container()
                {
                    Media = new List<Media>()
                }
            };

            // The total covers all three passes: for example, 2 to modify, 3 to delete and 5 new
            // give 10.
            totalSyncMedia = (projectArtifactsWithOpUpdate?.Count ?? 0) + projectArtifactsToDelete.Count + projectArtifactsToChange.Count;
            syncedMedia = 0;
            this._syncManager.OnCurrentProgressIsBlock(
                string.Format(GlobalStrings.SyncMediaFormatter, syncedMedia, totalSyncMedia),
                totalSyncMedia);

            // Each removal names the tree GID built from the current state's TreeId and the
            // artifact's remote id.
            foreach (var mediaToDelete in projectArtifactsToDelete)
            {
                var data = new Media()
                {
                    Us = EntityBase.UsEnum.Remove,
                    Tgid = GidHelper.GenerateTreeGID(state.TreeId),
                    Mid = mediaToDelete.AmtId
                };

                requestDelete.Container.Media.Add(data);
                number++;
                // Batches fill up to numberItemsInRequest. With a size of 3 and 7 deletions, two
                // requests of 3 are closed here and the last 1 is added after the loop. A size of
                // 0 or less is never matched, so every deletion lands in one request.
                if (number != numberItemsInRequest)
                    continue;

                deleteRequests.Add(requestDelete);
                number = 0;
                requestDelete = new API3UpdateContainerRequest()
                {
                    Container = new Container()
                    {
                        Media = new List<Media>()
                    }
                };
            }

            if (requestDelete.Container.Media.Count > 0)
                deleteRequests.Add(requestDelete);

            foreach (var deleteRequest in deleteRequests)
            {
                var provider = new WebServiceProxies.API3.ServiceProvider.UpdateContainerProvider(deleteRequest);
                // The count is advanced and reported before the send, so progress shows the batch
                // in flight; delete responses are not checked.
                syncedMedia = syncedMedia + deleteRequest.Container.Media.Count;
                this._syncManager.OnCurrentProgressChanged(
                    string.Format(GlobalStrings.SyncMediaFormatter, syncedMedia, totalSyncMedia),
                    syncedMedia);
                provider.SendRequest();
            }

            return projectArtifactsWithOpUpdate;
        }

        /// <summary>
        /// The writer yields one request per call until it returns null. Returns the synced count
        /// advanced by every media sent.
        /// </summary>
        private int Add(
            int mediaUploadedCount,
            List<Artifact> projectArtifactsToAdd,
            int syncedMedia,
            int totalSyncMedia)
        {
            if (mediaUploadedCount > 0)
            {
                // Resets the writer's position so CreateOrModifyMediaRequest starts from the
                // beginning of the list.
                this._writer.ClearIndex();
                var request = this._writer.CreateOrModifyMediaRequest(projectArtifactsToAdd);

                var hasError = false;
                for (; request != null; request = this._writer.CreateOrModifyMediaRequest(projectArtifactsToAdd))
                {
                    var requestProvider = new WebServiceProxies.API3.ServiceProvider.UpdateContainerProvider(request);
                    syncedMedia += request.Container.Media.Count;

                    this._syncManager.OnCurrentProgressChanged(
                        string.Format(GlobalStrings.SyncMediaFormatter, syncedMedia, totalSyncMedia),
                        syncedMedia);

                    UpdateContainerResponse response = null;

                    try
                    {
                        response = requestProvider.SendRequest();
                    }
                    catch (Exception)
                    {
                        // Inside this catch, response is still null, and null compared with 0 is
                        // unequal. So every exception logs the request with an empty response,
                        // then falls through to the one-by-one retry.
                        if (response?.AddMediaResponse?.ErrorCode != 0)
                            this.Log(request, response, "Error attaching Media to Tree (1)");

                        // An error occurred while attaching the file
                        response = null;
                    }

                    // Everything is Okay, Continue with the next attach
                    if (response?.AddMediaResponse?.ErrorCode == 0) continue;

                    // An error occurred while attaching the file
                    if ((response?.AddMediaResponse?.ErrorCode ?? 0) != 0)
                        this.Log(request, response, "Error attaching Media to Tree (2)");

                    // A non-zero code, a missing response or an exception all reach here. Only a
                    // failed cleanup inside the item-by-item retry returns true.
                    hasError = this.OnErrorAttachingMedia(request);
                    if (hasError)
                        // error message alreay print on OnErrorAttachingMedia!
                        break;
                }

                // Throwing skips the artifact mapping import below.
                if (hasError)
                {
                    // stop the sync !
                    throw new Exception("Media attach to Tree Error");
                }

                SyncLog.AddLogEntry("Start importing Artifact mapping data", null);
                // Reached only when every batch either succeeded or was handled item by item
                // without a failed cleanup.
                this._syncManager.ImportArtifactMapping(projectArtifactsToAdd, DateTime.UtcNow, DateTime.UtcNow);
                SyncLog.AddLogEntry($"Finish importing Artifact mapping data total items: {projectArtifactsToAdd.Count}", null);
            }

            return syncedMedia;
        }

        /// <summary>
        /// Sends the AddNew artifacts. Unlike Add, it runs even when no media were uploaded, never
        /// retries and never stops: a null response or any listed error is logged and the next
        /// request is sent.
        /// </summary>
        private void Update(List<Artifact> projectArtifactsToChange, int syncedMedia, int totalSyncMedia)
        {
            this._writer.ClearIndex();
            var request = this._writer.CreateOrModifyMediaRequest(projectArtifactsToChange);

            for (; request != null; request = this._writer.CreateOrModifyMediaRequest(projectArtifactsToChange))
            {
                var provider = new WebServiceProxies.API3.ServiceProvider.UpdateContainerProvider(request);
                syncedMedia = syncedMedia + request.Container.Media.Count;
                this._syncManager.OnCurrentProgressChanged(
                    string.Format(GlobalStrings.SyncMediaFormatter, syncedMedia, totalSyncMedia),
                    syncedMedia);

                var result = provider.SendRequest();
                if (result != null && !(result.Errors?.Any() ?? false))
                    continue;
                this.Log(request, result, "Error updating Media");
            }
        }

        /// <summary>
        /// Resends each media of a failed batch on its own. A media that still fails is marked
        /// Delete and a delete request is sent for it. If that delete also fails, the method logs
        /// and returns true at once, leaving the remaining items unchecked. It returns false when
        /// every item either succeeded or was deleted.
        /// </summary>
        private bool OnErrorAttachingMedia(API3UpdateContainerRequest updateMediaRequest)
        {
            SyncLog.AddLogEntry(Guid.NewGuid().ToString() + " Start attaching Media to Tree one by one.", null);
            var errorMessageAlreadyPrinted = false;
            foreach (var media in updateMediaRequest.Container.Media)
            {
                var requestTestOneMedia = new API3UpdateContainerRequest()
                {
                    Container = new Container()
                    {
                        Media = new List<Media>(){ media}
                    }
                };

                var provider = new WebServiceProxies.API3.ServiceProvider.UpdateContainerProvider(requestTestOneMedia);
                UpdateContainerResponse response = null;
                try
                {
                    response = provider.SendRequest();
                }
                catch
                {
                    response = null;
                }

                // If everything is okay , continue.
                if (response?.AddMediaResponse?.ErrorCode == 0) continue;

                // attaching media to tree has error.
                // update use as delete 
                media.Us = EntityBase.UsEnum.Delete;
                // The media object is the same instance held by the failed batch request, so its
                // changed Us value is visible there too.
                var requestDelete = new API3UpdateContainerRequest()
                {
                    Container = new Container()
                    {
                        Media = new List<Media>() { media }
                    }
                };

                var deleteResponse = new WebServiceProxies.API3.ServiceProvider.UpdateContainerProvider(requestDelete).SendRequest();

                // This checks the response's own ErrorCode, not AddMediaResponse's.
                if (deleteResponse == null || deleteResponse.ErrorCode != 0)
                {
                    this.Log(requestDelete, deleteResponse, "Error attaching Media to Tree");
                    errorMessageAlreadyPrinted = true;
                    break;
                }
            }

            return errorMessageAlreadyPrinted;
        }

        /// <summary>
        /// One fresh Guid prefixes both entries so the request and response lines can be paired in
        /// the log; a null request or response is written as empty text.
        /// </summary>
        private void Log(UpdateContainerRequest request,UpdateContainerResponse response, string message)
        {
            var guid = Guid.NewGuid().ToString();

            SyncLog.AddLogEntry($"{guid} {message} request: {request?.ToJson() ?? string.Empty}", null);
            SyncLog.AddLogEntry($"{guid} {message} response: {response?.ToJson() ?? string.Empty}", null);
        }
    }
}
