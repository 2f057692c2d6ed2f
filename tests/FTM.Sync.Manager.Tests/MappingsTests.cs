/*
 * Exercises the SyncManager mapping store, which pairs local tree ids with online ids. Each test
 * opens a fresh TestEnv, imports mappings for the sample tree, then checks lookups, reverse
 * mapping of online change sets, deletes, template flags, combining of id sets and project file
 * round trips. The helpers build an uploaded project whose online ids follow from local ids by
 * fixed prefixes. They also build small online change sets, and the tests inspect the ids and
 * operations the manager writes back into them. Lookups only answer after an import has filled the
 * sync tables, so most tests call Imported before the method under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FTM.Sync.Data;
using Xunit;
using Schema = FTM.Sync.Shared.SchemaType;

namespace FTM.Sync.Manager.Tests
{
    public class MappingsTests
    {
        /// <summary>
        /// Short aliases keep the operation tuples in the assertions on one line.
        /// </summary>
        private const OperationType Add = OperationType.Add, Mod = OperationType.Modify, Del = OperationType.Delete, None = OperationType.None;

        /// <summary>The sample change set with the online ids an upload gives it (person n is "pn").</summary>
        private static Project Uploaded(TestEnv env)
        {
            // Online ids are built from local ids: person 3 becomes "p3", fact 9 becomes "f9",
            // citation 1 becomes "c1", and that citation's reference to fact 9 becomes "c1_f9".
            // Relationships get a composite id made from both online person ids and the role.
            var project = SampleTree.Build(env);
            foreach (var p in project.People)
            {
                p.AmtId = "p" + p.Id;
                p.Facts.ForEach(f => f.AmtId = "f" + f.Id);
                p.Relationships.ForEach(r => r.AmtId = RelationshipComposite.ComposeAmtId("p" + r.Source, "p" + r.Target, r.Role));
                p.Citations.ForEach(c => { c.AmtId = "c" + c.Id; c.References.ForEach(r => r.AmtId = c.AmtId + "_f" + r.FactId); });
                p.Artifacts.ForEach(a => a.AmtId = "m" + a.Id);
            }
            // Only the first note, repository, source and top-level artifact get online ids, and
            // the tests look each of them up as local id 1.
            project.People[0].Note.AmtId = "n1";
            project.Repositories[0].AmtId = "rep1";
            project.Sources[0].AmtId = "s1";
            project.Artifacts[0].AmtId = "m1";
            return project;
        }

        /// <summary>
        /// The project is handed back so that a test can edit it and import it a second time.
        /// </summary>
        private static SyncManager Imported(TestEnv env, out Project project)
        {
            var manager = env.Open();
            manager.ImportMappings(project = Uploaded(env));
            return manager;
        }

        /// <summary>
        /// The local Id is left unset, so the manager has to find it from the mappings.
        /// </summary>
        private static Person Online(string amtId, OperationType op, params Fact[] facts)
        {
            var person = new Person { AmtId = amtId, Operation = op };
            person.Facts.AddRange(facts);
            return person;
        }

        private static Fact F(string amtId, OperationType op) => new Fact { AmtId = amtId, Operation = op };

        /// <summary>The child as an online change set brings it: births f9 and f7, the father link, the citation.</summary>
        private static Person OnlineChild(OperationType op)
        {
            // The person is always a modify, and op applies only to its facts, link, citation and
            // reference. This lets one builder serve both the add case and the modify case.
            var child = Online("p3", Mod, F("f9", op), F("f7", op));
            child.Relationships.Add(new Relationship { AmtId = "p3_p1_2", Operation = op });
            child.Citations.Add(new Citation { AmtId = "c1", Operation = op, References = { new CitationReference { AmtId = "c1_f9", Operation = op } } });
            return child;
        }

        [Fact]
        public void LookupsAnswerFromSyncTablesAndDeletePersonTakesItsLinks()
        {
            using (var env = new TestEnv())
            {
                var manager = Imported(env, out _);

                // Lookups run both ways: local person 1 gives "p1", "p3" gives 3, and local
                // relationship "1_2_1" gives its composite online id.
                Assert.Equal(("p1", 3L, "p1_p2_3"), (manager.GetPersonAmtId(1), manager.GetPersonFtmId("p3"), manager.GetRelationshipAmtId("1_2_1")));
                Assert.Equal(new[] { Role.Spouse, Role.Child }, manager.GetRelationships(1).Select(r => r.Role));
                // A fact's local id is "factId_personId", so fact f9 of person 3 is "9_3", and
                // person 3 has three facts.
                Assert.Equal(("9_3", "f9", 3), (manager.GetFactFtmId("f9", 3), manager.GetFactAmtId("9_3"), manager.GetFacts(3).Count));
                Assert.Equal(("c1", 1L, 9L), (manager.GetCitationAmtId("1_3"), manager.GetCitationCitationId("c1"), manager.GetCitationReference("c1_f9").FactId));
                Assert.Equal(("n1", "1", "rep1", "1"), (manager.GetNote(1).AmtID, manager.GetSourceFtmId("s1"), manager.GetRepositoryAmtId(1), manager.GetMediaFtmId("m1")));
                Assert.Equal("p1", manager.GetMediaReferences(1).Single().PersonReferences.Single().AmtId);

                // Deleting by online id removes the person's mapping together with its facts,
                // relationships on either side, note, citations, citation references and media
                // references, as the asserts below show. Person 2's mapping survives.
                manager.DeletePerson("p1");
                manager.DeletePerson("p3");

                // An unmapped person reads back as an empty string, not null.
                Assert.Equal(("", "p2"), (manager.GetPersonAmtId(1), manager.GetPersonAmtId(2)));
                Assert.Empty(manager.GetFacts(3));
                Assert.Empty(manager.GetRelationships(1).Concat(manager.GetRelationships(2).Where(r => r.Target == "3")));
                Assert.Null(manager.GetNote(1));
                Assert.Empty(manager.GetCitationsByPerson(3));
                Assert.Null(manager.GetCitationReference("c1_f9"));
                Assert.Empty(manager.GetMediaReferences(1));

                // Once the sync tables are removed from the closed tree file and the tree is
                // reopened, lookups give empty strings, zero, empty lists or null instead of
                // throwing. DeletePerson on an id with no mapping also completes without throwing.
                manager.CloseDatabase();
                SyncManager.RemoveSyncTables(env.TreeFile);
                env.Open(false);
                Assert.Equal(("", 0L, "", 0L), (manager.GetPersonAmtId(2), manager.GetPersonFtmId("p2"), manager.GetFactFtmId("f4", 2), manager.GetCitationCitationId("c1")));
                Assert.Empty(manager.GetFacts(2));
                Assert.Null(manager.GetFtmRelationships(2));
                manager.DeletePerson("p2");
            }
        }

        [Fact]
        public void ReverseMappingsNewGivesOnlineChangesLocalIdsAndDeleteMappingsDropsDeletes()
        {
            using (var env = new TestEnv())
            {
                var manager = Imported(env, out _);
                manager.UpdateSyncState(env.ProjectId, "Smith family", 2, 1033);
                // Removing fact 7 from the tree leaves its "f7" mapping in place, so
                // ReverseMappingsNew has to detect that the record is gone.
                SampleTree.Sql(env, "DELETE FROM Fact WHERE ID = 7");
                var child = OnlineChild(Mod);
                var father = Online("p1", Mod);
                father.Artifacts.Add(new ArtifactReference { AmtId = "m1", Operation = Mod, PersonReferences = { new PersonReference { AmtId = "p1", Operation = Mod } } });
                var online = new Project { People = { child, father, Online("p8", Mod) }, Repositories = { new Repository { AmtId = "rep1", Operation = Mod } },
                    Sources = { new Source { AmtId = "s1", Operation = Add } }, Artifacts = { new Artifact { AmtId = "m1", Operation = Add } } };

                manager.ReverseMappingsNew(online, env.TreeData.NextDB, new Project());

                // Fact f9 gets its local id "9_3" and stays a modify. Fact f7, whose record was
                // deleted, loses its local id and becomes an add. Its mapping is dropped, and f7
                // is listed as deleted for person 3.
                Assert.Equal(("3", "9_3", Mod), (child.Id, child.Facts[0].ClientId, child.Facts[0].Operation));
                Assert.Equal(("", Add, "", "f7"), (child.Facts[1].ClientId, child.Facts[1].Operation, manager.GetFactAmtId("7_3"), manager.GetFactsDeleted(3).Single()));
                // The father link's composite online id becomes local id "3_1_1", with source 3
                // and target 1.
                Assert.Equal(("3_1_1", "3", "1", Mod), (child.Relationships[0].ClientId, child.Relationships[0].Source, child.Relationships[0].Target, child.Relationships[0].Operation));
                Assert.Equal(("1_3", "3_9_1", Mod), (child.Citations[0].ClientId, child.Citations[0].References[0].ClientId, child.Citations[0].References[0].Operation));
                // The mapped person reference under the media reference gets local id 1, and its
                // operation turns to None.
                Assert.Equal(("1", None), (father.Artifacts[0].PersonReferences[0].Id, father.Artifacts[0].PersonReferences[0].Operation));
                // "p8" has no mapping, so it comes back as an add with an empty id.
                Assert.Equal(("", Add), (online.People[2].Id, online.People[2].Operation));
                // The mapped repository stays a modify. The source and artifact, which were sent
                // as adds but are already mapped, become None.
                Assert.Equal((Mod, None, None), (online.Repositories[0].Operation, online.Sources[0].Operation, online.Artifacts[0].Operation));

                // Person p2 is deleted outright, while only fact f9 is deleted under p3. The local
                // id for p3 is set by hand.
                var deletes = new Project { People = { Online("p2", Del), Online("p3", Mod, F("f9", Del)) }, Sources = { new Source { AmtId = "s1", Operation = Del } } };
                deletes.People[1].Id = "3";
                manager.DeleteMappings(deletes);
                // Deleting f9 also removes the citation reference c1_f9, while fact f8 keeps its
                // mapping.
                Assert.Equal(("", "", "f8", ""), (manager.GetPersonAmtId(2), manager.GetFactAmtId("9_3"), manager.GetFactAmtId("8_3"), manager.GetSourceFtmId("s1")));
                Assert.Null(manager.GetCitationReference("c1_f9"));
                // ClearMappings leaves no person mappings behind.
                manager.ClearMappings();
                Assert.Empty(manager.GetPeople());
            }
        }

        /// <summary>Online notes on the father (note mapped) and the mother (none): only the mapped one is an update.</summary>
        [Fact]
        public void OnlyAMappedNoteComesBackAsAnUpdate()
        {
            using (var env = new TestEnv())
            {
                var manager = Imported(env, out _);
                Func<Project> online = () => new Project { People = { Online("p1", Mod), Online("p2", Mod) } };
                var (old, now) = (online(), online());
                foreach (var person in old.People.Concat(now.People))
                    person.Note = new Note { AmtId = person.AmtId == "p1" ? "n1" : "n2", Operation = Add };

                // Both reverse mapping methods must agree. Note n1, which is mapped on p1, turns
                // into a modify, and n2, which has no mapping, stays an add.
                manager.ReverseMappings(old);
                manager.ReverseMappingsNew(now, env.TreeData.NextDB, new Project());

                Assert.All(new[] { old, now }, p => Assert.Equal((Mod, Add), (p.People[0].Note.Operation, p.People[1].Note.Operation)));
            }
        }

        /// <summary>The online change set names the mother by a local id whose record is gone from the tree.</summary>
        [Fact]
        public void ReverseMappingsNewDropsACarriedIdWhoseRecordIsGone()
        {
            using (var env = new TestEnv())
            {
                var manager = Imported(env, out _);
                // Person 2 is gone from the tree, but its "p2" mapping remains.
                SampleTree.Sql(env, "DELETE FROM Person WHERE ID = 2");
                var mother = Online("p2", Mod);
                mother.Id = "2";

                manager.ReverseMappingsNew(new Project { People = { mother } }, env.TreeData.NextDB, new Project());

                // The carried id is dropped and the person becomes an add. Its stale mapping is
                // removed as well.
                Assert.Equal(("", Add, ""), (mother.Id, mother.Operation, manager.GetPersonAmtId(2)));
            }
        }

        /// <summary>A second, pre-validate import: the father has a new online id and crops on two media, the first set twice.</summary>
        [Fact]
        public void PreValidateImportRemapsAPersonAndKeepsACropPerMedia()
        {
            using (var env = new TestEnv())
            {
                var manager = Imported(env, out var project);
                // The father gets a new online id for the second import.
                project.People[0].AmtId = "p1b";
                // Two crops target m1. The later one, width 0.75, must win, and only one crop is
                // kept per media.
                project.CropRects.Add(new CropRect { AmtId = "p1", AmtPreferredMediaId = "m1", Width = 0.5, Operation = Add });
                project.CropRects.Add(new CropRect { AmtId = "p1", AmtPreferredMediaId = "m2", Width = 0.25, Operation = Add });
                project.CropRects.Add(new CropRect { AmtId = "p1", AmtPreferredMediaId = "m1", Width = 0.75, Operation = Add });

                manager.ImportMappings(project, isPreValidateImport: true);

                // The remapped id resolves to local person 1, and no person row is left with a
                // zero local id.
                Assert.Equal(1L, manager.GetPersonFtmId("p1b"));
                Assert.DoesNotContain(manager.GetPeople(), p => p.FtmID == 0);
                Assert.Equal(new[] { ("m1", 0.75), ("m2", 0.25) }, manager.GetMediaTagListByPerson("p1").Select(t => (t.MediaAmtId, t.Width)));
            }
        }

        [Fact]
        public void CompositeIdsAreSplitIntoLocalIdsBothWaysAndABadOneFailsTheImport()
        {
            using (var env = new TestEnv())
            {
                var manager = env.Open();
                var project = Uploaded(env);
                // A bulk import must split composite local ids into numeric columns, just as the
                // other import path does.
                manager.ImportMappingsBulk(project);

                var rel = manager.GetRelationship("3_1_1");
                // "3_1_1" splits into person 3, other person 1, owner 1 and the Father role.
                Assert.Equal((3L, 1L, 1L, (int)Role.Father), (rel.PersonID, rel.OtherID, rel.OwnerID, rel.Type));
                Assert.Equal(3L, manager.GetCitations(1).Single().OwnerID);
                var reference = manager.GetCitationReference("c1_f9");
                Assert.Equal((3L, 9L, 1L, "9_3"), (reference.PersonId, reference.FactId, reference.CitationId, manager.GetFactFtmId("f9", 3)));

                // Clearing the derived ids lets ChangeToFtmMappings show that it rebuilds them
                // from the mappings.
                var child = project.People[2];
                (child.Facts[2].Id, child.Relationships[0].Source, child.Relationships[0].Id, child.Citations[0].PersonId) = (null, null, null, null);
                manager.ChangeToFtmMappings(project);
                Assert.Equal(("9", "3", "1", "3"), (child.Facts[2].Id, child.Relationships[0].Source, child.Relationships[0].Id, child.Citations[0].PersonId));
                // The online child is sent with adds, and the asserts expect its mapped fact to
                // come back as a modify with local ids filled in.
                var online = OnlineChild(Add);
                manager.ReverseMappings(new Project { People = { online } });
                Assert.Equal(("3", "9", Mod, "3_1_1", "1", "1", "9"), (online.Id, online.Facts[0].Id, online.Facts[0].Operation, online.Relationships[0].ClientId,
                    online.Relationships[0].Target, online.Citations[0].Id, online.Citations[0].References[0].FactId));

                manager.ClearMappings();
                // A relationship local id with too few parts makes the import fail. The wrapped
                // inner exception is also what GetLastError returns.
                project.People[0].Relationships[0].ClientId = "1_2";
                var failure = Assert.Throws<ImportMappingsException>(() => manager.ImportMappings(project));
                Assert.Same(failure.InnerException, manager.GetLastError());
                manager.ClearMappings();
                // The bulk path throws too, and afterwards no person mappings are stored.
                Assert.ThrowsAny<Exception>(() => manager.ImportMappingsBulk(project));
                Assert.Empty(manager.GetPeople());
            }
        }

        /// <summary>
        /// Local id "3_0_1" is a citation reference to person 3 with fact 0, which means a
        /// reference to the person only.
        /// </summary>
        [Theory]
        [InlineData("c1_", true)]
        [InlineData("c1_f8", false)]
        public void PersonOnlyCitationReferenceGivesWayToAFullOne(string storedAmtId, bool replaced)
        {
            using (var env = new TestEnv())
            {
                var manager = env.Open();
                var project = Uploaded(env);
                var references = project.People[2].Citations[0].References;
                // The first import stores either a person-only online id, "c1_", or one naming
                // fact f8.
                references[0] = new CitationReference { ClientId = "3_0_1", AmtId = storedAmtId, Operation = Add };
                manager.ImportMappings(project);

                // Another local id for the same citation, fact and person.
                references[0] = new CitationReference { ClientId = "3_0_01", AmtId = "c1_f0", Operation = Add };
                // The person-only id "c1_" gives way to "c1_f0" for the same citation, fact and
                // person. "c1_f8" conflicts instead and fails the import.
                if (replaced)
                    manager.ImportMappings(project);
                else
                    Assert.Throws<ImportMappingsException>(() => manager.ImportMappings(project));
                Assert.Equal(replaced, manager.GetCitationReference(storedAmtId) == null);
                Assert.Equal(replaced, manager.IsCitationReferenceToPersonOnlyOnAMT(storedAmtId));
            }
        }

        [Fact]
        public void RecoveredMappingsAreTemplatesUntilCleared()
        {
            using (var env = new TestEnv())
            {
                var manager = env.Open();
                // Each recovery import takes local-to-online id maps plus two timestamps, and it
                // marks the imported rows as templates.
                DateTime now = DateTime.UtcNow;
                Func<string, string, Dictionary<string, string>> map = (k, v) => new Dictionary<string, string> { { k, v } };
                manager.ImportPersonAndFactMapping(map("1", "p1"), map("1_1", "f1"), now, now);
                manager.ImportCitationsMapping(map("3", "p3"), map("1_3", "c1"), now, now);
                manager.ImportRepositoryMapping(map("1", "rep1"), now, now);
                manager.ImportSourceMapping(map("1", "s1"), now, now);
                manager.ImportArtifactMapping(new List<Artifact> { new Artifact { ClientId = "1", AmtId = "m1", Wid = "5" } }, now, now);

                // The artifact's Wid "5" is stored as watermark id 5.
                Assert.Equal(("1_1", 3L, 1L, 5L), (manager.GetFactFtmId("f1", 1), manager.GetPersonFtmId("p3"), manager.GetCitationCitationId("c1"), manager.GetArtifactWatermarkIDByFtmID("1")));
                // The flag order is person p1, fact f1, person p3, citation c1, repository rep1,
                // source s1.
                Func<bool[]> flags = () => new[] { manager.IsTemplatePerson("p1"), manager.IsTemplateFact("f1", 1), manager.IsTemplatePerson("p3"),
                    manager.IsTemplateCitation("c1"), manager.IsTemplateRepository("rep1"), manager.IsTemplateSource("s1") };
                Assert.All(flags(), Assert.True);
                // Clearing p1 also clears its fact f1. Clearing citation c1 leaves person p3
                // untouched, which gives false, false, true, false, true, true.
                manager.SetPersonAndFactsIsTemplateToNull(new List<string> { "p1" });
                manager.SetCitationsIsTemplateToNull(new List<string> { "c1" });
                Assert.Equal(new[] { false, false, true, false, true, true }, flags());
                // The bulk clear resets every remaining template flag.
                manager.BulkClearIsTeplate();
                Assert.All(flags(), Assert.False);
            }
        }

        [Fact]
        public void FtmOnlyDataAndMediaReferencesAreImportedOnce()
        {
            using (var env = new TestEnv())
            {
                var manager = Imported(env, out var project);
                var child = project.People[2];
                // Adds the data kept only locally: a FamilySearch id, a fact note and a media
                // note.
                project.People[0].FamilySearch = new FamilySearch { FamilySearchId = "FS-1", Operation = Add };
                child.Facts[2].RtfNote = new Note { Id = "9", AmtId = "fn9", OwnerId = 9, OwnerType = NoteOwnerType.Fact, Operation = Add };
                project.Artifacts[0].RtfNote = new Note { Id = "1", AmtId = "mn1", OwnerId = 1, OwnerType = NoteOwnerType.Media, Operation = Add };
                // The child's new media reference also links its fact 9 and citation 1.
                child.Artifacts.Add(new ArtifactReference { AmtId = "m1", Operation = Add, FactReferences = { new FactReference { ClientId = "9_3", Operation = Add } },
                    CitationReferences = { new CitationReference { ClientId = "1_3", CitationId = "1", Operation = Add } } });

                manager.ImportFtmOnlyDataMappings(project);
                // The second import of media references must not change the reference count
                // asserted below.
                manager.ImportMediaReferenceMappings(project);
                manager.ImportMediaReferenceMappings(project);

                // The stored FamilySearch id and both notes are read back by owner and owner type.
                Assert.Equal(("FS-1", "fn9", "mn1"), (manager.GetPerson(1).FamilySearchStored, manager.GetNote(9, NoteOwnerType.Fact).AmtID, manager.GetNote(1, NoteOwnerType.Media).AmtID));
                Assert.Equal(3, manager.GetArtifactReferencesCount("m1"));
                var refs = manager.GetMediaReferences(3).Single();
                // The local fact and citation ids on the child's media reference are translated
                // into online ids "f9" and "c1".
                Assert.Equal(("f9", "c1"), (refs.FactReferences.Single().AmtId, refs.CitationReferences.Single().AmtId));

                // Deleting the artifact drops its media note and every reference to it.
                manager.DeleteMappings(new Project { Artifacts = { new Artifact { AmtId = "m1", Operation = Del } } });
                Assert.Null(manager.GetNote(1, NoteOwnerType.Media));
                Assert.Equal(0, manager.GetArtifactReferencesCount("m1"));
            }
        }

        [Fact]
        public void CombineMappingsTakesTheNewOnlineIds()
        {
            using (var env = new TestEnv())
            using (var other = new TestEnv())
            {
                // The upload comes from one environment without online ids, and the result comes
                // from another environment with them.
                var manager = env.Open();
                var upload = SampleTree.Build(env);
                var result = Uploaded(other);
                upload.People[2].Artifacts.Add(new ArtifactReference { AmtId = "m1", FactReferences = { new FactReference { Id = "9_3", Operation = Add } } });

                // CombineMappings copies the result's online ids onto the upload, including nested
                // citation references and media fact references. In this run it returns false.
                Assert.False(manager.CombineMappings(upload, result, new Project()));
                var child = upload.People[2];
                Assert.Equal(("p3", "f9", "c1", "c1_f9", "f9"), (child.AmtId, child.Facts[2].AmtId, child.Citations[0].AmtId, child.Citations[0].References[0].AmtId,
                    child.Artifacts[0].FactReferences[0].AmtId));
                Assert.Equal(("rep1", "s1"), (upload.Repositories[0].AmtId, upload.Sources[0].AmtId));

                // After a fact's online id is cleared and that fact is removed from the result,
                // CombineMappings reports true.
                upload.People[1].Facts[0].AmtId = null;
                result.People[1].Facts.RemoveAt(0);
                Assert.True(manager.CombineMappings(upload, result, new Project()));
            }
        }

        [Fact]
        public void ProjectWrittenIsReadBackEqual()
        {
            using (var env = new TestEnv())
            {
                var manager = env.Open();
                var project = Uploaded(env);
                project.CropRects.Add(new CropRect { AmtId = "p1", AmtPreferredMediaId = "m1", Width = 0.5, Operation = Add });
                // The note contains a CRLF line break, so the test can show that line breaks
                // survive the write and the read.
                project.People[0].Note.Value = "Born at home.\r\nBaptised at St Mary.";
                string file = Path.Combine(env.Root, "project.xml"), again = file + ".2";

                // Writing, reading and writing again must give identical text, so the output is
                // stable.
                manager.WriteProject(project, Schema.API3, file);
                var read = manager.ReadProject(Schema.API3, file);
                manager.WriteProject(read, Schema.API3, again);

                Assert.Equal(File.ReadAllText(file), File.ReadAllText(again));
                var reference = read.People[2].Citations[0].References[0];
                // Fact dates, citation reference ids and note text all come back as they were
                // written.
                Assert.Equal(("1 Jan 1900", "3_9_1", "c1_f9"), (read.People[0].Facts[2].Date.Value, reference.ClientId, reference.AmtId));
                // ReadMappings reads the same file, including the crop width.
                Assert.Equal(0.5, manager.ReadMappings(file).CropRects[0].Width);
                Assert.Equal("Born at home.\r\nBaptised at St Mary.", read.People[0].Note.Value);
                // An empty path and a null project both raise ArgumentNullException, and a missing
                // file raises FileNotFoundException.
                Assert.Throws<ArgumentNullException>(() => manager.ReadProject(Schema.API3, ""));
                Assert.Throws<FileNotFoundException>(() => manager.ReadMappings(file + ".missing"));
                Assert.Throws<ArgumentNullException>(() => manager.WriteProject(null, Schema.API3, file));
            }
        }
    }
}
