namespace FTM.Sync.Shared
{
    using System;
    using System.Collections.Generic;
    using FTM.Data.DF.Sync.DataObjects;

    /// <summary>
    /// Sync_Repository: local repository id to online id.
    /// </summary>
    public class SyncRepositoryProvider : SyncProviderBase
    {
        public SyncRepositoryProvider(DataProvider db)
            : base(db, "Sync_Repository", "FtmId", "AmtId")
        {
        }

        public void AddRepository(long ftmId, string amtId, DateTime created, DateTime modified)
        {
            Add(ftmId, amtId, created, modified, null);
        }

        public void AddRepository(long ftmId, string amtId, DateTime created, DateTime modified, int state)
        {
            Add(ftmId, amtId, created, modified, TemplateFlag(state));
        }

        /// <summary>
        /// 0 when not mapped.
        /// </summary>
        public long GetRepositoryFtmId(string amtId)
        {
            return Db.ScalarLong("SELECT FtmId FROM [Sync_Repository] WHERE AmtId = @p0 LIMIT 1", amtId);
        }

        public string GetRepositoryAmtId(long ftmId)
        {
            return Db.ScalarString("SELECT AmtId FROM [Sync_Repository] WHERE FtmId = @p0 LIMIT 1", ftmId);
        }

        public List<Repository> GetAllRepositories()
        {
            return Db.Query("SELECT ID, FtmId, AmtId FROM [Sync_Repository] ORDER BY ID",
                r => new Repository { ID = r.GetInt64(0), FtmId = DataProvider.GetLong(r, 1), AmtId = DataProvider.GetText(r, 2) });
        }

        public void DeleteRepository(string amtId)
        {
            Db.Execute("DELETE FROM [Sync_Repository] WHERE AmtId = @p0", amtId);
        }

        private void Add(long ftmId, string amtId, DateTime created, DateTime modified, int? template)
        {
            Db.Execute("INSERT INTO [Sync_Repository] (FtmId, AmtId, CreatedTime, ModifiedTime, IsTemplate) VALUES (@p0, @p1, @p2, @p3, @p4)", ftmId, amtId, created, modified, template);
        }
    }

    /// <summary>
    /// Sync_Source: local source id to online id.
    /// </summary>
    public class SyncSourceProvider : SyncProviderBase
    {
        public SyncSourceProvider(DataProvider db)
            : base(db, "Sync_Source", "FtmId", "AmtId")
        {
        }

        public void AddSource(long ftmId, string amtId, DateTime created, DateTime modified)
        {
            Add(ftmId, amtId, created, modified, null);
        }

        public void AddSource(long ftmId, string amtId, DateTime created, DateTime modified, int state)
        {
            Add(ftmId, amtId, created, modified, TemplateFlag(state));
        }

        /// <summary>
        /// 0 when not mapped.
        /// </summary>
        public long GetSourceFtmId(string amtId)
        {
            return Db.ScalarLong("SELECT FtmId FROM [Sync_Source] WHERE AmtId = @p0 LIMIT 1", amtId);
        }

        public string GetSourceAmtId(long ftmId)
        {
            return Db.ScalarString("SELECT AmtId FROM [Sync_Source] WHERE FtmId = @p0 LIMIT 1", ftmId);
        }

        public List<Source> GetAllSources()
        {
            return Db.Query("SELECT ID, FtmId, AmtId FROM [Sync_Source] ORDER BY ID",
                r => new Source { ID = r.GetInt64(0), FtmId = DataProvider.GetLong(r, 1), AmtId = DataProvider.GetText(r, 2) });
        }

        public void DeleteSource(string amtId)
        {
            Db.Execute("DELETE FROM [Sync_Source] WHERE AmtId = @p0", amtId);
        }

        private void Add(long ftmId, string amtId, DateTime created, DateTime modified, int? template)
        {
            Db.Execute("INSERT INTO [Sync_Source] (FtmId, AmtId, CreatedTime, ModifiedTime, IsTemplate) VALUES (@p0, @p1, @p2, @p3, @p4)", ftmId, amtId, created, modified, template);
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
                    db.Execute("INSERT INTO [Sync_Settings] (Name, StringValue) VALUES (@p0, @p1) ON CONFLICT(Name) DO UPDATE SET StringValue = excluded.StringValue", setting.Name, setting.StringValue);
                }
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
            db.Execute("DELETE FROM [Sync_Weblink] WHERE OwnerId = @p0", ownerId);
        }
    }
}
