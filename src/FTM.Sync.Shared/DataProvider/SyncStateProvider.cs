/*
 * Keeps the sync state of a tree in Sync_State, where rows with a positive Id are live and the row
 * with Id -1 is the restore row. Values and Read share the Columns order: Values gives the sixteen
 * fields after Id as @p0 to @p15, and Read takes all seventeen columns with Id at index 0.
 * AddState numbers the next live row itself. UpdateForSyncFilesRestore moves the lowest live row
 * to -1 within a transaction, and ClearMappings empties the mapping tables listed by DataProvider.
 */
namespace FTM.Sync.Shared
{
    using System;
    using System.Data.SQLite;
    using FTM.Data.DF.Sync.DataObjects;

    /// <summary>
    /// Sync_State: one live row (Id > 0) and at most one restore row (Id = -1).
    /// </summary>
    public class SyncStateProvider
    {
        /// <summary>
        /// Values binds to every column here except Id, and Read's indexes follow this order.
        /// </summary>
        private const string Columns = "Id, FileId, FtmId, TreeId, TreeName, TreeRights, LocaleId, TreeModified, SyncStatus, SyncType, SyncStart, SyncEnd, LastSync, ErrorCode, ErrorMessage, IsSyncing, HintsSyncState";
        private readonly DataProvider db;

        public SyncStateProvider(DataProvider db)
        {
            this.db = db;
        }

        public State GetState(bool restore = false)
        {
            // The live query sorts by Id, so the lowest positive Id wins when more than one live
            // row exists; the restore query matches only Id -1.
            return db.QueryFirst($"SELECT {Columns} FROM [Sync_State] WHERE " + (restore ? "Id = -1" : "Id > 0 ORDER BY Id"), Read);
        }

        public Guid? GetFtmId()
        {
            // The ?. operator turns a missing live row into null instead of throwing.
            return GetState()?.FtmId;
        }

        /// <summary>
        /// Adds the state as the next live row.
        /// </summary>
        public void AddState(State state)
        {
            // The Id comes from a subquery over live rows only: with live Ids 1 and 3 the new Id
            // is 4, and with none IFNULL gives 0 + 1 = 1; the restore row's -1 never counts.
            db.Execute($"INSERT INTO [Sync_State] ({Columns}) VALUES ((SELECT IFNULL(MAX(Id), 0) + 1 FROM [Sync_State] WHERE Id > 0), @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15)", Values(state));
        }

        public void UpdateState(State state)
        {
            var values = Values(state);
            // Values gives sixteen items, so the array has seventeen slots, and the Id goes in the
            // last slot, index 16, to match @p16.
            var args = new object[values.Length + 1];
            values.CopyTo(args, 0);
            args[values.Length] = state.Id;
            // When no row has this Id, nothing changes and no error is raised.
            db.Execute("UPDATE [Sync_State] SET FileId = @p0, FtmId = @p1, TreeId = @p2, TreeName = @p3, TreeRights = @p4, LocaleId = @p5, TreeModified = @p6, SyncStatus = @p7, SyncType = @p8, SyncStart = @p9, SyncEnd = @p10, LastSync = @p11, ErrorCode = @p12, ErrorMessage = @p13, IsSyncing = @p14, HintsSyncState = @p15 WHERE Id = @p16", args);
        }

        /// <summary>
        /// Removes the live row; the restore row stays.
        /// </summary>
        public void DeleteState()
        {
            // Removes every positive-Id row.
            db.Execute("DELETE FROM [Sync_State] WHERE Id > 0");
        }

        /// <summary>
        /// Turns the live row into the restore row for the given project.
        /// </summary>
        public bool UpdateForSyncFilesRestore(Guid ftmId)
        {
            using (var transaction = db.BeginTransaction())
            {
                // The old restore row is removed first, so after the move there is at most one row
                // with Id -1.
                db.Execute("DELETE FROM [Sync_State] WHERE Id = -1");
                // Only the row with the lowest live Id moves, and its FtmId is replaced. With no
                // live row the result is false, but the old restore row is still deleted once the
                // commit runs.
                var updated = db.Execute("UPDATE [Sync_State] SET Id = -1, FtmId = @p0 WHERE Id = (SELECT MIN(Id) FROM [Sync_State] WHERE Id > 0)", ftmId) > 0;
                transaction.Commit();
                return updated;
            }
        }

        public bool RemoveRestoreStateEntry()
        {
            // Returns true only when Execute returns a count above zero.
            return db.Execute("DELETE FROM [Sync_State] WHERE Id = -1") > 0;
        }

        /// <summary>
        /// Empties every id-mapping table.
        /// </summary>
        public void ClearMappings()
        {
            // Each table is emptied by its own statement, in the order DataProvider.MappingTables
            // lists them.
            foreach (var table in DataProvider.MappingTables)
            {
                db.Execute($"DELETE FROM [{table}]");
            }
        }

        private static object[] Values(State s)
        {
            // A null TreeName or ErrorMessage is stored as an empty string rather than NULL.
            return new object[]
            {
                s.FileId, s.FtmId, s.TreeId, s.TreeName ?? string.Empty, s.TreeRights, s.LocaleId, s.TreeModified, s.SyncStatus, s.SyncType,
                s.SyncStart, s.SyncEnd, s.LastSync, s.ErrorCode, s.ErrorMessage ?? string.Empty, s.IsSyncing, s.HintsSyncState
            };
        }

        private static State Read(SQLiteDataReader r)
        {
            // A NULL Guid column reads as Guid.Empty, and any non-zero IsSyncing reads as true.
            return new State
            {
                Id = r.GetInt64(0),
                FileId = r.IsDBNull(1) ? Guid.Empty : r.GetGuid(1),
                FtmId = r.IsDBNull(2) ? Guid.Empty : r.GetGuid(2),
                TreeId = DataProvider.GetLong(r, 3),
                TreeName = DataProvider.GetText(r, 4),
                TreeRights = (int)DataProvider.GetLong(r, 5),
                LocaleId = (int)DataProvider.GetLong(r, 6),
                TreeModified = DataProvider.GetDate(r, 7),
                SyncStatus = (int)DataProvider.GetLong(r, 8),
                SyncType = (int)DataProvider.GetLong(r, 9),
                SyncStart = DataProvider.GetDate(r, 10),
                SyncEnd = DataProvider.GetDate(r, 11),
                LastSync = DataProvider.GetDate(r, 12),
                ErrorCode = (int)DataProvider.GetLong(r, 13),
                ErrorMessage = DataProvider.GetText(r, 14),
                IsSyncing = DataProvider.GetLong(r, 15) != 0,
                HintsSyncState = (int)DataProvider.GetLong(r, 16)
            };
        }
    }
}
