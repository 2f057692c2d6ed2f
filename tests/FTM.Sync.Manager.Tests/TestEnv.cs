using System;
using System.IO;
using FTM.Data;
using FTM.Shared;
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
            TreeFile = Path.Combine(Root, "tree.ftm");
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

        public void Dispose()
        {
            Manager?.Dispose();
            Manager = null;
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
