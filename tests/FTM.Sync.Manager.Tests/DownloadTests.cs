/*
 * Runs the download paths end to end after SampleTree uploads a three-person tree with facts,
 * relationships, a citation, source, repository and portrait. The tree comes back three ways: as a
 * bulk download project file, as an id export, or as a full incremental change set. The files are
 * read back with ReadProject in the schema each path writes. The last test removes the tree online
 * first; then every path reports Failed, both in its result and through StatusChanged.
 */
using System.Linq;
using FTM.Services;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using Xunit;

#pragma warning disable CS0618 // the host still calls the obsolete synchronous members

namespace FTM.Sync.Manager.Tests
{
    /// <summary>Jobs 8, 9 and 11: the downloads that go through a server job, its file and the loopback URL.</summary>
    public class DownloadTests
    {
        [Fact]
        public void BulkDownloadHandsBackTheOnlineTreeAsProjectFile()
        {
            using (var env = new TestEnv())
            {
                long treeId = SampleTree.Upload(env).TreeId;
                FtmSyncProject done = null;
                // The handler keeps the finished project; the assertions read it right after
                // InitiateBulkDownload returns, so the event must have fired by then.
                env.Manager.DownloadComplete += (s, e) => done = e.Data;

                env.Manager.InitiateBulkDownload("Smith family", treeId);

                Assert.Equal(SyncState.Complete, done.SyncState.Status.State);
                Assert.Equal(treeId, done.SyncState.TreeId);
                // The download file is read back with the API3 schema. People come back in the
                // order John, Mary, Tom, which makes People[2] the child.
                var project = env.Manager.ReadProject(SchemaType.API3, done.SyncState.DownloadFile);
                Assert.Equal(new[] { "John Smith", "Mary Brown", "Tom Smith" }, project.People.Select(p => p.Facts.Single(f => f.Token == FactTokenName.Name)).Select(f => f.Given + " " + f.Family));
                var tom = project.People[2];
                Assert.Equal("3 Mar 1930", tom.Facts.Single(f => f.Token == "Birth").Date.Value);
                Assert.Equal(new[] { Role.Father, Role.Mother }, tom.Relationships.Select(r => r.Role));
                var citation = tom.Citations.Single();
                Assert.Equal("Baptisms 1930", citation.Title);
                // Citation, source and repository are joined by online ids: the citation's
                // SourceId names a source AmtId, and the source's RepositoryId names a repository
                // AmtId.
                var source = project.Sources.Single(s => s.AmtId == citation.SourceId);
                Assert.Equal("Parish register", source.Title);
                Assert.Equal("City Archive", project.Repositories.Single(r => r.AmtId == source.RepositoryId).Name);
                var media = project.Artifacts.Single();
                Assert.Equal("Portrait", media.Name);
                // The portrait hangs off the first person, John, through an artifact reference
                // with the same online id.
                Assert.Contains(project.People[0].Artifacts, a => a.AmtId == media.AmtId);
            }
        }

        [Fact]
        public void ExportIdsListsTheOnlinePersons()
        {
            using (var env = new TestEnv())
            {
                long treeId = SampleTree.Upload(env).TreeId;

                var export = env.Manager.ExportIds(env.Manager.GetTreeAttributes(treeId), "Smith family");

                // The export file uses the Incremental schema and lists only the online person
                // ids; GetTreePeopleNames turns them back into names.
                var ids = env.Manager.ReadProject(SchemaType.Incremental, export.SyncState.DownloadFile).People.Select(p => p.AmtId).ToList();
                Assert.Equal(3, ids.Count);
                Assert.Equal(new[] { "John Smith", "Mary Brown", "Tom Smith" }, env.Manager.GetTreePeopleNames(treeId, ids).Values.OrderBy(n => n));
            }
        }

        [Fact]
        public void FullIncrementalDownloadBringsTheWholeLinkedTreeAsChangeSet()
        {
            using (var env = new TestEnv())
            {
                SampleTree.Upload(env);

                var project = env.Manager.FullIncrementalDownload().Project;

                var items = project.People.SelectMany(p => p.Facts.Concat<Identity>(p.Relationships).Concat(p.Citations).Prepend(p))
                    .Concat(project.Sources).Concat(project.Repositories).Concat(project.Artifacts).ToList();
                // The sum 3 + 9 + 6 + 1 + 1 + 1 + 1 = 22 counts the people, then their facts,
                // relationships and citations, then sources, repositories and media, in the order
                // they are concatenated.
                Assert.Equal(3 + 9 + 6 + 1 + 1 + 1 + 1, items.Count);
                Assert.All(items, i => Assert.Equal(OperationType.Add, i.Operation));
            }
        }

        /// <summary>A tree that is no longer online ends each download in a failed status.</summary>
        [Fact]
        public void TreeMissingOnlineEndsInFailedStatus()
        {
            using (var env = new TestEnv())
            {
                long treeId = SampleTree.Upload(env).TreeId;
                // Removing the tree online makes each of the three downloads below fail.
                env.Manager.RemoveTree(treeId);
                int failures = 0;
                // This counts every status change: the assertion of 3 expects exactly one per
                // failed download.
                env.Manager.StatusChanged += (s, e) => failures++;

                var results = new[] { env.Manager.DownloadProject("Gone", treeId), env.Manager.FullIncrementalDownload(), env.Manager.ExportIds(env.Manager.GetTreeAttributes(treeId), "Gone") };

                Assert.All(results, r => Assert.Null(r.Project));
                Assert.All(results, r => Assert.Equal(SyncState.Failed, r.SyncState.Status.State));
                Assert.Equal(3, failures);
            }
        }
    }
}
