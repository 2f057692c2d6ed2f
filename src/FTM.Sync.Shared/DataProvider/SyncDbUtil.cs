namespace FTM.Sync.Shared
{
    using System.Data.SQLite;

    public static class SyncDbUtil
    {
        /// <summary>
        /// Connection string of a tree file. Dates are kept as ticks, so a date read by position
        /// works on any column the readers of Sync_State reach.
        /// </summary>
        public static SQLiteConnectionStringBuilder CreateConnectionString(string path, string key = null)
        {
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                DateTimeFormat = SQLiteDateFormats.Ticks
            };
            if (!string.IsNullOrEmpty(key))
            {
                builder.Password = key;
            }
            return builder;
        }

        /// <summary>
        /// Sets the key on a plain file; without a key there is nothing to do.
        /// </summary>
        public static void EncryptDatabase(string path, string key = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            using (var connection = new SQLiteConnection(CreateConnectionString(path).ConnectionString))
            {
                connection.Open();
                connection.ChangePassword(key);
            }
        }
    }
}
