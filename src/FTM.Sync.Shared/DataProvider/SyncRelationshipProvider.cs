/*
 * Stores relationship rows between people in Sync_Relationship, each with a local id, an online
 * id, a type, two person ids and an owner id. Every read goes through the shared Select prefix and
 * the Read mapper, so the column order in the prefix fixes Read's indexes. For bulk lookups by
 * PersonID, a caller can build an index first and drop it afterwards with the pair of
 * temporary-index methods.
 */
namespace FTM.Sync.Shared
{
    using System.Collections.Generic;
    using System.Data.SQLite;
    using FTM.Data.DF.Sync.DataObjects;

    public class SyncRelationshipProvider
    {
        /// <summary>
        /// Read takes columns 0 to 8 in exactly this order, so a column added here must also be
        /// added to Read at the same position.
        /// </summary>
        private const string Select = "SELECT ID, FtmID, AmtID, Type, PersonID, OtherID, OwnerID, CreatedTime, ModifiedTime FROM [Sync_Relationship] WHERE ";
        private readonly DataProvider db;

        public SyncRelationshipProvider(DataProvider db)
        {
            this.db = db;
        }

        public void AddRelationship(Relationship relationship)
        {
            // All eight values are taken from the object as they are; the table has no template
            // flag.
            db.Execute("INSERT INTO [Sync_Relationship] (FtmID, AmtID, Type, PersonID, OtherID, OwnerID, CreatedTime, ModifiedTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                relationship.FtmID, relationship.AmtID, relationship.Type, relationship.PersonID, relationship.OtherID, relationship.OwnerID,
                relationship.CreatedTime, relationship.ModifiedTime);
        }

        public Relationship GetRelationshipForFtmID(string ftmId)
        {
            return db.QueryFirst(Select + "FtmID = @p0", Read, ftmId);
        }

        public Relationship GetRelationshipForAmtID(string amtId)
        {
            return db.QueryFirst(Select + "AmtID = @p0", Read, amtId);
        }

        public Relationship GetRelationshipForAmtIdOrFtmId(string amtId, string ftmId)
        {
            // "AmtID = @p0" evaluates to 1 or 0, so sorting it in descending order puts a match on
            // the online id first. For example, if one row matches only the local id and another
            // matches the online id, the second row is returned.
            return db.QueryFirst(Select + "AmtID = @p0 OR FtmID = @p1 ORDER BY AmtID = @p0 DESC", Read, amtId, ftmId);
        }

        public List<Relationship> GetRelationshipsForPersonID(long personId)
        {
            return db.Query(Select + "PersonID = @p0", Read, personId);
        }

        public List<Relationship> GetRelationshipsByPersonIdOrOtherId(long personId, long otherId)
        {
            // Because the condition uses OR, a row counts when either person matches, so one call
            // covers both sides of a relationship.
            return db.Query(Select + "PersonID = @p0 OR OtherID = @p1", Read, personId, otherId);
        }

        public void DeleteRelationshipByAmtID(string amtId)
        {
            db.Execute("DELETE FROM [Sync_Relationship] WHERE AmtID = @p0", amtId);
        }

        /// <summary>
        /// Gives the row stored under the local id the right online id; true when one was wrong.
        /// </summary>
        public bool UpdateRelationshipWithBadAmtId(string amtId, string ftmId)
        {
            // AmtID <> @p0 is NULL for a NULL AmtID, so the IS NULL test is needed to reach such
            // rows. A row that already holds amtId is skipped, so for example a stored NULL gives
            // true, while a stored amtId gives false.
            return db.Execute("UPDATE [Sync_Relationship] SET AmtID = @p0 WHERE FtmID = @p1 AND (AmtID IS NULL OR AmtID <> @p0)", amtId, ftmId) > 0;
        }

        public void CreateTemporaryIndexForPersonId()
        {
            // IF NOT EXISTS makes a repeated call do nothing, and the drop's IF EXISTS does the
            // same for a repeated drop.
            db.Execute("CREATE INDEX IF NOT EXISTS [Sync_Relationship_PersonID] ON [Sync_Relationship] (PersonID)");
        }

        public void DeleteTemporaryIndexForPersonId()
        {
            db.Execute("DROP INDEX IF EXISTS [Sync_Relationship_PersonID]");
        }

        private static Relationship Read(SQLiteDataReader r)
        {
            // The indexes follow Select; Type is read as a long and narrowed to int.
            return new Relationship
            {
                ID = r.GetInt64(0),
                FtmID = DataProvider.GetText(r, 1),
                AmtID = DataProvider.GetText(r, 2),
                Type = (int)DataProvider.GetLong(r, 3),
                PersonID = DataProvider.GetLong(r, 4),
                OtherID = DataProvider.GetLong(r, 5),
                OwnerID = DataProvider.GetLong(r, 6),
                CreatedTime = DataProvider.GetDate(r, 7),
                ModifiedTime = DataProvider.GetDate(r, 8)
            };
        }
    }
}
