using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FTM.Connectivity;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Shared;
using Sync.ATM3;
using Sync.ATM3.Model;
using WebServiceProxies;
using Xunit;
using Us = Sync.ATM3.Model.EntityBase.UsEnum;

namespace FTM.Sync.Manager.Tests
{
    /// <summary>Jobs 5, 6, 15, 16, 17: SyncManager's calls to the online service.</summary>
    public class OnlineServiceTests
    {
        private const string OtherUser = "user-2";

        /// <summary>Uploads the sample tree through the manager; the tree file is then linked to it.</summary>
        private static FtmSyncState Upload(TestEnv env)
        {
            SampleTree.Upload(env);
            return env.Manager.GetCurrentState();
        }

        private static void RenameOnline(long treeId, string name) =>
            TestEnv.Send(new Container { Trees = { new Tree { Gid = GidHelper.GenerateTreeGID(treeId), Us = Us.E, Name = name } } });

        private static SyncAttributes MachineRecord(SyncManager manager, long treeId) =>
            manager.GetSyncAttributes(treeId, true).Syncs.SingleOrDefault(s => s.MachineName == MyContext.Current.MachineName);

        private static (SyncValidateState, SyncValidateErrorType) Validation() => (Settings.Default.SyncValidateState, Settings.Default.SyncValidateError);

        private static (SyncState, string) Status(SyncManager manager, Guid id) => (manager.CheckStatus(id).State, manager.CheckStatus(id).ErrorDetails);

        private static bool InStores(long treeId)
        {
            using (var bulk = new SyncProjects(true))
            using (var incremental = new SyncProjects(false))
                return bulk.FindProject(treeId) != null || incremental.FindProject(treeId) != null;
        }

        [Fact]
        public void TreeInformationComesFromTheStore()
        {
            using (var env = new TestEnv())
            {
                var tree = Upload(env).TreeId;
                var manager = env.Manager;
                var second = TestEnv.CreateOnlineTree("Jones family").Id;
                TestEnv.CreateOnlineTree("Other family", OtherUser);
                var shared = TestEnv.CreateOnlineTree("Shared family", OtherUser).Id;
                OnlineStore.Use(s => { s.Find(shared).SharedWith.Add(TestEnv.User); s.Save(); });
                Assert.Equal(new[] { shared }, manager.GetCommonTreeInfoForSharedTreeList().Select(t => t.TreeId));

                var own = manager.ListMemberTrees().ToList();
                Assert.Equal(new[] { "Smith family", "Jones family" }, own.Select(t => t.Name));
                manager.StartGetCommonTreeInfoForTreeList(1);
                var paged = new List<MemberTreeAttributes>();
                while (!manager.IsLastCommonTreeInfoForTreeList())
                    paged.AddRange(manager.GetCommonTreeInfoForTreeList());
                Assert.Equal(new[] { tree, second }, paged.Select(t => t.TreeId));
                Assert.Equal(own.Select(t => t.TreeId), manager.ListMemberTreesFullData(null).Select(t => t.TreeId));

                var attributes = manager.GetTreeAttributes(tree);
                Assert.Equal(("Smith family", TestEnv.User, tree), (attributes.Name, attributes.TreeOwnerId, attributes.TreeId));
                Assert.Equal(attributes.DateModified, manager.GetCurrentState().TreeModified);
                Assert.NotNull(manager.GetSyncRecordForMachine(manager.GetSyncAttributes(tree)));
                Assert.Equal(0, manager.GetTreeAttributes(tree + 100).TreeId);
                Assert.Null(manager.GetSyncRecordForMachine(manager.GetSyncAttributes(tree + 100)));

                RenameOnline(tree, "Smith tree");
                MemberTreeAttributes seen = null;
                manager.UpdateTreeInfoWithInviteesAndRootGid(ref attributes, t => seen = t);
                Assert.Equal("Smith tree", attributes.Name);
                Assert.Same(attributes, seen);
                Assert.True(attributes.DateModified > manager.GetCurrentState().TreeModified);

                var john = manager.GetPersonAmtId(1);
                Assert.Equal(new Dictionary<string, string> { [john] = "John Smith" }, manager.GetTreePeopleNames(tree, new[] { john, "999" }));
                var source = manager.GetSourceAmtId(1);
                Assert.Equal("Parish register", manager.GetSourcesTitles(tree, new[] { source })[source]);
                var repository = manager.GetRepositoryAmtId(1);
                Assert.Equal("City Archive", manager.GetRepositoriesTitles(tree, new[] { repository })[repository]);
                var citation = manager.GetCitationAmtId(SampleTree.CitationClientId);
                Assert.Equal(("Baptisms 1930", "Parish register"), manager.GetCitationsTitles(tree, new[] { citation })[citation]);
                var media = manager.GetArtifactAmtIdByFtmId(SampleTree.MediaId);
                Assert.Equal("Portrait", manager.GetMediasTitles(tree, new[] { media })[media]);
            }
        }

        [Theory]
        [InlineData("", "vm", true, true, 1)]
        [InlineData("", "other", false, false, -1)]
        [InlineData("", "other", true, false, 0)]
        [InlineData("", "other", false, true, 1)]
        public void SyncRecordForMachinePrefersThisMachine(string first, string second, bool forceBlank, bool forceAny, int expected)
        {
            using (var env = new TestEnv())
            {
                var records = new[] { first, second }.Select(n => new SyncAttributes { MachineName = n == "vm" ? MyContext.Current.MachineName.ToUpperInvariant() : n, SyncId = Guid.NewGuid() }).ToArray();
                Assert.Equal(expected < 0 ? null : records[expected],
                    env.Manager.GetSyncRecordForMachine(new MemberTreeAttributes { TreeId = 1, Syncs = records }, forceBlank, forceAny));
            }
        }

        [Theory]
        [InlineData("owner", SyncValidateState.Valid, SyncValidateErrorType.Success)]
        [InlineData("removed", SyncValidateState.Invalid, SyncValidateErrorType.TreeIdNotFound)]
        [InlineData("other", SyncValidateState.Invalid, SyncValidateErrorType.Unauthorized)]
        public void ValidatesLinkAsTreeAndOwnerSay(string tree, SyncValidateState expectedState, SyncValidateErrorType expectedError)
        {
            using (var env = new TestEnv())
            {
                var state = Upload(env);
                var manager = env.Manager;
                if (tree == "removed")
                    manager.RemoveTree(state.TreeId);
                if (tree == "other")
                {
                    state.TreeId = TestEnv.CreateOnlineTree("Other family", OtherUser).Id;
                    manager.SetSyncState(state, false);
                }
                Settings.Default.SyncValidateState = SyncValidateState.NotSet;
                manager.InitiateValidateSyncState();
                for (var i = 0; i < 500 && Validation() != (expectedState, expectedError); i++)
                    System.Threading.Thread.Sleep(20);
                System.Threading.Thread.Sleep(100);
                Assert.Equal((expectedState, expectedError), Validation());

                if (tree != "removed")
                {
                    manager.ValidateSyncStateForUser(manager.GetTreeAttributes(state.TreeId));
                    Assert.Equal(expectedState, Settings.Default.SyncValidateState);
                }
                Assert.True(manager.AuthorizeSync(SyncOperation.Upload));
            }
        }

        [Fact]
        public void ValidationWhenSignedOutFailsAsUnauthorized()
        {
            using (var env = new TestEnv())
            {
                Upload(env);
                var manager = env.Manager;
                Settings.Default.OnlineUser = null;
                Settings.Default.SyncValidateState = SyncValidateState.NotSet;
                manager.InitiateValidateSyncState();
                System.Threading.Thread.Sleep(200);
                Assert.Equal(SyncValidateState.NotSet, Settings.Default.SyncValidateState);

                manager.ValidateSyncState(null);
                Assert.Equal((SyncValidateState.Error, SyncValidateErrorType.Unauthorized), Validation());
                Assert.False(manager.AuthorizeSync(SyncOperation.Download));
                Assert.False(manager.IsAuthorizationFailed(new InvalidOperationException("Authorization failed.")));
            }
        }

        /// <summary>The change check cannot read the tree's attributes because the service fails.</summary>
        [Fact]
        public void ServiceFailureDuringTheChangeCheckMarksTheLinkInvalid()
        {
            using (var env = new TestEnv())
            {
                Upload(env);
                var manager = env.Manager;
                manager.ValidateSyncState(null);
                Assert.Equal(SyncValidateState.Valid, Settings.Default.SyncValidateState);
                Settings.Default.OnlineStoreFolder = Directory.CreateDirectory(Path.Combine(env.Root, "broken")).FullName;
                File.WriteAllText(Path.Combine(Settings.Default.OnlineStoreFolder, "index.json"), "{");

                manager.UpdateOnlineVersionHasChanges();

                Assert.Equal((SyncValidateState.Invalid, SyncValidateErrorType.Http), Validation());
            }
        }

        [Fact]
        public void OnlineChangeRaisesTreeChanged()
        {
            using (var env = new TestEnv())
            {
                var tree = Upload(env).TreeId;
                var manager = env.Manager;
                var raised = new List<FtmSyncState>();
                manager.TreeChanged += (o, e) => raised.Add(e.Data);
                // The change timer's tick, run at once instead of after its interval.
                var check = typeof(SyncManager).GetMethod("CheckOnlineChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                Action tick = () => check.Invoke(manager, new object[] { null, null });

                tick();
                tick();
                Assert.Single(raised);
                Assert.False(manager.OnlineVersionHasChanges);
                manager.UpdateOnlineVersionHasChanges();
                Assert.False(manager.OnlineVersionHasChanges);

                RenameOnline(tree, "Smith tree");
                tick();
                Assert.Equal(2, raised.Count);
                Assert.True(manager.OnlineVersionHasChanges);
                Assert.Equal("Smith tree", raised[1].TreeName);
                Assert.Equal("Smith tree", manager.GetOnlineState().TreeName);

                new SyncManager(true).Dispose();
                manager.HandleConnectivityChanged(this, new ConnectionStateChangedEventArgs(ConnectionState.Unavailable));
                Assert.False(TestEnv.ChangesTimer.Enabled);
                manager.HandleConnectivityChanged(this, new ConnectionStateChangedEventArgs(ConnectionState.Available));
                Assert.True(TestEnv.ChangesTimer.Enabled);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancelAndAbortEndTheServiceJob(bool abort)
        {
            using (var env = new TestEnv())
            {
                var state = Upload(env);
                var manager = env.Manager;
                var sync = MachineRecord(manager, state.TreeId).SyncId;
                var canceled = 0;
                manager.SyncCanceled += (o, e) => canceled++;
                void End(Guid? id)
                {
                    if (abort) { if (id == null) manager.AbortSync(); else manager.AbortSync(id.Value); }
                    else if (id == null) manager.CancelSync(); else manager.CancelSync(id.Value);
                }
                var reason = abort ? "The sync was aborted" : "The sync was cancelled";
                Assert.Equal(SyncState.Complete, manager.CheckStatus(sync).State);
                manager.UpdateSyncState(env.ProjectId, state.TreeName, 2, 1033);
                manager.UpdateFtmState(state);
                Assert.True(manager.GetCurrentState().IsSyncing);

                End(null);
                Assert.Equal((SyncState.Failed, reason), Status(manager, sync));
                Assert.True(manager.IncrementalSyncHasBeenAbortedOrCancelled);
                Assert.False(manager.GetCurrentState().IsSyncing);

                var other = manager.BeginFullIncrementalSync(sync, "Smith family");
                var job = manager.BeginIncrementalSync(sync, "Smith family");
                Assert.False(manager.IncrementalSyncHasBeenAbortedOrCancelled);
                End(job);
                Assert.Equal((SyncState.Failed, reason), Status(manager, job));
                manager.CancelSync(other);
                manager.AbortSync(other);
                Assert.Equal(SyncState.Complete, manager.CheckStatus(other).State);
                Assert.Equal(2, canceled);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UnlinkTreesRemovesOnlineLinkAndLocalSyncData(bool deleteOnline)
        {
            using (var env = new TestEnv())
            {
                var state = Upload(env);
                var manager = env.Manager;
                FtmSyncState changed = null;
                manager.TreeChanged += (o, e) => changed = e.Data;
                MyProject.Current.ExternalId = state.TreeId.ToString();
                Assert.True(InStores(state.TreeId));

                Assert.True(manager.UnlinkTrees(state, "Smith family", deleteOnline));
                Assert.Null(MyProject.Current.ExternalId);
                Assert.Equal(deleteOnline ? 0 : state.TreeId, manager.GetTreeAttributes(state.TreeId, true).TreeId);
                if (!deleteOnline)
                    Assert.Null(MachineRecord(manager, state.TreeId));
                Assert.Null(manager.GetCurrentState());
                Assert.False(InStores(state.TreeId));
                Assert.Equal(new DateTime(1970, 1, 1), changed.TreeModified);

                Assert.False(manager.UnlinkTrees(new FtmSyncState { TreeName = "No such tree" }, "Smith family"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UnlinkDeletesTheSameNamedTreeThisMachineSyncedLast(bool byAttributes)
        {
            using (var env = new TestEnv())
            {
                var older = TestEnv.CreateOnlineTree("Smith family").Id;
                var state = Upload(env);
                var manager = env.Manager;
                Assert.True(byAttributes ? manager.UnlinkTree(manager.GetTreeAttributes(state.TreeId, true), deleteOnline: true) : manager.UnlinkTrees(state, null, true));
                Assert.Equal(new[] { older }, manager.ListMemberTrees().Select(t => t.TreeId));
            }
        }

        [Fact]
        public void RemoveSyncWithNoTreeOpenRemovesThisMachinesRecord()
        {
            using (var env = new TestEnv())
            {
                var state = Upload(env);
                var manager = env.Manager;
                Assert.NotNull(MachineRecord(manager, state.TreeId));
                manager.CloseDatabase();

                manager.RemoveSync(state.TreeId);

                Assert.Null(MachineRecord(manager, state.TreeId));
                Assert.False(InStores(state.TreeId));
            }
        }

        [Fact]
        public void UnlinkTreeRemovesThisMachinesRecordOrTheTree()
        {
            using (var env = new TestEnv())
            {
                var state = Upload(env);
                var manager = env.Manager;
                Assert.NotEmpty(manager.GetPersonAmtId(1));

                var reset = manager.ResetSync(state.TreeId, DateTime.UtcNow);
                Assert.Equal(reset, MachineRecord(manager, state.TreeId).SyncId);
                manager.RemoveSync(state.TreeId);
                Assert.Null(MachineRecord(manager, state.TreeId));
                Assert.False(InStores(state.TreeId));
                Assert.Empty(manager.GetPersonAmtId(1));
                Assert.Equal(SyncValidateState.NotSynced, Settings.Default.SyncValidateState);

                manager.ResetSync(state.TreeId, DateTime.UtcNow);
                Assert.True(manager.UnlinkTree(manager.GetTreeAttributes(state.TreeId, true)));
                Assert.Null(MachineRecord(manager, state.TreeId));
                Assert.NotNull(manager.GetCurrentState());

                Assert.True(manager.UnlinkTree(manager.GetTreeAttributes(state.TreeId, true), deleteOnline: true));
                Assert.Equal(0, manager.GetTreeAttributes(state.TreeId, true).TreeId);
                Assert.Empty(manager.ListMemberTrees());
            }
        }
    }
}
