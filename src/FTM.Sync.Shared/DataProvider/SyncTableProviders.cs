/*
 * Wraps several small Sync_ tables. SyncRepositoryProvider and SyncSourceProvider differ only in
 * their table name and result type. Each passes its table to SyncIdMapProvider, whose protected
 * helpers put that name into the SQL text, and SyncIdMapProvider in turn gives the FtmId and AmtId
 * columns to SyncProviderBase for the shared lookups and template flags. SyncSettingsProvider
 * upserts named values within one transaction, and SyncWeblinkProvider only deletes web links by
 * owner.
 */
namespace FTM.Sync.Shared
{
    using System;
    using System.Collections.Generic;
    using FTM.Data.DF.Sync.DataObjects;

    /// <summary>
    /// Sync_Repository: local repository id to online id.
    /// </summary>
    public class SyncRepositoryProvider : SyncIdMapProvider
    {
        /// <summary>
        /// The table name is placed into the SQL text inside brackets rather than bound as a
        /// parameter.
        /// </summary>
        public SyncRepositoryProvider(DataProvider db)
            : base(db, "Sync_Repository")
        {
        }

        public void AddRepository(long ftmId, string amtId, DateTime created, DateTime modified)
        {
            // With no state the row is not a template: IsTemplate is stored as NULL.
            Add(ftmId, amtId, created, modified, null);
        }

        public void AddRepository(long ftmId, string amtId, DateTime created, DateTime modified, int state)
        {
            // Any state other than DataState.Created stores IsTemplate = 1.
            Add(ftmId, amtId, created, modified, TemplateFlag(state));
        }

        /// <summary>
        /// 0 when not mapped.
        /// </summary>
        public long GetRepositoryFtmId(string amtId) => FtmIdOf(amtId);

        /// <summary>
        /// Reads only the first row that has this local id.
        /// </summary>
        public string GetRepositoryAmtId(long ftmId) => AmtIdOf(ftmId);

        /// <summary>
        /// The lambda receives the row ID, the local id and the online id, in that column order.
        /// </summary>
        public List<Repository> GetAllRepositories() => GetAll((id, ftmId, amtId) => new Repository { ID = id, FtmId = ftmId, AmtId = amtId });

        /// <summary>
        /// Deletes every row that carries this online id.
        /// </summary>
        public void DeleteRepository(string amtId) => DeleteByAmtId(amtId);
    }

    /// <summary>
    /// Sync_Source: local source id to online id.
    /// </summary>
    public class SyncSourceProvider : SyncIdMapProvider
    {
        public SyncSourceProvider(DataProvider db)
            : base(db, "Sync_Source")
        {
        }

        public void AddSource(long ftmId, string amtId, DateTime created, DateTime modified)
        {
            // Works the same as AddRepository, on Sync_Source.
            Add(ftmId, amtId, created, modified, null);
        }

        public void AddSource(long ftmId, string amtId, DateTime created, DateTime modified, int state)
        {
            Add(ftmId, amtId, created, modified, TemplateFlag(state));
        }

        /// <summary>
        /// 0 when not mapped.
        /// </summary>
        public long GetSourceFtmId(string amtId) => FtmIdOf(amtId);

        public string GetSourceAmtId(long ftmId) => AmtIdOf(ftmId);

        /// <summary>
        /// Same mapping as GetAllRepositories, building Source objects instead.
        /// </summary>
        public List<Source> GetAllSources() => GetAll((id, ftmId, amtId) => new Source { ID = id, FtmId = ftmId, AmtId = amtId });

        public void DeleteSource(string amtId) => DeleteByAmtId(amtId);
    }

    /// <summary>
    /// A table that maps a numeric local id (FtmId) to an online id (AmtId).
    /// </summary>
    public abstract class SyncIdMapProvider : SyncProviderBase
    {
        /// <summary>
        /// The column names differ in case from Sync_Person's FtmID and AmtID; SQLite matches
        /// column names without regard to case.
        /// </summary>
        protected SyncIdMapProvider(DataProvider db, string table)
            : base(db, table, "FtmId", "AmtId")
        {
        }

        protected void Add(long ftmId, string amtId, DateTime created, DateTime modified, int? template)
        {
            // The template value is NULL or 1, as TemplateFlag produced it.
            Db.Execute($"INSERT INTO [{Table}] (FtmId, AmtId, CreatedTime, ModifiedTime, IsTemplate) VALUES (@p0, @p1, @p2, @p3, @p4)", ftmId, amtId, created, modified, template);
        }

        protected long FtmIdOf(string amtId)
        {
            // LIMIT 1 keeps this to a single value even if the online id appears more than once.
            return Db.ScalarLong($"SELECT FtmId FROM [{Table}] WHERE AmtId = @p0 LIMIT 1", amtId);
        }

        protected string AmtIdOf(long ftmId)
        {
            return Db.ScalarString($"SELECT AmtId FROM [{Table}] WHERE FtmId = @p0 LIMIT 1", ftmId);
        }

        protected List<T> GetAll<T>(Func<long, long, string, T> make)
        {
            // Rows are ordered by ID, and make is called once for each row.
            return Db.Query($"SELECT ID, FtmId, AmtId FROM [{Table}] ORDER BY ID", r => make(r.GetInt64(0), DataProvider.GetLong(r, 1), DataProvider.GetText(r, 2)));
        }

        protected void DeleteByAmtId(string amtId)
        {
            // Removes every row with this online id.
            Db.Execute($"DELETE FROM [{Table}] WHERE AmtId = @p0", amtId);
        }
    }

    /// <summary>
    /// Sync_Settings: named string values.
    /// </summary>
    public class SyncSettingsProvider
    {
        private readonly DataProvider db;

        public SyncSettingsProvider(DataProvider db)
        {
            this.db = db;
        }

        public List<Setting> GetSettings()
        {
            // There is no ORDER BY, so the settings come back in no fixed order.
            return db.Query("SELECT Name, StringValue FROM [Sync_Settings]", r => new Setting { Name = DataProvider.GetText(r, 0), StringValue = DataProvider.GetText(r, 1) });
        }

        /// <summary>
        /// Adds or replaces each setting by name, all or none.
        /// </summary>
        public void SetSettings(IEnumerable<Setting> settings)
        {
            using (var transaction = db.BeginTransaction())
            {
                foreach (var setting in settings)
                {
                    // ON CONFLICT(Name) needs a unique constraint on Name, and excluded is the row
                    // that was offered. For example, an existing ("Theme", "dark") row becomes
                    // "light" when ("Theme", "light") is set, while a new name is inserted.
                    db.Execute("INSERT INTO [Sync_Settings] (Name, StringValue) VALUES (@p0, @p1) ON CONFLICT(Name) DO UPDATE SET StringValue = excluded.StringValue", setting.Name, setting.StringValue);
                }
                // The commit runs only after the loop has finished, so every setting is written
                // together; an empty sequence commits no changes.
                transaction.Commit();
            }
        }
    }

    /// <summary>
    /// Sync_Weblink: web links of people.
    /// </summary>
    public class SyncWeblinkProvider
    {
        private readonly DataProvider db;

        public SyncWeblinkProvider(DataProvider db)
        {
            this.db = db;
        }

        public void DeleteItemsByOwner(long ownerId)
        {
            // Removes every web link of the owner.
            db.Execute("DELETE FROM [Sync_Weblink] WHERE OwnerId = @p0", ownerId);
        }
    }
}
