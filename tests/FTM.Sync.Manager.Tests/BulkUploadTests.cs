/*
 * Tests the bulk upload of a local project into the in-process online store. Each test makes a
 * TestEnv in a using block and builds the sample tree through Prepared. It then runs an upload on
 * a new SyncManager and reads back the online tree (through OnlineStore and TestEnv.Online)
 * alongside the manager's local-to-online id mappings and its settings. The cases are a full
 * successful upload, a media link to a fact created in the same upload, a signed-out run, a
 * placeholder that stays when its full data is rejected, and an upload cut off once the tree
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Manager.Tasks;
using FTM.Sync.Shared;
using WebServiceProxies;
using Xunit;

namespace FTM.Sync.Manager.Tests
{
    public class BulkUploadTests
    {
        /// <summary>
        /// Online items are compared by the id text OnlineStore.IdOf gives for their Gid, the same
        /// form the asserts expect from the manager's Get...AmtId mappings.
        /// </summary>
        private static string Id(global::Sync.ATM3.Model.Gid gid) => OnlineStore.IdOf(gid);

        /// <summary>
        /// The sample tree is built before the sync manager is opened, and the project is handed
        /// back so a test can change it before uploading.
        /// </summary>
        private static SyncManager Prepared(TestEnv env, out FTM.Sync.Data.Project project)
        {
            project = SampleTree.Build(env);
            return env.OpenNewSync();
        }

        /// <summary>
        /// Uploads the sample tree under a new name and checks the result end to end: the tree's
        /// owner, name and modified time against the manager's state, the progress events, and
        /// every person, fact, family link, note, repository, source, citation and media under the
        /// ids the manager mapped.
        /// </summary>
        [Fact]
        public void InitiateBulkUploadCreatesTheOnlineTreeAndMapsEveryItem()
        {
            using (var env = new TestEnv())
            {
                var m = Prepared(env, out var project);
                var completed = new List<FtmSyncState>();
                var progress = new List<string>();
                m.UploadComplete += (s, e) => completed.Add(e.Data);
                m.UploadFileStarted += (s, e) => progress.Add("started");
                m.CurrentProgressTextChanged += (s, e) => progress.Add(e.Data.Item1);
                m.MappingsImportStarting += (s, e) => progress.Add("import");

                m.InitiateBulkUpload(project, null, new SyncImportOptions { TreeName = "Smith online" });

                Assert.Null(m.Error);
                var state = m.GetCurrentState();
                var tree = OnlineStore.Use(s => s.Find(state.TreeId));
                // Comparing one tuple makes a failure show all four values at once.
                Assert.Equal((TestEnv.User, "Smith online", SyncState.Synchronized, tree.Modified), (tree.Owner, tree.Name, state.Status.State, state.TreeModified));
                Assert.Equal(state.TreeId, completed.Single().TreeId);
                Assert.Contains("started", progress);
                Assert.Contains("import", progress);
                Assert.True(progress.Count > 3);

                var online = TestEnv.Online(state.TreeId);
                // Local person id p is taken to be project.People[p - 1]; Single fails if a mapped
                // id matches no online person or more than one.
                var people = Enumerable.Range(1, 3).Select(p => online.Persons.Single(x => Id(x.Gid) == m.GetPersonAmtId(p))).ToList();
                for (int p = 1; p <= 3; p++)
                {
                    var person = people[p - 1];
                    var expected = project.People[p - 1].Facts;
                    // Facts 0, 1 and 2 of each sample person are its name, gender and birth, and
                    // each online fact must carry the id mapped for that fact's client id.
                    Assert.Equal((expected[0].Given, m.GetFactAmtId(SampleTree.FactClientId(p, 0))), (person.Names.Single().G, person.Names.Single().Id));
                    Assert.Equal((expected[1].Value, m.GetFactAmtId(SampleTree.FactClientId(p, 1))), (person.Genders.Single().G, person.Genders.Single().Id));
                    var birth = person.Events.Single();
                    Assert.Equal((expected[2].Date.Value, expected[2].Place, m.GetFactAmtId(SampleTree.FactClientId(p, 2))), (birth.Date, birth.Place, birth.Id));
                }
                // The order of family links is checked too: the first person's spouse then child,
                // and the child's father then mother.
                Assert.Equal(new[] { "Spouse:" + Id(people[1].Gid), "Child:" + Id(people[2].Gid) }, people[0].Family.Select(f => f.Mod + ":" + Id(f.Tgid)));
                Assert.Equal(new[] { "Father:" + Id(people[0].Gid), "Mother:" + Id(people[1].Gid) }, people[2].Family.Select(f => f.Mod + ":" + Id(f.Tgid)));
                Assert.Equal("Worked at the mill.", people[0].Note.Txt);

                var repository = online.Repositories.Single();
                var source = online.Sources.Single();
                var citation = online.Citations.Single();
                var media = online.Media.Single();
                Assert.Equal((m.GetRepositoryAmtId(1), "City Archive"), (Id(repository.Gid), repository.Name));
                Assert.Equal((m.GetSourceAmtId(1), "Parish register", Id(repository.Gid)), (Id(source.Gid), source.Title, Id(source.RepositoryGid)));
                Assert.Equal((m.GetCitationAmtId(SampleTree.CitationClientId), "p. 12", Id(source.Gid)), (Id(citation.Gid), citation.Page, Id(citation.SourceGid)));
                // The single citation links the third person's fact that SampleTree marks as
                // cited.
                Assert.Equal((Id(people[2].Gid), m.GetFactAmtId(SampleTree.CitedFactClientId)), (Id(citation.Links.Single().PersonGid), citation.Links.Single().FactId));
                Assert.Equal((m.GetArtifactAmtIdByFtmId(SampleTree.MediaId), "Portrait", Id(people[0].Gid)), (media.Mid, media.Caption, Id(media.Links.Single().PersonGid)));

                // A citation reference's online id is the citation id and the linked fact id
                // joined by an underscore.
                Assert.Equal(Id(citation.Gid) + "_" + citation.Links.Single().FactId, m.GetCitationReferences(1).Single().AmtId);
                Assert.Single(m.GetArtifactReferences(media.Mid, 1));
                // After a full upload, no row in the local sync tables is left with IsTemplate
                // set.
                Assert.Equal(0L, TemplateRows(env));
                var settings = m.GetSettings();
                // After success both crash markers must be empty or null; the ?? "" lets either
                // one pass.
                Assert.Equal(("", ""), (settings.StartUpdateByAncServerTime ?? "", settings.CrashUpdateByAncServerTime ?? ""));
            }
        }

        /// <summary>A media linked to the father and to his birth goes online with both links, though the birth is created after the media.</summary>
        [Fact]
        public void MediaLinkedToANewFactGoesOnlineLinkedToIt()
        {
            using (var env = new TestEnv())
            {
                var m = Prepared(env, out var project);
                // Links the first person's first media to his birth, fact index 2, as an added
                // reference.
                project.People[0].Artifacts[0].FactReferences.Add(new FTM.Sync.Data.FactReference { ClientId = SampleTree.FactClientId(1, 2), FactId = "3", Operation = FTM.Sync.Data.OperationType.Add });

                m.InitiateBulkUpload(project, null, new SyncImportOptions());

                var links = TestEnv.Online(m.GetCurrentState().TreeId).Media.Single().Links;
                // The media keeps its person-only link, with a null fact id, first, followed by
                // the new link to the birth under the birth's mapped online id.
                Assert.Equal(new[] { (m.GetPersonAmtId(1), (string)null), (m.GetPersonAmtId(1), m.GetFactAmtId(SampleTree.FactClientId(1, 2))) }, links.Select(l => (Id(l.PersonGid), l.FactId)));
            }
        }

        /// <summary>
        /// Signed out, the upload raises no UploadComplete, leaves no tree id in the state and
        /// creates no online tree 1.
        /// </summary>
        [Fact]
        public void InitiateBulkUploadDoesNothingWhenLoggedOut()
        {
            using (var env = new TestEnv(signedIn: false))
            {
                var m = Prepared(env, out var project);
                var completed = 0;
                m.UploadComplete += (s, e) => completed++;

                m.InitiateBulkUpload(project, null, new SyncImportOptions());

                Assert.Equal((0, 0L), (completed, m.GetCurrentState().TreeId));
                Assert.Null(OnlineStore.Use(s => s.Find(1)));
            }
        }

        /// <summary>
        /// A new item is first created online as a placeholder marked with its local id and the upload
        /// session, then the full data replaces it: a person's placeholder name gives way to its own
        /// names (here facts keyed by their local ids, none preferred). When the full data is rejected,
        /// the marked placeholder is what stays online, for the recovery to find.
        /// </summary>
        [Fact]
        public void PlaceholdersGiveWayToFullDataOrStayMarked()
        {
            using (var env = new TestEnv())
            {
                var m = Prepared(env, out var project);
                // Points the source at repository "99"; the assertions below show this leaves the
                // source online as its placeholder.
                project.Sources[0].RepositoryId = "99";
                // With no client ids and none preferred, the first person's facts must be keyed by
                // their local ids, the case the summary describes.
                foreach (var fact in project.People[0].Facts)
                {
                    fact.ClientId = null;
                    fact.Preferred = false;
                }

#pragma warning disable CS0618
                var state = m.UploadProject(project, null);
#pragma warning restore CS0618

                Assert.Equal(SyncState.Synchronized, state.Status.State);
                var online = TestEnv.Online(state.TreeId);
                Assert.Equal(new[] { "John", "Mary", "Tom" }, online.Persons.Select(p => p.Names.Single().G));
                // Md greater than Cd means each person was modified after its creation, so its
                // placeholder was replaced; a birth place present shows the full data arrived.
                Assert.All(online.Persons, p => Assert.True(p.Md > p.Cd && p.Events.Single().Place != null));
                Assert.Equal(("City Archive", "Baptisms 1930"), (online.Repositories.Single().Name, online.Citations.Single().Title));
                // The source's online title still reads as a placeholder mark: valid, for local
                // source 1, and in this manager's upload session.
                var placeholder = new DummyId(online.Sources.Single().Title);
                Assert.Equal((true, 1L, m.GetSettings().FTMSyncID), (placeholder.IsValid, placeholder.Id, placeholder.SessionId));
                Assert.Equal(m.GetSourceAmtId(1), Id(online.Sources.Single().Gid));
            }
        }

        /// <summary>
        /// The session ends once the tree exists: the people cannot be created, the upload stops as
        /// failed and keeps the start and crash times a later run recovers from.
        /// </summary>
        [Fact]
        public void OnlineErrorAbortsTheUploadAndKeepsTheCrashMarkers()
        {
            using (var env = new TestEnv())
            {
                var m = Prepared(env, out var project);
                // Signing out when CurrentProgressIsMargee fires makes the later service calls of
                // this upload fail.
                m.CurrentProgressIsMargee += (s, e) => Settings.Default.OnlineUser = null;
                var completed = new List<FtmSyncState>();
                m.UploadComplete += (s, e) => completed.Add(e.Data);

                m.InitiateBulkUpload(project, null, new SyncImportOptions());

                // UploadComplete still fires once, carrying a failed state.
                Assert.Equal(SyncState.Failed, completed.Single().Status.State);
                Assert.NotNull(m.Error);
                Assert.Empty(TestEnv.Online(1).Persons);
                var settings = m.GetSettings();
                // Both markers are stored as round-trip date text and are parsed back the same
                // way.
                var start = DateTime.Parse(settings.StartUpdateByAncServerTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                var crash = DateTime.Parse(settings.CrashUpdateByAncServerTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                // The crash time must come after the start and within the last minute, so this run
                // wrote it.
                Assert.True(crash > start && crash > DateTime.UtcNow.AddMinutes(-1));
                // Tree 1 exists online but holds no people, yet the failed upload leaves no tree
                // id in the manager's state.
                Assert.Equal(0L, m.GetCurrentState().TreeId);
            }
        }

        /// <summary>
        /// Builds one query that adds up, across eight sync tables, the rows whose IsTemplate is
        /// not null. For example it starts "SELECT (SELECT COUNT(*) FROM Sync_Person WHERE
        /// IsTemplate IS NOT NULL) + (SELECT COUNT(*) FROM Sync_Fact ...)".
        /// </summary>
        private static long TemplateRows(TestEnv env)
        {
            var tables = new[] { "Person", "Fact", "Citation", "CitationReference", "Artifact", "Repository", "Source", "Note" };
            return (long)SampleTree.Sql(env, "SELECT " + string.Join(" + ", tables.Select(t => $"(SELECT COUNT(*) FROM Sync_{t} WHERE IsTemplate IS NOT NULL)")));
        }
    }
}
