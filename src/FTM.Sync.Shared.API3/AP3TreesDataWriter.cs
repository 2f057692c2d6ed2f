/*
 * Builds online update requests from a local change set: tree creation and update, repositories,
 * sources, citations, media, crops and people. It also holds the methods that write the returned
 * online ids back onto the Project. New repositories, sources and citations go as a pair: a Dummy
 * request inserts a placeholder with a marker title under a temporary gid built from the local id,
 * and an Actual request carries the real data for a gid with the same V. Every batch method shares
 * the cursor _index under _sync, so ClearIndex comes before walking a new list. Person id lookups
 * go through the Project property, cached in _peopleById until the project is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Shared;
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using OnlineCitation = Sync.ATM3.Model.Citation;
using OnlinePerson = Sync.ATM3.Model.Person;
using Citation = FTM.Sync.Data.Citation;
using Note = Sync.ATM3.Model.Note;
using Person = FTM.Sync.Data.Person;
using Us = Sync.ATM3.Model.EntityBase.UsEnum;

namespace FTM.Sync.Shared.API3
{
    /// <summary>
    /// Turns a local change set into online update requests. The Increment*/Modify*/CreateOrModify*
    /// methods hand out the next batch after ClearIndex and null when the list is used up. Gids are
    /// built with TreeID, which is 0 until the first upload of a new tree has finished; the service
    /// takes tree 0 as the tree this user's upload created last. Inserts (Us=Insert) are created by
    /// the service whatever id their gid holds; the id is the local one and keys the returned map.
    /// </summary>
    public class AP3TreesDataWriter
    {
        /// <summary>
        /// Items per batch in Next, and media tags per request in UpdateOrCreateCrops.
        /// </summary>
        private const int BatchSize = 50;
        private const string ApVersion = "3.0";
        /// <summary>
        /// Guards _index, _project and _peopleById. The batch methods lock it inside one another,
        /// which Monitor allows on the same thread.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Keys of citations already put in a Dummy insert by this writer. They stop a second
        /// insert and keep those citations out of ModifyPersonCitations.
        /// </summary>
        private readonly HashSet<string> _sentCitations = new HashSet<string>();
        /// <summary>
        /// Position in whatever list the last batch call walked. It is not reset when a different
        /// list is passed.
        /// </summary>
        private int _index;
        private Project _project;
        /// <summary>
        /// Built on first use by PersonAmtId and dropped whenever Project is set.
        /// </summary>
        private Dictionary<string, Person> _peopleById;
        /// <summary>Media sent while facts they link to had no online id yet; the last tree request sends them again.</summary>
        private readonly Dictionary<Media, Artifact> _mediaAwaitingFacts = new Dictionary<Media, Artifact>();

        public AP3TreesDataWriter(SchemaType schemaType)
        {
        }

        public Project Project
        {
            get { return _project; }
            // Setting the project under the lock clears the cache, so lookups never use a previous
            // project's people.
            set { lock (_sync) { _project = value; _peopleById = null; } }
        }
        public long TreeID { get; private set; }
        /// <summary>Temporary person gid (V) → new gid, from the placeholder persons created.</summary>
        public Dictionary<string, Gid> MapGid { get; set; } = new Dictionary<string, Gid>();
        /// <summary>Placeholder name id → online id of names no local name took over; removed when the person is sent.</summary>
        public Dictionary<string, string> MapAtrributEmptyToClean { get; set; } = new Dictionary<string, string>();
        /// <summary>Local media id → online media id.</summary>
        public Dictionary<string, string> MediaIDAmt { get; set; } = new Dictionary<string, string>();
        /// <summary>Local fact id → (citation online id, owner person id, index in its Citations) of changed references.</summary>
        public Dictionary<string, List<Tuple<string, string, int>>> FactToCitations { get; set; } = new Dictionary<string, List<Tuple<string, string, int>>>();
        /// <summary>Local fact id → online ids of citations whose reference to it was deleted.</summary>
        public Dictionary<string, List<string>> FactToCitationsDeleted { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// "0" until SetTreeID runs. Every gid built here embeds it, so the ids a response map is
        /// keyed by must be rebuilt with the same TreeID.
        /// </summary>
        private string Tree => TreeID.ToString();

        public void SetTreeID(long treeId)
        {
            TreeID = treeId;
        }

        public void ClearIndex()
        {
            // Needed before each new list is walked. Otherwise the next batch method starts at the
            // old position, and a shorter list can return null at once.
            lock (_sync)
            {
                _index = 0;
            }
        }

        #region Tree

        /// <summary>
        /// isCreate: create the tree (TreeID 0) or check it exists (NoAction). Otherwise: set the root
        /// person and resend the citations whose fact links changed and the media that link new facts, now that every fact has its id.
        /// </summary>
        public API3UpdateContainerRequest GetUpdateTreeOffRequest(Project project, SyncImportOptions options, bool isCreate)
        {
            // With isCreate, only the tree entry is returned. Otherwise the request is a tree edit
            // and may also carry citations and media.
            var request = NewRequest();
            var tree = new Tree { Gid = GidHelper.GenerateTreeGID(TreeID) };
            request.Container.Trees.Add(tree);
            if (isCreate)
            {
                // A known tree id is sent as NoAction, which only checks that it exists. Tree 0 is
                // inserted.
                tree.Us = TreeID > 0 ? Us.NoAction : Us.Insert;
                // The option's tree name wins, and the project name is used only when it is empty.
                tree.Name = string.IsNullOrEmpty(options?.TreeName) ? project?.Name : options.TreeName;
                tree.ExcludeInSearch = options?.ExcludeInSearch ?? false;
                return request;
            }

            tree.Us = Us.E;
            // The root person is set only when it already has an online id. Otherwise
            // RootPersonGid goes as null.
            var root = project?.People.FirstOrDefault(p => p.Id == project.RootPerson && !string.IsNullOrEmpty(p.AmtId));
            tree.RootPersonGid = root == null ? null : PersonGid(root.AmtId);

            // The citation ids from both fact maps, changed and deleted references alike, with
            // empty ids dropped.
            var refresh = new HashSet<string>(FactToCitations.Values.SelectMany(l => l.Select(t => t.Item1))
                .Concat(FactToCitationsDeleted.Values.SelectMany(l => l)).Where(id => !string.IsNullOrEmpty(id)));
            foreach (var person in project?.People ?? new List<Person>())
            {
                // A null source map makes BuildCitation resolve sources from Project.Sources
                // through Resolve.
                foreach (var citation in person.Citations.Where(c => refresh.Contains(c.AmtId) && IsLive(c)))
                {
                    request.Container.Citations.Add(BuildCitation(person, citation, null, CitationGid(citation.AmtId), Us.E));
                }
            }
            // Media whose last request deleted them are not resent.
            var awaiting = _mediaAwaitingFacts.Where(m => m.Key.Us != Us.D).Select(m => m.Value).ToList();
            // Restarts the shared cursor, so the loop reads the awaiting list from its start and
            // leaves the cursor at its end.
            ClearIndex();
            for (var media = CreateOrModifyMediaRequest(awaiting); media != null; media = CreateOrModifyMediaRequest(awaiting))
            {
                // Every resent media goes as an edit, even one first built as an Insert.
                request.Container.Media.AddRange(media.Container.Media.Select(m => { m.Us = Us.E; return m; }));
            }
            return request;
        }

        public API3UpdateContainerRequest GetUpdateRootPersonRequst(string rootFtmId, long treeId, string personAmtId)
        {
            // Returns null when either id is empty. The tree gid comes from TreeID and the root
            // from personAmtId.
            if (string.IsNullOrEmpty(rootFtmId) || string.IsNullOrEmpty(personAmtId)) return null;
            var request = NewRequest();
            request.Container.Trees.Add(new Tree { Gid = GidHelper.GenerateTreeGID(TreeID), Us = Us.E, RootPersonGid = PersonGid(personAmtId) });
            return request;
        }

        #endregion

        #region Repositories and sources

        public PairAPI3ContainerRequest IncrementCreateRepositories(List<Repository> repositories, string ftmSyncId)
        {
            // Only repositories without an online id and not private are created.
            var batch = Next(repositories, r => string.IsNullOrEmpty(r.AmtId) && !r.IsPrivate);
            if (batch.Count == 0) return null;
            var pair = NewPair();
            foreach (var repo in batch)
            {
                // The temporary gid is built from the local id. MapNewIds rebuilds it to find the
                // issued id in the returned map.
                var temp = GidHelper.GenerateGID(repo.Id, "9002", Tree);
                // The placeholder name is the marker: local id 42 with sync id "s1" gives
                // "~FTMID_42_s1".
                pair.Dummy.Container.Repositories.Add(new CitationRepository { Gid = temp, Us = Us.Insert, Name = Marker(repo.Id, ftmSyncId) });
                pair.Actual.Container.Repositories.Add(BuildRepository(repo, new Gid(temp.V), Us.E));
            }
            return pair;
        }

        public void UpdateProjectRepositories(Dictionary<string, Gid> map, ref Project project, ref Dictionary<string, string> repoGidAMT)
        {
            // The ref parameters are only read. The maps are filled through the references they
            // hold.
            MapNewIds(project.Repositories, "9002", map, repoGidAMT);
        }

        /// <summary>Puts the online ids of the items just created (temporary gid → new gid) on the items and in ids.</summary>
        private void MapNewIds(IEnumerable<Identity> items, string typeCode, Dictionary<string, Gid> map, Dictionary<string, string> ids)
        {
            // Only items still without an online id are looked up, so mapping twice is harmless.
            foreach (var item in items.Where(i => string.IsNullOrEmpty(i.AmtId)))
            {
                // The key is the V of the gid the item was sent under. This matches only while
                // Tree is the same as it was when the item was sent.
                if (map.TryGetValue(GidHelper.GenerateGID(item.Id, typeCode, Tree).V, out var gid))
                {
                    // Writes the issued id to both the item and the local-to-online map.
                    ids[item.Id] = item.AmtId = GidHelper.GetIdentifier(gid);
                }
            }
        }

        public API3UpdateContainerRequest ModifyRepositories(List<Repository> repositories)
        {
            // Every repository with an online id that is not private is sent, whatever its
            // Operation.
            var batch = Next(repositories, r => !string.IsNullOrEmpty(r.AmtId) && !r.IsPrivate);
            if (batch.Count == 0) return null;
            var request = NewRequest();
            request.Container.Repositories.AddRange(batch.Select(r => BuildRepository(r, GidHelper.GenerateGID(r.AmtId, "9002", Tree), Us.E)));
            return request;
        }

        public PairAPI3ContainerRequest IncrementCreateSources(List<Source> sources, Dictionary<string, string> repoGidAMT, string ftmSyncId)
        {
            // Same rules as the repositories: no online id and not private.
            var batch = Next(sources, s => string.IsNullOrEmpty(s.AmtId) && !s.IsPrivate);
            if (batch.Count == 0) return null;
            var pair = NewPair();
            foreach (var source in batch)
            {
                var temp = GidHelper.GenerateGID(source.Id, "9001", Tree);
                pair.Dummy.Container.Sources.Add(new CitationSource { Gid = temp, Us = Us.Insert, Title = Marker(source.Id, ftmSyncId) });
                pair.Actual.Container.Sources.Add(BuildSource(source, repoGidAMT, new Gid(temp.V), Us.E));
            }
            return pair;
        }

        public void UpdateProjectSources(Dictionary<string, Gid> map, ref Project project, ref Dictionary<string, string> sourceGidAMT)
        {
            MapNewIds(project.Sources, "9001", map, sourceGidAMT);
        }

        public API3UpdateContainerRequest ModifySources(List<Source> sources, Dictionary<string, string> repoGidAMT)
        {
            // Every online, non-private source is sent, whatever its Operation.
            var batch = Next(sources, s => !string.IsNullOrEmpty(s.AmtId) && !s.IsPrivate);
            if (batch.Count == 0) return null;
            var request = NewRequest();
            request.Container.Sources.AddRange(batch.Select(s => BuildSource(s, repoGidAMT, GidHelper.GenerateGID(s.AmtId, "9001", Tree), Us.E)));
            return request;
        }

        private CitationRepository BuildRepository(Repository repo, Gid gid, Us us)
        {
            return new CitationRepository { Gid = gid, Us = us, Name = repo.Name, Address = repo.Address };
        }

        private CitationSource BuildSource(Source source, Dictionary<string, string> repoGidAMT, Gid gid, Us us)
        {
            // The repository id may be local or online. Resolve turns it into an online id, or
            // null when the source has none.
            var repoAmtId = Resolve(source.RepositoryId, repoGidAMT, Project?.Repositories);
            return new CitationSource
            {
                Gid = gid,
                Us = us,
                Title = source.Title,
                Author = source.Author,
                Publisher = source.Publisher,
                Note = source.Note?.Value,
                RepositoryGid = string.IsNullOrEmpty(repoAmtId) ? null : GidHelper.GenerateGID(repoAmtId, "9002", Tree),
                Private = source.IsPrivate
            };
        }

        #endregion

        #region Citations

        /// <summary>
        /// Next batch of new citations of people already online. Fills newFTM2SyncData (temporary id →
        /// citation ClientId) and update (person id → person online id).
        /// </summary>
        public PairAPI3ContainerRequest IncrementCreatePersonCitations(List<Person> people, Dictionary<string, string> sourceGidAMT,
            Dictionary<string, string> newFTM2SyncData, Dictionary<string, string> update, string ftmSyncId)
        {
            // Holds the lock for the whole batch, so two callers cannot both insert the same key.
            lock (_sync)
            {
                // Only live, added citations still without an online id, whose key is non-empty
                // and not yet sent, are taken.
                var batch = Next(PersonCitations(people), pc => pc.Item2.Operation == OperationType.Add && string.IsNullOrEmpty(pc.Item2.AmtId)
                    && IsLive(pc.Item2) && !string.IsNullOrEmpty(CitationKey(pc.Item2)) && !_sentCitations.Contains(CitationKey(pc.Item2)));
                if (batch.Count == 0) return null;
                var pair = NewPair();
                foreach (var (person, citation) in batch)
                {
                    var key = CitationKey(citation);
                    // The filter already skipped keys sent earlier. This catches a key appearing
                    // twice within one batch, so only its first owner's copy is sent.
                    if (!_sentCitations.Add(key)) continue;
                    // The key maps to itself. IncrementUpdateProjectCitations later looks the
                    // issued id up in newSyncIDs by the same key.
                    newFTM2SyncData[key] = key;
                    // Records person id to online id for the owners of the citations sent in this
                    // batch.
                    update[person.Id] = person.AmtId;
                    var temp = GidHelper.GenerateGID(key, "9000", Tree);
                    pair.Dummy.Container.Citations.Add(new OnlineCitation { Gid = temp, Us = Us.Insert, Title = Marker(key, ftmSyncId) });
                    pair.Actual.Container.Citations.Add(BuildCitation(person, citation, sourceGidAMT, new Gid(temp.V), Us.E));
                }
                // A batch in which every item was a repeat returns a pair marked invalid rather
                // than null, so the batch loop can go on.
                pair.IsValid = pair.Dummy.Container.Citations.Count > 0;
                return pair;
            }
        }

        /// <summary>
        /// Puts the new online ids (citation ClientId → id) on the citations and lists, per local fact
        /// id, the citations whose reference to that fact changed or was deleted.
        /// </summary>
        public void IncrementUpdateProjectCitations(ref Project project, ref Dictionary<string, List<Tuple<string, string, int>>> factToCitations,
            ref Dictionary<string, List<string>> factToCitationsDeleted, Dictionary<string, string> newSyncIDs)
        {
            foreach (var person in project.People)
            {
                for (int i = 0; i < person.Citations.Count; i++)
                {
                    var citation = person.Citations[i];
                    // A citation still without an id takes the one issued for its key, if the
                    // response map has it.
                    if (string.IsNullOrEmpty(citation.AmtId) && CitationKey(citation) != null && newSyncIDs.TryGetValue(CitationKey(citation), out var amtId))
                    {
                        citation.AmtId = amtId;
                    }
                    if (string.IsNullOrEmpty(citation.AmtId)) continue;
                    // Person-level references (fact id empty or "0") and unchanged ones are
                    // skipped.
                    foreach (var reference in citation.References.Where(r => !IsPersonFactId(r.FactId) && r.Operation != OperationType.None))
                    {
                        if (reference.Operation == OperationType.Delete)
                        {
                            GetList(factToCitationsDeleted, reference.FactId).Add(citation.AmtId);
                        }
                        else
                        {
                            // Each entry keeps the citation id, its owner's local id and its index
                            // in that owner's Citations.
                            GetList(factToCitations, reference.FactId).Add(Tuple.Create(citation.AmtId, person.Id, i));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// People whose citations were just created keep their placeholder name when they have no name
        /// of their own, so they are not left nameless online.
        /// </summary>
        public void RemoveFromEmptyNames(Dictionary<string, string> update)
        {
            // Returns with nothing done when any input is null.
            if (MapAtrributEmptyToClean == null || update == null || Project == null) return;
            foreach (var person in Project.People.Where(p => update.ContainsKey(p.Id ?? string.Empty)))
            {
                // A person with no live, public name keeps the placeholder. Its map entry is
                // removed, so GetPersonsRequestContainerList sends no Remove for it.
                if (!person.Facts.Any(f => f.Token == FactTokenName.Name && f.Operation != OperationType.Delete && !f.IsPrivate))
                {
                    MapAtrributEmptyToClean.Remove(DummyNameId(person.Id));
                }
            }
        }

        public API3UpdateContainerRequest ModifyPersonCitations(List<Person> people, Dictionary<string, string> sourceGidAMT)
        {
            // Takes live online citations not inserted by this writer that were updated, have
            // changed references or have changed media links.
            var batch = Next(PersonCitations(people), pc => !string.IsNullOrEmpty(pc.Item2.AmtId) && IsLive(pc.Item2) && !_sentCitations.Contains(CitationKey(pc.Item2) ?? string.Empty)
                && (pc.Item2.Operation == OperationType.Update || pc.Item2.References.Any(r => r.Operation != OperationType.None)
                    || MediaOfCitation(pc.Item1, pc.Item2, true).Any()));
            if (batch.Count == 0) return null;
            var request = NewRequest();
            request.Container.Citations.AddRange(batch.Select(pc => BuildCitation(pc.Item1, pc.Item2, sourceGidAMT, CitationGid(pc.Item2.AmtId), Us.E)));
            return request;
        }

        private OnlineCitation BuildCitation(Person person, Citation citation, Dictionary<string, string> sourceGidAMT, Gid gid, Us us)
        {
            var links = new List<PersonLink>();
            var personGid = PersonGid(person.AmtId);
            // References marked Delete are left out, so the links sent stand for the citation's
            // remaining ones.
            foreach (var reference in citation.References.Where(r => r.Operation != OperationType.Delete))
            {
                // A person-level reference gives a null fact id, which is a link to the person
                // alone.
                var factAmtId = IsPersonFactId(reference.FactId) ? null : FindFact(person, reference.FactId)?.AmtId;
                // A fact without an online id yet is skipped. GetUpdateTreeOffRequest resends such
                // citations once the facts have ids.
                if (!IsPersonFactId(reference.FactId) && string.IsNullOrEmpty(factAmtId)) continue;
                // Two references to the same fact give one link.
                if (!links.Any(l => l.FactId == factAmtId)) links.Add(new PersonLink { PersonGid = personGid, FactId = factAmtId });
            }
            // A citation always keeps at least one link, to the person alone.
            if (links.Count == 0) links.Add(new PersonLink { PersonGid = personGid });
            var sourceAmtId = Resolve(citation.SourceId, sourceGidAMT, Project?.Sources);
            return new OnlineCitation
            {
                Gid = gid,
                Us = us,
                Title = citation.Title,
                Page = citation.Page,
                Note = citation.RtfNote?.Value,
                SourceGid = string.IsNullOrEmpty(sourceAmtId) ? null : GidHelper.GenerateGID(sourceAmtId, "9001", Tree),
                Links = links,
                MediaIds = MediaOfCitation(person, citation, false).ToList(),
                Private = citation.IsPrivate
            };
        }

        /// <summary>
        /// Online ids of the media attached to a citation (only changed links with changedOnly). Otherwise the
        /// links mapped here that the change set does not delete (nor their media) go too: the list stands for the whole one online.
        /// </summary>
        private IEnumerable<string> MediaOfCitation(Person person, Citation citation, bool changedOnly)
        {
            // A citation reference matches this citation by Id, or by ClientId when both have one.
            IEnumerable<string> Linked(Func<ArtifactReference, FTM.Sync.Data.CitationReference, bool> take) => (person.Artifacts ?? new List<ArtifactReference>())
                .Where(a => (a.CitationReferences ?? new List<FTM.Sync.Data.CitationReference>()).Any(r =>
                    (r.CitationId == citation.Id || (r.ClientId != null && r.ClientId == citation.ClientId)) && take(a, r)))
                .Select(a => MediaAmtId(a));
            // With changedOnly, any changed link counts. Otherwise, every link not marked Delete
            // counts.
            var media = Linked((a, r) => changedOnly ? r.Operation != OperationType.None : r.Operation != OperationType.Delete);
            // For the full list of an online citation whose owner has a numeric local id, the
            // stored references of that person are added. Media the project deletes, and links
            // this change set deletes, are excluded.
            if (!changedOnly && !string.IsNullOrEmpty(citation.AmtId) && long.TryParse(person.Id, out var personId))
            {
                media = media.Concat((FTM.Sync.Manager.SyncManager.Instance?.GetMediaReferences(personId) ?? new List<ArtifactReference>())
                    .Where(a => a.CitationReferences.Any(r => r.CitationId == citation.Id) && Project?.Artifacts.Any(x => x.AmtId == a.AmtId && x.Operation == OperationType.Delete) != true).Select(a => a.AmtId).Except(Linked((a, r) => a.Operation == OperationType.Delete || r.Operation == OperationType.Delete)));
            }
            // Empty ids, such as unmapped media, are dropped, and each media id appears once.
            return media.Where(id => !string.IsNullOrEmpty(id)).Distinct();
        }

        #endregion

        #region Media and crops

        /// <summary>Attaches (Add) or updates (Update) the next batch of media already stored online.</summary>
        public API3UpdateContainerRequest CreateOrModifyMediaRequest(List<Artifact> artifacts)
        {
            // Artifacts whose AmtId is empty or equals the text of Guid.Empty are skipped.
            var batch = Next(artifacts ?? new List<Artifact>(), a => !string.IsNullOrEmpty(a.AmtId) && a.AmtId != Guid.Empty.ToString());
            if (batch.Count == 0) return null;
            var request = NewRequest();
            foreach (var artifact in batch)
            {
                // An added artifact is attached as an Insert. Anything else is sent as an edit.
                var media = new Media
                {
                    Us = artifact.Operation == OperationType.Add ? Us.Insert : Us.E,
                    Tgid = GidHelper.GenerateTreeGID(TreeID),
                    Mid = artifact.AmtId,
                    FileName = artifact.FileName,
                    Caption = artifact.Name,
                    Description = artifact.Description,
                    Date = artifact.Date?.Value,
                    Private = artifact.IsPrivate
                };
                // A reference belongs to this media by online id, or by ClientId when it has one.
                bool OfMedia(ArtifactReference r) => r.AmtId == artifact.AmtId || (!string.IsNullOrEmpty(r.ClientId) && r.ClientId == artifact.ClientId);
                // Only people with an online id can be linked.
                foreach (var person in (Project?.People ?? new List<Person>()).Where(p => !string.IsNullOrEmpty(p.AmtId)))
                {
                    foreach (var reference in (person.Artifacts ?? new List<ArtifactReference>()).Where(r => r.Operation != OperationType.Delete && OfMedia(r)))
                    {
                        // The online ids of the facts the reference links. Facts not online yet
                        // give no id.
                        var factIds = (reference.FactReferences ?? new List<FactReference>()).Where(f => f.Operation != OperationType.Delete)
                            .Select(f => FindFact(person, f.FactId)?.AmtId).Where(id => !string.IsNullOrEmpty(id)).ToList();
                        // Fewer ids than live fact references means some fact is not online yet.
                        // The media is then kept for the final tree request, which resends it.
                        if (factIds.Count < reference.FactReferences?.Count(f => f.Operation != OperationType.Delete)) _mediaAwaitingFacts[media] = artifact;
                        // A person-level null link is added when a live person reference exists or
                        // no fact id was found. With one fact link of two mapped and no person
                        // reference, only that fact is linked.
                        if ((reference.PersonReferences ?? new List<PersonReference>()).Any(r => r.Operation != OperationType.Delete) || factIds.Count == 0)
                        {
                            factIds.Insert(0, null);
                        }
                        // A link already present for the same person gid and fact id is not added
                        // again.
                        foreach (var factId in factIds.Distinct().Where(id => !media.Links.Any(l => l.PersonGid.V == PersonGid(person.AmtId).V && l.FactId == id)))
                        {
                            media.Links.Add(new PersonLink { PersonGid = PersonGid(person.AmtId), FactId = factId });
                        }
                    }
                }
                // Stored links not deleted here are sent too, because the link list sent replaces
                // the whole list online.
                foreach (var (personAmtId, factId) in KeptMediaLinks(artifact, OfMedia).Where(k => !media.Links.Any(l => l.PersonGid.V == PersonGid(k.Item1).V && l.FactId == k.Item2)))
                {
                    media.Links.Add(new PersonLink { PersonGid = PersonGid(personAmtId), FactId = factId });
                }
                request.Container.Media.Add(media);
            }
            return request;
        }

        /// <summary>
        /// The links of a media mapped here (person online id, fact online id or null) that the change set does not
        /// delete: an edit's links stand for the whole list online, so they go with the new ones. A new media has none.
        /// </summary>
        private IEnumerable<(string, string)> KeptMediaLinks(Artifact artifact, Func<ArtifactReference, bool> ofMedia)
        {
            var manager = FTM.Sync.Manager.SyncManager.Instance;
            // A new media has no stored links, and neither does a media not found in the sync
            // store.
            var mapped = artifact.Operation == OperationType.Add ? null : manager?.GetArtifactReferences(artifact.AmtId).FirstOrDefault();
            if (mapped == null) return Enumerable.Empty<(string, string)>();
            var composite = new FactComposite();
            // A link counts as deleted when the change set deletes its person, its reference to
            // this media, the person-level reference (fact null) or the matching fact reference.
            bool Deleted(string personAmtId, string factAmtId) => (Project?.People ?? new List<Person>()).Any(p => p.AmtId == personAmtId
                && (p.Operation == OperationType.Delete || (p.Artifacts ?? new List<ArtifactReference>()).Any(r => ofMedia(r) && (r.Operation == OperationType.Delete
                    || (factAmtId == null ? r.PersonReferences.Any(x => x.Operation == OperationType.Delete)
                        : r.FactReferences.Any(f => f.Operation == OperationType.Delete && (FindFact(p, f.FactId)?.AmtId ?? f.AmtId) == factAmtId))))));
            // A fact reference whose id does not parse, or whose owner is not numeric, gives
            // (null, null), which the filter removes along with empty fact ids.
            return mapped.PersonReferences.Select(r => (manager.GetPersonAmtId(r.Id), (string)null))
                .Concat(mapped.FactReferences.Select(r => composite.ParseFact(r.Id) && long.TryParse(composite.Owner, out var owner) ? (manager.GetPersonAmtId(owner), manager.GetFactAmtId(r.Id)) : (null, null)))
                .Where(l => !string.IsNullOrEmpty(l.Item1) && l.Item2 != string.Empty && !Deleted(l.Item1, l.Item2)).ToList();
        }

        /// <summary>Crop requests in batches; a zero rectangle clears the person's crop.</summary>
        public List<API3UpdateContainerRequest> UpdateOrCreateCrops(List<CropRect> crops)
        {
            // Crops without a person online id or without a media id are skipped and take no slot.
            var result = new List<API3UpdateContainerRequest>();
            foreach (var crop in crops)
            {
                // Without an online id on the crop, the person is looked up by ClientId, else by
                // Id.
                var personAmtId = !string.IsNullOrEmpty(crop.AmtId) ? crop.AmtId
                    : PersonAmtId(crop.ClientId ?? crop.Id);
                if (string.IsNullOrEmpty(personAmtId) || string.IsNullOrEmpty(crop.AmtPreferredMediaId)) continue;
                // A new request starts when the last one holds BatchSize tags: 120 crops give 50,
                // 50 and 20.
                if (result.Count == 0 || result.Last().Container.MediaTags.Count == BatchSize) result.Add(NewRequest());
                result.Last().Container.MediaTags.Add(new MediaTag
                {
                    PersonGid = PersonGid(personAmtId),
                    Id = crop.AmtPreferredMediaId,
                    X = crop.X,
                    Y = crop.Y,
                    Width = crop.Width,
                    Height = crop.Height
                });
            }
            return result;
        }

        #endregion

        #region People

        /// <summary>One placeholder person per local person in [start, end): gid and name id hold the local id.</summary>
        public API3CreatePersonsRequest CreatePersonsRequest(List<Person> people, long treeId, int start, int end)
        {
            // A positive treeId wins over TreeID. DummyNameId uses Tree, so the placeholder name
            // ids agree only when both give the same tree.
            var tree = (treeId > 0 ? treeId : TreeID).ToString();
            // The end is clamped to the list: start 0 and end 100 with 30 people covers 0 to 29.
            // An empty or inverted range returns null.
            end = Math.Min(end, people?.Count ?? 0);
            if (start < 0 || start >= end) return null;
            var request = new API3CreatePersonsRequest { TreeGid = GidHelper.GenerateMemberTreeGID(GidHelper.GenerateTreeGID(long.Parse(tree))) };
            for (int i = start; i < end; i++)
            {
                var person = people[i];
                // The person gid and name id are built from the local id. The response therefore
                // maps each local id to its new gid through the placeholder.
                request.Persons.Add(new OnlinePerson
                {
                    Gid = GidHelper.GenerateGID(person.Id, GidHelper.PersonType, tree),
                    Us = Us.Insert,
                    Names = new List<Name> { new Name { Us = Us.Insert, Id = GidHelper.GenerateGID(person.Id, "1", tree).V, G = GlobalStrings.UploadingPersonFakePrefix, Preferred = true } }
                });
            }
            return request;
        }

        /// <summary>
        /// The main requests for people[start..end): updates and removals, and placeholders
        /// ("~FTMID_" marker) for new facts, which dummyFactList lists. requestsContainers gets the
        /// follow-up carrying the new facts' data under their local ids, to be swapped for the issued
        /// ids. personsMapping gets person id → online id.
        /// </summary>
        public List<API3UpdateContainerRequest> GetPersonsRequestContainerList(List<Person> people, ref API3UpdateContainerRequest sharedFactContainer,
            ref Dictionary<string, string> personsMapping, ref List<API3UpdateContainerRequest> requestsContainers, bool isNeedGetRelations,
            string syncSessionId, out DummyFactList dummyFactList, HashSet<Gid> peopleGids, int startItemNumberInProjectPeople, int endItemNumberInProjectPeople)
        {
            // Returns at most one main request. It is empty when no person in the range has an
            // online id.
            dummyFactList = new DummyFactList();
            var main = NewRequest();
            var followUp = NewRequest();
            int end = Math.Min(endItemNumberInProjectPeople, people.Count);
            for (int i = Math.Max(0, startItemNumberInProjectPeople); i < end; i++)
            {
                var person = people[i];
                // People without an online id get nothing and no mapping entry.
                if (string.IsNullOrEmpty(person.AmtId)) continue;
                personsMapping[person.Id] = person.AmtId;
                var gid = PersonGid(person.AmtId);
                peopleGids?.Add(gid);
                // Both wrappers are NoAction, so only the facts, names, note and links inside them
                // change anything online.
                var update = new OnlinePerson { Gid = gid, Us = Us.NoAction };
                var data = new OnlinePerson { Gid = gid, Us = Us.NoAction };

                // Shared edits without a spouse are left out, because
                // GetPersonsUpdatedSharedFactsWithNullSpousesRequestContainerList sends them on
                // their own.
                foreach (var fact in person.Facts.Where(f => f.Operation != OperationType.None && !IsSharedWithoutSpouse(f)))
                {
                    // Deleted and private facts are removed only when they are online. A new
                    // private fact is not sent at all.
                    if (fact.Operation == OperationType.Delete || fact.IsPrivate)
                    {
                        if (!string.IsNullOrEmpty(fact.AmtId)) AddFact(update, RemovedFact(fact));
                    }
                    else if (!string.IsNullOrEmpty(fact.AmtId))
                    {
                        AddFact(update, BuildFact(fact, fact.AmtId, Us.E));
                    }
                    else if (!string.IsNullOrEmpty(FactKey(fact)))
                    {
                        var key = FactKey(fact);
                        dummyFactList.Add(key);
                        AddFact(update, PlaceholderFact(fact, key, syncSessionId));
                        AddFact(data, BuildFact(fact, key, Us.E));
                    }
                }

                // Removes the placeholder name from CreatePersonsRequest, unless
                // RemoveFromEmptyNames kept it.
                if (MapAtrributEmptyToClean != null && MapAtrributEmptyToClean.TryGetValue(DummyNameId(person.Id), out var emptyNameId))
                {
                    update.Names.Add(new Name { Us = Us.Remove, Id = emptyNameId });
                }

                if (person.Note != null && person.Note.Operation != OperationType.None)
                {
                    // A deleted or private note is sent as empty text rather than removed.
                    update.Note = new Note { Us = Us.E, Txt = person.Note.Operation == OperationType.Delete || person.Note.IsPrivate ? string.Empty : person.Note.Value };
                }

                if (isNeedGetRelations)
                {
                    foreach (var relationship in person.Relationships.Where(r => r.Operation != OperationType.None))
                    {
                        // Relationships whose other person has no online id yet are skipped.
                        var targetAmtId = PersonAmtId(relationship.Target);
                        if (string.IsNullOrEmpty(targetAmtId)) continue;
                        update.Family.Add(new FamilyRelation
                        {
                            Us = relationship.Operation == OperationType.Delete ? Us.D : relationship.Operation == OperationType.Add ? Us.Insert : Us.E,
                            Tgid = PersonGid(targetAmtId),
                            T = ToT(relationship),
                            Mod = relationship.Role.ToString()
                        });
                    }
                }

                // Every online person in the range is added, even with nothing inside.
                main.Container.Persons.Add(update);
                // The follow-up carries only people with at least one new fact.
                if (data.Names.Count + data.Genders.Count + data.Events.Count > 0) followUp.Container.Persons.Add(data);
            }

            // `??=` creates the list when the caller passed null.
            if (followUp.Container.Persons.Count > 0)
            {
                (requestsContainers ??= new List<API3UpdateContainerRequest>()).Add(followUp);
            }
            return main.Container.Persons.Count > 0 ? new List<API3UpdateContainerRequest> { main } : new List<API3UpdateContainerRequest>();
        }

        /// <summary>Edited shared (union) facts without a spouse of people[start..end), sent before the main update.</summary>
        public List<API3UpdateContainerRequest> GetPersonsUpdatedSharedFactsWithNullSpousesRequestContainerList(List<Person> people, int start, int end)
        {
            // The range is clamped to the list on both ends.
            var request = NewRequest();
            for (int i = Math.Max(0, start); i < Math.Min(end, people.Count); i++)
            {
                var person = people[i];
                if (string.IsNullOrEmpty(person.AmtId)) continue;
                var update = new OnlinePerson { Gid = PersonGid(person.AmtId), Us = Us.NoAction };
                foreach (var fact in person.Facts.Where(IsSharedWithoutSpouse))
                {
                    // Each of these facts is online, so it goes as an edit with its own id.
                    AddFact(update, BuildFact(fact, fact.AmtId, Us.E));
                }
                // Only people with such events are added. IsSharedWithoutSpouse could also match a
                // name or sex fact marked union, and that would be dropped here.
                if (update.Events.Count > 0) request.Container.Persons.Add(update);
            }
            return request.Container.Persons.Count > 0 ? new List<API3UpdateContainerRequest> { request } : new List<API3UpdateContainerRequest>();
        }

        public IEnumerable<API3UpdateContainerRequest> GetPerPersonRequestFromRequest(API3UpdateContainerRequest request)
        {
            // Lazy: each person becomes its own request only as the result is enumerated. The
            // person objects are shared, not copied.
            foreach (var person in request?.Container?.Persons ?? new List<OnlinePerson>())
            {
                var single = NewRequest();
                single.UpdateContainerCanBeRetry = request.UpdateContainerCanBeRetry;
                single.Container.Persons.Add(person);
                yield return single;
            }
        }

        /// <summary>
        /// Puts the online ids of a map (sent fact id → online id) on the facts, and the online ids of
        /// relationships whose people are both online, of citation references ("{citation}_{fact}",
        /// fact empty for the person) and of media references.
        /// </summary>
        public void UpdateProject(Dictionary<string, string> map, ref Project project)
        {
            foreach (var person in project.People)
            {
                foreach (var fact in person.Facts)
                {
                    // Facts take their mapped ids even when their person has no online id yet.
                    if (map != null && string.IsNullOrEmpty(fact.AmtId) && FactKey(fact) != null && map.TryGetValue(FactKey(fact), out var amtId))
                    {
                        fact.AmtId = amtId;
                    }
                }
                if (string.IsNullOrEmpty(person.AmtId)) continue;
                foreach (var relationship in person.Relationships.Where(r => string.IsNullOrEmpty(r.AmtId) && r.Operation != OperationType.Delete))
                {
                    // For the writer's own project, the cached lookup with its sync-store fallback
                    // is used. Any other project is searched directly.
                    var targetAmtId = project == _project ? PersonAmtId(relationship.Target) : project.People.FirstOrDefault(p => p.Id == relationship.Target)?.AmtId;
                    if (!string.IsNullOrEmpty(targetAmtId))
                    {
                        // The same composition the reader uses, so both sides build the same id
                        // for a pair and role.
                        relationship.AmtId = RelationshipComposite.ComposeAmtId(person.AmtId, targetAmtId, relationship.Role);
                    }
                }
                foreach (var citation in person.Citations.Where(c => !string.IsNullOrEmpty(c.AmtId)))
                {
                    foreach (var reference in citation.References.Where(r => string.IsNullOrEmpty(r.AmtId) && r.Operation != OperationType.Delete))
                    {
                        // Citation "77" with online fact "F3" gives "77_F3", and a person-level
                        // reference gives "77_", as the reader builds them. A fact not yet online
                        // leaves the reference at null.
                        var factAmtId = IsPersonFactId(reference.FactId) ? string.Empty : FindFact(person, reference.FactId)?.AmtId;
                        reference.AmtId = string.IsNullOrEmpty(factAmtId) && !IsPersonFactId(reference.FactId) ? null : citation.AmtId + "_" + factAmtId;
                    }
                }
                foreach (var reference in person.Artifacts.Where(r => string.IsNullOrEmpty(r.AmtId)))
                {
                    // Stays null when the media has no online id and its ClientId is not in
                    // MediaIDAmt.
                    reference.AmtId = MediaAmtId(reference);
                }
            }
        }

        private static bool IsSharedWithoutSpouse(Fact fact)
        {
            // Only online, public union edits with no spouse match.
            return fact.Operation == OperationType.Update && fact.IsUnion && string.IsNullOrEmpty(fact.Spouse) && !fact.IsPrivate && !string.IsNullOrEmpty(fact.AmtId);
        }

        private AttributeBase BuildFact(Fact fact, string id, Us us)
        {
            AttributeBase result;
            if (fact.Token == FactTokenName.Name)
            {
                result = new Name { G = fact.Given, S = fact.Family, Suffix = fact.Suffix };
            }
            else if (fact.Token == FactTokenName.Sex)
            {
                result = new Gender { G = fact.Value };
            }
            else
            {
                // A union fact whose spouse has no online id goes without a SpouseGid.
                var spouseAmtId = fact.IsUnion ? PersonAmtId(fact.Spouse) : null;
                result = new ModelEvent
                {
                    T = fact.Token,
                    Title = fact.Value,
                    Date = fact.Date?.Value,
                    Place = fact.Place,
                    P = fact.Description,
                    SpouseGid = string.IsNullOrEmpty(spouseAmtId) ? null : PersonGid(spouseAmtId)
                };
            }
            // The id is the online id for edits, and the local key for follow-up data.
            result.Id = id;
            result.Us = us;
            result.Preferred = fact.Preferred;
            result.Private = fact.IsPrivate;
            return result;
        }

        private AttributeBase PlaceholderFact(Fact fact, string key, string syncSessionId)
        {
            var marker = Marker(key, syncSessionId);
            // The marker goes in the name's given part, or in P for sex and events. Sex keeps its
            // value.
            AttributeBase result = fact.Token == FactTokenName.Name ? new Name { G = marker }
                : fact.Token == FactTokenName.Sex ? new Gender { G = fact.Value, P = marker }
                : new ModelEvent { T = fact.Token, P = marker };
            result.Id = key;
            result.Us = Us.Insert;
            return result;
        }

        private static AttributeBase RemovedFact(Fact fact)
        {
            // A removal needs only the kind, the online id and Remove.
            AttributeBase result = fact.Token == FactTokenName.Name ? new Name() : fact.Token == FactTokenName.Sex ? new Gender() : new ModelEvent();
            result.Id = fact.AmtId;
            result.Us = Us.Remove;
            return result;
        }

        private static void AddFact(OnlinePerson person, AttributeBase fact)
        {
            // Anything other than the three kinds is ignored.
            switch (fact)
            {
                case Name name: person.Names.Add(name); break;
                case Gender gender: person.Genders.Add(gender); break;
                case ModelEvent evt: person.Events.Add(evt); break;
            }
        }

        private static FamilyRelation.TEnum ToT(Relationship relationship)
        {
            // The Spouse role wins over the nature. Public and any other nature go as OTHER, which
            // the reader maps back to Public.
            if (relationship.Role == Role.Spouse) return FamilyRelation.TEnum.SPOUSE;
            switch (relationship.Nature)
            {
                case RelationshipNature.Birth: return FamilyRelation.TEnum.BIRTH;
                case RelationshipNature.Adopted: return FamilyRelation.TEnum.ADOPT;
                case RelationshipNature.Step: return FamilyRelation.TEnum.STEP;
                case RelationshipNature.Foster: return FamilyRelation.TEnum.FOSTER;
                default: return FamilyRelation.TEnum.OTHER;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The cursor moves past every item examined, taken or not. With 120 items that all pass,
        /// the calls return 50, 50, 20 and then an empty list.
        /// </summary>
        private List<T> Next<T>(IList<T> items, Func<T, bool> take)
        {
            lock (_sync)
            {
                var batch = new List<T>();
                while (_index < items.Count && batch.Count < BatchSize)
                {
                    var item = items[_index++];
                    if (item != null && take(item)) batch.Add(item);
                }
                return batch;
            }
        }

        private static List<(Person, Citation)> PersonCitations(List<Person> people)
        {
            // Only people with an online id. Each pair keeps the owner, because a citation has no
            // link back to it.
            return people.Where(p => !string.IsNullOrEmpty(p.AmtId) && p.Citations != null)
                .SelectMany(p => p.Citations.Select(c => (p, c))).ToList();
        }

        private static API3UpdateContainerRequest NewRequest()
        {
            // Each request carries the fixed ApVersion.
            return new API3UpdateContainerRequest { Container = new Container { ApVersion = ApVersion } };
        }

        private static PairAPI3ContainerRequest NewPair()
        {
            // Pairs start valid. IncrementCreatePersonCitations may mark one invalid.
            return new PairAPI3ContainerRequest { IsValid = true, Dummy = NewRequest(), Actual = NewRequest() };
        }

        private static string Marker(string localId, string syncId)
        {
            // The same marker shape is used for placeholder repositories, sources, citations and
            // facts.
            return $"~FTMID_{localId}_{syncId}";
        }

        private static bool IsLive(Citation citation)
        {
            // Deleted and private citations are never sent.
            return citation.Operation != OperationType.Delete && !citation.IsPrivate;
        }

        private static string CitationKey(Citation citation)
        {
            // ClientId wins over Id. The same key names the temporary gid and the map entries.
            return string.IsNullOrEmpty(citation.ClientId) ? citation.Id : citation.ClientId;
        }

        private static string FactKey(Fact fact)
        {
            // ClientId wins over Id, as with citations.
            return string.IsNullOrEmpty(fact.ClientId) ? fact.Id : fact.ClientId;
        }

        private static bool IsPersonFactId(string factId)
        {
            // Empty, null or "0" all mean a reference to the person rather than a fact.
            return string.IsNullOrEmpty(factId) || factId == "0";
        }

        private static Fact FindFact(Person person, string factId)
        {
            var composite = new FactComposite();
            // A fact matches by Id or ClientId, or when its ClientId parses as a fact composite
            // whose Id equals factId. The first match wins.
            return person.Facts.FirstOrDefault(f => f.Id == factId || f.ClientId == factId || (composite.ParseFact(f.ClientId) && composite.Id == factId));
        }

        private static List<TValue> GetList<TValue>(Dictionary<string, List<TValue>> map, string key)
        {
            // Creates the list for a key on first use.
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<TValue>();
            return list;
        }

        /// <summary>
        /// Online id of a local source or repository id: from the map, else from the project's item
        /// with that id (items); an id found in neither is taken as online already.
        /// </summary>
        private static string Resolve(string id, Dictionary<string, string> localToOnline, IEnumerable<Identity> items)
        {
            // "S5" found in the map gives its mapped id. Found among the items, it gives that
            // item's AmtId, which may be null. Otherwise "S5" itself is used.
            if (string.IsNullOrEmpty(id)) return null;
            if (localToOnline != null && localToOnline.TryGetValue(id, out var amtId)) return amtId;
            var item = items?.FirstOrDefault(i => i.Id == id);
            return item != null ? item.AmtId : id;
        }

        private string MediaAmtId(ArtifactReference reference)
        {
            if (!string.IsNullOrEmpty(reference.AmtId)) return reference.AmtId;
            // Falls back to the local-to-online media map by ClientId.
            return reference.ClientId != null && MediaIDAmt != null && MediaIDAmt.TryGetValue(reference.ClientId, out var amtId) ? amtId : null;
        }

        private string PersonAmtId(string personId)
        {
            if (string.IsNullOrEmpty(personId) || _project == null) return null;
            lock (_sync)
            {
                // Built once per project. Duplicate ids keep the first person.
                _peopleById ??= _project.People.Where(p => !string.IsNullOrEmpty(p.Id)).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            }
            // A person not in the project is looked up in the sync store.
            return _peopleById.TryGetValue(personId, out var person) ? person.AmtId : FTM.Sync.Manager.SyncManager.Instance?.GetPersonAmtId(personId);
        }

        private MemberTreePersonGid PersonGid(string amtId)
        {
            // The gid is built with the fixed person type code and Tree, then wrapped as a
            // member-tree person gid with the same V.
            return new MemberTreePersonGid(GidHelper.GenerateGID(amtId, GidHelper.PersonType, Tree).V);
        }

        private Gid CitationGid(string amtId)
        {
            // Built with the same code as the temporary citation gids of
            // IncrementCreatePersonCitations.
            return GidHelper.GenerateGID(amtId, "9000", Tree);
        }

        private string DummyNameId(string personId)
        {
            // The same id CreatePersonsRequest gives the placeholder name, when its tree equals
            // Tree.
            return GidHelper.GenerateGID(personId, "1", Tree).V;
        }

        #endregion
    }
}
