namespace FTM.Data.DF.Sync
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;

    /// <summary>
    /// The host's handle on a tree file's sync store: it carries the connection string of the tree file.
    /// </summary>
    public class SyncManager : TaldaTor.Shared.ISyncManager
    {
        /// <param name="treeFileOrConnectionString">The tree file's path, or a full SQLite connection string.</param>
        public SyncManager(string treeFileOrConnectionString)
        {
            if (string.IsNullOrEmpty(treeFileOrConnectionString))
            {
                throw new ArgumentNullException(nameof(treeFileOrConnectionString));
            }
#pragma warning disable CS0618
            this.ConnectionString = treeFileOrConnectionString.IndexOf("data source", StringComparison.OrdinalIgnoreCase) >= 0
                ? treeFileOrConnectionString
                : FTM.Sync.Shared.SyncDbUtil.CreateConnectionString(treeFileOrConnectionString, FTM.Data.NextDB.NextDbUtil.GetB(7)).ConnectionString;
#pragma warning restore CS0618
        }

        [Obsolete("Open the sync store through DataProvider.DF_OpenDatabase.")]
        public string ConnectionString { get; }

        /// <summary>
        /// Drops every Sync_* table of the file; the caller owns the transaction.
        /// </summary>
        public static void DeleteTables(SQLiteConnection connection)
        {
            var tables = new List<string>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE 'Sync$_%' ESCAPE '$'";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0));
                    }
                }
                foreach (var table in tables)
                {
                    // Names come from sqlite_master, not from callers.
                    cmd.CommandText = "DROP TABLE IF EXISTS [" + table.Replace("]", "]]") + "]";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public class ConnectionChangedEventArgs : EventArgs
        {
            public ConnectionChangedEventArgs(string connectionString)
            {
                this.ConnectionString = connectionString;
            }

            /// <summary>
            /// The connection string now open, or null once the connection is closed.
            /// </summary>
            public string ConnectionString { get; }
        }
    }

    /// <summary>
    /// A mapping store between local (FTM) ids and online (AMT) ids.
    /// </summary>
    public interface ISyncProvider
    {
        string GetItemFtmId(string amtId);

        string GetItemAmtId(string ftmId);

        bool IsTemplate(string amtId);
    }
}

namespace FTM.Data.DF.Utils
{
    using System;

    public interface IDQTransaction : IDisposable
    {
        void Commit();

        void Rollback();
    }
}

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IJournalProvider
    {
        bool IsJournalExist();
    }

    public static class Journal
    {
        public enum OperationType
        {
        }
    }
}

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    using System.Collections.Generic;
    using FTM.Data.DF.DataObjectProvider;

    public interface ISQLiteJournalProvider : IJournalProvider
    {
        bool IsTableSupported(string tableName);

        void AddOperation(string tableName, Journal.OperationType operationType, long id, IDictionary<string, object> values);
    }
}
