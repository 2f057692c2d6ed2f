/*
 * Checks the incremental download of online changes. Each test uploads SampleTree, edits the
 * online copy directly through TestEnv.Send or the data writer, then calls IncrementalDownload
 * with the tree attributes and inspects the change set. Items come down with online ids and
 * operations; ReverseMappingsNew then fills in local ids from the stored mappings. Other tests
 * cover media links of edited people, a repeat run after ImportOnlineDataComplete, and
 * placeholders left by a cut-off upload. The host-style InitiateIncrementalDownload relinks those
 * placeholders or queues them for deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using Sync.ATM3.JSON;
using WebServiceProxies;
using WebServiceProxies.API3.ServiceProvider;
using Xunit;
using Online = Sync.ATM3.Model;
using Us = Sync.ATM3.Model.EntityBase.UsEnum;

namespace FTM.Sync.Manager.Tests
{
    /// <summary>Job 10: download the online changes of an uploaded tree as a change set.</summary>
    public class IncrementalDownloadTests
    {
        /// <summary>
        /// Builds an online global id from an item id, an entity type and the tree id, reordering
        /// the arguments for OnlineStore.G.
        /// </summary>
        private static Online.Gid G(long tree, string id, string type) => OnlineStore.G(id, type, tree);

        /// <summary>
        /// An inserted online person with one name, whose id is the given name itself, so test rows
        /// can use "Anne" as both.
        /// </summary>
        private static Online.Person NewPerson(long tree, string given) => new Online.Person
        {
            Gid = G(tree, given, OnlineStore.PersonType), Us = Us.Insert,
            Names = { new Online.Name { Id = given, G = given, S = "Smith", Us = Us.Insert } }
        };

        [Fact]
        public void DownloadsOnlineChangesWithOnlineAndLocalIds()
        {
            using (var env = new TestEnv())
            {
                var project = SampleTree.Build(env);
                long tree = SampleTree.Upload(env, project).TreeId;
                var m = env.Manager;
                // Reads the online ids the upload stored for persons 1 and 2 and for the father's
                // birth (client id from FactClientId(1, 2)), plus the portrait's online id from
                // the uploaded project.
                string father = m.GetPersonAmtId(1), mother = m.GetPersonAmtId(2), birth = m.GetFactAmtId(SampleTree.FactClientId(1, 2)), media = project.Artifacts[0].AmtId;
                Assert.False(string.IsNullOrEmpty(birth));

                // Online: a new person, a new birth date for the father, a citation on him, the mother deleted, a crop of his portrait.
                var sent = TestEnv.Send(new Online.Container
                {
                    Persons =
                    {
                        NewPerson(tree, "Anne"),
                        new Online.Person { Gid = G(tree, father, OnlineStore.PersonType), Us = Us.NoAction,
                            Events = { new Online.ModelEvent { Id = birth, Us = Us.E, T = "Birth", Date = "5 May 1901", Place = "Boston", Preferred = true } } },
                        new Online.Person { Gid = G(tree, mother, OnlineStore.PersonType), Us = Us.D }
                    },
                    Citations = { new Online.Citation { Gid = G(tree, "c", OnlineStore.CitationType), Us = Us.Insert, Title = "Census 1910",
                        Links = { new Online.PersonLink { PersonGid = G(tree, father, OnlineStore.PersonType) } } } }
                });
                // The new citation's online id comes from the insert response's GidMap, keyed by
                // the gid value that was sent.
                string citation = OnlineStore.IdOf(sent.AddCitationsResponse.GidMap[G(tree, "c", OnlineStore.CitationType).V]);
                // Crops are sent as media-tag requests built by the data writer for this tree;
                // each request must come back without errors.
                var writer = new AP3TreesDataWriter(SchemaType.ProjectPackage);
                writer.SetTreeID(tree);
                foreach (var request in writer.UpdateOrCreateCrops(new List<CropRect> { new CropRect { AmtId = father, AmtPreferredMediaId = media, X = 1, Y = 2, Width = 30, Height = 40 } }))
                    Assert.Empty(new CreateMediaTagsServiceProvider(request).SendRequest().Errors);

                // The change set is first checked by online ids alone; local ids appear only after
                // ReverseMappingsNew below.
                var set = m.IncrementalDownload(m.GetTreeAttributes(tree, true)).Project;

                Assert.Null(m.Error);
                Person Of(string amtId) => set.People.Single(p => p.AmtId == amtId);
                var anne = set.People.Single(p => p.Facts.Any(f => f.Given == "Anne"));
                Assert.Equal(OperationType.Add, anne.Operation);
                Assert.False(string.IsNullOrEmpty(anne.AmtId));
                var changed = Of(father).Facts.Single(f => f.AmtId == birth);
                // The edited birth event keeps its existing online id and comes down as Modify
                // with the new date.
                Assert.Equal((OperationType.Modify, "5 May 1901"), (changed.Operation, changed.Date?.Value));
                Assert.Equal(OperationType.Delete, Of(mother).Operation);
                var cited = Of(father).Citations.Single();
                Assert.Equal((OperationType.Add, citation, "Census 1910"), (cited.Operation, cited.AmtId, cited.Title));
                var crop = set.CropRects.Single();
                // The crop names the father and the portrait by online ids; its width 30 comes
                // from the CropRect that was sent.
                Assert.Equal((father, media, 30), (crop.AmtId, crop.AmtPreferredMediaId, (int)crop.Width));
                Assert.NotEqual(OperationType.None, crop.Operation);
                // The download also writes its change set to the shared temp directory, in a file
                // named after the project id.
                Assert.True(File.Exists(Path.Combine(FileUtils.SharedTempDirectory, env.ProjectId + "_IncrementalDownload.xml")));

                // Maps the change set's online ids back to local ids through the stored mappings
                // and the tree database.
                m.ReverseMappingsNew(set, env.TreeData.NextDB, null);

                // Worked result: father "1", birth fact "3", mother "2" and the crop under person
                // "1" get local ids; Anne was created online, has no mapping and stays without
                // one.
                Assert.Equal(("1", "3", "2", "1"), (Of(father).Id, changed.Id, Of(mother).Id, crop.Id));
                Assert.True(string.IsNullOrEmpty(anne.Id));
            }
        }

        /// <summary>
        /// A person edited online comes down with all its media links: the unchanged links of its portrait (to the
        /// person and to the birth) stay as they are. Once the portrait moved to the child, with no edit of him, he
        /// comes down too, and they are deletes.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EditedPersonComesDownWithAllItsMediaLinks(bool moved)
        {
            using (var env = new TestEnv())
            {
                var project = SampleTree.Build(env);
                // The portrait is also linked to the father's birth (local fact 3) before upload,
                // so online it has a person link and a fact link.
                project.People[0].Artifacts[0].FactReferences.Add(new FactReference { ClientId = SampleTree.FactClientId(1, 2), FactId = "3", Operation = OperationType.Add });
                long tree = SampleTree.Upload(env, project).TreeId;
                var m = env.Manager;
                string father = m.GetPersonAmtId(1), birth = m.GetFactAmtId(SampleTree.FactClientId(1, 2));
                var edit = new Online.Container();
                // Either edit the father's birth online, or move the portrait to the child while
                // leaving the father untouched.
                if (!moved)
                    edit.Persons.Add(new Online.Person { Gid = G(tree, father, OnlineStore.PersonType),
                        Events = { new Online.ModelEvent { Id = birth, Us = Us.E, T = "Birth", Place = "Salem", Preferred = true } } });
                else
                    edit.Media.Add(new Online.Media { Mid = project.Artifacts[0].AmtId, Tgid = global::Sync.ATM3.GidHelper.GenerateTreeGID(tree), Us = Us.E,
                        Links = { new Online.PersonLink { PersonGid = G(tree, m.GetPersonAmtId(3), OnlineStore.PersonType) } } });
                TestEnv.Send(edit);

                // The father's only media reference, with its person and fact links flattened in
                // order by AllReferences.
                var links = m.IncrementalDownload(m.GetTreeAttributes(tree, true)).Project.People.Single(p => p.AmtId == father).Artifacts.Single().AllReferences;

                Assert.Equal(new[] { father, birth }, links.Select(r => r.AmtId));
                // Worked rows: with the birth edited, the father and birth links come down
                // unchanged (None). With the portrait moved, the same two links come down as
                // Delete.
                Assert.All(links, r => Assert.Equal(moved ? OperationType.Delete : OperationType.None, r.Operation));
            }
        }

        /// <summary>A person edited online comes down with his unchanged citation and its media, linked by the citation's id.</summary>
        [Fact]
        public void EditedPersonComesDownWithTheMediaOfHisCitations()
        {
            using (var env = new TestEnv())
            {
                var project = SampleTree.Build(env);
                // CiteMedia attaches the portrait to the child's citation before upload.
                SampleTree.CiteMedia(project);
                long tree = SampleTree.Upload(env, project).TreeId;
                var m = env.Manager;
                // Only the child's cited birth event changes online; the citation and its media
                // are untouched.
                TestEnv.Send(new Online.Container { Persons = { new Online.Person { Gid = G(tree, m.GetPersonAmtId(3), OnlineStore.PersonType),
                    Events = { new Online.ModelEvent { Id = m.GetFactAmtId(SampleTree.CitedFactClientId), Us = Us.E, T = "Birth", Place = "Lynn", Preferred = true } } } } });

                var set = m.IncrementalDownload(m.GetTreeAttributes(tree, true)).Project;
                m.ReverseMappingsNew(set, env.TreeData.NextDB, null);

                var link = set.People.Single(p => p.AmtId == m.GetPersonAmtId(3)).Artifacts.Single().CitationReferences.Single();
                // The media link names the citation by its online id, stays None, and after
                // reverse mapping carries local citation id "1".
                Assert.Equal((m.GetCitationAmtId(SampleTree.CitationClientId), OperationType.None, "1"), (link.AmtId, link.Operation, link.CitationId));
            }
        }

        [Fact]
        public void RunAgainWithoutOnlineChangeDownloadsNothing()
        {
            using (var env = new TestEnv())
            {
                long tree = SampleTree.Upload(env).TreeId;
                var m = env.Manager;
                // One online insert gives the first run something to bring down.
                TestEnv.Send(new Online.Container { Persons = { NewPerson(tree, "Anne") } });
                var first = m.IncrementalDownload(m.GetTreeAttributes(tree, true)).Project;
                Assert.NotEmpty(first.People);
                // Reporting the import as complete with the change set's date means the second run
                // finds nothing newer.
                m.ImportOnlineDataComplete(first.ProjectModificationDate);
                var stamp = m.GetCurrentState().TreeModified;

                var again = m.IncrementalDownload(m.GetTreeAttributes(tree, true)).Project;

                Assert.Null(m.Error);
                Assert.Empty(again.People);
                Assert.Empty(again.CropRects);
                Assert.Empty(again.Artifacts.Concat<Identity>(again.Sources).Concat(again.Repositories));
                // A run that brings nothing down leaves TreeModified as it was.
                Assert.Equal(stamp, m.GetCurrentState().TreeModified);
            }
        }

        /// <summary>
        /// An upload cut off after its placeholder requests left "~FTMID_" records online: the father's facts 10
        /// (mapped before the cut), 11 and 12, and citations 2 and 5 of this session and 6 of another; the tree
        /// holds facts 10 and 11 and citations 2 and 6. The host's download (with its data service) keeps 10,
        /// relinks 11 and 2, and queues 12, 5 and 6 for deletion.
        /// </summary>
        [Fact]
        public void InterruptedUploadPlaceholdersAreRelinkedOrQueued()
        {
            using (var env = new TestEnv())
            {
                long tree = SampleTree.Upload(env).TreeId;
                var m = env.Manager;
                // The manager's own sync id is the session that marks placeholders as belonging to
                // this session.
                string session = m.GetSettings().FTMSyncID, father = m.GetPersonAmtId(1);
                // Local rows for citations 2 and 6 and facts 10 and 11 only, so 5 and 12 have no
                // local counterpart.
                SampleTree.Sql(env, "INSERT INTO Source (ID, MasterSourceID) VALUES (2, 1), (6, 1); INSERT INTO Fact (ID, PersonID) VALUES (10, 1), (11, 1);");
                Person Father() => new Person { Id = "1", AmtId = father };

                var citations = new Dictionary<string, string>();
                // Citations 2 and 5 carry this session; citation 6 carries a fresh guid, so it
                // belongs to another session.
                foreach (var (id, owner) in new[] { ("2", session), ("5", session), ("6", Guid.NewGuid().ToString()) })
                {
                    var person = Father();
                    person.Citations.Add(new Citation { Id = id, ClientId = CitationComposite.Compose(id, "1"), PersonId = "1", Operation = OperationType.Add });
                    var writer = new AP3TreesDataWriter(SchemaType.ProjectPackage);
                    writer.SetTreeID(tree);
                    // Each citation's placeholder container is sent on its own, and the online id
                    // the store assigned is kept by local id.
                    var pair = writer.IncrementCreatePersonCitations(new List<Person> { person }, new Dictionary<string, string>(), new Dictionary<string, string>(), new Dictionary<string, string>(), owner);
                    citations[id] = OnlineStore.IdOf(TestEnv.Send(pair.Dummy.Container).AddCitationsResponse.GidMap.Values.Single());
                }

                var withFacts = Father();
                foreach (var id in new[] { "10", "11", "12" })
                    withFacts.Facts.Add(new Fact { Id = id, ClientId = FactComposite.Compose(id, "1"), Token = "Death", Date = Date.Parse("1970"), Operation = OperationType.Add });
                var factWriter = new AP3TreesDataWriter(SchemaType.ProjectPackage) { Project = new Project { People = { withFacts } } };
                factWriter.SetTreeID(tree);
                API3UpdateContainerRequest shared = null;
                var personMap = new Dictionary<string, string>();
                var followUps = new List<API3UpdateContainerRequest>();
                // One request container carries all three facts as placeholders; the response's
                // AttributeIdMap gives each fact's online id by client id, such as "10_1".
                var main = factWriter.GetPersonsRequestContainerList(new List<Person> { withFacts }, ref shared, ref personMap, ref followUps, true, session, out _, null, 0, 1).Single();
                var facts = TestEnv.Send(main.Container).UpdatePersonsResponse.AttributeIdMap;
                // Only fact 10 is mapped, as though the upload stopped right after it.
                m.ImportPersonAndFactMapping(personMap, new Dictionary<string, string> { ["10_1"] = facts["10_1"] }, DateTime.UtcNow, DateTime.UtcNow);

                // Runs the asynchronous download with the tree data service and waits for
                // DownloadComplete to deliver the project.
                var result = TestEnv.Await<FtmSyncProject>(h => m.DownloadComplete += h, () => m.InitiateIncrementalDownload(m.GetTreeAttributes(tree, true), null, null, env.TreeData));

                Assert.Null(m.Error);
                var queued = m.InstumentalDeleteMaps;
                // Citation 2 has this session and a local row, so it is relinked to local id 2.
                // Citation 5 has no local row and citation 6 belongs to another session, so both
                // are queued.
                Assert.Equal(2, m.GetCitationCitationId(citations["2"]));
                Assert.Equal(new[] { citations["5"], citations["6"] }, queued.CitationsAtmIds.OrderBy(x => x));
                // Fact 10 keeps its mapping and fact 11, present locally, is relinked to "11_1";
                // fact 12 has no local row and is queued.
                Assert.Equal(("10_1", "11_1"), (m.GetFactFtmId(facts["10_1"], 1), m.GetFactFtmId(facts["11_1"], 1)));
                Assert.Equal(new[] { facts["12_1"] }, queued.EventList.Select(e => e.Item2));
                // Placeholder cleanup goes through the delete queue only, so the change set holds
                // no fact Delete operations.
                Assert.DoesNotContain(result.Project.People.SelectMany(p => p.Facts), f => f.Operation == OperationType.Delete);
            }
        }
    }
}
