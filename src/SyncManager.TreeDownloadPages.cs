/*
 * Pages through a tree's person list and downloads full person data and notes for each page.
 * DownloadTreePages claims page numbers through the shared currentPage under currentPageLock and
 * clears the shared haveItems flag when a page comes back short or empty. For each page it calls
 * DownloadPersonsInfo and then DownloadPersonsNoteInfo. When a batch request gets an error
 * response, these methods fall back to per-person requests, and a failure sets manager.HasErrors,
 * which ends paging and keeps later results out. Persons are appended to
 * downloadTree.PersonsCollection under downloadTreeLock, and non-blank notes go into personNotes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FTM.Sync.Shared;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using WebServiceProxies.API3.Exception;
using WebServiceProxies.API3.ServiceProvider;
using Person = Sync.ATM3.Model.Person;

namespace FTM.Sync.Manager
{
    public partial class SyncManager : IDisposable
    {
        private sealed partial class TreeDownloadScope
        {
            #region DownloadUserChanges

            /// <summary>
            /// Fetches notes for one page's Gids in a single request. An error response switches to
            /// downloadPersonsNoteInfoOneByOne, and any other exception marks the sync failed. Only
            /// persons with a Gid and a non-blank note text are kept.
            /// </summary>
            internal void DownloadPersonsNoteInfo(List<MemberTreePersonGid> downList)
            {
                API3GetPersonsRequest downloadPersonsRequest = new API3GetPersonsRequest();
                downloadPersonsRequest.PersonGids = new List<MemberTreePersonGid>();
                downloadPersonsRequest.PersonGids.AddRange(downList);

                // Each request kind uses its own option flags: (true, true) here, (false, true)
                // for person data, and (false, false) in DownloadPersonOneByOne.
                downloadPersonsRequest.InitializeOptions(true, true);

                BaseServiceProvider<GetPersonsRequest, GetPersonsResponse> getPersonsProvider = new BaseServiceProvider<GetPersonsRequest, GetPersonsResponse>(downloadPersonsRequest,
                                                                                                                                                                downloadPersonsRequest);
                GetPersonsResponse downloadPersonsResponse;
                try
                {
                    downloadPersonsResponse = getPersonsProvider.SendRequest();
                }
                catch (API3ResponseException<GetPersonsRequest, GetPersonsResponse> ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider getPersonsProvider.SendRequest(): result response contains error(s)");

                    // One fresh Guid prefixes the request and response log lines, so the entries
                    // for this failure can be matched up in the log.
                    var guid = Guid.NewGuid();
                    SyncLog.AddLogEntry(guid + " " + downloadPersonsRequest.ToJson());
                    if (ex.Response != null)
                        SyncLog.AddLogEntry(guid + " " + ex.Response.ToJson());

                    //OneByOne for failed person
                    SyncLog.AddLogEntry(guid + " Try oneByone...");

                    downloadPersonsResponse = downloadPersonsNoteInfoOneByOne(downList);

                    // The fallback counts as failed only when it returns no person list. A partial
                    // list still counts as success, and an error set earlier stays set.
                    manager.HasErrors |= downloadPersonsResponse?.Container?.Persons == null;
                }
                catch (Exception ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider getPersonsProvider.SendRequest(): result error(s)");

                    // Other exceptions get no fallback: this page's notes are dropped, and the
                    // failure and its exception are recorded on the manager.
                    downloadPersonsResponse = null;
                    manager.HasErrors = true;
                    manager.DownloadException = ex;
                }

                // HasErrors may already have been set by the person-data download that runs just
                // before this, or by another page; in that case nothing is stored.
                if (downloadPersonsResponse?.Container?.Persons != null && !manager.HasErrors)
                {
                    foreach (Person downloadedPerson in downloadPersonsResponse.Container.Persons)
                    {
                        if (downloadedPerson.Gid != null)
                        {
                            if (!string.IsNullOrWhiteSpace(downloadedPerson.Note?.Txt))
                            {
                                // TryAdd leaves an existing entry alone, so a Gid seen twice keeps
                                // the note stored first.
                                personNotes.TryAdd(downloadedPerson.Gid, downloadedPerson.Note);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Single-person request with both options false. Any failure sets manager.HasErrors and
            /// returns null, and that flag stops the sync.
            /// </summary>
            internal GetPersonsResponse DownloadPersonOneByOne(MemberTreePersonGid personGid)
            {
                API3GetPersonsRequest downloadPersonsRequest = new API3GetPersonsRequest();
                downloadPersonsRequest.PersonGids = new List<MemberTreePersonGid>();
                downloadPersonsRequest.PersonGids.Add(personGid);

                downloadPersonsRequest.InitializeOptions(false, false);

                BaseServiceProvider<GetPersonsRequest, GetPersonsResponse> getPersonsProvider = new BaseServiceProvider<GetPersonsRequest, GetPersonsResponse>(downloadPersonsRequest,
                                                                                                                                                                downloadPersonsRequest);
                GetPersonsResponse downloadPersonsResponse = null;
                try
                {
                    downloadPersonsResponse = getPersonsProvider.SendRequest();
                }
                catch (API3ResponseException<GetPersonsRequest, GetPersonsResponse> ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadFullTreeServiceProvider getPersonsProvider.SendRequest(): result response contains error(s) (OneByOne)");

                    var guid = Guid.NewGuid();
                    if (downloadPersonsRequest != null)
                        SyncLog.AddLogEntry(guid + " " + downloadPersonsRequest.ToJson());
                    if (ex?.Response != null)
                        SyncLog.AddLogEntry(guid + " " + ex.Response.ToJson());

                    SyncLog.AddLogEntry($"{guid} Fatal failure - stop sync. Can't download person {personGid.V}");

                    //we can't download the person, so sync should be stopped
                    downloadPersonsResponse = null;
                    manager.HasErrors = true;
                    manager.DownloadException = ex;
                }
                catch (Exception ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadFullTreeServiceProvider getPersonsProvider.SendRequest(): result error(s) (OneByOne)");

                    downloadPersonsResponse = null;

                    manager.HasErrors = true;
                    manager.DownloadException = ex;
                }

                // On success the response is returned without checking its Container, so callers
                // must test it themselves.
                return downloadPersonsResponse;
            }

            /// <summary>
            /// Stands in for a failed batch by requesting each Gid on its own and merging the
            /// results into one response. A null list returns null, and an empty list returns a
            /// response with an empty person list. Example with three Gids where the second fails
            /// fatally: the first person is added, the second sets HasErrors, the third is still
            /// requested but not added, and null is returned.
            /// </summary>
            internal GetPersonsResponse DownloadPersonsInfoOneByOne(List<MemberTreePersonGid> downList)
            {
                if (downList == null)
                    return null;

                // Built by hand so the caller can read it like a service response; the Container's
                // other constructor arguments are null.
                GetPersonsResponse downloadPersonsResponse = new GetPersonsResponse(null);
                downloadPersonsResponse.Container = new Container(null, null, null, null, null, null, null, "3.0");
                downloadPersonsResponse.Container.Persons = new List<Person>();

                foreach (MemberTreePersonGid personGid in downList)
                {
                    API3GetPersonsRequest downloadPersonRequest = new API3GetPersonsRequest();
                    downloadPersonRequest.PersonGids = new List<MemberTreePersonGid>();
                    downloadPersonRequest.PersonGids.Add(personGid);

                    // Same option flags as the batch request in DownloadPersonsInfo that this
                    // method stands in for.
                    downloadPersonRequest.InitializeOptions(false, true);

                    BaseServiceProvider<GetPersonsRequest, GetPersonsResponse> getPersonsProvider = new BaseServiceProvider<GetPersonsRequest, GetPersonsResponse>(downloadPersonRequest,
                                                                                                                                                                    downloadPersonRequest);
                    GetPersonsResponse personResponse = null;
                    try
                    {
                        personResponse = getPersonsProvider.SendRequest();
                    }
                    catch (API3ResponseException<GetPersonsRequest, GetPersonsResponse> ex)
                    {
                        SyncLog.AddLogEntry(ex, "DownloadFullTreeServiceProvider getPersonsProvider.SendRequest(): result response contains error(s) (OneByOne)");

                        var guid = Guid.NewGuid();
                        if (downloadPersonRequest != null)
                            SyncLog.AddLogEntry(guid + " " + downloadPersonRequest.ToJson());
                        if (ex?.Response != null)
                            SyncLog.AddLogEntry(guid + " " + ex.Response.ToJson());

                        // Only one error response is recovered: error code 7 with exactly one
                        // error, keyed "ServiceException", whose message equals the given text
                        // exactly. Any other error response is fatal for the sync.
                        if (ex?.Response?.ErrorCode == 7
                            && (ex.Response.Errors?.Count ?? 0) == 1
                            && ex.Response.Errors.ContainsKey("ServiceException")
                            && (ex.Response.Errors["ServiceException"]?.Message?.Equals("Reserved CollectionId (1006) not valid for RecordGID") ?? false))
                        {
                            SyncLog.AddLogEntry(guid + " Start One Person downloading without evidences (API-181 fix)...");

                            // The person is requested again through
                            // downloadPersonsInfoOneByOneWithoutEvidences. Its result is added
                            // below like any other response, as long as HasErrors is still clear.
                            personResponse = downloadPersonsInfoOneByOneWithoutEvidences(personGid);
                        }
                        else
                        {
                            SyncLog.AddLogEntry($"{guid} Fatal failure - stop sync. Can't download person {personGid.V}");

                            //we can't download the person, so sync should be stopped
                            downloadPersonsResponse = null;
                            manager.HasErrors = true;
                            manager.DownloadException = ex;
                        }
                    }
                    catch (Exception ex)
                    {
                        SyncLog.AddLogEntry(ex, "DownloadFullTreeServiceProvider getPersonsProvider.SendRequest(): result error(s) (OneByOne)");

                        downloadPersonsResponse = null;

                        manager.HasErrors = true;
                        manager.DownloadException = ex;

                        // break stops requesting the remaining Gids, and the method returns null.
                        break;
                    }

                    // Once manager.HasErrors is set, even by an earlier page or person, no more results
                    // are added.
                    if (personResponse?.Container?.Persons != null && !manager.HasErrors)
                        downloadPersonsResponse.Container.Persons.AddRange(personResponse.Container.Persons);
                }

                return downloadPersonsResponse;
            }

            /// <summary>
            /// Downloads person data for one page's Gids in a single request. An error response
            /// falls back to DownloadPersonsInfoOneByOne, and any other exception marks the sync
            /// failed. Results are appended only while HasErrors is still clear.
            /// </summary>
            internal void DownloadPersonsInfo(List<MemberTreePersonGid> downList)
            {
                API3GetPersonsRequest downloadPersonsRequest = new API3GetPersonsRequest();
                downloadPersonsRequest.PersonGids = new List<MemberTreePersonGid>();
                // downList must not be null, because AddRange throws on null; DownloadTreePages
                // always passes a list it has just built.
                downloadPersonsRequest.PersonGids.AddRange(downList);

                downloadPersonsRequest.InitializeOptions(false, true);

                BaseServiceProvider<GetPersonsRequest, GetPersonsResponse> getPersonsProvider = new BaseServiceProvider<GetPersonsRequest, GetPersonsResponse>(downloadPersonsRequest,
                                                                                                                                                                downloadPersonsRequest);
                GetPersonsResponse downloadPersonsResponse;
                try
                {
                    downloadPersonsResponse = getPersonsProvider.SendRequest();
                }
                catch (API3ResponseException<GetPersonsRequest, GetPersonsResponse> ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider getPersonsProvider.SendRequest(): result response contains error(s)");

                    var guid = Guid.NewGuid();
                    SyncLog.AddLogEntry(guid + " " + downloadPersonsRequest.ToJson());
                    if (ex.Response != null)
                        SyncLog.AddLogEntry(guid + " " + ex.Response.ToJson());

                    //OneByOne for failed person
                    SyncLog.AddLogEntry(guid + " Start One By One downloading...");

                    // The one-by-one path sets manager.HasErrors itself on a fatal person error, so it
                    // is not set here.
                    downloadPersonsResponse = DownloadPersonsInfoOneByOne(downList);
                }
                catch (Exception ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider getPersonsProvider.SendRequest(): result error(s)");

                    downloadPersonsResponse = null;

                    manager.HasErrors = true;
                    manager.DownloadException = ex;
                }

                if (downloadPersonsResponse?.Container?.Persons != null && !manager.HasErrors)
                {
                    // Appends to the shared downloadTree happen under downloadTreeLock.
                    lock (downloadTreeLock)
                    {
                        downloadTree.PersonsCollection.AddRange(downloadPersonsResponse.Container.Persons);
                    }
                }
            }

            #endregion

            #region DownloadTreePages

            /// <summary>
            /// Loops over pages: it claims the next page number, lists that page's persons, and
            /// downloads their data and notes. The loop ends when the list runs out, the sync is
            /// cancelled, or HasErrors is set. A failed listing is retried on the same page before
            /// the sync is marked failed.
            /// </summary>
            internal void DownloadTreePages()
            {
                // retryCount equal to MaxRetryCount means the current page has not failed. Only
                // then is the end-of-data check applied and a new page claimed.
                int retryCount = MaxRetryCount;
                int currentPageCounter = 0;
                do
                {
                    // A retry skips this check, so a page that failed is requested again even if
                    // haveItems has been cleared since.
                    if (!haveItems && retryCount == MaxRetryCount)
                        break;

                    #region IOListTreePersons

                    API3IOListTreePersons listTreePersonsRequest = new API3IOListTreePersons();
                    listTreePersonsRequest.TreeGid = treeGid;
                    listTreePersonsRequest.Options = new IOOptions(null);
                    listTreePersonsRequest.Options.CutoffDateTime = startupdate.AddSeconds(1);
                    // Rows is the page size, and the same _rowCount is used below to detect a
                    // short last page.
                    listTreePersonsRequest.Rows = manager._rowCount.ToString();

                    if (retryCount == MaxRetryCount)
                    {
                        lock (currentPageLock)
                        {
                            // Pre-incrementing the shared counter under the lock gives each claim
                            // its own page number. Example: if currentPage is 4, this claim gets 5
                            // and the next one gets 6.
                            if (haveItems)
                                currentPageCounter = ++currentPage;
                            else
                                currentPageCounter = 0;
                        }
                    }

                    // Page 0 means no page was claimed. A claimed page, or one awaiting its retry,
                    // is still requested after another loop saw the end.
                    if (currentPageCounter == 0 || manager._cancelHandled)
                        break;

                    listTreePersonsRequest.Page = currentPageCounter.ToString();

                    BaseServiceProvider<IOBaseRequest, IOContainerResponse> listPersonsProvider =
                        new BaseServiceProvider<IOBaseRequest, IOContainerResponse>(listTreePersonsRequest,
                                                                                        listTreePersonsRequest);

                    IOContainerResponse listPersonsResponse;
                    try
                    {
                        listPersonsResponse = listPersonsProvider.SendRequest();

                        // A response with no ServerDateTime, or with a default date whose year is
                        // 1, is treated as an error response so that it takes the retry path.
                        if (listPersonsResponse?.ServerDateTime == null || listPersonsResponse.ServerDateTime.Value.Year == 1)
                            throw new API3ResponseException<IOBaseRequest, IOContainerResponse>(listTreePersonsRequest, listPersonsResponse);
                    }
                    catch (API3ResponseException<IOBaseRequest, IOContainerResponse> ex)
                    {
                        SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider listPersonsProvider.SendRequest(): result response contains error(s)");

                        var guid = Guid.NewGuid();
                        SyncLog.AddLogEntry(guid + " " + listTreePersonsRequest.ToJson());
                        if (ex.Response != null)
                            SyncLog.AddLogEntry(guid + " " + ex.Response.ToJson());

                        // This keeps the variable definitely assigned. Once retries run out,
                        // HasErrors is set and the check below breaks before the value is read.
                        listPersonsResponse = ex.Response;

                        // Example with MaxRetryCount 3: failures leave 2, 1 and 0, and each of
                        // those is retried. The fourth failure leaves -1 and sets HasErrors, so a
                        // page is tried MaxRetryCount + 1 times. continue jumps to the while
                        // condition, so a cancellation still ends the loop.
                        retryCount--;
                        if (retryCount >= 0)
                        {
                            SyncLog.AddLogEntry(guid + " Retry ");
                            continue;
                        }

                        manager.HasErrors = true;
                    }
                    catch (Exception ex)
                    {
                        SyncLog.AddLogEntry(ex, "DownloadChangesTreeServiceProvider listPersonsProvider.SendRequest(): result error(s)");

                        // Transport and other exceptions get no retry; the page fails at once.
                        listPersonsResponse = null;
                        manager.HasErrors = true;
                        manager.DownloadException = ex;
                    }
                    #endregion

                    if (manager._cancelHandled || manager.HasErrors)
                        break;

                    //If we have no data, we are done paging through the tree.
                    if ((listPersonsResponse?.Container?.Persons?.Count ?? 0) == 0)
                    {
                        lock (haveItemsLock)
                        {
                            haveItems = false;
                        }
                        break;
                    }

                    // A page shorter than _rowCount is the last one. It is still processed, but no
                    // further page is claimed. Example: _rowCount 500 and 320 persons listed means
                    // this page is downloaded, and the next pass breaks at the haveItems check.
                    if (listPersonsResponse.Container.Persons.Count < manager._rowCount)
                    {
                        lock (haveItemsLock)
                        {
                            haveItems = false;
                        }
                    }

                    retryCount = MaxRetryCount; // restore default retry count for the next page

                    List<MemberTreePersonGid> downList = new List<MemberTreePersonGid>();
                    foreach (Person listedPerson in listPersonsResponse.Container.Persons)
                    {
                        // Each listed person's Gid value is wrapped again as a MemberTreePersonGid
                        // for the data and note requests.
                        downList.Add(new MemberTreePersonGid(listedPerson.Gid.V));
                        if (manager._cancelHandled)
                            break;
                    }

                    if (manager._cancelHandled)
                        break;

                    #region Download PersonInformation

                    // Person data is fetched before notes. If DownloadPersonsInfo sets HasErrors,
                    // the note request is still sent but stores nothing, and the loop ends on its
                    // next check.
                    DownloadPersonsInfo(downList);
                    DownloadPersonsNoteInfo(downList);

                    // Sleeping for 1 ms gives up the rest of the time slice before the next page.
                    Thread.Sleep(1);

                    #endregion
                } while (!manager._cancelHandled);
            }

            #endregion
        }

        /// <summary>
        /// Pairs a person with the download scope so relationship ownership can be looked up.
        /// IsRelationshipUnowned joins the person's identifier, the related Gid's identifier and
        /// the role number with underscores, for example "A1_B2_3". It is true when
        /// GetRelationshipOwner returns 0 for that id.
        /// </summary>
        private sealed class PersonRelationScope
        {
            public Person person;
            public TreeDownloadScope downloadScope;

            internal bool IsRelationshipUnowned(FamilyRelation rel)
            {
                return downloadScope.manager.GetRelationshipOwner(new FTM.Sync.Data.Relationship
                {
                    AmtId = string.Format("{0}_{1}_{2}",
                        GidHelper.GetIdentifier(person.Gid),
                        GidHelper.GetIdentifier(rel.Tgid),
                        (int)FTM.Sync.Shared.API3.AP3TreesDataReader.RoleOf(rel))
                }) == 0;
            }
        }

        /// <summary>
        /// Checks whether a fact id has an FTM mapping for personFtmID. The three methods run the
        /// same test, each true when GetFactFtmId returns null or an empty string. They reach the
        /// manager through relationScope.downloadScope, so both must be set.
        /// </summary>
        private sealed class PersonFactScope
        {
            public long personFtmID;
            public PersonRelationScope relationScope;

            internal bool IsUnmappedFact(string amtId)
            {
                return string.IsNullOrEmpty(relationScope.downloadScope.manager.GetFactFtmId(amtId, personFtmID));
            }

            internal bool IsUnmappedFactInSecondPass(string amtId)
            {
                return string.IsNullOrEmpty(relationScope.downloadScope.manager.GetFactFtmId(amtId, personFtmID));
            }

            internal bool IsUnmappedFactInThirdPass(string amtId)
            {
                return string.IsNullOrEmpty(relationScope.downloadScope.manager.GetFactFtmId(amtId, personFtmID));
            }
        }

        /// <summary>
        /// Sync/Import owner types
        /// </summary>
        public enum OwnerType
        {
            Tree,
            Person,
            Fact,
            Citation,
            Source,
            Relationship
        }

        /// <summary>
        /// Person identifiers and dates
        /// </summary>
        private struct PersonEntity
        {
            public DateTime createDate;
            public DateTime modifyDate;
            public string amtId;
            public long ftmId;
            public string familySearchId;
        }
    }
}
