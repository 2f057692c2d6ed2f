/*
 * Builds a Project from one online tree response. It reads people first, with their names,
 * genders, events, family links, note and media, and then repositories, sources, citations and
 * media items. Each item is marked Add, Modify or None by comparing its Cd and Md stamps with the
 * last update time. The failed-item maps, last-update ticks and width/height lookup are set before
 * ReadProject, which reads them on every call. ReadProject clears and refills the sets of online
 * fact, relationship, citation-reference and crop ids and the maps of new facts and relationships,
 * which the Get* accessors expose afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Sync.Data;
using Sync.ATM3;
using Sync.ATM3.Model;
using OnlineCitation = Sync.ATM3.Model.Citation;
using OnlinePerson = Sync.ATM3.Model.Person;
using Citation = FTM.Sync.Data.Citation;
using CitationReference = FTM.Sync.Data.CitationReference;
using Note = FTM.Sync.Data.Note;
using Person = FTM.Sync.Data.Person;

namespace FTM.Sync.Shared.API3
{
    /// <summary>
    /// Turns the online changes of a tree into a change set with online ids: an item created after the
    /// last update is Add, one modified after it Modify, an unchanged one None (people that came back
    /// are Modify at least). Deleted ids are left to the caller.
    /// </summary>
    public class AP3TreesDataReader
    {
        private readonly long _treeId;
        /// <summary>
        /// Starts at MinValue, so until SetLastUpdateDateTime is called, any item with a Cd stamp
        /// counts as new.
        /// </summary>
        private DateTime _lastUpdate = DateTime.MinValue;
        /// <summary>
        /// May stay null. A media with no width or height then keeps null dimensions.
        /// </summary>
        private Func<string, Tuple<long?, long?>> _mediaWidthHeight;
        /// <summary>
        /// Only the keys of the three failed maps are read: an item whose gid is a key is left out
        /// of the project.
        /// </summary>
        private Dictionary<Gid, List<Gid>> _failedCitations = new Dictionary<Gid, List<Gid>>();
        private Dictionary<Gid, List<Tuple<Gid, Gid>>> _failedSources = new Dictionary<Gid, List<Tuple<Gid, Gid>>>();
        private Dictionary<Gid, List<Gid>> _failedRepositories = new Dictionary<Gid, List<Gid>>();
        /// <summary>
        /// These sets hold the online ids seen in the last ReadProject. Their Add calls also drop
        /// repeated facts and relationships.
        /// </summary>
        private readonly HashSet<string> _onlineCitationReferences = new HashSet<string>();
        private readonly HashSet<string> _onlineFacts = new HashSet<string>();
        private readonly HashSet<string> _onlineRelations = new HashSet<string>();
        private readonly HashSet<string> _onlineCrops = new HashSet<string>();
        /// <summary>
        /// Only the items whose Operation came out as Add, keyed by online id.
        /// </summary>
        private readonly Dictionary<string, Fact> _newFacts = new Dictionary<string, Fact>();
        private readonly Dictionary<string, Relationship> _newRelations = new Dictionary<string, Relationship>();

        public AP3TreesDataReader(long treeId, SchemaType schemaType)
        {
            _treeId = treeId;
        }

        /// <summary>Citations, sources and repositories whose links could not be read; they are left out.</summary>
        public void SetFailedItems(Dictionary<Gid, List<Gid>> failedCitations, Dictionary<Gid, List<Tuple<Gid, Gid>>> failedSources, Dictionary<Gid, List<Gid>> failedRepositories)
        {
            // A null argument becomes an empty map, so the ContainsKey filters in ReadProject
            // never meet null.
            _failedCitations = failedCitations ?? new Dictionary<Gid, List<Gid>>();
            _failedSources = failedSources ?? new Dictionary<Gid, List<Tuple<Gid, Gid>>>();
            _failedRepositories = failedRepositories ?? new Dictionary<Gid, List<Gid>>();
        }

        public void SetLastUpdateDateTime(long ticks)
        {
            // DateTime comparison ignores Kind, so the Cd and Md stamps are compared with this
            // value as if they were UTC too.
            _lastUpdate = new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>Stored width and height of a media by its online id, used when the service gives none.</summary>
        public void SetGetMediaWidthHeightByAmtID(Func<string, Tuple<long?, long?>> getWidthHeight)
        {
            _mediaWidthHeight = getWidthHeight;
        }

        /// <summary>
        /// Each accessor returns the live collection, which the next ReadProject clears.
        /// </summary>
        public IEnumerable<string> GetonlineCitationReferences() => _onlineCitationReferences;
        public IEnumerable<string> GetonlineFacts() => _onlineFacts;
        public IEnumerable<string> GetonlineRelations() => _onlineRelations;
        /// <summary>Keys "personAmtId_mediaAmtId" of the crops online.</summary>
        public IEnumerable<string> GetonlineCrops() => _onlineCrops;
        public IEnumerable<KeyValuePair<string, Fact>> Get_newFacts() => _newFacts;
        public IEnumerable<KeyValuePair<string, Relationship>> Get_newRelations() => _newRelations;

        /// <summary>
        /// People are read first so that PersonOf finds them. A citation or media linked to a
        /// person missing from the response gives that person a self-closing stub with Operation
        /// None, added to People once. A null data or response gives an empty project carrying only
        /// AmtId, which is null for a tree id of zero or less.
        /// </summary>
        public Project ReadProject(IProvideData data)
        {
            var response = data?.Response;
            var project = new Project { AmtId = _treeId > 0 ? _treeId.ToString() : null };
            // The sets are cleared before the null check, so a null response also empties what the
            // previous read left.
            foreach (var set in new ICollection<string>[] { _onlineCitationReferences, _onlineFacts, _onlineRelations, _onlineCrops }) set.Clear();
            _newFacts.Clear();
            _newRelations.Clear();
            if (response == null) return project;

            // People listed as deleted are skipped even when the persons collection still holds
            // them.
            var deletedPersons = new HashSet<Gid>(response.DeletedPersonsIDs ?? new List<Gid>());
            var people = new Dictionary<string, Person>();
            foreach (var online in (response.PersonsCollection ?? new List<OnlinePerson>()).Where(p => p?.Gid != null && !deletedPersons.Contains(p.Gid)))
            {
                var person = ReadPerson(online);
                // A person with an empty id, or with an id already taken, is not added. Only the
                // first person read for a gid stays.
                if (!string.IsNullOrEmpty(person.AmtId) && !people.ContainsKey(person.AmtId))
                {
                    people.Add(person.AmtId, person);
                    project.People.Add(person);
                    // A Ppmp with a media id gives a crop keyed "personAmtId_mediaId", always
                    // marked Modify. The int casts truncate the coordinates, e.g. 10.7 becomes 10.
                    if (online.Ppmp != null && !string.IsNullOrEmpty(online.Ppmp.Id))
                    {
                        _onlineCrops.Add(person.AmtId + "_" + online.Ppmp.Id);
                        project.CropRects.Add(new CropRect
                        {
                            AmtId = person.AmtId,
                            AmtPreferredMediaId = online.Ppmp.Id,
                            X = (int)online.Ppmp.X,
                            Y = (int)online.Ppmp.Y,
                            Width = (int)online.Ppmp.Width,
                            Height = (int)online.Ppmp.Height,
                            Operation = OperationType.Modify
                        });
                    }
                }
            }

            // Finds or creates the person for an online id. Later links to the same id reuse the
            // stub, so no person is added twice.
            Person PersonOf(string amtId)
            {
                if (!people.TryGetValue(amtId, out var person))
                {
                    person = new Person { AmtId = amtId, Operation = OperationType.None, IsSelfClosing = true };
                    people.Add(amtId, person);
                    project.People.Add(person);
                }
                return person;
            }

            // A repository whose gid is in the failed map is left out entirely.
            foreach (var repo in (response.RepositoriesCollection ?? new List<CitationRepository>()).Where(r => r?.Gid != null && !_failedRepositories.ContainsKey(r.Gid)))
            {
                project.Repositories.Add(Stamp(new Repository { Name = repo.Name, Address = repo.Address }, repo));
            }

            foreach (var source in (response.SourcesCollection ?? new List<CitationSource>()).Where(s => s?.Gid != null && !_failedSources.ContainsKey(s.Gid)))
            {
                project.Sources.Add(Stamp(new Source
                {
                    Title = source.Title,
                    Author = source.Author,
                    Publisher = source.Publisher,
                    RepositoryId = source.RepositoryGid == null ? null : GidHelper.GetIdentifier(source.RepositoryGid),
                    Note = string.IsNullOrEmpty(source.Note) ? null : new Note { Value = source.Note },
                    IsPrivate = source.Private
                }, source));
            }

            // An online citation linked to several people is split into one Citation per person.
            // Each copy has the same online id, data and operation.
            foreach (var online in (response.CitationsCollection ?? new List<OnlineCitation>()).Where(c => c?.Gid != null && !_failedCitations.ContainsKey(c.Gid)))
            {
                var citationAmtId = GidHelper.GetIdentifier(online.Gid);
                // Groups the links by person id, so one person's links to several facts become one
                // citation with several references.
                foreach (var links in (online.Links ?? new List<PersonLink>()).Where(l => l?.PersonGid != null).GroupBy(l => GidHelper.GetIdentifier(l.PersonGid)))
                {
                    var citation = Stamp(new Citation
                    {
                        Title = online.Title,
                        Page = online.Page,
                        SourceId = online.SourceGid == null ? null : GidHelper.GetIdentifier(online.SourceGid),
                        RtfNote = string.IsNullOrEmpty(online.Note) ? null : new Note { Value = online.Note },
                        IsPrivate = online.Private
                    }, online);
                    foreach (var link in links)
                    {
                        // The reference id joins the citation id and the fact id: citation "123"
                        // and fact "F9" give "123_F9". A link with no fact gives "123_".
                        var reference = new CitationReference { AmtId = citationAmtId + "_" + link.FactId, Operation = citation.Operation };
                        _onlineCitationReferences.Add(reference.AmtId);
                        citation.References.Add(reference);
                    }
                    PersonOf(links.Key).Citations.Add(citation);
                    // Each media of the citation becomes a media link on the same person, tagged
                    // with the citation id.
                    foreach (var mediaId in online.MediaIds ?? new List<string>())
                    {
                        AddMediaLink(PersonOf(links.Key), mediaId, citation.Operation, null, citationAmtId);
                    }
                }
            }

            foreach (var asset in response.Media ?? new List<Asset>())
            {
                if (string.IsNullOrEmpty(asset?.Mid)) continue;
                // Stored dimensions fill each axis separately. A service width of 800 with no
                // height and stored (640, 480) gives 800 by 480.
                var stored = _mediaWidthHeight?.Invoke(asset.Mid);
                project.Artifacts.Add(new Artifact
                {
                    AmtId = asset.Mid,
                    Name = asset.Caption,
                    Description = asset.Description,
                    Date = Date.Parse(asset.Date),
                    FileName = asset.FileName,
                    IsPrivate = asset.Private,
                    AmtWidth = asset.Width ?? stored?.Item1,
                    AmtHeight = asset.Height ?? stored?.Item2,
                    Operation = Operation(asset),
                    CreateDate = asset.Cd ?? DateTime.MinValue,
                    UpdateDate = asset.Md ?? DateTime.MinValue
                });
                // A link with no fact id becomes a person-level reference in AddMediaLink.
                foreach (var link in (asset.Links ?? new List<PersonLink>()).Where(l => l?.PersonGid != null))
                {
                    AddMediaLink(PersonOf(GidHelper.GetIdentifier(link.PersonGid)), asset.Mid, Operation(asset), link.FactId, null);
                }
            }
            return project;
        }

        private Person ReadPerson(OnlinePerson online)
        {
            // The person is Add or Modify, never None, because a person with no Md stamp counts as
            // Modify.
            var person = new Person { AmtId = GidHelper.GetIdentifier(online.Gid), Operation = IsNew(online) ? OperationType.Add : OperationType.Modify };
            person.CreateDate = online.Cd ?? DateTime.MinValue;
            person.UpdateDate = online.Md ?? DateTime.MinValue;

            // Names, genders and events all go through AddFact, which drops any entry without an
            // id or with an id already read.
            foreach (var name in online.Names ?? new List<Name>())
                AddFact(person, new Fact { Token = FactTokenName.Name, Given = name.G, Family = name.S, Suffix = name.Suffix }, name);
            foreach (var gender in online.Genders ?? new List<Gender>())
                AddFact(person, new Fact { Token = FactTokenName.Sex, Value = gender.G }, gender);
            foreach (var evt in online.Events ?? new List<ModelEvent>())
            {
                // Only whether a spouse gid exists is kept. The spouse's id is not copied into
                // Spouse.
                AddFact(person, new Fact
                {
                    Token = evt.T,
                    Value = evt.Title,
                    Date = Date.Parse(evt.Date),
                    Place = evt.Place,
                    Description = evt.P,
                    IsUnion = evt.SpouseGid != null
                }, evt);
            }

            // Family entries without a target gid are skipped.
            foreach (var family in (online.Family ?? new List<FamilyRelation>()).Where(f => f?.Tgid != null))
            {
                var role = RoleOf(family);
                // The id includes the role, so the same target linked in two roles gives two
                // relationships.
                var relationship = new Relationship
                {
                    AmtId = RelationshipComposite.ComposeAmtId(person.AmtId, GidHelper.GetIdentifier(family.Tgid), role),
                    Role = role,
                    Nature = family.T == FamilyRelation.TEnum.BIRTH ? RelationshipNature.Birth
                        : family.T == FamilyRelation.TEnum.ADOPT ? RelationshipNature.Adopted
                        : family.T == FamilyRelation.TEnum.STEP ? RelationshipNature.Step
                        : family.T == FamilyRelation.TEnum.FOSTER ? RelationshipNature.Foster : RelationshipNature.Public,
                    Operation = Operation(family),
                    CreateDate = family.Cd ?? DateTime.MinValue,
                    UpdateDate = family.Md ?? DateTime.MinValue
                };
                // A false Add means this relationship id was already read, so the repeat is
                // dropped.
                if (!_onlineRelations.Add(relationship.AmtId)) continue;
                person.Relationships.Add(relationship);
                if (relationship.Operation == OperationType.Add) _newRelations[relationship.AmtId] = relationship;
            }

            if (online.Note != null)
            {
                // The note has no id of its own, so an Add stamp is turned into Modify. Only an
                // unchanged note stays None.
                person.Note = new Note { Value = online.Note.Txt, Operation = Operation(online.Note) == OperationType.None ? OperationType.None : OperationType.Modify };
            }

            // Media of the person list are linked with None, which creates references but never
            // changes the operation of an existing one.
            foreach (var media in (online.Mp ?? new List<Gid>()).Where(g => g != null))
            {
                AddMediaLink(person, GidHelper.GetIdentifier(media), OperationType.None, null, null);
            }
            return person;
        }

        private void AddFact(Person person, Fact fact, AttributeBase online)
        {
            // An empty id, or an id already read from any person in this response, drops the fact
            // before it is stamped or added.
            if (string.IsNullOrEmpty(online.Id) || !_onlineFacts.Add(online.Id)) return;
            fact.AmtId = online.Id;
            fact.Preferred = online.Preferred;
            fact.IsPrivate = online.Private;
            fact.Operation = Operation(online);
            fact.CreateDate = online.Cd ?? DateTime.MinValue;
            fact.UpdateDate = online.Md ?? DateTime.MinValue;
            person.Facts.Add(fact);
            // New facts are also kept by online id for Get_newFacts.
            if (fact.Operation == OperationType.Add) _newFacts[fact.AmtId] = fact;
        }

        /// <summary>The role the link's target plays for the person (the last part of a relationship's online id).</summary>
        public static Role RoleOf(FamilyRelation family) => Enum.TryParse<Role>(family.Mod, true, out var parsed) && parsed != Role.None ? parsed
            : family.T == FamilyRelation.TEnum.SPOUSE ? Role.Spouse : Role.Other;

        /// <summary>
        /// Links a media to the person, or to one of its facts or citations; the reference ids are the
        /// online ids of the fact or citation.
        /// </summary>
        private static void AddMediaLink(Person person, string mediaAmtId, OperationType operation, string factAmtId, string citationAmtId)
        {
            // Links with no media id or no person id are ignored.
            if (string.IsNullOrEmpty(mediaAmtId) || string.IsNullOrEmpty(person.AmtId)) return;
            // One reference per media per person. Later links to the same media add sub-references
            // to it.
            var reference = person.Artifacts.FirstOrDefault(a => a.AmtId == mediaAmtId);
            if (reference == null)
            {
                reference = new ArtifactReference { AmtId = mediaAmtId, Operation = operation };
                person.Artifacts.Add(reference);
            }
            else if (operation != OperationType.None)
            {
                // A later changed link overwrites the reference's operation, so the last non-None
                // one wins. None never downgrades it.
                reference.Operation = operation;
            }
            // Each call adds one kind of reference: a citation reference first, else a fact
            // reference, else a person reference. The person reference is added only once.
            if (!string.IsNullOrEmpty(citationAmtId))
            {
                reference.AddCitationReference(new CitationReference { AmtId = citationAmtId, Operation = operation });
            }
            else if (!string.IsNullOrEmpty(factAmtId))
            {
                reference.AddFactReference(new FactReference { AmtId = factAmtId, Operation = operation });
            }
            else if (!reference.PersonReferences.Any(r => r.AmtId == person.AmtId))
            {
                reference.AddPersonReference(new PersonReference { AmtId = person.AmtId, Operation = operation });
            }
        }

        /// <summary>
        /// Sets the online id, operation and stamps from the online entity. Missing stamps become
        /// MinValue.
        /// </summary>
        private T Stamp<T>(T item, EntityBase online) where T : Identity
        {
            item.AmtId = GidHelper.GetIdentifier(online.Gid);
            item.Operation = Operation(online);
            item.CreateDate = online.Cd ?? DateTime.MinValue;
            item.UpdateDate = online.Md ?? DateTime.MinValue;
            return item;
        }

        private bool IsNew(EntityBase online)
        {
            // Strictly later: an item created exactly at _lastUpdate, or with no Cd, is not new.
            return online.Cd.HasValue && online.Cd.Value > _lastUpdate;
        }

        private OperationType Operation(EntityBase online)
        {
            if (IsNew(online)) return OperationType.Add;
            // A missing Md counts as Modify. With a last update of 10:00 and Cd 09:00, Md 11:00
            // gives Modify and Md 09:30 gives None. Cd 10:30 gives Add whatever Md is.
            return !online.Md.HasValue || online.Md.Value > _lastUpdate ? OperationType.Modify : OperationType.None;
        }
    }
}
