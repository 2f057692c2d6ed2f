/*
 * Filters a downloaded tree before import by matching server records whose identifying text parses
 * as a DummyId against existing local records. Repositories, sources and citations are handled
 * first, and then the names, genders and events of people who are already mapped locally. A record
 * is recovered when it is unmapped, its local record exists and its id matches the current
 * session; recovering means recording a new mapping and setting its created and modified dates to
 * DateTime.MinValue. Other parsed records that are not already mapped to that same id are removed
 * from the tree, and their server ids are returned in an InstumentalDeleteMaps. Recovering sets
 * the session id that every later check reads, so the other methods rely on it running first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Sync.Manager.Tasks;
using FTM.Sync.Manager;
using FTM.Data;
using MyFamily.Shared.Interfaces;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;

namespace FTM.Sync.Manager
{
    public class IncrementalRecover
    {
        private readonly SyncManager _syncManager;
        private readonly IDataService _dataService;

        public IncrementalRecover(SyncManager syncManager, IDataService dataService)
        {
            _syncManager = syncManager;
            _dataService = dataService;
        }


        /// <summary>
        /// This is null when the data service is not a DataManager. Every existence check then
        /// yields false, so nothing is recovered and each parsed record that is not already mapped
        /// is removed.
        /// </summary>
        private DataManager DataManager => _dataService as DataManager;

        /// <summary>
        /// Holds the sync id from the settings, and is null when there are no settings. It is reset
        /// at the start of each Recovering call.
        /// </summary>
        private string _currentSessionId;

        /// <summary>
        /// Returns null only for a null tree. Person deletions are applied first. Then
        /// repositories, sources and citations run in initializer order, and each pass edits the
        /// tree in place.
        /// </summary>
        public InstumentalDeleteMaps Recovering(API3DownloadTreeResponse tree)
        {
            if (tree == null) return null;
            _currentSessionId = _syncManager.GetSettings()?.FTMSyncID;

            PreventDeletionPeople(tree);

            var ret = new InstumentalDeleteMaps()
            {
                RepositoriesAtmIds = RecoverRepository(tree),
                SourcesAtmIds = RecoverSource(tree),                
                CitationsAtmIds = RecoverCitation(tree),
            };

            (List<(Gid, string)> NameList, List<(Gid, string)> GenderList, List<(Gid, string)> EventList)? factLists = RecoverFact(tree);
            // RecoverFact returns null only when PersonsCollection is null, and the three fact
            // lists are then left unset.
            if (factLists.HasValue)
            {
                ret.NameList = factLists.Value.NameList;
                ret.GenderList = factLists.Value.GenderList;
                ret.EventList = factLists.Value.EventList;
            }
            return ret;
        }

        /// <summary>
        /// Each repository is skipped, recovered or removed. It is skipped when its name is not a
        /// valid DummyId, its server id is empty, or it is already mapped to the same local id.
        /// Returns null when the collection is null, and otherwise the distinct server ids that
        /// were removed.
        /// </summary>
        private List<string> RecoverRepository(API3DownloadTreeResponse downloadTree)
        {
            // Runs before the null check, so server deletions are applied even when the tree has
            // no repositories.
            PreventDeletionRepositories(downloadTree);
            if (downloadTree?.RepositoriesCollection == null) return null;

            var recoveredIds = new Dictionary<string, string>();
            var removedAtmIds = new List<string>();
            var deleteList = new List<CitationRepository>();
            foreach (CitationRepository repository in downloadTree.RepositoriesCollection)
            {
                // The repository name carries the local identifier, and a name that does not parse
                // leaves the repository in the tree unchanged.
                var id = new DummyId(repository.Name);
                if (!id.IsValid) continue;
                var atmId = GidHelper.GetIdentifier(repository.Gid);
                if (string.IsNullOrEmpty(atmId)) continue;
                var localId = _syncManager.GetRepositoryFtmId(atmId);
                // A server id mapped to a different local id does not return here, so it falls
                // through to removal.
                if (id.IdStr == localId) continue;

                // The existence check looks up the local repository by the parsed numeric id.
                var exists = DataManager?.NextDB.DbRepositoryManager.Get((int)id.Id) != null;

                // Example: two server repositories both named with local id 12, neither mapped,
                // with repository 12 present in this session. The first adds 12 to recoveredIds
                // and stays, and the second finds the key taken and is removed.
                if (string.IsNullOrEmpty(localId) && exists && id.IsEqualSession(_currentSessionId))
                {
                    if (!recoveredIds.ContainsKey(id.IdStr))
                    {
                        recoveredIds.Add(id.IdStr, atmId);
                        repository.Cd = DateTime.MinValue;
                        repository.Md = DateTime.MinValue;
                        continue;
                    }
                }

                // Only the first item with a given server id is put in deleteList and in the
                // returned list.
                if (!removedAtmIds.Contains(atmId)) 
                {
                    removedAtmIds.Add(atmId);
                    deleteList.Add(repository);
                }
            }

            // Removal waits until after the loop because the list cannot change while foreach is
            // enumerating it.
            downloadTree.RepositoriesCollection.RemoveAll(r => deleteList.Contains(r));

            // Keys are local id strings and values are server ids. This runs even when nothing was
            // recovered.
            _syncManager.ImportRepositoryMapping(recoveredIds, DateTime.UtcNow, DateTime.UtcNow);
            return removedAtmIds;
        }

        /// <summary>
        /// Follows the same procedure as RecoverRepository: the title carries the identifier, and
        /// existence is checked in the master source table.
        /// </summary>
        private List<string> RecoverSource(API3DownloadTreeResponse downloadTree)
        {
            PreventDeletionSource(downloadTree);
            if (downloadTree?.SourcesCollection == null) return null;

            var recoveredIds = new Dictionary<string, string>();
            var removedAtmIds = new List<string>();
            var deleteList = new List<CitationSource>();
            foreach (CitationSource source in downloadTree.SourcesCollection)
            {
                var id = new DummyId(source.Title);
                if (!id.IsValid) continue;
                var atmId = GidHelper.GetIdentifier(source.Gid);
                if (string.IsNullOrEmpty(atmId)) continue;
                var localId = _syncManager.GetSourceFtmId(atmId);
                if (id.IdStr == localId) continue;

                var exists = DataManager?.NextDB.DbMasterSourceManager.Get((int)id.Id) != null;

                if (string.IsNullOrEmpty(localId) && exists && id.IsEqualSession(_currentSessionId))
                {
                    if (!recoveredIds.ContainsKey(id.IdStr))
                    {
                        recoveredIds.Add(id.IdStr, atmId);
                        source.Cd = DateTime.MinValue;
                        source.Md = DateTime.MinValue;
                        continue;
                    }
                }

                if (!removedAtmIds.Contains(atmId))
                {
                    removedAtmIds.Add(atmId);
                    deleteList.Add(source);
                }
            }

            downloadTree.SourcesCollection.RemoveAll(s => deleteList.Contains(s));

            _syncManager.ImportSourceMapping(recoveredIds, DateTime.UtcNow, DateTime.UtcNow);
            return removedAtmIds;
        }

        /// <summary>
        /// Follows the same procedure, with two differences. The mapping lookup returns a numeric
        /// citation id, where 0 means unmapped, and recovered entries are keyed by id.FullId, which
        /// must be non-empty.
        /// </summary>
        private List<string> RecoverCitation(API3DownloadTreeResponse downloadTree)
        {
            PreventDeletionCitations(downloadTree);
            if (downloadTree?.CitationsCollection == null) return null;

            var recoveredIds = new Dictionary<string, string>();
            var removedAtmIds = new List<string>();
            var deleteList = new List<Citation>();
            foreach (Citation citation in downloadTree.CitationsCollection)
            {
                var id = new DummyId(citation.Title);
                if (!id.IsValid) continue;
                var atmId = GidHelper.GetIdentifier(citation.Gid);
                if (string.IsNullOrEmpty(atmId)) continue;
                var localId = _syncManager.GetCitationCitationId(atmId);
                // This compares numeric ids, unlike the string comparisons used for repositories
                // and sources.
                if (id.Id == localId) continue;
                var exists = DataManager?.NextDB.DbCitationManager.Get((int)id.Id) != null;

                if (localId == 0 && exists && id.IsEqualSession(_currentSessionId))
                {
                    if (!recoveredIds.ContainsKey(id.FullId) && !string.IsNullOrEmpty(id.FullId))
                    {
                        recoveredIds.Add(id.FullId, atmId);
                        citation.Cd = DateTime.MinValue;
                        citation.Md = DateTime.MinValue;
                        continue;
                    }
                }

                if (!removedAtmIds.Contains(atmId))
                {
                    removedAtmIds.Add(atmId);
                    deleteList.Add(citation);
                }
            }

            downloadTree.CitationsCollection.RemoveAll(c => deleteList.Contains(c));

            _syncManager.ImportCitationsMapping(null, recoveredIds, DateTime.UtcNow, DateTime.UtcNow);
            return removedAtmIds;
        }

        /// <summary>
        /// For each server-deleted repository id that IsTemplateRepository accepts,
        /// DeleteRepository is called, and all other ids are ignored.
        /// </summary>
        private void PreventDeletionRepositories(API3DownloadTreeResponse downloadTree)
        {
            if(downloadTree?.DeletedRepoIDs?.Count > 0)
            {
                foreach (var gid in downloadTree.DeletedRepoIDs)
                {
                    // An entry that is not a UserRepositoryGid becomes a Gid built from null, and
                    // it is skipped only if GetIdentifier returns an empty result for it.
                    var atmId = GidHelper.GetIdentifier(new Gid((gid as UserRepositoryGid)?.V, null));
                    if (!string.IsNullOrEmpty(atmId) && _syncManager.IsTemplateRepository(atmId)) _syncManager.DeleteRepository(atmId);
                }
            }
        }

        /// <summary>
        /// Mirrors PreventDeletionRepositories for sources, using UserSourceGid with
        /// IsTemplateSource and DeleteSource.
        /// </summary>
        private void PreventDeletionSource(API3DownloadTreeResponse downloadTree)
        {
            if (downloadTree?.DeletedSourcesIDs?.Count > 0)
            {
                foreach (var gid in downloadTree.DeletedSourcesIDs)
                {
                    var atmId = GidHelper.GetIdentifier(new Gid((gid as UserSourceGid)?.V, null));
                    if (!string.IsNullOrEmpty(atmId) && _syncManager.IsTemplateSource(atmId)) _syncManager.DeleteSource(atmId);
                }
            }
        }

        /// <summary>
        /// Mirrors it for citations, using UserCitationGid with IsTemplateCitation and
        /// DeleteCitation.
        /// </summary>
        private void PreventDeletionCitations(API3DownloadTreeResponse downloadTree)
        {
            if (downloadTree?.DeletedCitationsIDs?.Count > 0)
            {
                foreach (var gid in downloadTree.DeletedCitationsIDs)
                {
                    var atmId = GidHelper.GetIdentifier(new Gid((gid as UserCitationGid)?.V, null));
                    if (!string.IsNullOrEmpty(atmId) && _syncManager.IsTemplateCitation(atmId)) _syncManager.DeleteCitation(atmId);
                }
            }
        }

        /// <summary>
        /// Person ids are already Gids, so no cast is needed before GetIdentifier.
        /// </summary>
        private void PreventDeletionPeople(API3DownloadTreeResponse downloadTree)
        {
            if (downloadTree?.DeletedPersonsIDs?.Count > 0)
            {
                foreach (var gid in downloadTree.DeletedPersonsIDs)
                {
                    var atmId = GidHelper.GetIdentifier(gid);
                    if (!string.IsNullOrEmpty(atmId) && _syncManager.IsTemplatePerson(atmId)) _syncManager.DeletePerson(atmId);
                }
            }
        }

        /// <summary>
        /// For each person with a local mapping, this makes the same skip, recover or remove
        /// decision for names, genders and events. The mapping for a fact is looked up by its
        /// server id and the person's local id, and it is compared with FullId. Removed facts are
        /// not deduplicated, and each one is listed with its owner's Gid. All three kinds share one
        /// recoveredIds keyed by FullId, so a FullId already claimed by a name is removed when it
        /// appears on a gender or event.
        /// </summary>
        private (List<(Gid, string)> NameList, List<(Gid, string)> GenderList, List<(Gid, string)> EventList)? RecoverFact(API3DownloadTreeResponse downloadTree)
        {
            if (downloadTree?.PersonsCollection == null) return null;

            var recoveredIds = new Dictionary<string, string>();
            var NameList = new List<(Gid, string)>();
            var GenderList = new List<(Gid, string)>();
            var EventList = new List<(Gid, string)>();

            var deleteEventList = new List<ModelEvent>();
            var deleteGenderList = new List<Gender>();
            var deleteNameList = new List<Name>();

                foreach (var person in downloadTree.PersonsCollection)
            {
                // The delete lists are reused across persons, so they are cleared first and each
                // RemoveAll sees only this person's facts.
                deleteEventList.Clear();
                deleteGenderList.Clear();
                deleteNameList.Clear();

                if (person == null) continue;

                var projPersonID = _syncManager.GetPersonFtmId(GidHelper.GetIdentifier(person.Gid));
                // A person whose server id has no local mapping (0) keeps all of their facts.
                if (projPersonID == 0) continue;

                if (person.Names?.Any() == true)
                {
                    foreach (Name name in person.Names)
                    {
                        // Names carry the identifier in G, while genders and events carry it in P.
                        var nameId = new DummyId(name.G);
                        if(!nameId.IsValid) continue;
                        var atmId = name.Id;
                        if (string.IsNullOrEmpty(atmId)) continue;
                        var localId = _syncManager.GetFactFtmId(atmId, projPersonID);
                        if (nameId.FullId == localId) continue;

                        var exists = DataManager?.NextDB.DbFactManager.Get((int)nameId.Id) != null;

                        // A fact is recovered only if it is unmapped for this person, the local
                        // fact exists, and its id belongs to the current session.
                        if (string.IsNullOrEmpty(localId) && exists  && nameId.IsEqualSession(_currentSessionId))
                        {
                            if (!recoveredIds.ContainsKey(nameId.FullId) && !string.IsNullOrEmpty(nameId.FullId))
                            {
                                recoveredIds.Add(nameId.FullId, atmId);
                                name.Cd = DateTime.MinValue;
                                name.Md = DateTime.MinValue;
                                continue;
                            }
                        }

                        // Every rejected name is listed, so the same server id can appear more
                        // than once.
                        NameList.Add((person.Gid, atmId));
                        deleteNameList.Add(name);
                    }

                    // Removal happens after the loop for the same enumeration reason as in the
                    // top-level passes.
                    person.Names.RemoveAll(n => deleteNameList.Contains(n));
                }

                if (person.Genders?.Any() == true)
                {
                    foreach (Gender gender in person.Genders)
                    {                        
                        var genderId = new DummyId(gender.P);
                        if (!genderId.IsValid) continue;
                        var atmId = gender.Id;
                        if (string.IsNullOrEmpty(atmId)) continue;
                        var localId = _syncManager.GetFactFtmId(atmId, projPersonID);
                        if (genderId.FullId == localId) continue;

                        var exists = DataManager?.NextDB.DbFactManager.Get((int)genderId.Id) != null;

                        if (string.IsNullOrEmpty(localId) && exists && genderId.IsEqualSession(_currentSessionId))
                        {
                            if (!recoveredIds.ContainsKey(genderId.FullId) && !string.IsNullOrEmpty(genderId.FullId))
                            {
                                recoveredIds.Add(genderId.FullId, atmId);
                                gender.Cd = DateTime.MinValue;
                                gender.Md = DateTime.MinValue;
                                continue;
                            }
                        }

                        GenderList.Add((person.Gid, atmId));
                        deleteGenderList.Add(gender);
                    }

                    person.Genders.RemoveAll(g => deleteGenderList.Contains(g));
                }

                if (person.Events?.Any() == true)
                {
                    foreach (ModelEvent @event in person.Events)
                    {                        
                        var eventId = new DummyId(@event.P);
                        if (!eventId.IsValid) continue;
                        var atmId = @event.Id;
                        if (string.IsNullOrEmpty(atmId)) continue;
                        var localId = _syncManager.GetFactFtmId(atmId, projPersonID);
                        if (eventId.FullId == localId) continue;

                        var exists = DataManager?.NextDB.DbFactManager.Get((int)eventId.Id) != null;

                        if (string.IsNullOrEmpty(localId) && exists && eventId.IsEqualSession(_currentSessionId))
                        {
                            if (!recoveredIds.ContainsKey(eventId.FullId) && !string.IsNullOrEmpty(eventId.FullId))
                            {
                                recoveredIds.Add(eventId.FullId, atmId);
                                @event.Cd = DateTime.MinValue;
                                @event.Md = DateTime.MinValue;
                                continue;
                            }
                        }

                        EventList.Add((person.Gid, atmId));
                        deleteEventList.Add(@event);
                    }

                    person.Events.RemoveAll(e => deleteEventList.Contains(e));
                }
            }

            // One import covers every fact kind and runs only after all persons have been scanned.
            _syncManager.ImportPersonAndFactMapping(null, recoveredIds,DateTime.UtcNow, DateTime.UtcNow);
            // The lists are empty rather than null when no fact was removed.
            return (NameList, GenderList, EventList);
        }
    }
}
