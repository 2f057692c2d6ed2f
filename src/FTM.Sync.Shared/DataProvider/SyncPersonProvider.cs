/*
 * Maps numeric local person ids to an online AmtID and a FamilySearch id in Sync_Person. Both
 * AddPerson overloads feed one private insert. The overload that takes a state sets the IsTemplate
 * flag through the base class's TemplateFlag, so the base class's IsTemplate and
 * SetIsTemplateToNull calls later act on that row. Lookups go from either id to the other, while
 * updates and deletes are keyed on the local id.
 */
namespace FTM.Sync.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using FTM.Data.DF.Sync.DataObjects;

    public class SyncPersonProvider : SyncProviderBase
    {
        public SyncPersonProvider(DataProvider db)
            : base(db, "Sync_Person", "FtmID", "AmtID")
        {
        }

        public void AddPerson(long ftmId, string amtId, string familySearchId, DateTime created, DateTime modified)
        {
            // Without a state, IsTemplate is stored as NULL, so the row is never treated as a
            // template.
            Add(ftmId, amtId, familySearchId, created, modified, null);
        }

        public void AddPerson(long ftmId, string amtId, string familySearchId, DateTime created, DateTime modified, int state)
        {
            // A state equal to DataState.Created gives NULL; any other state gives 1, which marks
            // the row as a template.
            Add(ftmId, amtId, familySearchId, created, modified, TemplateFlag(state));
        }

        private void Add(long ftmId, string amtId, string familySearchId, DateTime created, DateTime modified, int? template)
        {
            Db.Execute("INSERT INTO [Sync_Person] (FtmID, AmtID, FamilySearchID, CreatedTime, ModifiedTime, IsTemplate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                ftmId, amtId, familySearchId, created, modified, template);
        }

        /// <summary>
        /// Null when the person is not mapped.
        /// </summary>
        public string GetPersonAmtId(long ftmId)
        {
            // LIMIT 1 returns a single value even when duplicate rows share the local id.
            return Db.ScalarString("SELECT AmtID FROM [Sync_Person] WHERE FtmID = @p0 LIMIT 1", ftmId);
        }

        public Task<string> GetPersonAmtIdAsync(long ftmId)
        {
            // The query runs at once on the calling thread and an already completed Task is
            // returned, so awaiting it gives no background work.
            return Task.FromResult(GetPersonAmtId(ftmId));
        }

        /// <summary>
        /// 0 when the online id is not mapped.
        /// </summary>
        public long GetPersonFtmId(string amtId)
        {
            // Like GetPersonAmtId, this reads only the first matching row.
            return Db.ScalarLong("SELECT FtmID FROM [Sync_Person] WHERE AmtID = @p0 LIMIT 1", amtId);
        }

        public List<Person> GetAllPersons()
        {
            // Rows come back ordered by their row ID; IsTemplate is not read.
            return Db.Query("SELECT ID, FtmID, AmtID, FamilySearchID, CreatedTime, ModifiedTime FROM [Sync_Person] ORDER BY ID", r => new Person
            {
                ID = r.GetInt64(0),
                FtmID = DataProvider.GetLong(r, 1),
                AmtID = DataProvider.GetText(r, 2),
                FamilySearchID = DataProvider.GetText(r, 3),
                CreatedTime = DataProvider.GetDate(r, 4),
                ModifiedTime = DataProvider.GetDate(r, 5)
            });
        }

        /// <summary>
        /// (AmtId, FamilySearch id) of a mapped person, or null.
        /// </summary>
        public Tuple<string, string> GetDataPerson(long ftmId)
        {
            // There is no ORDER BY, so with duplicate rows only the first row returned is used.
            return Db.QueryFirst("SELECT AmtID, FamilySearchID FROM [Sync_Person] WHERE FtmID = @p0",
                r => Tuple.Create(DataProvider.GetText(r, 0), DataProvider.GetText(r, 1)), ftmId);
        }

        public void DeletePerson(long ftmId)
        {
            // Removes every row for the local id.
            Db.Execute("DELETE FROM [Sync_Person] WHERE FtmID = @p0", ftmId);
        }

        public void UpdateFamilySearchId(long ftmId, string familySearchId)
        {
            // Changes only FamilySearchID; when no row has the local id, nothing changes.
            Db.Execute("UPDATE [Sync_Person] SET FamilySearchID = @p1 WHERE FtmID = @p0", ftmId, familySearchId);
        }
    }
}
