/*
 * Keeps the one sync state record of the open tree database and starts the upload, download and
 * validation tasks that depend on it. The state is a row in the Sync_State table, reached mostly
 * through dataProvider.SyncStateProvider. A row with Id greater than 0 is the current state and
 * the row with Id -1 is the restore entry. SetSyncState and UpdateSyncState replace the row, the
 * UpdateState family edits it in place, and GetCurrentState reads it back either through the
 * provider or straight from an SQLite file. Validation results go into
 * Settings.Default.SyncValidateState and SyncValidateError. The Initiate methods build task
 * objects and run them, most of them on the thread pool.
 */
using System;
using System.Linq;
using System.Threading;
using FTM.Services;
using WebServiceProxies.SyncService;
using System.IO;
using System.Collections.Generic;
using FTM.Sync.Shared;
using FTM.Shared;
using Ionic.Zip;
using WebServiceProxies;

namespace FTM.Sync.Manager
{
	/// <summary>
	/// This documens the properties and methods to consume the Family Tree Maker Synchronization Services.
	/// </summary>
    public partial class SyncManager : IDisposable
    {
		#region Public Methods

		#region SyncState

		/// <summary>
		/// Replaces the stored state with one built from a finished bulk operation. The old row is
		/// deleted first, so only the new row remains. If afterBulkOperation is true and no hints
		/// state was set, it is filled from the task type: Upload gives FilePersonNeedCalculations
		/// and Download gives FilePersonPreStepUpdate. Any other task type leaves it at NotSet.
		/// </summary>
		public void SetSyncState(FtmSyncState bulkState, bool afterBulkOperation = true)
        {
            // Throws before the delete, so a missing database leaves the stored state untouched.
            VerifyDatabase();
            dataProvider.SyncStateProvider.DeleteState();

            // A hints state the caller already set is kept as it is. With afterBulkOperation
            // false, NotSet is stored unchanged.
            if (afterBulkOperation && bulkState.HintsSyncState == HintsSyncState.NotSet)
            {
                if (bulkState.TaskType == SyncType.Upload)
                {
                    bulkState.HintsSyncState = HintsSyncState.FilePersonNeedCalculations;
                }
                else if (bulkState.TaskType == SyncType.Download)
                {
                    bulkState.HintsSyncState = HintsSyncState.FilePersonPreStepUpdate;
                }
            }

            // SyncType is always stored as Unknown, whatever bulkState.TaskType is. SyncEnd is
            // stamped with the current UTC time. An empty FileId is replaced with a new Guid, so
            // the stored row never has Guid.Empty here.
            var state = new FTM.Data.DF.Sync.DataObjects.State
            {
                IsSyncing = false,
                FileId = bulkState.FileId == Guid.Empty ? Guid.NewGuid() : bulkState.FileId,
				FtmId = bulkState.FtmId,
                SyncStatus = (int)SyncState.Success,
                SyncStart = bulkState.SyncStart,
                SyncEnd = DateTime.UtcNow,
				SyncType = (int)SyncType.Unknown,
				LocaleId = bulkState.LocaleId,
				LastSync = bulkState.LastSync,
                ErrorCode = 0,
                ErrorMessage = string.Empty,
                TreeName = bulkState.TreeName,
				TreeId = bulkState.TreeId,
                TreeModified = bulkState.TreeModified,
                TreeRights = bulkState.TreeRights,
                HintsSyncState = (int)bulkState.HintsSyncState
            };

            // Added only after the delete above, so the provider holds a single state row.
            dataProvider.SyncStateProvider.AddState(state);

            // A newly added state is valid.
            Settings.Default.SyncValidateState = SyncValidateState.Valid;

			// Only after a bulk operation is the project marker in SyncProjects updated and saved.
			// With false, only the document's own state row changes.
			if (afterBulkOperation)
				using (var syncProjects = new SyncProjects(true))
				{
					// update the sync marker
					syncProjects.UpdateProject(bulkState);
					syncProjects.SaveChanges();
				}
		}

		/// <summary>
		/// Marks a project as syncing, with placeholder values for what isn't known yet. FileId is
		/// Guid.Empty, TreeId is 0, hints are NotSet, and SyncEnd, LastSync and TreeModified are
		/// 1970-01-01 UTC. UpdateFtmState later treats a LastSync in 1970 as unset and replaces it
		/// with the current time.
		/// </summary>
		public void UpdateSyncState(Guid projectId, string treeName, int treeRights, int localeId)
        {
            VerifyDatabase();

            var state = new FTM.Data.DF.Sync.DataObjects.State
            {
                IsSyncing = true,
                FileId = Guid.Empty,
				FtmId = projectId,
                SyncStatus = (int)SyncState.Success,
                SyncStart = DateTime.UtcNow,
                SyncEnd = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                SyncType = (int)SyncType.Unknown,
				LocaleId = localeId,
                LastSync = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                ErrorCode = 0,
                ErrorMessage = string.Empty,
                TreeName = treeName,
                TreeId = 0, //  don't have it now
                TreeModified = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                TreeRights = treeRights,
                HintsSyncState = (int)HintsSyncState.NotSet
            };

            // The row is built before the delete, so nothing can fail between removing the old
            // state and adding the new one.
            dataProvider.SyncStateProvider.DeleteState();

            dataProvider.SyncStateProvider.AddState(state);
        }

        /// <summary>
        /// Gets the current state of the synchronization operation within the current open FTM document.
        /// </summary>
        public FtmSyncState GetCurrentState()
        {
            // Passing false reads the current row (Id > 0) rather than the restore entry.
            return GetCurrentState(false);
        }

        /// <summary>
        /// Gets the current state of the synchronization operation within the current open FTM document.
        /// </summary>
        public FtmSyncState GetCurrentState(bool getRestoreEntry)
        {
            // Stays null when there is no provider, no data, no sync tables or no row. This
            // overload returns null instead of throwing like the VerifyDatabase-based methods.
            FtmSyncState syncState = null;

			if (dataProvider?.IsDataAvailable == true && dataProvider.IsDatabaseSyncTablesExist())
			{
				FTM.Data.DF.Sync.DataObjects.State state = dataProvider.SyncStateProvider.GetState(getRestoreEntry);

				// Convert ORM object to FtmSyncState
				if (state != null)
				{
					// SpecifyKind only labels the stored times as UTC and does not shift them. A
					// negative stored hints value is clamped to 0, so -1 becomes the enum's zero
					// value.
					syncState = new FtmSyncState
					{
						FileId = state.FileId,
						FtmId = state.FtmId,
						TreeId = state.TreeId,
						TreeName = state.TreeName,
						TreeRights = state.TreeRights,
						LocaleId = state.LocaleId,
						TreeModified = state.TreeModified,
						Status = new SyncStatus
						{
							State = (SyncState)state.SyncStatus,
							TreeId = state.TreeId,
							ErrorCode = state.ErrorCode,
							ErrorDetails = state.ErrorMessage
						},
						SyncStart = DateTime.SpecifyKind(state.SyncStart, DateTimeKind.Utc),
						SyncEnd = DateTime.SpecifyKind(state.SyncEnd, DateTimeKind.Utc),
						LastSync = DateTime.SpecifyKind(state.LastSync, DateTimeKind.Utc),
						IsSyncing = state.IsSyncing,
                        HintsSyncState = (HintsSyncState)(state.HintsSyncState < 0 ? 0 : state.HintsSyncState)
                    };
				}
			}

			return syncState;
		}

		/// <summary>
		/// Gets the current state of the synchronization operation for a FTM sync database.
		/// </summary>
		/// <param name="syncDbFilePath">File path of a FTM sync database.</param>
		public static FtmSyncState GetCurrentState(string syncDbFilePath, bool getRestoreEntry = false)
		{
			// Check the database exists
			if (!File.Exists(syncDbFilePath))
				return null;

			FtmSyncState syncState = null;
			// Set only when a SQLite error while reading is followed by a failed table check. The
			// file is then deleted in the finally block.
			bool deleteFileOnError = false;

			// Set up the connection to the local sync database

            var connFileSync = SyncDbUtil.CreateConnectionString(syncDbFilePath);

            using (var connSync = new System.Data.SQLite.SQLiteConnection(connFileSync.ConnectionString))
			{
				// Open sits outside the try, so a failure to open propagates and the file is never
				// deleted.
				connSync.Open(); 

				try
				{
                    using (System.Data.SQLite.SQLiteCommand cmd = connSync.CreateCommand ())
                    {
                        try
                        {
                            syncState = SyncManager.GetCurrentState(cmd, getRestoreEntry);
                        }
                        catch (System.Data.SQLite.SQLiteException)
                        {
                            // A file counts as broken when its number of Sync_ tables differs from
                            // that of a freshly created empty sync database.
                            deleteFileOnError = !DatabaseHasCorrectTables(syncDbFilePath);
                        }
                    }
                }
				finally
				{
					// Close the connection
					connSync.Close();

					// Delete the sync database file if it doesn't have the expected sync tables.
					if (deleteFileOnError)
					{
						// Deleted only after the connection is closed, so the file is no longer
						// held open by this code.
						File.Delete(syncDbFilePath);
					}
				}
			}

			return syncState;
		}

		/// <summary>
		/// Reads the state straight from SQLite by column position, so it depends on Sync_State's
		/// column order. Columns 1–8 are FileId, FtmId, TreeId, TreeName, TreeRights, LocaleId,
		/// TreeModified and status; 10–12 are start, end and last sync; 13–15 are error code,
		/// message and IsSyncing; 16 is the hints state. Column 9 is not read.
		/// </summary>
		private static FtmSyncState GetCurrentState(System.Data.SQLite.SQLiteCommand cmd, bool getRestoreEntry)
        {
            FtmSyncState syncState = null;

			try
			{
			    // Id -1 selects the restore entry and Id > 0 selects the current state.
			    if (getRestoreEntry)
                {
                    cmd.CommandText = "select * from [Sync_State] where Id = -1;";
                }
                else
                {
                    cmd.CommandText = "select * from [Sync_State] where Id > 0;";
                }



				using (var reader = cmd.ExecuteReader())
				{
					if (reader != null && reader.HasRows)
					{
						// Only the first row returned is turned into a state.
						if (reader.Read()) {
							syncState = new FtmSyncState {
								FileId = reader.GetGuid(1),
								FtmId = reader.GetGuid(2),
								TreeId = reader.GetInt64(3),
								TreeName = reader.GetString(4),
								TreeRights = reader.GetInt32(5),
								LocaleId = reader.GetInt32(6),
								TreeModified = DateTime.SpecifyKind(reader.GetDateTime(7), DateTimeKind.Utc),
								Status = new SyncStatus {
									State = (SyncState)reader.GetInt32(8),
									TreeId = reader.GetInt64(3),
									ErrorCode = reader.GetInt32 (13),
									ErrorDetails = reader.GetString (14)
								},
								SyncStart = DateTime.SpecifyKind(reader.GetDateTime(10), DateTimeKind.Utc),
								SyncEnd = DateTime.SpecifyKind(reader.GetDateTime(11), DateTimeKind.Utc),
								LastSync = DateTime.SpecifyKind(reader.GetDateTime(12), DateTimeKind.Utc),
								IsSyncing = reader.GetBoolean (15)
							};

						    // Hints Upload sync state (hints synchronization) column may not exist. Ignore any problems with it here.
						    try
						    {
						        // Read in its own try so that a database without this column still
						        // yields a state. A negative value is clamped to 0.
						        int s = reader.GetInt32(16);
						        if (s < 0)
						            s = 0;

						        syncState.HintsSyncState = (HintsSyncState)s;
                            }
						    catch (Exception) {}
						}
					}

					if (reader != null) {
						reader.Close ();
					}
				}
			}
			catch (Exception) {
				// Any failure, such as a missing table or a column of the wrong type, ends as
				// null. Callers cannot tell it apart from "no state".
				syncState = null;
			}

			return syncState;
		}

		/// <summary>
		/// Marks the document's project in SyncProjects as starting an incremental sync. It sets
		/// IsSyncing, a NotSet state, the start time, a 1970 end time and an Unknown task type. It
		/// returns quietly when the document has no FtmId or the project isn't found.
		/// </summary>
		public void UpdateStateBeginIncremental()
        {
			try
			{
				VerifyDatabase();
				var projId = dataProvider.SyncStateProvider.GetFtmId();
				if (!projId.HasValue)
					return;
                using (var syncProjects = new SyncProjects(false))
				{
					var bulkState = syncProjects.FindProject(projId.Value);
					if (bulkState != null)
					{
						bulkState.IsSyncing = true;
						bulkState.State = SyncState.NotSet;
						bulkState.SyncStart = DateTime.UtcNow;
						bulkState.SyncEnd = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
						bulkState.TaskType = SyncType.Unknown;
						syncProjects.UpdateProject(bulkState);
					}
				}
			}
			catch (System.Data.SQLite.SQLiteException ex)
			{
				// Unchecked so that casting the extended result code to int wraps instead of
				// throwing if it is out of int range.
				unchecked
				{
					if (dataProvider.ExtendedResultCode.HasValue)
					{
						int extResult = (int)dataProvider.ExtendedResultCode.Value;
						// Logged only when the provider reports an extended code. The exception is
						// rethrown either way.
						SyncLog.AddLogEntry($"SQLiteException has been catched in {nameof(UpdateStateBeginIncremental)}. Result: {ex.ErrorCode:D}, ExtResult: {extResult:D}");
					}
				}
				// The bare throw keeps the original stack trace for the caller.
				throw;
			}
		}

        /// <summary>
        /// Updates the state of the synchronization operation within the current open FTM document.
        /// </summary>
        /// <param name="syncStatus"></param>
        public void UpdateState(SyncStatus syncStatus, bool syncFinished = false, bool verifyDatabase = true)
        {
            // Callers that have just verified the database can pass false to skip the check.
            if (verifyDatabase)
                VerifyDatabase();

            // Only the current row (Id > 0) is edited. The method does nothing if there is none.
            var state = dataProvider.SyncStateProvider.GetState(false);

            if (state != null)
            {
                state.ErrorCode = syncStatus.ErrorCode;
                // A null error text is stored as an empty string, so the row never holds null
                // here.
                state.ErrorMessage = string.IsNullOrEmpty(syncStatus.ErrorDetails) ? string.Empty : syncStatus.ErrorDetails;
                state.SyncStatus = (int)syncStatus.State;

                // Only a finished sync stamps the end time and clears IsSyncing. Otherwise just
                // the status fields change.
                if (syncFinished)
                {
                    state.SyncEnd = DateTime.UtcNow;
				    state.IsSyncing = false;
			    }
			    dataProvider.SyncStateProvider.UpdateState(state);
		    }
	    }

        /// <summary>
        /// Sets the updated online tree modified date to sync state and syncs _ProjInfo table (if available).
        /// </summary>
        /// <param name="ftmSyncState">The least on ftmSyncState attributes</param>
        public FtmSyncState UpdateOnlineTreeModified(FtmSyncState ftmSyncState)
        {
            // Null input returns null without touching any store.
            if (ftmSyncState == null) {
                return null;
            }
            try {
                // Fetches the online tree attributes. A null result leaves the given state and
                // both stores unchanged.
                var tree = GetSyncAttributes(ftmSyncState.TreeId);
                if (tree != null) { 
                    // The caller's object is changed first, then SyncProjects is saved, then the
                    // state row is updated. A failure part way leaves the later stores unchanged.
                    ftmSyncState.TreeModified = tree.DateModified;
					// update the syccprojects
					using (var syncProjects = new SyncProjects(true))
					{
						// update the sync marker
						var bulkState = syncProjects.FindProject(ftmSyncState.TreeId);
						if (bulkState != null)
						{
							bulkState.TreeModified = tree.DateModified;
							syncProjects.UpdateProject(bulkState);
							syncProjects.SaveChanges();
						}
					}
                    FTM.Data.DF.Sync.DataObjects.State state = null;

                    // Get the existing state
                    state = dataProvider.SyncStateProvider.GetState(false);
                    if (state != null) {
                        state.TreeModified = tree.DateModified;

                        dataProvider.SyncStateProvider.UpdateState(state);
                    }
                }
            } catch {
            }
            return ftmSyncState;
        }

        /// <summary>
        /// Updates the state of the synchronization operation within the current open FTM document.
        /// </summary>
        /// <param name="ftmState"></param>
        public void UpdateFtmState(FtmSyncState ftmState, bool syncFinished = false, bool verifyDatabase = true)
        {
            // The status goes first through UpdateState, which may stamp SyncEnd and clear
            // IsSyncing. The row is then re-read, so the time and tree fields below are applied on
            // top of that.
            UpdateState(ftmState.Status, syncFinished, verifyDatabase);

            var state = dataProvider.SyncStateProvider.GetState(false);

            if (state != null)
            {
                state.SyncStart = ftmState.SyncStart;

                // When the sync is finished, the caller's SyncEnd overrides the current time that
                // UpdateState just stamped.
                if (syncFinished)
                {
                    state.SyncEnd = ftmState.SyncEnd;
                }

                state.TreeModified = ftmState.TreeModified;
                state.TreeId = ftmState.TreeId;

                // A LastSync in 1970 or earlier counts as unset and becomes the current UTC time.
                // For example, the 1970-01-01 placeholder from UpdateSyncState becomes "now".
                if (ftmState != null && ftmState.LastSync.Year > 1970) {
                    state.LastSync = ftmState.LastSync;
                }
                else {
                    state.LastSync = DateTime.UtcNow;
                }

                dataProvider.SyncStateProvider.UpdateState(state);
            }
		}

		/// <summary>
		/// Applies the status, then the tree modified date. It returns the re-read row, or null
		/// when there is none.
		/// </summary>
		internal FTM.Data.DF.Sync.DataObjects.State UpdateState(FtmSyncState ftmState, bool syncFinished = false)
		{
			UpdateState(ftmState.Status, syncFinished, true);

			var state = dataProvider.SyncStateProvider.GetState(false);

			if (state != null)
			{
                state.TreeModified = ftmState.TreeModified;

				dataProvider.SyncStateProvider.UpdateState(state);
			}
			return state;
		}

		/// <summary>
		/// Stamps LastSync with the current UTC time on the current row. It returns the row, or
		/// null if there is none.
		/// </summary>
		internal FTM.Data.DF.Sync.DataObjects.State SyncComplete()
		{
			VerifyDatabase();

			var state = dataProvider.SyncStateProvider.GetState(false);

			if (state != null)
			{
				state.LastSync = DateTime.UtcNow;

				dataProvider.SyncStateProvider.UpdateState(state);
			}

			return state;
		}

		/// <summary>
		/// Throws ApplicationException("No database.") when there is no provider or the sync
		/// database check fails. Most mutating methods call this first.
		/// </summary>
		private void VerifyDatabase()
		{
			if (dataProvider == null || !dataProvider.VerifySyncDb())
				throw new ApplicationException("No database.");
		}

		/// <summary>
		/// Checks a file against a freshly created empty sync database by comparing their counts of
		/// Sync_ tables. It returns false for a missing file, the temporary sync mappings database
		/// path, a count of 0 or less, or any exception.
		/// </summary>
		private static bool DatabaseHasCorrectTables(string dbPath)
		{
			bool correctDb = false;

			// The temporary mappings database is always reported as not correct.
			// GetCurrentState(path) can therefore delete it after a read error.
			if (File.Exists(dbPath) && dbPath != FileUtils.GetTempSyncMappingsDbFilePath())
			{
				try
				{
					int interiorCount = GetTableCount(dbPath);

					if (interiorCount > 0)
					{
						int version = 0;
						// Creates a throwaway file name for the reference database. version is
						// filled in by the helper and not used afterwards.
						string tempPath = FileUtils.CreateNextTempFile("tmpSyncDbTest", "sync", ref version, false);
						DataProvider.CreateEmptySyncDb(tempPath, true);

						if (File.Exists(tempPath))
						{

							int exteriorCount = GetTableCount(tempPath);
							// Only the counts are compared, not the names. Five Sync_ tables
							// against five passes even if the names differ.
							if (interiorCount == exteriorCount)
								correctDb = true;

							try
							{
								// Delete the temporary test file
								File.Delete(tempPath);
							}
							catch { }
						}
					}
				}
				catch { }
            }

			return correctDb;
		}

		/// <summary>
		/// Delegates to RemoveSyncInfo with the same path.
		/// </summary>
		public static void RemoveSyncTables(string dbPath)
		{
			RemoveSyncInfo(dbPath);
		}
        
		/// <summary>
		/// Returns -1 when the query yields no row.
		/// </summary>
		private static int GetTableCount(string dbPath)
		{
			int result = -1;

			var connFileSync = SyncDbUtil.CreateConnectionString(dbPath);

			using (var connSync = new System.Data.SQLite.SQLiteConnection(connFileSync.ConnectionString))
			{
				connSync.Open();

				using (System.Data.SQLite.SQLiteCommand cmd = connSync.CreateCommand())
				{
					// The ESCAPE '$' makes the underscore literal, so 'Sync_State' matches but
					// 'SyncState' or 'Syncs' do not.
					cmd.CommandText = @"SELECT count(*) as cnt FROM sqlite_master WHERE type = 'table' and name LIKE 'Sync$_%' ESCAPE '$'";

					using (var reader = cmd.ExecuteReader())
					{
						if (reader != null && reader.HasRows)
						{
                            if (reader.Read())
                            {
                                result = reader.GetInt32(0);
                            }

                            reader.Close();
						}
					}
				}

				connSync.Close();
			}

			return result;
		}


        /// <summary>
        /// Encrypts the database file first, then opens it and runs the command overload. Any
        /// exception gives false, and the connection is closed in the finally block.
        /// </summary>
        public static bool UpdateForSyncFilesRestore(string dbPath, Guid newFtmId)
        {
            bool succeeded = true;

            System.Data.SQLite.SQLiteConnection connSync = null;

            try
            {
                SyncDbUtil.EncryptDatabase(dbPath);

                // Open sqlite connection to the database.
                var connFileSync = SyncDbUtil.CreateConnectionString(dbPath);

                connSync = new System.Data.SQLite.SQLiteConnection(connFileSync.ConnectionString);

                connSync.Open();

                using (System.Data.SQLite.SQLiteCommand cmd = connSync.CreateCommand())
                {
                    succeeded = UpdateForSyncFilesRestore(cmd, newFtmId);
                }
            }
            catch
            {
                succeeded = false;
            }
            finally
            {
                if (connSync != null)
                {
                    connSync.Close();
                    connSync = null;
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Turns the current state into the restore entry for a new project id. Any old restore row
        /// (Id -1) is deleted first. If no current row exists, nothing is renamed and the method
        /// still returns true.
        /// </summary>
        public static bool UpdateForSyncFilesRestore(System.Data.SQLite.SQLiteCommand cmd, Guid newFtmId)
        {
            bool succeeded = true;

            try
            {
                cmd.CommandText = "delete from [Sync_State] where Id = -1;";

                cmd.ExecuteNonQuery();

                cmd.CommandText = "select * from [Sync_State] where Id > 0;";

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader != null && reader.HasRows)
                    {
                        if (reader.Read())
                        {
                            var syncEnd = reader.GetDateTime(13);

                            // The reader is closed before the same command is reused for the
                            // update.
                            reader.Close();

                            // The update has no WHERE clause, so every row in Sync_State gets Id
                            // -1 and the new FtmId.
                            cmd.CommandText = "update [Sync_State] set Id = -1, FtmId = @ftmId";
                            // The id is bound as its string form rather than as a Guid value.
                            cmd.Parameters.AddWithValue("@ftmId", newFtmId.ToString());

                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch
            {
                succeeded = false;
            }

            return succeeded;
        }

        /// <summary>
        /// Updates the restore state's entry for current tree, to be used for restoring sync files in this tree.
        /// </summary>
        public bool SetStateToRestoreState()
        {
            // Returns false when there is no provider or the provider reports failure.
            return dataProvider?.SyncStateProvider.UpdateForSyncFilesRestore(ftmProjectId) == true;
        }

        /// <summary>
        /// Returns false without touching the provider when no database path is set.
        /// </summary>
        public bool RemoveRestoreStateEntry()
        {
            if (string.IsNullOrEmpty(DatabasePath))
            {
                return false;
            }

            return dataProvider?.SyncStateProvider.RemoveRestoreStateEntry() == true;
        }

        #endregion

        #region Errors Handling

        /// <summary>
        /// Set by InitiateIncrementalDownload and cleared by FreeResourcesAfterIncrementalDownload.
        /// </summary>
        public ISyncErrorHandler SyncErrorHandler => _syncErrorHandler;

        public bool IsAuthorizationFailed(Exception ex)
        {
            // Compares the exception message exactly against StringAuthorizationFailed, with no
            // case folding.
            if (ex.Message == StringAuthorizationFailed) return true;
            return false;
        }

        #endregion ErrorsHandling

        #region Sync EditLocking

        /// <summary>
        /// Builds the lock view from the stored settings. IsSameMachine is true when no machine is
        /// recorded or it matches this machine. IsMostRecentVersion also needs the stored path to
        /// be empty or equal, ignoring case, to the current tree data path. For example, an empty
        /// machine with a different path gives same machine true but most recent false.
        /// </summary>
        public SyncEditLockState GetEditLockState(long amtTreeId)
        {
            SyncEditLockState retlockState = new SyncEditLockState();

            FtmSyncSetting syncSettings = GetSettings();

            retlockState.IsSameMachine =  String.IsNullOrEmpty(syncSettings.LastOpenedOnMachine) || 
                                    (syncSettings.LastOpenedOnMachine == Environment.MachineName);

            retlockState.IsMostRecentVersion = retlockState.IsSameMachine && 
                                                (
                                                    String.IsNullOrEmpty(syncSettings.LastFtmFilePath) ||
                                                    syncSettings.LastFtmFilePath.Equals(FileUtils.FtmTreeDataFilePath,StringComparison.InvariantCultureIgnoreCase)
                                                );
            retlockState.MostRecenbtVersionMachine = syncSettings.LastOpenedOnMachine;
            retlockState.MostRecentVersionFilePath = syncSettings.LastFtmFilePath;
            // The current local time, not a value read from the settings.
            retlockState.MostRecentVersionDateTime = DateTime.Now;
            return retlockState;
        }

        /// <summary>
        /// Only the machine name and file path are persisted. The flags and timestamp of lockState
        /// are not saved.
        /// </summary>
        public void SetEditLockState(SyncEditLockState lockState)
        {
            FtmSyncSetting syncSettings = GetSettings();
            syncSettings.LastOpenedOnMachine = lockState.MostRecenbtVersionMachine;
            syncSettings.LastFtmFilePath = lockState.MostRecentVersionFilePath;
            SetSetting(syncSettings);
        }

        #endregion SyncEditLocking

        #region Begin Synchronization


        /// <summary>
        /// An exception is kept in Error and reported as false. A false result can mean either
        /// refused or failed, and Error tells them apart.
        /// </summary>
        public bool AuthorizeSync(SyncOperation operation)
        {
            try
            {
                return syncService.AuthorizeSync(operation);
            }
            catch (Exception ex)
            {
                this.Error = ex;
                return false;
            }
        }


        /// <summary>
        /// Queues validation only when ready and the state is NotSet or Error. States such as Valid
        /// or Invalid are not validated again here.
        /// </summary>
        public void InitiateValidateSyncState()
        {
            if (IsReady)
            {
                if (Settings.Default.SyncValidateState == SyncValidateState.NotSet ||
                    Settings.Default.SyncValidateState == SyncValidateState.Error)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(ValidateSyncState);
                }
            }
        }

        /// <summary>
        /// Takes an object so it can serve as a thread pool callback. The restore entry is looked
        /// up only while the setting is ValidatingTreeId. If a restore entry exists, the method
        /// returns and leaves the setting as it was.
        /// </summary>
        public void ValidateSyncState(object forceRefresh)
        {
            // If there is a tree in sync, get the ft attributes and state.
            var state = GetCurrentState();

            var restoreFtmState = (Settings.Default.SyncValidateState == SyncValidateState.ValidatingTreeId) ? GetCurrentState(true) : null;

            if (state == null && restoreFtmState == null)
            {
                Settings.Default.SyncValidateState = SyncValidateState.NotSynced;
                return;
            }

            if (restoreFtmState != null)
            {
                return;
            }

            var force = false;

            // Only a boxed true forces a refresh. When queued by InitiateValidateSyncState the
            // argument is null, so force stays false.
            if (forceRefresh != null && forceRefresh is bool?)
            {
                if ((forceRefresh as bool?).GetValueOrDefault(false))
                    force = true;
            }

            try
            {

                // A TreeId of 0 or less skips the online call. The null treeInfo then leads the
                // next step to Http and Invalid.
                var treeInfo = state.TreeId > 0 ? GetSyncAttributes(state.TreeId, force) : null;

                ValidateSyncState(treeInfo, state, null);

                // Does anything only if the previous step left the state Valid.
                ValidateSyncStateTreeForUser(treeInfo);
            }
            catch (Exception ex)
            {
                // After any exception the state is Error, so a later InitiateValidateSyncState
                // will queue validation again.
                Settings.Default.SyncValidateState = SyncValidateState.Error;
                if (IsAuthorizationFailed(ex))
                {
                    Settings.Default.SyncValidateError = SyncValidateErrorType.Unauthorized;
                }
                else
                {
                    Settings.Default.SyncValidateError = SyncValidateErrorType.Http;
                }
            }
        }

        /// <summary>
        /// Has three outcomes. A tree id above 0 gives Valid. A tree id of 0 gives TreeIdNotFound
        /// and Invalid. A null treeInfo or a negative id gives Http and Invalid.
        /// </summary>
        public void ValidateSyncState(MemberTreeAttributes treeInfo, FtmSyncState state, Exception treeInfoException)
        {
            Settings.Default.SyncValidateState = SyncValidateState.Validating;

            Settings.Default.SyncValidateError = SyncValidateErrorType.Success;

            if (treeInfo != null && treeInfo.TreeId > 0)
            {
                Settings.Default.SyncValidateState = SyncValidateState.Valid;
            }
            else if (treeInfo != null && treeInfo.TreeId == 0)
            {
                Settings.Default.SyncValidateError = SyncValidateErrorType.TreeIdNotFound;
            }
            else
            {
                Settings.Default.SyncValidateError = SyncValidateErrorType.Http;
            }

            if (Settings.Default.SyncValidateState != SyncValidateState.Valid)
            {
                Settings.Default.SyncValidateState = SyncValidateState.Invalid;
            }
        }

        /// <summary>
        /// Checks access in one of two ways. If both the tree owner and the signed-in user id are
        /// known, it re-fetches the tree with its owner and compares them case-insensitively.
        /// Otherwise it scans the user's tree list for a matching TreeId. An exception sets Error
        /// without changing the error type.
        /// </summary>
        public void ValidateSyncStateForUser(MemberTreeAttributes treeInfo)
        {
            var hasRights = false;

            try
            {
                Settings.Default.SyncValidateState = SyncValidateState.Validating;

                var context = FTMSecurity.GetCredentials();

                if (!string.IsNullOrEmpty(treeInfo.TreeOwnerId) && !string.IsNullOrEmpty(context.AuthToken.UserId))
                {
                    // Get the treeInfo with TreeOwnerId
                    var newTreeInfo = GetTreeAttributes(treeInfo.TreeId, true);

                    if (!string.IsNullOrEmpty(newTreeInfo?.TreeOwnerId))
                    {
                        // Compare if current user is the owner of tree
                        hasRights = newTreeInfo.TreeOwnerId.ToLowerInvariant().Equals(context.AuthToken.UserId.ToLowerInvariant());
                    }
                }
                else
                {
                    // Get all trees and check the treeId here.
                    var trees = ListMemberTrees();

                    if (trees != null)
                    {
                        foreach (var memberTreeAttributes in trees)
                        {
                            if (memberTreeAttributes.TreeId.CompareTo(treeInfo.TreeId) == 0)
                            {
                                hasRights = true;
                                break;
                            }
                        }
                    }
                }

                Settings.Default.SyncValidateState = hasRights ? SyncValidateState.Valid : SyncValidateState.Invalid;
                if (!hasRights)
                    Settings.Default.SyncValidateError = SyncValidateErrorType.Unauthorized;
            }
            catch
            {
                Settings.Default.SyncValidateState = SyncValidateState.Error;
            }
        }

        /// <summary>
        /// Runs only when the state is already Valid, and uses the given treeInfo without a network
        /// call. A missing owner or user id counts as no rights, giving Invalid and Unauthorized.
        /// </summary>
        public void ValidateSyncStateTreeForUser(MemberTreeAttributes treeInfo)
        {
            if (Settings.Default.SyncValidateState != SyncValidateState.Valid)
                return;

            var hasRights = false;

            var context = FTMSecurity.GetCredentials();

            if (!string.IsNullOrEmpty(treeInfo?.TreeOwnerId) && !string.IsNullOrEmpty(context?.AuthToken?.UserId))
            {
                hasRights = treeInfo.TreeOwnerId.ToLowerInvariant().Equals(context.AuthToken.UserId.ToLowerInvariant());
            }

            Settings.Default.SyncValidateState = hasRights ? SyncValidateState.Valid : SyncValidateState.Invalid;
            if (!hasRights)
                Settings.Default.SyncValidateError = SyncValidateErrorType.Unauthorized;
        }

        /// <summary>
        /// DoUpload is called on the caller's thread rather than queued on the thread pool.
        /// </summary>
        public void InitiateBulkUpload(Data.Project projectData, string extraDataFile, SyncImportOptions importOptions)
        {
            if (IsReady)
            {
                var bulkUpload = new ProjectUpload(projectData, extraDataFile, ProjectBase.NewMediaFiles(projectData));
                bulkUpload.DoUpload(importOptions);
            }
        }

		[Obsolete("The method should not be public anymore.", false)]
		public FtmSyncState UploadProject(Data.Project projectData, string extraDataFile)
        {
            var bulkUpload = new ProjectUpload(projectData, extraDataFile, ProjectBase.NewMediaFiles(projectData));
            return bulkUpload.UploadProject();
        }

        /// <summary>
        /// DoDownload(null) also runs on the caller's thread.
        /// </summary>
        public void InitiateBulkDownload(string treeName, long treeId)
        {
            if (IsReady)
            {
                var bulkDownload = new ProjectDownload(treeId, treeName);
                bulkDownload.DoDownload(null);
            }
        }

		[Obsolete("The method should not be public anymore.", false)]
		public FtmSyncProject DownloadProject(string treeName, long treeId)
        {
            var bulkDownload = new ProjectDownload(treeId, treeName);

            return bulkDownload.DownloadProject();
        }

        /// <summary>
        /// Queued on the thread pool, so this returns at once with no result.
        /// </summary>
        public void InitiateExportIds(MemberTreeAttributes treeInfo, string ftmTreeName)
        {
            if (IsReady)
            {
                var bulkExport = new ExportIdsDownload(treeInfo, ftmTreeName);
                ThreadPool.QueueUserWorkItem(bulkExport.DoDownload);
            }
        }

		[Obsolete("The method should not be public anymore.", false)]
        public FtmSyncProject ExportIds(MemberTreeAttributes treeInfo, string ftmTreeName)
        {
            var bulkExport = new ExportIdsDownload(treeInfo, ftmTreeName);

            return bulkExport.DownloadProject();
        }

		/// <summary>
		/// The error handler is stored only when ready, before the download is queued, so it is in
		/// place when the worker starts.
		/// </summary>
		public void InitiateIncrementalDownload(
            MemberTreeAttributes treeInfo,
            string ftmTreeName = null,
            ISyncErrorHandler syncErrorHandler = null,
            TaldaTor.Shared.Interfaces.IDataService dataService = null,
            List<string> amtIds = null
        )
        {
			if (IsReady)
            {
                _syncErrorHandler = syncErrorHandler;

                var incrDownload = new IncrementalDownload(treeInfo, ftmTreeName, dataService, amtIds);
                ThreadPool.QueueUserWorkItem(incrDownload.DoDownload);
            }
        }

        /// <summary>
        /// Frees any resources that were used for the Incremental Download session.
        /// To be called immediately after sync operation finishes to ensure that any
        /// dependent (e.g. dataService passed in InitiateIncrementalDownload smth) 
        /// calls are unpinned in a bullet-proof timely fashion
        /// </summary>
        public void FreeResourcesAfterIncrementalDownload()
        {
            // After this, SyncErrorHandler returns null.
            _syncErrorHandler = null;
        }


        /// <summary>
        /// Synchronous variant with no tree name, data service or id list.
        /// </summary>
        public FtmSyncProject IncrementalDownload(MemberTreeAttributes treeInfo)
        {
            var incrDownload = new IncrementalDownload(treeInfo, null, null, null);

            return incrDownload.DownloadProject();
        }

        /// <summary>
        /// Queued on the thread pool. The synchronous FullIncrementalDownload below returns the
        /// project instead.
        /// </summary>
        public void InitiateFullIncrementalDownload()
        {
            if (IsReady)
            {
                var incrDownload = new FullIncrementalDownload();
                ThreadPool.QueueUserWorkItem(incrDownload.DoDownload);
            }
        }

        public FtmSyncProject FullIncrementalDownload()
        {
            var incrDownload = new FullIncrementalDownload();

            return incrDownload.DownloadProject();
        }

        /// <summary>
        /// Queued on the thread pool. IncrementalValidateUpload below runs the same work
        /// synchronously.
        /// </summary>
        public void InitiateIncrementalValidateUpload(Data.Project projectData)
        {
            if (IsReady)
            {
                var incrValidateUpload = new IncrementalValidateUpload(projectData);
                ThreadPool.QueueUserWorkItem(incrValidateUpload.DoUpload);
            }
        }

        public FtmSyncState IncrementalValidateUpload(Data.Project projectData)
        {
            var incrValidateUpload = new IncrementalValidateUpload(projectData);

            return incrValidateUpload.UploadProject();
        }

        /// <summary>
        /// Prepare must come before Start. Start queues the DoUpload of whatever _incrementalUpload
        /// currently holds.
        /// </summary>
        public void InitiateIncrementalUpload(Data.Project projectData, string extraDataFile)
        {
			PrepareIncrementalUpload(projectData, extraDataFile, null);
			StartIncrementalUpload();
        }

		/// <summary>
		/// Prepares incremental sync upload.
		/// </summary>
		/// <param name="projectData">The FS project object.</param>
		/// <param name="extraDataFile">The extradata.xml file path.</param>
		public void PrepareIncrementalUpload(Data.Project projectData, string extraDataFile, System.Collections.Generic.List<FTM.Shared.MediaUploaded> mediasLocalPathes)
		{
			if (IsReady)
			{
				// Replaces any earlier prepared upload without ending it.
				_incrementalUpload = new IncrementalUpload(projectData, extraDataFile, mediasLocalPathes);
			}
		}

		/// <summary>
		/// Start incremental sync upload on worker thread.
		/// </summary>
		public void StartIncrementalUpload()
		{
			if (IsReady)
			{
				// Needs a prior PrepareIncrementalUpload made while ready.
				ThreadPool.QueueUserWorkItem(_incrementalUpload.DoUpload);
			}
		}

		/// <summary>
		/// Gets errors on Upload collected from medias download/upload/local processing
		/// </summary>
		/// <returns>Dictionary of errors with key=AmtId</returns>
		public Dictionary<int, Tuple<Exception, string>> GetUploadedMediaFilesErrors()
        {
            // Null when no upload has been prepared or after EndIncrementalSync.
            return _incrementalUpload?.MediaFilesErrors;
        }


        public void EndIncrementalSync()
        {
            // Ends the prepared upload and then drops it, so the media errors are no longer
            // reachable. With no upload prepared, it does nothing.
            if (this._incrementalUpload != null)
            {
                this._incrementalUpload.EndIncrementalSync();
                this._incrementalUpload = null;
            }
        }

        public void ImportOnlineDataComplete(DateTime modificationDate)
		{
			// Expects a current state to exist, since the result is used without a null check.
			var syncState = GetCurrentState();

			// Make sure to record the tree modified date of the online
			// data that we are up-to-date with
			syncState.TreeModified = modificationDate;
			// Persists the new date to the state row through the internal UpdateState, before the
			// project marker is updated.
			UpdateState(syncState);

			// update the syccprojects
			using (var syncProjects = new SyncProjects(true))
			{
				// update the sync marker
				var bulkState = syncProjects.FindProject(syncState.TreeId);
				// A tree that isn't in SyncProjects leaves the project store unchanged.
				if (bulkState != null)
				{
					bulkState.TreeModified = syncState.TreeModified;
					syncProjects.UpdateProject(bulkState);
				}
			}
		}


        /// <summary>
        /// Synchronous upload with no media list, returning the resulting state.
        /// </summary>
        public FtmSyncState IncrementalUpload(Data.Project projectData, string extraDataFile)
        {
            var incrUpload = new IncrementalUpload(projectData, extraDataFile, null);

            return incrUpload.UploadProject();
        }

        /// <summary>
        /// Queued on the thread pool. MediaUpload below does the same upload synchronously and
        /// returns its state.
        /// </summary>
        public void InitiateMediaUpload(Data.Project projectData)
        {
            if (IsReady)
            {
                var bulkMediaUpload = new ProjectMediaUpload(projectData);
                ThreadPool.QueueUserWorkItem(bulkMediaUpload.DoUpload);
            }
        }

        public FtmSyncState MediaUpload(Data.Project projectData)
        {
            var bulkMediaUpload = new ProjectMediaUpload(projectData);
            return bulkMediaUpload.UploadProject();
        }

        /// <summary>
        /// Remove temp media from amt
        /// </summary>
        /// <param name="projectData"></param>
        public bool MediaAPI3UploadRemoveTempMedia(Data.Project projectData, string tempMediaAMTId)
        {
            // A new upload object is built just to remove the temporary media item by its id.
            var bulkMediaUpload = new ProjectMediaUpload(projectData);
            return bulkMediaUpload.RemoveTempMediaByAmtID(tempMediaAMTId);
        }


        /// <summary>
        /// Gets the online state.
        /// </summary>
        /// <returns>The online state.</returns>
        public FtmSyncState GetOnlineState()
        {
            // The result is discarded here. The state is re-read after the check so that it
            // reflects any changes the check made.
            CheckOnlineState();

            return this.GetCurrentState();
        }

        /// <summary>
        /// Sets the online version has changes with a volatile write.
        /// </summary>
        public void UpdateOnlineVersionHasChanges()
        {
            bool onlineVersionHasChanges = CheckOnlineState();
            // A volatile write makes the new value visible to other threads that read
            // _onlineVersionHasChanges.
            Volatile.Write(ref _onlineVersionHasChanges, onlineVersionHasChanges);
        }

        public SyncStatus CheckStatus(Guid syncId)
        {
            // Exceptions from the service are not caught here, unlike in AuthorizeSync.
            return syncService.CheckSyncStatus(syncId);
        }
        #endregion
        #endregion
    }
}
