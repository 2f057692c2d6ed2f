/*
 * Reads the tree's own records straight from its SQLite file. The constructor first runs the
 * schema so every table exists, then builds one reader per table, all sharing a connection string
 * built from the path. Each read opens a fresh connection through DbManagerBase.Query, loads all
 * rows into a list and closes the connection, so nothing stays open between calls. Table records
 * come back as small private or internal records that keep at most an id or a file name, which
 * makes lookups for most kinds an existence check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace FTM.Data.NextDB
{
    /// <summary>
    /// IFtmDatabaseNext over plain tables of the tree's SQLite file; the tables are created when missing.
    /// </summary>
    internal sealed class FtmDatabaseNext : IFtmDatabaseNext
    {
        /// <summary>
        /// Every statement is IF NOT EXISTS, so running it on a file that already has these tables
        /// leaves them and their rows untouched.
        /// </summary>
        internal const string Schema = @"
CREATE TABLE IF NOT EXISTS Person (ID INTEGER PRIMARY KEY);
CREATE TABLE IF NOT EXISTS Fact (ID INTEGER PRIMARY KEY, PersonID INTEGER);
CREATE TABLE IF NOT EXISTS Relationship (ID INTEGER PRIMARY KEY, Person1ID INTEGER, Person2ID INTEGER);
CREATE TABLE IF NOT EXISTS ChildRelationship (ID INTEGER PRIMARY KEY, RelationshipID INTEGER, PersonID INTEGER);
CREATE TABLE IF NOT EXISTS Repository (ID INTEGER PRIMARY KEY);
CREATE TABLE IF NOT EXISTS MasterSource (ID INTEGER PRIMARY KEY, RepositoryID INTEGER);
CREATE TABLE IF NOT EXISTS Source (ID INTEGER PRIMARY KEY, MasterSourceID INTEGER);
CREATE TABLE IF NOT EXISTS CitationLink (ID INTEGER PRIMARY KEY, SourceID INTEGER NOT NULL, FactID INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS MediaFile (ID INTEGER PRIMARY KEY, FileName TEXT);
CREATE TABLE IF NOT EXISTS Deleted (ItemType TEXT NOT NULL, ItemID INTEGER NOT NULL, SyncVersion INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS SyncVersion (Version INTEGER NOT NULL);";

        public FtmDatabaseNext(string treeFilePath)
        {
            var cs = new SQLiteConnectionStringBuilder { DataSource = treeFilePath }.ConnectionString;
            using (var conn = new SQLiteConnection(cs))
            using (var cmd = conn.CreateCommand())
            {
                // System.Data.SQLite creates a missing file on Open by default, so a new path
                // becomes an empty database here.
                conn.Open();
                cmd.CommandText = Schema;
                cmd.ExecuteNonQuery();
            }
            // Each manager gets its table, the column list for its SELECT and a reader of column
            // 0. The Person record ignores the ID it selects, so Get only tells whether the row
            // exists.
            DbPersonManager = new DbItemManager<IDbPerson>(cs, "Person", "ID", r => new Person());
            DbFactManager = new DbItemManager<IDbFact>(cs, "Fact", "ID", r => new Fact(r.GetInt32(0)));
            DbRelationshipManager = new DbItemManager<IDbRelationship>(cs, "Relationship", "ID", r => new Relationship());
            DbChildRelationshipManager = new DbItemManager<IDbChildRelationship>(cs, "ChildRelationship", "ID", r => new ChildRelationship());
            DbCitationManager = new DbItemManager<IDbSource>(cs, "Source", "ID", r => new Source(r.GetInt32(0)));
            DbMasterSourceManager = new DbItemManager<IDbMasterSource>(cs, "MasterSource", "ID", r => new MasterSource());
            DbRepositoryManager = new DbItemManager<IDbRepository>(cs, "Repository", "ID", r => new Repository());
            // The media manager selects FileName instead of ID but still filters by ID; a NULL
            // FileName reads as null.
            DbMediaFileManager = new DbItemManager<IDbMediaFile>(cs, "MediaFile", "FileName", r => new MediaFile(r.IsDBNull(0) ? null : r.GetString(0)));
            DbDeletedManager = new DbDeletedManager(cs);
            DbCitationLinkManager = new DbCitationLinkManager(cs);
            SyncVersionManager = new SyncVersionManager(cs);
            // Media paths stored as "~\name" are relative to the folder beside the tree file.
            var fullPath = Path.GetFullPath(treeFilePath);
            // GetFullPath first resolves a relative path against the current directory. For
            // example, "Trees\Smith.ftm" under "C:\Work" gives "C:\Work\Trees\Smith Media".
            MediaDirectory = Path.Combine(Path.GetDirectoryName(fullPath), Path.GetFileNameWithoutExtension(fullPath) + " Media");
        }

        public DbItemManager<IDbPerson> DbPersonManager { get; }
        public DbItemManager<IDbFact> DbFactManager { get; }
        public DbItemManager<IDbRelationship> DbRelationshipManager { get; }
        public DbItemManager<IDbChildRelationship> DbChildRelationshipManager { get; }
        public DbItemManager<IDbSource> DbCitationManager { get; }
        public DbItemManager<IDbMasterSource> DbMasterSourceManager { get; }
        public DbItemManager<IDbRepository> DbRepositoryManager { get; }
        public DbItemManager<IDbMediaFile> DbMediaFileManager { get; }
        public DbDeletedManager DbDeletedManager { get; }
        public DbCitationLinkManager DbCitationLinkManager { get; }
        public SyncVersionManager SyncVersionManager { get; }
        public string MediaDirectory { get; }

        /// <summary>
        /// Records with no parameters compare equal to each other, so only whether Get returned
        /// null tells them apart.
        /// </summary>
        private sealed record Person : IDbPerson;
        private sealed record Fact(int ID) : IDbFact;
        private sealed record Relationship : IDbRelationship;
        private sealed record ChildRelationship : IDbChildRelationship;
        private sealed record Source(int ID) : IDbSource;
        private sealed record MasterSource : IDbMasterSource;
        private sealed record Repository : IDbRepository;
        private sealed record MediaFile(string FileName) : IDbMediaFile;
        /// <summary>
        /// Internal, unlike the others, so DbCitationLinkManager can build it.
        /// </summary>
        internal sealed record CitationLink : IDbCitationLink;
    }

    /// <summary>Runs parameterised queries on a fresh connection to the tree file.</summary>
    public abstract class DbManagerBase
    {
        private readonly string connectionString;

        internal DbManagerBase(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Opens a connection per call and binds each (name, value) pair as a named parameter. It
        /// reads every row into a list before the connection closes, so a query with no rows gives
        /// an empty list.
        /// </summary>
        protected List<T> Query<T>(string sql, Func<IDataRecord, T> read, params (string Name, object Value)[] args)
        {
            using (var conn = new SQLiteConnection(connectionString))
            using (var cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = sql;
                foreach (var arg in args)
                    cmd.Parameters.AddWithValue(arg.Name, arg.Value);
                var list = new List<T>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(read(reader));
                }
                return list;
            }
        }
    }

    /// <summary>The records of one table, read by ID.</summary>
    public sealed class DbItemManager<T> : DbManagerBase where T : class
    {
        private readonly string sql;
        private readonly Func<IDataRecord, T> read;

        internal DbItemManager(string connectionString, string table, string columns, Func<IDataRecord, T> read) : base(connectionString)
        {
            // For example, table "Fact" with columns "ID" gives SELECT ID FROM [Fact] WHERE ID =
            // @id;. The table name is bracketed, while the column list is inserted as given.
            sql = "SELECT " + columns + " FROM [" + table + "] WHERE ID = @id;";
            this.read = read;
        }

        /// <summary>The record with this id, or null when there is none.</summary>
        public T Get(int id)
        {
            // ID is the primary key of each table in the schema above, so at most one row comes
            // back; FirstOrDefault turns none into null.
            return Query(sql, read, ("@id", id)).FirstOrDefault();
        }
    }

    /// <summary>Deletes recorded in the tree, each stamped with the sync version it happened in.</summary>
    public sealed class DbDeletedManager : DbManagerBase
    {
        // Deleted.ItemType holds the name of the table the record was deleted from.
        private static readonly Dictionary<string, Type> ItemTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "Person", typeof(IDbPerson) },
            { "Fact", typeof(IDbFact) },
            { "Relationship", typeof(IDbRelationship) },
            { "ChildRelationship", typeof(IDbChildRelationship) },
            { "Source", typeof(IDbSource) },
            { "MasterSource", typeof(IDbMasterSource) },
            { "Repository", typeof(IDbRepository) },
            { "MediaFile", typeof(IDbMediaFile) },
            { "CitationLink", typeof(IDbCitationLink) },
        };

        internal DbDeletedManager(string connectionString) : base(connectionString)
        {
        }

        /// <summary>Deletes of known kinds whose sync version is in [from, to].</summary>
        public IEnumerable<DbDeletedItem> GetDeletesBetweenSyncVersion(int from, int to)
        {
            // BETWEEN includes both ends: from 3 and to 5 returns versions 3, 4 and 5, while a
            // from greater than to returns nothing. ItemType is looked up ignoring case; a type
            // not in the map reads as null and is dropped by the Where.
            return Query("SELECT ItemType, ItemID FROM Deleted WHERE SyncVersion BETWEEN @from AND @to;",
                    r => ItemTypes.TryGetValue(r.GetString(0), out var type) ? new DbDeletedItem(type, r.GetInt32(1)) : null,
                    ("@from", from), ("@to", to))
                .Where(d => d != null)
                .ToList();
        }
    }

    /// <summary>Links between citations and the facts they are attached to.</summary>
    public sealed class DbCitationLinkManager : DbManagerBase
    {
        internal DbCitationLinkManager(string connectionString) : base(connectionString)
        {
        }

        /// <summary>The link of this citation to this fact, or null when they are not linked.</summary>
        public IDbCitationLink GetSourceLink(IDbSource source, IDbFact fact)
        {
            // A null source or fact gives null without running a query.
            if (source == null || fact == null)
                return null;
            // LIMIT 1 makes repeated links of one pair count once; the ID read is not kept, only
            // whether a link was found.
            return Query("SELECT ID FROM CitationLink WHERE SourceID = @source AND FactID = @fact LIMIT 1;",
                r => new FtmDatabaseNext.CitationLink(), ("@source", source.ID), ("@fact", fact.ID)).FirstOrDefault();
        }
    }

    public sealed class SyncVersionManager : DbManagerBase
    {
        internal SyncVersionManager(string connectionString) : base(connectionString)
        {
        }

        /// <summary>The tree's current sync version (0 when none is recorded).</summary>
        public int Version
        {
            // MAX over an empty table still yields one row, holding NULL, which reads as 0. For
            // example, versions 1, 4 and 2 give 4.
            get { return Query("SELECT MAX(Version) FROM SyncVersion;", r => r.IsDBNull(0) ? 0 : r.GetInt32(0)).FirstOrDefault(); }
        }
    }
}
