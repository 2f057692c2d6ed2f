/*
 * Keeps the mapping between local citations and online citation ids in Sync_Citation. Each
 * citation's links to a fact and a person are kept in Sync_CitationReference. Both providers run
 * positional-parameter SQL through the DataProvider held by SyncProviderBase, and their Read
 * methods map rows to objects by column index. The Select constants end in WHERE so each query
 * appends its own condition. Lookups go from an online id to local ids or back, and each update
 * rewrites the rows matched by one id column.
 */
namespace FTM.Sync.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using FTM.Data.DF.Sync.DataObjects;

    /// <summary>
    /// Sync_Citation: FtmID is the citation's composite client id, CitationID the local citation
    /// id (which may have several online ids) and OwnerID the person.
    /// </summary>
    public class SyncCitationProvider : SyncProviderBase
    {
        /// <summary>
        /// Read depends on this column order, and the constant ends in WHERE for the caller's
        /// condition.
        /// </summary>
        private const string Select = "SELECT ID, FtmID, AmtID, CitationID, OwnerID FROM [Sync_Citation] WHERE ";

        public SyncCitationProvider(DataProvider db)
            : base(db, "Sync_Citation", "FtmID", "AmtID")
        {
        }

        public void AddCitation(string ftmId, string amtId, long citationId, long ownerId, DateTime created, DateTime modified)
        {
            // Rows added without a state keep IsTemplate NULL.
            Add(ftmId, amtId, citationId, ownerId, created, modified, null);
        }

        public void AddCitation(string ftmId, string amtId, long citationId, long ownerId, DateTime created, DateTime modified, int state)
        {
            // The state is converted by the base class TemplateFlag before it is stored.
            Add(ftmId, amtId, citationId, ownerId, created, modified, TemplateFlag(state));
        }

        private void Add(string ftmId, string amtId, long citationId, long ownerId, DateTime created, DateTime modified, int? template)
        {
            // Both AddCitation overloads funnel here, so the insert column list exists only once.
            Db.Execute("INSERT INTO [Sync_Citation] (FtmID, AmtID, CitationID, OwnerID, CreatedTime, ModifiedTime, IsTemplate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                ftmId, amtId, citationId, ownerId, created, modified, template);
        }

        /// <summary>
        /// Gives the row stored under the local id the online id and local ids given.
        /// </summary>
        public bool UpdateCitationWithBadFtmId(string amtId, string ftmId, long citationId, long ownerId)
        {
            // Parameters bind by position, so @p1 (ftmId) is the key and @p0, @p2 and @p3 are the
            // new values. Returns true when a row with that local id existed.
            return Db.Execute("UPDATE [Sync_Citation] SET AmtID = @p0, CitationID = @p2, OwnerID = @p3 WHERE FtmID = @p1", amtId, ftmId, citationId, ownerId) > 0;
        }

        /// <summary>
        /// The local citation id of the online id, 0 when not mapped.
        /// </summary>
        public long GetCitationId(string amtId)
        {
            return Db.ScalarLong("SELECT CitationID FROM [Sync_Citation] WHERE AmtID = @p0 LIMIT 1", amtId);
        }

        public Citation GetCitation(string amtId)
        {
            // Returns the first row mapped to the online id.
            return Db.QueryFirst(Select + "AmtID = @p0", Read, amtId);
        }

        public List<Citation> GetCitations(long citationId)
        {
            // Several rows can come back, because one local citation may have several online ids.
            return Db.Query(Select + "CitationID = @p0", Read, citationId);
        }

        public List<Citation> GetCitationsForOwner(long ownerId)
        {
            return Db.Query(Select + "OwnerID = @p0", Read, ownerId);
        }

        public List<string> GetCitationAmtIdsForOwner(long ownerId)
        {
            // Returns only the online ids, for callers that need no full rows.
            return Db.Query("SELECT AmtID FROM [Sync_Citation] WHERE OwnerID = @p0", r => DataProvider.GetText(r, 0), ownerId);
        }

        /// <summary>
        /// The online ids of a local citation.
        /// </summary>
        public List<string> GetAmtIds(long citationId)
        {
            // Ordering by row ID returns the online ids in the same order on every call.
            return Db.Query("SELECT AmtID FROM [Sync_Citation] WHERE CitationID = @p0 ORDER BY ID", r => DataProvider.GetText(r, 0), citationId);
        }

        public void DeleteCitationByAmtId(string amtId)
        {
            // Only the mapping row goes; its Sync_CitationReference rows are removed through their
            // own provider.
            Db.Execute("DELETE FROM [Sync_Citation] WHERE AmtID = @p0", amtId);
        }

        private static Citation Read(SQLiteDataReader r)
        {
            return new Citation
            {
                ID = r.GetInt64(0),
                FtmID = DataProvider.GetText(r, 1),
                AmtID = DataProvider.GetText(r, 2),
                CitationID = DataProvider.GetLong(r, 3),
                OwnerID = DataProvider.GetLong(r, 4)
            };
        }
    }

    /// <summary>
    /// Sync_CitationReference: one row per citation, fact (0 = none) and person.
    /// </summary>
    public class SyncCitationReferenceProvider : SyncProviderBase
    {
        /// <summary>
        /// Read depends on these column positions, and the constant ends in WHERE for the caller's
        /// condition.
        /// </summary>
        private const string Select = "SELECT ID, FtmId, AmtId, FactId, PersonId, CitationId FROM [Sync_CitationReference] WHERE ";

        public SyncCitationReferenceProvider(DataProvider db)
            : base(db, "Sync_CitationReference", "FtmId", "AmtId")
        {
        }

        /// <summary>
        /// Throws when the citation, fact and person already have a reference.
        /// </summary>
        public void AddCitationReference(string ftmId, string amtId, long factId, long personId, long citationId, DateTime created, DateTime modified)
        {
            // The dates bind to @p5 and @p6, after the five ids.
            Db.Execute("INSERT INTO [Sync_CitationReference] (FtmId, AmtId, FactId, PersonId, CitationId, CreatedTime, ModifiedTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                ftmId, amtId, factId, personId, citationId, created, modified);
        }

        public string GetCitationAmtId(long citationId, long factId, long personId)
        {
            // A factId of 0 finds a citation's reference on the person itself rather than on a
            // fact. Only the first matching online id is returned.
            return Db.ScalarString("SELECT AmtId FROM [Sync_CitationReference] WHERE CitationId = @p0 AND FactId = @p1 AND PersonId = @p2 LIMIT 1", citationId, factId, personId);
        }

        public CitationReference GetCitationReference(string amtId)
        {
            return Db.QueryFirst(Select + "AmtId = @p0", Read, amtId);
        }

        public List<CitationReference> GetCitationReferencesForCitationId(long citationId)
        {
            return Db.Query(Select + "CitationId = @p0", Read, citationId);
        }

        public List<CitationReference> GetCitationReferences(long citationId, long personId)
        {
            // Covers all of the person's facts for this citation, including fact 0.
            return Db.Query(Select + "CitationId = @p0 AND PersonId = @p1", Read, citationId, personId);
        }

        public List<CitationReference> GetCitationReferencesForFactId(long factId)
        {
            return Db.Query(Select + "FactId = @p0", Read, factId);
        }

        public List<CitationReference> GetCitationReferencesForFactIdAndPersonId(long factId, long personId)
        {
            // Covers every citation of the fact for this one person.
            return Db.Query(Select + "FactId = @p0 AND PersonId = @p1", Read, factId, personId);
        }

        /// <summary>
        /// Gives the row stored under the local id the online id and local ids given.
        /// </summary>
        public bool UpdateCitationReferenceWithBadAmtId(string ftmId, string amtId, long personId, long factId, long citationId)
        {
            // ftmId is @p0 and the WHERE key. The online id, person, fact and citation are all
            // replaced.
            return Db.Execute("UPDATE [Sync_CitationReference] SET AmtId = @p1, PersonId = @p2, FactId = @p3, CitationId = @p4 WHERE FtmId = @p0",
                ftmId, amtId, personId, factId, citationId) > 0;
        }

        /// <summary>
        /// Rewrites the reference of the online id to the local ids given.
        /// </summary>
        public bool UpdateCitationReference(string ftmId, string amtId, long factId, long personId, long citationId)
        {
            // Here the online id @p1 is the key and the local id is rewritten, the reverse of the
            // method above. The argument order also differs: factId comes before personId.
            return Db.Execute("UPDATE [Sync_CitationReference] SET FtmId = @p0, FactId = @p2, PersonId = @p3, CitationId = @p4 WHERE AmtId = @p1",
                ftmId, amtId, factId, personId, citationId) > 0;
        }

        public void DeleteByAmtId(string amtId)
        {
            Db.Execute("DELETE FROM [Sync_CitationReference] WHERE AmtId = @p0", amtId);
        }

        public void DeleteByFactId(long factId)
        {
            // Deletes the fact's references for every citation and person.
            Db.Execute("DELETE FROM [Sync_CitationReference] WHERE FactId = @p0", factId);
        }

        public void DeleteByCitationIdAndPersonId(long citationId, long personId)
        {
            // Deletes this citation's references for the person across every fact, including fact
            // 0.
            Db.Execute("DELETE FROM [Sync_CitationReference] WHERE CitationId = @p0 AND PersonId = @p1", citationId, personId);
        }

        private static CitationReference Read(SQLiteDataReader r)
        {
            return new CitationReference
            {
                ID = r.GetInt64(0),
                FtmId = DataProvider.GetText(r, 1),
                AmtId = DataProvider.GetText(r, 2),
                FactId = DataProvider.GetLong(r, 3),
                PersonId = DataProvider.GetLong(r, 4),
                CitationId = DataProvider.GetLong(r, 5)
            };
        }
    }
}
