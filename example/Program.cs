/*
 * Builds a new tree file in its own temp folder, then runs one sync round trip through
 * SyncManager: it opens the tree's sync database, records its sync state, uploads it as a new
 * online tree, lists the online trees, adds a person online and downloads that change. Settings
 * must be filled before any folder is used. The tables must exist before rows go in. The online
 * tree id from the upload state feeds both the new person's Gid and the download.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FTM.Data;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Manager;
using Sync.ATM3;
using Sync.ATM3.JSON;
using WebServiceProxies.API3.ServiceProvider;
using Online = Sync.ATM3.Model;

// Plays the host's part: a small tree file is uploaded as a new online tree (to the stand-in in
// stubs/), the online trees are listed, a person is added online and the change is downloaded.
class Program
{
    static void Main()
    {
        // A new Guid in "N" form (32 hex digits, no dashes) gives each run its own folder, so
        // files from earlier runs never meet this one.
        var root = Path.Combine(Path.GetTempPath(), "ftm-sync-example", Guid.NewGuid().ToString("N"));
        // FileUtils reads these settings on each access and creates the app data and temp folders
        // on first use, so they must be set before any sync object runs.
        Settings.Default.OnlineStoreFolder = Path.Combine(root, "online");
        Settings.Default.FtmApplicationDataFolder = Path.Combine(root, "appdata");
        Settings.Default.SharedTempFolder = Path.Combine(root, "temp");
        Settings.Default.OnlineUser = "example-user";
        Directory.CreateDirectory(root);

        // 1. A tree file with two people: the tree tables ship with the library (DataManager creates them).
        var treeFile = Path.Combine(root, "Smith.ftm");
        // Constructing DataManager runs the CREATE TABLE IF NOT EXISTS schema on the new file; the
        // object is then discarded, since only the tables are needed for the insert below.
        new DataManager(treeFile);
        // Row ids match what AddPerson builds: person 1 owns facts 1 and 2, person 2 owns facts 3
        // and 4, and relationship 1 joins them.
        Sql(treeFile, "INSERT INTO Person (ID) VALUES (1), (2); INSERT INTO Fact (ID, PersonID) VALUES (1, 1), (2, 1), (3, 2), (4, 2); INSERT INTO Relationship (ID, Person1ID, Person2ID) VALUES (1, 1, 2);");
        var projectId = Guid.NewGuid();
        var project = new Project { Id = projectId.ToString(), Name = "Smith family", RootPerson = "1", ProjectModificationDate = DateTime.UtcNow };
        AddPerson(project, 1, "John", "M", 2);
        AddPerson(project, 2, "Mary", "F", 1);
        Console.WriteLine($"Tree file {treeFile}: {project.People.Count} people");

        using (var manager = new SyncManager())
        {
            // 2. Open the tree's sync database and upload the tree as a new online tree.
            manager.OpenDatabase(new FTM.Data.DF.Sync.SyncManager(treeFile), projectId);
            manager.UpdateSyncState(projectId, project.Name, 2, 1033);
#pragma warning disable CS0618
            // UploadProject is marked obsolete, so warning CS0618 is silenced just around this
            // call.
            var state = manager.UploadProject(project, null);
#pragma warning restore CS0618
            // Status is read with ?. so a null status prints blank; GetPersonAmtId looks up the
            // online ids of local persons 1 and 2.
            Console.WriteLine($"Uploaded: online tree {state.TreeId}, status {state.Status?.State}; John is online person {manager.GetPersonAmtId(1)}, Mary {manager.GetPersonAmtId(2)}");

            // 3. List the online trees of the signed-in user.
            foreach (var tree in manager.ListMemberTrees())
                Console.WriteLine($"Online tree {tree.TreeId} '{tree.Name}' of {tree.TreeOwnerId}, modified {tree.DateModified:u}");

            // 4. Change the tree online: a child is added through the service.
            var child = GidHelper.GenerateGID("new", "1030", state.TreeId.ToString());
            // The Gid is generated against the uploaded tree's id, and both the person and its
            // name are marked Insert.
            var sent = new UpdateContainerProvider(new API3UpdateContainerRequest
            {
                Container = new Online.Container
                {
                    Persons = { new Online.Person { Gid = child, Us = Online.EntityBase.UsEnum.Insert,
                        Names = { new Online.Name { Id = "n", G = "Tom", S = "Smith", Us = Online.EntityBase.UsEnum.Insert } } } }
                }
            }).SendRequest();
            Console.WriteLine($"Added online: Tom Smith ({sent.Errors.Count} errors)");

            // 5. Download the online changes as a change set.
            var changes = manager.IncrementalDownload(manager.GetTreeAttributes(state.TreeId, true)).Project;
            foreach (var person in changes.People)
                Console.WriteLine($"Downloaded: {Describe(person.Operation)} person {person.AmtId} {string.Join(" ", person.Facts.Where(f => f.Token == FactTokenName.Name).Select(f => f.Given + " " + f.Family))}");
        }
    }

    /// <summary>
    /// Any operation other than Add, Update or Delete prints as unchanged.
    /// </summary>
    static string Describe(OperationType operation) =>
        operation == OperationType.Add ? "added" : operation == OperationType.Update ? "changed" : operation == OperationType.Delete ? "deleted" : "unchanged";

    /// <summary>
    /// Ids follow from the person id: for id 2 the name fact is "3" and the sex fact "4" (2*id-1
    /// and 2*id). The relationship id is always "1", so John's ClientId composes (1, 2, 1) and
    /// Mary's (2, 1, 1).
    /// </summary>
    static void AddPerson(Project project, int id, string given, string sex, int spouse)
    {
        var person = new Person { Id = id.ToString(), ClientId = id.ToString(), Operation = OperationType.Add };
        person.Facts.Add(new Fact { Id = (2 * id - 1).ToString(), ClientId = FactComposite.Compose((2 * id - 1).ToString(), id.ToString()), Token = FactTokenName.Name, Given = given, Family = "Smith", Preferred = true, Operation = OperationType.Add });
        person.Facts.Add(new Fact { Id = (2 * id).ToString(), ClientId = FactComposite.Compose((2 * id).ToString(), id.ToString()), Token = FactTokenName.Sex, Value = sex, Operation = OperationType.Add });
        person.Relationships.Add(new Relationship { Source = id.ToString(), Target = spouse.ToString(), Id = "1", Role = Role.Spouse, Nature = RelationshipNature.Public, Operation = OperationType.Add,
            ClientId = RelationshipComposite.ComposeFtmId(id.ToString(), spouse.ToString(), "1") });
        project.People.Add(person);
    }

    static void Sql(string file, string sql)
    {
        // Each call opens its own connection and runs the whole semicolon-separated script in one
        // ExecuteNonQuery; disposing both releases the file afterwards.
        using (var conn = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file }.ConnectionString))
        using (var cmd = new SQLiteCommand(sql, conn))
        {
            conn.Open();
            cmd.ExecuteNonQuery();
        }
    }
}
