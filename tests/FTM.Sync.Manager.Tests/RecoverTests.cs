using System;
using System.Linq;
using FTM.Shared;
using FTM.Sync.Shared;
using Sync.ATM3.Model;
using WebServiceProxies;
using Xunit;
using Us = Sync.ATM3.Model.EntityBase.UsEnum;

namespace FTM.Sync.Manager.Tests
{
    /// <summary>Job 22: recover after an interrupted upload.</summary>
    public class RecoverTests
    {
        /// <summary>Every person (its facts and links), citation, source and repository of the online tree, by online id.</summary>
        private static string Online(long treeId)
        {
            var d = TestEnv.Online(treeId);
            return string.Join("\n", d.Persons.Select(p => "P" + OnlineStore.IdOf(p.Gid) + ":" + string.Join(",", p.Names.Select(f => "n" + f.Id)
                    .Concat(p.Genders.Select(f => "g" + f.Id)).Concat(p.Events.Select(f => "e" + f.Id)).Concat(p.Family.Select(f => OnlineStore.IdOf(f.Tgid) + f.T))))
                .Concat(d.Citations.Select(c => "C" + OnlineStore.IdOf(c.Gid))).Concat(d.Sources.Select(c => "S" + OnlineStore.IdOf(c.Gid)))
                .Concat(d.Repositories.Select(c => "R" + OnlineStore.IdOf(c.Gid))));
        }

        /// <summary>
        /// Writes online, as an upload cut off before it mapped them would, unmapped items: a person, a name on a mapped
        /// person, a link between mapped persons, a repository, a source and a citation; gives the server time after.
        /// </summary>
        private static DateTime WriteUnmapped(SyncManager m, long tree)
        {
            Gid G(string id, string type) => OnlineStore.G(id, type, tree);
            return TestEnv.Send(new Container
            {
                Repositories = { new CitationRepository { Gid = G("r", OnlineStore.RepositoryType), Us = Us.Insert, Name = "Archive" } },
                Sources = { new CitationSource { Gid = G("s", OnlineStore.SourceType), Us = Us.Insert, Title = "Census" } },
                Citations = { new Citation { Gid = G("c", OnlineStore.CitationType), Us = Us.Insert, Title = "Sheet 4" } },
                Persons =
                {
                    new Person { Gid = G("x", OnlineStore.PersonType), Us = Us.Insert, Names = { new Name { Id = "x", G = "Extra", Us = Us.Insert } } },
                    new Person { Gid = G(m.GetPersonAmtId(1), OnlineStore.PersonType), Us = Us.E, Names = { new Name { Id = "y", G = "Johnny", Us = Us.Insert } } },
                    new Person { Gid = G(m.GetPersonAmtId(3), OnlineStore.PersonType), Us = Us.E,
                        Family = { new FamilyRelation { Tgid = G(m.GetPersonAmtId(2), OnlineStore.PersonType), T = FamilyRelation.TEnum.FOSTER, Us = Us.Insert } } },
                },
            }).ServerDateTime.Value;
        }

        /// <summary>Sets the markers as a failed upload of a new tree leaves them: its start (the state's 1970 time) and the crash time.</summary>
        private static void SetMarkers(SyncManager m, DateTime crash)
        {
            var settings = m.GetSettings();
            settings.StartUpdateByAncServerTime = Utils.ConvertDateTimeToStringInvariant(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            settings.CrashUpdateByAncServerTime = Utils.ConvertDateTimeToStringInvariant(crash);
            m.SetSetting(settings);
        }

        private static void AssertMarkersCleared(SyncManager m)
        {
            Assert.Empty(m.GetSettings().StartUpdateByAncServerTime);
            Assert.Empty(m.GetSettings().CrashUpdateByAncServerTime);
        }

        /// <summary>The sample tree is uploaded (mapped as the uploaders go), then unmapped items are written before the crash time.</summary>
        [Fact]
        public void RemovesUnmappedItemsOfTheInterruptedUploadAndClearsMarkers()
        {
            using (var env = new TestEnv())
            {
                var tree = SampleTree.Upload(env).TreeId;
                var m = env.Manager;
                var mapped = Online(tree);
                SetMarkers(m, WriteUnmapped(m, tree));
                Assert.NotEqual(mapped, Online(tree));

                m.MakeRecoverIfNeed();

                Assert.Equal(mapped, Online(tree));
                AssertMarkersCleared(m);
            }
        }

        /// <summary>Unmapped items written online after the crash time (or with no markers) are not the upload's: they stay.</summary>
        [Fact]
        public void KeepsItemsOutsideTheMarkerWindow()
        {
            using (var env = new TestEnv())
            {
                var tree = SampleTree.Upload(env).TreeId;
                var m = env.Manager;
                var crash = DateTime.UtcNow;
                WriteUnmapped(m, tree);
                var online = Online(tree);

                m.MakeRecoverIfNeed();
                Assert.Equal(online, Online(tree));
                SetMarkers(m, crash);
                m.MakeRecoverIfNeed();

                Assert.Equal(online, Online(tree));
                AssertMarkersCleared(m);
            }
        }

        /// <summary>
        /// A recovery that fails signed out removes nothing and keeps the markers, and the next one on the same manager
        /// runs afresh; a mapped person another program changed after the crash keeps his mapped facts.
        /// </summary>
        [Fact]
        public void RecoversAfterAFailedRunAndKeepsMappedFactsOfAPersonChangedAfterTheCrash()
        {
            using (var env = new TestEnv())
            {
                var tree = SampleTree.Upload(env).TreeId;
                var m = env.Manager;
                var mapped = Online(tree);
                SetMarkers(m, WriteUnmapped(m, tree));
                var written = Online(tree);
                Settings.Default.OnlineUser = null;
                m.MakeRecoverIfNeed();
                Settings.Default.OnlineUser = TestEnv.User;
                Assert.Equal(written, Online(tree));
                Assert.NotEmpty(m.GetSettings().CrashUpdateByAncServerTime);
                var father = OnlineStore.G(m.GetPersonAmtId(1), OnlineStore.PersonType, tree);
                TestEnv.Send(new Container { Persons = { new Person { Gid = father, Us = Us.E, Events = { new ModelEvent { Id = "d", T = "Death", Us = Us.Insert } } } } });
                var eventId = TestEnv.Online(tree).Persons.First(p => p.Gid.V == father.V).Events.Last().Id;

                m.MakeRecoverIfNeed();

                Assert.Equal(mapped, Online(tree).Replace(",e" + eventId, ""));
                AssertMarkersCleared(m);
            }
        }

        /// <summary>Recovery run right after an upload cut off once its people were written removes what it wrote, though the service stamped it in a burst.</summary>
        [Fact]
        public void RecoversRightAfterAnUploadCutOffMidway()
        {
            using (var env = new TestEnv())
            {
                var project = SampleTree.Build(env);
                var m = env.OpenNewSync();
                var progress = 0;
                m.CurrentProgressIsMargee += (s, e) => { if (++progress == 2) Settings.Default.OnlineUser = null; };
                m.InitiateBulkUpload(project, null, new SyncImportOptions());
                Settings.Default.OnlineUser = TestEnv.User;
                Assert.NotEmpty(TestEnv.Online(1).Persons.SelectMany(p => p.Names));

                m.MakeRecoverIfNeed();

                Assert.Empty(TestEnv.Online(1).Persons.SelectMany(p => p.Names));
                AssertMarkersCleared(m);
            }
        }

        /// <summary>After an interrupted upload of a new tree (local tree id 0), recovery cleans the tree the upload created, not another tree the user edited since.</summary>
        [Fact]
        public void CleansTheTreeTheUploadCreatedNotTheOneTouchedLast()
        {
            using (var env = new TestEnv())
            {
                var m = env.OpenNewSync();
                Container Extra(long tree) => new Container { Persons = { new Person { Gid = OnlineStore.G("x", OnlineStore.PersonType, tree), Us = Us.Insert, Names = { new Name { Id = "x", G = "Extra", Us = Us.Insert } } } } };
                var other = TestEnv.CreateOnlineTree("Other").Id;
                TestEnv.Send(Extra(other));
                var crashed = TestEnv.CreateOnlineTree("Smith family").Id;
                SetMarkers(m, TestEnv.Send(Extra(crashed)).ServerDateTime.Value);
                TestEnv.Send(Extra(other));
                var otherOnline = Online(other);

                m.MakeRecoverIfNeed();

                Assert.Equal(otherOnline, Online(other));
                Assert.Empty(Online(crashed));
                AssertMarkersCleared(m);
            }
        }
    }
}
