/*
 * Keeps the Sync_* tables of one tree file on a single SQLite connection, and hands every table
 * provider the same instance. Callers open the file with DF_OpenDatabase, use the providers, then
 * close it. Every helper that touches the connection takes the one lock. A transaction from
 * BeginTransaction keeps that lock until it commits, rolls back or is disposed. While it is open,
 * other threads wait, and the owning thread re-enters the lock freely.
 */
namespace FTM.Sync.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using FTM.Data.DF.DataObjectProvider;
    using FTM.Data.DF.Utils;
    using DfSyncManager = FTM.Data.DF.Sync.SyncManager;

    /// <summary>
    /// The sync store of one tree file: the Sync_* tables on one connection, shared by every
    /// provider. All access is serialised on one lock; a transaction holds the lock until it ends,
    /// so the thread that began it can go on calling the providers.
    /// </summary>
    public class DataProvider
    {
        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running the list on an existing store only adds
        /// missing tables. The table count check below compares against this list's length, 17.
        /// </summary>
        private static readonly string[] Schema =
        {
            "CREATE TABLE IF NOT EXISTS [Sync_State] (Id INTEGER NOT NULL, FileId GUID, FtmId GUID, TreeId INTEGER NOT NULL DEFAULT 0, TreeName TEXT, TreeRights INTEGER NOT NULL DEFAULT 0, LocaleId INTEGER NOT NULL DEFAULT 0, TreeModified DATETIME, SyncStatus INTEGER NOT NULL DEFAULT 0, SyncType INTEGER NOT NULL DEFAULT 0, SyncStart DATETIME, SyncEnd DATETIME, LastSync DATETIME, ErrorCode INTEGER NOT NULL DEFAULT 0, ErrorMessage TEXT, IsSyncing BOOLEAN NOT NULL DEFAULT 0, HintsSyncState INTEGER NOT NULL DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS [Sync_Person] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmID INTEGER NOT NULL, AmtID TEXT, FamilySearchID TEXT, CreatedTime DATETIME, ModifiedTime DATETIME, IsTemplate INTEGER)",
            "CREATE TABLE IF NOT EXISTS [Sync_Relationship] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmID TEXT, AmtID TEXT, Type INTEGER NOT NULL, PersonID INTEGER NOT NULL, OtherID INTEGER NOT NULL, OwnerID INTEGER NOT NULL, CreatedTime DATETIME, ModifiedTime DATETIME)",
            "CREATE TABLE IF NOT EXISTS [Sync_Fact] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmID TEXT, AmtID TEXT, OwnerID INTEGER NOT NULL, FactID INTEGER, CreatedTime DATETIME, ModifiedTime DATETIME, IsTemplate INTEGER)",
            "CREATE TABLE IF NOT EXISTS [Sync_FactDelete] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmID TEXT, AmtID TEXT, OwnerID INTEGER NOT NULL)",
            "CREATE TABLE IF NOT EXISTS [Sync_Note] (ID INTEGER PRIMARY KEY AUTOINCREMENT, AmtID TEXT, FtmID TEXT, OwnerID INTEGER NOT NULL, OwnerType INTEGER NOT NULL, IsResearchNote BOOLEAN NOT NULL, IsPrivate BOOLEAN NOT NULL, CreatedTime DATETIME, ModifiedTime DATETIME, IsTemplate INTEGER)",
            "CREATE TABLE IF NOT EXISTS [Sync_Citation] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmID TEXT, AmtID TEXT, CitationID INTEGER NOT NULL, OwnerID INTEGER NOT NULL, CreatedTime DATETIME, ModifiedTime DATETIME, IsTemplate INTEGER)",
            // One reference per citation, fact and person: adding a second one fails.
            "CREATE TABLE IF NOT EXISTS [Sync_CitationReference] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmId TEXT, AmtId TEXT, FactId INTEGER NOT NULL, PersonId INTEGER NOT NULL, CitationId INTEGER NOT NULL, CreatedTime DATETIME, ModifiedTime DATETIME, IsTemplate INTEGER, UNIQUE (CitationId, FactId, PersonId))",
            "CREATE TABLE IF NOT EXISTS [Sync_Artifact] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmId TEXT, AmtId TEXT, Size INTEGER NOT NULL DEFAULT 0, FtmWid TEXT, FtmFileCaption TEXT, FtmFileDate TEXT, FtmFileDescription TEXT, AmtWidth INTEGER, AmtHeight INTEGER, CreatedTime DATETIME, ModifiedTime DATETIME, IsTemplate INTEGER)",
            "CREATE TABLE IF NOT EXISTS [Sync_ArtifactReference] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmId TEXT, AmtId TEXT, PersonId INTEGER NOT NULL, OwnerId INTEGER NOT NULL, Type INTEGER NOT NULL, CreatedTime DATETIME, ModifiedTime DATETIME)",
            "CREATE TABLE IF NOT EXISTS [Sync_MediaTag] (ID INTEGER PRIMARY KEY AUTOINCREMENT, PersonAmtId TEXT, MediaAmtId TEXT, X REAL, Y REAL, Width REAL, Height REAL)",
            "CREATE TABLE IF NOT EXISTS [Sync_Media] (ID INTEGER PRIMARY KEY AUTOINCREMENT, AmtId TEXT, FtmId INTEGER NOT NULL, Status INTEGER NOT NULL, FileName TEXT, Subtype INTEGER, CreatedTime DATETIME, ModifiedTime DATETIME)",
            "CREATE TABLE IF NOT EXISTS [Sync_Repository] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmId INTEGER NOT NULL, AmtId TEXT, CreatedTime DATETIME, ModifiedTime DATETIME, IsTemplate INTEGER)",
            "CREATE TABLE IF NOT EXISTS [Sync_Source] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmId INTEGER NOT NULL, AmtId TEXT, CreatedTime DATETIME, ModifiedTime DATETIME, IsTemplate INTEGER)",
            "CREATE TABLE IF NOT EXISTS [Sync_Weblink] (ID INTEGER PRIMARY KEY AUTOINCREMENT, FtmId TEXT, AmtId TEXT, OwnerId INTEGER NOT NULL)",
            "CREATE TABLE IF NOT EXISTS [Sync_Settings] (Name TEXT NOT NULL PRIMARY KEY, StringValue TEXT)",
            "CREATE TABLE IF NOT EXISTS [Sync_Tracking] (Id INTEGER NOT NULL, LinkId INTEGER NOT NULL)"
        };

        /// <summary>
        /// The tables ClearMappings empties.
        /// </summary>
        internal static readonly string[] MappingTables =
        {
            "Sync_Person", "Sync_Relationship", "Sync_Fact", "Sync_FactDelete", "Sync_Note", "Sync_Citation", "Sync_CitationReference",
            "Sync_Artifact", "Sync_ArtifactReference", "Sync_MediaTag", "Sync_Repository", "Sync_Source", "Sync_Weblink"
        };

        /// <summary>
        /// Lists the same 17 names as Schema. If one table is missing, the count is 16 and
        /// IsDatabaseSyncTablesExist returns false.
        /// </summary>
        private static readonly string TableCountSql = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name IN ('Sync_State', '"
            + string.Join("', '", MappingTables) + "', 'Sync_Media', 'Sync_Settings', 'Sync_Tracking')";

        /// <summary>
        /// The one lock for the connection and every query. Monitor is re-entrant, so a thread
        /// holding it can call other members that lock again.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Set only by DF_OpenDatabase and cleared by DF_CloseDatabase, both under sync.
        /// </summary>
        private SQLiteConnection connection;

        /// <summary>
        /// The providers get this instance so they share its connection and lock. No file is opened
        /// here.
        /// </summary>
        public DataProvider()
        {
            SyncStateProvider = new SyncStateProvider(this);
            SyncPersonProvider = new SyncPersonProvider(this);
            SyncRelationshipProvider = new SyncRelationshipProvider(this);
            SyncFactProvider = new SyncFactProvider(this);
            SyncFactDeleteProvider = new SyncFactDeleteProvider(this);
            SyncNoteProvider = new SyncNoteProvider(this);
            SyncCitationProvider = new SyncCitationProvider(this);
            SyncCitationReferenceProvider = new SyncCitationReferenceProvider(this);
            SyncArtifactProvider = new SyncArtifactProvider(this);
            SyncArtifactReferenceProvider = new SyncArtifactReferenceProvider(this);
            SyncMediaTagProvider = new SyncMediaTagProvider(this);
            SyncMediaProvider = new SyncMediaProvider(this);
            SyncRepositoryProvider = new SyncRepositoryProvider(this);
            SyncSourceProvider = new SyncSourceProvider(this);
            SyncSettingsProvider = new SyncSettingsProvider(this);
            SyncWeblinkProvider = new SyncWeblinkProvider(this);
        }

        /// <summary>
        /// Raised outside the lock, with the new connection string after an open and with null
        /// after a close.
        /// </summary>
        public event EventHandler<DfSyncManager.ConnectionChangedEventArgs> ConnectionChanged;

        public SyncStateProvider SyncStateProvider { get; }
        public SyncPersonProvider SyncPersonProvider { get; }
        public SyncRelationshipProvider SyncRelationshipProvider { get; }
        public SyncFactProvider SyncFactProvider { get; }
        public SyncFactDeleteProvider SyncFactDeleteProvider { get; }
        public SyncNoteProvider SyncNoteProvider { get; }
        public SyncCitationProvider SyncCitationProvider { get; }
        public SyncCitationReferenceProvider SyncCitationReferenceProvider { get; }
        public SyncArtifactProvider SyncArtifactProvider { get; }
        public SyncArtifactReferenceProvider SyncArtifactReferenceProvider { get; }
        public SyncMediaTagProvider SyncMediaTagProvider { get; }
        public SyncMediaProvider SyncMediaProvider { get; }
        public SyncRepositoryProvider SyncRepositoryProvider { get; }
        public SyncSourceProvider SyncSourceProvider { get; }
        public SyncSettingsProvider SyncSettingsProvider { get; }
        public SyncWeblinkProvider SyncWeblinkProvider { get; }

        /// <summary>
        /// The sync tables keep no journal, so there is no journal provider.
        /// </summary>
        public IJournalProvider JournalProvider => null;

        public bool IsDataAvailable
        {
            get
            {
                lock (sync)
                {
                    return connection != null && connection.State == ConnectionState.Open;
                }
            }
        }

        /// <summary>
        /// The extended SQLite result code of the last call on the connection, when it is open.
        /// </summary>
        public SQLiteErrorCode? ExtendedResultCode
        {
            // Calls IsDataAvailable while holding sync; the lock is re-entrant, so this does not
            // block.
            get
            {
                lock (sync)
                {
                    return IsDataAvailable ? connection.ExtendedResultCode() : (SQLiteErrorCode?)null;
                }
            }
        }

        /// <summary>
        /// Opens the tree file of the DF sync manager; with createIfNotExists the file and any
        /// missing Sync_* table are created. True when the sync tables are there.
        /// </summary>
        public bool DF_OpenDatabase(DfSyncManager syncManager, bool createIfNotExists)
        {
            if (syncManager == null)
            {
                throw new ArgumentNullException(nameof(syncManager));
            }
#pragma warning disable CS0618
            // The connection string comes from the sync manager and is then adjusted for this
            // connection.
            var builder = new SQLiteConnectionStringBuilder(syncManager.ConnectionString);
#pragma warning restore CS0618
            // DateTime values are stored as ticks. GetDate reads them back and marks them Utc
            // without converting them.
            builder.DateTimeFormat = SQLiteDateFormats.Ticks;
            // When creation is not asked for, a missing file makes Open fail instead of creating
            // an empty one.
            builder.FailIfMissing = !createIfNotExists;
            // The previous connection is closed first, which raises ConnectionChanged with null
            // even when the same file is reopened.
            DF_CloseDatabase();
            // Returns false without opening anything when the file is missing and creation is not
            // asked for.
            if (!createIfNotExists && !File.Exists(builder.DataSource))
            {
                return false;
            }
            lock (sync)
            {
                // The new connection is assigned only after Open and CreateTables succeed. If
                // either throws, connection stays null from the close above.
                var opened = new SQLiteConnection(builder.ConnectionString);
                opened.Open();
                if (createIfNotExists)
                {
                    CreateTables(opened);
                }
                connection = opened;
            }
            ConnectionChanged?.Invoke(this, new DfSyncManager.ConnectionChangedEventArgs(builder.ConnectionString));
            // The connection stays open even when this returns false because some tables are
            // missing.
            return IsDatabaseSyncTablesExist();
        }

        public void DF_CloseDatabase()
        {
            lock (sync)
            {
                // Closing twice is allowed. No event is raised when nothing was open.
                if (connection == null)
                {
                    return;
                }
                connection.Dispose();
                connection = null;
            }
            ConnectionChanged?.Invoke(this, new DfSyncManager.ConnectionChangedEventArgs(null));
        }

        /// <summary>
        /// Drops the sync store (every Sync_* table); the tree's own tables stay.
        /// </summary>
        public void DeleteDatabase()
        {
            lock (sync)
            {
                if (!IsDataAvailable)
                {
                    return;
                }
                // If DeleteTables throws, disposing the uncommitted transaction rolls it back, so
                // the tables are all dropped or none are.
                using (var transaction = connection.BeginTransaction())
                {
                    DfSyncManager.DeleteTables(connection);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Creates the file (replaced when overwrite is set) with empty Sync_* tables.
        /// </summary>
        public static void CreateEmptySyncDb(string path, bool overwrite)
        {
            // Uses its own short-lived connection, not this instance's. Without overwrite, an
            // existing file keeps its tables and only missing ones are added.
            if (overwrite && File.Exists(path))
            {
                File.Delete(path);
            }
            using (var created = new SQLiteConnection(SyncDbUtil.CreateConnectionString(path).ConnectionString))
            {
                created.Open();
                CreateTables(created);
            }
        }

        private static void CreateTables(SQLiteConnection target)
        {
            // All statements run in one transaction, so a failure leaves no partly created set of
            // tables.
            using (var transaction = target.BeginTransaction())
            using (var cmd = target.CreateCommand())
            {
                foreach (var sql in Schema)
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        public bool IsDatabaseSyncTablesExist()
        {
            lock (sync)
            {
                if (!IsDataAvailable)
                {
                    return false;
                }
                // True only when all 17 tables exist. A closed connection gives false instead of
                // throwing.
                return ScalarLong(TableCountSql) == Schema.Length;
            }
        }

        public bool VerifySyncDb()
        {
            return IsDatabaseSyncTablesExist();
        }

        public IDQTransaction BeginTransaction()
        {
            // Monitor.Enter is used instead of a lock block because the lock must outlive this
            // call; Transaction.End releases it. The returned transaction must be ended on the
            // same thread, because Monitor.Exit throws on a thread that does not own the lock.
            Monitor.Enter(sync);
            try
            {
                if (!IsDataAvailable)
                {
                    throw new InvalidOperationException("No database.");
                }
                return new Transaction(this, connection.BeginTransaction());
            }
            catch
            {
                // If there is no database or BeginTransaction throws, the lock is released at once
                // so no caller waits forever.
                Monitor.Exit(sync);
                throw;
            }
        }

        /// <summary>
        /// Runs the action on the connection (null when closed) while holding the lock.
        /// </summary>
        public void ExecuteAction(Action<IDbConnection> action)
        {
            lock (sync)
            {
                // The action runs under the lock and gets null when the connection is closed, so
                // it must check for null. It should not keep the connection after it returns.
                action(IsDataAvailable ? connection : null);
            }
        }

        public bool ImportSyncTrackingObjectExist(int id, int linkId)
        {
            // Returns false instead of throwing when the store has no sync tables.
            return IsDatabaseSyncTablesExist() && Scalar("SELECT 1 FROM [Sync_Tracking] WHERE Id = @p0 AND LinkId = @p1 LIMIT 1", id, linkId) != null;
        }

        /// <summary>
        /// Starts a new tracking round: rows of the last one are dropped.
        /// </summary>
        public void StartNewDataObjectTracking()
        {
            if (IsDatabaseSyncTablesExist())
            {
                // Rows are cleared only when the full set of tables exists. Otherwise this is a
                // no-op.
                Execute("DELETE FROM [Sync_Tracking]");
            }
        }

        public void EndNewDataObjectTracking()
        {
            if (IsDatabaseSyncTablesExist())
            {
                Execute("DELETE FROM [Sync_Tracking]");
            }
        }

        public void ResetIsSyncingState()
        {
            if (IsDatabaseSyncTablesExist())
            {
                // Clears the flag on every row, not just one tree's.
                Execute("UPDATE [Sync_State] SET IsSyncing = 0");
            }
        }

        internal int Execute(string sql, params object[] args)
        {
            lock (sync)
            {
                using (var cmd = Command(sql, args))
                {
                    // Returns the number of rows changed.
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The first column of the first row, or null when there is none or it is NULL.
        /// </summary>
        internal object Scalar(string sql, params object[] args)
        {
            lock (sync)
            {
                using (var cmd = Command(sql, args))
                {
                    // ExecuteScalar gives null when there is no row and DBNull for a NULL value.
                    // Both become null here.
                    var value = cmd.ExecuteScalar();
                    return value is DBNull ? null : value;
                }
            }
        }

        internal string ScalarString(string sql, params object[] args)
        {
            var value = Scalar(sql, args);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal long ScalarLong(string sql, params object[] args)
        {
            var value = Scalar(sql, args);
            // Both a missing row and NULL give 0, so 0 cannot be told apart from a stored zero.
            return value == null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        internal List<T> Query<T>(string sql, Func<SQLiteDataReader, T> read, params object[] args)
        {
            var result = new List<T>();
            lock (sync)
            {
                using (var cmd = Command(sql, args))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The read callback runs under the lock, with the reader still open. It
                        // should only copy columns and should not start other work on the
                        // connection.
                        result.Add(read(reader));
                    }
                }
            }
            return result;
        }

        internal T QueryFirst<T>(string sql, Func<SQLiteDataReader, T> read, params object[] args) where T : class
        {
            // " LIMIT 1" is appended, so sql must not already end with a LIMIT clause or a
            // semicolon. The class constraint lets null mean no row.
            var rows = Query(sql + " LIMIT 1", read, args);
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>
        /// Parameters are @p0, @p1... in the order given; null is stored as NULL.
        /// </summary>
        private SQLiteCommand Command(string sql, object[] args)
        {
            // Callers already hold sync. A closed connection makes every helper throw here.
            if (connection == null)
            {
                throw new InvalidOperationException("No database.");
            }
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                // Arguments bind by position: Scalar(sql, 5, 3) sets @p0 to 5 and @p1 to 3. A null
                // argument becomes DBNull so it is stored as NULL.
                cmd.Parameters.AddWithValue("@p" + i.ToString(CultureInfo.InvariantCulture), args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        internal static string GetText(SQLiteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        internal static long GetLong(SQLiteDataReader reader, int index)
        {
            // A NULL column reads as 0, the same as ScalarLong.
            return reader.IsDBNull(index) ? 0 : Convert.ToInt64(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        internal static DateTime GetDate(SQLiteDataReader reader, int index)
        {
            // A NULL column gives default(DateTime), not an error.
            return reader.IsDBNull(index) ? default(DateTime) : DateTime.SpecifyKind(reader.GetDateTime(index), DateTimeKind.Utc);
        }

        private sealed class Transaction : IDQTransaction
        {
            private readonly DataProvider owner;
            private readonly SQLiteTransaction transaction;
            /// <summary>
            /// Ensures the lock is released exactly once, because a second Monitor.Exit on a lock
            /// no longer held would throw.
            /// </summary>
            private bool ended;

            public Transaction(DataProvider owner, SQLiteTransaction transaction)
            {
                this.owner = owner;
                this.transaction = transaction;
            }

            public void Commit()
            {
                if (ended)
                {
                    throw new InvalidOperationException("The transaction has ended.");
                }
                // End runs in finally, so the lock is released and the transaction disposed even
                // when Commit throws. The transaction cannot be retried after that.
                try
                {
                    transaction.Commit();
                }
                finally
                {
                    End();
                }
            }

            public void Rollback()
            {
                if (ended)
                {
                    // A second Rollback, or one after Commit, does nothing, so Dispose after a
                    // commit is harmless.
                    return;
                }
                try
                {
                    transaction.Rollback();
                }
                finally
                {
                    End();
                }
            }

            public void Dispose()
            {
                // Disposing without committing rolls the work back, as a using block would need.
                Rollback();
            }

            private void End()
            {
                ended = true;
                // The transaction is disposed before the lock is released, so no other thread can
                // use the connection while it is still open.
                transaction.Dispose();
                Monitor.Exit(owner.sync);
            }
        }
    }
}
