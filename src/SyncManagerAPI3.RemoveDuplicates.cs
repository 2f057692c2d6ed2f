/*
 * Deletes server-side citations, sources and repositories of one tree that were created and
 * changed inside a time window but have no local sync-table mapping. Citations and sources are
 * read page by page, with a retry budget for each page; repositories come from one request. Each
 * pass first gathers the qualifying Gids into a set, then sends deletion markers in batches of at
 * most MaxCount and logs failed batches without stopping. Listing failures set the shared
 * HasErrors and DownloadException, and a HasErrors already true on entry stops collection before
 * anything is gathered.
 */
using FTM.Data;
using FTM.Shared;
using FTM.Sync.Shared;
using TaldaTor.Shared;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using WebServiceProxies.API3.Exception;
using WebServiceProxies.API3.ServiceProvider;

namespace FTM.Sync.Manager
{
    public partial class SyncManager
    {
        /// <summary>
        /// Lists every citation of the tree and deletes the ones that fall inside the window and
        /// are unknown locally. Deletions still run for whatever was gathered before a listing
        /// failure ended the loop.
        /// </summary>
        private void ProcessRemoveDuplicatePersonsCitations(long treeId, DateTime startupdate, DateTime endupdate)
        {
            // A set keeps each Gid once even if the same citation shows up on more than one page.
            HashSet<string> citationsforremove = new HashSet<string>();

            // The tree Gid is built from the numeric id and then wrapped as a member tree Gid,
            // which is what the list request expects.
            var treeGid = GidHelper.GenerateMemberTreeGID(GidHelper.GenerateTreeGID(treeId));
            var requestlistcitations = new API3IOListTreeCitations() { TreeGid = treeGid };
            requestlistcitations.Options = new IOOptions();
            // The cutoff sent to the server is one second after startupdate, for example 10:00:00
            // becomes 10:00:01.
            requestlistcitations.Options.CutoffDateTime = startupdate.AddSeconds(1);
            // The page size comes from _rowCount; the page number is set on each pass of the loop.
            requestlistcitations.Rows = _rowCount.ToString();

            // get all Citation-Gids on server
            int page = 1;
            int count = 0;
            // Retry budget for the current page. With MaxRetryCount 3 the counter goes 2, 1, 0,
            // and -1 on the fourth failure, so a page gets four attempts before HasErrors is set.
            int retryrowcount = MaxRetryCount;
            Guid generateanerrorGuid;
            do
            {
                // The loop ends when a page adds nothing to count, so count must start at zero on
                // every pass.
                count = 0;
                requestlistcitations.Page = page.ToString();
                var listCitationProvider = new BaseServiceProvider<IOBaseRequest, IOContainerResponse>(requestlistcitations, requestlistcitations);
                IOContainerResponse containerResponse;
                try
                {
                    containerResponse = listCitationProvider.SendRequest();

                    // A null response, or one with no server time or a default server time (year
                    // 1), is treated as a failed call. It is routed to the same handler as API
                    // errors so that it uses the retry budget.
                    if (containerResponse == null || containerResponse.ServerDateTime == null || containerResponse.ServerDateTime.Value.Year == 1)
                    {
                        throw new API3ResponseException<IOBaseRequest, IOContainerResponse>(requestlistcitations, containerResponse);
                    }
                }
                catch (API3ResponseException<IOBaseRequest, IOContainerResponse> ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider listCitationProvider.SendRequest(): result response contains error(s)");
                    generateanerrorGuid = Guid.NewGuid();
                    SyncLog.AddLogEntry(generateanerrorGuid.ToString() + " " + requestlistcitations.ToJson());
                    if (ex.Response != null)
                    {
                        SyncLog.AddLogEntry(generateanerrorGuid.ToString() + " " + ex.Response.ToJson());
                    }

                    // The error response is kept, but it is used only when the retries are
                    // exhausted and the code falls through to the checks below.
                    containerResponse = ex.Response;
                    retryrowcount--;
                    if(retryrowcount < 0)
                    {
                        HasErrors = true;
                    }
                    else
                    {
                        // In a do-while, continue jumps to the condition, so count = 1 keeps the
                        // loop alive. Page is not incremented, so the same page is requested
                        // again.
                        count = 1;
                        continue;
                    }
                    
                }
                catch (Exception ex)
                {
                    // Any other exception ends the listing at once with no retry, and is stored in
                    // DownloadException for the caller.
                    SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider listCitationProvider.SendRequest(): result error(s)");
                    containerResponse = null;
                    HasErrors = true;
                    DownloadException = ex;
                }

                // Reached after a successful call or after the retries are used up, so the next
                // page starts with a full budget.
                retryrowcount = MaxRetryCount;
                page++;

                // Stops on a missing container or on any error, including a HasErrors set before
                // this method ran. Gids gathered from earlier pages are still deleted below.
                if (containerResponse?.Container == null || HasErrors == true)
                {
                    break;
                } 
                if (containerResponse.Container.Citations != null )
                {
                    // Count grows by every citation on the page, including those filtered out
                    // below. Paging therefore continues as long as the server returns rows, and
                    // stops on a null or empty list.
                    count += containerResponse.Container.Citations.Count;
                    foreach (var citation in containerResponse.Container.Citations)
                    {
                        if (!string.IsNullOrEmpty(citation?.Gid?.V) && !citationsforremove.Contains(citation.Gid.V))
                        {
                            // Both dates must lie in the window. With a window of 10:00–10:05, a
                            // citation created at 10:01 and modified at 10:04 with no local id is
                            // removed, while one modified at 10:06 is kept.
                            if (citation.Cd >= startupdate && citation.Md <= endupdate && !IsCitationInSyncTable(citation))
                            {
                                citationsforremove.Add(citation.Gid.V);
                            }
                        }
                    }
                }
            } while (count > 0);

            // Gids are split into batches of MaxCount. For example, 120 Gids with MaxCount 50 give
            // requests of 50, 50 and 20.
            if (citationsforremove.Count > 0)
            {
                int cntr = 0;
                List<API3UpdateContainerRequest> requestlist = new List<API3UpdateContainerRequest>();
                API3UpdateContainerRequest updatecontainer = new API3UpdateContainerRequest();
                // Each batch gets its own container with a "3.0" version argument and only a
                // citation list filled in.
                updatecontainer.Container = new Container(null, null, null, null, null, null, null,"3.0") { Citations = new List<Citation>() };

                foreach (string gidcitation in citationsforremove )
                {
                    // The deletion marker carries only the Gid and the delete status; all other
                    // fields stay null.
                    Citation deletedCitation = new Citation(null, null, null, null, null, null, null, null, null, null, null,null, null, null, null)
                                            { Us = EntityBase.UsEnum.D,
                                                Gid = new Gid(gidcitation, null) };
                    updatecontainer.Container.Citations.Add(deletedCitation);
                    cntr++;
                    // The counter resets after each full batch, so the comparison with == is hit
                    // once per batch.
                    if (cntr == MaxCount)
                    {
                        requestlist.Add(updatecontainer);
                        cntr = 0;
                        updatecontainer = new API3UpdateContainerRequest();
                        updatecontainer.Container = new Container(null, null, null, null, null, null, null, "3.0") { Citations = new List<Citation>() };
                    }
                }
                // Adds the partial last batch. With exactly 100 Gids and MaxCount 50 the container
                // is empty here, and no third request is sent.
                if (updatecontainer.Container.Citations.Count > 0)
                {
                    requestlist.Add(updatecontainer);
                }
                foreach (API3UpdateContainerRequest requestremove in requestlist)
                {
                    // Batches are sent one after another. A failed batch is logged and the loop
                    // goes on to the next one, without setting HasErrors.
                    UpdateContainerResponse updateCitationResponse = new UpdateContainerProvider(requestremove).SendRequest();
                    if (updateCitationResponse == null || (updateCitationResponse.Errors != null && updateCitationResponse.Errors.Any()))
                    {
                        // One Guid prefixes both log lines so that the request and response of the
                        // same failure can be matched up.
                        Guid generategidguid = Guid.NewGuid();
                        SyncLog.AddLogEntry(generategidguid.ToString() + " Error delete Citation request : " + requestremove?.ToJson());

                        SyncLog.AddLogEntry(generategidguid.ToString() + " Error delete Citation response : " + updateCitationResponse?.ToJson());
                    }
                }
            }
        }
        /// <summary>
        /// Same collect, batch and delete flow as for citations, applied to citation sources. A
        /// source counts as known when it has a local FTM id.
        /// </summary>
        private void ProcessRemoveDuplicateSources(long treeId, DateTime startupdate, DateTime endupdate)
        {
            HashSet<string> sourcesforremove = new HashSet<string>();

            var treeGid = GidHelper.GenerateMemberTreeGID(GidHelper.GenerateTreeGID(treeId));
            var requestlistsources = new API3IOListTreeCitationSources() { TreeGid = treeGid };
            requestlistsources.Options = new IOOptions();
            // The cutoff is again one second after startupdate, and the page size comes from
            // _rowCount.
            requestlistsources.Options.CutoffDateTime = startupdate.AddSeconds(1);
            requestlistsources.Rows = _rowCount.ToString();

            // get all Source-Gids on server
            int page = 1;
            int count = 0;
            // The budget works as for citations: MaxRetryCount plus one failed attempts on the
            // same page before HasErrors is set.
            int retryrowcount = MaxRetryCount;
            Guid generateanerrorGuid;
            do
            {
                count = 0;
                requestlistsources.Page = page.ToString();
                var listSourcesProvider = new BaseServiceProvider<IOBaseRequest, IOContainerResponse>(requestlistsources, requestlistsources);
                IOContainerResponse containerResponse;
                try
                {
                    containerResponse = listSourcesProvider.SendRequest();
                    if (containerResponse == null || containerResponse.ServerDateTime == null || containerResponse.ServerDateTime.Value.Year == 1)
                    {
                        throw new API3ResponseException<IOBaseRequest, IOContainerResponse>(requestlistsources, containerResponse);
                    }
                }
                catch (API3ResponseException<IOBaseRequest, IOContainerResponse> ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider listSourcesProvider.SendRequest(): result response contains error(s)");
                    generateanerrorGuid = Guid.NewGuid();
                    SyncLog.AddLogEntry(generateanerrorGuid.ToString() + " " + requestlistsources.ToJson());
                    if (ex.Response != null)
                    {
                        SyncLog.AddLogEntry(generateanerrorGuid.ToString() + " " + ex.Response.ToJson());
                    }

                    containerResponse = ex.Response;
                    retryrowcount--;
                    if (retryrowcount < 0)
                    {
                        HasErrors = true;
                    }
                    else
                    {
                        // Keeps the do-while running and repeats the current page, because page is
                        // advanced only below.
                        count = 1;
                        continue;
                    }

                }
                catch (Exception ex)
                {
                    // Other exceptions end the listing with no retry and are stored in
                    // DownloadException.
                    SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider listSourcesProvider.SendRequest(): result error(s)");
                    containerResponse = null;
                    HasErrors = true;
                    DownloadException = ex;
                }

                retryrowcount = MaxRetryCount;
                page++;

                // Breaks on a missing container or on any error, whether set here or earlier.
                // Sources gathered so far are still deleted.
                if (containerResponse?.Container == null || HasErrors == true)
                {
                    break;
                }
                if (containerResponse.Container?.Sources != null)
                {
                    // Every returned source counts toward paging, whether or not it is selected.
                    count += containerResponse.Container.Sources.Count;
                    foreach (var source in containerResponse.Container.Sources)
                    {
                        if (string.IsNullOrEmpty(source.Gid.V) == false && !sourcesforremove.Contains(source.Gid.V))
                        {
                            // Only sources created at or after startupdate, modified at or before
                            // endupdate, and with no local id are selected.
                            if (source.Cd >= startupdate && source.Md <= endupdate && !IsSourceInSyncTable(source))
                            {
                                sourcesforremove.Add(source.Gid.V);
                            }
                        }
                    }
                }
            } while (count > 0);

            if (sourcesforremove.Count > 0)
            {
                int cntr = 0;
                List<API3UpdateContainerRequest> requestlist = new List<API3UpdateContainerRequest>();
                API3UpdateContainerRequest updatecontainer = new API3UpdateContainerRequest();
                updatecontainer.Container = new Container(null, null, null, null, null, null, null, "3.0") { Sources = new List<CitationSource>() };

                foreach (string gidsource in sourcesforremove)
                {
                    CitationSource deletedSource = new CitationSource(null, null, null, null, null, null, null, null, null, null, null, null, null)
                    {
                        Us = EntityBase.UsEnum.D,
                        Gid = new Gid(gidsource, null)
                    };
                    updatecontainer.Container.Sources.Add(deletedSource);
                    cntr++;
                    // Splits the deletions into batches of MaxCount sources, each in a fresh
                    // container.
                    if (cntr == MaxCount)
                    {
                        requestlist.Add(updatecontainer);
                        cntr = 0;
                        updatecontainer = new API3UpdateContainerRequest();
                        updatecontainer.Container = new Container(null, null, null, null, null, null, null, "3.0") { Sources = new List<CitationSource>() };
                    }
                }
                // Sends the remainder batch only when it holds at least one source.
                if (updatecontainer.Container.Sources.Count > 0)
                {
                    requestlist.Add(updatecontainer);
                }
                foreach (API3UpdateContainerRequest requestremove in requestlist)
                {
                    // Failed batches are logged with a shared Guid, and the remaining batches are
                    // still sent.
                    UpdateContainerResponse updateSourceResponse = new UpdateContainerProvider(requestremove).SendRequest();
                    if (updateSourceResponse == null || (updateSourceResponse.Errors != null && updateSourceResponse.Errors.Any()))
                    {
                        Guid generategidguid = Guid.NewGuid();
                        SyncLog.AddLogEntry(generategidguid.ToString() + " Error delete Source request : " + requestremove?.ToJson());

                        SyncLog.AddLogEntry(generategidguid.ToString() + " Error delete Source response : " + updateSourceResponse?.ToJson());
                    }
                }
            }
        }
        /// <summary>
        /// Repositories are read with a single POST request, with no paging and no retry, then
        /// filtered and deleted in batches like the other entity kinds.
        /// </summary>
        private void ProcessRemoveDuplicateRepositories(long treeId, DateTime startupdate, DateTime endupdate)
        {
            HashSet<string> reposforremove = new HashSet<string>();
            var treeGid = GidHelper.GenerateMemberTreeGID(GidHelper.GenerateTreeGID(treeId));
            var requestlistrepo = new API3PostRequest("/btas/person/listcitationrepositories");
            var requestlistrepores = new ListCitationRepositoriesRequest(treeGid);
            // The first argument carries the endpoint path and the second carries the body holding
            // the tree Gid.
            var responseListRepoProvider = new BaseServiceProvider<ListCitationRepositoriesRequest, ListCitationRepositoriesResponse>(requestlistrepo, requestlistrepores);
            ListCitationRepositoriesResponse responseCitRepo;
            try
            {
                responseCitRepo = responseListRepoProvider.SendRequest();
            }
            catch (API3ResponseException<ListCitationRepositoriesRequest, ListCitationRepositoriesResponse> ex)
            {
                SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider responseListRepoProvider.SendRequest(): result response contains error(s)");
                Guid generateanerrorGuid = Guid.NewGuid();
                SyncLog.AddLogEntry(generateanerrorGuid.ToString() + " " + requestlistrepores.ToJson());
                if (ex.Response != null)
                {
                    SyncLog.AddLogEntry(generateanerrorGuid.ToString() + " " + ex.Response.ToJson());
                }
                responseCitRepo = ex.Response;
                // Unlike the paged listings, any API error here sets HasErrors right away.
                HasErrors = true;
            }
            catch (Exception ex)
            {
                SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider responseListRepoProvider.SendRequest(): result error(s)");
                responseCitRepo = null;
                HasErrors = true;
                DownloadException = ex;
            }
            // Nothing is deleted when cancellation has been flagged or when any error is set,
            // including one left by an earlier pass such as the citation or source listing.
            if (_cancelHandled || HasErrors)
            {
                return;
            }
            if (responseCitRepo != null && responseCitRepo.Container != null && responseCitRepo.Container.Repositories != null)
            {
                foreach (var repository in responseCitRepo.Container.Repositories)
                {
                    // Skips null repositories, missing Gids and Gids already selected.
                    if (string.IsNullOrEmpty(repository?.Gid?.V) == false && !reposforremove.Contains(repository.Gid.V))
                    {
                        // Uses the same window test as the other passes: created at or after
                        // startupdate, modified at or before endupdate, and not mapped locally.
                        if (repository.Cd >= startupdate && repository.Md <= endupdate && !IsRepositoryInSyncTable(repository))
                        {
                            reposforremove.Add(repository.Gid.V);
                        }
                    }
                }
            }
            if (reposforremove.Count > 0)
            {
                int cntr = 0;
                List<API3UpdateContainerRequest> requestlist = new List<API3UpdateContainerRequest>();
                API3UpdateContainerRequest updatecontainer = new API3UpdateContainerRequest();
                updatecontainer.Container = new Container(null, null, null, null, null, null, null, "3.0") { Repositories = new List<CitationRepository>() };

                foreach (string gidrepo in reposforremove)
                {
                    CitationRepository deletedRepository = new CitationRepository(null, null, null, null, null, null, null, null, null, null)
                    {
                        Us = EntityBase.UsEnum.D,
                        Gid = new Gid(gidrepo, null)
                    };
                    updatecontainer.Container.Repositories.Add(deletedRepository);
                    cntr++;
                    // Each full batch of MaxCount repositories becomes one request, and a new
                    // container is started.
                    if (cntr == MaxCount)
                    {
                        requestlist.Add(updatecontainer);
                        cntr = 0;
                        updatecontainer = new API3UpdateContainerRequest();
                        updatecontainer.Container = new Container(null, null, null, null, null, null, null, "3.0") { Repositories = new List<CitationRepository>() };
                    }
                }
                // Adds the partial last batch when it is not empty.
                if (updatecontainer.Container.Repositories.Count > 0)
                {
                    requestlist.Add(updatecontainer);
                }
                foreach (API3UpdateContainerRequest requestremove in requestlist)
                {
                    // Each batch is sent on its own; errors are logged with a shared Guid and do
                    // not stop the later batches.
                    UpdateContainerResponse updateRepoResponse = new UpdateContainerProvider(requestremove).SendRequest();
                    if (updateRepoResponse == null || (updateRepoResponse.Errors != null && updateRepoResponse.Errors.Any()))
                    {
                        Guid generategidguid = Guid.NewGuid();
                        SyncLog.AddLogEntry(generategidguid.ToString() + " Error deleting Repo request : " + requestremove?.ToJson());

                        SyncLog.AddLogEntry(generategidguid.ToString() + " Error deleting Repo response : " + updateRepoResponse?.ToJson());
                    }
                }
            }
        }
        /// <summary>
        /// A citation counts as mapped when the identifier taken from its Gid resolves to a nonzero
        /// local citation id. Zero means no mapping, and a citation with no Gid is never mapped.
        /// </summary>
        private bool IsCitationInSyncTable(Citation citation)
        {
            if (string.IsNullOrEmpty(citation?.Gid?.V))
            {
                return false;
            }
            string citationGIDId = GidHelper.GetIdentifier(citation.Gid);
            long citationId = GetCitationCitationId(citationGIDId);
            return citationId != 0;
        }
        /// <summary>
        /// A source counts as mapped when its Gid identifier resolves to a non-empty local FTM id.
        /// A source with no Gid is reported as unmapped.
        /// </summary>
        private bool IsSourceInSyncTable(CitationSource source)
        {
            if (string.IsNullOrEmpty(source?.Gid?.V))
            {
                return false;
            }
            string sourceGIDId = GidHelper.GetIdentifier(source.Gid);
            string sourceId = GetSourceFtmId(sourceGIDId);
            return string.IsNullOrEmpty(sourceId) == false;
        }
        /// <summary>
        /// A repository counts as mapped when its Gid identifier resolves to a non-empty local FTM
        /// id. A repository with no Gid is reported as unmapped.
        /// </summary>
        private bool IsRepositoryInSyncTable(CitationRepository repo)
        {
            if (string.IsNullOrEmpty(repo?.Gid?.V))
            {
                return false;
            }
            string repoGIDId = GidHelper.GetIdentifier(repo.Gid);
            string repoId = GetRepositoryFtmId(repoGIDId);
            return string.IsNullOrEmpty(repoId) == false;
        }
    }
}
