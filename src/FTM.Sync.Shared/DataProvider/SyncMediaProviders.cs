/*
 * Keeps two kinds of media rows in SQLite through a shared DataProvider: crop rectangles keyed by
 * a person's and a media item's online ids, and upload records for local media items keyed by
 * their local id. Each method builds one SQL statement whose @p0, @p1 and further placeholders
 * bind, by position, to the values passed after it. Reads hand a row mapper to the DataProvider,
 * which turns each row into a MediaTag or Media object. Neither class holds any state beyond its
 * DataProvider reference.
 */
namespace FTM.Sync.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using FTM.Data.DF.Sync.DataObjects;

    /// <summary>
    /// Sync_MediaTag: the crop of a person's picture; a person has one on each media item.
    /// </summary>
    public class SyncMediaTagProvider
    {
        /// <summary>
        /// The prefix ends in "WHERE " so each query appends only its condition; Read depends on
        /// this column order, with PersonAmtId at index 0 and Height at index 5.
        /// </summary>
        private const string Select = "SELECT PersonAmtId, MediaAmtId, X, Y, Width, Height FROM [Sync_MediaTag] WHERE ";
        private readonly DataProvider db;

        public SyncMediaTagProvider(DataProvider db)
        {
            this.db = db;
        }

        /// <summary>
        /// Each call adds a new row; to move an existing crop, use UpdateTag, which finds the row
        /// by the same two ids.
        /// </summary>
        public void AddTag(string personAmtId, string mediaAmtId, double x, double y, double width, double height)
        {
            db.Execute("INSERT INTO [Sync_MediaTag] (PersonAmtId, MediaAmtId, X, Y, Width, Height) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                personAmtId, mediaAmtId, x, y, width, height);
        }

        /// <summary>
        /// Sets the rectangle of the person's crop on the media item given.
        /// </summary>
        public void UpdateTag(string personAmtId, string mediaAmtId, double x, double y, double width, double height)
        {
            // The values are passed in the same order as in AddTag, so the ids are @p0 and @p1
            // while the rectangle is @p2 to @p5; when no row matches, nothing changes and the
            // Execute result is not checked.
            db.Execute("UPDATE [Sync_MediaTag] SET X = @p2, Y = @p3, Width = @p4, Height = @p5 WHERE PersonAmtId = @p0 AND MediaAmtId = @p1",
                personAmtId, mediaAmtId, x, y, width, height);
        }

        public void DeleteTag(string personAmtId, string mediaAmtId)
        {
            // Deletes every row for the pair of ids, not just one.
            db.Execute("DELETE FROM [Sync_MediaTag] WHERE PersonAmtId = @p0 AND MediaAmtId = @p1", personAmtId, mediaAmtId);
        }

        public List<MediaTag> GetMediaTagsByPersonAmtId(string personAmtId)
        {
            // Returns one tag for each media item that has a crop of this person.
            return db.Query(Select + "PersonAmtId = @p0", Read, personAmtId);
        }

        public List<MediaTag> GetMediaTagsByMediaAmtId(string mediaAmtId)
        {
            // Returns one tag for each person cropped on this media item.
            return db.Query(Select + "MediaAmtId = @p0", Read, mediaAmtId);
        }

        /// <summary>
        /// A NULL coordinate or size reads as 0, so a row with no rectangle comes back as a
        /// zero-sized rectangle at the origin.
        /// </summary>
        private static MediaTag Read(SQLiteDataReader r)
        {
            return new MediaTag
            {
                PersonAmtId = DataProvider.GetText(r, 0),
                MediaAmtId = DataProvider.GetText(r, 1),
                X = r.IsDBNull(2) ? 0 : r.GetDouble(2),
                Y = r.IsDBNull(3) ? 0 : r.GetDouble(3),
                Width = r.IsDBNull(4) ? 0 : r.GetDouble(4),
                Height = r.IsDBNull(5) ? 0 : r.GetDouble(5)
            };
        }
    }

    /// <summary>
    /// Sync_Media: upload status of local media items, by local media id.
    /// </summary>
    public class SyncMediaProvider
    {
        private readonly DataProvider db;

        public SyncMediaProvider(DataProvider db)
        {
            this.db = db;
        }

        public void InsertMedia(string amtId, MediaStatus status, string fileName, MediaSubtypeEnum? subtype, int ftmId, DateTime? created, DateTime? modified)
        {
            // The status enum is stored as its integer value, and the subtype goes through int? so
            // that a missing subtype is stored as NULL rather than 0.
            db.Execute("INSERT INTO [Sync_Media] (AmtId, Status, FileName, Subtype, FtmId, CreatedTime, ModifiedTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                amtId, (int)status, fileName, (int?)subtype, ftmId, created, modified);
        }

        public Media GetMediaByFtmId(int ftmId)
        {
            // ORDER BY ID DESC picks the row with the highest ID when several rows share one local
            // id; a NULL Subtype column stays null instead of becoming the enum's zero value.
            return db.QueryFirst("SELECT ID, AmtId, FtmId, Status, FileName, Subtype FROM [Sync_Media] WHERE FtmId = @p0 ORDER BY ID DESC", r => new Media
            {
                ID = r.GetInt64(0),
                AmtId = DataProvider.GetText(r, 1),
                FtmId = (int)DataProvider.GetLong(r, 2),
                Status = (MediaStatus)DataProvider.GetLong(r, 3),
                FileName = DataProvider.GetText(r, 4),
                Subtype = r.IsDBNull(5) ? (MediaSubtypeEnum?)null : (MediaSubtypeEnum)DataProvider.GetLong(r, 5)
            }, ftmId);
        }

        public void RemoveMediaItem(int ftmId)
        {
            // Deletes every row for the local id, including older rows that GetMediaByFtmId passes
            // over.
            db.Execute("DELETE FROM [Sync_Media] WHERE FtmId = @p0", ftmId);
        }
    }
}
