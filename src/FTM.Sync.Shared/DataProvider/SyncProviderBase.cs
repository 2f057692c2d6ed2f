namespace FTM.Sync.Shared
{
    using FTM.Data.DF.Sync;
    using FTM.Data.DF.Sync.DataObjects;

    /// <summary>
    /// A mapping table between local (Ftm) and online (Amt) ids, with a template flag.
    /// </summary>
    public abstract class SyncProviderBase : ISyncProvider
    {
        protected SyncProviderBase(DataProvider db, string table, string ftmColumn, string amtColumn)
        {
            Db = db;
            Table = table;
            FtmColumn = ftmColumn;
            AmtColumn = amtColumn;
        }

        protected DataProvider Db { get; }

        protected string Table { get; }

        protected string FtmColumn { get; }

        protected string AmtColumn { get; }

        /// <summary>
        /// Rows added with a state other than Created are templates until confirmed.
        /// </summary>
        protected static int? TemplateFlag(int state)
        {
            return state != (int)DataState.Created ? 1 : (int?)null;
        }

        public string GetItemFtmId(string amtId)
        {
            return Db.ScalarString($"SELECT {FtmColumn} FROM [{Table}] WHERE {AmtColumn} = @p0 LIMIT 1", amtId);
        }

        /// <summary>
        /// The online id of a local id; a row kept without an online id (an item not online yet) maps nothing.
        /// </summary>
        public string GetItemAmtId(string ftmId)
        {
            return Db.ScalarString($"SELECT {AmtColumn} FROM [{Table}] WHERE {FtmColumn} = @p0 AND {AmtColumn} IS NOT NULL LIMIT 1", ftmId);
        }

        public bool IsTemplate(string amtId)
        {
            return Db.Scalar($"SELECT 1 FROM [{Table}] WHERE {AmtColumn} = @p0 AND IsTemplate = 1 LIMIT 1", amtId) != null;
        }

        public void SetIsTemplateToNull(string amtId)
        {
            Db.Execute($"UPDATE [{Table}] SET IsTemplate = NULL WHERE {AmtColumn} = @p0", amtId);
        }

        public void ClearAllIsTeplate()
        {
            Db.Execute($"UPDATE [{Table}] SET IsTemplate = NULL WHERE IsTemplate IS NOT NULL");
        }
    }
}
