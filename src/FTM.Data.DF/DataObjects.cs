/*
 * Plain data classes for rows of the sync store, with no behaviour of their own. Most pair a row
 * ID with the local id (FtmID or FtmId) and the online id (AmtID or AmtId) of one kind of tree
 * item. State holds the tree-wide sync state, while MediaTag and Setting carry no row id.
 */
namespace FTM.Data.DF.Sync.DataObjects
{
    using System;

    /// <summary>
    /// State of a mapping row; any other value marks the row as a template (provisional) row.
    /// </summary>
    public enum DataState
    {
        /// <summary>
        /// Being 0, Created is also what an unset DataState holds; no nonzero value has a name
        /// here.
        /// </summary>
        Created = 0
    }

    /// <summary>
    /// Owner kind of a media reference row.
    /// </summary>
    public enum DataSourceType
    {
        /// <summary>
        /// Numbering starts at 1, so default(DataSourceType), which is 0, names no owner kind.
        /// </summary>
        Person = 1,
        Fact = 2,
        Citation = 3
    }

    public enum MediaStatus
    {
        /// <summary>
        /// The values start at 1, so a Media row whose Status was never set holds 0, which matches
        /// neither name.
        /// </summary>
        UploadRejected = 1,
        // A rejected upload is how media gets marked unsupported, so both names mean one state.
        UnsupportedFormat = UploadRejected
    }

    public enum MediaSubtypeEnum
    {
    }

    /// <summary>
    /// The Sync_State row; the live row has Id > 0, the restore row Id = -1.
    /// </summary>
    public class State
    {
        public long Id { get; set; }
        public Guid FileId { get; set; }
        public Guid FtmId { get; set; }
        /// <summary>
        /// A long, like the tree ids that MemberTreeAttributes and SyncStatus carry.
        /// </summary>
        public long TreeId { get; set; }
        public string TreeName { get; set; }
        public int TreeRights { get; set; }
        public int LocaleId { get; set; }
        public DateTime TreeModified { get; set; }
        /// <summary>
        /// Holds an FTM.Services.SyncState as an int: NotSet 0, Processing 1, Complete 2,
        /// Synchronized and Success both 3, Failed 4.
        /// </summary>
        public int SyncStatus { get; set; }
        public int SyncType { get; set; }
        public DateTime SyncStart { get; set; }
        public DateTime SyncEnd { get; set; }
        public DateTime LastSync { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsSyncing { get; set; }
        public int HintsSyncState { get; set; }
    }

    /// <summary>
    /// The local id is a long here, as in Repository and Source. Relationship, Fact, Note, Citation
    /// and the reference and artifact rows keep it as a string, and Media keeps it as an int.
    /// </summary>
    public class Person
    {
        public long ID { get; set; }
        public long FtmID { get; set; }
        public string AmtID { get; set; }
        public string FamilySearchID { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime ModifiedTime { get; set; }
    }

    public class Relationship
    {
        public long ID { get; set; }
        public string FtmID { get; set; }
        public string AmtID { get; set; }
        public int Type { get; set; }
        public long PersonID { get; set; }
        public long OtherID { get; set; }
        public long OwnerID { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime ModifiedTime { get; set; }
    }

    public class Fact
    {
        public long ID { get; set; }
        public string FtmID { get; set; }
        public string AmtID { get; set; }
        public long OwnerID { get; set; }
    }

    public class Note
    {
        public long ID { get; set; }
        public string AmtID { get; set; }
        public string FtmID { get; set; }
        public long OwnerID { get; set; }
        public int OwnerType { get; set; }
        public bool IsResearchNote { get; set; }
        public bool IsPrivate { get; set; }
    }

    public class Citation
    {
        public long ID { get; set; }
        public string FtmID { get; set; }
        public string AmtID { get; set; }
        public long CitationID { get; set; }
        public long OwnerID { get; set; }
    }

    public class CitationReference
    {
        public long ID { get; set; }
        public string FtmId { get; set; }
        public string AmtId { get; set; }
        public long FactId { get; set; }
        public long PersonId { get; set; }
        public long CitationId { get; set; }
    }

    public class Artifact
    {
        public long ID { get; set; }
        public string FtmId { get; set; }
        public string AmtId { get; set; }
        public long Size { get; set; }
        public string FtmWid { get; set; }
        public string FtmFileCaption { get; set; }
        public string FtmFileDescription { get; set; }
        public string FtmFileDate { get; set; }
        /// <summary>
        /// Nullable, so an artifact row can exist with no online width or height recorded.
        /// </summary>
        public int? AmtWidth { get; set; }
        public int? AmtHeight { get; set; }
    }

    public class ArtifactReference
    {
        public long ID { get; set; }
        public string FtmId { get; set; }
        public string AmtId { get; set; }
        public long PersonId { get; set; }
        public long OwnerId { get; set; }
        /// <summary>
        /// A plain int; DataSourceType above names owner kinds 1 to 3 for media reference rows.
        /// </summary>
        public int Type { get; set; }
    }

    public class Repository
    {
        public long ID { get; set; }
        public long FtmId { get; set; }
        public string AmtId { get; set; }
    }

    public class Source
    {
        public long ID { get; set; }
        public long FtmId { get; set; }
        public string AmtId { get; set; }
    }

    /// <summary>
    /// A crop of a person's picture on one media item.
    /// </summary>
    public class MediaTag
    {
        /// <summary>
        /// A tag is keyed by online ids only, for both the person and the media, with no local id
        /// or row ID.
        /// </summary>
        public string PersonAmtId { get; set; }
        public string MediaAmtId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>
    /// Upload status of one local media item.
    /// </summary>
    public class Media
    {
        public long ID { get; set; }
        public string AmtId { get; set; }
        public int FtmId { get; set; }
        public MediaStatus Status { get; set; }
        public string FileName { get; set; }
        public MediaSubtypeEnum? Subtype { get; set; }
    }

    public class Setting
    {
        /// <summary>
        /// One setting as a name with a string value; nothing here converts the value.
        /// </summary>
        public string Name { get; set; }
        public string StringValue { get; set; }
    }
}
