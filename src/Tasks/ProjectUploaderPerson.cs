/*
 * Uploads a project's person changes to a remote family-tree service through web service
 * providers. Upload runs the edit pass in a fixed order: person deletes, edited union facts with
 * no spouse, the full per-person update, optional removal of leftover placeholder persons, the
 * root person, and finally a write-back of the returned id mappings into the project. Add runs
 * separately and creates placeholder persons for new people. It records the people and fact
 * mappings in the sync manager and passes them to the writer, whose MapGid later drives the
 * placeholder clean-up. The batched upload passes split people into 20-item slices that up to 15
 * parallel tasks pull from a shared queue. When the server rejects an update, a repair path
 * compares the request against the server's copy of each person, re-creates missing facts and
 * relations, and sends the request again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using WebServiceProxies.API3.ServiceProvider;
using Person = Sync.ATM3.Model.Person;

namespace FTM.Sync.Manager.Tasks
{
    /// <summary>
    /// Keeps one project, sync manager and writer for its lifetime. The only state shared across
    /// the parallel upload tasks is the person-info cache below, plus the locals that each upload
    /// pass creates for itself.
    /// </summary>
    internal class ProjectUploaderPerson
    {
        /// <summary>
        /// Not readonly because Upload passes it by ref to the writer's UpdateProject, which may
        /// replace the project object held here.
        /// </summary>
        private Project _project;

        private readonly SyncManager _syncManager;
        private readonly AP3TreesDataWriter _writer;

        /// <summary>
        /// Caches, per person Gid, the server-side fact ids (names, genders and events merged into
        /// one set) and the family relations keyed by target Gid. It is filled only by
        /// GetPersonsOnlineInfo and entries are only ever added, so a person fetched once is served
        /// from here for the rest of this instance's life, including later repair rounds.
        /// </summary>
        private readonly Dictionary<Gid, Tuple<HashSet<string>, Dictionary<Gid, FamilyRelation.TEnum>>> cacheForPersonInfo = new Dictionary<Gid, Tuple<HashSet<string>, Dictionary<Gid, FamilyRelation.TEnum>>>();
        /// <summary>
        /// Guards cacheForPersonInfo, which parallel upload tasks reach through the repair path at
        /// the same time.
        /// </summary>
        private readonly object cacheForPersonInfoLocker = new object();

        public ProjectUploaderPerson(Project project, SyncManager syncManager, AP3TreesDataWriter writer)
        {
            _project = project;
            _syncManager = syncManager;
            _writer = writer;
        }

        /// <summary>
        /// Entry point for syncing edits and deletions; Add is separate. The order matters:
        /// deletions go first, union facts with no spouse are uploaded and merged into the project
        /// before the general update, and the root person is set only after the persons exist
        /// remotely. needCleanEmpty is normally the flag that Add reported through its ref
        /// parameter, and numberItemsInRequest sets the batch size of the delete requests.
        /// </summary>
        internal void Upload(int numberItemsInRequest, bool needCleanEmpty)
        {
            var localState = _syncManager.GetCurrentState();

            // Both lists are captured once here and reused after the project is updated through
            // the writer, so later steps work on these same person objects.
            var deletedPeople = _project.People.Where(x => x.Operation == OperationType.Delete).ToList();
            var changedPeople = _project.People.Where(x => x.Operation == OperationType.Edit).ToList();
            var totalSyncPeople = deletedPeople.Count + changedPeople.Count;
            HashSet<Gid> syncedGids = new HashSet<Gid>();
            // Chooses the singular or plural label from the combined count. Delete uses it again
            // so that progress messages match the total shown here.
            string individualString = GetIndividualString(totalSyncPeople);
            // The blocking progress indicator is raised only when there is something to delete or
            // edit. The first message therefore reads 0 of the total.
            if (totalSyncPeople > 0)
            {
                _syncManager.OnCurrentProgressIsBlock(string.Format(GlobalStrings.SyncPeopleFormatter, syncedGids.Count, totalSyncPeople, individualString), totalSyncPeople);
            }

            // Delete adds every submitted person Gid to syncedGids, so the progress count grows as
            // each delete batch is sent, not when the server accepts it.
            Delete(deletedPeople, syncedGids, totalSyncPeople, individualString, numberItemsInRequest, localState.TreeId);

            // The result maps the ids sent in these requests to server ids. It is merged into the
            // project before MakeUpdatePersonsAncestryTree runs, so the general update sees the
            // new ids.
            var sharedFactMapping = UploadChangedSharedFactsWithNullSpouses(changedPeople);
            if (sharedFactMapping != null && sharedFactMapping.Any())
            {
                _writer.UpdateProject(sharedFactMapping, ref _project);
            }


            // Returns the merged fact id mapping from every batch. Any batch that cannot be
            // repaired throws out of here and skips the steps below.
            var allMap = MakeUpdatePersonsAncestryTree(changedPeople);

            // Placeholder clean-up runs only when the caller asks for it and the writer still
            // holds a non-empty person map from Add.
            if (needCleanEmpty && _writer?.MapGid?.Count > 0)
            {
                DeleteFailedEmptyPersons(localState.TreeId, numberItemsInRequest);
            }

            RootPerson();
            // Applies the id mapping from the general update last, after the root person request
            // has used the current project state.
            _writer.UpdateProject(allMap, ref _project);
        }



        /// <summary>
        /// Instrumentals for test
        /// </summary>
        public void InstrumentalEventDelete(List<(Gid PersonGid, string EventId)> engineeringDeleteList, int numberItemsInRequest)
        {
            // Null or empty input sends nothing. The same guard, grouping and batching pattern is
            // repeated for events, genders and names below.
            if (engineeringDeleteList == null || !engineeringDeleteList.Any())
            {
                return;
            }

            // Groups the pairs by person so that each person appears once per request, carrying
            // all of its removals. For example, three events of person A and one of person B give
            // two Person entries.
            var personGroups = engineeringDeleteList.GroupBy(fact => fact.PersonGid).Select(group => group);

            // Each request container is a fresh empty person list stamped with ApVersion "3.0",
            // the same value the repair path uses.
            API3UpdateContainerRequest GetNewRequestContainer()
            {
                return new API3UpdateContainerRequest
                {
                    Container = new Container()
                    {
                        Persons = new List<Person>(),
                        ApVersion = "3.0"
                    }
                };
            }

            var allDataList = new List<API3UpdateContainerRequest>();

            var request = GetNewRequestContainer();
            int addedInRequestCount = 0;
            foreach (var deleteGroup in personGroups)
            {
                // The person itself is marked NoAction, so only the child entries marked Remove
                // change anything on the server.
                var person = new Person() { Us = EntityBase.UsEnum.NoAction, Gid = deleteGroup.Key, Events = new List<ModelEvent>() };

                foreach (var fact in deleteGroup)
                {
                    person.Events.Add(new ModelEvent() { Us = EntityBase.UsEnum.Remove, Id = fact.EventId});
                }

                request.Container.Persons.Add(person);
                addedInRequestCount++;

                // A request is closed when it holds exactly numberItemsInRequest persons. With 5
                // persons and a size of 2 this gives requests of 2, 2 and 1. A size of 0 or less
                // is never matched, so every person ends up in one request.
                if (addedInRequestCount == numberItemsInRequest)
                {
                    allDataList.Add(request);
                    addedInRequestCount = 0;
                    request = GetNewRequestContainer();
                }
            }

            // Flushes the final partial batch. It is skipped when the person count is an exact
            // multiple of the batch size, so no empty request is sent.
            if (request.Container.Persons.Count > 0)
            {
                allDataList.Add(request);
            }

            foreach (var requestItem in allDataList)
            {
                var response = new UpdateContainerProvider(requestItem).SendRequest();

                // A null response or any reported error only writes a log entry and the loop moves
                // on. Failures here never stop the remaining batches.
                if (response != null && response.Errors?.Any() != true)
                {
                    continue;
                }

                Log(requestItem, response, "Error instrumental deleting Events");
            }
        }

        /// <summary>
        /// Instrumentals for test
        /// </summary>
        public void InstrumentalGenderDelete(List<(Gid PersonGid, string GenderId)> engineeringDeleteList, int numberItemsInRequest)
        {
            if (engineeringDeleteList == null || !engineeringDeleteList.Any())
            {
                return;
            }

            // Same flow as the event removal above, but each person's Genders list carries the
            // Remove entries.
            var personGroups = engineeringDeleteList.GroupBy(fact => fact.PersonGid).Select(group => group);

            API3UpdateContainerRequest GetNewRequestContainer()
            {
                return new API3UpdateContainerRequest
                {
                    Container = new Container()
                    {
                        Persons = new List<Person>(),
                        ApVersion = "3.0"
                    }
                };
            }

            var allDataList = new List<API3UpdateContainerRequest>();

            var request = GetNewRequestContainer();
            int addedInRequestCount = 0;
            foreach (var deleteGroup in personGroups)
            {
                // Only Genders is initialised on the person, so the request carries gender
                // removals alone.
                var person = new Person() { Us = EntityBase.UsEnum.NoAction, Gid = deleteGroup.Key, Genders = new List<Gender>() };

                foreach (var fact in deleteGroup)
                {
                    person.Genders.Add(new Gender() { Us = EntityBase.UsEnum.Remove, Id = fact.GenderId});
                }

                request.Container.Persons.Add(person);
                addedInRequestCount++;

                if (addedInRequestCount == numberItemsInRequest)
                {
                    allDataList.Add(request);
                    addedInRequestCount = 0;
                    request = GetNewRequestContainer();
                }
            }

            if (request.Container.Persons.Count > 0)
            {
                allDataList.Add(request);
            }

            foreach (var requestItem in allDataList)
            {
                // Each batch gets its own provider instance. A failure is logged under the
                // gender-specific message and the loop continues.
                var response = new UpdateContainerProvider(requestItem).SendRequest();

                if (response != null && response.Errors?.Any() != true)
                {
                    continue;
                }

                Log(requestItem, response, "Error instrumental deleting Genders");
            }
        }

        /// <summary>
        /// Instrumentals for test
        /// </summary>
        public void InstrumentalNameDelete(List<(Gid PersonGid, string NameId)> engineeringDeleteList, int numberItemsInRequest)
        {
            if (engineeringDeleteList == null || !engineeringDeleteList.Any())
            {
                return;
            }

            // Same flow as the event and gender removals, applied to the person's Names list.
            var personGroups = engineeringDeleteList.GroupBy(fact => fact.PersonGid).Select(group => group);

            API3UpdateContainerRequest GetNewRequestContainer()
            {
                return new API3UpdateContainerRequest
                {
                    Container = new Container()
                    {
                        Persons = new List<Person>(),
                        ApVersion = "3.0"
                    }
                };
            }

            var allDataList = new List<API3UpdateContainerRequest>();

            var request = GetNewRequestContainer();
            int addedInRequestCount = 0;
            foreach (var deleteGroup in personGroups)
            {
                // Only Names is initialised, so the request removes name entries and leaves the
                // person itself untouched.
                var person = new Person() { Us = EntityBase.UsEnum.NoAction, Gid = deleteGroup.Key, Names = new List<Name>() };

                foreach (var fact in deleteGroup)
                {
                    person.Names.Add(new Name() { Us = EntityBase.UsEnum.Remove, Id = fact.NameId});
                }

                request.Container.Persons.Add(person);
                addedInRequestCount++;

                if (addedInRequestCount == numberItemsInRequest)
                {
                    allDataList.Add(request);
                    addedInRequestCount = 0;
                    request = GetNewRequestContainer();
                }
            }

            if (request.Container.Persons.Count > 0)
            {
                allDataList.Add(request);
            }

            foreach (var requestItem in allDataList)
            {
                var response = new UpdateContainerProvider(requestItem).SendRequest();

                if (response != null && response.Errors?.Any() != true)
                {
                    continue;
                }

                Log(requestItem, response, "Error instrumental deleting Names");
            }
        }

        /// <summary>
        /// Creates placeholder persons remotely for project people marked Add that have no remote
        /// id yet. It switches them to Edit so that the following Upload fills in their content.
        /// needCleanEmpty is set to true when any batch needed the one-by-one fallback. The
        /// returned list holds the same person objects, now updated in place.
        /// </summary>
        internal List<FTM.Sync.Data.Person> Add(ref bool needCleanEmpty)
        {
            // The tree id is read once and used only to build each person's expected placeholder
            // fact id below.
            long treeID = _syncManager.GetCurrentState().TreeId;

            // Resets the writer's index before CreatePersonsRequest slices the list by position.
            _writer.ClearIndex();
            // The AmtId check keeps people that already received a remote id from being created
            // twice.
            var addPersonList = _project.People.Where(x => x.Operation == OperationType.Add && string.IsNullOrEmpty(x.AmtId)).ToList();
            _syncManager.OnCurrentProgressIsBlock(GlobalStrings.UploadingDataToAncestry, addPersonList.Count);

            // Item1 maps local person keys to the new remote Gids. Item2 maps placeholder
            // attribute ids to their new remote ids.
            var emptyPersonItemMap = MakeEmptyPersonItemsAncestryTree(addPersonList, ref needCleanEmpty);
            // Turns both sides into plain identifiers so they can be matched with person.Id and
            // stored as AmtId.
            var newPeopleMapping = emptyPersonItemMap.Item1.ToDictionary(a => GidHelper.GetIdentifier(new Gid(a.Key, null)), a => GidHelper.GetIdentifier(a.Value));

            Dictionary<string, string> personMap = new Dictionary<string, string>();
            Dictionary<string, string> factEmptyIsCleanList = new Dictionary<string, string>();

            foreach (var person in addPersonList)
            {
                // People that got no remote id, for example because a worker stopped on a null
                // request, keep their Add state and empty AmtId.
                if (string.IsNullOrEmpty(person.AmtId) && newPeopleMapping.ContainsKey(person.Id))
                {
                    person.AmtId = newPeopleMapping[person.Id];
                    person.Operation = OperationType.Edit;
                    // Rebuilds the id under which the placeholder person's single attribute was
                    // created. That id is the key looked up in Item2.
                    var dummyFactId = GidHelper.GenerateGID(person.Id, "1", treeID.ToString()).V;

                    // When the placeholder attribute was created, it is reused for the person's
                    // preferred name fact. That fact is then sent as an Edit of the existing
                    // remote attribute instead of a new insert.
                    if (emptyPersonItemMap.Item2.ContainsKey(dummyFactId))
                    {
                        // caption's -> name's logic
                        var currentFact = person.Facts.FirstOrDefault(x => x.Token == FactTokenName.Name && x.Preferred);

                        // If there is no preferred name fact, the placeholder attribute has no
                        // local counterpart. It is handed to the writer so it can be cleared
                        // later.
                        if (currentFact != null)
                        {
                            currentFact.AmtId = emptyPersonItemMap.Item2[dummyFactId];
                            personMap[currentFact.Id] = emptyPersonItemMap.Item2[dummyFactId];
                            currentFact.Operation = OperationType.Edit;
                        }
                        else
                        {
                            factEmptyIsCleanList[dummyFactId] = emptyPersonItemMap.Item2[dummyFactId];
                        }
                    }
                }
            }

            // Both timestamps are the current UTC time. The person mapping and the preferred-name
            // fact mapping are stored together.
            _syncManager.ImportPersonAndFactMapping(newPeopleMapping, personMap, DateTime.UtcNow, DateTime.UtcNow);
            // MapGid being non-empty is what later allows Upload to run DeleteFailedEmptyPersons.
            _writer.MapGid = emptyPersonItemMap.Item1;
            _writer.MapAtrributEmptyToClean = factEmptyIsCleanList;
            return addPersonList;
        }

        /// <summary>
        /// Creates the placeholder persons in parallel batches of 20 and returns the merged person
        /// and attribute id maps. needClean is set only after all tasks finish. It becomes true
        /// when any batch failed as a whole, even if the one-by-one fallback then succeeded.
        /// </summary>
        private Tuple<Dictionary<string, Gid>, Dictionary<string, string>> MakeEmptyPersonItemsAncestryTree(List<FTM.Sync.Data.Person> people, ref bool needClean)
        {
            var mapResultList = new List<Tuple<Dictionary<string, Gid>, Dictionary<string, string>>>();
            object mapResultListLocker = new object();

            int totalPeopleCount = people.Count;
            var intervals = new Queue<int>();
            object intervalsLocker = new object();

            // One task per 20 people plus one, capped at 15. With 45 people: 45 / 20 = 2, plus 1
            // gives 3 tasks. With 300 people: 16, which is capped to 15.
            int countTasks = (people.Count / 20) + 1;

            if (countTasks > 15)
            {
                countTasks = 15;
            }

            int batchSize = 20;

            // Queues the start index of every slice. With 45 people the queue holds 0, 20 and 40,
            // and workers dequeue them under intervalsLocker.
            for (int i = 0; i < totalPeopleCount; i += batchSize)
            {
                intervals.Enqueue(i);
            }

            // Fallback for a failed batch. It sends one person per request over the given index
            // range. Any single failure logs and throws, which aborts the whole operation. It
            // returns null when no person was mapped, and the caller treats null as failure.
            Func<List<FTM.Sync.Data.Person>, long, int, int, AddPersonsResponse> addPersonOneByOne =
                (people_in, treeId_in, startItem_in, endItem_in) =>
                {
                    AddPersonsResponse result = new AddPersonsResponse()
                    {
                        GidMap = new Dictionary<string, Gid>(),
                        AttributeIdMap = new Dictionary<string, string>()
                    };

                    var createPersonProvider = new CreatePersonsServiceProvider();
                    for (int i = startItem_in; i < endItem_in; i++)
                    {
                        // A one-item request for index i. A null request ends the loop early and
                        // returns whatever has been mapped so far.
                        var personList = _writer.CreatePersonsRequest(people_in, treeId_in, i, i + 1);

                        if (personList == null)
                        {
                            break;
                        }

                        createPersonProvider.PersonsRequest = personList;
                        var response = createPersonProvider.SendRequest();

                        // Success needs no errors and at least one Gid entry. Only the first entry
                        // of each returned map is kept, since exactly one person was sent.
                        if (response?.Errors?.Any() != true && response?.GidMap?.Count > 0)
                        {
                            var personMapping = response.GidMap.First();

                            if (!result.GidMap.ContainsKey(personMapping.Key))
                            {
                                result.GidMap.Add(personMapping.Key, personMapping.Value);
                            }

                            // Attribute mappings are taken from the same single-person response. A
                            // key already present from an earlier person is kept.
                            var attributeMapping = response.AttributeIdMap.First();

                            if (!result.AttributeIdMap.ContainsKey(attributeMapping.Key))
                            {
                                result.AttributeIdMap.Add(attributeMapping.Key, attributeMapping.Value);
                            }

                            continue;
                        }

                        // One shared guid ties the request and response log lines together before
                        // the exception leaves the task.
                        var id = Guid.NewGuid();
                        SyncLog.AddLogEntry(id + " Error making empty person OneByOne items request: " + personList.ToJson());
                        SyncLog.AddLogEntry(id + " Error making empty person OneByOne items response: " + (response?.ToJson() ?? string.Empty));
                        throw new WebServiceProxies.API3.Exception.API3ResponseException(response);
                    }

                    return result.GidMap.Count > 0 ? result : null;
                };

            // Captured by every worker and only ever set to true, so concurrent writes cannot
            // reset it.
            bool isNeedClean = false;

            int createdPeople = 0;
            object lockCreatedPeople = new object();

            // Worker loop. Each task repeatedly takes the next slice start until the queue is
            // empty or the writer returns no request. Slices are independent, so tasks need no
            // coordination beyond the queue and result locks.
            Action makeEmptyPersonItemsAncestryTree = () =>
            {
                int startItem = -1;

                var createPersonProvider = new CreatePersonsServiceProvider();
                while (true)
                {
                    // The dequeue and the empty check happen under one lock, so two tasks never
                    // take the same slice. The value -1 marks that no work is left.
                    lock (intervalsLocker)
                    {
                        if (intervals.Count > 0)
                        {
                            startItem = intervals.Dequeue();
                        }
                        else
                        {
                            startItem = -1;
                        }
                    }

                    if (startItem == -1)
                    {
                        break;
                    }

                    // Utils.GetEndItem derives the slice end from the start, batch size and people
                    // count.
                    int endItem = Utils.GetEndItem(startItem, batchSize, people.Count);

                    // Tree id 0 is passed here and in the fallback, while Add passes the real tree
                    // id only to GidHelper.
                    var personList = _writer.CreatePersonsRequest(people, 0L, startItem, endItem);

                    // A null request stops only this worker. Slices still in the queue are left to
                    // the other tasks.
                    if (personList == null)
                    {
                        break;
                    }

                    createPersonProvider.PersonsRequest = personList;
                    // Progress is counted before the request is sent, so the displayed count
                    // includes batches that are still in flight or may fail.
                    lock (lockCreatedPeople)
                    {
                        createdPeople += personList.Persons.Count;
                        _syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.ProgressCreateNewPeopleOnAncestryFormatter, createdPeople, people.Count), createdPeople);
                    }
                    var response = createPersonProvider.SendRequest();

                    // A missing response or any error marks clean-up as needed, logs the failed
                    // batch and retries the same index range person by person.
                    if (response == null || response.Errors?.Any() == true)
                    {
                        isNeedClean = true;
                        var id = Guid.NewGuid();

                        SyncLog.AddLogEntry(id + " Error making empty person items request: " + personList.ToJson());
                        SyncLog.AddLogEntry(id + " Error making empty person items response: " + (response?.ToJson() ?? string.Empty));

                        // try to add person OneByOne
                        response = addPersonOneByOne(people, 0L, startItem, endItem);

                        // The fallback either throws on its own or returns null when nothing was
                        // mapped. Null is turned into an exception here, which Task.WaitAll
                        // reports as a faulted task.
                        if (response == null || response.Errors?.Any() == true)
                        {
                            SyncLog.AddLogEntry(id + " Error making empty person One By One - aborting");
                            throw new WebServiceProxies.API3.Exception.API3ResponseException(response);
                        }
                    }

                    // mapResultList is shared by all workers, so every append happens under its
                    // lock.
                    lock (mapResultListLocker)
                    {
                        mapResultList.Add(new Tuple<Dictionary<string, Gid>, Dictionary<string, string>>(response.GidMap, response.AttributeIdMap));
                    }
                }
            };

            // Blocks until all workers finish. If any worker threw, Task.WaitAll throws an
            // AggregateException and the merge below does not run.
            System.Threading.Tasks.Task.WaitAll(Utils.RunParallelTasksWithAction(makeEmptyPersonItemsAncestryTree, countTasks));

            var newResult = new Dictionary<string, Gid>();
            var newResultAttributeId = new Dictionary<string, string>();

            // Merges the per-batch maps. For a key that appears more than once, the first value
            // added wins.
            foreach (var result in mapResultList)
            {
                foreach (var entry in result.Item1)
                {
                    if (!newResult.ContainsKey(entry.Key))
                    {
                        newResult.Add(entry.Key, entry.Value);
                    }
                }

                foreach (var entry in result.Item2)
                {
                    if (!newResultAttributeId.ContainsKey(entry.Key))
                    {
                        newResultAttributeId.Add(entry.Key, entry.Value);
                    }
                }
            }

            Tuple < Dictionary<string, Gid>, Dictionary<string, string> > mapResult = new Tuple<Dictionary<string, Gid>, Dictionary<string, string>>(newResult, newResultAttributeId);
            needClean = isNeedClean;

            return mapResult;
        }

        /// <summary>
        /// Points the tree's root at the project's root person once it has a remote id. Failures
        /// are logged and do not stop the upload.
        /// </summary>
        private void RootPerson()
        {
            // Skipped when the project names no root person or the writer has no tree id.
            if (string.IsNullOrWhiteSpace(_project.RootPerson) || _writer.TreeID == 0)
            {
                return;
            }

            // The remote id comes from the sync manager's mapping. That mapping exists only after
            // the person has been created or synced.
            string personIdAncestry = _syncManager.GetPersonAmtId(_project.RootPerson);
            var request = _writer.GetUpdateRootPersonRequst(_project.RootPerson, 0L, personIdAncestry);
            if (request == null)
            {
                return;
            }
            
            // The writer returns null when it cannot build the request, and then nothing is sent.
            var response = new UpdateContainerProvider(request).SendRequest();
            if (response != null && response.Errors?.Any() != true)
            {
                return;
            }

            Log(request, response, "Error update RootPerson");
        }

        /// <summary>
        /// Removes deleted people remotely in batches of numberItemsInRequest. Each batch's Gids
        /// are added to syncedGids before sending, so the shared progress count also covers batches
        /// that fail, which are only logged.
        /// </summary>
        private void Delete(List<FTM.Sync.Data.Person> deletedPerson, HashSet<Gid> syncedGids, int totalSyncPeople, string peopleString, int numberItemsInRequest, long treeId)
        {
            var deletePersonsProvider = new DeletePersonsServiceProvider();
            var deletePersonsRequestList = new List<API3DeletePersonsRequest>();
            int addedCount = 0;
            var deletePersonsRequest = new API3DeletePersonsRequest();

            foreach (var person in deletedPerson)
            {
                // Builds the full person Gid from the stored remote id, the person type and the
                // tree id.
                var personGid = GidHelper.GenerateGID(person.AmtId, GidHelper.PersonType, treeId.ToString());
                deletePersonsRequest.PersonGids.Add(new MemberTreePersonGid(personGid.V));
                addedCount++;

                // The same batch rule as the removal helpers above: with 7 people and a size of 3,
                // the requests hold 3, 3 and 1.
                if (addedCount == numberItemsInRequest)
                {
                    deletePersonsRequestList.Add(deletePersonsRequest);
                    addedCount = 0;
                    deletePersonsRequest = new API3DeletePersonsRequest();
                }
            }

            if (deletePersonsRequest.PersonGids.Count > 0)
            {
                deletePersonsRequestList.Add(deletePersonsRequest);
            }

            // One provider instance is reused. Only its request property changes per batch.
            foreach (var requestItem in deletePersonsRequestList)
            {
                deletePersonsProvider.PersonsRequest = requestItem;
                // Union keeps a person that appears twice from being counted twice in the progress
                // message.
                syncedGids.UnionWith(requestItem.PersonGids);
                _syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.SyncPeopleFormatter, syncedGids.Count, totalSyncPeople, peopleString), syncedGids.Count);
                var response = deletePersonsProvider.SendRequest();

                if (response != null && response.Errors?.Any() != true)
                {
                    continue;
                }

                var id = Guid.NewGuid();

                SyncLog.AddLogEntry(id + " Error delete Person request : " + requestItem?.ToJson());
                SyncLog.AddLogEntry(id + " Error delete Person response : " + response?.ToJson());
            }
        }

        /// <summary>
        /// Pages through remote persons whose given name matches the placeholder prefix and deletes
        /// those the sync manager does not know. These are leftovers from failed placeholder
        /// creation. A listing error stops the method before anything is deleted.
        /// </summary>
        internal void DeleteFailedEmptyPersons(long treeID, int iItemsInRequests)
        {
            int currentPage = 1;
            int iItemsInRequestForDelete = iItemsInRequests;

            // The given-name option narrows the server listing. Rows uses the same count as the
            // delete batch size.
            var getPersonsRequestInit = new API3ListPersonsRequest
            {
                TreeGid = GidHelper.GenerateMemberTreeGID(GidHelper.GenerateTreeGID(treeID)),
                Options = new ListPersonOptions()
                {
                    IncludeLiving = true,
                    GivenName = GlobalStrings.UploadingPersonFakePrefix,
                },
                Rows = iItemsInRequestForDelete.ToString()
            };

            var deletePersonIds = new HashSet<Gid>();

            int totalItemsCountOnRequest;
            // Pages start at 1 and the loop ends at the first page that returns no persons. A null
            // or empty response counts as 0 and also ends the loop.
            do
            {
                totalItemsCountOnRequest = 0;
                getPersonsRequestInit.Page = currentPage.ToString();

                var listPersons = new BaseServiceProvider<ListPersonsRequest, ListPersonsResponse>(getPersonsRequestInit, getPersonsRequestInit);

                ListPersonsResponse responseData = null;

                // Any exception while listing logs the request and returns, so a partial scan
                // never leads to deletes.
                try
                {
                    responseData = listPersons.SendRequest();
                }
                catch (Exception e)
                {
                    SyncLog.AddLogEntry(e, "DownloadFullTreeServiceProvider listPersonsProvider.SendRequest(): result response contains error(s)");

                    Guid id2 = Guid.NewGuid();

                    if (getPersonsRequestInit != null)
                    {
                        SyncLog.AddLogEntry(id2 + " " + getPersonsRequestInit.ToJson());
                    }

                    if (responseData != null)
                    {
                        SyncLog.AddLogEntry(id2 + " " + responseData.ToJson());
                    }

                    return;
                }

                totalItemsCountOnRequest += responseData?.Container?.Persons?.Count ?? 0;

                if (totalItemsCountOnRequest > 0)
                {
                    foreach (var person in responseData.Container.Persons)
                    {
                        // The Gid set skips a person that shows up on more than one page.
                        if (deletePersonIds.Contains(person.Gid))
                        {
                            continue;
                        }

                        // The first name's given part must equal the prefix exactly. Persons that
                        // only contain or start with it are kept.
                        string name = person.Names?.FirstOrDefault()?.G;

                        if (string.IsNullOrEmpty(name) || !(name.Equals(GlobalStrings.UploadingPersonFakePrefix)))
                        {
                            continue;
                        }

                        // A non-zero local id means the person is mapped in the local project, so
                        // it is not an orphaned placeholder.
                        if (_syncManager.GetPersonFtmId(GidHelper.GetIdentifier(person.Gid)) != 0)
                        {
                            continue;
                        }

                        deletePersonIds.Add(person.Gid);
                    }

                }
                currentPage++;

            } while (totalItemsCountOnRequest != 0);

            // Deletion happens only after the whole scan, in batches of the same size used for
            // listing.
            if (deletePersonIds.Count > 0)
            {
                var deletePersonsRequestList = new List<API3DeletePersonsRequest>();
                int addedToRequestCount = 0;
                var deletePersonsRequest = new API3DeletePersonsRequest();

                foreach (var personGid in deletePersonIds.ToList())
                {
                    deletePersonsRequest.PersonGids.Add(new MemberTreePersonGid(personGid.V));
                    addedToRequestCount++;

                    if (addedToRequestCount == iItemsInRequestForDelete)
                    {
                        deletePersonsRequestList.Add(deletePersonsRequest);
                        addedToRequestCount = 0;
                        deletePersonsRequest = new API3DeletePersonsRequest();
                    }
                }

                if (deletePersonsRequest.PersonGids.Count > 0)
                {
                    deletePersonsRequestList.Add(deletePersonsRequest);
                }

                // Failed delete batches are logged and the rest still run. Nothing is thrown from
                // here.
                var deletePersonsRequestProvider = new DeletePersonsServiceProvider();
                foreach (var deletePersonsRequestItem in deletePersonsRequestList)
                {
                    deletePersonsRequestProvider.PersonsRequest = deletePersonsRequestItem;
                    var deletePersonsResponse = deletePersonsRequestProvider.SendRequest();

                    if (deletePersonsResponse != null && deletePersonsResponse.Errors?.Any() != true)
                    {
                        continue;
                    }

                    var id = Guid.NewGuid();
                    SyncLog.AddLogEntry(id + " Error delete Person request : " + deletePersonsRequestItem?.ToJson());
                    SyncLog.AddLogEntry(id + " Error delete Person response : " + deletePersonsResponse?.ToJson());
                }
            }
        }


        /// <summary>
        /// Sends the full update for the given people in parallel 20-person slices. Each slice's
        /// main containers are sent first, then the shared-fact container, then the follow-up
        /// containers whose ids are rewritten from the main responses. The merged attribute id
        /// mapping from all slices is returned. Any unrecoverable failure throws out of the worker.
        /// </summary>
        private Dictionary<string, string> MakeUpdatePersonsAncestryTree(List<FTM.Sync.Data.Person> people)
        {
            // Resets the writer's index before slicing by position, as Add does.
            _writer.ClearIndex();
            var sessionId = _syncManager.GetSettings()?.FTMSyncID;

            List<Dictionary<string, string>> mapResultList = new List<Dictionary<string, string>>();
            object mapResultListLocker = new object();
            Dictionary<string, string> mapResult = new Dictionary<string, string>();

            int totalPeopleCount = people.Count;
            var intervals = new Queue<int>();
            object intervalsLocker = new object();

            // Same task sizing as the placeholder pass: one task per 20 people plus one, at most
            // 15.
            int countTasks = (people.Count / 20) + 1;

            // Limit TASK's number
            if (countTasks > 15)
            {
                countTasks = 15;
            }

            int batchSize = 20;

            for (int i = 0; i < totalPeopleCount; i += batchSize)
            {
                intervals.Enqueue(i);
            }

            var peopleGids = new HashSet<Gid>();
            object uploadingLocker = new object();

            string peopleString = GetIndividualString(totalPeopleCount);

            // Worker loop. It takes slice starts from the shared queue until the queue is empty,
            // processing one 20-person slice at a time.
            Action uploadPeopleAction = () =>
            {
                int startItem;
                while (true)
                {
                    lock (intervalsLocker)
                    {
                        if (intervals.Count > 0)
                        {
                            startItem = intervals.Dequeue();
                            // Progress is derived from what remains queued. With 45 people and
                            // starts 0, 20 and 40, the three dequeues report 45 − 40 = 5, 45 − 20
                            // = 25 and 45.
                            int currentPeopleCount = totalPeopleCount - (intervals.Count * batchSize);

                            _syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.SyncPeopleFormatter, currentPeopleCount, totalPeopleCount, peopleString), currentPeopleCount);
                        }
                        else
                        {
                            startItem = -1;
                        }
                    }

                    if (startItem == -1)
                    {
                        break;
                    }

                    // The end index comes from Utils.GetEndItem, as in the placeholder pass.
                    int endItem = Utils.GetEndItem(startItem, batchSize, people.Count);

                    Dictionary<string, string> personsMapping = new Dictionary<string, string>();

                    var requestsContainers = new List<API3UpdateContainerRequest>();

                    API3UpdateContainerRequest sharedFactContainer = null;
                    // The writer fills several outputs for the slice: the main containers, an
                    // optional container for shared gender data, the people id mapping, follow-up
                    // containers to send afterwards, and the dummy fact list that tracks the
                    // local-to-remote id pairs of template facts.
                    var personsRequestContainerList = _writer.GetPersonsRequestContainerList(people, ref sharedFactContainer, ref personsMapping, ref requestsContainers, isNeedGetRelations: true, syncSessionId: sessionId, dummyFactList: out var dummyAllFactList, peopleGids: null, startItemNumberInProjectPeople: startItem, endItemNumberInProjectPeople: endItem);
                    var updatedPersonIds = new List<string>();

                    if (personsRequestContainerList != null)
                    {
                        // Drops containers and persons that carry no content, so no empty update
                        // is sent.
                        ClearPersonRequestContainerListByRemovingEmptyItems(ref personsRequestContainerList);

                        foreach (var updatePersonsRequest in personsRequestContainerList)
                        {
                            if (updatePersonsRequest.Container?.Persons != null)
                            {
                                // Insert entries that already have a remote id in the dummy list
                                // become NoAction with that id. This also records every person id
                                // for the template reset at the end of the slice.
                                UpdatePersonsFactIdsWithDummyFactList(updatePersonsRequest.Container.Persons, updatedPersonIds, dummyAllFactList);
                            }

                            // Called after the rewrite above, so entries turned into NoAction no
                            // longer block the retry flag.
                            bool canBeRetry = IsSafeToRetryRequest(updatePersonsRequest);

                            if (canBeRetry)
                            {
                                updatePersonsRequest.UpdateContainerCanBeRetry = true;
                            }

                            var updatePersonProvider = new UpdateContainerProvider(updatePersonsRequest);
                            // peopleGids is shared by all workers, so the union happens under
                            // uploadingLocker.
                            lock (uploadingLocker)
                            {
                                if (updatePersonsRequest.Container.Persons != null)
                                {
                                    peopleGids.UnionWith(updatePersonsRequest.Container.Persons.Select(p => p.Gid));
                                }
                            }

                            var personFactMapping = new Dictionary<string, string>();
                            var updatePersonResult = updatePersonProvider.SendRequest();
                            // A missing response is fatal for the slice. It is logged and thrown
                            // without trying any repair.
                            if (updatePersonResult == null)
                            {
                                Log(updatePersonsRequest, null, "Error updating person items");
                                throw new WebServiceProxies.API3.Exception.API3ResponseException(updatePersonResult);
                            }

                            // Errors can come at container level or inside the persons response.
                            // Either one triggers the repair or the failure path.
                            if (updatePersonResult.Errors?.Any() == true || updatePersonResult.UpdatePersonsResponse?.Errors?.Any() == true)
                            {
                                bool needRepeatRequest = false;

                                if (canBeRetry)
                                {
                                    // Repair is attempted only for requests that contain no
                                    // inserts. It may rewrite this request and adds any re-created
                                    // facts to dummyAllFactList and personFactMapping.
                                    needRepeatRequest = TryToFixAncestryEntityExistValidation(updatePersonsRequest, updatePersonResult, dummyAllFactList, updatedPersonIds, personFactMapping, sessionId);
                                }

                                if (!needRepeatRequest)
                                {
                                    var guid = Guid.NewGuid();
                                    SyncLog.AddLogEntry($"{guid} Error updating person items request : " + (updatePersonsRequest?.ToJson() ?? string.Empty));
                                    SyncLog.AddLogEntry($"{guid} Error updating person items response: " + (updatePersonResult.ToJson() ?? updatePersonResult.ToJson() ?? string.Empty));

                                    throw new WebServiceProxies.API3.Exception.API3ResponseException(updatePersonResult);
                                }
                            }

                            // The mapping is read from this container's first response. After a
                            // successful repair it still comes from that response.
                            var idMapping = updatePersonResult?.UpdatePersonsResponse?.AttributeIdMap;
                            _syncManager.ImportPersonAndFactMapping(personsMapping, idMapping, DateTime.UtcNow, DateTime.UtcNow);

                            // New remote ids go into the dummy list and the slice result. The
                            // shared-gender container's ids are also replaced before it is sent.
                            if (idMapping != null)
                            {
                                dummyAllFactList.FillAtmIds(idMapping);
                                lock (mapResultListLocker)
                                {
                                    mapResultList.Add(idMapping);
                                }

                                if (sharedFactContainer?.Container?.Persons != null)
                                {
                                    foreach (var sharedPerson in sharedFactContainer.Container.Persons)
                                    {
                                        foreach (var gender in sharedPerson.Genders)
                                        {
                                            if (idMapping.ContainsKey(gender.Id))
                                            {
                                                gender.Id = idMapping[gender.Id];
                                            }
                                        }
                                    }
                                }
                            }

                            // The && binds tighter than ||. The rewrite is skipped when there are
                            // no follow-up containers, or when there is no id mapping and the
                            // repair mapping is empty as well.
                            if (requestsContainers.Count <= 0 || idMapping == null && personFactMapping?.Count <= 0)
                            {
                                continue;
                            }

                            foreach (var item in requestsContainers)
                            {
                                if (item?.Container?.Persons == null)
                                {
                                    continue;
                                }

                                foreach (var p in item.Container.Persons)
                                {
                                    if (p?.Names != null)
                                    {
                                        foreach (var fact in p.Names)
                                        {
                                            // Names use only the response mapping when one exists.
                                            // The continue skips the repair mapping for that name
                                            // even when the lookup misses.
                                            string id = string.Empty;
                                            if (idMapping != null)
                                            {
                                                if (idMapping.TryGetValue(fact.Id, out id))
                                                {
                                                    fact.Id = id;
                                                }
                                                continue;
                                            }

                                            // With no response mapping, a name re-created by the
                                            // repair is translated through the repair mapping to
                                            // its new remote id, if the dummy list has one.
                                            if (personFactMapping.TryGetValue(fact.Id, out var ftmId))
                                            {
                                                var amtId = dummyAllFactList.GetAmtIdByFtmId(ftmId);
                                                if (!string.IsNullOrEmpty(amtId))
                                                {
                                                    fact.Id = amtId;
                                                }
                                            }
                                        }
                                    }

                                    if (p?.Genders != null)
                                    {
                                        foreach (var fact in p.Genders)
                                        {
                                            // Genders follow the same either-or rule as names: the
                                            // response mapping when present, otherwise the repair
                                            // mapping.
                                            if (idMapping != null)
                                            {
                                                if (idMapping.ContainsKey(fact.Id))
                                                {
                                                    fact.Id = idMapping[fact.Id];
                                                }
                                            } 
                                            else
                                            {
                                                if (personFactMapping.TryGetValue(fact.Id, out var ftmId))
                                                {
                                                    var amtId = dummyAllFactList.GetAmtIdByFtmId(ftmId);
                                                    if (!string.IsNullOrEmpty(amtId))
                                                    {
                                                        fact.Id = amtId;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (p?.Events != null)
                                    {
                                        foreach (var evnItem in p.Events)
                                        {
                                            // Events apply both lookups in turn. The repair lookup
                                            // runs on the id after any response-mapping
                                            // replacement.
                                            if (idMapping != null && idMapping.ContainsKey(evnItem.Id))
                                            {
                                                evnItem.Id = idMapping[evnItem.Id];
                                            }
                                            if (personFactMapping.TryGetValue(evnItem.Id, out var ftmId))
                                            {
                                                var amtId = dummyAllFactList.GetAmtIdByFtmId(ftmId);

                                                if (!string.IsNullOrEmpty(amtId))
                                                {
                                                    evnItem.Id = amtId;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The shared gender container is sent once per slice, after its ids were
                    // replaced. Only person-level errors in its response count as failure.
                    if (sharedFactContainer?.Container?.Persons != null)
                    {
                        var sharedFactContainerResponse = new UpdateContainerProvider(sharedFactContainer).SendRequest();
                        if (sharedFactContainerResponse == null || sharedFactContainerResponse.UpdatePersonsResponse?.Errors?.Any() == true)
                        {
                            Log(sharedFactContainer, sharedFactContainerResponse, "Error update gender media");
                            throw new WebServiceProxies.API3.Exception.API3ResponseException(sharedFactContainerResponse);
                        }
                    }

                    // Follow-up containers are sent after the main containers, so the ids they
                    // refer to already exist remotely.
                    if (requestsContainers.Count > 0)
                    {
                        foreach (var requestsItem in requestsContainers)
                        {
                            int repeatTryCount = 0;

                            UpdateContainerResponse repeatResult;
                            // Up to 3 attempts in total. The continue jumps to the loop condition,
                            // so after failures the count goes 1, 2, 3 and the loop stops at 3.
                            do
                            {
                                repeatResult = new UpdateContainerProvider(requestsItem).SendRequest();

                                if (repeatResult == null || repeatResult.UpdatePersonsResponse?.Errors?.Any() == true)
                                {
                                    repeatTryCount++;
                                    continue;
                                }

                                break;
                            } while (repeatTryCount < 3);
                            // After the last attempt, any remaining failure is logged and thrown,
                            // which ends this worker.
                            if (repeatResult == null || repeatResult.UpdatePersonsResponse?.Errors?.Any() == true)
                            {
                                Log(requestsItem, repeatResult, "Error updating facts after update");
                                throw new WebServiceProxies.API3.Exception.API3ResponseException(repeatResult);
                            }
                        }
                    }

                    // Runs once per slice, for every person id gathered while sending its
                    // containers.
                    _syncManager.SetPersonAndFactsIsTemplateToNull(updatedPersonIds);
                }
            };

            // Waits for all workers. A thrown exception surfaces as an AggregateException and the
            // merge below is skipped.
            System.Threading.Tasks.Task.WaitAll(Utils.RunParallelTasksWithAction(uploadPeopleAction, countTasks));

            // Merges the slice mappings. The first value seen for a key wins.
            foreach (var mapResultItem in mapResultList)
            {
                foreach (var key in mapResultItem.Keys)
                {
                    if (!mapResult.ContainsKey(key))
                    {
                        mapResult.Add(key, mapResultItem[key]);
                    }
                }
            }
            return mapResult;
        }

        /// <summary>
        /// Replaces Insert entries whose local id already has a remote id in the dummy list,
        /// turning them into NoAction references to the existing remote fact. It also adds each
        /// person's identifier to updatedPersonIds once.
        /// </summary>
        private void UpdatePersonsFactIdsWithDummyFactList(List<Person> persons, List<string> updatedPersonIds, DummyFactList dummyAllFactList)
        {
            foreach (var person in persons)
            {
                string personFtmId = GidHelper.GetIdentifier(person.Gid);
                // Contains on a list keeps the ids unique. This list is local to one worker slice,
                // so it needs no lock.
                if (!updatedPersonIds.Contains(personFtmId))
                {
                    updatedPersonIds.Add(personFtmId);
                }

                if (person.Names != null && person.Names.Any())
                {
                    foreach (var fact in person.Names)
                    {
                        // Only Insert entries are touched. Entries already marked Edit, Remove or
                        // NoAction keep their ids, and the same rule is repeated for genders and
                        // events below.
                        if (fact.Us == EntityBase.UsEnum.Insert)
                        {
                            var amtId = dummyAllFactList.GetAmtIdByFtmId(fact.Id);
                            if (!string.IsNullOrEmpty(amtId))
                            {
                                fact.Us = EntityBase.UsEnum.NoAction;
                                fact.Id = amtId;
                            }
                        }
                    }
                }

                if (person.Genders != null && person.Genders.Any())
                {
                    foreach (var fact in person.Genders)
                    {
                        if (fact.Us == EntityBase.UsEnum.Insert)
                        {
                            var amtId = dummyAllFactList.GetAmtIdByFtmId(fact.Id);
                            if (!string.IsNullOrEmpty(amtId))
                            {
                                fact.Us = EntityBase.UsEnum.NoAction;
                                fact.Id = amtId;
                            }
                        }
                    }
                }


                if (person.Events != null && person.Events.Any())
                {
                    foreach (var fact in person.Events)
                    {
                        if (fact.Us == EntityBase.UsEnum.Insert)
                        {
                            var amtId = dummyAllFactList.GetAmtIdByFtmId(fact.Id);
                            if (!string.IsNullOrEmpty(amtId))
                            {
                                fact.Us = EntityBase.UsEnum.NoAction;
                                fact.Id = amtId;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uploads edited union facts that are not private and have no spouse, before the general
        /// update. It returns the merged fact mapping collected from each container's dummy list.
        /// It uses the same queue-and-task scheme as the general update, and every container is
        /// marked retryable.
        /// </summary>
        private Dictionary<string, string> UploadChangedSharedFactsWithNullSpouses(List<FTM.Sync.Data.Person> changedPersons)
        {
            Dictionary<string, string> mapResult = new Dictionary<string, string>();

            // A person qualifies when it is itself an Edit and has at least one fact matching all
            // four conditions.
            var listOfPersonsWithNullSpouseSharedFacts = changedPersons.Where(x => x.Operation == OperationType.Edit && x.Facts.Any(y => y.Operation == OperationType.Edit && String.IsNullOrEmpty(y.Spouse) && y.IsUnion && !y.IsPrivate)).ToList();

            List<Dictionary<string, string>> mapResultList = new List<Dictionary<string, string>>();
            object mapResultListLocker = new object();

            int totalPeopleCount = listOfPersonsWithNullSpouseSharedFacts.Count;

            // Returns the empty map at once, so Upload skips both the parallel run and the project
            // update.
            if (totalPeopleCount == 0)
            {
                return mapResult;
            }

            var sessionId = _syncManager.GetSettings()?.FTMSyncID;

            var intervals = new Queue<int>();
            object intervalsLocker = new object();

            // Sized from the filtered list. For example, 25 qualifying people give 25 / 20 + 1 = 2
            // tasks and the starts 0 and 20.
            int countTasks = (listOfPersonsWithNullSpouseSharedFacts.Count / 20) + 1;

            // Limit TASK's number
            if (countTasks > 15)
            {
                countTasks = 15;
            }

            int batchSize = 20;
            for (int i = 0; i < totalPeopleCount; i += batchSize)
            {
                intervals.Enqueue(i);
            }

            string peopleString = GetIndividualString(totalPeopleCount);
            Action uploadPeopleAction = () =>
            {
                int startItem;
                while (true)
                {
                    lock (intervalsLocker)
                    {
                        if (intervals.Count > 0)
                        {
                            startItem = intervals.Dequeue();

                            // Same remaining-work progress formula as the general update, over the
                            // filtered count.
                            int currentPeopleCount = totalPeopleCount - (intervals.Count * batchSize);

                            _syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.SyncPeopleFormatter, currentPeopleCount, totalPeopleCount, peopleString), currentPeopleCount);

                        }
                        else
                        {
                            startItem = -1;
                        }
                    }

                    if (startItem == -1)
                    {
                        break;
                    }

                    int endItem = Utils.GetEndItem(startItem, batchSize, listOfPersonsWithNullSpouseSharedFacts.Count);

                    // The writer builds containers only for the slice between startItem and
                    // endItem of the filtered list.
                    var requestsContainers =
                        _writer.GetPersonsUpdatedSharedFactsWithNullSpousesRequestContainerList(listOfPersonsWithNullSpouseSharedFacts, startItem, endItem);

                    var updatedPersonIds = new List<string>();
                    //  alternative update logic
                    if (requestsContainers != null && requestsContainers.Any())
                    {
                        ClearPersonRequestContainerListByRemovingEmptyItems(ref requestsContainers);

                        foreach (var requestsItem in requestsContainers)
                        {
                            // A fresh dummy list per container collects the facts that this
                            // container's repair re-creates.
                            DummyFactList dummyFactList = new DummyFactList();

                            if (requestsItem.Container?.Persons != null)
                            {
                                UpdatePersonsFactIdsWithDummyFactList(requestsItem.Container.Persons, updatedPersonIds, dummyFactList);
                            }

                            // Always marked retryable, unlike the general update, which checks for
                            // inserts first.
                            requestsItem.UpdateContainerCanBeRetry = true;

                            var updatePersonProvider = new UpdateContainerProvider(requestsItem);

                            Dictionary<string, string> factMapping = new Dictionary<string, string>();

                            var updatePersonResult = updatePersonProvider.SendRequest();
                            if (updatePersonResult == null)
                            {
                                Log(requestsItem, null, "Error updating person items");
                                throw new WebServiceProxies.API3.Exception.API3ResponseException(updatePersonResult);
                            }

                            // On failure the request is split per person and repaired. That method
                            // either returns true or throws.
                            if (updatePersonResult.Errors?.Any() == true || updatePersonResult.UpdatePersonsResponse?.Errors?.Any() == true)
                            {
                                if (!TryToFixAncestryEntityExistValidationOneByOne(requestsItem, updatePersonResult, dummyFactList, updatedPersonIds, factMapping, sessionId))
                                {
                                    var id = Guid.NewGuid();
                                    SyncLog.AddLogEntry($"{id} Error updating person items request : " + (requestsItem?.ToJson() ?? string.Empty));
                                    SyncLog.AddLogEntry($"{id} Error updating person items response: " + (updatePersonResult.ToJson() ?? updatePersonResult.ToJson() ?? string.Empty));

                                    throw new WebServiceProxies.API3.Exception.API3ResponseException(updatePersonResult);
                                }
                            }

                            // The per-container fact mapping is collected under lock and merged
                            // after all tasks finish.
                            lock (mapResultListLocker)
                            {
                                mapResultList.Add(dummyFactList.FactMapping);
                            }

                        }

                    }
                }
            };

            System.Threading.Tasks.Task.WaitAll(Utils.RunParallelTasksWithAction(uploadPeopleAction, countTasks));

            // Merges the container mappings. The first value for a key wins.
            foreach (var mapResultItem in mapResultList)
            {
                foreach (var key in mapResultItem.Keys)
                {
                    if (!mapResult.ContainsKey(key))
                    {
                        mapResult.Add(key, mapResultItem[key]);
                    }
                }
            }
            return mapResult;
        }

        /// <summary>
        /// Returns true only for a non-empty request in which no person and none of its names,
        /// events or genders is marked Insert. In the general update this decides both the
        /// request's retry flag and whether a failed request gets the repair path.
        /// </summary>
        private bool IsSafeToRetryRequest(API3UpdateContainerRequest container)
        {
            // A null request, null container, null person list or empty list all count as 0 and
            // are not retryable.
            if ((container?.Container?.Persons?.Count).GetValueOrDefault() == 0)
            {
                return false;
            }

            foreach (var personItem in container.Container.Persons)
            {
                if (personItem.Us == EntityBase.UsEnum.Insert)
                {
                    return false;
                }

                if (personItem.Events?.Any(x => x.Us == EntityBase.UsEnum.Insert) == true)
                {
                    return false;
                }

                if (personItem.Names?.Any(x => x.Us == EntityBase.UsEnum.Insert) == true)
                {
                    return false;
                }

                if (personItem.Genders?.Any(x => x.Us == EntityBase.UsEnum.Insert) == true)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces the list with one that keeps only containers with content. Persons that carry
        /// nothing are removed. A container whose persons were all removed is dropped, even when it
        /// also holds citations, media, sources or repositories. Containers that have no persons
        /// but have other content are kept as they are.
        /// </summary>
        private void ClearPersonRequestContainerListByRemovingEmptyItems(ref List<API3UpdateContainerRequest> personsRequestContainerList)
        {
            if ((personsRequestContainerList?.Count ?? 0) == 0)
            {
                return;
            }

            var endList = new List<API3UpdateContainerRequest>();
            foreach (var container in personsRequestContainerList)
            {
                // Null entries and entries with a null Container are not copied to the new list.
                if (container?.Container != null)
                {
                    // A container is dropped outright when all five lists are null or empty.
                    if ((container.Container.Persons?.Count ?? 0) <= 0 &&
                        (container.Container.Citations?.Count ?? 0) <= 0 &&
                        (container.Container.Media?.Count ?? 0) <= 0 &&
                        (container.Container.Sources?.Count ?? 0) <= 0 &&
                        (container.Container.Repositories?.Count ?? 0) <= 0)
                    {
                        continue;
                    }

                    if ((container.Container.Persons?.Count ?? 0) > 0)
                    {
                        var newPersonsList = new List<Person>();

                        foreach (var person in container.Container.Persons)
                        {
                            // A person is kept when any one of these parts has content. A note
                            // with text or a non-empty Ppmp id counts as content.
                            if ((person.Ep?.Any()).GetValueOrDefault() == false && 
                                (person.Events?.Any()).GetValueOrDefault() == false &&
                                (person.Family?.Any()).GetValueOrDefault() == false &&
                                (person.Genders?.Any()).GetValueOrDefault() == false &&
                                (person.Identifiers?.Any()).GetValueOrDefault() == false &&
                                (person.Mp?.Any()).GetValueOrDefault() == false &&
                                (person.Names?.Any()).GetValueOrDefault() == false &&
                                string.IsNullOrEmpty(person.Note?.Txt) &&
                                String.IsNullOrEmpty(person.Ppmp?.Id) &&
                                (person.Relations?.Any()).GetValueOrDefault() == false)
                            {
                                continue;
                            }

                            newPersonsList.Add(person);
                        }

                        // The filtered list replaces the container's person list in place, so the
                        // caller's container objects are changed.
                        if (newPersonsList.Count > 0)
                        {
                            container.Container.Persons = newPersonsList;
                            endList.Add(container);
                        }
                    }
                    else
                    {
                        endList.Add(container);
                    }
                }
            }

            // Assigning through ref makes the caller's variable refer to the new list.
            personsRequestContainerList = endList;
        }

        /// <summary>
        /// Counts above 1 use the plural label. Both 0 and 1 use the singular one.
        /// </summary>
        private string GetIndividualString(int total)
        {
            return total > 1 ? GlobalStrings.PeopleStringSmall : GlobalStrings.PersonStringSmall;
        }

        /// <summary>
        /// Writes two entries under one new guid so the request and its response can be matched in
        /// the sync log. A null request or response is logged as an empty string.
        /// </summary>
        private void Log(UpdateContainerRequest request, UpdateContainerResponse response, string message)
        {
            var logGuid = Guid.NewGuid();
            SyncLog.AddLogEntry($"{logGuid} {message} request: {(request?.ToJson() ?? string.Empty)}");
            SyncLog.AddLogEntry($"{logGuid} {message} response: {(response?.ToJson() ?? string.Empty)}");
        }

        /// <summary>
        /// Splits a failed request into one request per person through the writer. Each request is
        /// sent and, if rejected, repaired with the single-request repair. It returns true once
        /// every per-person request succeeded or was repaired, and any failure throws.
        /// </summary>
        private bool TryToFixAncestryEntityExistValidationOneByOne(API3UpdateContainerRequest updateFactRequest, UpdateContainerResponse response,
            DummyFactList dummyAllFactList, List<string> updatedPersonIds, Dictionary<string, string> oldUpdatedFactsIdsMapping,
            string sessionId)
        {
            if (updateFactRequest.Container?.Persons?.Count > 0)
            {
                // Each per-person request is sent on its own, so one person's error cannot block
                // the others.
                foreach (var perPersonRequest in _writer.GetPerPersonRequestFromRequest(updateFactRequest))
                {
                    var updatePersonProvider = new UpdateContainerProvider(perPersonRequest);
                    perPersonRequest.UpdateContainerCanBeRetry = true;

                    var updatePersonResult = updatePersonProvider.SendRequest();
                    if (updatePersonResult == null)
                    {
                        Log(perPersonRequest, null, "Error updating person items");
                        throw new WebServiceProxies.API3.Exception.API3ResponseException(updatePersonResult);
                    }

                    // A request with no errors at either level needs no repair.
                    if (updatePersonResult.UpdatePersonsResponse?.Errors?.Any() != true && updatePersonResult.Errors?.Any() != true)
                    {
                        continue;
                    }

                    // The same dummy list, person ids and mapping are shared across persons, so
                    // re-created facts add up for the caller.
                    if (!TryToFixAncestryEntityExistValidation(perPersonRequest, updatePersonResult, dummyAllFactList, updatedPersonIds, oldUpdatedFactsIdsMapping, sessionId))
                    {
                        var id = Guid.NewGuid();
                        SyncLog.AddLogEntry(id + " Error updating person items request : " + (perPersonRequest?.ToJson() ?? string.Empty));
                        SyncLog.AddLogEntry(id + " Error updating person items response: " + (updatePersonResult.ToJson() ?? updatePersonResult.ToJson() ?? string.Empty));

                        throw new WebServiceProxies.API3.Exception.API3ResponseException(updatePersonResult);
                    }
                }
            }

            // Also reached when the request has no persons. In that case nothing is sent.
            return true;
        }

        /// <summary>
        /// Repairs a rejected update by comparing it with the server's copy of each person. Missing
        /// facts are re-created from local templates and missing family relations are added, then
        /// the update is sent again. It returns true when a resend succeeds. Any exception,
        /// including the ones it throws itself, is caught and returned as false.
        /// </summary>
        private bool TryToFixAncestryEntityExistValidation(API3UpdateContainerRequest updateFactRequest, UpdateContainerResponse response,
            DummyFactList dummyAllFactList, List<string> updatedPersonIds, Dictionary<string, string> oldUpdatedFactsIdsMapping,
            string sessionId)
        {
            try
            {
                // With no missing items the loop makes two resend rounds. The second round uses
                // the cached person info, which does not change.
                int roundsLeft = 2;
                do
                {
                    var personIds = GetPersonsInUpdateFactRequest(updateFactRequest);
                    var listOfPersonsInfo = GetPersonsOnlineInfo(personIds);

                    // Without online info there is nothing to compare against. The throw goes to
                    // the catch below, so the caller gets false.
                    if (listOfPersonsInfo == null)
                    {
                        Log(updateFactRequest, response, "Error updating facts after update");
                        SyncLog.AddLogEntry("Can't get persons info for analyze");

                        throw new WebServiceProxies.API3.Exception.API3ResponseException(response);
                    }

                    var addFactAndRelationsRequest = AnalyzePersonsInfoAgainstUpdateFactRequest(updateFactRequest, listOfPersonsInfo, dummyAllFactList, oldUpdatedFactsIdsMapping, sessionId);
                    // When something was missing, the additions are uploaded, which allows only
                    // one resend.
                    if (addFactAndRelationsRequest?.Container?.Persons?.Count > 0)
                    {
                        // Setting 0 before the decrement makes it −1, so the loop ends after this
                        // round's resend whatever the result.
                        roundsLeft = 0;
                        if (!UploadAddFactAndRelation(addFactAndRelationsRequest, dummyAllFactList, out var addFactAndRelationResponse))
                        {
                            Log(updateFactRequest, response, "Error updating facts after update");
                            Log(addFactAndRelationsRequest, addFactAndRelationResponse, "Error adding expected facts and relations during update");
                            throw new WebServiceProxies.API3.Exception.API3ResponseException(addFactAndRelationResponse);
                        }

                        // After the additions are uploaded, the dummy list holds the new remote
                        // ids. The original request's Insert entries are switched back to NoAction
                        // references to them.
                        UpdatePersonsFactIdsWithDummyFactList(updateFactRequest.Container.Persons, updatedPersonIds, dummyAllFactList);
                    }

                    // The original request is sent again with the ids rewritten. Success at both
                    // error levels ends the repair.
                    var repeatResult = new UpdateContainerProvider(updateFactRequest).SendRequest();

                    if (repeatResult != null)
                    {
                        if (repeatResult.UpdatePersonsResponse?.Errors?.Any() != true && repeatResult.Errors?.Any() != true)
                        {
                            return true;
                        }

                        var logGuid = Guid.NewGuid();
                        SyncLog.AddLogEntry(logGuid + " Error updating person items request : " + (updateFactRequest?.ToJson() ?? string.Empty));
                        SyncLog.AddLogEntry(logGuid + " Error updating person items response: " + (repeatResult.ToJson() ?? repeatResult.ToJson() ?? string.Empty));
                    }

                    // A failed resend uses up one round. For example, with no additions the value
                    // goes from 2 to 1, one more round runs, it reaches 0 and the method returns
                    // false.
                    roundsLeft--;
                }
                while (roundsLeft > 0);

            }
            catch
            {
                // Any exception in the loop becomes false. The caller then logs the request and
                // throws its own error.
                return false;
            }

            return false;
        }

        /// <summary>
        /// Sends the additions request built by the analysis and stores the returned attribute
        /// mapping in the sync manager and the dummy list. It returns false only when the response
        /// reports errors. An empty request and a null response both count as success.
        /// </summary>
        private bool UploadAddFactAndRelation(API3UpdateContainerRequest addFactAndRelationsRequest,
            DummyFactList dummyAllFactList, out UpdateContainerResponse addFactAndRelationResponse)
        {
            addFactAndRelationResponse = null;

            // With no persons there is nothing to add, and true is returned with a null response.
            if ((addFactAndRelationsRequest?.Container?.Persons?.Count).GetValueOrDefault() == 0)
            {
                return true;
            }

            var addFactAndRelationResult = new UpdateContainerProvider(addFactAndRelationsRequest).SendRequest();

            // A null response returns true, so the caller goes on to the resend without any new
            // ids.
            if (addFactAndRelationResult == null)
            {
                return true;
            }

            if (addFactAndRelationResult.UpdatePersonsResponse?.Errors?.Any() == true || addFactAndRelationResult.Errors?.Any() == true)
            {
                var logGuid = Guid.NewGuid();
                SyncLog.AddLogEntry(logGuid + " Error adding new items for persons (Ancestry items validation fix) request : " + (addFactAndRelationsRequest?.ToJson() ?? string.Empty));
                SyncLog.AddLogEntry(logGuid + " Error adding new items for persons (Ancestry items validation fix) response: " + (addFactAndRelationResult.ToJson() ?? addFactAndRelationResult.ToJson() ?? string.Empty));

                return false;

            }

            // Null person mapping: only fact ids are imported here.
            var idMapping = addFactAndRelationResult?.UpdatePersonsResponse?.AttributeIdMap;
            _syncManager.ImportPersonAndFactMapping(null, idMapping, DateTime.UtcNow, DateTime.UtcNow);

            if (idMapping != null)
            {
                dummyAllFactList.FillAtmIds(idMapping);
            }
            return true;
        }

        /// <summary>
        /// Builds an insert-only request for what the server lacks. For each fact id missing from a
        /// person's online set, it looks up the local fact behind that remote id and adds an Insert
        /// template, then points the original request entry at the local id. Family relations whose
        /// target is missing online are added as Insert. It returns null for an empty request or
        /// when there is no info.
        /// </summary>
        private API3UpdateContainerRequest AnalyzePersonsInfoAgainstUpdateFactRequest(API3UpdateContainerRequest updateFactRequest, 
            Dictionary<Gid, Tuple<HashSet<string>, Dictionary<Gid, FamilyRelation.TEnum>>> personsInfo, DummyFactList dummyFactList, 
            Dictionary<string, string> oldUpdatedFactsIdsMapping, string sessionId)
        {
            if ((updateFactRequest?.Container?.Persons?.Count).GetValueOrDefault() == 0)
            {
                return null;
            }            

            if (personsInfo == null)
            {
                return null;
            }

            // For a remote id with a known local fact, it adds the template through the callback,
            // removes the stored local mapping, registers the local id in the dummy list and
            // records remote-to-local in the shared mapping. It returns null or empty when no
            // local fact is known, and then nothing changes.
            string TryToMakeTemplateByAmtId(string amtId, long ownerId, Action<string> createTemplate)
            {
                string ftmId = _syncManager.GetFactFtmId(amtId, ownerId);
                if (!string.IsNullOrEmpty(ftmId))
                {
                    createTemplate(ftmId);
                    // The stale remote id mapping is deleted so the re-created fact can take the
                    // new id once the additions are uploaded.
                    _syncManager.DeleteFact(amtId, ownerId, false);
                    dummyFactList.Add(ftmId);

                    // A remote id that is already recorded keeps its first local id.
                    if (!oldUpdatedFactsIdsMapping.ContainsKey(amtId))
                    {
                        oldUpdatedFactsIdsMapping.Add(amtId, ftmId);
                    }
                }

                return ftmId;
            }

            // A new request that is never retried. Persons are added to it only when something was
            // found missing.
            API3UpdateContainerRequest result = new API3UpdateContainerRequest()
            {
                Container = new Container()
                {
                    Persons = new List<Person>(),
                    ApVersion = "3.0"
                },
                UpdateContainerCanBeRetry = false
            };

            // Each person is checked against its online copy. A person without online info
            // contributes nothing.
            foreach (var personInRequest in updateFactRequest.Container.Persons)
            {
                bool needAdd = false;
                Person requestPerson = new Person();
                requestPerson.Gid = personInRequest.Gid;

                requestPerson.Us = EntityBase.UsEnum.NoAction;

                // The local person id is needed as the owner id when looking up local facts for
                // this person's remote fact ids.
                long dummyFactPersonFtmId = _syncManager.GetPersonFtmId(GidHelper.GetIdentifier(personInRequest.Gid));
                // Look-ups use the person's Gid as sent in the request, which must match the Gids
                // returned by GetPersonsOnlineInfo.
                if (personsInfo.TryGetValue(personInRequest.Gid, out var personContent))
                {
                    if (personInRequest.Names != null)
                    {
                        foreach (var name in personInRequest.Names)
                        {
                            // The check runs against one merged set of name, gender and event ids,
                            // so the kind of fact does not matter.
                            if (!personContent.Item1.Contains(name.Id))
                            {
                                string templateFtmId = TryToMakeTemplateByAmtId(name.Id, dummyFactPersonFtmId, (fact_id) =>
                                {
                                    needAdd = true;

                                    if (requestPerson.Names == null)
                                    {
                                        requestPerson.Names = new List<Name>();
                                    }

                                    var fact = new Name()
                                    {
                                        Us = EntityBase.UsEnum.Insert,
                                        Id = fact_id,
                                        G = $"~FTMID_{fact_id}_{sessionId}"
                                    };

                                    requestPerson.Names.Add(fact);
                                });

                                // When a local fact was found, the original entry is turned into
                                // an Insert with the local id.
                                // UpdatePersonsFactIdsWithDummyFactList later swaps it back to the
                                // new remote id.
                                if (!string.IsNullOrEmpty(templateFtmId))
                                {
                                    name.Id = templateFtmId;
                                    name.Us = EntityBase.UsEnum.Insert;
                                }
                            }
                        }
                    }

                    if (personInRequest.Genders != null)
                    {
                        foreach (var gender in personInRequest.Genders)
                        {
                            if (!personContent.Item1.Contains(gender.Id))
                            {
                                string templateFtmId = TryToMakeTemplateByAmtId(gender.Id, dummyFactPersonFtmId, (fact_id) =>
                                {
                                    needAdd = true;

                                    if (requestPerson.Genders == null)
                                    {
                                        requestPerson.Genders = new List<Gender>();
                                    }

                                    var fact = new Gender()
                                    {
                                        Us = EntityBase.UsEnum.Insert,
                                        Id = fact_id,
                                        G = gender.G,
                                        P = $"~FTMID_{fact_id}_{sessionId}"
                                    };

                                    requestPerson.Genders.Add(fact);
                                });

                                if (!string.IsNullOrEmpty(templateFtmId))
                                {
                                    gender.Id = templateFtmId;
                                    gender.Us = EntityBase.UsEnum.Insert;
                                }
                            }
                        }
                    }

                    if (personInRequest.Events != null)
                    {
                        foreach (var evn in personInRequest.Events)
                        {
                            if (!personContent.Item1.Contains(evn.Id))
                            {
                                string templateFtmId = TryToMakeTemplateByAmtId(evn.Id, dummyFactPersonFtmId, (fact_id) =>
                                {
                                    needAdd = true;

                                    if (requestPerson.Events == null)
                                    {
                                        requestPerson.Events = new List<ModelEvent>();
                                    }

                                    var fact = new ModelEvent()
                                    {
                                        Us = EntityBase.UsEnum.Insert,
                                        Id = fact_id,
                                        P = $"~FTMID_{fact_id}_{sessionId}",
                                        T = evn.T,
                                        Title = evn.Title
                                    };

                                    requestPerson.Events.Add(fact);
                                });

                                if (!string.IsNullOrEmpty(templateFtmId))
                                {
                                    evn.Id = templateFtmId;
                                    evn.Us = EntityBase.UsEnum.Insert; 
                                }
                            }
                        }
                    }

                    // A relation counts as present when the online copy has any relation to the
                    // same target Gid. The relation type is not compared.
                    if (personInRequest.Family != null)
                    {
                        foreach (var family in personInRequest.Family)
                        {
                            if (!personContent.Item2.TryGetValue(family.Tgid, out var familyType))
                            {
                                needAdd = true;

                                if (requestPerson.Family == null)
                                {
                                    requestPerson.Family = new List<FamilyRelation>();
                                }

                                var relation = new FamilyRelation()
                                {
                                    Us = EntityBase.UsEnum.Insert,
                                    Tgid = family.Tgid,
                                    Mod = family.Mod,
                                    T = family.T
                                };
                                requestPerson.Family.Add(relation); 
                            }
                        }
                    }
                }

                // needAdd is set only by a found template or a missing relation, so persons with
                // nothing missing are left out.
                if (needAdd)
                {
                    result.Container.Persons.Add(requestPerson);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns online facts and relations for the given persons. Cached entries are used and
        /// the rest is fetched in one request and cached. It returns null for empty input, and
        /// whenever a fetch was needed but produced no persons, even if some persons came from the
        /// cache.
        /// </summary>
        private Dictionary<Gid, Tuple<HashSet<string>, Dictionary<Gid, FamilyRelation.TEnum>>> GetPersonsOnlineInfo(List<Gid> listOfPersonsInUpdateFactRequest)
        {
            if (listOfPersonsInUpdateFactRequest == null || listOfPersonsInUpdateFactRequest.Count == 0)
            {
                return null;
            }

            var result = new Dictionary<Gid, Tuple<HashSet<string>, Dictionary<Gid, FamilyRelation.TEnum>>>();

            var getPersonsRequest = new API3GetPersonsRequest()
            {
                PersonGids = new List<MemberTreePersonGid>()
            };

            // The cache is read under its lock one Gid at a time. Misses go into the single batch
            // request.
            foreach (var personId in listOfPersonsInUpdateFactRequest)
            {
                lock (cacheForPersonInfoLocker)
                {
                    if (cacheForPersonInfo.TryGetValue(personId, out var personInfo))
                    {
                        result[personId] = personInfo;
                    }
                    else
                    {
                        getPersonsRequest.PersonGids.Add(new MemberTreePersonGid(personId.V));
                    }
                }
            }

            // When every person was cached, nothing is fetched and the cached result is returned.
            if (getPersonsRequest.PersonGids.Count > 0)
            {
                // The writer-side options limit the response to facts and relations, which is all
                // the analysis compares.
                getPersonsRequest.InitializeOptionsForFactsAndRelationsOnly();

                var getPersonsProvider = new BaseServiceProvider<GetPersonsRequest, GetPersonsResponse>(getPersonsRequest, getPersonsRequest);
                GetPersonsResponse responseData = null;

                // Both the typed response exception and any other exception are logged and leave
                // responseData null, which leads to the null return below.
                try
                {
                    responseData = getPersonsProvider.SendRequest();
                }
                catch (WebServiceProxies.API3.Exception.API3ResponseException<GetPersonsRequest, GetPersonsResponse> ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadFullTreeServiceProvider getPersonsProvider.SendRequest(): result response contains error(s)");

                    var guid = Guid.NewGuid();

                    if (getPersonsRequest != null)
                    {
                        SyncLog.AddLogEntry($"{guid} {getPersonsRequest.ToJson()}");
                    }

                    if (ex?.Response != null)
                    {
                        SyncLog.AddLogEntry($"{guid} {ex.Response.ToJson()}");
                    }

                    SyncLog.AddLogEntry($"{guid} Fatal failure - stop sync. Can't download persons ");
                    responseData = null;
                }
                catch (Exception ex)
                {
                    SyncLog.AddLogEntry(ex, "DownloadFullTreeServiceProvider getPersonsProvider.SendRequest(): result error(s)");
                    responseData = null;
                }

                // A null response or one with no persons returns null, and the repair then fails.
                if ((responseData?.Container?.Persons?.Count).GetValueOrDefault() == 0)
                {
                    return null;
                }

                lock (cacheForPersonInfoLocker)
                {
                    foreach (var responsePerson in responseData.Container.Persons)
                    {
                        // A person that another task cached meanwhile is not rebuilt. The existing
                        // entry is used.
                        if (!cacheForPersonInfo.ContainsKey(responsePerson.Gid))
                        {
                            // Name, gender and event ids go into one set. Only ids are kept, not
                            // fact content.
                            var names = new HashSet<string>();
                            if (responsePerson.Names?.Count > 0)
                            {
                                foreach (var item in responsePerson.Names)
                                {
                                    if (!names.Contains(item.Id))
                                    {
                                        names.Add(item.Id);
                                    }
                                }
                            }

                            if (responsePerson.Genders?.Count > 0)
                            {
                                foreach (var item in responsePerson.Genders)
                                {
                                    if (!names.Contains(item.Id))
                                    {
                                        names.Add(item.Id);
                                    }
                                }
                            }

                            if (responsePerson.Events?.Count > 0)
                            {
                                foreach (var item in responsePerson.Events)
                                {
                                    if (!names.Contains(item.Id))
                                    {
                                        names.Add(item.Id);
                                    }
                                }
                            }

                            // The first relation seen for a target Gid decides the stored type.
                            // Later ones with the same target are ignored.
                            var families = new Dictionary<Gid, FamilyRelation.TEnum>();
                            if (responsePerson.Family?.Count > 0)
                            {
                                foreach (var item in responsePerson.Family)
                                {
                                    if (!families.ContainsKey(item.Tgid))
                                    {
                                        families.Add(item.Tgid, item.T);
                                    }
                                }
                            }

                            var personTuple = new Tuple<HashSet<string>, Dictionary<Gid, FamilyRelation.TEnum>>(names, families);

                            cacheForPersonInfo.Add(responsePerson.Gid, personTuple);
                        }

                        // Reads back through the cache so the result holds the stored entry,
                        // whether it was just added or already present.
                        if (cacheForPersonInfo.TryGetValue(responsePerson.Gid, out var personInfo) && !result.ContainsKey(responsePerson.Gid))
                        {
                            result.Add(responsePerson.Gid, personInfo);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the person Gids of a request in order. It returns null when there are none, which
        /// GetPersonsOnlineInfo also treats as nothing to fetch.
        /// </summary>
        private List<Gid> GetPersonsInUpdateFactRequest(API3UpdateContainerRequest request)
        {
            if ((request?.Container?.Persons?.Count).GetValueOrDefault() == 0)
            {
                return null;
            }

            return request.Container.Persons.Select(x => x.Gid).ToList();
        }
    }
}
