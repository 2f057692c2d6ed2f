/*
 * Maps facts between their local composite ids and online ids in Sync_Fact. Sync_FactDelete
 * records facts whose mapping was removed after an online delete, kept per owner. Each insert or
 * local-id repair derives the numeric FactID column from the composite id, so lookups by numeric
 * fact id only see rows whose id parsed. Template flags are set on insert when a state is given,
 * read by IsTemplate and cleared per owner. The Async methods wrap the synchronous queries in
 * completed tasks.
 */
namespace FTM.Sync.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using FTM.Data.DF.Sync.DataObjects;

    /// <summary>
    /// Sync_Fact: FtmID is the fact's composite client id; one online id may sit under several owners.
    /// FactID keeps the numeric fact id parsed from FtmID.
    /// </summary>
    public class SyncFactProvider : SyncProviderBase
    {
        public SyncFactProvider(DataProvider db)
            : base(db, "Sync_Fact", "FtmID", "AmtID")
        {
        }

        public void AddFact(string ftmId, string amtId, long ownerId, DateTime created, DateTime modified)
        {
            // Without a state, IsTemplate is stored as NULL, which IsTemplate reads as not a
            // template.
            Add(ftmId, amtId, ownerId, created, modified, null);
        }

        public void AddFact(string ftmId, string amtId, long ownerId, DateTime created, DateTime modified, int state)
        {
            Add(ftmId, amtId, ownerId, created, modified, TemplateFlag(state));
        }

        private void Add(string ftmId, string amtId, long ownerId, DateTime created, DateTime modified, int? template)
        {
            // FactID is computed from the composite id at insert time; an id that does not parse
            // stores NULL.
            Db.Execute("INSERT INTO [Sync_Fact] (FtmID, AmtID, OwnerID, FactID, CreatedTime, ModifiedTime, IsTemplate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                ftmId, amtId, ownerId, FactIdOf(ftmId), created, modified, template);
        }

        /// <summary>
        /// Gives the row of this online id and owner the right local id; true when one was wrong.
        /// </summary>
        public bool UpdateFactWithBadFtmId(string ftmId, string amtId, long ownerId, DateTime created, DateTime modified)
        {
            // The IS NULL test is needed because NULL <> @p0 is not true in SQL, and without it
            // rows lacking a local id would be skipped. Rows that already hold the right id are
            // left alone, so false means nothing was wrong. Binding order: @p0 local id, @p1
            // numeric id, @p2 modified time, @p3 online id, @p4 owner.
            return Db.Execute("UPDATE [Sync_Fact] SET FtmID = @p0, FactID = @p1, ModifiedTime = @p2 WHERE AmtID = @p3 AND OwnerID = @p4 AND (FtmID IS NULL OR FtmID <> @p0)",
                ftmId, FactIdOf(ftmId), modified, amtId, ownerId) > 0;
        }

        public string GetFactAmtId(string ftmId)
        {
            return GetItemAmtId(ftmId);
        }

        public Task<string> GetFactAmtIdAsync(string ftmId)
        {
            // Runs the query synchronously on the caller's thread and returns an already completed
            // task.
            return Task.FromResult(GetFactAmtId(ftmId));
        }

        public string GetFactFtmId(string amtId, long ownerId)
        {
            // One online id can be mapped under several owners, so the owner is needed to pick a
            // single local id.
            return Db.ScalarString("SELECT FtmID FROM [Sync_Fact] WHERE AmtID = @p0 AND OwnerID = @p1 LIMIT 1", amtId, ownerId);
        }

        public List<string> GetFactFtmIds(string amtId)
        {
            // Returns every local id of the online id, across all owners.
            return Db.Query("SELECT FtmID FROM [Sync_Fact] WHERE AmtID = @p0", r => DataProvider.GetText(r, 0), amtId);
        }

        public Fact GetFactForAmtId(string amtId, long ownerId)
        {
            return Db.QueryFirst("SELECT ID, FtmID, AmtID, OwnerID FROM [Sync_Fact] WHERE AmtID = @p0 AND OwnerID = @p1", Read, amtId, ownerId);
        }

        public List<string> GetFactAmtIdByFtmFactId(int ftmFactId)
        {
            // Matches the parsed FactID column, so rows whose composite id did not parse never
            // match.
            return Db.Query("SELECT AmtID FROM [Sync_Fact] WHERE FactID = @p0", r => DataProvider.GetText(r, 0), ftmFactId);
        }

        public List<Fact> GetFactsForOwner(long ownerId)
        {
            return Db.Query("SELECT ID, FtmID, AmtID, OwnerID FROM [Sync_Fact] WHERE OwnerID = @p0", Read, ownerId);
        }

        public Task<List<Fact>> GetFactsForOwnerAsync(long ownerId)
        {
            return Task.FromResult(GetFactsForOwner(ownerId));
        }

        public void DeleteFactByFtmID(string ftmId)
        {
            Db.Execute("DELETE FROM [Sync_Fact] WHERE FtmID = @p0", ftmId);
        }

        public bool IsTemplate(string amtId, long ownerId)
        {
            // Only a stored 1 counts; NULL or any other value reads as false.
            return Db.Scalar("SELECT 1 FROM [Sync_Fact] WHERE AmtID = @p0 AND OwnerID = @p1 AND IsTemplate = 1 LIMIT 1", amtId, ownerId) != null;
        }

        public void SetFactIsTemplateToNullByOwner(long ownerId)
        {
            // Clears the flag on all of the owner's rows, so IsTemplate then returns false for
            // each of them.
            Db.Execute("UPDATE [Sync_Fact] SET IsTemplate = NULL WHERE OwnerID = @p0", ownerId);
        }

        public void CreateTemporaryIndexForOwnerId()
        {
            // IF NOT EXISTS lets this run repeatedly without an error. Owner filters can use the
            // index until DeleteTemporaryIndexForOwnerId drops it.
            Db.Execute("CREATE INDEX IF NOT EXISTS [Sync_Fact_OwnerID] ON [Sync_Fact] (OwnerID)");
        }

        public void DeleteTemporaryIndexForOwnerId()
        {
            // IF EXISTS makes this harmless when the index was never created.
            Db.Execute("DROP INDEX IF EXISTS [Sync_Fact_OwnerID]");
        }

        private static long? FactIdOf(string ftmId)
        {
            var composite = new FTM.Sync.Data.FactComposite();
            // Returns null unless ParseFact accepts the id and its Id part is an integer; an Id of
            // "17" gives 17 and a non-numeric Id gives null.
            return composite.ParseFact(ftmId) && long.TryParse(composite.Id, out var id) ? id : (long?)null;
        }

        private static Fact Read(System.Data.SQLite.SQLiteDataReader r)
        {
            return new Fact
            {
                ID = r.GetInt64(0),
                FtmID = DataProvider.GetText(r, 1),
                AmtID = DataProvider.GetText(r, 2),
                OwnerID = DataProvider.GetLong(r, 3)
            };
        }
    }

    /// <summary>
    /// Sync_FactDelete: facts whose mapping was removed because of an online delete.
    /// </summary>
    public class SyncFactDeleteProvider
    {
        private readonly DataProvider db;

        public SyncFactDeleteProvider(DataProvider db)
        {
            this.db = db;
        }

        public void AddFact(string ftmId, string amtId, long ownerId)
        {
            // Only the two ids and the owner are stored, with no dates.
            db.Execute("INSERT INTO [Sync_FactDelete] (FtmID, AmtID, OwnerID) VALUES (@p0, @p1, @p2)", ftmId, amtId, ownerId);
        }

        public List<string> GetAmtIdByOwner(long ownerId)
        {
            // Online ids of the facts recorded as deleted for the owner.
            return db.Query("SELECT AmtID FROM [Sync_FactDelete] WHERE OwnerID = @p0", r => DataProvider.GetText(r, 0), ownerId);
        }

        public Task<List<string>> GetAmtIdByOwnerAsync(long ownerId)
        {
            return Task.FromResult(GetAmtIdByOwner(ownerId));
        }

        public void DeleteAll()
        {
            // Empties the whole table, for every owner.
            db.Execute("DELETE FROM [Sync_FactDelete]");
        }

        public void DeleteItemsByOwner(long ownerId)
        {
            // Clears one owner's entries only.
            db.Execute("DELETE FROM [Sync_FactDelete] WHERE OwnerID = @p0", ownerId);
        }
    }
}
