// Stand-in for the online tree service: the one store behind every proxy and provider. It keeps the
// trees of all users in Settings.Default.OnlineStoreFolder (index.json + one tree-<id>.json per tree,
// loaded on use, written after every change, guarded by one lock), applies updates, answers queries,
// runs the import/export jobs and serves their files from an HttpListener on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using Ionic.Zip;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using Us = Sync.ATM3.Model.EntityBase.UsEnum;
using Project = FTM.Sync.Data.Project;
using OperationType = FTM.Sync.Data.OperationType;

namespace WebServiceProxies
{
    internal sealed class StoredSync
    {
        public Guid SyncId;
        public string MachineName;
        public DateTime LastSync;

        /// <summary>Whether the record is this machine's.</summary>
        public bool OnThisMachine() => string.Equals(MachineName, MyContext.Current.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed class StoredTree
    {
        public long Id;
        public string Owner;
        public string Name;
        public string RootPerson;
        public DateTime Modified;
        public List<StoredSync> Syncs = new List<StoredSync>();
        public List<string> SharedWith = new List<string>();
    }

    internal sealed class StoredJob
    {
        public List<Guid> Keys = new List<Guid>();
        public long TreeId;
        public SyncState State;
        public string Error;
        public string File;
    }

    internal sealed class StoredDeletion
    {
        public string Kind;
        public string Id;
        public DateTime At;
    }

    internal sealed class StoredIndex
    {
        public long LastTreeId;
        public long LastMediaId;
        public DateTime LastStamp;
        public List<StoredTree> Trees = new List<StoredTree>();
        public Dictionary<string, long> CurrentTrees = new Dictionary<string, long>();
        public List<StoredJob> Jobs = new List<StoredJob>();
        public Dictionary<string, string> UploadedMedia = new Dictionary<string, string>();
    }

    internal sealed class StoredTreeData
    {
        public Dictionary<string, long> Counters = new Dictionary<string, long>();
        public List<Person> Persons = new List<Person>();
        public List<Citation> Citations = new List<Citation>();
        public List<CitationSource> Sources = new List<CitationSource>();
        public List<CitationRepository> Repositories = new List<CitationRepository>();
        public List<Asset> Media = new List<Asset>();
        public List<StoredDeletion> Deleted = new List<StoredDeletion>();
    }

    /// <summary>Writes a gid as its V string and reads it back into the declared gid type.</summary>
    internal sealed class GidJsonConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type type) => typeof(Gid).IsAssignableFrom(type);

        public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(type));

        private sealed class Converter<T> : JsonConverter<T> where T : Gid
        {
            public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            {
                var v = reader.GetString();
                return v == null ? null : (T)(type == typeof(Gid) ? new Gid(v) : Activator.CreateInstance(type, v));
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteStringValue(value.V);
        }
    }

    internal sealed class OnlineStore
    {
        internal const string AuthorizationFailed = "Authorization failed";
        internal const string PersonType = "1030", CitationType = "9000", SourceType = "9001", RepositoryType = "9002";
        private static readonly object Gate = new object();
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, Converters = { new GidJsonConverter() } };
        private static OnlineStore current;
        private static HttpListener listener;
        private static string prefix;

        private readonly string folder;
        private readonly StoredIndex index;
        private readonly Dictionary<long, StoredTreeData> data = new Dictionary<long, StoredTreeData>();

        private OnlineStore(string folder)
        {
            this.folder = folder;
            var file = Path.Combine(folder, "index.json");
            index = File.Exists(file) ? JsonSerializer.Deserialize<StoredIndex>(File.ReadAllText(file), Json) : new StoredIndex();
        }

        /// <summary>Runs an action on the store of the current store folder, under the store lock.</summary>
        internal static T Use<T>(Func<OnlineStore, T> action)
        {
            lock (Gate)
            {
                var folder = Settings.Default.OnlineStoreFolder;
                if (current == null || current.folder != folder)
                    current = new OnlineStore(folder);
                return action(current);
            }
        }

        internal static void Use(Action<OnlineStore> action) => Use(s => { action(s); return 0; });

        #region Users, trees, stamps, persistence

        internal string User => FTMSecurity.IsLoggedIn ? Settings.Default.OnlineUser : throw new UnauthorizedAccessException(AuthorizationFailed);

        /// <summary>Passes the value through when a user is signed in; throws "Authorization failed" otherwise.</summary>
        internal T CheckUser<T>(T value) => User != null ? value : default;

        internal IEnumerable<StoredTree> OwnTrees => index.Trees.Where(t => IsOwner(t));

        internal IEnumerable<StoredTree> SharedTrees => index.Trees.Where(t => !IsOwner(t) && t.SharedWith.Contains(User, StringComparer.OrdinalIgnoreCase));

        internal DateTime Now => DateTime.UtcNow > index.LastStamp ? DateTime.UtcNow : index.LastStamp;

        private bool IsOwner(StoredTree tree) => string.Equals(tree.Owner, User, StringComparison.OrdinalIgnoreCase);

        internal StoredTree Find(long id) => index.Trees.FirstOrDefault(t => t.Id == id);

        internal static long TreeOf(Gid gid) => long.TryParse(GidHelper.GetTreeId(gid), out var id) ? id : 0;

        internal static string IdOf(Gid gid) => GidHelper.GetIdentifier(gid);

        internal static Gid G(string id, string type, long tree) => GidHelper.GenerateGID(id, type, tree.ToString());

        /// <summary>The tree a call works on (tree 0: the tree the user's upload created last); it must be the user's.</summary>
        internal StoredTree Own(long id)
        {
            if (id <= 0)
                index.CurrentTrees.TryGetValue(User, out id);
            var tree = Find(id) ?? throw new KeyNotFoundException($"Tree {id} does not exist");
            if (!IsOwner(tree))
                throw new UnauthorizedAccessException(AuthorizationFailed);
            return tree;
        }

        internal StoredTreeData Data(StoredTree tree)
        {
            if (!data.TryGetValue(tree.Id, out var d))
            {
                var file = TreeFile(tree.Id);
                data[tree.Id] = d = File.Exists(file) ? JsonSerializer.Deserialize<StoredTreeData>(File.ReadAllText(file), Json) : new StoredTreeData();
            }
            return d;
        }

        /// <summary>The time of a new write: the clock's time, or a tick after the last write; it never runs ahead, so the offset a client measures once still holds.</summary>
        internal DateTime NextStamp()
        {
            var stamp = DateTime.UtcNow;
            if (stamp <= index.LastStamp)
                stamp = index.LastStamp.AddTicks(1);
            return index.LastStamp = stamp;
        }

        internal StoredTree CreateTree(string name, DateTime stamp)
        {
            var tree = new StoredTree { Id = ++index.LastTreeId, Owner = User, Name = name, Modified = stamp };
            Link(tree, Guid.NewGuid(), stamp);
            index.Trees.Add(tree);
            index.CurrentTrees[User] = tree.Id;
            data[tree.Id] = new StoredTreeData();
            return tree;
        }

        /// <summary>Links this machine to the tree anew: its earlier sync records go, one with this id starts at lastSync.</summary>
        internal static void Link(StoredTree tree, Guid syncId, DateTime lastSync)
        {
            tree.Syncs.RemoveAll(x => x.OnThisMachine());
            tree.Syncs.Add(new StoredSync { SyncId = syncId, MachineName = MyContext.Current.MachineName, LastSync = lastSync });
        }

        internal void RemoveTree(StoredTree tree)
        {
            index.Trees.Remove(tree);
            foreach (var user in index.CurrentTrees.Where(p => p.Value == tree.Id).Select(p => p.Key).ToList())
                index.CurrentTrees.Remove(user);
            data.Remove(tree.Id);
            File.Delete(TreeFile(tree.Id));
            Save();
        }

        internal void Save(StoredTree tree = null)
        {
            Directory.CreateDirectory(folder);
            if (tree != null && data.TryGetValue(tree.Id, out var d))
                Write(TreeFile(tree.Id), d);
            Write(Path.Combine(folder, "index.json"), index);
        }

        /// <summary>Drops the unsaved changes of a tree; the next use reads its file again.</summary>
        internal void Discard(StoredTree tree) => data.Remove(tree.Id);

        private static void Write(string file, object value)
        {
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(value, Json));
            File.Move(file + ".tmp", file, true);
        }

        private string TreeFile(long id) => Path.Combine(folder, $"tree-{id}.json");

        internal string Folder(string name) => Directory.CreateDirectory(Path.Combine(folder, name)).FullName;

        internal static T Clone<T>(object value) => value == null ? default : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, value.GetType(), Json), Json);

        private static string NextId(StoredTreeData d, string kind)
        {
            d.Counters.TryGetValue(kind, out var n);
            d.Counters[kind] = ++n;
            return n.ToString();
        }

        private static void Deleted(StoredTreeData d, string kind, string id, DateTime stamp) => d.Deleted.Add(new StoredDeletion { Kind = kind, Id = id, At = stamp });

        internal static Person FindPerson(StoredTreeData d, string id) => id == null ? null : d.Persons.FirstOrDefault(p => IdOf(p.Gid) == id);

        #endregion

        #region Updates

        /// <summary>Runs a write on a tree: kept (the tree modified at its stamp and saved) when it gives no error, dropped otherwise; an exception is a ServiceException error.</summary>
        private T Commit<T>(T response, Func<DateTime, StoredTree> open, Action<StoredTree, StoredTreeData, DateTime> apply) where T : API3Response
        {
            var errors = response.Errors = new Dictionary<string, ServiceError>();
            StoredTree tree = null;
            try
            {
                var stamp = NextStamp();
                tree = open(stamp);
                apply(tree, Data(tree), stamp);
                if (errors.Count == 0)
                {
                    tree.Modified = stamp;
                    Save(tree);
                }
            }
            catch (Exception e)
            {
                errors["ServiceException"] = new ServiceError { Message = e.Message };
            }
            if (errors.Count > 0)
            {
                response.ErrorCode = 1;
                if (tree != null)
                    Discard(tree);
            }
            response.ServerDateTime = Now;
            return response;
        }

        /// <summary>Applies a container as its items' Us say; all of it or, on any error, nothing.</summary>
        internal UpdateContainerResponse UpdateContainer(Container c)
        {
            var response = new UpdateContainerResponse();
            var treeItem = c.Trees?.FirstOrDefault();
            if (treeItem != null)
                response.UpdateTreesResponse = new UpdateTreesResponse();
            return Commit(response, stamp =>
            {
                if (treeItem != null && treeItem.Us == Us.Insert && TreeOf(treeItem.Gid) <= 0)
                {
                    var created = CreateTree(treeItem.Name, stamp);
                    response.UpdateTreesResponse.GidMap[treeItem.Gid?.V ?? string.Empty] = GidHelper.GenerateTreeGID(created.Id);
                    return created;
                }
                var tree = Own(new[] { treeItem?.Gid }.Concat(c.Media?.Select(m => m.Tgid) ?? new Gid[0]).Concat(c.Persons?.Select(p => p.Gid) ?? new Gid[0])
                    .Concat(c.Citations?.Select(x => x.Gid) ?? new Gid[0]).Concat(c.Sources?.Select(x => x.Gid) ?? new Gid[0])
                    .Concat(c.Repositories?.Select(x => x.Gid) ?? new Gid[0]).Concat(c.MediaTags?.Select(x => x.PersonGid) ?? new Gid[0])
                    .Select(TreeOf).FirstOrDefault(id => id > 0));
                if (treeItem?.Us == Us.E)
                {
                    tree.Name = treeItem.Name ?? tree.Name;
                    tree.RootPerson = treeItem.RootPersonGid == null ? tree.RootPerson : IdOf(treeItem.RootPersonGid);
                }
                return tree;
            }, (tree, d, stamp) =>
            {
                var errors = response.Errors;
                if (c.Repositories?.Count > 0)
                    MergeItems(d, tree, d.Repositories, c.Repositories, "repository", RepositoryType, response.AddCitationRepositoriesResponse = new AddCitationRepositoriesResponse(), stamp, errors, null);
                if (c.Sources?.Count > 0)
                    MergeItems(d, tree, d.Sources, c.Sources, "source", SourceType, response.AddCitationSourcesResponse = new AddCitationSourcesResponse(), stamp, errors, s =>
                    {
                        s.RepositoryGid = Ref(s.RepositoryGid, RepositoryType, tree, d.Repositories, "Repository", errors);
                    });
                if (c.Persons?.Count > 0)
                {
                    response.UpdatePersonsResponse = new UpdatePersonsResponse { Errors = new Dictionary<string, ServiceError>() };
                    foreach (var p in c.Persons)
                        ApplyPerson(d, tree, p, stamp, response.UpdatePersonsResponse.AttributeIdMap, response.UpdatePersonsResponse.Errors);
                    foreach (var e in response.UpdatePersonsResponse.Errors)
                        errors[e.Key] = e.Value;
                }
                if (c.Citations?.Count > 0)
                    MergeItems(d, tree, d.Citations, c.Citations, "citation", CitationType, response.AddCitationsResponse = new AddCitationsResponse(), stamp, errors, x =>
                    {
                        x.SourceGid = Ref(x.SourceGid, SourceType, tree, d.Sources, "Source", errors);
                        foreach (var link in x.Links ?? new List<PersonLink>())
                            link.PersonGid = PersonRef(d, tree, link.PersonGid, errors);
                    });
                if (c.Media?.Count > 0)
                {
                    foreach (var m in c.Media)
                        ApplyMedia(d, tree, m, stamp, errors);
                    response.AddMediaResponse = new AddMediaResponse { ErrorCode = errors.Count > 0 ? 1 : 0 };
                }
                foreach (var tag in c.MediaTags ?? new List<MediaTag>())
                    ApplyTag(d, tree, tag, stamp, errors);
            });
        }

        internal AddPersonsResponse CreatePersons(API3CreatePersonsRequest request)
        {
            var response = new AddPersonsResponse();
            return Commit(response, stamp => Own(TreeOf(request.TreeGid)), (tree, d, stamp) =>
            {
                foreach (var p in request.Persons ?? new List<Person>())
                    response.GidMap[p.Gid?.V ?? string.Empty] = new MemberTreePersonGid(AddPerson(d, tree, p, stamp, response.AttributeIdMap, response.Errors).Gid.V);
            });
        }

        internal DeletePersonsResponse DeletePersons(API3DeletePersonsRequest request) =>
            Commit(new DeletePersonsResponse(), stamp => Own(request.PersonGids.Select(TreeOf).FirstOrDefault(id => id > 0)), (tree, d, stamp) =>
            {
                foreach (var gid in request.PersonGids)
                    DeletePerson(d, FindPerson(d, IdOf(gid)), stamp);
            });

        private Person AddPerson(StoredTreeData d, StoredTree tree, Person sent, DateTime stamp, Dictionary<string, string> attributeMap, Dictionary<string, ServiceError> errors)
        {
            var person = new Person { Gid = G(NextId(d, "person"), PersonType, tree.Id), Cd = stamp, Md = stamp };
            d.Persons.Add(person);
            var insert = Clone<Person>(sent);
            foreach (var item in insert.Names.Cast<EntityBase>().Concat(insert.Genders).Concat(insert.Events).Concat(insert.Family))
                item.Us = Us.Insert;
            UpdatePerson(d, tree, person, insert, stamp, attributeMap, errors);
            return person;
        }

        private void ApplyPerson(StoredTreeData d, StoredTree tree, Person sent, DateTime stamp, Dictionary<string, string> attributeMap, Dictionary<string, ServiceError> errors)
        {
            if (sent.Us == Us.Insert)
            {
                AddPerson(d, tree, sent, stamp, attributeMap, errors);
                return;
            }
            var person = FindPerson(d, IdOf(sent.Gid));
            if (person == null)
                errors[$"Person {sent.Gid?.V}"] = new ServiceError { Message = "The person does not exist" };
            else if (sent.Us == Us.D)
                DeletePerson(d, person, stamp);
            else
                UpdatePerson(d, tree, person, sent, stamp, attributeMap, errors);
        }

        private void UpdatePerson(StoredTreeData d, StoredTree tree, Person person, Person sent, DateTime stamp, Dictionary<string, string> attributeMap, Dictionary<string, ServiceError> errors)
        {
            bool Facts<T>(List<T> stored, List<T> given) where T : AttributeBase => Merge(stored, given, f => f.Id, $"{typeof(T).Name} of {person.Gid.V}", stamp, errors, (f, old) =>
            {
                if (old != null)
                    return;
                var sentId = f.Id;
                f.Id = NextId(d, "fact");
                attributeMap[sentId ?? f.Id] = f.Id;
            });
            var changed = Facts(person.Names, sent.Names) | Facts(person.Genders, sent.Genders) | Facts(person.Events, sent.Events);
            foreach (var evt in person.Events.Where(e => e.Md == stamp))
            {
                evt.PersonGid = person.Gid;
                evt.SpouseGid = evt.SpouseGid == null ? null : PersonRef(d, tree, evt.SpouseGid, errors);
            }
            foreach (var f in sent.Family ?? new List<FamilyRelation>())
            {
                var target = IdOf(f.Tgid);
                var existing = person.Family.FirstOrDefault(x => IdOf(x.Tgid) == target && x.T == f.T)
                    ?? (f.Us == Us.E ? person.Family.FirstOrDefault(x => IdOf(x.Tgid) == target && x.Mod == f.Mod) ?? person.Family.SingleOrDefault(x => IdOf(x.Tgid) == target) : null);
                if (f.Us == Us.D)
                {
                    changed |= existing != null && person.Family.Remove(existing);
                }
                else if (FindPerson(d, target) == null || (existing == null && f.Us != Us.Insert))
                {
                    errors[$"Relation {person.Gid.V} {f.Tgid?.V} {f.T}"] = new ServiceError { Message = "The relation or its person does not exist" };
                }
                else if (f.Us != Us.NoAction)
                {
                    if (existing == null)
                        person.Family.Add(existing = new FamilyRelation { Tgid = G(target, PersonType, tree.Id), Cd = stamp });
                    existing.T = f.T;
                    existing.Mod = f.Mod;
                    existing.Md = stamp;
                    changed = true;
                }
            }
            if (sent.Note != null && sent.Note.Us != Us.NoAction)
            {
                person.Note = string.IsNullOrEmpty(sent.Note.Txt) || sent.Note.Us == Us.D ? null : new Note { Txt = sent.Note.Txt, Cd = person.Note?.Cd ?? stamp, Md = stamp };
                changed = true;
            }
            if (changed)
                person.Md = stamp;
        }

        private static void DeletePerson(StoredTreeData d, Person person, DateTime stamp)
        {
            if (person == null || !d.Persons.Remove(person))
                return;
            var id = IdOf(person.Gid);
            Deleted(d, "person", id, stamp);
            foreach (var other in d.Persons)
            {
                var removed = other.Family.RemoveAll(f => IdOf(f.Tgid) == id);
                foreach (var evt in other.Events.Where(e => e.SpouseGid != null && IdOf(e.SpouseGid) == id))
                {
                    evt.SpouseGid = null;
                    removed++;
                }
                if (removed > 0)
                    other.Md = stamp;
            }
            foreach (var item in d.Citations.Where(c => c.Links.RemoveAll(l => IdOf(l.PersonGid) == id) > 0).Cast<EntityBase>()
                .Concat(d.Media.Where(m => m.Links.RemoveAll(l => IdOf(l.PersonGid) == id) > 0)).ToList())
                item.Md = stamp;
        }

        /// <summary>
        /// Applies the sent items to the stored ones as their Us say (an edit or delete of an item not there is an error):
        /// setId gives a new one its id and an edited one the stored one's (the second argument). True when anything changed.
        /// </summary>
        private static bool Merge<T>(List<T> stored, List<T> sent, Func<T, string> key, string kind, DateTime stamp, Dictionary<string, ServiceError> errors,
            Action<T, T> setId, Action<T> removed = null, Action<T> normalize = null) where T : EntityBase
        {
            var changed = false;
            foreach (var item in sent ?? new List<T>())
            {
                var existing = item.Us == Us.Insert ? null : stored.FirstOrDefault(x => key(x) == key(item));
                if (item.Us == Us.D)
                {
                    if (existing != null && stored.Remove(existing))
                    {
                        removed?.Invoke(existing);
                        changed = true;
                    }
                    continue;
                }
                if (item.Us != Us.Insert && existing == null)
                {
                    errors[$"{kind} {key(item)}"] = new ServiceError { Message = $"The {kind} {key(item)} does not exist" };
                    continue;
                }
                if (item.Us == Us.NoAction)
                    continue;
                var copy = Clone<T>(item);
                copy.Us = Us.NoAction;
                copy.Md = stamp;
                copy.Cd = existing?.Cd ?? stamp;
                normalize?.Invoke(copy);
                setId(copy, existing);
                if (existing == null)
                    stored.Add(copy);
                else
                    stored[stored.IndexOf(existing)] = copy;
                changed = true;
            }
            return changed;
        }

        private static void MergeItems<T>(StoredTreeData d, StoredTree tree, List<T> stored, List<T> sent, string kind, string type, AddItemsResponse response,
            DateTime stamp, Dictionary<string, ServiceError> errors, Action<T> normalize) where T : EntityBase =>
            Merge(stored, sent, x => IdOf(x.Gid), kind, stamp, errors, (x, old) =>
            {
                var sentGid = x.Gid;
                x.Gid = old?.Gid ?? G(NextId(d, kind), type, tree.Id);
                if (old == null)
                    response.GidMap[sentGid?.V ?? x.Gid.V] = x.Gid;
            }, x => RemoveItem(d, kind, IdOf(x.Gid), stamp), normalize);

        private static void RemoveItem(StoredTreeData d, string kind, string id, DateTime stamp)
        {
            Deleted(d, kind, id, stamp);
            if (kind == "source")
                foreach (var c in d.Citations.Where(c => c.SourceGid != null && IdOf(c.SourceGid) == id))
                {
                    c.SourceGid = null;
                    c.Md = stamp;
                }
            if (kind == "repository")
                foreach (var s in d.Sources.Where(s => s.RepositoryGid != null && IdOf(s.RepositoryGid) == id))
                {
                    s.RepositoryGid = null;
                    s.Md = stamp;
                }
        }

        private static Gid Ref<T>(Gid gid, string type, StoredTree tree, List<T> items, string kind, Dictionary<string, ServiceError> errors) where T : EntityBase
        {
            if (gid == null)
                return null;
            if (!items.Any(x => IdOf(x.Gid) == IdOf(gid)))
                errors[$"{kind} {gid.V}"] = new ServiceError { Message = $"The {kind} does not exist" };
            return G(IdOf(gid), type, tree.Id);
        }

        private static Gid PersonRef(StoredTreeData d, StoredTree tree, Gid gid, Dictionary<string, ServiceError> errors) => Ref(gid, PersonType, tree, d.Persons, "Person", errors);

        private void ApplyMedia(StoredTreeData d, StoredTree tree, Media media, DateTime stamp, Dictionary<string, ServiceError> errors)
        {
            var mid = media.Mid ?? IdOf(media.Gid);
            var existing = d.Media.FirstOrDefault(m => m.Mid == mid);
            if (media.Us == Us.D)
            {
                if (existing != null && d.Media.Remove(existing))
                {
                    Deleted(d, "media", mid, stamp);
                    foreach (var p in d.Persons.Where(p => p.Ppmp?.Id == mid))
                    {
                        p.Ppmp = null;
                        p.Md = stamp;
                    }
                    foreach (var c in d.Citations.Where(c => c.MediaIds.Remove(mid)))
                        c.Md = stamp;
                }
                return;
            }
            if (existing == null && (mid == null || !index.UploadedMedia.ContainsKey(mid)))
            {
                errors[$"Media {mid}"] = new ServiceError { Message = "The media does not exist" };
                return;
            }
            var asset = Clone<Asset>(media);
            asset.Mid = mid;
            asset.Gid = G(mid, "media", tree.Id);
            asset.Tgid = GidHelper.GenerateTreeGID(tree.Id);
            asset.Us = Us.NoAction;
            asset.Cd = existing?.Cd ?? stamp;
            asset.Md = stamp;
            asset.Width = existing?.Width;
            asset.Height = existing?.Height;
            foreach (var link in asset.Links)
                link.PersonGid = PersonRef(d, tree, link.PersonGid, errors);
            // A person who lost a link to the media has changed too.
            foreach (var p in d.Persons.Where(p => existing?.Links.Any(l => IdOf(l.PersonGid) == IdOf(p.Gid)) == true && !asset.Links.Any(l => IdOf(l.PersonGid) == IdOf(p.Gid))))
                p.Md = stamp;
            if (existing != null)
                d.Media[d.Media.IndexOf(existing)] = asset;
            else
                d.Media.Add(asset);
        }

        private static void ApplyTag(StoredTreeData d, StoredTree tree, MediaTag tag, DateTime stamp, Dictionary<string, ServiceError> errors)
        {
            var person = FindPerson(d, IdOf(tag.PersonGid));
            if (person == null)
            {
                errors[$"Person {tag.PersonGid?.V}"] = new ServiceError { Message = "The person does not exist" };
            }
            else if (tag.X == 0 && tag.Y == 0 && tag.Width == 0 && tag.Height == 0)
            {
                if (person.Ppmp != null && (tag.Id == null || person.Ppmp.Id == tag.Id))
                {
                    person.Ppmp = null;
                    person.Md = stamp;
                }
            }
            else if (!d.Media.Any(m => m.Mid == tag.Id))
            {
                errors[$"Media {tag.Id}"] = new ServiceError { Message = "The media does not exist" };
            }
            else
            {
                person.Ppmp = new MediaTag { PersonGid = person.Gid, Id = tag.Id, X = tag.X, Y = tag.Y, Width = tag.Width, Height = tag.Height };
                person.Md = stamp;
            }
        }

        /// <summary>Keeps an uploaded media file and gives it a new media id.</summary>
        internal string UploadMedia(string filePath)
        {
            var mid = (++index.LastMediaId).ToString();
            var target = Path.Combine(Folder("media"), mid + Path.GetExtension(filePath));
            File.Copy(filePath, target, true);
            index.UploadedMedia[mid] = target;
            Save();
            return mid;
        }

        #endregion

        #region Queries

        internal GetPersonsResponse GetPersons(GetPersonsRequest request)
        {
            var response = new GetPersonsResponse(new Container()) { ServerDateTime = Now };
            try
            {
                var d = Data(Own(request.PersonGids.Select(TreeOf).FirstOrDefault(id => id > 0)));
                foreach (var gid in request.PersonGids)
                {
                    var person = Clone<Person>(FindPerson(d, IdOf(gid)));
                    if (person == null)
                        continue;
                    person.Gid = new MemberTreePersonGid(gid.V);
                    person.Events.ForEach(e => e.PersonGid = person.Gid);
                    if (request.Options?.Notes == false)
                        person.Note = null;
                    if (request.Options?.Media == false)
                        person.Ppmp = null;
                    response.Container.Persons.Add(person);
                }
            }
            catch (Exception e)
            {
                response.Errors = new Dictionary<string, ServiceError> { ["ServiceException"] = new ServiceError { Message = e.Message } };
            }
            return response;
        }

        /// <summary>One page (1-based) of the items of a tree, in id order.</summary>
        private static List<T> Page<T>(IEnumerable<T> items, string rows, string page) where T : EntityBase
        {
            var size = int.TryParse(rows, out var r) && r > 0 ? r : 50;
            var number = int.TryParse(page, out var n) && n > 0 ? n : 1;
            return items.OrderBy(x => long.TryParse(IdOf(x.Gid), out var id) ? id : 0).Skip((number - 1) * size).Take(size).ToList();
        }

        internal ListPersonsResponse ListPersons(ListPersonsRequest request)
        {
            var d = Data(Own(TreeOf(request.TreeGid)));
            var given = request.Options?.GivenName;
            var persons = d.Persons.Where(p => string.IsNullOrEmpty(given) || p.Names.Any(n => n.G != null && n.G.StartsWith(given, StringComparison.OrdinalIgnoreCase)));
            return new ListPersonsResponse { Container = new Container { Persons = Page(persons, request.Rows, request.Page).Select(Clone<Person>).ToList() }, ServerDateTime = Now };
        }

        internal IOContainerResponse ListTree(IOBaseRequest request)
        {
            var d = Data(Own(TreeOf(request.TreeGid)));
            var cutoff = request.Options?.CutoffDateTime;
            bool Changed(EntityBase e) => cutoff == null || (e.Md ?? e.Cd)?.Ticks > cutoff.Value.Ticks;
            var container = new Container();
            if (request is API3IOListTreeCitations)
                container.Citations = Page(d.Citations.Where(Changed), request.Rows, request.Page).Select(Clone<Citation>).ToList();
            else if (request is API3IOListTreeCitationSources)
                container.Sources = Page(d.Sources.Where(Changed), request.Rows, request.Page).Select(Clone<CitationSource>).ToList();
            else
                container.Persons = Page(d.Persons.Where(Changed), request.Rows, request.Page).Select(p => new Person { Gid = p.Gid, Cd = p.Cd, Md = p.Md }).ToList();
            return new IOContainerResponse { Container = container, ServerDateTime = Now };
        }

        internal ListCitationRepositoriesResponse ListRepositories(ListCitationRepositoriesRequest request) =>
            new ListCitationRepositoriesResponse { Container = new Container { Repositories = Data(Own(TreeOf(request.TreeGid))).Repositories.Select(Clone<CitationRepository>).ToList() }, ServerDateTime = Now };

        /// <summary>Everything of a tree changed after since (all with no since), with the ids deleted after it.</summary>
        internal API3DownloadTreeResponse Changes(StoredTree tree, DateTime? since, ICollection<string> mediaIds = null, Func<string, HashSet<string>> mediaPersons = null)
        {
            var d = Data(tree);
            bool Changed(EntityBase e) => since == null || (e.Md ?? e.Cd)?.Ticks > since.Value.Ticks;
            var response = new API3DownloadTreeResponse { TotalPersonsCount = d.Persons.Count, ServerDateTime = Now };
            var persons = new HashSet<string>(d.Persons.Where(Changed).Select(p => IdOf(p.Gid)));
            // A person goes with all its media and citation links, and a media with the people cropped from it.
            for (var count = -1; count < persons.Count; )
            {
                count = persons.Count;
                response.Media = d.Media.Where(m => Changed(m) || mediaIds?.Contains(m.Mid) == true || m.Links.Any(l => persons.Contains(IdOf(l.PersonGid)))).Select(Clone<Asset>).ToList();
                if (mediaPersons != null)
                    foreach (var m in response.Media)
                        persons.UnionWith(mediaPersons(m.Mid) ?? new HashSet<string>());
            }
            response.PersonsCollection = d.Persons.Where(p => persons.Contains(IdOf(p.Gid))).Select(Clone<Person>).ToList();
            response.CitationsCollection = d.Citations.Where(c => Changed(c) || c.Links.Any(l => persons.Contains(IdOf(l.PersonGid)))).Select(Clone<Citation>).ToList();
            response.SourcesCollection = d.Sources.Where(Changed).Select(Clone<CitationSource>).ToList();
            response.RepositoriesCollection = d.Repositories.Where(Changed).Select(Clone<CitationRepository>).ToList();
            foreach (var del in d.Deleted.Where(x => since == null || x.At.Ticks > since.Value.Ticks))
            {
                switch (del.Kind)
                {
                    case "person": response.DeletedPersonsIDs.Add(G(del.Id, PersonType, tree.Id)); break;
                    case "citation": response.DeletedCitationsIDs.Add(new UserCitationGid(G(del.Id, CitationType, tree.Id).V)); break;
                    case "source": response.DeletedSourcesIDs.Add(G(del.Id, SourceType, tree.Id)); break;
                    case "repository": response.DeletedRepoIDs.Add(G(del.Id, RepositoryType, tree.Id)); break;
                    case "media": response.DeletedMediasIDs.Add(del.Id); break;
                }
            }
            return response;
        }

        #endregion

        #region Jobs and files

        internal StoredJob Job(Guid key) => key == Guid.Empty ? null : index.Jobs.LastOrDefault(j => j.Keys.Contains(key));

        internal StoredSync SyncRecord(Guid syncId, out StoredTree tree)
        {
            tree = syncId == Guid.Empty ? null : index.Trees.FirstOrDefault(t => t.Syncs.Any(s => s.SyncId == syncId));
            return tree?.Syncs.First(s => s.SyncId == syncId);
        }

        /// <summary>Runs a server job at once: work returns the file it wrote (or null); a failure is kept as the job's error.</summary>
        internal Guid RunJob(StoredTree tree, Func<StoredJob, string> work, params Guid[] keys)
        {
            var job = new StoredJob { TreeId = tree?.Id ?? 0, State = SyncState.Processing };
            job.Keys.Add(Guid.NewGuid());
            job.Keys.AddRange(keys.Where(k => k != Guid.Empty));
            index.Jobs.Add(job);
            if (index.Jobs.Count > 200)
                index.Jobs.RemoveAt(0);
            try
            {
                job.File = work(job);
                job.State = SyncState.Complete;
            }
            catch (Exception e)
            {
                job.State = SyncState.Failed;
                job.Error = e.Message;
            }
            Save();
            return job.Keys[0];
        }

        /// <summary>Writes the tree (its changes after since) as a project file for the job.</summary>
        internal string Export(StoredTree tree, StoredJob job, DateTime? since, SchemaType type, bool idsOnly)
        {
            var changes = Changes(tree, since);
            var reader = new AP3TreesDataReader(tree.Id, type);
            if (since != null)
                reader.SetLastUpdateDateTime(since.Value.Ticks);
            var project = reader.ReadProject(ProvideDataCreator.Create(changes));
            project.Name = tree.Name;
            project.RootPerson = tree.RootPerson;
            project.ProjectModificationDate = tree.Modified;
            project.Statistics.NumPeopleInTree = changes.TotalPersonsCount;
            if (since != null)
                project.People.AddRange(changes.DeletedPersonsIDs.Select(g => new FTM.Sync.Data.Person { AmtId = IdOf(g), Operation = OperationType.Delete }));
            if (idsOnly)
                project = new Project { Name = tree.Name, AmtId = project.AmtId, People = project.People.Select(p => new FTM.Sync.Data.Person { AmtId = p.AmtId }).ToList() };
            return WriteProject(project, job, type);
        }

        /// <summary>The project file inside an uploaded zip.</summary>
        internal Project ReadUpload(string fileId)
        {
            var zipPath = UploadLocation(fileId);
            var xml = Path.ChangeExtension(zipPath, ".xml");
            using (var zip = ZipFile.Read(zipPath))
            using (var target = File.Create(xml))
                (zip.Entries.FirstOrDefault(e => e.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("The upload holds no project file")).Extract(target);
            return DataReaderCreator.Create().ReadProject(ProvideDataCreator.Create(xml));
        }

        internal string UploadLocation(string fileId) => Path.Combine(Folder("uploads"), Path.GetFileName(fileId) + ".zip");

        /// <summary>Puts the items of an uploaded project (a whole tree or a change set) in the tree and gives back the project with their online ids.</summary>
        internal Project Import(StoredTree tree, Project project, bool newTree)
        {
            if (newTree)
                foreach (var item in project.Repositories.Cast<FTM.Sync.Data.Identity>().Concat(project.Sources).Concat(project.People)
                    .Concat(project.People.SelectMany(p => p.Facts.Cast<FTM.Sync.Data.Identity>().Concat(p.Relationships).Concat(p.Citations))))
                    item.AmtId = null;
            var treeGid = GidHelper.GenerateTreeGID(tree.Id);
            var errors = new Dictionary<string, ServiceError>();
            Dictionary<string, Gid> Send(Container c, Func<UpdateContainerResponse, AddItemsResponse> part)
            {
                c.Trees.Add(new Tree { Gid = treeGid, Us = Us.NoAction });
                var r = UpdateContainer(c);
                foreach (var e in r.Errors ?? new Dictionary<string, ServiceError>())
                    errors[e.Key] = e.Value;
                return part(r)?.GidMap ?? new Dictionary<string, Gid>();
            }
            Us UsOf(FTM.Sync.Data.Identity item) => item.Operation == OperationType.Delete || item.IsPrivate ? Us.D : string.IsNullOrEmpty(item.AmtId) ? Us.Insert : Us.E;
            Gid Temp(FTM.Sync.Data.Identity item, string type) => G(string.IsNullOrEmpty(item.AmtId) ? item.ClientId ?? item.Id : item.AmtId, type, tree.Id);
            void Map(IEnumerable<FTM.Sync.Data.Identity> items, string type, Dictionary<string, Gid> map)
            {
                foreach (var item in items.Where(i => string.IsNullOrEmpty(i.AmtId) && map.ContainsKey(Temp(i, type).V)))
                    item.AmtId = IdOf(map[Temp(item, type).V]);
            }

            Map(project.Repositories, RepositoryType, Send(new Container { Repositories = project.Repositories.Where(r => UsOf(r) != Us.D || r.AmtId != null)
                .Select(r => new CitationRepository { Gid = Temp(r, RepositoryType), Us = UsOf(r), Name = r.Name, Address = r.Address }).ToList() }, r => r.AddCitationRepositoriesResponse));
            string RepoOf(string id) => project.Repositories.FirstOrDefault(r => r.Id == id)?.AmtId ?? id;
            Map(project.Sources, SourceType, Send(new Container { Sources = project.Sources.Where(s => UsOf(s) != Us.D || s.AmtId != null).Select(s => new CitationSource
            {
                Gid = Temp(s, SourceType), Us = UsOf(s), Title = s.Title, Author = s.Author, Publisher = s.Publisher, Note = s.Note?.Value, Private = s.IsPrivate,
                RepositoryGid = string.IsNullOrEmpty(s.RepositoryId) ? null : G(RepoOf(s.RepositoryId), RepositoryType, tree.Id)
            }).ToList() }, r => r.AddCitationSourcesResponse));

            var people = project.People.Where(p => UsOf(p) != Us.D).ToList();
            var created = CreatePersons(new API3CreatePersonsRequest { TreeGid = GidHelper.GenerateMemberTreeGID(treeGid), Persons = people.Where(p => UsOf(p) == Us.Insert)
                .Select(p => new Person { Gid = Temp(p, PersonType), Us = Us.Insert }).ToList() });
            foreach (var e in created.Errors ?? new Dictionary<string, ServiceError>())
                errors[e.Key] = e.Value;
            Map(people, PersonType, created.GidMap);
            string PersonOf(string id) => project.People.FirstOrDefault(p => p.Id == id)?.AmtId;
            var facts = new Dictionary<string, FTM.Sync.Data.Fact>();
            var update = new Container();
            foreach (var p in people.Where(p => p.AmtId != null))
            {
                var online = new Person { Gid = G(p.AmtId, PersonType, tree.Id), Us = Us.NoAction };
                foreach (var f in p.Facts.Where(f => UsOf(f) != Us.D || f.AmtId != null))
                {
                    AttributeBase fact = f.Token == FTM.Sync.Data.FactTokenName.Name ? new Name { G = f.Given, S = f.Family, Suffix = f.Suffix, Preferred = f.Preferred }
                        : f.Token == FTM.Sync.Data.FactTokenName.Sex ? new Gender { G = f.Value }
                        : new ModelEvent { T = f.Token, Title = f.Value, Date = f.Date?.Value, Place = f.Place, P = f.Description, Preferred = f.Preferred,
                            SpouseGid = PersonOf(f.Spouse) == null ? null : G(PersonOf(f.Spouse), PersonType, tree.Id) };
                    fact.Id = f.AmtId ?? "new" + facts.Count;
                    fact.Us = UsOf(f);
                    facts[fact.Id] = f;
                    if (fact is Name name) online.Names.Add(name); else if (fact is Gender gender) online.Genders.Add(gender); else online.Events.Add((ModelEvent)fact);
                }
                foreach (var r in p.Relationships.Where(r => PersonOf(r.Target) != null && (UsOf(r) != Us.D || r.AmtId != null)))
                {
                    online.Family.Add(new FamilyRelation
                    {
                        Tgid = G(PersonOf(r.Target), PersonType, tree.Id), Us = r.Operation == OperationType.Delete ? Us.D : string.IsNullOrEmpty(r.AmtId) ? Us.Insert : Us.E, Mod = r.Role.ToString(),
                        T = r.Role == FTM.Sync.Data.Role.Spouse ? FamilyRelation.TEnum.SPOUSE : r.Nature == FTM.Sync.Data.RelationshipNature.Adopted ? FamilyRelation.TEnum.ADOPT
                            : r.Nature == FTM.Sync.Data.RelationshipNature.Step ? FamilyRelation.TEnum.STEP : r.Nature == FTM.Sync.Data.RelationshipNature.Foster ? FamilyRelation.TEnum.FOSTER : FamilyRelation.TEnum.BIRTH
                    });
                    r.AmtId = FTM.Sync.Data.RelationshipComposite.ComposeAmtId(p.AmtId, PersonOf(r.Target), r.Role);
                }
                if (p.Note != null)
                    online.Note = new Note { Us = Us.E, Txt = UsOf(p.Note) == Us.D ? string.Empty : p.Note.Value };
                update.Persons.Add(online);
            }
            var map = new Dictionary<string, string>();
            Send(update, r => { map = r.UpdatePersonsResponse?.AttributeIdMap ?? map; return null; });
            foreach (var pair in map.Where(m => facts.ContainsKey(m.Key)))
                facts[pair.Key].AmtId = pair.Value;

            var citations = people.Where(p => p.AmtId != null).SelectMany(p => p.Citations.Where(c => UsOf(c) != Us.D || c.AmtId != null).Select(c => (p, c))).ToList();
            Map(citations.Select(pc => pc.c), CitationType, Send(new Container { Citations = citations.Select(pc => new Citation
            {
                Gid = Temp(pc.c, CitationType), Us = UsOf(pc.c), Title = pc.c.Title, Page = pc.c.Page, Note = pc.c.RtfNote?.Value, Private = pc.c.IsPrivate,
                SourceGid = string.IsNullOrEmpty(pc.c.SourceId) ? null : G(project.Sources.FirstOrDefault(s => s.Id == pc.c.SourceId)?.AmtId ?? pc.c.SourceId, SourceType, tree.Id),
                Links = new List<PersonLink> { new PersonLink { PersonGid = G(pc.p.AmtId, PersonType, tree.Id) } }
            }).ToList() }, r => r.AddCitationsResponse));

            var deleted = project.People.Where(p => UsOf(p) == Us.D && p.AmtId != null).Select(p => new MemberTreePersonGid(G(p.AmtId, PersonType, tree.Id).V)).ToList();
            if (deleted.Count > 0)
                DeletePersons(new API3DeletePersonsRequest { PersonGids = deleted });
            if (errors.Count > 0)
                throw new InvalidDataException(string.Join("; ", errors.Select(e => e.Key + ": " + e.Value.Message)));
            project.AmtId = tree.Id.ToString();
            return project;
        }

        internal string WriteProject(Project project, StoredJob job, SchemaType type = SchemaType.API3)
        {
            var file = Path.Combine(Folder("files"), job.Keys[0] + ".xml");
            DataWriterCreator.Create(type).WriteData(ProvideDataCreator.Create(project, file));
            return file;
        }

        /// <summary>The loopback URL a job's file is served at.</summary>
        internal string Url(string file)
        {
            if (listener == null)
            {
                var port = Settings.Default.OnlineServicePort;
                if (port == 0)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                }
                var server = new HttpListener();
                server.Prefixes.Add(prefix = $"http://127.0.0.1:{port}/");
                server.Start();
                listener = server;
                new Thread(Serve) { IsBackground = true, Name = "Online service stand-in" }.Start();
            }
            return prefix + "files/" + Path.GetFileName(file);
        }

        private static void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    using (var response = context.Response)
                    {
                        string file;
                        lock (Gate)
                            file = Path.Combine(Settings.Default.OnlineStoreFolder, "files", Path.GetFileName(context.Request.Url.AbsolutePath));
                        if (!File.Exists(file))
                        {
                            response.StatusCode = 404;
                            return;
                        }
                        var bytes = File.ReadAllBytes(file);
                        response.ContentType = file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "text/xml";
                        response.ContentLength64 = bytes.Length;
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                });
            }
        }

        #endregion
    }
}
