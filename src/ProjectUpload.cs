/*
 * Uploads a local project to the remote tree service in one pass. UploadProject runs PrepareData,
 * PushChanges, PrepareImport, ImportMappings and UploadComplete in that order, and any exception
 * aborts the sync. PushChanges sends a create request, uploads media through the shared
 * API3MediaFilesUploader while relaying its progress, runs the person, media, repository, source
 * and citation uploaders on one shared writer, pushes crop-tag changes, then sends a final update
 * request. syncState and uploadState record how far the steps got. SaveUploadDate then keeps
 * server-time stamps in the settings after a failure, or clears them after success.
 */
using FTM.Sync.Data;
using FTM.Sync.Manager.Tasks;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using FTM.Shared;
using System;
using System.Collections.Generic;
using WebServiceProxies.API3.Exception;
using WebServiceProxies.API3.ServiceProvider;
using System.Linq;
using FTM.Services;

namespace FTM.Sync.Manager
{
    internal class ProjectUpload : ProjectBase
    {
        /// <summary>
        /// Passed with MAX_TASK_COUNT as the last two arguments to the shared media uploader.
        /// </summary>
        internal const int MAX_FAIL_COUNT = 3;
        internal const int MAX_TASK_COUNT = 15;
        /// <summary>
        /// Set the first time a progress count arrives that is not on a threshold, so that extra
        /// report happens once per instance.
        /// </summary>
        private bool _showMediaProgressFromZero = false;
        /// <summary>
        /// Filled from the first update response in PushChanges. SaveUploadDate adds it as
        /// milliseconds to UtcNow. It stays 0 if the upload fails before that point.
        /// </summary>
        private double _msDelta = 0;
        /// <summary>
        /// Stays -1 until the uploader raises NotifyTotalMediaCountToProcess. While it is not
        /// positive, each progress report shows the raw count without a total.
        /// </summary>
        private int _totalMediaToUpload = -1;
        /// <summary>
        /// With a known total, progress is reported only at multiples of this value, at zero and at
        /// the total (see ReachedThreshold).
        /// </summary>
        private int _thresholdMedia = 30;
        /// <summary>
        /// Keyed by media Id, holding the failure and the local path. It is cleared only when a
        /// PushChanges run has media to upload.
        /// </summary>
        public Dictionary<int, Tuple<Exception, string>> MediaFilesErrors { get; } = new Dictionary<int, Tuple<Exception, string>>();
        /// <summary>
        /// Only stores the inputs and fixes the schema and task type. ProjectFile, FtmId and the
        /// tree name are filled later by PrepareData.
        /// </summary>
        internal ProjectUpload(Project project, string extraDataZipFile, List<MediaUploaded> mediasLocalPathes)
        {
            this.projectData = project;
            this.extraDataZipFilePath = extraDataZipFile;
            this.MediasLocalPathes = mediasLocalPathes;
            schemaType = SchemaType.API3;
            uploadState = UploadState.None;
            syncState.TaskType = SyncType.Upload;
        }
        #region Properties

        internal bool MappingsImported { get; set; }
        protected virtual Guid MonitorId
        {
            get { return this.syncState.SyncId; }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Only a SyncImportOptions argument replaces importOptions; anything else leaves it as it
        /// was. OnUploadComplete is reached even after a failure, because UploadProject catches
        /// every exception.
        /// </summary>
        internal void DoUpload(object data)
        {
            if (data != null && data is SyncImportOptions)
            {
                this.importOptions = data as SyncImportOptions;
            }
            this.UploadProject();
            this.syncManager.OnUploadComplete(syncState);
        }

        /// <summary>
        /// The steps depend on each other: PushChanges needs the file and ids from PrepareData, and
        /// ImportMappings must follow the ChangesUploaded call that ends PushChanges.
        /// </summary>
        internal FtmSyncState UploadProject()
        {
            bool isFail = false;
            try
            {
                PrepareData();
                PushChanges();

                PrepareImport();
                ImportMappings();
                UploadComplete();
            }
            catch (Exception exc)
            {
                // The inner catch swallows errors from aborting, so SaveUploadDate still runs and
                // the recover-mode stamps are kept.
                isFail = true;
                try
                {
                    syncManager.AbortSync();
                    AbortProcess(exc, this.MonitorId);
                }
                catch { }
            }
            this.SaveUploadDate(isFail);
            return syncState;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// AmtId is null unless a tree id is positive, e.g. TreeId 0 gives null and 512 gives
        /// "512". The log zip name starts with the local time, e.g. 143005_UploadPrepare.
        /// </summary>
        protected virtual void PrepareData()
        {
            this.uploadState = UploadState.Transform;
            this.projectData.AmtId = syncState.TreeId > 0 ? syncState.TreeId.ToString() : null;
            syncState.ProjectFile = CreateFile(this.projectData.Id);
            syncState.FtmId = new Guid(this.projectData.Id);
            if (string.IsNullOrEmpty(syncState.TreeName))
            {
                syncState.TreeName = projectData.Name;
            }

            syncManager.WriteProject(projectData, schemaType, syncState.ProjectFile);
            var settings = syncManager.GetSettings();
            if (settings != null)
            {
                // A new FTMSyncID is stored for each upload, when settings exist.
                settings.FTMSyncID = Guid.NewGuid().ToString();
                syncManager.SetSetting(settings);
            }
            SyncLog.SaveToZip(syncState.ProjectFile, DateTime.Now.ToString("HHmmss") + "_UploadPrepare");
        }

        /// <summary>
        /// The first request is sent with isCreate true before any media or record upload, so an
        /// error here throws before anything else is sent.
        /// </summary>
        protected virtual void PushChanges()
        {
            syncManager.OnUploadFileStarted(syncState);
            bool isMediaUploadFailed = false;
            uploadState = UploadState.Upload;
            AP3TreesDataWriter writer = new AP3TreesDataWriter(SchemaType.ProjectPackage);
            var currentState = syncManager.GetCurrentState();
            writer.Project = this.projectData;
            writer.SetTreeID(currentState.TreeId);
            Dictionary<string, string> repositories = new Dictionary<string, string>();
            Dictionary<string, string> sources = new Dictionary<string, string>();

            var req = writer.GetUpdateTreeOffRequest(projectData, importOptions, isCreate: true);
            UpdateContainerProvider updateProvider = new UpdateContainerProvider(req);
            var result = updateProvider.SendRequest();

            // Errors at the top level or inside UpdateTreesResponse both count as failure. The
            // request and response are logged under one Guid so the two entries can be matched.
            if (result?.Errors?.Any() == true || result.UpdateTreesResponse?.Errors?.Any() == true)
            {
                Guid guid = Guid.NewGuid();
                SyncLog.AddLogEntry($"{guid.ToString()} Error updating tree service request: {req.ToJson()}");
                SyncLog.AddLogEntry($"{guid.ToString()} Error updating tree service response: {result?.UpdateTreesResponse?.ToJson() ?? result?.ToJson() ?? string.Empty}");
                throw new API3ResponseException(result);
            }
            // If the server gave no time, UtcNow is compared with itself.
            _msDelta = Utils.DetectDifferenceTime(updateProvider.ServerDateTime ?? DateTime.UtcNow, DateTime.UtcNow);

            //update settings
            var settings = syncManager.GetSettings();
            // Both stamps are set to the tree's modified time before media upload. After a
            // failure, SaveUploadDate keeps Start and moves Crash forward.
            settings.StartUpdateByAncServerTime = Utils.ConvertDateTimeToStringInvariant(this.syncState.TreeModified);
            settings.CrashUpdateByAncServerTime = Utils.ConvertDateTimeToStringInvariant(this.syncState.TreeModified);
            syncManager.SetSetting(settings);

            // The same value is handed to every uploader below.
            int commonSuccessRate = 50;

            // Media are uploaded only when the list has entries. Failures are copied into
            // MediaFilesErrors instead of stopping the upload.
            if ((this.MediasLocalPathes?.Count ?? 0) > 0)
            {
                MediaFilesErrors.Clear();
                Dictionary<string, string> medias = new Dictionary<string, string>();
                List<Tuple<int, Exception>> failedMedias = new List<Tuple<int, Exception>>();
                this.ProcessUploadMediaToAncestry(ref this.projectData, this.MediasLocalPathes, failedMedias, medias);
                // write log failed error for media
                if (failedMedias.Count > 0)
                {
                    foreach (var item in failedMedias)
                    {
                        // Only failures whose Id is in MediasLocalPathes are recorded. The first
                        // exception per Id wins, and the path comes from the first matching entry.
                        if (this.MediasLocalPathes.Any(m => m.Id == item.Item1) && !MediaFilesErrors.ContainsKey(item.Item1))
                        {
                            MediaFilesErrors.Add(item.Item1, new Tuple<Exception, string>(item.Item2, this.MediasLocalPathes.First(m => m.Id == item.Item1).Path));
                        }
                    }
                }
            }
            this.syncManager.OnCurrentProgressIsMargee(GlobalStrings.UploadingDataToAncestry);

            // The order is fixed: the three instrumental deletes, cleanup of empty persons, then
            // person Add (which can set isMediaUploadFailed). Media, repositories, sources and
            // citations follow, with the same repositories and sources dictionaries. Person Upload
            // runs last with the media flag.
            ProjectUploaderPerson projectUploaderPerson = new ProjectUploaderPerson(this.projectData, this.syncManager, writer);
            // If InstumentalDeleteMaps is null, each delete gets a null list.
            projectUploaderPerson.InstrumentalEventDelete(this.syncManager.InstumentalDeleteMaps?.EventList, commonSuccessRate);
            projectUploaderPerson.InstrumentalGenderDelete(this.syncManager.InstumentalDeleteMaps?.GenderList, commonSuccessRate);
            projectUploaderPerson.InstrumentalNameDelete(this.syncManager.InstumentalDeleteMaps?.NameList, commonSuccessRate);
            projectUploaderPerson.DeleteFailedEmptyPersons(currentState.TreeId, commonSuccessRate);
            projectUploaderPerson.Add(ref isMediaUploadFailed);
            new ProjectUploaderMedia(this.projectData, this.syncManager, writer).Upload(this.MediasLocalPathes, commonSuccessRate);
            new ProjectUploaderRepositories(this.projectData, this.syncManager, writer).Upload(repositories, commonSuccessRate);
            new ProjectUploaderSources(this.projectData, this.syncManager, writer).Upload(sources, repositories, commonSuccessRate);
            new ProjectUploaderCitations(this.projectData, this.syncManager, writer).Upload(sources, repositories, commonSuccessRate);
            projectUploaderPerson.Upload(commonSuccessRate, isMediaUploadFailed);

            // Crop tags are sent before the final update request. A crop error throws before that
            // request.
            ProcessTags(writer, projectData);
            // The second request uses isCreate false and carries everything the writer has
            // gathered.
            req = writer.GetUpdateTreeOffRequest(projectData, importOptions, isCreate: false);
            updateProvider = new UpdateContainerProvider(req);
            result = updateProvider.SendRequest();

            if (result?.Errors?.Any() == true || result.UpdateTreesResponse?.Errors?.Any() == true)
            {
                Guid guid = Guid.NewGuid();
                SyncLog.AddLogEntry($"{guid.ToString()} Error updating tree service request: {req.ToJson()}");
                SyncLog.AddLogEntry($"{guid.ToString()} Error updating tree service response: {result?.UpdateTreesResponse?.ToJson() ?? result?.ToJson() ?? string.Empty}");
                throw new API3ResponseException(result);
            }
            syncManager.OnUploadFileCompleted(syncState);
            // Process is set only after the final request succeeds. ChangesUploaded then takes
            // TreeId and Status from EndSyncImport.
            uploadState = UploadState.Process;
            ChangesUploaded();
            syncManager.OnMappingsFileDownloadStarting(syncState);
        }

        /// <summary>
        /// Crops are handled in the order created, deleted, modified. Null entries and other
        /// operation types are skipped.
        /// </summary>
        private void ProcessTags(AP3TreesDataWriter writer, Project project)
        {
            if (project.CropRects != null && project.CropRects.Count > 0)
            {
                var newCrops = project.CropRects.Where(p =>
                {
                    if (p != null) { return p.Operation == OperationType.Created; }
                    return false;
                });
                this.UpdateOrCreateCrops(writer, newCrops);

                var deletedCrops = project.CropRects.Where(p =>
                {
                    if (p != null) { return p.Operation == OperationType.Deleted; }
                    return false;
                });

                this.DeleteCrops(writer, deletedCrops);

                var modifiedCrops = project.CropRects.Where(p =>
                {
                    if (p != null) { return p.Operation == OperationType.Modified; }
                    return false;
                });
                this.UpdateOrCreateCrops(writer, modifiedCrops);
            }
        }

        private void UpdateOrCreateCrops(AP3TreesDataWriter writer, IEnumerable<CropRect> cropList)
        {
            // The sequence is materialised once so its count and the writer call see the same
            // items.
            var crops = cropList.ToList();
            if (crops.Count > 0)
            {
                var requests = writer.UpdateOrCreateCrops(crops);
                // Requests are sent one by one. A null result or any error throws, after the
                // earlier requests have already been sent.
                foreach (var request in requests)
                {
                    var createTagResult = new CreateMediaTagsServiceProvider(request).SendRequest();

                    if (createTagResult == null || createTagResult.Errors?.Any() == true)
                    {
                        Guid guid = Guid.NewGuid();
                        SyncLog.AddLogEntry($"{guid.ToString()} Error uploading crops request:{request.ToJson()}");
                        SyncLog.AddLogEntry($"{guid.ToString()} Error uploading crops response: {createTagResult?.ToJson() ?? string.Empty}");
                        throw new API3ResponseException(createTagResult);
                    }
                }
            }
        }

        /// <summary>
        /// A deletion is sent through the same create/update call as a rectangle zeroed in place.
        /// This changes the CropRect objects held by the project.
        /// </summary>
        private void DeleteCrops(AP3TreesDataWriter writer, IEnumerable<CropRect> cropList)
        {
            var crops = cropList.ToList();
            crops.ForEach(crop =>
            {
                crop.X = crop.Y = crop.Width = crop.Height = 0;
            });
            if (crops.Count > 0)
            {
                var requests = writer.UpdateOrCreateCrops(crops);
                foreach (var request in requests)
                {
                    var createTagResult = new CreateMediaTagsServiceProvider(request).SendRequest();

                    if (createTagResult == null || createTagResult.Errors?.Any() == true)
                    {
                        Guid guid = Guid.NewGuid();
                        SyncLog.AddLogEntry($"{guid.ToString()} Error delete crops request:{request.ToJson()}");
                        SyncLog.AddLogEntry($"{guid.ToString()} Error delete crops response: {createTagResult?.ToJson() ?? string.Empty}");
                        throw new API3ResponseException(createTagResult);
                    }
                }
            }
        }

        protected virtual void PrepareImport()
        {
            // Existing mappings are cleared before ImportMappings builds new ones.
            syncManager.ClearMappings();
        }

        protected virtual void ImportMappings()
        {
            syncManager.OnMappingsImportStarting(syncState);
            uploadState = UploadState.Import;
            syncManager.ChangeToFtmMappings(projectData);
            // If OnMappingsFileDownloaded returns false, mappings are imported directly instead.
            if (!syncManager.OnMappingsFileDownloaded(projectData))
            {
                syncManager.ImportMappings(projectData, false, false);
            }
            // Set only when no earlier step threw. UploadComplete checks it.
            MappingsImported = true;
        }

        protected virtual void UploadComplete()
        {
            // When mappings were not imported, only SetSyncState runs, with the state unchanged.
            if (MappingsImported)
            {
                this.uploadState = UploadState.Complete;
                syncState.Status.State = SyncState.Synchronized;

                try
                {
                    var treeAttributes = syncManager.GetSyncAttributes(syncState.TreeId, true);
                    // The service's modified date is taken as UTC. If reading the attributes
                    // fails, both times fall back to UtcNow.
                    syncState.TreeModified = DateTime.SpecifyKind(treeAttributes.DateModified, DateTimeKind.Utc);
                    syncState.LastSync = projectData?.ProjectModificationDate ?? DateTime.UtcNow;
                }
                catch (Exception)
                {
                    syncState.LastSync = DateTime.UtcNow;
                    syncState.TreeModified = DateTime.UtcNow;
                }
            }
            // Runs whether or not mappings were imported.
            syncManager.SetSyncState(syncState, true);
        }

        #endregion

        #region Protected classes

        /// <summary>
        /// Steps in order. This class sets Transform, Upload, Process, Import and Complete.
        /// </summary>
        protected enum UploadState
        {
            None,
            Transform,
            Upload,
            Finalize,
            Process,
            Download,
            Import,
            Complete
        }

        #endregion

        #region Protected data

        protected UploadState uploadState;
        protected SchemaType schemaType;
        protected Project projectData;
        protected string extraDataZipFilePath;
        protected SyncImportOptions importOptions;
        /// <summary>
        /// Media entries with Id and Path. Errors are looked up here by Id.
        /// </summary>
        protected List<MediaUploaded> MediasLocalPathes;

        #endregion
        /// <summary>
        /// Example with threshold 30 and total 95: true at 0, 30, 60, 90 and 95, false at 1 to 29.
        /// </summary>
        private bool ReachedThreshold(int current, int total, int threshold = 10) => current == 0 || current % threshold == 0 || current == total;
        /// <summary>
        /// Both handlers on the shared uploader instance are removed when the upload ends, even
        /// when it throws.
        /// </summary>
        private void ProcessUploadMediaToAncestry(ref Project project,List<MediaUploaded> mediaToUpload, List<Tuple<int, Exception>> failedMediaIDs, Dictionary<string, string> successMedias)
        {
            // Progress is shown as a block sized by the media count, 0 if the list is null.
            syncManager.OnCurrentProgressIsBlock(GlobalStrings.UploadingMediaFiles, mediaToUpload?.Count ?? 0);
            // The lambda is kept in a local so the same delegate can be removed in finally.
            Action<FTM.Shared.ProcessEventArgs> onTotalMediaCount = (FTM.Shared.ProcessEventArgs args) => { _totalMediaToUpload = args.TotalCount; };
            API3MediaFilesUploader.Instance.MediaFileProcessed += this.Instance_MediaFileProcessed;
            API3MediaFilesUploader.Instance.NotifyTotalMediaCountToProcess += onTotalMediaCount;
            try
            {
                // Reports 0 before uploading. If the total is not yet known, this shows the plain
                // uploading message.
                this.Instance_MediaFileProcessed(0);

                // The project is passed by ref, so the uploader may replace projectData.
                // Unsupported media Ids are passed to IgnoreUnsupportedMedia.
                API3MediaFilesUploader.Instance.ProcessUploadMediaToAncestry(ref project,
                                                                             mediaToUpload,
                                                                             failedMediaIDs,
                                                                             successMedias,
                                                                             (int mediaID) => { this.syncManager?.IgnoreUnsupportedMedia(mediaID); },
                                                                             ProjectUpload.MAX_TASK_COUNT,
                                                                             ProjectUpload.MAX_FAIL_COUNT);
            }
            finally
            {
                API3MediaFilesUploader.Instance.MediaFileProcessed -= this.Instance_MediaFileProcessed;
                API3MediaFilesUploader.Instance.NotifyTotalMediaCountToProcess -= onTotalMediaCount;
            }
        }

        /// <summary>
        /// With total 95 and threshold 30: 0 reports on threshold, 1 reports once as the first
        /// off-threshold count, 2 to 29 stay silent, and 30 reports again.
        /// </summary>
        private void Instance_MediaFileProcessed(int processedFilesCount)
        {
            if (_totalMediaToUpload > 0)
            {
                bool notify = false;
                if (ReachedThreshold(processedFilesCount, _totalMediaToUpload, _thresholdMedia))
                {
                    notify = true;
                }
                else if (!_showMediaProgressFromZero)
                {
                    _showMediaProgressFromZero = true;
                    notify = true;
                }

                if (notify)
                {
                    this.syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.UploadMediaFilesFormatter, processedFilesCount, _totalMediaToUpload), processedFilesCount);
                }
            }
            else
            {
                // Without a known total, every call reports.
                this.syncManager.OnCurrentProgressChanged(GlobalStrings.UploadingMediaFiles, processedFilesCount);
            }

        }

        protected virtual void SaveIdentity(Guid syncId)
        {
            // The id is stored only for the API3 schema.
            if (this.schemaType == SchemaType.API3)
            {
                this.syncState.SyncId = syncId;
            }
        }

        protected virtual void ChangesUploaded()
        {
            // The returned status replaces syncState.Status, and its TreeId replaces the current
            // one.
            SyncStatus result = syncManager.EndSyncImport(this.syncState.SyncId);
            syncState.TreeId = result.TreeId;
            syncState.Status = result;
        }


        private void SaveUploadDate(bool isUploadFailed)
        {
            try
            {
                var settings = this.syncManager.GetSettings();
                if (settings != null)
                {
                    // Recover mode: after a failure with a start stamp, Crash becomes server time,
                    // e.g. a _msDelta of 1500 gives UtcNow plus 1.5 s. Otherwise both stamps are
                    // cleared.
                    if (isUploadFailed && !String.IsNullOrEmpty(settings.StartUpdateByAncServerTime))
                    {
                        settings.CrashUpdateByAncServerTime = Utils.ConvertDateTimeToStringInvariant(DateTime.UtcNow.AddMilliseconds(_msDelta));
                    }
                    else
                    {
                        settings.StartUpdateByAncServerTime = string.Empty;
                        settings.CrashUpdateByAncServerTime = string.Empty;
                    }

                    this.syncManager.SetSetting(settings);
                }
            }
            catch (Exception exc)
            {
                // Errors here are only logged, so UploadProject still returns syncState.
                SyncLog.AddLogEntry(exc, "Can't save date for Recover mode");
            }
        }
    }
}
