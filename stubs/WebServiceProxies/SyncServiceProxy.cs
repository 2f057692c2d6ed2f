// Stand-in for the online tree service's sync service: trees, sync records per machine, titles,
// uploads and the import/export jobs, all answered from the in-process OnlineStore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Shared;
using Sync.ATM3.Model;

namespace WebServiceProxies.SyncService
{
    public interface ISyncServiceProxy : IDisposable
    {
        bool IsSyncAvailable { get; }
        IEnumerable<MemberTreeAttributes> ListMemberTrees();
        IEnumerable<MemberTreeAttributes> ListMemberTreesFullData(Action<List<MemberTreeAttributes>> addTreesPortion);
        MemberTreeAttributes GetTreeAttributes(long treeId, bool forceGet);
        MemberTreeAttributes GetTreeAttributesCached(long treeId);
        MemberTreeAttributes GetSyncAttributes(long treeId, bool forceGet);
        IDictionary<string, string> GetTreePeopleNames(long treeId, IEnumerable<string> amtIds);
        IDictionary<string, (string, string)> GetCitationsTitles(long treeId, IEnumerable<string> citationsList);
        IDictionary<string, string> GetSourcesTitles(long treeId, IEnumerable<string> sourcesList);
        IDictionary<string, string> GetRepositoriesTitles(long treeId, IEnumerable<string> repositoriesList);
        IDictionary<string, string> GetMediasTitles(long treeId, IEnumerable<string> artifactList);
        void AbortSync(Guid syncId);
        void CancelSync(Guid syncId);
        SyncStatus CheckSyncStatus(Guid syncId);
        void RemoveSync(Guid syncId, long treeId);
        void RemoveTree(long treeId);
        bool UnlinkTrees(string projectName, string treeName, bool deleteOnline);
        Guid ResetSync(long treeId, DateTime lastSync);
        AuthorizationType GetUploadAuthorization();
        string GetDownloadUrl(Guid monitorId);
        Guid FinalizeSyncImport(string fileId, string fileName, string projectName, string treeName, int treeRights, bool excludeInSearch);
        SyncStatus EndSyncImport(Guid syncId);
        Guid BeginIncrementalSync(Guid syncId, string projectName);
        Guid BeginFullIncrementalSync(Guid syncId, string projectName);
        SyncStatus EndIncrementalSync(Guid syncId);
        void FinalizeIncrementalValidate(string storeId, Guid syncId);
        void FinalizeIncrementalSync(string storeId, string fileName, Guid syncId, Guid fileId);
        Guid BeginSyncExport(long treeId, string treeName);
        void EndSyncExport(Guid syncId);
        void BeginExportIds(Guid syncId, string filename);
        Guid FinalizeMediaSync(string fileId, string fileName, long treeId);
        void EndMediaSync(Guid syncId);
        void StartGetCommonTreeInfoForTreeList(int countElements);
        List<MemberTreeAttributes> GetCommonTreeInfoForTreeList();
        List<MemberTreeAttributes> GetCommonTreeInfoForSharedTreeList();
        bool IsLastCommonTreeInfoForTreeList();
        void UpdateTreeInfoForTreeListByTreeInfo(ref MemberTreeAttributes resultTree, Action<MemberTreeAttributes> updateTreeInfo);
        void UpdateTreeInfoWithInviteesAndRootGid(ref MemberTreeAttributes resultTree, Action<MemberTreeAttributes> updateTreeInfo);
        int GetUpdateInterval();
        bool AuthorizeSync(SyncOperation operation);
    }

    public class SyncServiceAPI3Proxy : ISyncServiceProxy
    {
        private const int UpdateInterval = 60000;
        private readonly Dictionary<long, MemberTreeAttributes> cache = new Dictionary<long, MemberTreeAttributes>();
        private int pageSize = 20, pagePosition, pageTotal;

        public bool IsSyncAvailable
        {
            get
            {
                try
                {
                    Directory.CreateDirectory(Settings.Default.OnlineStoreFolder);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private static MemberTreeAttributes Attributes(StoredTree tree) => tree == null ? new MemberTreeAttributes { Syncs = new SyncAttributes[0] } : new MemberTreeAttributes
        {
            TreeId = tree.Id,
            Name = tree.Name,
            TreeOwnerId = tree.Owner,
            DateModified = tree.Modified,
            Syncs = tree.Syncs.Select(s => new SyncAttributes { SyncId = s.SyncId, MachineName = s.MachineName }).ToArray()
        };

        public IEnumerable<MemberTreeAttributes> ListMemberTrees() => OnlineStore.Use(s => s.OwnTrees.Select(Attributes).ToList());

        public IEnumerable<MemberTreeAttributes> ListMemberTreesFullData(Action<List<MemberTreeAttributes>> addTreesPortion)
        {
            var trees = ListMemberTrees().ToList();
            for (int i = 0; i < trees.Count; i += pageSize)
                addTreesPortion?.Invoke(trees.Skip(i).Take(pageSize).ToList());
            return trees;
        }

        public MemberTreeAttributes GetTreeAttributes(long treeId, bool forceGet)
        {
            var result = OnlineStore.Use(s => Attributes(s.Find(s.CheckUser(treeId))));
            lock (cache)
                cache[treeId] = result;
            return result;
        }

        public MemberTreeAttributes GetTreeAttributesCached(long treeId)
        {
            lock (cache)
                if (cache.TryGetValue(treeId, out var cached))
                    return cached;
            return GetTreeAttributes(treeId, false);
        }

        public MemberTreeAttributes GetSyncAttributes(long treeId, bool forceGet) => GetTreeAttributes(treeId, forceGet);

        private static IDictionary<string, T> Titles<T, TItem>(long treeId, IEnumerable<string> ids, Func<StoredTreeData, List<TItem>> items, Func<TItem, string> key, Func<StoredTreeData, TItem, T> title)
        {
            return OnlineStore.Use(s =>
            {
                var d = s.Data(s.Own(treeId));
                var wanted = new HashSet<string>(ids ?? new string[0]);
                return (IDictionary<string, T>)items(d).Where(i => wanted.Contains(key(i))).GroupBy(key).ToDictionary(g => g.Key, g => title(d, g.First()));
            });
        }

        public IDictionary<string, string> GetTreePeopleNames(long treeId, IEnumerable<string> amtIds) => Titles(treeId, amtIds, d => d.Persons, p => OnlineStore.IdOf(p.Gid),
            (d, p) => { var n = p.Names.FirstOrDefault(x => x.Preferred) ?? p.Names.FirstOrDefault(); return n == null ? string.Empty : $"{n.G} {n.S}".Trim(); });

        public IDictionary<string, (string, string)> GetCitationsTitles(long treeId, IEnumerable<string> citationsList) => Titles(treeId, citationsList, d => d.Citations, c => OnlineStore.IdOf(c.Gid),
            (d, c) => (c.Title, d.Sources.FirstOrDefault(x => c.SourceGid != null && OnlineStore.IdOf(x.Gid) == OnlineStore.IdOf(c.SourceGid))?.Title));

        public IDictionary<string, string> GetSourcesTitles(long treeId, IEnumerable<string> sourcesList) => Titles(treeId, sourcesList, d => d.Sources, x => OnlineStore.IdOf(x.Gid), (d, x) => x.Title);

        public IDictionary<string, string> GetRepositoriesTitles(long treeId, IEnumerable<string> repositoriesList) => Titles(treeId, repositoriesList, d => d.Repositories, x => OnlineStore.IdOf(x.Gid), (d, x) => x.Name);

        public IDictionary<string, string> GetMediasTitles(long treeId, IEnumerable<string> artifactList) => Titles(treeId, artifactList, d => d.Media, m => m.Mid, (d, m) => m.Caption ?? m.FileName);

        /// <summary>Ends the sync's last job (jobs run at once, so a finished one too) unless it failed already; a sync with no job gets an ended one.</summary>
        private static void EndJob(Guid syncId, string reason) => OnlineStore.Use(s =>
        {
            var job = s.Job(syncId);
            if (job != null && job.State != SyncState.Failed)
            {
                job.State = SyncState.Failed;
                job.Error = reason;
                s.Save();
            }
            else if (job == null && s.SyncRecord(syncId, out var tree) != null)
                s.RunJob(tree, j => throw new OperationCanceledException(reason), syncId);
        });

        public void AbortSync(Guid syncId) => EndJob(syncId, "The sync was aborted");

        public void CancelSync(Guid syncId) => EndJob(syncId, "The sync was cancelled");

        public SyncStatus CheckSyncStatus(Guid syncId) => OnlineStore.Use(s =>
        {
            var job = s.Job(syncId);
            if (job != null)
                return new SyncStatus { State = job.State, TreeId = job.TreeId, ErrorCode = job.State == SyncState.Failed ? 1 : 0, ErrorDetails = job.Error };
            s.SyncRecord(syncId, out var tree);
            return tree != null ? new SyncStatus { State = SyncState.Complete, TreeId = tree.Id }
                : new SyncStatus { State = SyncState.Failed, ErrorCode = 1, ErrorDetails = $"No sync job {syncId}" };
        });

        public void RemoveSync(Guid syncId, long treeId) => OnlineStore.Use(s =>
        {
            var tree = s.Find(treeId);
            if (tree != null && tree.Syncs.RemoveAll(x => x.SyncId == syncId || (syncId == Guid.Empty && x.OnThisMachine())) > 0)
                s.Save();
        });

        public void RemoveTree(long treeId) => OnlineStore.Use(s =>
        {
            if (s.Find(treeId) != null)
                s.RemoveTree(s.Own(treeId));
        });

        public bool UnlinkTrees(string projectName, string treeName, bool deleteOnline) => OnlineStore.Use(s =>
        {
            // Of the user's trees of that name, the one this machine synced last (the first of them when none is linked here).
            var tree = s.OwnTrees.Where(t => t.Name == treeName).OrderByDescending(t => t.Syncs.Where(x => x.OnThisMachine()).Max(x => (DateTime?)x.LastSync)).FirstOrDefault();
            if (tree != null && deleteOnline)
                s.RemoveTree(tree);
            return tree != null;
        });

        /// <summary>Starts this machine's link to the tree again from lastSync, under a new sync id.</summary>
        public Guid ResetSync(long treeId, DateTime lastSync) => OnlineStore.Use(s =>
        {
            var id = Guid.NewGuid();
            OnlineStore.Link(s.Own(treeId), id, lastSync);
            s.Save();
            return id;
        });

        public AuthorizationType GetUploadAuthorization() => OnlineStore.Use(s =>
        {
            var fileId = s.CheckUser(Guid.NewGuid().ToString("N"));
            return new AuthorizationType { FileID = fileId, Endpoint = new EndpointType { Location = s.UploadLocation(fileId) } };
        });

        public string GetDownloadUrl(Guid monitorId) => OnlineStore.Use(s =>
        {
            var job = s.Job(monitorId);
            if (job?.File == null || job.State != SyncState.Complete)
                throw new InvalidOperationException($"Sync job {monitorId} has no file to download");
            return s.Url(job.File);
        });

        /// <summary>Builds a new tree from the uploaded project file; the job id is the new sync id of this machine.</summary>
        public Guid FinalizeSyncImport(string fileId, string fileName, string projectName, string treeName, int treeRights, bool excludeInSearch) => OnlineStore.Use(s =>
        {
            var project = s.ReadUpload(fileId);
            var tree = s.CreateTree(string.IsNullOrEmpty(treeName) ? project.Name : treeName, s.NextStamp());
            s.Save(tree);
            return s.RunJob(tree, job =>
            {
                job.Keys[0] = tree.Syncs[0].SyncId;
                try
                {
                    return s.WriteProject(s.Import(tree, project, true), job);
                }
                catch (Exception)
                {
                    s.RemoveTree(tree);
                    throw;
                }
            });
        });

        /// <summary>The import job's status; an upload made through tree requests has none, so its tree is the one it created.</summary>
        public SyncStatus EndSyncImport(Guid syncId) => OnlineStore.Use(s => s.Job(syncId) == null && s.SyncRecord(syncId, out _) == null
            ? new SyncStatus { State = SyncState.Complete, TreeId = s.Own(0).Id } : CheckSyncStatus(syncId));

        private static Guid Export(Guid syncId, bool full, bool idsOnly) => OnlineStore.Use(s =>
        {
            var record = s.SyncRecord(syncId, out var tree);
            var since = full || idsOnly ? (DateTime?)null : record?.LastSync;
            return s.RunJob(tree, job => s.Export(s.Own(tree?.Id ?? throw new KeyNotFoundException($"No sync {syncId}")), job, since, SchemaType.Incremental, idsOnly),
                idsOnly ? syncId : Guid.Empty);
        });

        public Guid BeginIncrementalSync(Guid syncId, string projectName) => Export(syncId, false, false);

        public Guid BeginFullIncrementalSync(Guid syncId, string projectName) => Export(syncId, true, false);

        public void BeginExportIds(Guid syncId, string filename) => Export(syncId, true, true);

        public SyncStatus EndIncrementalSync(Guid syncId) => OnlineStore.Use(s =>
        {
            var record = s.SyncRecord(syncId, out var tree);
            if (record == null)
                return new SyncStatus { State = SyncState.Failed, ErrorCode = 1, ErrorDetails = $"No sync {syncId}" };
            record.LastSync = tree.Modified;
            s.Save();
            return new SyncStatus { State = SyncState.Complete, TreeId = tree.Id };
        });

        private static void ImportChanges(string storeId, Guid syncId, Guid fileId, bool apply) => OnlineStore.Use(s =>
        {
            s.SyncRecord(syncId, out var tree);
            tree = tree ?? s.Own(0);
            s.RunJob(tree, job =>
            {
                var project = s.ReadUpload(storeId);
                return apply ? s.WriteProject(s.Import(s.Own(tree.Id), project, false), job) : null;
            }, syncId, fileId);
        });

        public void FinalizeIncrementalValidate(string storeId, Guid syncId) => ImportChanges(storeId, syncId, Guid.Empty, false);

        public void FinalizeIncrementalSync(string storeId, string fileName, Guid syncId, Guid fileId) => ImportChanges(storeId, syncId, fileId, true);

        /// <summary>A download links this machine to the tree: the job id is its new sync id.</summary>
        public Guid BeginSyncExport(long treeId, string treeName) => OnlineStore.Use(s =>
        {
            var tree = s.Own(treeId);
            var id = s.RunJob(tree, job => s.Export(tree, job, null, SchemaType.API3, false));
            OnlineStore.Link(tree, id, tree.Modified);
            s.Save();
            return id;
        });

        public void EndSyncExport(Guid syncId) => EndIncrementalSync(syncId);

        /// <summary>Attaches the uploaded project's media to the tree; the job's file is the project with their online ids.</summary>
        public Guid FinalizeMediaSync(string fileId, string fileName, long treeId) => OnlineStore.Use(s =>
        {
            var tree = s.Own(treeId);
            return s.RunJob(tree, job => s.WriteProject(s.Import(tree, s.ReadUpload(fileId), false), job));
        });

        public void EndMediaSync(Guid syncId) => OnlineStore.Use(s =>
        {
            var job = s.Job(syncId);
            if (job?.File != null)
            {
                File.Delete(job.File);
                job.File = null;
                s.Save();
            }
        });

        public void StartGetCommonTreeInfoForTreeList(int countElements)
        {
            pageSize = countElements > 0 ? countElements : 20;
            pagePosition = 0;
            pageTotal = ListMemberTrees().Count();
        }

        public List<MemberTreeAttributes> GetCommonTreeInfoForTreeList()
        {
            var page = ListMemberTrees().Skip(pagePosition).Take(pageSize).ToList();
            pagePosition += page.Count;
            if (page.Count == 0)
                pagePosition = pageTotal;
            return page;
        }

        /// <summary>The trees of other owners that are shared with this user.</summary>
        public List<MemberTreeAttributes> GetCommonTreeInfoForSharedTreeList() => OnlineStore.Use(s => s.SharedTrees.Select(Attributes).ToList());

        public bool IsLastCommonTreeInfoForTreeList() => pagePosition >= pageTotal;

        public void UpdateTreeInfoForTreeListByTreeInfo(ref MemberTreeAttributes resultTree, Action<MemberTreeAttributes> updateTreeInfo)
        {
            resultTree = GetTreeAttributes(resultTree.TreeId, true);
            updateTreeInfo?.Invoke(resultTree);
        }

        public void UpdateTreeInfoWithInviteesAndRootGid(ref MemberTreeAttributes resultTree, Action<MemberTreeAttributes> updateTreeInfo) =>
            UpdateTreeInfoForTreeListByTreeInfo(ref resultTree, updateTreeInfo);

        public int GetUpdateInterval() => UpdateInterval;

        public bool AuthorizeSync(SyncOperation operation) => FTMSecurity.IsLoggedIn && IsSyncAvailable;

        public void Dispose()
        {
            lock (cache)
                cache.Clear();
        }
    }
}
