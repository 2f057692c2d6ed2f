/*
 * Controls tree synchronisation for SyncManager: it ends or cancels a running sync, passes tree
 * and sync queries and lifecycle calls on to syncService, unlinks a local project from an online
 * tree, polls the online tree for changes on a timer, and reads and writes project and mapping
 * files. Most public methods call syncService directly; some first cut a file name down to its
 * last path segment or reset the incremental-sync flags. Abort and cancel share
 * _incrementalSyncHasBeenAbortedOrCancelled, so a repeat call during one incremental sync only
 * logs, and each Begin*IncrementalSync call clears the flag again. The changes timer runs
 * CheckOnlineChanged, which pauses the timer, checks availability and validation state, publishes
 * through a volatile field whether the online tree is newer, and then restarts the timer.
 */
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using ProjectsData = FTM.Sync.Data.Project;

namespace FTM.Sync.Manager
{
    public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// This lock is static, so it is shared by every SyncManager instance. It guards
        /// unlinkingTree, which makes the private UnlinkTrees a single-runner: a call that overlaps
        /// one already in progress skips the removal and returns false.
        /// </summary>
        static readonly object unlinkingTreeLock = new object();
        static bool unlinkingTree = false;
        #region Sync States

        public void AbortSync(Guid syncId)
        {
            // A call reaches the service when no incremental sync is running, or when the running
            // one has not yet been aborted or cancelled. For example, a second abort during the
            // same incremental sync goes to the else branch and is only logged.
            if (!_isIncrementalSync || !_incrementalSyncHasBeenAbortedOrCancelled)
            {
                MakeSyncCancel();
                //Must make this sync-cancel call BEFORE the sync-abort call.
                //Otherwise the online tree members will be lost!

                syncService.AbortSync(syncId);
            }
            else
            {
                SyncLog.AddLogEntry("Redundant abort sync call");
            }
            // The syncing state is reset on both branches, so a call that was only logged still
            // clears it.
            if (this.dataProvider != null)
                this.dataProvider.ResetIsSyncingState();
        }
        public void AbortSync()
        {
            // The stored state carries no sync id; the task state adds this machine's one.
            var state = GetTaskState();
            AbortSync(state.SyncId);
        }

        public void CancelSync(Guid syncId)
        {
            if (!_isIncrementalSync || !_incrementalSyncHasBeenAbortedOrCancelled)
            {
                MakeSyncCancel();
                //Must make this sync-cancel call BEFORE the sync-abort call.
                //Otherwise the online tree members will be lost!

                syncService.CancelSync(syncId);
            }
            else
            {
                SyncLog.AddLogEntry("Redundant cancel sync call");
            }
            if (this.dataProvider != null)
                this.dataProvider.ResetIsSyncingState();
        }
        /// <summary>
        /// Works like the parameterless AbortSync: it takes the sync id from GetTaskState and hands
        /// it to the overload.
        /// </summary>
        public void CancelSync()
        {
            var state = GetTaskState();
            CancelSync(state.SyncId);
        }
        public bool IncrementalSyncHasBeenAbortedOrCancelled { get { return _incrementalSyncHasBeenAbortedOrCancelled; } }
        public event EventHandler SyncCanceled;
        /// <summary>
        /// The flag is set before SyncCanceled is raised, so handlers already see
        /// IncrementalSyncHasBeenAbortedOrCancelled as true. Because this method is public, calling
        /// it directly also turns later Abort or Cancel calls in the same incremental sync into
        /// logged no-ops.
        /// </summary>
        public void MakeSyncCancel()
        {
            _incrementalSyncHasBeenAbortedOrCancelled = true;
            if (SyncCanceled != null)
                SyncCanceled(this, new EventArgs());
        }

        #endregion



        #region Syncs Data


        /// <summary>
        /// An exact machine-name match returns at once, even after a fallback has been chosen.
        /// Otherwise the last qualifying record wins. Example: Syncs = [PC1, "", PC2] on machine
        /// PC3 gives the blank record with forceMatchBlankMachineName and PC2 with
        /// forceMatchAnyMachineName. Without either flag, the result is null.
        /// </summary>
        public SyncAttributes GetSyncRecordForMachine(MemberTreeAttributes tree,
            bool forceMatchBlankMachineName = false, bool forceMatchAnyMachineName = false)
        {
            if (tree == null || tree.Syncs == null || tree.Syncs.Length == 0)
            {
                return null;
            }

            var state = GetCurrentState();

            // If exact machine name found, return it.
            // else, if ForceMatchBlankMachineName is true, return the empty machine name,
            // else, if ForceMatchAnyMachineName is true, return the first we can find. 
            // else, return null

            SyncAttributes blankMachineName = null;
            foreach (var sync in tree.Syncs)
            {
                // The comparison ignores case under the invariant culture, so "pc1" matches "PC1".
                if (sync.MachineName.Equals(MyContext.Current.MachineName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return sync;
                }
                if (forceMatchBlankMachineName && String.IsNullOrEmpty(sync.MachineName))
                {
                    blankMachineName = sync;
                }
                else if (forceMatchAnyMachineName)
                {
                    blankMachineName = sync;
                }
            }

            return blankMachineName;
        }

        public IEnumerable<MemberTreeAttributes> ListMemberTreesFullData(Action<List<MemberTreeAttributes>> addTreesPortion)
        {
            return syncService.ListMemberTreesFullData(addTreesPortion);
        }

        public IEnumerable<MemberTreeAttributes> ListMemberTrees()
        {
            return syncService.ListMemberTrees();
        }

        public MemberTreeAttributes GetTreeAttributes(long treeId, bool forceGet = false)
        {
            return syncService.GetTreeAttributes(treeId, forceGet);
        }

        public IDictionary<string, string> GetTreePeopleNames(long treeId, IEnumerable<string> amtIds)
        {
            return syncService.GetTreePeopleNames(treeId, amtIds);
        }

        public IDictionary<string, (string, string)> GetCitationsTitles(long treeId, IEnumerable<string> citationsList)
        {
            return syncService.GetCitationsTitles(treeId, citationsList);
        }

        public IDictionary<string, string> GetSourcesTitles(long treeId, IEnumerable<string> sourcesList)
        {
            return syncService.GetSourcesTitles(treeId, sourcesList);
        }

        public IDictionary<string, string> GetRepositoriesTitles(long treeId, IEnumerable<string> repositoriesList)
        {
            return syncService.GetRepositoriesTitles(treeId, repositoriesList);
        }

        public IDictionary<string, string> GetMediasTitles(long treeId, IEnumerable<string> artifactList)
        {
            return syncService.GetMediasTitles(treeId, artifactList);
        }

        public MemberTreeAttributes GetTreeAttributesCached(long treeId)
        {
            return syncService.GetTreeAttributesCached(treeId);
        }

        public MemberTreeAttributes GetSyncAttributes(long treeId, bool forceGet = false)
        {
            return syncService.GetSyncAttributes(treeId, forceGet);
        }

        /// <summary>
        /// When there is no current state, Guid.Empty is sent as the sync id. The project is
        /// removed from both SyncProjects stores, the one opened with true and the one opened with
        /// false. The state is then read again, and mappings are cleared only when it still refers
        /// to this tree.
        /// </summary>
        public void RemoveSync(long treeId)
        {
            var currentState = GetCurrentState();
            RemoveSync(currentState?.SyncId ?? Guid.Empty, treeId);

            using (var projects = new SyncProjects(true))
                projects.RemoveProject(treeId);
            using (var projects = new SyncProjects(false))
                projects.RemoveProject(treeId);

            var state = GetCurrentState();
            if (state != null && state.TreeId == treeId)
            {
                ClearMappings();
            }
        }



        public void RemoveSync(Guid syncId, long treeId)
        {
            syncService.RemoveSync(syncId, treeId);
            // Setting NotSynced is global. CheckOnlineChanged starts revalidation only for
            // Unknown, so this state does not trigger a new validation on the next tick.
            Settings.Default.SyncValidateState = SyncValidateState.NotSynced;
        }

        public void RemoveTree(long treeId)
        {
            syncService.RemoveTree(treeId);
        }

        public SyncStatus EndSyncImport(Guid syncId)
        {
            return syncService.EndSyncImport(syncId);
        }

        public Guid FinalizeSyncImport(string fileId, string fileName, string projectName, string treeName,
            int treeRights, bool excludeInSearch)
        {
            // Only the last path segment goes to the server, for example "C:\trees\family.ftm"
            // becomes "family.ftm".
            fileName = Path.GetFileName(fileName);
            return syncService.FinalizeSyncImport(fileId, fileName, projectName, treeName, treeRights, excludeInSearch);
        }

        /// <summary>
        /// Clearing the abort/cancel flag makes AbortSync and CancelSync reach the service again
        /// for this new incremental sync.
        /// </summary>
        public Guid BeginIncrementalSync(Guid syncId, string projectName)
        {
            IsCriticalPhase = false;
            _isIncrementalSync = true;
            _incrementalSyncHasBeenAbortedOrCancelled = false;
            return syncService.BeginIncrementalSync(syncId, projectName);
        }

        public Guid BeginFullIncrementalSync(Guid syncId, string projectName)
        {
            IsCriticalPhase = false;
            _isIncrementalSync = true;
            _incrementalSyncHasBeenAbortedOrCancelled = false;
            return syncService.BeginFullIncrementalSync(syncId, projectName);
        }

        public SyncStatus EndIncrementalSync(Guid syncId)
        {
            return syncService.EndIncrementalSync(syncId);
        }

        public void FinalizeIncrementalValidate(Guid syncId, string storeId)
        {
            // The service takes storeId before syncId, the reverse of this method's parameter
            // order.
            syncService.FinalizeIncrementalValidate(storeId, syncId);
        }

        public void FinalizeIncrementalSync(Guid syncId, Guid fileId, string fileName, string storeId)
        {
            fileName = Path.GetFileName(fileName);
            // Like FinalizeIncrementalValidate, this reorders the arguments for the service:
            // storeId and fileName come first, then syncId and fileId.
            syncService.FinalizeIncrementalSync(storeId, fileName, syncId, fileId);
        }

        public Guid BeginSyncExport(long treeId, string treeName)
        {
            return syncService.BeginSyncExport(treeId, treeName);
        }

        public void EndSyncExport(Guid syncId)
        {
            syncService.EndSyncExport(syncId);
        }

        public Guid FinalizeMediaSync(string fileId, string fileName, long treeId)
        {
            fileName = Path.GetFileName(fileName);
            return syncService.FinalizeMediaSync(fileId, fileName, treeId);
        }

        public void EndMediaSync(Guid syncId)
        {
            var state = GetCurrentState();
            // The early return applies both when there is no current state and when syncId is the
            // current sync. Only an id other than the current sync is ended on the server.
            if (state == null || state.SyncId == syncId)
            {
                // DO NOT END THE CURRENT MEDIA-SYNC.
                // This will cause the server to strip the media-associations from the database
                // while we're working with local media files.
                // instead of ending the sync, we rely on the lifecycle of the sync. It will make the media-sync end automatically on the next sync.
                return;
            }

            syncService.EndMediaSync(syncId);
        }

        // Removes current tree
        // Removes update tree if exists
        public bool UnlinkTrees(FtmSyncState syncState, string projectName = null, bool deleteOnline = false)
        {
            // The critical-phase flag is cleared whether or not the unlink succeeds.
            IsCriticalPhase = false;
            var success = false;
            // Local cleanup runs only when there is a state and a service, and the server confirms
            // the unlink. Otherwise the method returns false and leaves ExternalId untouched.
            if (syncState != null && syncService != null &&
                syncService.UnlinkTrees(projectName, syncState.TreeName, deleteOnline))
            {
                MyProject.Current.ExternalId = null;
                success = UnlinkTrees(syncState);
            }

            return success;
        }

        /// <summary>
        /// Does the local side of an unlink in a fixed order: remove the server sync record, remove
        /// and save the project in both stores, delete the local tree data, reset TreeModified, and
        /// notify listeners. An exception from any step propagates to the caller, but the finally
        /// block still clears unlinkingTree so later unlinks are not blocked.
        /// </summary>
        private bool UnlinkTrees(FtmSyncState syncState)
        {
            var result = false;
            bool treeUnlinkCurrentlyActive;
            // Reading and setting the flag under one lock is an atomic test-and-set, so only the
            // first of two overlapping callers sees false and proceeds. ExternalId is cleared for
            // both callers.
            lock (unlinkingTreeLock)
            {
                treeUnlinkCurrentlyActive = unlinkingTree;
                unlinkingTree = true;
            }
            MyProject.Current.ExternalId = null;
            if (!treeUnlinkCurrentlyActive)
            {
                try
                {
                    RemoveSync(syncState.SyncId, syncState.TreeId);
                    using (var projects = new SyncProjects(true))
                    {
                        projects.RemoveProject(syncState);
                        projects.SaveChanges();
                    }
                    using (var projects = new SyncProjects())
                    {
                        projects.RemoveProject(syncState);
                        projects.SaveChanges();
                    }
                    DeleteDatabase(FileUtils.FtmTreeDataFilePath, syncState, true);
                    // Resetting TreeModified to the Unix epoch makes it older than any later
                    // online DateModified, which is the comparison CheckOnlineState uses to flag
                    // changes.
                    syncState.TreeModified = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    OnTreeChanged(syncState);
                    result = true;

                }
                finally
                {
                    lock (unlinkingTreeLock)
                    {
                        unlinkingTree = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// skipUnlinkVerification skips the server-side unlink call entirely. With deleteOnline,
        /// the whole online tree is removed. Otherwise only this machine's sync record is removed,
        /// found with the same force-match flags as GetSyncRecordForMachine. If no record matches,
        /// nothing is removed on the server, but the local project entries are still deleted.
        /// </summary>
        public bool UnlinkTree(MemberTreeAttributes treeAttributes, bool deleteOnline = false,
            bool forceMatchBlankMachine = false, bool forceMatchAnyMachine = false, bool skipUnlinkVerification = false)
        {
            IsCriticalPhase = false;
            if (skipUnlinkVerification || syncService.UnlinkTrees(null, treeAttributes.Name, deleteOnline))
            {
                if (MyProject.Current != null)
                {
                    MyProject.Current.ExternalId = null;
                }

                if (deleteOnline)
                {
                    RemoveTree(treeAttributes.TreeId);
                }
                else
                {
                    // Get existing record for current machine. Don't add a record;
                    // If no record, match blank machine.
                    var record = GetSyncRecordForMachine(treeAttributes, forceMatchBlankMachine, forceMatchAnyMachine);
                    if (record != null)
                    {
                        // This path also sets SyncValidateState to NotSynced through RemoveSync.
                        // The deleteOnline path through RemoveTree does not change it.
                        RemoveSync(record.SyncId, treeAttributes.TreeId);
                    }
                }

                using (var projects = new SyncProjects(true))
                    projects.RemoveProject(treeAttributes.TreeId);
                using (var projects = new SyncProjects())
                    projects.RemoveProject(treeAttributes.TreeId);

                var state = GetCurrentState();
                if (state != null && state.TreeId == treeAttributes.TreeId)
                {
                    ClearMappings();
                }
                // Listeners are notified even when the current state is null or belongs to another
                // tree.
                OnTreeChanged(state);
                return true;
            }

            return false;
        }

        public Guid ResetSync(long treeId, DateTime lastSync)
        {
            return syncService.ResetSync(treeId, lastSync);
        }
        #endregion


        #region new Trees API

        public void BeginExportIds(Guid syncId, string filename)
        {
            syncService.BeginExportIds(syncId, filename);
        }



        public void StartGetCommonTreeInfoForTreeList(int countElements)
        {
            syncService.StartGetCommonTreeInfoForTreeList(countElements);
        }


        public List<MemberTreeAttributes> GetCommonTreeInfoForTreeList()
        {
            return syncService.GetCommonTreeInfoForTreeList();
        }
        public List<MemberTreeAttributes> GetCommonTreeInfoForSharedTreeList()
        {
            return syncService.GetCommonTreeInfoForSharedTreeList();
        }
        /// <summary>
        /// Because resultTree is passed by ref, the service can replace the caller's variable as
        /// well as change its contents.
        /// </summary>
        public void UpdateTreeInfoForTreeListByTreeInfo(ref MemberTreeAttributes resultTree, Action<MemberTreeAttributes> updateTreeInfo)
        {

            syncService.UpdateTreeInfoForTreeListByTreeInfo(ref resultTree, updateTreeInfo);
        }


        public void UpdateTreeInfoWithInviteesAndRootGid(ref MemberTreeAttributes resultTree, Action<MemberTreeAttributes> updateTreeInfo)
        {
            syncService.UpdateTreeInfoWithInviteesAndRootGid(ref resultTree, updateTreeInfo);
        }

        /// <summary>
        /// Returns true when there is no service, so a caller that loops until this is true stops
        /// instead of calling a null service.
        /// </summary>
        public bool IsLastCommonTreeInfoForTreeList()
        {
            if (syncService == null)
            {
                return true;
            }
            return syncService.IsLastCommonTreeInfoForTreeList();
        }

        public MemberTreeAttributes LastTreeAttributes { get; set; }


        #endregion



        #region Timers

        /// <summary>
        /// Creates the timer only once. _firstTime makes the first successful check load the
        /// interval from the service. The handler stops and restarts the timer itself, even though
        /// AutoReset is set. System.Timers.Timer raises Elapsed on a thread-pool thread, which is
        /// why the result is shared through Volatile.
        /// </summary>
        private void InitializeTimers()
        {
            if (_changesTimer == null)
            {
                _firstTime = true;
                _changesTimer = new Timer();
                _changesTimer.AutoReset = true;
                _changesTimer.Interval = TimeSpan.FromSeconds(_timerDefault).TotalMilliseconds;
                _changesTimer.Elapsed += CheckOnlineChanged;

                _changesTimer.Start();
            }
        }

        /// <summary>
        /// The timer is stopped before it is disposed, and the field is set to null so that
        /// InitializeTimers can create a fresh timer later.
        /// </summary>
        private void UninitializeTimers()
        {
            if (_changesTimer != null)
            {
                _changesTimer.Stop();
                _changesTimer.Dispose();
                _changesTimer = null;
            }
        }

        private void CheckOnlineChanged(object sender, ElapsedEventArgs arguments)
        {
            // On these early returns the timer is not stopped, so the next tick simply tries
            // again.
            if (SyncIsInProgress ||
                Settings.Default.SyncValidateState == SyncValidateState.SaveStateInProgress ||
                (Settings.Default.SyncValidateState == SyncValidateState.Invalid &&
                 Settings.Default.SyncValidateError != SyncValidateErrorType.NoFault))
                return;

            // An Unknown state starts validation and ends this tick. The online check waits for a
            // later tick.
            if (Settings.Default.SyncValidateState == SyncValidateState.Unknown)
            {
                InitiateValidateSyncState();
                return;
            }

            // Stopping the timer while the check runs keeps further ticks from starting during a
            // slow service call. Every path below that returns normally starts it again.
            if (_changesTimer != null && GetCurrentState() != null && !SyncIsInProgress)
            {
                _changesTimer.Stop();

                // Availability is queried whenever the last result was unavailable, and otherwise
                // on every fifth pass. The postfix increment means counts 0, 5, 10 query and 1 to
                // 4 skip. While unavailable, the short-circuit leaves the count unchanged.
                if (!IsSyncAvailable || _checkCount++ % 5 == 0)
                {
                    IsSyncAvailable = syncService.IsSyncAvailable;
                    if (!IsSyncAvailable)
                    {
                        // While sync is unavailable, polling slows to five minutes and listeners
                        // are notified, so the UI can show the offline state.
                        _changesTimer.Interval = TimeSpan.FromMinutes(5).TotalMilliseconds;
                        _changesTimer.Start();
                        OnTreeChanged(GetCurrentState());
                        return;
                    }

                    // Coming back online sets _firstTime, so listeners are notified and the
                    // interval is loaded again from the service.
                    _firstTime = true;
                }

                // The old state is captured before CheckOnlineState, because ValidateSyncState
                // inside it can change Settings.Default.SyncValidateState.
                SyncValidateState oldState = Settings.Default.SyncValidateState;

                var result = CheckOnlineState();
                Volatile.Write(ref _onlineVersionHasChanges, result);

                // Listeners are notified on the first pass, on newer online data, or when validity
                // flips in either direction, for example from Valid to Invalid or from Unknown to
                // Valid.
                if (_firstTime || result ||
                    (oldState != SyncValidateState.Valid &&
                     Settings.Default.SyncValidateState == SyncValidateState.Valid) ||
                    (oldState == SyncValidateState.Valid &&
                     Settings.Default.SyncValidateState != SyncValidateState.Valid))
                {
                    OnTreeChanged(GetCurrentState());
                }

                if (_firstTime)
                {
                    var updateInterval = TimeSpan.FromSeconds(_timerDefault);
                    try
                    {
                        // The service gives the interval in milliseconds. If the call throws, the
                        // exception is swallowed and the interval stays at _timerDefault seconds.
                        updateInterval = TimeSpan.FromMilliseconds(syncService.GetUpdateInterval());
                    }
                    catch
                    {
                    }

                    _changesTimer.Interval = updateInterval.TotalMilliseconds;
                    _firstTime = false;
                }

                _changesTimer.Start();
            }

        }




        /// <summary>
        /// Returns true only when the manager is ready and initialized, the current state has a
        /// positive TreeId, the fetched attributes validate as Valid, the provider's state is for
        /// the same tree, and the online DateModified is newer. Any exception inside ends in false.
        /// </summary>
        private bool CheckOnlineState()
        {
            var change = false;
            if (IsReady && isInitialized)
            {
                var state = GetCurrentState();
                if (state != null && state.TreeId > 0L)
                {
                    try
                    {
                        MemberTreeAttributes mta = null;
                        Exception exception = null;
                        // A fetch failure is not thrown. The exception is handed to
                        // ValidateSyncState, and LastTreeAttributes is set to null.
                        try
                        {
                            mta = GetSyncAttributes(state.TreeId, true);
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                        }
                        LastTreeAttributes = mta;
                        ValidateSyncState(mta, state, exception);

                        if (mta != null && Settings.Default.SyncValidateState == SyncValidateState.Valid)
                        {
                            var currentState = dataProvider?.SyncStateProvider.GetState();
                            if (currentState != null)
                            {
                                if (mta.DateModified > currentState.TreeModified &&
                                    state.TreeId == currentState.TreeId)
                                {
                                    // A changed online tree name is copied into the provider's
                                    // state and saved, but only when the online copy is newer.
                                    if (currentState.TreeName != mta.Name)
                                    {
                                        currentState.TreeName = mta.Name;
                                        dataProvider.SyncStateProvider.UpdateState(currentState);
                                    }

                                    change = true;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return change;
        }

        public bool OnlineVersionHasChanges
        {
            get
            {
                // This Volatile.Read pairs with the Volatile.Write in CheckOnlineChanged, which
                // runs on a timer thread.
                return Volatile.Read(ref _onlineVersionHasChanges);
            }
        }
        #endregion



        #region API data

        /// <summary>
        /// A null project throws before any writing starts. When DoValidation is set, the written
        /// file is read back by its name and validated.
        /// </summary>
        public void WriteProject(ProjectsData project, SchemaType type, string filename)
        {
            if (project == null)
                throw new ArgumentNullException("project", "The project file cannot be null.");

            var serializer = DataWriterCreator.Create(type, false);
            var provideData = ProvideDataCreator.Create(project, filename);
            serializer.WriteData(provideData);

            if (DoValidation)
                serializer.Validate(new API2ProvideData(filename));
        }

        /// <summary>
        /// The file must exist before reading, and validation, when enabled, runs before the
        /// project is read.
        /// </summary>
        public ProjectsData ReadProject(SchemaType type, string filename)
        {
            ValidateFile(filename);

            var reader = DataReaderCreator.Create();
            var provideData = ProvideDataCreator.Create(filename);
            if (DoValidation)
                reader.Validate(provideData);

            return reader.ReadProject(provideData);
        }


        /// <summary>
        /// Follows the same sequence as ReadProject, using a MappingDataReader.
        /// </summary>
        public ProjectsData ReadMappings(string filename)
        {
            ValidateFile(filename);

            var reader = new MappingDataReader();
            if (DoValidation)
                reader.Validate(filename);

            return reader.ReadMappings(filename);
        }

        /// <summary>
        /// A null or empty name throws ArgumentNullException with the parameter name "dataFile". A
        /// missing file throws FileNotFoundException that carries the path. Only existence is
        /// checked, not whether the file can be read.
        /// </summary>
        private void ValidateFile(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException("dataFile", "Data file cannot be empty.");
            }
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Data file not found.", filename);
            }
        }
        #endregion

    }
}
