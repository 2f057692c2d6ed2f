/*
 * Handles media flagged as unsupported and recovers after an interrupted update. When settings
 * hold both a start time and a crash time, MakeRecoverIfNeed runs four cleanup passes over the
 * current tree for that window, in a fixed order. The timestamps are cleared only when every pass
 * finishes with no error and no cancel. The person pass starts several tasks that page the tree
 * into one shared TreeDownloadScope and waits for all of them. It then collects, per person, the
 * persons and person items to delete and sends the delete requests. HasErrors, _cancelHandled and
 * DownloadException are the state the passes share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Shared;
using FTM.Utilities;
using Ionic.Zip;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using WebServiceProxies.API3.Exception;
using WebServiceProxies.API3.ServiceProvider;
using Exception = System.Exception;
using MediaSubtypeEnum = FTM.Data.DF.Sync.DataObjects.MediaSubtypeEnum;
using Task = System.Threading.Tasks.Task;

namespace FTM.Sync.Manager
{
    public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// Answers true when the data provider or its media provider is missing, or when the lookup
        /// throws. Otherwise it answers true only when a media record exists for the id and its
        /// status is UnsupportedFormat. A missing record yields false.
        /// </summary>
        public bool IsMediaUnsupported(int ftmMediaId)
        {
            if (DataProvider?.SyncMediaProvider == null)
                return true;

            try
            {
                var media = DataProvider.SyncMediaProvider.GetMediaByFtmId(ftmMediaId);
                return media != null && media.Status == FTM.Data.DF.Sync.DataObjects.MediaStatus.UnsupportedFormat;
            }
            catch (Exception e)
            {
                SyncLog.AddLogEntry(e, "Can't get ignore unsupported media");
                return true;
            }
        }

        /// <summary>
        /// Acts only when IsMediaUnsupported answers true for the id, so media with no record or
        /// another status is left alone. A failed removal is logged, not thrown.
        /// </summary>
        public void RemoveFromUnsupportedList(int ftmMediaId)
        {
            if (!IsMediaUnsupported(ftmMediaId))
                return;

            try
            {
                DataProvider.SyncMediaProvider.RemoveMediaItem(ftmMediaId);
            }
            catch (Exception e)
            {
                SyncLog.AddLogEntry(e, "Can't ignore unsupported media");
            }
        }

        /// <summary>
        /// Only sets the flag. In this file the flag is read by MakeRecoverIfNeed before restoring
        /// and by the person pass after its download, and both then stop.
        /// </summary>
        public void Cancel()
        {
            _cancelHandled = true;
        }

        /// <summary>
        /// Runs recovery for the window between the stored start and crash times. The crash
        /// timestamp is cleared only through MakeSuccessRestore, so an unfinished or failed
        /// recovery leaves the settings as they were and the same window is processed again on the
        /// next call.
        /// </summary>
        public void MakeRecoverIfNeed()
        {
            var settings = GetSettings();
            // Both timestamps are required. If either is null or empty, nothing runs and the
            // settings are not touched.
            if (string.IsNullOrEmpty(settings?.StartUpdateByAncServerTime) || string.IsNullOrEmpty(settings.CrashUpdateByAncServerTime))
                return;
            // RoundtripKind keeps the kind written in the stored text, so a value ending in "Z"
            // parses as Utc. A string that does not parse throws, and this method does not catch
            // it.
            var start = DateTime.Parse(settings.StartUpdateByAncServerTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            var end = DateTime.Parse(settings.CrashUpdateByAncServerTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            // With no current state, the tree id used for every pass is 0.
            var treeId = GetCurrentState()?.TreeId ?? 0;
            // Reset before the passes, so that only errors from this run can block the restore
            // below.
            HasErrors = false;
            // The passes run in this order whatever the earlier ones reported. A failed person
            // pass sets HasErrors but lets the citation, source and repository passes still run,
            // unless it rethrows.
            ProcessRemoveDuplicatePersonsEventsAndRelations(treeId, start, end);
            ProcessRemoveDuplicatePersonsCitations(treeId, start, end);
            ProcessRemoveDuplicateSources(treeId, start, end);
            ProcessRemoveDuplicateRepositories(treeId, start, end);
            if (!HasErrors && !_cancelHandled)
                MakeSuccessRestore();
        }

        /// <summary>
        /// Empties both timestamps so the next MakeRecoverIfNeed returns at its first check. Any
        /// exception is swallowed, and then the timestamps stay stored and recovery runs again
        /// later.
        /// </summary>
        private void MakeSuccessRestore()
        {
            try
            {
                var settings = GetSettings();
                settings.CrashUpdateByAncServerTime = string.Empty;
                settings.StartUpdateByAncServerTime = string.Empty;
                SetSetting(settings);
            }
            catch
            { }
        }

        /// <summary>
        /// Holds the last download failure of the person pass: either the single
        /// RestServiceProviderException or the AggregateException from the waited tasks.
        /// </summary>
        public Exception DownloadException { get; set; }

        /// <summary>
        /// Downloads the member tree through a shared TreeDownloadScope and walks each downloaded
        /// person. For each one it decides whether the whole person or some events, names, genders
        /// and family relations fall inside the update window and lack a local counterpart. It then
        /// sends the deletions in batches. It returns without deleting anything when the download
        /// was cancelled or failed.
        /// </summary>
        private void ProcessRemoveDuplicatePersonsEventsAndRelations(long treeId, DateTime startupdate, DateTime endupdate)
        {
            ConcurrentDictionary<Gid, Note> personNotes = new ConcurrentDictionary<Gid, Note>();
            var downloadTree = new API3DownloadTreeResponse();
            var downloadTreeLock = new object();

            // The member tree Gid built from the numeric tree id. It is handed to the scope and to
            // both delete calls.
            var treeGid = GidHelper.GenerateMemberTreeGID(GidHelper.GenerateTreeGID(treeId));

            // All person requests are serialized on personRequestLock. HoldChangesTimer(false) is
            // paired with HoldChangesTimer(true) in finally, so the second call runs even when the
            // request throws.
            Func<List<MemberTreePersonGid>, GetPersonsResponse> downloadPersonsNoteInfoOneByOne = (personGids) =>
            {
                // Only one person request of this kind is in flight at a time. Callers on other
                // tasks block here until it is done.
                lock (personRequestLock)
                {
                    GetPersonsResponse response = null;
                    HoldChangesTimer(false);
                    try
                    {
                        GetPersonsServiceProvider personsServiceProvider = new GetPersonsServiceProvider();
                        personsServiceProvider.PersonsRequest = new API3GetPersonsRequest() { PersonGids = personGids };
                        response = personsServiceProvider.SendRequest();
                    }
                    finally
                    {
                        HoldChangesTimer(true);
                    }
                    return response;
                }
            };
            Action<List<MemberTreePersonGid>> downloadPersonsNoteInfo = (personGids) =>
            {
                var response = downloadPersonsNoteInfoOneByOne(personGids);
                if (response == null || response.Notes == null || response.Notes.Count == 0) return;
                foreach (var note in response.Notes)
                {
                    personNotes.ForceAdd(note.Key, note.Value);
                }
            };

            // Requests a single person, without personRequestLock and without holding the changes
            // timer. The media lists of the response are emptied in place, so callers get the
            // person data with no media.
            Func<MemberTreePersonGid, GetPersonsResponse> downloadPersonsInfoOneByOneWithoutEvidences = (personGid) =>
            {
                GetPersonsServiceProvider personsServiceProvider = new GetPersonsServiceProvider();
                personsServiceProvider.PersonsRequest = new API3GetPersonsRequest() { PersonGids = new List<MemberTreePersonGid>() { personGid } };
                var response = personsServiceProvider.SendRequest();
                // When both media lists are null there is nothing to empty, and the response is
                // returned unchanged.
                if (response.Media == null && response.MediaFiles == null)
                    return response;

                if (response.MediaFiles != null)
                {
                    response.MediaFiles.Clear();
                }

                // The Media list is cleared rather than set to null, so callers can enumerate it
                // without a null check.
                response.Media?.Clear();
                return response;
            };
            Func<List<MemberTreePersonGid>, GetPersonsResponse> downloadPersonsInfoOneByOne = (personGids) =>
            {
                lock (personRequestLock)
                {
                    GetPersonsResponse response = null;
                    HoldChangesTimer(false);
                    try
                    {
                        var personGid = personGids.FirstOrDefault();
                        var hasEvidences = false;
                        // The shared tree is read under downloadTreeLock, as the merge writes it.
                        lock (downloadTreeLock)
                        {
                            var person = downloadTree?.PersonsCollection?.Find(p => string.Compare(p.Gid.V, personGid.V, StringComparison.Ordinal) == 0);
                            hasEvidences = person?.Events?.Any(ev => ev.EventEvidences != null && ev.EventEvidences.Any()) ?? false;
                        }
                        response = hasEvidences ? downloadPersonsInfoOneByOneWithoutEvidences(personGid) : downloadPersonsNoteInfoOneByOne(personGids);
                    }
                    finally
                    {
                        HoldChangesTimer(true);
                    }
                    return response;
                }
            };
            Action<List<MemberTreePersonGid>> downloadPersonsInfo = (personGids) =>
            {
                var response = downloadPersonsInfoOneByOne(personGids);
                if (response == null)
                {
                    return;
                }

                lock (downloadTreeLock)
                {
                    var endPointGid = new MemberTreeEndPointGid("aa");
                    downloadTree = downloadTree ?? new API3DownloadTreeResponse();
                    //changes by transcriber in progress started
                    downloadTree.OverallChangesByTranscriberInProgress = downloadTree.OverallChangesByTranscriberInProgress ?? new List<Gid>();
                    var newTranscriberChanges = (response.OverallChangesByTranscriberInProgress ?? new List<Gid>()).Where(g => !g.Equals(endPointGid) && !downloadTree.OverallChangesByTranscriberInProgress.Contains(g));
                    downloadTree.OverallChangesByTranscriberInProgress.AddRange(newTranscriberChanges);
                    //changes by transcriber in progress finished

                    //assets started
                    downloadTree.Media = downloadTree.Media ?? new List<Asset>();
                    var newAssets = (response.Media ?? new List<Asset>()).Where(m => !m.Gid.Equals(endPointGid) && !downloadTree.Media.Contains(m));
                    downloadTree.Media.AddRange(newAssets);
                    //assets finished

                    //media files started
                    if (response.MediaFiles != null)
                    {
                        downloadTree.MediaFiles = downloadTree.MediaFiles ?? new List<MediaFile>();
                        var newMediaFiles = response.MediaFiles.Where(m => !m.Gid.Equals(endPointGid) && !downloadTree.MediaFiles.Contains(m));
                        downloadTree.MediaFiles.AddRange(newMediaFiles);
                    }
                    //media files finished

                    //media edit histories started
                    if (response.MediaEditHistoryItems != null)
                    {
                        downloadTree.MediaEditHistoryItems = downloadTree.MediaEditHistoryItems ?? new List<MediaEditHistoryItem>();
                        var newMediaEditHistoryItems = response.MediaEditHistoryItems.Where(m => !m.Gid.Equals(endPointGid) && !downloadTree.MediaEditHistoryItems.Contains(m));
                        downloadTree.MediaEditHistoryItems.AddRange(newMediaEditHistoryItems);
                    }
                    //media edit histories finished

                    //events started
                    if (response.PersonsCollection != null)
                    {
                        var events = response.PersonsCollection.SelectMany(person => person.Events ?? new List<ModelEvent>()).ToList();
                        foreach (var person in downloadTree.PersonsCollection)
                        {
                            person.Events = person.Events ?? new List<ModelEvent>();
                            person.Events.AddRange(events.Where(ev => string.Compare(ev.PersonGid.V, person.Gid.V, StringComparison.Ordinal) == 0 && !person.Events.Contains(ev)));
                        }
                    }
                    //events finished

                    //evidence started
                    if (response.EvidenceInfoCollection != null)
                    {
                        downloadTree.EvidenceInfoCollection = downloadTree.EvidenceInfoCollection ?? new List<EvidenceInfo>();
                        var newEvidenceInfoCollection = response.EvidenceInfoCollection.Where(e => !e.Gid.Equals(endPointGid) && !downloadTree.EvidenceInfoCollection.Contains(e));
                        downloadTree.EvidenceInfoCollection.AddRange(newEvidenceInfoCollection);
                    }
                    //evidence finished
                }
            };

            var currentPage = 0;
            var currentPageLock = new object();
            var haveItems = true;
            var haveItemsLock = new object();

            var action = new Action(() =>
            {
                while (true)
                {
                    var canDo = false;
                    int start;
                    lock (currentPageLock)
                    {
                        start = currentPage * MaxCount;
                        currentPage++;
                    }
                    lock (haveItemsLock)
                    {
                        canDo = haveItems && !_cancelHandled && !HasErrors;
                    }

                    if (!canDo)
                    {
                        return;
                    }

                    var keys = new List<string>();
                    var values = new List<List<string>>();
                    var treePersonsAreExists = false;
                    lock (treePersonsLock)
                    {
                        treePersonsAreExists = treePersons.Count > 0;
                    }
                    if (treePersonsAreExists)
                    {
                        lock (treePersonsLock)
                        {
                            foreach (var key in treePersons.Keys)
                            {
                                keys.Add(key);
                                var equalKeys = treePersons[key].ToList();
                                values.Add(equalKeys);
                            }

                            treePersons.Clear();
                        }

                        lock (updatedPersonsLock)
                        {
                            foreach (var value in values)
                            {
                                value.RemoveAll(updatedPersons.Contains);
                                foreach (var v in value)
                                {
                                    updatedPersons.Add(v);
                                }
                            }
                        }
                    }
                    else
                    {
                        for (var i = start; i < start + MaxCount; i++)
                        {
                            keys.Add(GidHelper.GetIdentifier(i));
                            values.Add(new List<string>());
                        }
                    }

                    var personsGids = keys.Select(GidHelper.GeneratePersonGID).ToList();
                    if (!personsGids.Any())
                    {
                        lock (haveItemsLock)
                        {
                            haveItems = false;
                        }
                        return;
                    }

                    try
                    {
                        downloadPersonsInfo(personsGids);
                    }
                    catch (RestServiceProviderException exp)
                    {
                        HasErrors = true;
                        DownloadException = exp;
                        Cancel();
                        throw;
                    }

                    if (downloadTree == null)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    if ((downloadTree.PersonsCollection?.Count ?? 0) == 0)
                    {
                        lock (haveItemsLock)
                        {
                            haveItems = false;
                        }
                    }

                    downloadTree.PersonsCollection?.ForEach(person => person.Gid = GenerateMemberTreePersonGid(person.Gid));

                    if (downloadTree.PersonsCollection == null || downloadTree.PersonsCollection.Count == 0)
                    {
                        lock (haveItemsLock)
                        {
                            haveItems = false;
                        }
                        var delta = values.Sum(list => list.Count);

                        if (delta <= 0) return;

                        lock (currentPageLock)
                        {
                            currentPage -= (delta / MaxCount) + 1;
                        }
                        continue;
                    }

                    if (!values.Any()) continue;

                    for (var i = 0; i < downloadTree.PersonsCollection.Count; i++)
                    {
                        var person = downloadTree.PersonsCollection[i];
                        // A person is paired with this round's key of the same identifier. Persons
                        // of other rounds have no key here and are skipped.
                        var k = person == null ? -1 : keys.IndexOf(GidHelper.GetIdentifier(person.Gid));
                        if (k < 0)
                        {
                            continue;
                        }
                        if (!values[k].Contains(person.Gid.V))
                        {
                            values[k].Add(person.Gid.V);
                        }

                        lock (treePersonsLock)
                        {
                            if (!treePersons.ContainsKey(keys[k]))
                            {
                                treePersons.Add(keys[k], new HashSet<string>());
                            }

                            treePersons[keys[k]].UnionWith(values[k]);
                        }
                    }

                }
            });
            // MaxTaskCount tasks are created and started right away. They all run on the same
            // scope object.
            var tasksCount = MaxTaskCount;

            var tasks = new Task[tasksCount];
            // The tasks page through the persons changed since startupdate. The action above is not
            // started: it queues the same persons again each round and does not end.
            var scope = new TreeDownloadScope(this, treeGid, startupdate, downloadPersonsNoteInfoOneByOne, downloadPersonsInfoOneByOneWithoutEvidences);
            try
            {
                for (var i = 0; i < tasksCount; i++)
                {
                    // Each task runs DownloadTreePages on the one shared scope. The merged tree is
                    // read from scope.downloadTree only after all tasks end.
                    tasks[i] = new Task(scope.DownloadTreePages);
                    tasks[i].Start();
                }

                // If any task fails with a RestServiceProviderException, the errors are recorded
                // and the exception is rethrown. Any other failure is recorded as an error too, so
                // the check below skips deletion on an incomplete download.
                Task.WaitAll(tasks);
            }
            catch (AggregateException e)
            {
                if (e.InnerExceptions.OfType<RestServiceProviderException>().Any())
                {
                    HasErrors = true;
                    DownloadException = e;
                    Cancel();
                    throw;
                }
                // Other failures are kept and not rethrown. This pass then returns at the
                // HasErrors check, the later passes in MakeRecoverIfNeed still run, and the
                // restore is skipped.
                HasErrors = true;
                DownloadException = e;
            }

            // A cancel from any task or caller stops the pass before any delete request is sent.
            if (_cancelHandled)
            {
                return;
            }

            if (HasErrors)
            {
                return;
            }

            // Replaces the local tree with the one the scope assembled. Everything below reads
            // only this tree.
            downloadTree = scope.downloadTree;
            // Persons to delete outright. As a set, a person Gid met twice yields one delete.
            HashSet<Gid> deletedPersons = new HashSet<Gid>();

            // Each map goes from a person Gid string to the identifiers of that kind to remove
            // from that person. Family relations also carry their relation type.
            Dictionary<string, HashSet<string>> deletedEventsFromPerson = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> deletedNamesFromPerson = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> deletedGendersFromPerson = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<Tuple<string, FamilyRelation.TEnum>>> deletedFamilyRelationsFromPerson = new Dictionary<string, HashSet<Tuple<string, FamilyRelation.TEnum>>>();
            // Persons that have at least one item to remove. DeleteFromPerson is given this set
            // along with the four maps.
            HashSet<string> updatedTreePersons = new HashSet<string>();

            // A missing tree or person list counts as zero persons, and then no delete request is
            // sent.
            var personsCount = downloadTree?.PersonsCollection?.Count ?? 0;
            if (personsCount > 0)
            {
                foreach (var person in downloadTree.PersonsCollection)
                {
                    long personFtmID = 0;

                    // Applies only to persons both created on or after the start time and last
                    // modified on or before the crash time. Example: start 10:00, crash 10:30, Cd
                    // 10:05 and Md 10:20 passes. A person with Cd 09:50 is checked only item by
                    // item.
                    if (person.Cd >= startupdate && person.Md <= endupdate)
                    {
                        //deleting calc person which created today and can't be in personmap table (because personmap is not available)
                        var personGid = person.Gid.GetIdentifier();
                        // Looks up the local id from the identifier part of the person Gid. Zero
                        // means no local person maps to it.
                        personFtmID = GetPersonFtmId(personGid);

                        // A person created in the window with no local mapping is deleted whole.
                        // The continue skips the item checks, since the whole person goes.
                        if (personFtmID == 0)
                        {
                            if (deletedPersons.Contains(person.Gid)) continue;
                            deletedPersons.Add(person.Gid);
                            continue;
                        }
                    }

                    // Looks up the local id again for the fact checks, and gives the relation
                    // scope both the person and the download scope so relations can be checked
                    // against the downloaded tree.
                    var factScope = new PersonFactScope { personFtmID = GetPersonFtmId(person.Gid.GetIdentifier()), relationScope = new PersonRelationScope { person = person, downloadScope = scope } };
                    //events
                    var deletedEvents = GetItemsToDelete(person.Events, startupdate, endupdate, factScope.IsUnmappedFact);
                    if (deletedEvents.Count > 0)
                    {
                        if (!deletedEventsFromPerson.ContainsKey(person.Gid.V))
                        {
                            deletedEventsFromPerson.Add(person.Gid.V, new HashSet<string>());
                        }

                        if (!updatedTreePersons.Contains(person.Gid.V))
                        {
                            updatedTreePersons.Add(person.Gid.V);
                        }
                        deletedEventsFromPerson[person.Gid.V].UnionWith(deletedEvents);
                    }

                    //names
                    var deletedNames = GetItemsToDelete(person.Names, startupdate, endupdate, factScope.IsUnmappedFactInSecondPass);
                    if (deletedNames.Count > 0)
                    {
                        if (!deletedNamesFromPerson.ContainsKey(person.Gid.V))
                        {
                            deletedNamesFromPerson.Add(person.Gid.V, new HashSet<string>());
                        }

                        if (!updatedTreePersons.Contains(person.Gid.V))
                        {
                            updatedTreePersons.Add(person.Gid.V);
                        }
                        deletedNamesFromPerson[person.Gid.V].UnionWith(deletedNames);
                    }

                    //genders
                    var deletedGenders = GetItemsToDelete(person.Genders, startupdate, endupdate, factScope.IsUnmappedFactInThirdPass);
                    if (deletedGenders.Count > 0)
                    {
                        if (!deletedGendersFromPerson.ContainsKey(person.Gid.V))
                        {
                            deletedGendersFromPerson.Add(person.Gid.V, new HashSet<string>());
                        }

                        if (!updatedTreePersons.Contains(person.Gid.V))
                        {
                            updatedTreePersons.Add(person.Gid.V);
                        }
                        deletedGendersFromPerson[person.Gid.V].UnionWith(deletedGenders);
                    }

                    //family relations
                    var deletedfamilyRelations = GetFamilyRelationsToDelete(person.Family, startupdate, endupdate, factScope.relationScope.IsRelationshipUnowned);
                    if (deletedfamilyRelations.Count > 0)
                    {
                        if (!deletedFamilyRelationsFromPerson.ContainsKey(person.Gid.V))
                        {
                            deletedFamilyRelationsFromPerson.Add(person.Gid.V, new HashSet<Tuple<string, FamilyRelation.TEnum>>());
                        }

                        if (!updatedTreePersons.Contains(person.Gid.V))
                        {
                            updatedTreePersons.Add(person.Gid.V);
                        }
                        deletedFamilyRelationsFromPerson[person.Gid.V].UnionWith(deletedfamilyRelations);
                    }
                }

                // Whole persons are removed first. The per-person item removals follow and include
                // only the persons that were not removed whole.
                DeletePersonsFromTree(treeGid, deletedPersons);
                DeleteFromPerson(treeGid, updatedTreePersons, deletedEventsFromPerson, deletedNamesFromPerson, deletedGendersFromPerson, deletedFamilyRelationsFromPerson);
            }
        }

        /// <summary>
        /// Sends person deletions in batches of at most MaxCount Gids, one request per batch and
        /// one after another. A batch that reports errors is logged, and the remaining batches are
        /// still sent.
        /// </summary>
        private void DeletePersonsFromTree(MemberTreeGid treeGid, HashSet<Gid> deletedPersons)
        {
            if (deletedPersons == null || deletedPersons.Count == 0) return;

            var personsServiceProvider = new DeletePersonsServiceProvider();
            var requests = new List<API3DeletePersonsRequest>();
            var i = 0;
            var request = new API3DeletePersonsRequest();
            foreach (var personGid in deletedPersons)
            {
                request.PersonGids.Add(new MemberTreePersonGid(personGid.V));
                i++;
                // When a batch fills, it is stored and a new request is started. Example: with
                // MaxCount 100 and 250 persons, requests of 100, 100 and then 50 are sent.
                if (i == MaxCount)
                {
                    requests.Add(request);

                    i = 0;

                    request = new API3DeletePersonsRequest();
                }
            }

            // Adds the last partial batch. When the count is an exact multiple of MaxCount, this
            // batch is empty and is not sent.
            if (request.PersonGids.Count > 0)
            {
                requests.Add(request);
            }

            foreach (var req in requests)
            {
                personsServiceProvider.PersonsRequest = req;
                var response = personsServiceProvider.SendRequest();

                // A null response or an empty error list counts as success for that batch.
                if (response == null || response.Errors == null || !response.Errors.Any())
                {
                    continue;
                }

                // One Guid prefixes both log lines, so a failed request can be matched to its
                // response in the log.
                var operationId = Guid.NewGuid();
                SyncLog.AddLogEntry($"{operationId} Error delete Person request : {req?.ToJson()}");
                SyncLog.AddLogEntry($"{operationId} Error delete Person response : {response?.ToJson()}");
            }
        }
    }
}
