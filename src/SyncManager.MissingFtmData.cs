/*
 * Reconciles each person's pending sync operation in a project with whether the local database
 * still holds that person's record. People without a local id who are marked for deletion are kept
 * out of the change log, and those without one that are not new are turned into new people. A
 * person whose id points to no database record has that id cleared and, unless the id is listed in
 * deletedPersonIds, is deleted by AmtId and, when not a delete, reset to new. Linked people
 * gathered into missingSubLinkPeople are appended to project.People. A person marked new whose
 * record exists becomes a modify.
 */
#define USEDEFAULTCONTACT
#define USEDEFAULTSERVER
#define NOEXCHANGEFORGED 
#define AtM3
#define UpdateSync

using System;
using System.Collections.Generic;
using System.Linq;
using Ionic.Zip;
using FTM.Data;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using FTM.Shared;
using FTM.Services;
using FTM.Utilities;
using FTM.Data.NextDB;
using TaldaTor.Shared;
using System.Runtime.Serialization.Json;

namespace FTM.Sync.Manager
{
    using FTM.Data.NextDB;
    using FTM.Sync.Data;
    using FTM.Utilities;
    using System;
    using System.CodeDom;
    using System.Collections.Generic;
    using System.Linq;

    public partial class SyncManager : IDisposable
    {
        private void CheckMissingFTMDataAndFixit(IFtmDatabaseNext ftmDatabase, List<int> deletedPersonIds,ref Project project)
        {

            // Collects linked people found during one person's repair, keyed by string; it is
            // emptied after every flush into project.People.
            Dictionary<string, Person> missingSubLinkPeople;
            int personIndex;
            string ftmIdText;

            // Nothing is changed when the project is null, has no people, or no database is given.
            if (!((project?.People?.Count ?? 0) == 0 || (ftmDatabase == null)))
            {
                {
                    missingSubLinkPeople = new Dictionary<string, Person>();
                    personIndex = 0;
                    // Count is read again on every pass, so people appended to project.People
                    // further down are also visited by this same loop.
                    while (personIndex < project.People.Count)
                    {

                        Person person = project.People[personIndex];
                        // A person that carries an id is checked by that id. Self-closing people
                        // with an id are the placeholders added below, whose record was found.
                        if (string.IsNullOrEmpty(person.Id) || !person.IsSelfClosing)
                        {
                            // If Id parses as a long it is used directly; otherwise, for example
                            // when Id is empty, the id comes from GetPersonFtmId using the
                            // person's AmtId.
                            long ftmId = long.TryParse(person.Id, out long carriedId) ? carriedId : GetPersonFtmId(person.AmtId);
                            // An id of zero or less counts as no local record and leaves ftmIdText
                            // empty.
                            ftmIdText = (ftmId > 0L) ? ftmId.ToString() : string.Empty;
                            // With no local record, a delete has nothing to remove locally, so the
                            // person is only kept out of the change log and the rest of the checks
                            // are skipped.
                            if (string.IsNullOrEmpty(ftmIdText) && (person.Operation == OperationType.Delete))
                            {
                                person.IgnoreInChangeLog = true;
                            }
                            else
                            {
                                // For example, a person with no local id and operation Modify is
                                // switched to New, and the people the two calls below gather are
                                // queued for adding.
                                if (string.IsNullOrEmpty(ftmIdText) && (person.Operation != OperationType.New))
                                {
                                    person.Operation = OperationType.New;
                                    SyncLog.AddLogEntry("Fixing person to new with AMTID: " + person.AmtId, null);
                                    FindMissingPersonSubObjects(project, ftmDatabase, person, ref missingSubLinkPeople);
                                    ResetPersonOp(project, ftmDatabase, person, OperationType.Modify, OperationType.New, ref missingSubLinkPeople);
                                    // People appended here get their own pass of this loop later,
                                    // because the loop reads Count each time.
                                    foreach (Person linkedPerson in missingSubLinkPeople.Values)
                                    {
                                        project.People.Add(linkedPerson);
                                    }
                                    // A fresh dictionary keeps people already appended from being
                                    // added again after the next person's repair.
                                    missingSubLinkPeople = new Dictionary<string, Person>();
                                }
                                // By this point a person with an empty ftmIdText is always New, so
                                // this branch is taken only when a local id was found.
                                if (!string.IsNullOrEmpty(ftmIdText) || (person.Operation != OperationType.New))
                                {
                                    if (ftmId > 0L)
                                    {
                                        // Only people with a pending operation, or whose id is in
                                        // deletedPersonIds, are looked up in the database.
                                        if ((person.Operation != OperationType.None) || deletedPersonIds.Contains((int) ftmId))
                                        {
                                            object dbPerson = ftmDatabase.DbPersonManager.Get((int) ftmId);
                                            if (dbPerson == null)
                                            {
                                                // Read before ftmId is zeroed on the next line,
                                                // which would lose the id.
                                                bool isRecordedDelete = deletedPersonIds.Contains((int) ftmId);
                                                ftmId = 0L;
                                                // Clearing the id means the person no longer points
                                                // at a record that is gone.
                                                person.Id = string.Empty;
                                                // An id listed as deleted only has its id cleared,
                                                // with no further repair.
                                                if (!isRecordedDelete)
                                                {
                                                    DeletePerson(person.AmtId);
                                                    // A delete of a record that no longer exists needs
                                                    // no re-creation or linked people.
                                                    if (person.Operation != OperationType.Delete)
                                                    {
                                                        FindMissingPersonSubObjects(project, ftmDatabase, person, ref missingSubLinkPeople);
                                                        ResetPersonOp(project, ftmDatabase, person, OperationType.Modify, OperationType.New, ref missingSubLinkPeople);
                                                        foreach (Person linkedPerson in missingSubLinkPeople.Values)
                                                        {
                                                            project.People.Add(linkedPerson);
                                                        }
                                                        missingSubLinkPeople = new Dictionary<string, Person>();
                                                    }
                                                }
                                            }
                                            else if (person.Operation == OperationType.New)
                                            {
                                                // The record exists, so the change is applied to it
                                                // as a modify instead of as a new person.
                                                person.Operation = OperationType.Modify;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The index advances after every person, including after appending, so
                        // appended people are visited in turn.
                        personIndex++;
                    }

                }
            }
        }


    }
}
