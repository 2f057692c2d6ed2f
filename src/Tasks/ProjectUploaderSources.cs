/*
 * Sends the project's local source changes to the remote tree as API3 update-container requests.
 * Upload runs four phases in fixed order: removing the ids from the manager's instrumental-delete
 * map, deleting sources marked deleted or private, a two-stage add, then updates. Delete, Add and
 * Update pass one running counter from phase to phase and report it through the SyncManager;
 * InstrumentalDelete is outside that count. Failed requests are logged and the loop moves on
 * rather than throwing. After all phases, sourceGidAMT is topped up with every project source id
 * it lacks.
 */
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using WebServiceProxies.API3.ServiceProvider;

namespace FTM.Sync.Manager.Tasks
{
    internal class ProjectUploaderSources
    {
        /// <summary>
        /// Not readonly because Add passes this field by ref to the writer, which can reassign it;
        /// the final loop in Upload reads the field after that.
        /// </summary>
        private Project _project;
        private readonly SyncManager _syncManager;

        private readonly AP3TreesDataWriter _writer;

        public ProjectUploaderSources(Project project, SyncManager syncManager, AP3TreesDataWriter writer)
        {
            _project = project;
            _syncManager = syncManager;
            _writer = writer;
        }

        /// <summary>
        /// sourceGidAMT is filled in place and is the way callers get the source id to AmtId
        /// mapping; numberItemsInRequest caps sources per request only in the two delete phases,
        /// since the writer builds batches for add and update.
        /// </summary>
        public void Upload(Dictionary<string, string> sourceGidAMT,
            Dictionary<string, string> repoGidAMT, int numberItemsInRequest)
        {
            FtmSyncState syncState = _syncManager.GetCurrentState();

            // Private sources are deleted remotely whatever their operation, but only if they were
            // already uploaded, meaning they have a non-blank AmtId.
            List<Source> deleteSourceList = _project.Sources
                .Where(x => (x.Operation == OperationType.deleted || x.IsPrivate)
                && !string.IsNullOrWhiteSpace(x.AmtId)).ToList();
            List<Source> addSourceList = _project.Sources
                .Where(x => x.Operation == OperationType.added).ToList();
            List<Source> updateSourceList = _project.Sources
                .Where(x => x.Operation == OperationType.updated).ToList();

            int syncedSources = 0;
            // The total used for progress excludes instrumental deletes, so it matches what
            // Delete, Add and Update add to syncedSources.
            int totalSyncSources = deleteSourceList.Count + addSourceList.Count + updateSourceList.Count;

            _syncManager.OnCurrentProgressIsBlock(
                        string.Format(GlobalStrings.SyncSourcesFormatter, syncedSources, totalSyncSources),
                        totalSyncSources);

            // The map may be absent; a null list passes through the null-conditional and
            // InstrumentalDelete returns at once.
            InstrumentalDelete(_syncManager.InstumentalDeleteMaps?.SourcesAtmIds, numberItemsInRequest, syncState.TreeId);
            syncedSources = Delete(deleteSourceList, numberItemsInRequest, totalSyncSources, syncedSources, syncState.TreeId);
            syncedSources = Add(addSourceList, sourceGidAMT, repoGidAMT, syncedSources, totalSyncSources);
            // Update's final count is not returned because nothing runs after it that reports
            // progress.
            Update(updateSourceList, repoGidAMT, syncedSources, totalSyncSources);

            // Runs after Add, so AmtIds that Add filled into the project are captured; ids already
            // present keep their existing value.
            foreach (var source in _project.Sources)
            {
                if (!sourceGidAMT.ContainsKey(source.Id))
                {
                    sourceGidAMT.Add(source.Id, source.AmtId);
                }
            }
        }

        /// <summary>
        /// Splits the ids into batches of numberItemsInRequest delete entries, e.g. 7 ids with a
        /// size of 3 give requests of 3, 3 and 1. A size of zero or less never matches the counter,
        /// so all ids go in one request.
        /// </summary>
        private void InstrumentalDelete(List<string> engineeringDeleteIds, int numberItemsInRequest, long treeId)
        {
            if (engineeringDeleteIds == null || !engineeringDeleteIds.Any()) return;

            List<API3UpdateContainerRequest> updateSourcesRequest = new List<API3UpdateContainerRequest>();
            API3UpdateContainerRequest request = new API3UpdateContainerRequest
            {
                Container = new Container() { Sources = new List<CitationSource>() }
            };

            int requestItemsCount = 0;
            foreach (string amtId in engineeringDeleteIds)
            {
                // Each Gid is built from the AmtId, the fixed "9001" value and the tree id, the
                // same way Delete builds them.
                var sourceToDelete = new CitationSource
                {
                    Us = EntityBase.UsEnum.Delete,
                    Gid = GidHelper.GenerateGID(amtId, "9001", treeId.ToString())
                };

                request.Container.Sources.Add(sourceToDelete);

                requestItemsCount++;
                if (requestItemsCount == numberItemsInRequest)
                {
                    updateSourcesRequest.Add(request);
                    requestItemsCount = 0;

                    request = new API3UpdateContainerRequest
                    {
                        Container = new Container()
                        {
                            Sources = new List<CitationSource>()
                        }
                    };
                }
            }

            // Sends the last, partly filled batch; without this the remainder after the final full
            // batch would be dropped.
            if (request.Container.Sources.Count > 0)
            {
                updateSourcesRequest.Add(request);
            }

            foreach (var updateRequest in updateSourcesRequest)
            {
                UpdateContainerProvider provider = new UpdateContainerProvider(updateRequest);

                var response = provider.SendRequest();
                // Success means a non-null response whose Errors list is null or empty; anything
                // else is logged.
                if (response != null && !(response.Errors?.Any() ?? false))
                {
                    continue;
                }

                Log(updateRequest, response, "Error instrumental deleting Source");
            }
        }

        /// <summary>
        /// Uses the same batching as InstrumentalDelete, but advances the shared progress counter
        /// and returns it for Add to continue from.
        /// </summary>
        private int Delete(List<Source> deleteSourceList, int numberItemsInRequest, int totalSyncSources, int syncedSources, long treeId)
        {
            if (deleteSourceList == null || !deleteSourceList.Any()) return syncedSources;

            List<API3UpdateContainerRequest> updateSourcesRequest = new List<API3UpdateContainerRequest>();
            API3UpdateContainerRequest request = new API3UpdateContainerRequest
            {
                Container = new Container() { Sources = new List<CitationSource>() }
            };

            int requestItemsCount = 0;
            foreach (var source in deleteSourceList)
            {
                var sourceToDelete = new CitationSource
                {
                    Us = EntityBase.UsEnum.Delete,
                    Gid = GidHelper.GenerateGID(source.AmtId, "9001", treeId.ToString())
                };

                request.Container.Sources.Add(sourceToDelete);

                requestItemsCount++;
                if (requestItemsCount == numberItemsInRequest)
                {
                    updateSourcesRequest.Add(request);
                    requestItemsCount = 0;

                    request = new API3UpdateContainerRequest
                    {
                        Container = new Container()
                        {
                            Sources = new List<CitationSource>()
                        }
                    };
                }
            }

            if (request.Container.Sources.Count > 0)
            {
                updateSourcesRequest.Add(request);
            }

            foreach (var updateRequest in updateSourcesRequest)
            {
                UpdateContainerProvider provider = new UpdateContainerProvider(updateRequest);

                // Progress is counted before sending, so sources in a failed batch still show as
                // synced.
                syncedSources += updateRequest.Container.Sources.Count;
                _syncManager.OnCurrentProgressChanged(
                    string.Format(GlobalStrings.SyncSourcesFormatter, syncedSources, totalSyncSources),
                    syncedSources);

                var response = provider.SendRequest();
                if (response != null && !(response.Errors?.Any() ?? false))
                {
                    continue;
                }

                Log(updateRequest, response, "Error delete Source");
            }

            return syncedSources;
        }

        /// <summary>
        /// Each writer batch is a pair: a Dummy request sent first to obtain server gids, and an
        /// Actual request whose temporary gids are rewritten to those server gids before it is
        /// sent.
        /// </summary>
        private int Add(List<Source> addSourceList, Dictionary<string, string> sourceGidAMT,
            Dictionary<string, string> repoGidAMT, int syncedSources, int totalSyncSources)
        {
            if (addSourceList == null || !addSourceList.Any()) return syncedSources;

            // Called before each increment loop on the shared writer; Update does the same before
            // its own loop.
            _writer.ClearIndex();

            var ftmSyncId = _syncManager.GetSettings()?.FTMSyncID;

            // Accumulates server gids from every batch so UpdateProjectSources gets the full
            // mapping; keys must be unique across batches since Dictionary.Add throws on a repeat.
            Dictionary<string, Gid> dummyGidMapping = new Dictionary<string, Gid>();

            // The loop ends when the writer returns null or a pair that is not valid.
            for (PairAPI3ContainerRequest requests = _writer
                .IncrementCreateSources(addSourceList, repoGidAMT, ftmSyncId);
                requests != null && requests.IsValid;
                requests = _writer.IncrementCreateSources(addSourceList, repoGidAMT, ftmSyncId))
            {
                UpdateContainerProvider dummyProvider
                    = new UpdateContainerProvider(requests.Dummy);

                syncedSources += requests.Dummy.Container.Sources.Count;
                _syncManager.OnCurrentProgressChanged(
                    string.Format(GlobalStrings.SyncSourcesFormatter, syncedSources, totalSyncSources),
                    syncedSources);

                var dummyResponse = dummyProvider.SendRequest();
                // A null dummy response skips the real-data stage for this batch and is logged,
                // yet its sources were already counted in the progress.
                if (dummyResponse != null)
                {
                    // Errors are logged but do not stop processing, so any gids the dummy stage
                    // did map are still used.
                    if ((dummyResponse.Errors?.Any() ?? false)
                        || (dummyResponse.AddCitationSourcesResponse?.Errors?.Any() ?? false))
                    {
                        Log(requests.Dummy, dummyResponse, "Error add Source (Dummy stage)");
                    }

                    if (dummyResponse.AddCitationSourcesResponse?.GidMap != null)
                    {
                        Dictionary<string, string> gidMapping = new Dictionary<string, string>();
                        foreach (var item in dummyResponse.AddCitationSourcesResponse.GidMap)
                        {
                            dummyGidMapping.Add(item.Key, item.Value);
                            // Stores the mapping as plain identifiers on both sides and hands it
                            // to the manager before the actual stage, so it is kept even if that
                            // stage fails.
                            gidMapping.Add(GidHelper.GetIdentifier(new Gid(item.Key, null)), GidHelper.GetIdentifier(item.Value));
                        }

                        _syncManager.ImportSourceMapping(gidMapping, DateTime.UtcNow, DateTime.UtcNow);

                        List<string> amtIdsAdded = new List<string>();

                        foreach (var source in requests.Actual.Container.Sources)
                        {
                            // Actual sources whose gid value has no mapping keep their gid and are
                            // left out of amtIdsAdded.
                            if (dummyGidMapping.ContainsKey(source.Gid.V))
                            {
                                source.Gid = dummyGidMapping[source.Gid.V];
                                string amtId = GidHelper.GetIdentifier(source.Gid);
                                amtIdsAdded.Add(amtId);
                            }

                        }

                        UpdateContainerProvider actualProvider
                            = new UpdateContainerProvider(requests.Actual);

                        var actualResponse = actualProvider.SendRequest();
                        if (actualResponse == null || (actualResponse.Errors?.Any() ?? false))
                        {
                            Log(requests.Actual, actualResponse, "Error add Source (Actual stage)");
                            // Skips clearing the template flag for this batch; the imported
                            // mapping and dummyGidMapping entries stay.
                            continue;
                        }

                        _syncManager.SetSourceIsTemplateToNull(amtIdsAdded);

                    }
                }
                else
                {
                    Log(requests.Dummy, null, "Error add Source (Dummy stage)");
                }
            }

            // Runs once after all batches, even when some failed, using whatever mapping was
            // collected. Changes to the dictionary's contents reach the caller; a reassignment of
            // sourceGidAMT would stay inside Add.
            _writer.UpdateProjectSources(dummyGidMapping, ref _project, ref sourceGidAMT);

            return syncedSources;
        }

        /// <summary>
        /// syncedSources continues from Add's count; the loop ends when the writer returns null.
        /// </summary>
        private void Update(List<Source> updateSourceList, Dictionary<string, string> repoGidAMT, int syncedSources, int totalSyncSources)
        {
            if (updateSourceList == null || !updateSourceList.Any()) return;

            _writer.ClearIndex();
            for (API3UpdateContainerRequest request = _writer.ModifySources(updateSourceList, repoGidAMT);
                request != null;
                request = _writer.ModifySources(updateSourceList, repoGidAMT))
            {
                UpdateContainerProvider provider = new UpdateContainerProvider(request);

                syncedSources += request.Container.Sources.Count;
                _syncManager.OnCurrentProgressChanged(
                    string.Format(GlobalStrings.SyncSourcesFormatter, syncedSources, totalSyncSources),
                    syncedSources);

                var response = provider.SendRequest();
                if (response == null || (response.Errors?.Any() ?? false))
                {
                    Log(request, response, "Error update Source");
                    continue;

                }
                // Only batches with a successful response have their template flag cleared.
                var amtIdsUpdated = GetAmtIdsUpdated(request.Container?.Sources);
                _syncManager.SetSourceIsTemplateToNull(amtIdsUpdated);
            }
        }

        /// <summary>
        /// A null list yields an empty list, so the manager always gets a non-null argument.
        /// </summary>
        private List<string> GetAmtIdsUpdated(List<CitationSource> sources)
        {
            List<string> amtIds = new List<string>();
            if (sources != null)
            {
                foreach (var source in sources)
                {
                    amtIds.Add(GidHelper.GetIdentifier(source.Gid));
                }
            }

            return amtIds;
        }

        private void Log(UpdateContainerRequest request, UpdateContainerResponse response, string message)
        {
            // The request and response entries share one new Guid so they can be paired in the
            // log; a null request or response is written as an empty string.
            Guid guid = Guid.NewGuid();
            SyncLog.AddLogEntry($"{guid} {message}: {request?.ToJson() ?? string.Empty}", null);
            SyncLog.AddLogEntry($"{guid} {message}: {response?.ToJson() ?? string.Empty}", null);
        }
    }
}
