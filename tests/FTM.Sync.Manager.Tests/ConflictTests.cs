/*
 * Checks how IdentifyConflicts compares a local change set with an online one. Side builds both
 * sides from one template: the sides differ only in value, operation and local ids. Synced opens a
 * new sync and maps local repository "1" to online "rep1", so both sides' sources name the same
 * repository. The theory checks each item kind: an item conflicts when both sides changed it and
 * their values differ. The fact covers a manager opened without that mapping, name facts, facts
 * ignored in the change log, a differing repository and a read-only source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Sync.Data;
using Xunit;

namespace FTM.Sync.Manager.Tests
{
    public class ConflictTests
    {
        private const OperationType Update = OperationType.Update;

        /// <summary>
        /// One side of a sync: person p1 (local 1) changed, with a fact, relationship, note and citation, plus a
        /// source (in repository local 1 = "rep1"), a repository and a media item, all marked op and holding value.
        /// </summary>
        private static Project Side(string value, OperationType op, bool local)
        {
            // Only the local side gets local ids ("1"); the online side has null ids, so a
            // conflicting online item can only take its local id from the matched local item.
            string id = local ? "1" : null;
            var person = new Person { Id = id, AmtId = "p1", Operation = Update, Note = new Note { AmtId = "n1", Id = id, Value = value, Operation = op },
                Facts = { new Fact { AmtId = "f1", Token = "Birth", Place = value, Operation = op } },
                Relationships = { new Relationship { AmtId = "p1_p2_3", Role = Role.Spouse, IsPrivate = value == "b", Operation = op } },
                Citations = { new Citation { AmtId = "c1", Page = value, Operation = op } } };
            // The local source names its repository by local id "1" and the online source names it
            // by "rep1"; they agree only through the mapping that Synced imports.
            return new Project { People = { person }, Sources = { new Source { Id = id, AmtId = "s1", Title = value, RepositoryId = local ? "1" : "rep1", Operation = op } },
                Repositories = { new Repository { AmtId = "rep1", Name = value, Operation = op } }, Artifacts = { new Artifact { AmtId = "m1", Name = value, Operation = op } } };
        }

        private static SyncManager Synced(TestEnv env)
        {
            var manager = env.OpenNewSync();
            // This mapping lets the repository comparison treat local "1" and online "rep1" as the
            // same repository; the fact test below changes the online one to "rep2" to see a
            // mismatch.
            manager.ImportRepositoryMapping(new Dictionary<string, string> { { "1", "rep1" } }, DateTime.UtcNow, DateTime.UtcNow);
            return manager;
        }

        [Theory]
        [InlineData("b", true, 1)]
        [InlineData("a", true, 0)]
        [InlineData("b", false, 0)]
        public void ItemsChangedDifferentlyOnBothSidesConflict(string onlineValue, bool changedLocally, int expected)
        {
            using (var env = new TestEnv())
            {
                var amt = Side(onlineValue, Update, false);

                // Worked rows: ("b", true) has local "a" updated against online "b" updated, so
                // each of the seven counts is 1. ("a", true) has equal values and ("b", false) has
                // no local change, so each count is 0.
                var conflicts = Synced(env).IdentifyConflicts(Side("a", changedLocally ? Update : OperationType.None, true), amt);

                var person = conflicts.People.SingleOrDefault();
                // The note is checked on the online side: a conflicting note is marked Unresolved
                // and carries the local id "1" copied from its match.
                var note = amt.People[0].Note;
                Assert.Equal(Enumerable.Repeat(expected, 7), new[] { person?.Facts.Count ?? 0, person?.Relationships.Count ?? 0, person?.Citations.Count ?? 0,
                    note.ConflictResolution == ConflictResolutionType.Unresolved && note.Id == "1" ? 1 : 0, conflicts.Sources.Count, conflicts.Repositories.Count, conflicts.Artifacts.Count });
            }
        }

        [Fact]
        public void FactAndSourceRulesDecideWhatConflicts()
        {
            using (var env = new TestEnv())
            {
                // A manager from Open, without the repository mapping Synced imports, reports no
                // person conflicts here, though the values differ.
                Assert.Empty(env.Open().IdentifyConflicts(Side("a", Update, true), Side("b", Update, false)).People);
                var manager = Synced(env);
                var ftm = Side("a", Update, true);
                var amt = Side("a", Update, false);
                // A name fact is compared by its name parts only; a fact ignored in the change log never conflicts.
                ftm.People[0].Facts.AddRange(new[] { new Fact { AmtId = "f2", Token = FactTokenName.Name, Given = "John", Operation = Update },
                    new Fact { AmtId = "f3", Token = "Death", Place = "a", IgnoreInChangeLog = true, Operation = Update } });
                // The online name fact differs only in Place, which is ignored for name facts.
                // Fact f3 differs in Place, but the local copy is flagged IgnoreInChangeLog.
                amt.People[0].Facts.AddRange(new[] { new Fact { AmtId = "f2", Token = FactTokenName.Name, Given = "John", Place = "b", Operation = Update },
                    new Fact { AmtId = "f3", Token = "Death", Place = "b", Operation = Update } });
                // Only the repository differs now, so the source still conflicts, and
                // RepositoryIsEqual reports the mismatch.
                amt.Sources[0].RepositoryId = "rep2";

                var conflicts = manager.IdentifyConflicts(ftm, amt);
                Assert.Empty(conflicts.People);
                Assert.False(conflicts.Sources.Single().RepositoryIsEqual);

                // When the local source is read-only, no source conflict is reported and the
                // online source's operation is reset to None.
                ftm.Sources[0].ReadOnly = true;
                Assert.Empty(manager.IdentifyConflicts(ftm, amt).Sources);
                Assert.Equal(OperationType.None, amt.Sources[0].Operation);
            }
        }
    }
}
