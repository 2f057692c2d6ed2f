/*
 * Keeps Sync_Note rows that tie a note's local id to its online id. A row is found either by those
 * ids or by the triple of owner id, owner type and research flag. The class hands the FtmID and
 * AmtID column names to SyncProviderBase, so the base class's id lookups and template calls work
 * on this same table. The methods here add note inserts, id rewrites and deletes.
 */
namespace FTM.Sync.Shared
{
    using System;
    using FTM.Data.DF.Sync.DataObjects;

    /// <summary>
    /// Sync_Note: a note is keyed by its owner id, owner type (0 person, 3 citation, 4 media, ...)
    /// and the research flag.
    /// </summary>
    public class SyncNoteProvider : SyncProviderBase
    {
        /// <summary>
        /// These column names go into the base class's SQL text, so they must match the table's
        /// columns exactly.
        /// </summary>
        public SyncNoteProvider(DataProvider db)
            : base(db, "Sync_Note", "FtmID", "AmtID")
        {
        }

        /// <summary>
        /// Unlike person ids, the local id is a string here, and the insert leaves IsTemplate
        /// unset.
        /// </summary>
        public void AddNote(string amtId, string ftmId, long ownerId, int ownerType, bool isResearchNote, bool isPrivate, DateTime created, DateTime modified)
        {
            Db.Execute("INSERT INTO [Sync_Note] (AmtID, FtmID, OwnerID, OwnerType, IsResearchNote, IsPrivate, CreatedTime, ModifiedTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                amtId, ftmId, ownerId, ownerType, isResearchNote, isPrivate, created, modified);
        }

        /// <summary>
        /// Rewrites the ids of the owner's note; true when there was one.
        /// </summary>
        public bool UpdateNoteWithBadAmtId(long ownerId, int ownerType, bool isResearchNote, string amtId, string ftmId)
        {
            // The row is matched by owner, type and research flag rather than by its ids, so a row
            // whose stored ids are wrong can still be found and rewritten; every matching row is
            // updated.
            return Db.Execute("UPDATE [Sync_Note] SET AmtID = @p3, FtmID = @p4 WHERE OwnerID = @p0 AND OwnerType = @p1 AND IsResearchNote = @p2",
                ownerId, ownerType, isResearchNote, amtId, ftmId) > 0;
        }

        public bool ChangeNoteAmtId(string ftmId, string amtId)
        {
            // Returns true only when Execute returns a count above zero, that is, when some row
            // had this local id.
            return Db.Execute("UPDATE [Sync_Note] SET AmtID = @p1 WHERE FtmID = @p0", ftmId, amtId) > 0;
        }

        public Note GetNote(long ownerId, int ownerType, bool isResearchNote)
        {
            // The two flags are stored as integers and any non-zero value reads as true; with no
            // ORDER BY, if several rows match, which one comes first is not fixed.
            return Db.QueryFirst("SELECT ID, AmtID, FtmID, OwnerID, OwnerType, IsResearchNote, IsPrivate FROM [Sync_Note] WHERE OwnerID = @p0 AND OwnerType = @p1 AND IsResearchNote = @p2",
                r => new Note
                {
                    ID = r.GetInt64(0),
                    AmtID = DataProvider.GetText(r, 1),
                    FtmID = DataProvider.GetText(r, 2),
                    OwnerID = DataProvider.GetLong(r, 3),
                    OwnerType = (int)DataProvider.GetLong(r, 4),
                    IsResearchNote = DataProvider.GetLong(r, 5) != 0,
                    IsPrivate = DataProvider.GetLong(r, 6) != 0
                },
                ownerId, ownerType, isResearchNote);
        }

        /// <summary>
        /// Deletes every note that matches the owner triple.
        /// </summary>
        public void DeleteNoteBy(long ownerId, int ownerType, bool isResearchNote)
        {
            Db.Execute("DELETE FROM [Sync_Note] WHERE OwnerID = @p0 AND OwnerType = @p1 AND IsResearchNote = @p2", ownerId, ownerType, isResearchNote);
        }

        public void DeleteNoteByAmtId(string amtId)
        {
            Db.Execute("DELETE FROM [Sync_Note] WHERE AmtID = @p0", amtId);
        }
    }
}
