/*
 * Connects SyncManager to its SQLite-backed DataProvider and exposes the mapping tables that pair
 * local Ftm record ids with remote Amt ids. OpenDatabase must run first: it stores the connection
 * string and project id, then installs a fresh DataProvider through a property that detaches and
 * closes any previous one. Only when the open succeeds does it record the database name and call
 * InitializeSupportingComponents. Each public method that reaches one of the provider's Sync…
 * providers first checks IsSyncDataBaseExists and returns an empty value instead. DeleteDatabase
 * removes the file, the remote sync link, shared temp files and stored project entries, and most
 * On* methods raise this class's progress and sync-stage events.
 */
namespace FTM.Sync.Manager
{
    using FTM.Connectivity;
    using FTM.Shared;
    using FTM.Sync.Shared;
    using Microsoft.Practices.CompositeUI.EventBroker;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// The event broker delivers this on the user-interface thread, so the timer is started and
        /// stopped from that thread. Any state other than Available stops the timer, so
        /// _changesTimer only runs while the connection is Available.
        /// </summary>
        [EventSubscription("ConnectivityChanged", ThreadOption.UserInterface)]
        public void HandleConnectivityChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            if (e.CurrentState == ConnectionState.Available)
            {
                _changesTimer.Start();
            }
            else
            {
                _changesTimer.Stop();
            }
        }

        /// <summary>
        /// Returns the connection string captured by the last OpenDatabase call. It stays null
        /// until a database has been opened, and CloseDatabase does not clear it.
        /// </summary>
        public string GetConnectionString()
        {
            return ftmConnectionString;
        }

        /// <summary>
        /// Empty hook that the DataProvider setter attaches to the provider's ConnectionChanged
        /// event. Derived classes override it to react when the provider raises that event.
        /// </summary>
        protected virtual void OnConnectionChanged(object sender, FTM.Data.DF.Sync.SyncManager.ConnectionChangedEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Only the DF sync manager carries the connection string this class needs. Any other
        /// implementation, or null, makes the call return without changing any state.
        /// </summary>
        public virtual void OpenDatabase(TaldaTor.Shared.ISyncManager syncManager, Guid projectId, bool createIfNotExists = true)
        {
            var dfSyncManager = syncManager as FTM.Data.DF.Sync.SyncManager;
            if (dfSyncManager == null)
            {
                return;
            }
            OpenDatabase(dfSyncManager, projectId, createIfNotExists);
        }

        /// <summary>
        /// Order matters: the connection string and project id are stored before the provider
        /// opens, and assigning DataProvider closes and detaches any provider left from an earlier
        /// open. isInitialized becomes true even when the open fails, but in that case databaseName
        /// stays null and InitializeSupportingComponents is skipped.
        /// </summary>
        protected virtual void OpenDatabase(FTM.Data.DF.Sync.SyncManager dfSyncManager, Guid projectId, bool createIfNotExists = true)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            // ConnectionString is marked obsolete on the DF manager, and the warning is silenced
            // only around this read.
            this.ftmConnectionString = dfSyncManager.ConnectionString;
#pragma warning restore CS0618 // Type or member is obsolete
            this.ftmProjectId = projectId;

            this.DataProvider = new DataProvider();
            var opened = this.dataProvider.DF_OpenDatabase(dfSyncManager, createIfNotExists);
            // DataSource is the file part of the SQLite connection string: "Data
            // Source=C:\Trees\a.ftm;Version=3" yields C:\Trees\a.ftm. A failed open leaves
            // databaseName null.
            this.databaseName = opened ? new System.Data.SQLite.SQLiteConnectionStringBuilder(this.ftmConnectionString).DataSource : null;
            this.isInitialized = true;
            this.databaseClosing = false;
            if (opened)
            {
                this.InitializeSupportingComponents();
            }
        }

        /// <summary>
        /// Assigning this property manages both event wiring and lifetime. The outgoing provider is
        /// unsubscribed and closed before the new one is stored and subscribed, so through this
        /// setter only one provider at a time reports to OnConnectionChanged. Assigning null closes
        /// and detaches without a replacement.
        /// </summary>
        private DataProvider DataProvider
        {
            get
            {
                return this.dataProvider;
            }
            set
            {
                if (this.dataProvider != null)
                {
                    this.dataProvider.ConnectionChanged -= this.OnConnectionChanged;
                    this.dataProvider.DF_CloseDatabase();
                }
                this.dataProvider = value;
                if (this.dataProvider != null)
                {
                    this.dataProvider.ConnectionChanged += this.OnConnectionChanged;
                }
            }
        }

        /// <summary>
        /// attachedDatabases maps alias to path. The lookup matches values exactly after
        /// lowercasing the argument, so stored paths must already be lowercase to be found;
        /// C:\Data\B.ftm is searched as c:\data\b.ftm. Returns null for an empty path, when no
        /// databases are attached, or when nothing matches. With duplicate paths, the first alias
        /// in enumeration order wins.
        /// </summary>
        public string GetMultiSyncDatabaseAlias(string path)
        {
            if (string.IsNullOrEmpty(path) || attachedDatabases == null || attachedDatabases.Count == 0)
            {
                return null;
            }
            string resultAlias = null;
            path = path.ToLower();

            // ContainsValue rejects a missing path before the linear scan that recovers the key.
            if (attachedDatabases.ContainsValue(path))
            {
                foreach (var item in attachedDatabases)
                {
                    if (item.Value == path)
                    {
                        resultAlias = item.Key;
                        break;
                    }
                }
            }

            return resultAlias;
        }

        /// <summary>
        /// The explicit close runs first, then the null assignment detaches ConnectionChanged from
        /// the discarded provider. Only isInitialized is reset; the connection string and project
        /// id keep their last values.
        /// </summary>
        public virtual void CloseDatabase()
        {
            dataProvider?.DF_CloseDatabase();
            DataProvider = null;
            this.isInitialized = false;
        }

        /// <summary>
        /// Convenience overload that always also removes the remote sync link.
        /// </summary>
        public void DeleteDatabase(string ftmFilePath, FtmSyncState syncStateToDelete)
        {
            DeleteDatabase(ftmFilePath, syncStateToDelete, true);
        }

        /// <summary>
        /// File existence is sampled once up front, so the rest of the method acts on whether the
        /// file existed at the start. The remote link is removed only when a state is given, the
        /// service proxy exists and the user is logged in. When the caller passes no state and the
        /// file exists, the open provider's current state stands in, so temp files and project
        /// entries for the open tree are still cleaned. Each cleanup block swallows its own errors,
        /// so a failure in one does not stop the next.
        /// </summary>
        public void DeleteDatabase(string ftmFilePath, FtmSyncState syncStateToDelete, bool removeSync)
        {
            var neededDelete = !string.IsNullOrEmpty(ftmFilePath) && File.Exists(ftmFilePath);
            if (removeSync)
            {
                if (syncStateToDelete != null && syncService != null && WebServiceProxies.FTMSecurity.IsLoggedIn)
                {
                    RemoveSync(syncStateToDelete.SyncId, syncStateToDelete.TreeId);
                }
            }
            // The current state is read before the provider's DeleteDatabase runs, so it reflects
            // the database being removed.
            var oldSyncState = dataProvider != null && neededDelete ? this.GetCurrentState() : null;
            syncStateToDelete = syncStateToDelete ?? (neededDelete ? oldSyncState : null);

            var needRestartFtm = false;
            var errMsg = (string)null;
            if (neededDelete)
            {
                // The provider removes the file it has open. When dataProvider is null, the file
                // found on disk is not deleted here, yet the resets below still run.
                dataProvider?.DeleteDatabase();

                // These resets happen only when the file existed at the start. A missing file
                // leaves the stored validation state and databaseName as they were.
                Settings.Default.SyncValidateState = SyncValidateState.Unknown;
                this.databaseName = null;
            }
            if (syncStateToDelete != null)
            {
                try
                {
                    DeleteTempXmlFiles(syncStateToDelete);
                    // The zip patterns mirror the xml ones. FtmId and SyncId match as bare
                    // prefixes, while TreeId needs an underscore after it, so TreeId 42 matches
                    // 42_upload.zip but not 420.zip.
                    var fileExpression = string.Format("{0}*.zip", syncStateToDelete.FtmId);
                    FTM.Shared.FileUtils.DeleteFiles(FTM.Shared.FileUtils.SharedTempDirectory, fileExpression);
                    fileExpression = string.Format("{0}*.zip", syncStateToDelete.SyncId);
                    FTM.Shared.FileUtils.DeleteFiles(FTM.Shared.FileUtils.SharedTempDirectory, fileExpression);
                    fileExpression = string.Format("{0}_*.zip", syncStateToDelete.TreeId);
                    FTM.Shared.FileUtils.DeleteFiles(FTM.Shared.FileUtils.SharedTempDirectory, fileExpression);
                }
                catch
                {
                    // ignored
                }
            }
            // Project entries are looked up by TreeId, so a state with TreeId zero or less skips
            // this step. The entry is removed from two SyncProjects stores opened with different
            // flags, each saved separately. An entry missing from the first store does not stop
            // removal from the second.
            if (syncStateToDelete != null && syncStateToDelete.TreeId > 0)
            {
                try
                {
                    using (var syncAccess = new SyncProjects(true, false))
                    {
                        var syncState = syncAccess.FindProject(syncStateToDelete.TreeId);
                        if (syncState != null)
                        {
                            syncAccess.RemoveProject(syncState);
                            syncAccess.SaveChanges();
                        }
                    }
                    using (var syncAccess = new SyncProjects(false, false))
                    {
                        var syncState2 = syncAccess.FindProject(syncStateToDelete.TreeId);
                        if (syncState2 != null)
                        {
                            syncAccess.RemoveProject(syncState2);
                            syncAccess.SaveChanges();
                        }
                    }
                }
                catch
                {
                    // ignored
                }
            }
            if (needRestartFtm)
            {
                OnFtmRestartRequired(errMsg);
            }
        }

        /// <summary>
        /// Empty hook for derived classes. DeleteDatabase calls it with the error message when its
        /// restart flag is set.
        /// </summary>
        public virtual void OnFtmRestartRequired(string msg)
        {
        }

        /// <summary>
        /// The first three patterns are scoped to the given state, but *_ftmdata.zip and
        /// *ExtraData*.zip remove every matching file in the shared temp directory, whatever
        /// project it belongs to. A null state throws on the first line inside the try and is
        /// swallowed, so nothing is deleted.
        /// </summary>
        public void DeleteTempXmlFiles(FtmSyncState syncStateToDelete)
        {
            try
            {
                var fileExpression = string.Format("{0}*.xml", syncStateToDelete.FtmId);
                FTM.Shared.FileUtils.DeleteFiles(FTM.Shared.FileUtils.SharedTempDirectory, fileExpression);
                fileExpression = string.Format("{0}*.xml", syncStateToDelete.SyncId);
                FTM.Shared.FileUtils.DeleteFiles(FTM.Shared.FileUtils.SharedTempDirectory, fileExpression);
                fileExpression = string.Format("{0}_*.xml", syncStateToDelete.TreeId);
                FTM.Shared.FileUtils.DeleteFiles(FTM.Shared.FileUtils.SharedTempDirectory, fileExpression);
                fileExpression = "*_ftmdata.zip";
                FTM.Shared.FileUtils.DeleteFiles(FTM.Shared.FileUtils.SharedTempDirectory, fileExpression);
                fileExpression = "*ExtraData*.zip";
                FTM.Shared.FileUtils.DeleteFiles(FTM.Shared.FileUtils.SharedTempDirectory, fileExpression);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Empty hook that OpenDatabase calls only after a successful open. Derived classes
        /// override it for work that must follow that open.
        /// </summary>
        protected virtual void InitializeSupportingComponents()
        {
        }

        /// <summary>
        /// Returns the Error property as it stands; nothing in this part sets or clears it.
        /// </summary>
        public Exception GetLastError()
        {
            return this.Error;
        }

        /// <summary>
        /// Like the raisers below, this wraps its argument in EventArgs&lt;T&gt; and invokes the
        /// event only when it has subscribers.
        /// </summary>
        public virtual void OnUploadFileStarted(FtmSyncState state)
        {
            if (UploadFileStarted != null)
            {
                UploadFileStarted(this, new EventArgs<FtmSyncState>(state));
            }
        }

        public virtual void OnUploadFileCompleted(FtmSyncState state)
        {
            UploadFileCompleted?.Invoke(this, new EventArgs<FtmSyncState>(state));
        }

        public virtual void OnUploadComplete(FtmSyncState state)
        {
            UploadComplete?.Invoke(this, new EventArgs<FtmSyncState>(state));
        }

        public virtual void OnSyncStarted(FtmSyncState state)
        {
            SyncStarted?.Invoke(this, new EventArgs<FtmSyncState>(state));
        }

        public virtual void OnDownloadStarting(FtmSyncState state)
        {
            DownloadStarting?.Invoke(this, new EventArgs<FtmSyncState>(state));
        }

        /// <summary>
        /// Download completion and media upload carry the FtmSyncProject rather than the sync
        /// state.
        /// </summary>
        public virtual void OnDownloadComplete(FtmSyncProject project)
        {
            DownloadComplete?.Invoke(this, new EventArgs<FtmSyncProject>(project));
        }

        public virtual void OnMediaUploaded(FtmSyncProject project)
        {
            MediaUploaded?.Invoke(this, new EventArgs<FtmSyncProject>(project));
        }

        public virtual void OnStatusChanged(FtmSyncStatus status)
        {
            StatusChanged?.Invoke(this, new EventArgs<FtmSyncStatus>(status));
        }

        public virtual void OnTreeChanged(FtmSyncState state)
        {
            TreeChanged?.Invoke(this, new EventArgs<FtmSyncState>(state));
        }

        /// <summary>
        /// Internal raiser that packs the two counts into a Tuple, Item1 the total and Item2 the
        /// changed count; total 500 and changed 12 arrive as (500, 12).
        /// </summary>
        internal void OnProcessingChanged(long total, long changed)
        {
            ProcessingChanged?.Invoke(this, new EventArgs<Tuple<long, long>>(
                Tuple.Create(total, changed)));
        }

        public void OnAmtRequestProcessingChanged(FTM.Services.SyncStatus syncStatus)
        {
            if (AmtRequestProcessingChanged != null)
            {
                this.AmtRequestProcessingChanged(this, new EventArgs<FTM.Services.SyncStatus>(syncStatus));
            }
        }

        public void OnMappingsFileDownloadStarting(FtmSyncState state)
        {
            if (this.MappingsFileDownloadStarting != null)
            {
                this.MappingsFileDownloadStarting(this, new EventArgs<FtmSyncState>(state));
            }
        }

        /// <summary>
        /// Unlike the other raisers, this reports whether anyone was subscribed. It returns true
        /// after raising the event and false when the event has no handlers.
        /// </summary>
        public bool OnMappingsFileDownloaded(Data.Project project)
        {
            if (this.MappingsFileDownloaded != null)
            {
                this.MappingsFileDownloaded(this, new EventArgs<Data.Project>(project));
                return true;
            }

            return false;
        }

        public void OnMappingsImportStarting(FtmSyncState state)
        {
            if (this.MappingsImportStarting != null)
            {
                this.MappingsImportStarting(this, new EventArgs<FtmSyncState>(state));
            }
        }

        public void OnMappingsImportProgress(int progress)
        {
            if (this.MappingsImportProgress != null)
            {
                this.MappingsImportProgress(this, new EventArgs<int>(progress));
            }
        }

        /// <summary>
        /// processed and total default to -1, which ProcessEventArgs receives unchanged when the
        /// caller has only text to report.
        /// </summary>
        public void OnNotifyProcessChanged(string progressText, int processed = -1, int total = -1)
        {
            // Raise event
            if (NotifyProcessChanged != null)
            {
                NotifyProcessChanged(this, new ProcessEventArgs(progressText, processed, total));
            }
        }

        /// <summary>
        /// The text and value travel as a Tuple with Item1 the text and Item2 the value, which is
        /// -1 when omitted.
        /// </summary>
        public void OnCurrentProgressChanged(string progressTextValue, int value = -1)
        {
            if (CurrentProgressTextChanged != null)
            {
                CurrentProgressTextChanged(this, new EventArgs<Tuple<string, int>>(
                    new Tuple<string, int>(progressTextValue, value)));
            }
        }

        /// <summary>
        /// Only the text is sent; no count is attached in this progress mode.
        /// </summary>
        public void OnCurrentProgressIsMargee(string progressTextValue)
        {
            if (CurrentProgressIsMargee != null)
            {
                CurrentProgressIsMargee(this, new EventArgs<string>(progressTextValue));
            }
        }

        /// <summary>
        /// A maxValue of zero suppresses the event entirely. Otherwise the text and maximum go out
        /// as a Tuple, with the maximum defaulting to 100.
        /// </summary>
        public void OnCurrentProgressIsBlock(string progressTextValue, int maxValue = 100)
        {
            if (CurrentProgressIsBlock != null && maxValue != 0)
            {
                CurrentProgressIsBlock(this, new EventArgs<Tuple<string, int>>(
                    new Tuple<string, int>(progressTextValue, maxValue)));
            }
        }

        /// <summary>
        /// Goes through Provider rather than dataProvider, and answers false when Provider is null
        /// instead of throwing.
        /// </summary>
        public bool ImportSyncTrackingObjectExist(int id, int linkId)
        {
            return Provider != null && Provider.ImportSyncTrackingObjectExist(id, linkId);
        }

        /// <summary>
        /// Both tracking calls forward to Provider and do nothing when it is null.
        /// </summary>
        public void StartNewDataObjectTracking()
        {
            Provider?.StartNewDataObjectTracking();
        }

        public void EndNewDataObjectTracking()
        {
            Provider?.EndNewDataObjectTracking();
        }

        /// <summary>
        /// IsSyncAvailable is copied from the proxy once, at creation; this method does not refresh
        /// it afterwards.
        /// </summary>
        private void InitializeService()
        {
            syncService = new WebServiceProxies.SyncService.SyncServiceAPI3Proxy();
            IsSyncAvailable = syncService.IsSyncAvailable;
        }

        /// <summary>
        /// Disposing and nulling the proxy also makes DeleteDatabase skip RemoveSync, which
        /// requires syncService to be set.
        /// </summary>
        private void UninitializeService()
        {
            if (syncService != null)
            {
                syncService.Dispose();
                syncService = null;
            }
        }

        /// <summary>
        /// Builds its own connection string from dbPath and NextDbUtil.GetB(7) instead of using the
        /// open provider, then drops the sync tables inside one transaction. If DeleteTables
        /// throws, Commit is never reached and disposing the transaction rolls it back. The
        /// exception is rethrown to the caller, and finally still closes the connection.
        /// </summary>
        private static void RemoveSyncInfo(string dbPath)
        {
            var masterConnectionString = Shared.SyncDbUtil.CreateConnectionString(dbPath, FTM.Data.NextDB.NextDbUtil.GetB(7));

            using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(masterConnectionString.ConnectionString))
            {
                try
                {
                    conn.Open();

                    using (var trans = conn.BeginTransaction())
                    {
                        FTM.Data.DF.Sync.SyncManager.DeleteTables(conn);
                        trans.Commit();
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// All three conditions must hold: the journal provider implements the SQLite journal
        /// interface, the journal exists, and it supports this table. A provider of another type
        /// yields false rather than an exception.
        /// </summary>
        private bool IsJournalAllowed(string tablename)
        {
            var journalProvider = dataProvider.JournalProvider as FTM.Data.DF.SQLiteImpl.DataObjectProvider.ISQLiteJournalProvider;
            return journalProvider != null && journalProvider.IsJournalExist() && journalProvider.IsTableSupported(tablename);
        }

        /// <summary>
        /// A table the journal does not support is silently skipped; supported ones are recorded
        /// with id 0.
        /// </summary>
        private void AddOperationToJournalIfPossible(string tableName, FTM.Data.DF.DataObjectProvider.Journal.OperationType operationType, System.Collections.Generic.IDictionary<string, object> initialValues)
        {
            if (IsJournalAllowed(tableName))
            {
                AddOperationToJournal(tableName, operationType, 0, initialValues);
            }
        }

        /// <summary>
        /// Casts without a check, so callers must first confirm through IsJournalAllowed that the
        /// journal provider is the SQLite type. Otherwise the null result throws.
        /// </summary>
        private void AddOperationToJournal(string tableName, FTM.Data.DF.DataObjectProvider.Journal.OperationType operationType, long id, System.Collections.Generic.IDictionary<string, object> initialValues)
        {
            (dataProvider.JournalProvider as FTM.Data.DF.SQLiteImpl.DataObjectProvider.ISQLiteJournalProvider).AddOperation(tableName, operationType, id, initialValues);
        }

        /// <summary>
        /// SQLite's last_insert_rowid reports the latest insert on the connection it runs on, so
        /// the result relates to whichever connection ExecuteAction supplies. A null connection, a
        /// null result and a DBNull result all leave res at 0.
        /// </summary>
        private long GetLastInsertRowId()
        {
            long res = 0;
            dataProvider.ExecuteAction((conn) =>
            {
                if (conn == null)
                {
                    return;
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "select last_insert_rowid();";
                    var idScalar = cmd.ExecuteScalar();
                    res = idScalar != null && idScalar != DBNull.Value ? (long)idScalar : 0;
                }
            });

            return res;
        }

        /// <summary>
        /// Executes the caller's command and reads at most one row: true as soon as any row exists,
        /// false for an empty result. The reader is disposed either way.
        /// </summary>
        private bool HasConflictRecords(System.Data.IDbCommand cmd)
        {
            bool hasRecords = false;
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    hasRecords = true;
                }
            }

            return hasRecords;
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the caller enumerates. The connection must
        /// stay open for the whole enumeration, and the command and reader are disposed when
        /// enumeration ends or is abandoned. Parameters are added unnamed, so they bind to
        /// positional placeholders in order. Rows whose first column does not parse as a Guid are
        /// skipped: "abc" is dropped, while "3f2504e0-4f89-11d3-9a0c-0305e82c3301" is yielded.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Guid> GetUidsByQuery(System.Data.IDbConnection conn, string query, System.Collections.Generic.IEnumerable<object> parameters = null)
        {
            using (var getUidCommand = conn.CreateCommand())
            {
                getUidCommand.CommandText = query;
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        var param = getUidCommand.CreateParameter();
                        param.Value = parameter;
                        getUidCommand.Parameters.Add(param);
                    }
                }

                using (var reader = getUidCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (Guid.TryParse(reader.GetString(0), out Guid guid))
                        {
                            yield return guid;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// False when no database is open or the provider reports its sync tables missing. Every
        /// guarded method below then returns its empty value (an empty string, 0, false, null or an
        /// empty list).
        /// </summary>
        public bool IsSyncDataBaseExists()
        {
            return this.dataProvider?.IsDatabaseSyncTablesExist() ?? false;
        }

        /// <summary>
        /// The table check runs before parsing, so with no sync tables even a non-numeric id
        /// returns empty. Otherwise long.Parse throws FormatException for input such as "12a",
        /// while "12" looks up person 12.
        /// </summary>
        public string GetPersonAmtId(string ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            return this.GetPersonAmtId(long.Parse(ftmId));
        }

        public string GetPersonAmtId(long ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            return this.dataProvider.SyncPersonProvider.GetPersonAmtId(ftmId) ?? string.Empty;
        }

        /// <summary>
        /// ConfigureAwait(false) lets the continuation resume off the caller's context, and the
        /// null-to-empty coalescing applies to the awaited result.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetPersonAmtIdAsync(long ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            return await this.dataProvider.SyncPersonProvider.GetPersonAmtIdAsync(ftmId).ConfigureAwait(false) ?? string.Empty;
        }

        /// <summary>
        /// Returns 0 when the sync tables are missing; otherwise it returns whatever the provider
        /// returns.
        /// </summary>
        public long GetPersonFtmId(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return 0;
            }

            return this.dataProvider.SyncPersonProvider.GetPersonFtmId(amtId);
        }

        /// <summary>
        /// A provider result of 0 is treated as no match and becomes an empty string, so "0" is
        /// never returned; 57 becomes "57".
        /// </summary>
        public string GetPersonFtmIdString(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            var ftmId = this.GetPersonFtmId(amtId);
            if (ftmId == 0)
            {
                return string.Empty;
            }
            return ftmId.ToString();
        }

        /// <summary>
        /// Returns null, not an empty object, when the sync tables are missing.
        /// </summary>
        public FTM.Data.DF.Sync.DataObjects.Relationship GetRelationship(string ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }

            return this.dataProvider.SyncRelationshipProvider.GetRelationshipForFtmID(ftmId);
        }

        /// <summary>
        /// Nothing happens without an Amt id. Notes owned by the relationship are removed first,
        /// and only when the Ftm id parses as a number. The relationship row is then removed by Amt
        /// id even if the Ftm id was not numeric.
        /// </summary>
        public void DeleteRelationship(string relationshipAmtId, string relationshipFtmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return;
            }

            if (!string.IsNullOrEmpty(relationshipAmtId))
            {
                long id;

                if (long.TryParse(relationshipFtmId, out id))
                {
                    this.dataProvider.SyncNoteProvider.DeleteNoteBy(id, (int)Sync.Data.NoteOwnerType.Relationship, false);
                }

                this.dataProvider.SyncRelationshipProvider.DeleteRelationshipByAmtID(relationshipAmtId);
            }
        }

        /// <summary>
        /// Returns true (changed) when no local row has the Amt id or when any stored field
        /// differs; missing sync tables give false. The incoming ClientId is split by
        /// RelationshipComposite into Source, Target and Id, which must be numeric or long.Parse
        /// throws. If the stored row has PersonID 5, OtherID 9 and OwnerID 3, and ClientId parses
        /// to the same values with matching FtmID and Role, the result is false.
        /// </summary>
        public bool IsRelationshipChanged(Sync.Data.Relationship relationship)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return false;
            }

            var status = true;
            var ftmRelationship = this.dataProvider.SyncRelationshipProvider.GetRelationshipForAmtID(relationship.AmtId);

            if (ftmRelationship != null)
            {
                var ftmRelationshipComposite = new Sync.Data.RelationshipComposite();
                ftmRelationshipComposite.ParseFtmRelationship(relationship.ClientId);

                if (ftmRelationship.FtmID == relationship.ClientId &&
                    ftmRelationship.Type == (int)relationship.Role &&
                    ftmRelationship.PersonID == long.Parse(ftmRelationshipComposite.Source) &&
                    ftmRelationship.OtherID == long.Parse(ftmRelationshipComposite.Target) &&
                    ftmRelationship.OwnerID == long.Parse(ftmRelationshipComposite.Id))
                {
                    status = false;
                }
            }

            return status;
        }

        /// <summary>
        /// Returns 0 when the tables are missing or no row matches. The stored OwnerID is narrowed
        /// from long to int.
        /// </summary>
        public int GetRelationshipOwner(Sync.Data.Relationship relationship)
        {
            int relationshipOwner = 0;
            if (!this.IsSyncDataBaseExists())
            {
                return relationshipOwner;
            }
            var ftmRelationship = this.dataProvider.SyncRelationshipProvider.GetRelationshipForAmtID(relationship.AmtId);
            if (ftmRelationship != null)
            {
                relationshipOwner = (int)ftmRelationship.OwnerID;
            }
            return relationshipOwner;
        }

        /// <summary>
        /// Goes through GetRelationship, so the lookup is by Ftm id and a missing row gives an
        /// empty string.
        /// </summary>
        public string GetRelationshipAmtId(string ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            var relationship = this.GetRelationship(ftmId);
            if (relationship != null)
            {
                return relationship.AmtID;
            }
            return string.Empty;
        }

        /// <summary>
        /// A null from the provider becomes an empty string, as with the other Amt id getters.
        /// </summary>
        public string GetFactAmtId(string ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            var amtId = this.dataProvider.SyncFactProvider.GetFactAmtId(ftmId);
            if (amtId != null)
            {
                return amtId;
            }
            return string.Empty;
        }

        /// <summary>
        /// Unlike GetPersonAmtIdAsync, this await has no ConfigureAwait(false), so the continuation
        /// returns to the captured context when there is one.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetFactAmtIdAsync(string ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            var amtId = await this.dataProvider.SyncFactProvider.GetFactAmtIdAsync(ftmId);
            if (amtId != null)
            {
                return amtId;
            }
            return string.Empty;
        }

        /// <summary>
        /// The owner id narrows the lookup of the Amt id, and a null result becomes an empty
        /// string.
        /// </summary>
        public string GetFactFtmId(string amtId, long ownerId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            var ftmId = this.dataProvider.SyncFactProvider.GetFactFtmId(amtId, ownerId);
            if (ftmId != null)
            {
                return ftmId;
            }
            return string.Empty;

        }

        /// <summary>
        /// Returns null, not an empty sequence, when the tables are missing or the provider returns
        /// null.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> GetFactFtmIds(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }

            var ftmIds = this.dataProvider.SyncFactProvider.GetFactFtmIds(amtId);
            if (ftmIds != null)
            {
                return ftmIds;
            }
            return null;
        }

        /// <summary>
        /// Finds the row by Amt id and owner. With addToDeleteTable, the fact's Ftm id, Amt id and
        /// owner are first recorded in the fact delete table. The row and its dependents are then
        /// removed through the entry overload. No matching row means nothing is recorded or
        /// deleted.
        /// </summary>
        public void DeleteFact(string amtId, long ownerId, bool addToDeleteTable = false)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return;
            }

            var ftmFact = this.dataProvider.SyncFactProvider.GetFactForAmtId(amtId, ownerId);
            if (ftmFact != null)
            {
                if (addToDeleteTable)
                {
                    this.dataProvider.SyncFactDeleteProvider.AddFact(ftmFact.FtmID, ftmFact.AmtID, ftmFact.OwnerID);
                }
                this.DeleteFact(ftmFact);
            }
        }

        /// <summary>
        /// Notes, citation references and artifact references are removed only when the Id part of
        /// the parsed FtmID is numeric. The fact row itself is always deleted by FtmID, so an
        /// unparseable id removes the fact but leaves those dependents.
        /// </summary>
        public void DeleteFact(FTM.Data.DF.Sync.DataObjects.Fact entry)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return;
            }

            if (entry != null)
            {
                var factComp = new Sync.Data.FactComposite();
                factComp.ParseFact(entry.FtmID);
                var factId = 0L;

                if (long.TryParse(factComp.Id, out factId))
                {
                    //Remove fact notes.
                    this.dataProvider.SyncNoteProvider.DeleteNoteBy(factId, (int)Sync.Data.NoteOwnerType.Fact, false);

                    // delete all the citation references linked to this fact id
                    this.dataProvider.SyncCitationReferenceProvider.DeleteByFactId(factId);

                    // remove artifact references linked to this fact id
                    this.dataProvider.SyncArtifactReferenceProvider.DeleteByOwnerOfType(factId, (int)Sync.Data.ArtifactReferenceOwnerType.Fact);
                }

                this.dataProvider.SyncFactProvider.DeleteFactByFtmID(entry.FtmID);
            }
        }

        /// <summary>
        /// Returns null when the tables are missing; otherwise it returns the provider's list for
        /// that Ftm fact id.
        /// </summary>
        public System.Collections.Generic.List<string> GetFactAmtIdByFtmFactId(int ftmFactId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }

            return this.dataProvider.SyncFactProvider.GetFactAmtIdByFtmFactId(ftmFactId);
        }

        /// <summary>
        /// Note ids use the provider's generic item lookups, and null becomes an empty string in
        /// both directions.
        /// </summary>
        public string GetNoteFtmId(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            return this.dataProvider.SyncNoteProvider.GetItemFtmId(amtId) ?? string.Empty;
        }

        public string GetNoteAmtId(string ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            return this.dataProvider.SyncNoteProvider.GetItemAmtId(ftmId) ?? string.Empty;
        }

        /// <summary>
        /// With the defaults, the lookup asks for a non-research note of owner type None; the enum
        /// is passed as its int value.
        /// </summary>
        public FTM.Data.DF.Sync.DataObjects.Note GetNote(long ownerId, Sync.Data.NoteOwnerType ownerType = Sync.Data.NoteOwnerType.None, bool isResearchNote = false)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }

            return this.dataProvider.SyncNoteProvider.GetNote(ownerId, (int)ownerType, isResearchNote);
        }

        /// <summary>
        /// A repository Ftm id of 0 means no match and is returned as an empty string; 14 comes
        /// back as "14".
        /// </summary>
        public string GetRepositoryFtmId(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            var ftmId = this.dataProvider.SyncRepositoryProvider.GetRepositoryFtmId(amtId);
            if (ftmId == 0)
            {
                return string.Empty;
            }
            return ftmId.ToString();
        }

        public string GetRepositoryAmtId(long ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            return this.dataProvider.SyncRepositoryProvider.GetRepositoryAmtId(ftmId) ?? string.Empty;
        }

        /// <summary>
        /// Unlike most list getters here, repositories and sources come back as an empty list
        /// rather than null when the tables are missing.
        /// </summary>
        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.Repository> GetRepositories()
        {
            if (!this.IsSyncDataBaseExists())
            {
                return new System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.Repository>();
            }
            return this.dataProvider.SyncRepositoryProvider.GetAllRepositories();
        }

        public void DeleteRepository(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return;
            }

            this.dataProvider.SyncRepositoryProvider.DeleteRepository(amtId);
        }

        /// <summary>
        /// Removes the media tag that pairs the person and media Amt ids.
        /// </summary>
        public void DeleteCrop(string personAmtID, string mediaAmtID)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return;
            }

            this.dataProvider.SyncMediaTagProvider.DeleteTag(personAmtID, mediaAmtID);
        }

        /// <summary>
        /// Same 0-means-missing rule as for repositories.
        /// </summary>
        public string GetSourceFtmId(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            var ftmId = this.dataProvider.SyncSourceProvider.GetSourceFtmId(amtId);
            if (ftmId == 0)
            {
                return string.Empty;
            }
            return ftmId.ToString();
        }

        public string GetSourceAmtId(long ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            return this.dataProvider.SyncSourceProvider.GetSourceAmtId(ftmId) ?? string.Empty;
        }

        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.Source> GetSources()
        {
            if (!this.IsSyncDataBaseExists())
            {
                return new System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.Source>();
            }
            return this.dataProvider.SyncSourceProvider.GetAllSources();
        }

        public void DeleteSource(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return;
            }

            this.dataProvider.SyncSourceProvider.DeleteSource(amtId);
        }

        /// <summary>
        /// Relationship and fact lists return null, not an empty list, when the sync tables are
        /// missing.
        /// </summary>
        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.Relationship> GetFtmRelationships(long personId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }
            return this.dataProvider.SyncRelationshipProvider.GetRelationshipsForPersonID(personId);
        }

        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.Fact> GetFtmFacts(long ownerId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }
            return this.dataProvider.SyncFactProvider.GetFactsForOwner(ownerId);
        }

        /// <summary>
        /// The table check runs synchronously before the await, so missing tables produce a
        /// completed task with null.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.Fact>> GetFtmFactsAsync(long ownerId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }
            return await this.dataProvider.SyncFactProvider.GetFactsForOwnerAsync(ownerId);
        }

        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.CitationReference> GetCitationReferences(long citationId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }
            return this.dataProvider.SyncCitationReferenceProvider.GetCitationReferencesForCitationId(citationId);
        }

        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.CitationReference> GetCitationReferences(long citationId, long personId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }
            return this.dataProvider.SyncCitationReferenceProvider.GetCitationReferences(citationId, personId);
        }

        public FTM.Data.DF.Sync.DataObjects.CitationReference GetCitationReference(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }

            return this.dataProvider.SyncCitationReferenceProvider.GetCitationReference(amtId);
        }

        /// <summary>
        /// Does not touch the database, so it works even when no sync tables exist: "1234_" yields
        /// true and "1234" yields false.
        /// </summary>
        public bool IsCitationReferenceToPersonOnlyOnAMT(string amtId)
        {
            if (string.IsNullOrEmpty(amtId))
            {
                return false;
            }

            //Not really the better way to catch this, but AMT sync uses the underscore at the end.
            return amtId[amtId.Length - 1] == '_';
        }

        public void DeleteCitationReference(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return;
            }

            this.dataProvider.SyncCitationReferenceProvider.DeleteByAmtId(amtId);
        }

        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.Citation> GetCitations(long citationId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }
            return this.dataProvider.SyncCitationProvider.GetCitations(citationId);
        }

        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.Citation> GetCitationsByPerson(long personId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }
            return this.dataProvider.SyncCitationProvider.GetCitationsForOwner(personId);
        }

        public System.Collections.Generic.List<string> GetCitationAmtIdsByPerson(long personId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }

            return this.dataProvider.SyncCitationProvider.GetCitationAmtIdsForOwner(personId);
        }

        /// <summary>
        /// Passes fact id 0, so this returns the references stored with fact id 0.
        /// </summary>
        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.CitationReference> GetCitationsNotLinkedToAFact()
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }

            return this.dataProvider.SyncCitationReferenceProvider.GetCitationReferencesForFactId(0);
        }

        /// <summary>
        /// Same fact id 0 filter, narrowed to one person.
        /// </summary>
        public System.Collections.Generic.List<FTM.Data.DF.Sync.DataObjects.CitationReference> GetCitationsNotLinkedToAFact(long personId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return null;
            }

            return this.dataProvider.SyncCitationReferenceProvider.GetCitationReferencesForFactIdAndPersonId(0, personId);
        }

        public string GetCitationAmtId(string ftmId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return string.Empty;
            }

            return this.dataProvider.SyncCitationProvider.GetItemAmtId(ftmId) ?? string.Empty;
        }

        /// <summary>
        /// Any result that is not positive, such as -1, comes back as 0, so 0 is the single
        /// no-match value.
        /// </summary>
        public long GetCitationCitationId(string amtId)
        {
            if (!this.IsSyncDataBaseExists())
            {
                return 0;
            }

            var citationId = this.dataProvider.SyncCitationProvider.GetCitationId(amtId);
            if (citationId > 0)
            {
                return citationId;
            }

            return 0;
        }

        /// <summary>
        /// Check if a person is a template by is amt id
        /// </summary>
        /// <param name="amtId">Person amt id</param>
        /// <returns>True if the person is a template</returns>
        public bool IsTemplatePerson(string amtId)
        {
            // The && short-circuit leaves the provider untouched when the sync tables are missing
            // and gives false.
            return IsSyncDataBaseExists() && this.dataProvider.SyncPersonProvider.IsTemplate(amtId);
        }

        /// <summary>
        /// Check if a fact is a template by is amt id and owner id
        /// </summary>
        /// <param name="amtId">Fact amt id</param>
        /// <param name="ownerId">Fact owner id</param>
        /// <returns>True if the fact is a template</returns>
        public bool IsTemplateFact(string amtId, long ownerId)
        {
            return IsSyncDataBaseExists() && this.dataProvider.SyncFactProvider.IsTemplate(amtId, ownerId);
        }

        /// <summary>
        /// Check if a repository is a template by is amt id
        /// </summary>
        /// <param name="amtId">Repository amt id</param>
        /// <returns>True if the repository is a template</returns>
        public bool IsTemplateRepository(string amtId)
        {
            return IsSyncDataBaseExists() && this.dataProvider.SyncRepositoryProvider.IsTemplate(amtId);
        }

        /// <summary>
        /// Check if a source is a template by is amt id
        /// </summary>
        /// <param name="amtId">Source amt id</param>
        /// <returns>True if the source is a template</returns>
        public bool IsTemplateSource(string amtId)
        {
            return IsSyncDataBaseExists() && this.dataProvider.SyncSourceProvider.IsTemplate(amtId);
        }

        /// <summary>
        /// Check if a citation is a template by is amt id
        /// </summary>
        /// <param name="amtId">Citation amt id</param>
        /// <returns>True if the citation is a template</returns>
        public bool IsTemplateCitation(string amtId)
        {
            return IsSyncDataBaseExists() && this.dataProvider.SyncCitationProvider.IsTemplate(amtId);
        }
    }
}
