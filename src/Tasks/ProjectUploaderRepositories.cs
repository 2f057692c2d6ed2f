/*
 * Uploads a project's repository changes to the server as batched container requests. Upload sorts
 * repositories into delete, add and update lists, starts block progress over their combined count,
 * then runs the sync manager's instrumental deletes, ordinary deletes, adds and updates in that
 * order, passing the running progress count from one stage to the next. Each stage sends its
 * batches through UpdateContainerProvider; a failed batch is logged as a request/response pair and
 * the stage moves on without retrying. Adding takes two steps per batch: a dummy request returns
 * server gids, and these are written into the actual request before it is sent. The collected gid
 * map is then handed to the writer, which can replace both the project and the caller's id
 * dictionary.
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
using WebServiceProxies.API3.ServiceProvider;

namespace FTM.Sync.Manager.Tasks
{
    public class ProjectUploaderRepositories
    {
        /// <summary>
        /// Not readonly because Add passes it by ref to the writer's UpdateProjectRepositories,
        /// which may reassign it.
        /// </summary>
        private Data.Project _project;
        private readonly SyncManager _syncManager;
        private readonly AP3TreesDataWriter _writer;

        public ProjectUploaderRepositories(Data.Project project, SyncManager syncManager, AP3TreesDataWriter writer)
        {
            _project = project;
            _syncManager = syncManager;
            _writer = writer;
        }

        /// <summary>
        /// repoGidAMT is both input and output: Add passes it by ref to the writer, and the final
        /// loop fills in missing ids. numberItemsInRequest sets the batch size only for the two
        /// delete stages; add and update batches come from the writer.
        /// </summary>
        public void Upload(Dictionary<string, string> repoGidAMT, int numberItemsInRequest)
        {
            var currentSyncState = _syncManager.GetCurrentState();
            // A private repository is deleted whatever its Operation is. A repository without an
            // AmtId is never deleted, because its server gid is built from that id.
            var deleteRepoList = _project.Repositories.Where(x => (x.Operation == OperationType.Delete || x.IsPrivate) &&
                                                                  !string.IsNullOrWhiteSpace(x.AmtId)).ToList();
            var addRepoList = _project.Repositories.Where(x => x.Operation == OperationType.Add).ToList();
            var updateRepoList = _project.Repositories.Where(x => x.Operation == OperationType.Update).ToList();


            // Instrumental deletes are not counted here, so they never move the progress bar.
            int total = deleteRepoList.Count + addRepoList.Count + updateRepoList.Count;
            int current = 0;
            _syncManager.OnCurrentProgressIsBlock(string.Format(GlobalStrings.SyncRepositoriesFormatter, current, total), total);

            // When no delete maps exist the null-conditional passes null, and InstrumentalDelete
            // returns at once.
            InstrumentalDelete(_syncManager.InstumentalDeleteMaps?.RepositoriesAtmIds, numberItemsInRequest, currentSyncState.TreeId);
            // Each stage returns the running count so the next stage continues from it. Update is
            // last, so its count is not needed.
            current = Delete(deleteRepoList, numberItemsInRequest, total, current, currentSyncState.TreeId);
            current = Add(addRepoList, repoGidAMT, total, current);
            Update(updateRepoList, total, current);

            // Runs after Add so the writer's updates are in place. Existing entries are never
            // overwritten; only ids that are still missing are added.
            foreach (var repo in _project.Repositories)
            {
                if (!repoGidAMT.ContainsKey(repo.Id))
                {
                    repoGidAMT.Add(repo.Id, repo.AmtId);
                }
            }
            _syncManager.OnCurrentProgressIsMargee(GlobalStrings.UploadingDataToAncestry);
        }

        /// <summary>
        /// Marks server repositories as deleted, from raw ids rather than Repository objects.
        /// Example: 5 ids with a batch size of 2 give requests of 2, 2 and 1. Because i is
        /// incremented before it is compared, a batch size of 0 or less never matches, and all ids
        /// go into one request.
        /// </summary>
        private void InstrumentalDelete(List<string> engineeringDeleteIds, int numberItemsInRequest, long treeId)
        {
            if (engineeringDeleteIds == null || !engineeringDeleteIds.Any())
            {
                return;
            }

            List<API3UpdateContainerRequest> listRequest = new List<API3UpdateContainerRequest>();
            API3UpdateContainerRequest request = new API3UpdateContainerRequest()
            {
                Container = new Container()
                {
                    Repositories = new List<CitationRepository>()
                }
            };

            int i = 0;
            foreach (var repoId in engineeringDeleteIds)
            {
                var repo = new CitationRepository
                {
                    Us = EntityBase.UsEnum.Deleted,
                    Gid = GidHelper.GenerateGID(repoId, "9002", treeId.ToString()),
                };
                request.Container.Repositories.Add(repo);
                i++;
                if (i == numberItemsInRequest)
                {
                    // The full batch is stored and a fresh request is started, so each request
                    // keeps its own repository list.
                    listRequest.Add(request);
                    i = 0;
                    request = new API3UpdateContainerRequest()
                    {
                        Container = new Container()
                        {
                            Repositories = new List<CitationRepository>()
                        }
                    };
                }
            }

            // Flushes the last partial batch; without this step the remainder would never be sent.
            if (request.Container.Repositories.Count > 0)
            {
                listRequest.Add(request);
            }

            foreach (var api3UpdateContainerRequest in listRequest)
            {
                UpdateContainerProvider provider = new UpdateContainerProvider(api3UpdateContainerRequest);
                var response = provider.SendRequest();

                // Success means a response exists and it has no errors; a null Errors collection
                // counts as no errors. Anything else is logged, and the loop goes on to the next
                // batch.
                if (response != null && !(response.Errors?.Any() ?? false))
                {
                    continue;
                }
                Log(api3UpdateContainerRequest, response, "Error instrumental deleting Repo");
            }
        }

        /// <summary>
        /// Uses the same batching as InstrumentalDelete, built from each repository's AmtId, but it
        /// also advances progress and returns the updated count.
        /// </summary>
        private int Delete(List<Repository> deleteRepoList, int numberItemsInRequest,
            int totalSyncRepos,
            int syncedRepos,
            long treeId)
        {
            if (deleteRepoList == null || !deleteRepoList.Any())
            {
                return syncedRepos;
            }

            List<API3UpdateContainerRequest> listRequest = new List<API3UpdateContainerRequest>();
            API3UpdateContainerRequest request = new API3UpdateContainerRequest()
            {
                Container = new Container()
                {
                    Repositories = new List<CitationRepository>()
                }
            };

            int i = 0;
            foreach (var repo in deleteRepoList)
            {
                var repository = new CitationRepository
                {
                    Us = EntityBase.UsEnum.Deleted,
                    Gid = GidHelper.GenerateGID(repo.AmtId, "9002", treeId.ToString()),
                };
                request.Container.Repositories.Add(repository);
                i++;
                if (i == numberItemsInRequest)
                {
                    listRequest.Add(request);
                    i = 0;
                    request = new API3UpdateContainerRequest()
                    {
                        Container = new Container()
                        {
                            Repositories = new List<CitationRepository>()
                        }
                    };
                }
            }

            if (request.Container.Repositories.Count > 0)
            {
                listRequest.Add(request);
            }

            foreach (var api3UpdateContainerRequest in listRequest)
            {
                UpdateContainerProvider provider = new UpdateContainerProvider(api3UpdateContainerRequest);
                // The count is increased before sending, so progress counts attempted
                // repositories, failed ones included.
                syncedRepos += api3UpdateContainerRequest.Container.Repositories.Count;
                _syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.SyncRepositoriesFormatter, syncedRepos, totalSyncRepos), syncedRepos);
                var response = provider.SendRequest();

                if (response != null && !(response.Errors?.Any() ?? false))
                {
                    continue;
                }
                Log(api3UpdateContainerRequest, response, "Error delete Repo");
            }

            return syncedRepos;
        }

        /// <summary>
        /// Calls IncrementCreateRepositories again and again with the same list until it returns
        /// null or a result that is not valid, so the loop depends on position state held by the
        /// writer. ClearIndex resets that state first. Returns the running progress count.
        /// </summary>
        private int Add(List<Repository> addRepoList, Dictionary<string, string> repoGidAMT, int totalSyncRepos, int syncedRepos)
        {
            if (addRepoList == null || !addRepoList.Any())
            {
                return syncedRepos;
            }

            // ftmSyncId is null when GetSettings returns null.
            var ftmSyncId = _syncManager.GetSettings()?.FTMSyncID;
            _writer.ClearIndex();
            Dictionary<string, Gid> syncRepoGidMap = new Dictionary<string, Gid>();
            for (var repoList = _writer.IncrementCreateRepositories(addRepoList, ftmSyncId);
                repoList != null && repoList.IsValid;
                repoList = _writer.IncrementCreateRepositories(addRepoList, ftmSyncId))
            {
                var updateProvider = new UpdateContainerProvider(repoList.Dummy);
                syncedRepos += repoList.Dummy.Container.Repositories.Count;
                _syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.SyncRepositoriesFormatter, syncedRepos, totalSyncRepos), syncedRepos);
                var responseDummy = updateProvider.SendRequest();

                // Also checks errors nested in AddCitationRepositoriesResponse. On failure the
                // batch's actual request is skipped entirely.
                if (responseDummy == null ||
                    (responseDummy.Errors?.Any() ?? false) ||
                    (responseDummy.AddCitationRepositoriesResponse?.Errors?.Any() ?? false))
                {
                    Log(repoList.Dummy, responseDummy, "Error add Repo (Dummy stage)");
                    continue;
                }

                // Without a GidMap nothing is mapped and the actual request for this batch is not
                // sent.
                if (responseDummy.AddCitationRepositoriesResponse?.GidMap != null)
                {
                    Dictionary<string, string> importRepoMap = new Dictionary<string, string>();
                    foreach (var gid in responseDummy.AddCitationRepositoriesResponse.GidMap)
                    {
                        // syncRepoGidMap collects entries across all batches. Dictionary.Add
                        // throws if the same sent gid comes back twice.
                        syncRepoGidMap.Add(gid.Key, gid.Value);
                        // Maps the identifier inside each sent gid to the identifier inside the
                        // gid the server returned.
                        importRepoMap.Add(GidHelper.GetIdentifier(new Gid(gid.Key)),
                                                   GidHelper.GetIdentifier(gid.Value));
                    }

                    // Recorded before the actual stage, so the mapping stays even if that stage
                    // then fails.
                    _syncManager.ImportRepositoryMapping(importRepoMap, DateTime.UtcNow, DateTime.UtcNow);

                    var repositoryIdsUpdated = new List<string>();
                    foreach (var repository in repoList.Actual.Container.Repositories)
                    {
                        // Only repositories whose gid value appears in the map are rewritten and
                        // reported as updated.
                        if (syncRepoGidMap.ContainsKey(repository.Gid.V))
                        {
                            repository.Gid = syncRepoGidMap[repository.Gid.V];
                            var repositoryId = GidHelper.GetIdentifier(repository.Gid);
                            repositoryIdsUpdated.Add(repositoryId);
                        }
                    }

                    var actualProvider = new UpdateContainerProvider(repoList.Actual);
                    var actualResponse = actualProvider.SendRequest();

                    if (actualResponse == null || (actualResponse.Errors?.Any() ?? false))
                    {
                        Log(repoList.Actual, actualResponse, "Error add Repo (Update stage)");
                        continue;
                    }

                    // Reached only after the actual stage succeeds.
                    _syncManager.SetRepositoryIsTemplateToNull(repositoryIdsUpdated);
                }
            }

            // Runs even when some batches failed, using whatever mappings were collected.
            _writer.UpdateProjectRepositories(syncRepoGidMap, ref _project, ref repoGidAMT);

            return syncedRepos;
        }

        /// <summary>
        /// Loops like Add, stopping when ModifyRepositories returns null, after ClearIndex has
        /// reset the writer's state. Progress is advanced before each send.
        /// </summary>
        private void Update(List<Repository> updateRepoList, int totalSyncRepos, int syncedRepos)
        {
            if (updateRepoList == null || !updateRepoList.Any())
            {
                return;
            }

            _writer.ClearIndex();
            for (var repoList = _writer.ModifyRepositories(updateRepoList);
                repoList != null;
                repoList = _writer.ModifyRepositories(updateRepoList))
            {
                var updateProvider = new UpdateContainerProvider(repoList);
                syncedRepos += repoList.Container.Repositories.Count;
                _syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.SyncRepositoriesFormatter, syncedRepos, totalSyncRepos), syncedRepos);
                var updateResponse = updateProvider.SendRequest();

                if (updateResponse == null || (updateResponse.Errors?.Any() ?? false))
                {
                    Log(repoList, updateResponse, "Error update Repo");
                    continue;
                }

                // Container may be null; GetAmtIdsUpdated then returns an empty list.
                var repositoryIdsUpdated = GetAmtIdsUpdated(repoList.Container?.Repositories);
                _syncManager.SetRepositoryIsTemplateToNull(repositoryIdsUpdated);
            }
        }

        /// <summary>
        /// Returns the identifier of each repository's gid, in list order; a null list gives an
        /// empty result.
        /// </summary>
        private List<string> GetAmtIdsUpdated(List<CitationRepository> repositories)
        {
            List<string> repoAmtIds = new List<string>();
            if (repositories != null)
            {
                foreach (var repo in repositories)
                {
                    repoAmtIds.Add(GidHelper.GetIdentifier(repo.Gid));
                }
            }

            return repoAmtIds;
        }

        /// <summary>
        /// One guid ties the request and response entries together in the log; a null request or
        /// response is logged as an empty string.
        /// </summary>
        private void Log(UpdateContainerRequest request, UpdateContainerResponse response, string message)
        {
            Guid guid = Guid.NewGuid();
            SyncLog.AddLogEntry($"{guid} {message}: {request?.ToJson() ?? string.Empty}");
            SyncLog.AddLogEntry($"{guid} {message}: {response?.ToJson() ?? string.Empty}");
        }
    }
}
