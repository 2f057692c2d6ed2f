using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using FTM.Data;
using FTM.Shared;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using WebServiceProxies;
using WebServiceProxies.API3.ServiceProvider;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTM.Sync.Manager.Tests
{
    /// <summary>
    /// One test's surroundings: own folders for the online store, application data and temp files,
    /// a signed-in user, a new tree file and a SyncManager, all removed on Dispose.
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        public const string User = "user-1";

        public string Root { get; }
        public string TreeFile { get; }
        public SyncManager Manager { get; private set; }
        public FTM.Data.DF.Sync.SyncManager TreeStore { get; }
        public DataManager TreeData { get; }
        public Guid ProjectId { get; } = Guid.NewGuid();

        public TestEnv(bool signedIn = true)
        {
            Root = Path.Combine(Path.GetTempPath(), "ftm-sync-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Settings.Default.OnlineStoreFolder = Path.Combine(Root, "online");
            Settings.Default.FtmApplicationDataFolder = Path.Combine(Root, "appdata");
            Settings.Default.SharedTempFolder = Path.Combine(Root, "temp");
            Settings.Default.OnlineUser = signedIn ? User : null;
            Settings.Default.SyncValidateState = FTM.Sync.Shared.SyncValidateState.NotSet;
            TreeFile = FileUtils.FtmTreeDataFilePath = Path.Combine(Root, "tree.ftm");
            TreeData = new DataManager(TreeFile);
            TreeStore = new FTM.Data.DF.Sync.SyncManager(TreeFile);
            Manager = new SyncManager();
        }

        /// <summary>Opens the tree's sync database, creating the Sync_ tables.</summary>
        public SyncManager Open(bool create = true)
        {
            Manager.OpenDatabase(TreeStore, ProjectId, create);
            return Manager;
        }

        /// <summary>Opens the sync database and records a new sync of the tree, as the host does before an upload.</summary>
        public SyncManager OpenNewSync()
        {
            Open().UpdateSyncState(ProjectId, "Smith family", 2, 1033);
            return Manager;
        }

        /// <summary>A copy of what the online store holds for a tree.</summary>
        internal static StoredTreeData Online(long treeId) => OnlineStore.Use(s => OnlineStore.Clone<StoredTreeData>(s.Data(s.Find(treeId))));

        /// <summary>Sends a change online as another program would; it must be accepted.</summary>
        public static UpdateContainerResponse Send(Container container)
        {
            var response = new UpdateContainerProvider(new API3UpdateContainerRequest { Container = container }).SendRequest();
            Assert.Empty(response.Errors);
            return response;
        }

        /// <summary>Creates an empty online tree of a user (the test user by default) and signs the test user in again.</summary>
        internal static StoredTree CreateOnlineTree(string name, string user = User)
        {
            Settings.Default.OnlineUser = user;
            var tree = OnlineStore.Use(s =>
            {
                var created = s.CreateTree(name, s.NextStamp());
                s.Save(created);
                return created;
            });
            Settings.Default.OnlineUser = User;
            return tree;
        }

        /// <summary>The manager's timer that looks for online changes.</summary>
        public static System.Timers.Timer ChangesTimer =>
            (System.Timers.Timer)typeof(SyncManager).GetField("_changesTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Starts a background job and waits (bounded) for the manager's event that reports its end.</summary>
        public static T Await<T>(Action<EventHandler<EventArgs<T>>> subscribe, Action start)
        {
            var done = new TaskCompletionSource<T>();
            subscribe((o, e) => done.TrySetResult(e.Data));
            start();
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "the job did not report its end");
            return done.Task.Result;
        }

        public void Dispose()
        {
            Manager?.Dispose();
            Manager = null;
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
