/*
 * Maps media items between local tree ids and online ids in two SQLite tables. Sync_Artifact holds
 * one row per media item with its last synced caption, date, description, watermark id and online
 * dimensions. Sync_ArtifactReference holds the item's links to persons, facts and citations. Both
 * providers run SQL through a DataProvider, binding arguments in order to @p0, @p1 and so on.
 * Their Read methods build data objects by column position, so each Select constant and its Read
 * must list columns in the same order.
 */
namespace FTM.Sync.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Globalization;
    using FTM.Data.DF.Sync.DataObjects;

    /// <summary>
    /// Sync_Artifact: media items with the local file data last synced and the online size.
    /// </summary>
    public class SyncArtifactProvider : SyncProviderBase
    {
        /// <summary>
        /// Read depends on these column positions. Description is index 6 and Date index 7, the
        /// reverse of the insert order, so adding or moving a column means changing Read as well.
        /// </summary>
        private const string Select = "SELECT ID, FtmId, AmtId, Size, FtmWid, FtmFileCaption, FtmFileDescription, FtmFileDate, AmtWidth, AmtHeight FROM [Sync_Artifact]";

        /// <summary>
        /// Hands the base provider the table name and the names of its local and online id columns.
        /// </summary>
        public SyncArtifactProvider(DataProvider db)
            : base(db, "Sync_Artifact", "FtmId", "AmtId")
        {
        }

        public void AddArtifact(string ftmId, string amtId, long size, string wid, string caption, string date, string description,
            long? amtWidth, long? amtHeight, DateTime created, DateTime modified)
        {
            // Arguments bind in order to @p0 through @p10, so the VALUES list and the argument
            // list must stay aligned. Width and height are nullable for items whose online
            // dimensions are not known.
            Db.Execute("INSERT INTO [Sync_Artifact] (FtmId, AmtId, Size, FtmWid, FtmFileCaption, FtmFileDate, FtmFileDescription, AmtWidth, AmtHeight, CreatedTime, ModifiedTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
                ftmId, amtId, size, wid, caption, date, description, amtWidth, amtHeight, created, modified);
        }

        public void AddArtifact(string ftmId, string amtId, long size, int wid, string caption, string date, string description,
            long? amtWidth, long? amtHeight, DateTime created, DateTime modified)
        {
            // Stores the watermark id as invariant text, so 1234 becomes "1234" under any culture.
            // It is later read back as text and parsed with the invariant culture.
            AddArtifact(ftmId, amtId, size, wid.ToString(CultureInfo.InvariantCulture), caption, date, description, amtWidth, amtHeight, created, modified);
        }

        /// <summary>
        /// (local id, watermark id) of the online id, or null.
        /// </summary>
        public Tuple<string, string> GetItemFtmIdWithWID(string amtId)
        {
            // The watermark id comes back as the stored text, unparsed, unlike
            // GetArtifactWatermarkIDByFtmID.
            return Db.QueryFirst("SELECT FtmId, FtmWid FROM [Sync_Artifact] WHERE AmtId = @p0",
                r => Tuple.Create(DataProvider.GetText(r, 0), DataProvider.GetText(r, 1)), amtId);
        }

        public void UpdateArtifactDataUsingAMTID(string amtId, string caption, string date, string description, string wid)
        {
            // The online id is @p0 even though it appears only in the WHERE clause. The four local
            // fields are overwritten together, while size and dimensions keep their values.
            Db.Execute("UPDATE [Sync_Artifact] SET FtmFileCaption = @p1, FtmFileDate = @p2, FtmFileDescription = @p3, FtmWid = @p4 WHERE AmtId = @p0",
                amtId, caption, date, description, wid);
        }

        public void UpdateArtifactDataByAmtIDWithHeightAndHeight(string amtId, long amtWidth, long amtHeight)
        {
            // Only the online dimensions change; an online id with no row changes nothing.
            Db.Execute("UPDATE [Sync_Artifact] SET AmtWidth = @p1, AmtHeight = @p2 WHERE AmtId = @p0", amtId, amtWidth, amtHeight);
        }

        public List<Artifact> GetAllArtifacts()
        {
            // Ordering by row ID gives the same order on every call.
            return Db.Query(Select + " ORDER BY ID", Read);
        }

        public Artifact GetArtifactsByAmtID(string amtId)
        {
            return Db.QueryFirst(Select + " WHERE AmtId = @p0", Read, amtId);
        }

        public bool UpdateArtifactFtmId(string currentFtmId, string newFtmId)
        {
            // Every row carrying the old local id gets the new one. The result is false when no
            // row had the old id.
            return Db.Execute("UPDATE [Sync_Artifact] SET FtmId = @p1 WHERE FtmId = @p0", currentFtmId, newFtmId) > 0;
        }

        public long? GetArtifactWatermarkIDByFtmID(string ftmId)
        {
            // A missing row or non-numeric text makes TryParse fail and yields null; a stored "42"
            // yields 42.
            return long.TryParse(Db.ScalarString("SELECT FtmWid FROM [Sync_Artifact] WHERE FtmId = @p0 LIMIT 1", ftmId), NumberStyles.Integer, CultureInfo.InvariantCulture, out var wid)
                ? wid : (long?)null;
        }

        public void DeleteArtifact(string amtId)
        {
            // Only Sync_Artifact is touched here. References with the same online id are removed
            // through SyncArtifactReferenceProvider.DeleteByAmtId.
            Db.Execute("DELETE FROM [Sync_Artifact] WHERE AmtId = @p0", amtId);
        }

        private static Artifact Read(SQLiteDataReader r)
        {
            // A NULL width or height stays null instead of becoming 0. The stored long is cast to
            // int for the object.
            return new Artifact
            {
                ID = r.GetInt64(0),
                FtmId = DataProvider.GetText(r, 1),
                AmtId = DataProvider.GetText(r, 2),
                Size = DataProvider.GetLong(r, 3),
                FtmWid = DataProvider.GetText(r, 4),
                FtmFileCaption = DataProvider.GetText(r, 5),
                FtmFileDescription = DataProvider.GetText(r, 6),
                FtmFileDate = DataProvider.GetText(r, 7),
                AmtWidth = r.IsDBNull(8) ? (int?)null : (int)DataProvider.GetLong(r, 8),
                AmtHeight = r.IsDBNull(9) ? (int?)null : (int)DataProvider.GetLong(r, 9)
            };
        }
    }

    /// <summary>
    /// Sync_ArtifactReference: links of a media item to a person (Type 1), fact (2) or citation (3);
    /// OwnerId is the linked item's local id, PersonId the person it belongs to.
    /// </summary>
    public class SyncArtifactReferenceProvider
    {
        /// <summary>
        /// Ends in WHERE so each query appends its own condition.
        /// </summary>
        private const string Select = "SELECT ID, FtmId, AmtId, PersonId, OwnerId, Type FROM [Sync_ArtifactReference] WHERE ";
        /// <summary>
        /// Unlike the other providers, this class does not derive from SyncProviderBase and keeps
        /// its own DataProvider.
        /// </summary>
        private readonly DataProvider db;

        public SyncArtifactReferenceProvider(DataProvider db)
        {
            this.db = db;
        }

        public void AddArtifactReference(string ftmId, string amtId, long personId, long ownerId, int type, DateTime created, DateTime modified)
        {
            // Exists tells whether this online id, owner and type are already linked.
            db.Execute("INSERT INTO [Sync_ArtifactReference] (FtmId, AmtId, PersonId, OwnerId, Type, CreatedTime, ModifiedTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                ftmId, amtId, personId, ownerId, type, created, modified);
        }

        public bool Exists(string amtId, long ownerId, int type)
        {
            // Scalar yields null when no row matches, so a non-null result means the link exists.
            // LIMIT 1 stops at the first match.
            return db.Scalar("SELECT 1 FROM [Sync_ArtifactReference] WHERE AmtId = @p0 AND OwnerId = @p1 AND Type = @p2 LIMIT 1", amtId, ownerId, type) != null;
        }

        public bool Exists(string amtId, string ftmId, long ownerId, int type)
        {
            // The same check, narrowed to one local id as well.
            return db.Scalar("SELECT 1 FROM [Sync_ArtifactReference] WHERE AmtId = @p0 AND FtmId = @p1 AND OwnerId = @p2 AND Type = @p3 LIMIT 1", amtId, ftmId, ownerId, type) != null;
        }

        public string GetArtifactReferenceFtmId(string amtId, long ownerId, int type)
        {
            // Returns the local id of the first matching link only.
            return db.ScalarString("SELECT FtmId FROM [Sync_ArtifactReference] WHERE AmtId = @p0 AND OwnerId = @p1 AND Type = @p2 LIMIT 1", amtId, ownerId, type);
        }

        public List<ArtifactReference> GetArtifactReferencesByAmtId(string amtId)
        {
            return db.Query(Select + "AmtId = @p0", Read, amtId);
        }

        public List<ArtifactReference> GetArtifactReferencesByAmtIdAndPersonId(string amtId, long personId)
        {
            return db.Query(Select + "AmtId = @p0 AND PersonId = @p1", Read, amtId, personId);
        }

        public List<ArtifactReference> GetArtifactReferencesByPersonId(long personId)
        {
            return db.Query(Select + "PersonId = @p0", Read, personId);
        }

        public List<ArtifactReference> GetArtifactReferencesByFtmIdAndOwnerIdOfType(string ftmId, long ownerId, int type)
        {
            // Selects by local id, owner and type, for one kind of link at a time.
            return db.Query(Select + "FtmId = @p0 AND OwnerId = @p1 AND Type = @p2", Read, ftmId, ownerId, type);
        }

        public void DeleteByOwnerOfType(long ownerId, int type)
        {
            // Removes every media link of this owner and type, across all persons and online ids.
            db.Execute("DELETE FROM [Sync_ArtifactReference] WHERE OwnerId = @p0 AND Type = @p1", ownerId, type);
        }

        public void DeleteByPersonAndOwnerOfType(long personId, long ownerId, int type)
        {
            // A narrower delete: only the links of that owner and type recorded for this person.
            db.Execute("DELETE FROM [Sync_ArtifactReference] WHERE PersonId = @p0 AND OwnerId = @p1 AND Type = @p2", personId, ownerId, type);
        }

        public void DeleteByAmtId(string amtId)
        {
            db.Execute("DELETE FROM [Sync_ArtifactReference] WHERE AmtId = @p0", amtId);
        }

        public void DeleteByAmtIdAndOwnerOfType(string amtId, long ownerId, int type)
        {
            db.Execute("DELETE FROM [Sync_ArtifactReference] WHERE AmtId = @p0 AND OwnerId = @p1 AND Type = @p2", amtId, ownerId, type);
        }

        public void DeleteByPersonFtmId(long personId)
        {
            // Filters on the numeric PersonId, so all links belonging to the person go, whatever
            // their type.
            db.Execute("DELETE FROM [Sync_ArtifactReference] WHERE PersonId = @p0", personId);
        }

        private static ArtifactReference Read(SQLiteDataReader r)
        {
            // Type is read as a long and narrowed to int.
            return new ArtifactReference
            {
                ID = r.GetInt64(0),
                FtmId = DataProvider.GetText(r, 1),
                AmtId = DataProvider.GetText(r, 2),
                PersonId = DataProvider.GetLong(r, 3),
                OwnerId = DataProvider.GetLong(r, 4),
                Type = (int)DataProvider.GetLong(r, 5)
            };
        }
    }
}
