/*
 * Tests that drive the sync manager through TestEnv, which gives each test its own folders, tree
 * file and SyncManager. They cover the app settings the manager reads at construction, its dispose
 * path, and creating, closing and deleting the Sync_ tables in the tree file. They also cover the
 * current and restore state rows, the settings row, the edit lock and the unsupported-media list.
 * Static state is shared between tests: SyncManager.Instance, Settings.Default, the shared temp
 * folder and the host's config file. Test parallelization is turned off for the assembly, so these
 * do not interfere. Most calls need env.Open first; the static SyncManager helpers work on a
 * closed file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text.Json;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Shared;
using Xunit;

namespace FTM.Sync.Manager.Tests
{
    /// <summary>Jobs 1-4: the manager's life, the tree's sync database, the state record and the settings.</summary>
    public class StateAndSettingsTests
    {
        /// <summary>
        /// Fixed UTC instant, so times that go through the state record can be compared exactly,
        /// Kind included.
        /// </summary>
        private static readonly DateTime Modified = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        [Fact]
        public void ManagerReadsAppSettingsReachesServiceAndStopsOnDispose()
        {
            // The settings are written before TestEnv builds its SyncManager, because the
            // constructor reads them. "False" with a capital F must still parse as false.
            WithAppSettings(() =>
            {
                using (var env = new TestEnv())
                {
                    var manager = env.Open();
                    Assert.True(manager.DoValidation);
                    Assert.False(manager.DeleteFiles);
                    Assert.True(manager.IsSyncAvailable);
                    Assert.Same(manager, SyncManager.Instance);
                    // Opening the database starts the static timer that looks for online changes.
                    Assert.True(TestEnv.ChangesTimer?.Enabled);

                    // env.Dispose calls Dispose on this same manager again afterwards.
                    manager.Dispose();

                    // Dispose closes the database, drops the service, clears the static timer
                    // field and clears Instance.
                    Assert.False(manager.IsSyncDataBaseExists());
                    Assert.Null(manager.Service);
                    Assert.Null(TestEnv.ChangesTimer);
                    Assert.Null(SyncManager.Instance);
                }
            }, ("ValidateSyncData", "true"), ("DeleteTempFiles", "False"));
        }

        [Theory]
        [InlineData("ValidateSyncData")]
        [InlineData("DeleteTempFiles")]
        public void AppSettingNeitherTrueNorFalseStopsTheConstructor(string key)
        {
            using (var env = new TestEnv())
            {
                // "yes" is neither true nor false, so reading the setting throws before the new
                // manager replaces Instance; the next line checks this.
                WithAppSettings(() => Assert.Throws<FormatException>(() => new SyncManager()), (key, "yes"));
                Assert.Same(env.Manager, SyncManager.Instance);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OpensClosesAndDeletesTheTreeSyncDatabase(bool removeSync)
        {
            using (var env = new TestEnv())
            {
                var manager = env.Open();
                Assert.True(manager.IsSyncDataBaseExists());
                Assert.Contains(env.TreeFile, manager.GetConnectionString());

                var tree = TestEnv.CreateOnlineTree("Smith");
                // The state goes both into the tree's state row and into the incremental project
                // list, so DeleteDatabase has to clear both.
                var state = new FtmSyncState { FtmId = env.ProjectId, SyncId = tree.Syncs[0].SyncId, TreeId = tree.Id, TreeName = "Smith", TaskType = SyncType.Upload };
                manager.SetSyncState(state);
                using (var incremental = new SyncProjects(false))
                    incremental.UpdateProject(state);
                string temp = FileUtils.SharedTempDirectory;
                // Names starting with the project id, the sync id or the tree id followed by an
                // underscore, and any name ending in _ftmdata.zip, are expected to go. The tree id
                // must match up to the underscore: with id 12, "12_c.zip" goes but "129_e.zip" in
                // kept must stay.
                string[] gone = { $"{state.FtmId}a.zip", $"{state.SyncId}b.xml", $"{tree.Id}_c.zip", $"{tree.Id}_d.xml", "x_ftmdata.zip" };
                string[] kept = { $"{tree.Id}9_e.zip", "other.zip" };
                foreach (var name in gone)
                    File.WriteAllText(Path.Combine(temp, name), "");
                foreach (var name in kept)
                    File.WriteAllText(Path.Combine(temp, name), "");

                manager.CloseDatabase();
                Assert.False(manager.IsSyncDataBaseExists());
                // Once the database is closed, the static reader opens the file itself; false asks
                // for the normal row, not the restore row.
                Assert.Equal(tree.Id, SyncManager.GetCurrentState(env.TreeFile, false).TreeId);

                // The tables already exist, so this reopens without creating them.
                env.Open(false);
                // The default path also removes the online sync entry, so Syncs ends with 0
                // entries. Passing false leaves it at 1, as asserted below.
                if (removeSync)
                    manager.DeleteDatabase(env.TreeFile, state);
                else
                    manager.DeleteDatabase(env.TreeFile, state, false);

                Assert.False(manager.IsSyncDataBaseExists());
                Assert.Equal(0, SyncTableCount(env));
                Assert.Null(SyncManager.GetCurrentState(env.TreeFile, false));
                // Deleting resets the shared validation flag to Unknown.
                Assert.Equal(SyncValidateState.Unknown, Settings.Default.SyncValidateState);
                var attributes = manager.GetSyncAttributes(tree.Id, true);
                Assert.Equal(tree.Id, attributes.TreeId);
                Assert.Equal(removeSync ? 0 : 1, attributes.Syncs.Length);
                Assert.All(gone, name => Assert.False(File.Exists(Path.Combine(temp, name)), name));
                Assert.All(kept, name => Assert.True(File.Exists(Path.Combine(temp, name)), name));
                // The project must be gone from both the bulk (true) and the incremental (false)
                // lists.
                using (var bulk = new SyncProjects(true))
                    Assert.Null(bulk.FindProject(tree.Id));
                using (var incremental = new SyncProjects(false))
                    Assert.Null(incremental.FindProject(tree.Id));

                env.Open();
                manager.CloseDatabase();
                // The static remover works on a closed file, so the database is closed first.
                SyncManager.RemoveSyncTables(env.TreeFile);
                Assert.Equal(0, SyncTableCount(env));
            }
        }

        [Fact]
        public void FileWithoutSyncTablesGetsNoneAndGivesEmptyAnswers()
        {
            using (var env = new TestEnv())
            {
                // A new tree file opened with create false gets no Sync_ tables.
                var manager = env.Open(false);

                Assert.False(manager.IsSyncDataBaseExists());
                Assert.Equal(0, SyncTableCount(env));
                Assert.Null(manager.GetCurrentState());
                Assert.Null(SyncManager.GetCurrentState(env.TreeFile, false));
                Assert.True(File.Exists(env.TreeFile));
                manager.SetSetting(new FtmSyncSetting { AutoUpdate = true });
                // With no tables the setting is not stored, so reading back gives the default
                // false.
                Assert.False(manager.GetSettings().AutoUpdate);
                Assert.Throws<ApplicationException>(() => manager.UpdateSyncState(env.ProjectId, "Smith", 2, 1033));

                string missing = Path.Combine(env.Root, "missing.ftm");
                var replaced = manager.Provider;
                // Opening on a path that does not exist drops the previous provider and does not
                // create the file.
                manager.OpenDatabase(new FTM.Data.DF.Sync.SyncManager(missing), env.ProjectId, false);
                Assert.False(replaced.IsDataAvailable);
                Assert.False(manager.IsSyncDataBaseExists());
                Assert.False(File.Exists(missing));
            }
        }

        [Fact]
        public void StateRecordIsWrittenAndReadBack()
        {
            using (var env = new TestEnv())
            {
                var manager = env.Open();
                // Rights 2 and locale 1033 are recorded, and the row is marked as syncing.
                manager.UpdateSyncState(env.ProjectId, "Smith", 2, 1033);
                var state = manager.GetCurrentState();
                Assert.True(state.IsSyncing);
                Assert.Equal(1033, state.LocaleId);

                var tree = TestEnv.CreateOnlineTree("Smith");
                // Writing a full state with a tree id ends the syncing flag, sets the hints step,
                // marks validation Valid and adds the project to the bulk list.
                manager.SetSyncState(new FtmSyncState { FtmId = env.ProjectId, TreeId = tree.Id, TreeName = "Smith online", TreeRights = 2, LocaleId = 1033, TreeModified = Modified, LastSync = Modified, TaskType = SyncType.Download });
                state = manager.GetCurrentState();
                Assert.Equal((tree.Id, "Smith online", Modified, false), (state.TreeId, state.TreeName, state.TreeModified, state.IsSyncing));
                Assert.Equal(HintsSyncState.FilePersonPreStepUpdate, state.HintsSyncState);
                Assert.Equal(SyncValidateState.Valid, Settings.Default.SyncValidateState);
                using (var bulk = new SyncProjects(true))
                    Assert.Equal(env.ProjectId, bulk.FindProject(tree.Id).FtmId);

                using (var incremental = new SyncProjects(false))
                    incremental.UpdateProject(state);
                manager.UpdateStateBeginIncremental();
                using (var incremental = new SyncProjects(false))
                    Assert.True(incremental.FindProject(env.ProjectId).IsSyncing);

                manager.UpdateState(new SyncStatus { State = SyncState.Failed, ErrorCode = 7, ErrorDetails = "broken" });
                state = manager.GetCurrentState();
                Assert.Equal((SyncState.Failed, 7, "broken"), (state.Status.State, state.Status.ErrorCode, state.Status.ErrorDetails));

                var end = Modified.AddHours(1);
                // Passing true copies the start, end, modified and last-sync times as well as the
                // status, as checked next.
                manager.UpdateFtmState(new FtmSyncState { Status = new SyncStatus { State = SyncState.Synchronized }, TreeId = tree.Id, SyncStart = Modified, SyncEnd = end, TreeModified = end, LastSync = end }, true);
                state = manager.GetCurrentState();
                Assert.Equal((SyncState.Synchronized, Modified, end, end, end), (state.Status.State, state.SyncStart, state.SyncEnd, state.TreeModified, state.LastSync));

                var online = manager.GetSyncAttributes(tree.Id, true).DateModified;
                // The modified time is taken from the online tree's attributes, not from the state
                // passed in.
                manager.UpdateOnlineTreeModified(state);
                Assert.Equal(online, manager.GetCurrentState().TreeModified);

                var imported = Modified.AddDays(3);
                // The import time goes into both the state row and the bulk project entry.
                manager.ImportOnlineDataComplete(imported);
                Assert.Equal(imported, manager.GetCurrentState().TreeModified);
                using (var bulk = new SyncProjects(true))
                    Assert.Equal(imported, bulk.FindProject(tree.Id).TreeModified);

                state = manager.GetCurrentState();
                manager.CloseDatabase();
                var closed = SyncManager.GetCurrentState(env.TreeFile, false);
                // Comparing the JSON checks that the closed-file reader returns every public
                // property the open manager does.
                Assert.Equal(JsonSerializer.Serialize(state), JsonSerializer.Serialize(closed));
            }
        }

        [Fact]
        public void RestoreRowIsMadeReadAndRemoved()
        {
            using (var env = new TestEnv())
            {
                var manager = env.Open();
                // A random id, so the next assertions show which id the restore row takes.
                manager.UpdateSyncState(Guid.NewGuid(), "Smith", 2, 1033);

                // The normal row becomes the restore row, so the normal read gives null. The
                // restore row carries the open project's id, not the one just written.
                Assert.True(manager.SetStateToRestoreState());
                Assert.Null(manager.GetCurrentState());
                Assert.Equal(env.ProjectId, manager.GetCurrentState(true).FtmId);
                Assert.True(manager.RemoveRestoreStateEntry());
                Assert.Null(manager.GetCurrentState(true));

                manager.UpdateSyncState(env.ProjectId, "Smith", 2, 1033);
                manager.CloseDatabase();
                var restoredId = Guid.NewGuid();
                // On a closed file the static call turns the state row into a restore row with the
                // new id. For a file that does not exist it returns false.
                Assert.True(SyncManager.UpdateForSyncFilesRestore(env.TreeFile, restoredId));
                Assert.False(SyncManager.UpdateForSyncFilesRestore(Path.Combine(env.Root, "missing.ftm"), restoredId));
                Assert.Null(SyncManager.GetCurrentState(env.TreeFile, false));
                Assert.Equal(restoredId, SyncManager.GetCurrentState(env.TreeFile, true).FtmId);
                env.Open(false);
                // After reopening, the restore row keeps the tree name from the earlier state and
                // has the new id.
                Assert.Equal(("Smith", restoredId), (manager.GetCurrentState(true).TreeName, manager.GetCurrentState(true).FtmId));
            }
        }

        [Fact]
        public void SettingsEditLockAndUnsupportedMediaRoundTrip()
        {
            using (var env = new TestEnv())
            {
                var manager = env.Open();
                var all = new FtmSyncSetting
                {
                    AutoUpdate = true, IncludePrivateFacts = true, IncludePrivateNotes = true, IsRunningInPortableMode = true, WasMigratedFrom2012 = true,
                    CustomMachineName = "a", LastFtmFilePath = "b", LastOpenedOnMachine = "c", TemporaryImageMediaID = "d",
                    StartUpdateByAncServerTime = "e", CrashUpdateByAncServerTime = "f", FTMSyncID = "g", SyncErrorLogID = "h"
                };
                // An empty row is written first, so the full write below has to overwrite an
                // existing row rather than insert one.
                manager.SetSetting(new FtmSyncSetting());
                manager.SetSetting(all);
                Assert.Equal(JsonSerializer.Serialize(all), JsonSerializer.Serialize(manager.GetSettings()));

                // The path is upper-cased yet still counts as the most recent version, so the path
                // comparison ignores case.
                manager.SetEditLockState(new SyncEditLockState { MostRecenbtVersionMachine = Environment.MachineName, MostRecentVersionFilePath = env.TreeFile.ToUpperInvariant() });
                var lockState = manager.GetEditLockState(0);
                Assert.True(lockState.IsSameMachine && lockState.IsMostRecentVersion);
                manager.SetEditLockState(new SyncEditLockState { MostRecenbtVersionMachine = "other-machine", MostRecentVersionFilePath = env.TreeFile });
                lockState = manager.GetEditLockState(0);
                Assert.False(lockState.IsSameMachine || lockState.IsMostRecentVersion);
                Assert.Equal(("other-machine", env.TreeFile), (lockState.MostRecenbtVersionMachine, lockState.MostRecentVersionFilePath));
                // Writing the edit lock leaves the other settings, such as FTMSyncID, as they
                // were.
                Assert.Equal("g", manager.GetSettings().FTMSyncID);

                Assert.False(manager.IsMediaUnsupported(7));
                // The list is kept per media id: ignoring 7 does not mark 8, and removing 7 clears
                // it again.
                manager.IgnoreUnsupportedMedia(7);
                Assert.True(manager.IsMediaUnsupported(7));
                Assert.False(manager.IsMediaUnsupported(8));
                manager.RemoveFromUnsupportedList(7);
                Assert.False(manager.IsMediaUnsupported(7));
            }
        }

        /// <summary>
        /// Counts tables whose names start with "Sync_". The underscore is escaped with '$' because
        /// LIKE would otherwise read it as any single character. SQLite returns count(*) as a boxed
        /// long.
        /// </summary>
        private static long SyncTableCount(TestEnv env) => (long)SampleTree.Sql(env, "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name LIKE 'Sync$_%' ESCAPE '$'");

        /// <summary>Runs the body with the app settings set in the test host's configuration file, then puts the file back.</summary>
        private static void WithAppSettings(Action body, params (string Key, string Value)[] values)
        {
            // This is the test host's own exe config file, which ConfigurationManager.AppSettings
            // reads.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The original text is kept, or its absence noted, so the finally block can restore
            // the file exactly.
            bool existed = File.Exists(config.FilePath);
            string original = existed ? File.ReadAllText(config.FilePath) : null;
            try
            {
                foreach (var (key, value) in values)
                {
                    // Removing first means the key ends up holding only the new value, even if the
                    // file already had it.
                    config.AppSettings.Settings.Remove(key);
                    config.AppSettings.Settings.Add(key, value);
                }
                config.Save(ConfigurationSaveMode.Modified);
                // Without the refresh, ConfigurationManager would keep serving the cached
                // appSettings section and the constructor would not see the new values.
                ConfigurationManager.RefreshSection("appSettings");
                body();
            }
            finally
            {
                // The file is restored even when the body throws, and the section is refreshed
                // again so later tests read the original settings.
                if (existed)
                    File.WriteAllText(config.FilePath, original);
                else
                    File.Delete(config.FilePath);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
