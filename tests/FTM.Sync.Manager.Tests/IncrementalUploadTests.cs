/*
 * Checks incremental uploads against the sample tree. Uploaded builds and uploads SampleTree;
 * Changes builds a change set of local edits plus media files. Each test sends a change set
 * through one entry point: prepare and start, InitiateIncrementalUpload, IncrementalUpload, the
 * validate upload, or a media upload. It then reads the online store copy to see what arrived. The
 * checks cover mapping of new ids, relationship and media links, per-file media errors, the
 * failure path with its recovery window, a validate run that leaves the sync state alone, and
 * media edits and deletions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using WebServiceProxies;
using Xunit;
using Online = Sync.ATM3.Model;

namespace FTM.Sync.Manager.Tests
{
    /// <summary>Jobs 12-14: upload local changes, validate an upload, upload media, on the sample tree uploaded by job 7.</summary>
    public class IncrementalUploadTests
    {
        /// <summary>
        /// Returns the built project so tests can reuse its ids, media and references after the
        /// upload.
        /// </summary>
        private static Project Uploaded(TestEnv env)
        {
            var project = SampleTree.Build(env);
            SampleTree.Upload(env, project);
            return project;
        }

        /// <summary>
        /// The change set: new person 4 (fact 10) shown in new media 2, the child's birth (fact 9) moved, the couple's
        /// spouse link (owner 1) removed on both sides; files for media 2, media 3 (missing) and media 4 (of a type not supported).
        /// </summary>
        private static Project Changes(TestEnv env, out List<MediaUploaded> files)
        {
            var m = env.Manager;
            var image = Path.Combine(env.Root, "ann.png");
            // The supported image is a copy of the tree's photo. The second file gets an extension
            // that IsMediaUnsupported later flags.
            File.Copy(Path.Combine(env.Root, "photo.png"), image);
            var unsupported = Path.Combine(env.Root, "notes.xyz");
            File.WriteAllText(unsupported, "notes");
            // Three files by local media id: 2 exists, 3 names a path that is never created, and 4
            // is the unsupported file.
            files = new List<MediaUploaded> { new MediaUploaded { Id = 2, Path = image }, new MediaUploaded { Id = 3, Path = Path.Combine(env.Root, "gone.png") },
                new MediaUploaded { Id = 4, Path = unsupported } };

            // Existing items carry their mapped online ids. New person 4 and its fact 10 have
            // none, so the upload must create and map them.
            var child = new Person { Id = "3", ClientId = "3", AmtId = m.GetPersonAmtId(3), Operation = OperationType.Update };
            child.Facts.Add(new Fact { Id = "9", ClientId = "9_3", AmtId = m.GetFactAmtId("9_3"), Token = "Birth", Date = Date.Parse("4 Apr 1931"), Place = "Salem", Preferred = true, Operation = OperationType.Update });
            var added = new Person { Id = "4", ClientId = "4", Operation = OperationType.Add };
            added.Facts.Add(new Fact { Id = "10", ClientId = "10_4", Token = FactTokenName.Name, Given = "Ann", Family = "Smith", Preferred = true, Operation = OperationType.Add });
            // Media 2 is linked to the new person through a person reference with no ids of its
            // own; the person it belongs to supplies them.
            added.Artifacts.Add(new ArtifactReference { Id = "2", ClientId = "2", Operation = OperationType.Add, PersonReferences = { new PersonReference { Operation = OperationType.Add } } });
            var project = new Project { Id = env.ProjectId.ToString(), Name = "Smith family", People = { child, added } };
            // The spouse link is deleted from both ends, 1→2 and 2→1. Both use relationship id
            // "1", with each direction's composite client id looked up for its online id.
            foreach (var (source, target) in new[] { ("1", "2"), ("2", "1") })
            {
                var clientId = RelationshipComposite.ComposeFtmId(source, target, "1");
                var person = new Person { Id = source, ClientId = source, AmtId = m.GetPersonAmtId(source), Operation = OperationType.Update };
                person.Relationships.Add(new Relationship { Id = "1", ClientId = clientId, AmtId = m.GetRelationshipAmtId(clientId), Source = source, Target = target, Role = Role.Spouse, Operation = OperationType.Delete });
                project.People.Add(person);
            }
            foreach (var file in files)
                project.Artifacts.Add(new Artifact { Id = file.Id.ToString(), ClientId = file.Id.ToString(), Wid = file.Id.ToString(), Name = "Ann", FileName = file.Path, Operation = OperationType.ModifyOnServer });
            return project;
        }

        private static StoredTree Tree(long treeId) => OnlineStore.Use(s => OnlineStore.Clone<StoredTree>(s.Find(treeId)));

        /// <summary>
        /// Finds the online person whose gid holds the given online id; Single fails if the upload
        /// left none or duplicates.
        /// </summary>
        private static Online.Person OnlinePerson(StoredTreeData d, string amtId) => d.Persons.Single(p => OnlineStore.IdOf(p.Gid) == amtId);

        [Fact]
        public void IncrementalUploadSendsChangeSetMapsNewItemsAndEnds()
        {
            using (var env = new TestEnv())
            {
                Uploaded(env);
                var m = env.Manager;
                var changes = Changes(env, out var files);
                // Preparing with the change set and file list, then starting, runs the upload;
                // UploadComplete delivers the final sync state.
                var state = TestEnv.Await<FtmSyncState>(h => m.UploadComplete += h, () =>
                {
                    m.PrepareIncrementalUpload(changes, null, files);
                    m.StartIncrementalUpload();
                });
                Assert.Null(m.Error);
                Assert.Equal(SyncState.Synchronized, state.Status.State);

                var online = TestEnv.Online(state.TreeId);
                var ann = OnlinePerson(online, m.GetPersonAmtId(4));
                Assert.Equal("Ann", ann.Names.Single().G);
                // The new name is stored online under the online id now mapped for client fact
                // "10_4".
                Assert.Equal(m.GetFactAmtId("10_4"), ann.Names.Single().Id);
                var birth = OnlinePerson(online, m.GetPersonAmtId(3)).Events.Single(e => e.T == "Birth");
                Assert.Equal(("4 Apr 1931", "Salem"), (birth.Date, birth.Place));
                // The spouse link is gone from both people's Family lists, in each direction.
                Assert.DoesNotContain(OnlinePerson(online, m.GetPersonAmtId(1)).Family, f => OnlineStore.IdOf(f.Tgid) == m.GetPersonAmtId(2));
                Assert.DoesNotContain(OnlinePerson(online, m.GetPersonAmtId(2)).Family, f => OnlineStore.IdOf(f.Tgid) == m.GetPersonAmtId(1));
                var media = online.Media.Single(x => x.Mid == m.GetArtifactAmtIdByFtmId("2"));
                // Media 2 was created online and linked to person 4, whose online id the same
                // upload created.
                Assert.Equal(m.GetPersonAmtId(4), OnlineStore.IdOf(media.Links.Single().PersonGid));

                // Only file 3 is reported, as a FileNotFoundException with its path. Unsupported
                // file 4 is not an error here; it is flagged through IsMediaUnsupported instead.
                var error = m.GetUploadedMediaFilesErrors().Single();
                Assert.Equal((3, files[1].Path), (error.Key, error.Value.Item2));
                Assert.IsType<FileNotFoundException>(error.Value.Item1);
                Assert.Equal((false, true), (m.IsMediaUnsupported(2), m.IsMediaUnsupported(4)));
                // A successful upload leaves no crash time in the settings.
                Assert.Empty(m.GetSettings().CrashUpdateByAncServerTime);

                // Ending the sync clears the media file errors and records the tree's modified
                // time as this sync's last sync.
                m.EndIncrementalSync();
                Assert.Null(m.GetUploadedMediaFilesErrors());
                var tree = Tree(state.TreeId);
                Assert.Equal(tree.Modified, tree.Syncs.Single(s => s.SyncId == state.SyncId).LastSync);
            }
        }

        [Fact]
        public void RelationshipToMappedPersonOutsideTheChangeSetGoesOnline()
        {
            using (var env = new TestEnv())
            {
                Uploaded(env);
                var m = env.Manager;
                var son = new Person { Id = "4", ClientId = "4", Operation = OperationType.Add };
                son.Facts.Add(new Fact { Id = "10", ClientId = "10_4", Token = FactTokenName.Name, Given = "Bob", Family = "Smith", Preferred = true, Operation = OperationType.Add });
                // The client id is composed from source "4", target "1" and relationship id "2".
                var clientId = RelationshipComposite.ComposeFtmId("4", "1", "2");
                son.Relationships.Add(new Relationship { Id = "2", ClientId = clientId, Source = "4", Target = "1", Role = Role.Father, Nature = RelationshipNature.Birth, Operation = OperationType.Add });
                var changes = new Project { Id = env.ProjectId.ToString(), Name = "Smith family", People = { son } };

                var state = TestEnv.Await<FtmSyncState>(h => m.UploadComplete += h, () => m.InitiateIncrementalUpload(changes, null));
                Assert.Equal(SyncState.Synchronized, state.Status.State);
                Assert.Contains(OnlinePerson(TestEnv.Online(state.TreeId), m.GetPersonAmtId(4)).Family, f => OnlineStore.IdOf(f.Tgid) == m.GetPersonAmtId(1));
                // The relationship now has an online id mapped to its client id.
                Assert.NotEmpty(m.GetRelationshipAmtId(clientId));
            }
        }

        /// <summary>
        /// An edit of the portrait that links it to the mother too keeps the father's mapped links online, but not
        /// the link to his birth that the change set deletes.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MediaEditKeepsTheMappedLinksTheChangeSetDoesNotDelete(bool unlinkBirth)
        {
            using (var env = new TestEnv())
            {
                var project = SampleTree.Build(env);
                var birthClientId = SampleTree.FactClientId(1, 2);
                // The father's portrait is also linked to his birth before upload, so online it
                // has links to the father and to the birth.
                project.People[0].Artifacts[0].FactReferences.Add(new FactReference { ClientId = birthClientId, FactId = "3", Operation = OperationType.Add });
                SampleTree.Upload(env, project);
                var m = env.Manager;
                var (father, mother, birth, amtId) = (m.GetPersonAmtId(1), m.GetPersonAmtId(2), m.GetFactAmtId(birthClientId), project.Artifacts[0].AmtId);
                // The mother gains a link to the existing portrait, which the change set lists
                // under its known online id with AddNew.
                var wife = new Person { Id = "2", ClientId = "2", AmtId = mother, Operation = OperationType.Update, Artifacts =
                    { new ArtifactReference { Id = SampleTree.MediaId, ClientId = SampleTree.MediaId, AmtId = amtId, Operation = OperationType.Add, PersonReferences = { new PersonReference { Operation = OperationType.Add } } } } };
                var changes = new Project { Id = env.ProjectId.ToString(), Name = "Smith family", People = { wife },
                    Artifacts = { new Artifact { Id = SampleTree.MediaId, ClientId = SampleTree.MediaId, AmtId = amtId, Name = "Portrait", Operation = OperationType.AddNew } } };
                // With unlinkBirth, the father's reference deletes only the birth link and leaves
                // his person link alone.
                if (unlinkBirth)
                    changes.People.Add(new Person { Id = "1", ClientId = "1", AmtId = father, Operation = OperationType.Update, Artifacts = { new ArtifactReference { Id = SampleTree.MediaId,
                        ClientId = SampleTree.MediaId, AmtId = amtId, Operation = OperationType.Update, FactReferences = { new FactReference { AmtId = birth, FactId = "3", Operation = OperationType.Delete } } } } });

                var state = m.IncrementalUpload(changes, null);

                Assert.Equal(SyncState.Synchronized, state.Status.State);
                var links = TestEnv.Online(state.TreeId).Media.Single().Links.Select(l => (OnlineStore.IdOf(l.PersonGid), l.FactId));
                // Sorted by person, then fact: without the delete, the links are father/none,
                // father/birth and mother/none; with it, the birth link is gone.
                Assert.Equal(unlinkBirth ? new[] { (father, (string)null), (mother, null) } : new[] { (father, null), (father, birth), (mother, null) }, links.OrderBy(l => l.Item1).ThenBy(l => l.Item2));
            }
        }

        /// <summary>A new media attached to the child's citation joins the media the citation has online, through the change set's upload or the media upload.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NewMediaOfACitationJoinsItsMediaOnline(bool mediaUpload)
        {
            using (var env = new TestEnv())
            {
                var project = SampleTree.Build(env);
                // The child's citation has media 1 online before this run.
                SampleTree.CiteMedia(project);
                SampleTree.Upload(env, project);
                var m = env.Manager;
                var image = Path.Combine(env.Root, "font.png");
                File.Copy(Path.Combine(env.Root, "photo.png"), image);
                var cited = project.People[2].Citations[0];
                // The citation is restated unchanged (None), with its reference to fact 9, so the
                // new media can attach to it by its client id.
                var child = new Person { Id = "3", ClientId = "3", AmtId = m.GetPersonAmtId(3), Operation = OperationType.Update, Citations =
                {
                    new Citation { Id = "1", ClientId = cited.ClientId, AmtId = cited.AmtId, PersonId = "3", SourceId = m.GetSourceAmtId(1), Title = cited.Title, Page = cited.Page, Operation = OperationType.None,
                        References = { new CitationReference { ClientId = cited.References[0].ClientId, AmtId = cited.References[0].AmtId, PersonId = "3", FactId = "9", CitationId = "1", Operation = OperationType.None } } }
                } };
                // New media 2 joins the citation through a CitationReference whose Id and ClientId
                // are the citation's client id.
                child.Artifacts.Add(new ArtifactReference { Id = "2", ClientId = "2", Operation = OperationType.Add, CitationReferences =
                    { new CitationReference { Id = cited.ClientId, ClientId = cited.ClientId, CitationId = "1", Operation = OperationType.Add } } });
                var changes = new Project { Id = env.ProjectId.ToString(), Name = "Smith family", People = { child },
                    Artifacts = { new Artifact { Id = "2", ClientId = "2", Wid = "2", Name = "Font", FileName = image, Operation = OperationType.ModifyOnServer } } };

                // Either send only the media through MediaUpload, or prepare and start a full
                // incremental upload with the image file.
                var state = mediaUpload ? m.MediaUpload(changes) : TestEnv.Await<FtmSyncState>(h => m.UploadComplete += h, () =>
                {
                    m.PrepareIncrementalUpload(changes, null, new List<MediaUploaded> { new MediaUploaded { Id = 2, Path = image } });
                    m.StartIncrementalUpload();
                });

                Assert.Equal(SyncState.Synchronized, state.Status.State);
                var online = TestEnv.Online(state.TreeId).Citations.Single(c => OnlineStore.IdOf(c.Gid) == cited.AmtId);
                // The citation's online media list holds both media 1 and 2 in any order, so the
                // new media was added, not swapped in.
                Assert.Equal(new[] { m.GetArtifactAmtIdByFtmId("1"), m.GetArtifactAmtIdByFtmId("2") }.OrderBy(x => x), online.MediaIds.OrderBy(x => x));
                // Joining the media leaves the citation's title and source as they were.
                Assert.Equal(("Baptisms 1930", m.GetSourceAmtId(1)), (online.Title, OnlineStore.IdOf(online.SourceGid)));
            }
        }

        [Fact]
        public void FailedIncrementalUploadReportsAndKeepsTheRecoveryWindow()
        {
            using (var env = new TestEnv())
            {
                Uploaded(env);
                var m = env.Manager;
                // Deleting the child online makes the change set's update of person 3 fail.
                var gone = OnlineStore.G(m.GetPersonAmtId(3), OnlineStore.PersonType, m.GetCurrentState().TreeId);
                TestEnv.Send(new Online.Container { Persons = { new Online.Person { Gid = gone, Us = Online.EntityBase.UsEnum.D } } });
                FtmSyncStatus reported = null;
                // Keeps the last status reported, to show the failure was also signalled through
                // StatusChanged.
                m.StatusChanged += (o, e) => reported = e.Data;

                var state = TestEnv.Await<FtmSyncState>(h => m.UploadComplete += h, () => m.InitiateIncrementalUpload(Changes(env, out _), null));
                Assert.Equal(SyncState.Failed, state.Status.State);
                Assert.NotNull(m.Error);
                Assert.NotNull(reported);
                Assert.Equal(SyncState.Failed, m.GetCurrentState().Status.State);
                var settings = m.GetSettings();
                // The start time is recorded when the upload begins and the crash time after it
                // fails; both stay in the settings as the recovery window.
                Assert.NotEmpty(settings.StartUpdateByAncServerTime);
                Assert.True(DateTime.Parse(settings.CrashUpdateByAncServerTime) > DateTime.Parse(settings.StartUpdateByAncServerTime));
            }
        }

        [Fact]
        public void ValidateUploadSendsChangeSetButKeepsTheSyncState()
        {
            using (var env = new TestEnv())
            {
                Uploaded(env);
                var m = env.Manager;
                // The state before validation, to compare with the state after.
                var before = m.GetCurrentState();
                var state = TestEnv.Await<FtmSyncState>(h => m.UploadComplete += h, () => m.InitiateIncrementalValidateUpload(Changes(env, out _)));
                Assert.Null(m.Error);
                Assert.Equal(SyncType.ValidateIncrementalUpload, state.TaskType);
                Assert.Equal("Ann", OnlinePerson(TestEnv.Online(state.TreeId), m.GetPersonAmtId(4)).Names.Single().G);
                var after = m.GetCurrentState();
                // The online tree changed, yet the local sync state keeps its modified time, last
                // sync and task type.
                Assert.True(Tree(state.TreeId).Modified > before.TreeModified);
                Assert.Equal((before.TreeModified, before.LastSync, before.TaskType), (after.TreeModified, after.LastSync, after.TaskType));
            }
        }

        [Fact]
        public void MediaUploadSendsMediaWhoseFileTheTreeUploadMissedAndRemovesTempMedia()
        {
            using (var env = new TestEnv())
            {
                var project = SampleTree.Build(env);
                var image = Path.Combine(env.Root, "photo.png");
                // With the photo moved away, the tree upload cannot send the file, so the media
                // stays unmapped, as the next assertion shows.
                File.Move(image, image + ".away");
                SampleTree.Upload(env, project);
                var m = env.Manager;
                Assert.Null(m.GetArtifactAmtIdByFtmId(SampleTree.MediaId));
                // The file is restored and a birth link is added, so the media upload must send
                // both the file and its fact link.
                File.Move(image + ".away", image);
                project.People[0].Artifacts.Single().FactReferences.Add(new FactReference { ClientId = SampleTree.FactClientId(1, 2), FactId = "3", Operation = OperationType.Add });

                var result = TestEnv.Await<FtmSyncProject>(h => m.MediaUploaded += h, () => m.InitiateMediaUpload(project));
                Assert.Null(m.Error);
                Assert.Equal(SyncState.Synchronized, result.SyncState.Status.State);
                var amtId = m.GetArtifactAmtIdByFtmId(SampleTree.MediaId);
                var media = TestEnv.Online(result.SyncState.TreeId).Media.Single();
                Assert.Equal((amtId, "Portrait"), (media.Mid, media.Caption));
                var (father, birth) = (m.GetPersonAmtId(1), m.GetFactAmtId(SampleTree.FactClientId(1, 2)));
                // Online the media has a person link to the father and a fact link to his birth.
                Assert.Equal(new[] { (father, (string)null), (father, birth) }, media.Links.Select(l => (OnlineStore.IdOf(l.PersonGid), l.FactId)));
                // The stored reference mapping for the media records both the person link and the
                // fact link.
                var link = m.GetArtifactReferences(amtId, 1).Single();
                Assert.Equal((father, birth), (link.PersonReferences.Single().AmtId, link.FactReferences.Single().AmtId));

                var settings = m.GetSettings();
                // Marking the uploaded media as the temporary image lets
                // MediaAPI3UploadRemoveTempMedia delete it online and clear the setting.
                settings.TemporaryImageMediaID = amtId;
                m.SetSetting(settings);
                Assert.True(m.MediaAPI3UploadRemoveTempMedia(project, amtId));
                Assert.Empty(TestEnv.Online(result.SyncState.TreeId).Media);
                Assert.Empty(m.GetSettings().TemporaryImageMediaID);
            }
        }

        [Fact]
        public void MediaUploadUpdatesEditedAndRemovesDeletedMedia()
        {
            using (var env = new TestEnv())
            {
                var project = Uploaded(env);
                var m = env.Manager;
                var artifact = project.Artifacts.Single();
                Assert.Equal(m.GetArtifactAmtIdByFtmId(SampleTree.MediaId), artifact.AmtId);
                // AddNew on an already mapped artifact acts as an edit: the caption changes online
                // and the father's link is kept.
                artifact.Name = "Portrait, 1920";
                artifact.Operation = OperationType.AddNew;
                var state = m.MediaUpload(project);
                Assert.Equal(SyncState.Synchronized, state.Status.State);
                var media = TestEnv.Online(state.TreeId).Media.Single();
                Assert.Equal(("Portrait, 1920", m.GetPersonAmtId(1)), (media.Caption, OnlineStore.IdOf(media.Links.Single().PersonGid)));

                // DeleteOnServer on the same artifact removes the media online.
                artifact.Operation = OperationType.DeleteOnServer;
                Assert.Equal(SyncState.Synchronized, m.MediaUpload(project).Status.State);
                Assert.Empty(TestEnv.Online(state.TreeId).Media);
            }
        }
    }
}
