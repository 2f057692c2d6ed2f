using System;
using System.Collections.Generic;

namespace FTM.Data.NextDB
{
    /// <summary>
    /// The tree's own data in the local tree file: records by id, recorded deletes, the sync version
    /// and the folder of the tree's media files.
    /// </summary>
    public interface IFtmDatabaseNext
    {
        DbItemManager<IDbPerson> DbPersonManager { get; }
        DbItemManager<IDbFact> DbFactManager { get; }
        DbItemManager<IDbRelationship> DbRelationshipManager { get; }
        DbItemManager<IDbChildRelationship> DbChildRelationshipManager { get; }
        DbItemManager<IDbSource> DbCitationManager { get; }
        DbItemManager<IDbMasterSource> DbMasterSourceManager { get; }
        DbItemManager<IDbRepository> DbRepositoryManager { get; }
        DbItemManager<IDbMediaFile> DbMediaFileManager { get; }
        DbDeletedManager DbDeletedManager { get; }
        DbCitationLinkManager DbCitationLinkManager { get; }
        SyncVersionManager SyncVersionManager { get; }
        string MediaDirectory { get; }
    }

    public interface IDbPerson
    {
    }

    public interface IDbFact
    {
        int ID { get; }
    }

    public interface IDbRelationship
    {
    }

    public interface IDbChildRelationship
    {
    }

    /// <summary>A citation (a master source cited with its details).</summary>
    public interface IDbSource
    {
        int ID { get; }
    }

    public interface IDbMasterSource
    {
    }

    public interface IDbRepository
    {
    }

    public interface IDbMediaFile
    {
        string FileName { get; }
    }

    /// <summary>A citation attached to a fact.</summary>
    public interface IDbCitationLink
    {
    }

    /// <summary>A deleted record: the item interface of its kind and its id.</summary>
    public sealed class DbDeletedItem
    {
        internal DbDeletedItem(Type itemType, int itemId)
        {
            ItemType = itemType;
            ItemID = itemId;
        }

        public Type ItemType { get; }
        public int ItemID { get; }
    }
}
