/*
 * Reconciles a synced project with the local FTM database and the sync mapping records, setting
 * each item's FTM ids and operation. It gathers person ids deleted around the current sync
 * version, runs a repair pass, then swaps missing people for their copies from the full online
 * tree. Artifacts are matched next, then each person without an FTM id, with its facts,
 * relationships, citations, note and artifact references. Found items mostly turn Change or
 * Nothing, items whose record is gone lose their ids and turn New, and Delete is kept. People
 * collected in the shared missingPeople dictionary are appended before repositories and sources
 * are checked.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using FTM.Data.NextDB;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;

using OperationType = FTM.Sync.Data.OperationType;
using Person = FTM.Sync.Data.Person;
using Project = FTM.Sync.Data.Project;
using Role = FTM.Sync.Data.Role;
using Sex = TaldaTor.Shared.Interfaces.Sex;
using Utils = FTM.Shared.Utils;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Implements all functionality required for Office Tree Sync.
    /// </summary>
    public partial class SyncManager : IDisposable
    {
        #region Public Methods

        #region Mapping routines
        /// <summary>
        /// Reverse mappings made in the project
        /// </summary>
        /// <param name="project">Project</param>
        /// <param name="ftmDatabase">FTM Database</param>
        /// <param name="fullOnlineTree">Full Online Tree</param>
        public void ReverseMappingsNew(Project project, IFtmDatabaseNext ftmDatabase, Project fullOnlineTree)
        {
            // The mapping manager is built from the project once and reused for every person that
            // reaches field mapping in the per-person pass.
            var mappingManager = new SyncCropRectMappingManager(project);

            // People collected by AMT id while resolving missing people and broken relationships.
            // Helpers fill it by ref, and target persons with an unreconciled reverse relation are
            // added to it, first entry per AMT id kept. It is reset after the online-tree pass,
            // and what it holds at the end is appended to project.People only when MissingPeople
            // is non-empty.
            var missingPeople = new Dictionary<string, Person>();
            // AMT ids of missing people replaced by their copy from the full online tree; later
            // these ids force a sub-object search for that person and keep it out of
            // project.MissingPeople.
            var foundedMissingRelationshipsPeople = new List<String>();

            // Deleted person ids are gathered only when a current sync state exists; without one
            // the list stays empty and no FTM id counts as recently deleted.
            var syncState = GetCurrentState();
            var deletedPeopleIds = new List<int>();
            if (syncState != null)
            {
                var fsv = ftmDatabase.SyncVersionManager.Version;
                // The window runs from one version below to one above the current sync version,
                // e.g. version 10 asks for deletes between 9 and 11.
                var deleteActions = ftmDatabase.DbDeletedManager.GetDeletesBetweenSyncVersion(fsv - 1, fsv + 1);
                if (deleteActions != null)
                {
                    // Only delete records whose item type is IDbPerson or assignable to it are
                    // kept.
                    var deletedPeopleLst = deleteActions.Where(c => typeof(IDbPerson).IsAssignableFrom(c.ItemType)).ToList();
                    foreach (var delitem in deletedPeopleLst)
                    {
                        // Several delete records for the same person collapse to one id.
                        if (!deletedPeopleIds.Contains(delitem.ItemID))
                            deletedPeopleIds.Add(delitem.ItemID);
                    }
                }
            }

            // The repair pass receives the deleted ids and takes the project by ref, so everything
            // below works on whatever project it leaves.
            CheckMissingFTMDataAndFixit(ftmDatabase, deletedPeopleIds, ref project);

            #region Remove the MissingPerson reference from Person Database when he is added by email

            // This pass runs only when there are missing people to resolve and a non-empty full
            // online tree to look them up in.
            if (project.MissingPeople != null && project.MissingPeople.Count > 0 && fullOnlineTree != null && fullOnlineTree.People != null && fullOnlineTree.People.Count > 0)
            {
                // Stays true only if every missing person is located online; the first miss sets
                // it false and stops the scan, so later missing people are not examined while
                // those already replaced keep their online copies.
                var allMissingPeopleFoundedOnline = true;
                foreach (var missingPerson in project.MissingPeople)
                {
                    var isPersonFoundedInFullTreeOnline = false;

                    // A missing person is looked up online only if it also sits in project.People
                    // or is flagged with missing relationships.
                    var perLocalInSync = project.People.FirstOrDefault(p => p.AmtId == missingPerson.AmtId);

                    if (perLocalInSync != null || missingPerson.HasMissingRelationships)
                    {
                        var perFullTreeOnline = fullOnlineTree.People.FirstOrDefault(p => p.AmtId == missingPerson.AmtId);
                        if (perFullTreeOnline != null)
                        {
                            // The online copy goes through ResetPersonOp with Change and New,
                            // which may add further people to missingPeople, before it replaces
                            // the local entry.
                            ResetPersonOp(project, ftmDatabase, perFullTreeOnline, OperationType.Change, OperationType.New, ref missingPeople);
                            if (perLocalInSync != null)
                                project.People.Remove(perLocalInSync);
                            project.People.Add(perFullTreeOnline);
                            isPersonFoundedInFullTreeOnline = true;
                            if (!foundedMissingRelationshipsPeople.Contains(perFullTreeOnline.AmtId))
                                foundedMissingRelationshipsPeople.Add(perFullTreeOnline.AmtId);
                        }
                    }
                    if (!isPersonFoundedInFullTreeOnline)
                    {
                        allMissingPeopleFoundedOnline = false;
                        break;
                    }
                }
                //If all the missing person found online then remove all of them from local database
                if (allMissingPeopleFoundedOnline)
                    project.MissingPeople = new List<Person>();

                // People gathered during the resets are split: those still with missing
                // relationships join MissingPeople once, the rest become regular people for this
                // sync.
                if (missingPeople.Count > 0)
                {
                    foreach (var mPer in missingPeople.Values)
                    {
                        if (mPer.HasMissingRelationships && !project.MissingPeople.Contains(mPer))
                            project.MissingPeople.Add(mPer);
                        else if (!mPer.HasMissingRelationships)  //Add the Valid people for the Later add.
                            project.People.Add(mPer);
                    }
                    // Cleared so the per-person pass starts empty and these people are not
                    // appended a second time at the end.
                    missingPeople = new Dictionary<string, Person>();
                }
            }

            #endregion  #Remove the MissingPerson reference from Person Database when he is added by email

            // Each top-level artifact is matched to its FTM media file through the sync mapping;
            // the result decides whether it stays, is resent as New or is ignored.
            foreach (var artifact in project.Artifacts)
            {
                // Returns a pair of FTM id and Wid, or null when the artifact has no mapping.
                var ftmIdAndWid = dataProvider.SyncArtifactProvider.GetItemFtmIdWithWID(artifact.AmtId);

                var ftmId = ftmIdAndWid == null ? null : ftmIdAndWid.Item1;
                if (!string.IsNullOrEmpty(ftmId))
                {
                    // Both ClientId and Id take the FTM id, and Wid comes from the second value of
                    // the pair.
                    artifact.ClientId = ftmId;
                    artifact.Id = ftmId;
                    artifact.Wid = ftmIdAndWid.Item2;
                    // Deleted artifacts keep their mapped ids and skip the media file check.
                    if (artifact.Operation != OperationType.Delete)
                    {
                        // Starts as an error; only an integer id whose media file exists, or an
                        // artifact with operation Nothing, clears it. An id that does not parse
                        // leaves it set, so the artifact is resent as New.
                        var isError = true;

                        int ftmIdinInt;

                        if (int.TryParse(ftmId, out ftmIdinInt))
                        {
                            var ftmMediaFile = ftmDatabase.DbMediaFileManager.Get(ftmIdinInt);
                            // An unchanged artifact is accepted even when its media file is
                            // absent, so it is not resent.
                            if (ftmMediaFile != null || artifact.Operation == OperationType.Nothing)
                            {
                                isError = false;
                            }
                            else
                            {
                                artifact.IsMissingInFtm = true;
                                SyncLog.AddLogEntry("Can't find Artifact (DeleteArtifact from Syncbase) (FTMID/AMTID):" + ftmIdinInt + " " + artifact.AmtId);
                                // The media file is gone: the artifact is flagged missing and its
                                // sync record deleted, and the error branch below then resends it
                                // as New.
                                DeleteArtifact(artifact.AmtId);
                            }

                            // The null-conditional covers the Nothing case, where the media file
                            // may be null although isError is already cleared.
                            if (!string.IsNullOrEmpty(ftmMediaFile?.FileName))
                            {
                                string filepath = ftmMediaFile.FileName;
                                // A path starting with ~\ is relative to the database media
                                // folder; only the leading ~ is cut, e.g. ~\photos\a.jpg becomes
                                // MediaDirectory followed by \photos\a.jpg.
                                if (filepath.IndexOf("~\\").Equals(0))
                                {
                                    filepath = ftmDatabase.MediaDirectory + filepath.Substring(1);
                                }
                                // Files excluded from sync are kept out of the change log, set to
                                // Nothing and self-closing, and the rest of this artifact's
                                // handling is skipped.
                                if (Utils.IsFileIgnoredForSync(filepath))
                                {
                                    artifact.IgnoreInChangeLog = true;
                                    artifact.Operation = OperationType.Nothing;
                                    artifact.IsSelfClosing = true;
                                    continue;
                                }
                            }
                        }
                        if (isError)
                        {
                            // Ids are cleared so the artifact is created anew; the Wid set above
                            // stays.
                            artifact.Operation = OperationType.New;
                            artifact.ClientId = string.Empty;
                            artifact.Id = string.Empty;
                          
                        }
                        else if (artifact.Operation == OperationType.New)
                        {
                            // A New artifact whose media file already exists in FTM is not sent
                            // again.
                            artifact.Operation = OperationType.Nothing;
                        }
                    }
                }
                else if (artifact.Operation != OperationType.Delete && artifact.Operation != OperationType.New)
                {
                    // An unmapped artifact that is neither New nor Delete is turned into New so it
                    // gets created.
                    artifact.Operation = OperationType.New;
                    SyncLog.AddLogEntry("Fixed Artifact (AMTID):" + artifact.AmtId, (FtmSyncState)null);
                }
            }

            //Process all people getting things out of the DB
            for (var i = 0; i < project.People.Count; i++)
            {
                // Count is re-read on each pass, so people appended inside this loop are visited
                // too; target persons created here carry a non-empty Id and fall past the empty-Id
                // test without further work.
                var person = project.People[i];

                // Per-person maps from AMT id to FTM id of facts and citations confirmed in the
                // database; the artifact reference step resolves fact and citation references only
                // through them.
                var factIDLookup = new Dictionary<string, string>();
                var citeAmtFtmIdLookup = new Dictionary<string, string>();

                // People that already arrive with an FTM id skip all mapping below; only those
                // without one are resolved here.
                if (string.IsNullOrEmpty(person.Id))//This is to search and retrieve all details only if the FtmId is not available from AMT
                {
                    var personFtmId = GetPersonFtmId(person.AmtId);
                    // A lookup result of zero or less means no mapping and leaves Id empty.
                    person.Id = personFtmId > 0 ? personFtmId.ToString() : string.Empty;
                    // An unmapped delete has nothing to remove in FTM, so it is kept out of the
                    // change log and not processed further.
                    if (string.IsNullOrEmpty(person.Id) && person.Operation == OperationType.Delete)
                        person.IgnoreInChangeLog = true;
                    else
                    {
                        // After this rewrite every unmapped person that reaches the checks below
                        // has operation New.
                        if (string.IsNullOrEmpty(person.Id) && person.Operation != OperationType.New)
                        {
                            person.Operation = OperationType.New;
                            SyncLog.AddLogEntry("Fixing person to new with AMTID: " + person.AmtId);
                        }
                        // Such a person gets its sub-objects searched and the rest of the loop
                        // body is skipped; it joins MissingPeople unless it came from the online
                        // tree or is listed already.
                        if (string.IsNullOrEmpty(person.Id) && (person.Operation == OperationType.Change || foundedMissingRelationshipsPeople.Contains(person.AmtId)))
                        {
                            person.Id = string.Empty;
                            FindMissingPersonSubObjects(project, ftmDatabase, person, ref missingPeople);
                            if (!foundedMissingRelationshipsPeople.Contains(person.AmtId) && !project.MissingPeople.Contains(person))
                            {
                                project.MissingPeople.Add(person);
                                SyncLog.AddLogEntry("Adding to missing person - changed in AMT but without FtmId in FTM (empty FtmId): " + person.AmtId);
                            }
                            continue;
                        }
                        
                        // Since unmapped non-delete people were made New above, only people with a
                        // resolved FTM id pass this test; unmapped new people are left as they are
                        // for insertion.
                        if (!string.IsNullOrEmpty(person.Id) || person.Operation != OperationType.New)
                        {
                            if (personFtmId > 0)
                            {
                                // An unchanged person whose id is not among recent deletes skips
                                // the existence check and keeps its operation.
                                if (person.Operation == OperationType.Nothing && !deletedPeopleIds.Contains((int)personFtmId))
                                {
                                }
                                else if (ftmDatabase.DbPersonManager.Get((int)personFtmId) == null)
                                {
                                    // The mapped person no longer exists in FTM. If its id was
                                    // deleted in the recent window, the person is only stripped of
                                    // its id; otherwise its sync record is removed as well.
                                    var isPresentInDeletedIDs = deletedPeopleIds.Contains((int)personFtmId);
                                    // Kept for the log message, because personFtmId is zeroed
                                    // next.
                                    var staleFtmId = personFtmId;
                                    personFtmId = 0;
                                    person.Id = String.Empty;
                                    if (isPresentInDeletedIDs)
                                        continue;

                                    // After the stale mapping is removed, a Delete ends here and
                                    // any other operation sends the person down the missing-person
                                    // route.
                                    DeletePerson(person.AmtId);
                                    if (person.Operation == OperationType.Delete)
                                        continue;
                                    FindMissingPersonSubObjects(project, ftmDatabase, person, ref missingPeople);
                                    if (!foundedMissingRelationshipsPeople.Contains(person.AmtId) && !project.MissingPeople.Contains(person))
                                    {
                                        project.MissingPeople.Add(person);
                                        SyncLog.AddLogEntry("Adding to missing person - changed in AMT but with FtmId which is absent in FTM (AMT/FTM) : " + person.AmtId + "/" + staleFtmId);
                                    }
                                    continue;
                                }
                                else if (person.Operation == OperationType.New)
                                {
                                    // The person exists in FTM, so New becomes Change to update
                                    // the existing record rather than add another.
                                    person.Operation = OperationType.Change;
                                }
                            }

                            // Field mapping runs only for people that survived the checks above;
                            // stale, deleted and missing people have already moved on.
                            mappingManager.MapPersonFieldsToCropFields(person);

                            #region process people facts - Mapping to database fact

                            // process facts
                            foreach (var fact in person.Facts)
                            {
                                // The fact's mapping is looked up by its AMT id and the owning
                                // person's FTM id; the result is a composite client id.
                                fact.ClientId = GetFactFtmId(fact.AmtId, personFtmId);
                                if (!string.IsNullOrEmpty(fact.ClientId))
                                {
                                    var compfact = new FactComposite();
                                    // Parsing the composite yields the plain fact id used for the
                                    // database lookup.
                                    compfact.ParseFact(fact.ClientId);
                                    fact.Id = compfact.Id;

                                    int factid = 0;
                                    // Only a positive integer fact id is checked; otherwise the
                                    // fact keeps its ids and operation.
                                    if (int.TryParse(fact.Id, out factid) && factid > 0)
                                    {
                                        var ftmFact = ftmDatabase.DbFactManager.Get(factid);
                                        if (ftmFact != null)
                                        {
                                            // The fact exists, so New becomes Change, and its AMT
                                            // id is recorded for the fact references below, first
                                            // occurrence kept.
                                            if (fact.Operation == OperationType.New)
                                                fact.Operation = OperationType.Change;

                                            if (!factIDLookup.ContainsKey(fact.AmtId))
                                            {
                                                factIDLookup.Add(fact.AmtId, fact.Id);
                                            }
                                        }
                                        else  //Fact is missing in the DB, so resetting things for the fact to the original state
                                        {
                                            // The mapped fact is gone: ids are cleared, its sync
                                            // record removed and a Change becomes New so the fact
                                            // is recreated; New and Delete keep their operation.
                                            fact.Id = String.Empty;
                                            fact.ClientId = String.Empty;
                                            DeleteFact(fact.AmtId, personFtmId, true);
                                            if (fact.Operation == OperationType.Change)
                                                fact.Operation = OperationType.New;
                                        }
                                    }
                                }
                                else
                                {
                                    // An unmapped fact that is not being deleted is created as
                                    // New.
                                    if (fact.Operation != OperationType.Delete)
                                    {
                                        fact.Operation = OperationType.New;
                                        SyncLog.AddLogEntry("Fixing person fact to new with AMTID: P/F " + person.AmtId + "/" + fact.AmtId);
                                    }
                                }
                            }

                            #endregion process people facts - Mapping to database fact

                            #region For Relationships - Mapping to database relationship

                            // Each relationship is matched to a sync record by its AMT id, falling
                            // back to alternate AMT ids of the same relationship; a match through
                            // an alternate id counts as the reverse direction.
                            foreach (var rel in person.Relationships)
                            {
                                
                                var isReverseRelation = false;
                                var relAmt = rel.AmtId;
                                var rcomp = new RelationshipComposite();
                                // The parsed composite supplies the Role and the Source and Target
                                // AMT ids used below.
                                rcomp.ParseAmtRelationship(relAmt);

                                // When the direct id has no record, alternates are tried in order
                                // and the first with a record wins; Select is lazy, so lookups
                                // stop at that match.
                                var dbRelationship = dataProvider.SyncRelationshipProvider.GetRelationshipForAmtID(relAmt);
                                if (dbRelationship == null)
                                {
                                    //Check for different combination of amtids thats matching with the AMT id
                                    var foundedRelationship = rcomp.GetAlternateAmtId()
                                        .Select(x => new { amtId = x, relationship = dataProvider.SyncRelationshipProvider.GetRelationshipForAmtID(x) })
                                        .FirstOrDefault(x => x.relationship != null);

                                    if (foundedRelationship != null)
                                    {
                                        relAmt = foundedRelationship.amtId;
                                        dbRelationship = foundedRelationship.relationship;
                                        isReverseRelation = true;
                                    }
                                }


                                if (dbRelationship != null)
                                {
                                    // The relationship takes the AMT id that actually matched, the
                                    // record's OwnerID as Id and the checked FTM id as ClientId.
                                    rel.AmtId = relAmt;
                                    rel.Id = dbRelationship.OwnerID.ToString();
                                    rel.ClientId = CheckClientId(dbRelationship.FtmID);
                                    // For a reverse match the record's PersonID and OtherID swap
                                    // places, so Source and Target still follow this
                                    // relationship's direction.
                                    rel.Source = (isReverseRelation ? dbRelationship.OtherID : dbRelationship.PersonID).ToString();
                                    rel.Target = (isReverseRelation ? dbRelationship.PersonID : dbRelationship.OtherID).ToString();
                                    rel.IsMappedReverseRecord = isReverseRelation;
                                    rel.Role = rcomp.Role;
                                    // A matched relationship becomes Change unless it is
                                    // self-closing or a Delete.
                                    if (!rel.IsSelfClosing && rel.Operation != OperationType.Delete)
                                        rel.Operation = OperationType.Change;

                                    if (rel.Operation != OperationType.Delete)
                                    {
                                        IDbRelationship foundedRelationshipInDB = null;
                                        IDbChildRelationship foundedChildRelationshipInDB = null;
                                        // Spouse and Other roles are looked up as relationships,
                                        // every other role as a child relationship, both by the
                                        // record's OwnerID.
                                        if (rel.Role == Role.Spouse || rel.Role == Role.Other)
                                            foundedRelationshipInDB = ftmDatabase.DbRelationshipManager.Get((int)dbRelationship.OwnerID);
                                        else
                                            foundedChildRelationshipInDB = ftmDatabase.DbChildRelationshipManager.Get((int)dbRelationship.OwnerID);

                                        // Neither table holds the relationship. The composite is
                                        // reparsed from relAmt, which may now be an alternate id,
                                        // and the branch runs only if parsing succeeds.
                                        if (foundedRelationshipInDB == null && foundedChildRelationshipInDB == null &&
                                            rcomp.ParseAmtRelationship(relAmt))
                                        {
                                            // The other end is whichever of Source and Target is
                                            // not this person, e.g. for Source A and Target B seen
                                            // from B the target is A.
                                            var targetAmtID = person.AmtId.Equals(rcomp.Source) ? rcomp.Target : rcomp.Source;
                                            var targetPerson = project.People.FirstOrDefault(p => p.AmtId == targetAmtID);
                                            // A target absent from the project must be added; a
                                            // present one is checked for the reverse relation
                                            // instead.
                                            bool addTargetPerson = targetPerson == null;
                                            bool isTargetPersonMissingReverseRelation = true;
                                            // The reverse relation counts as missing when none of
                                            // the target's relationships points at this
                                            // relationship's Source.
                                            if (!addTargetPerson)
                                                isTargetPersonMissingReverseRelation = targetPerson.Relationships.FirstOrDefault(x => x.Target == rel.Source) == null;

                                            if (addTargetPerson || isTargetPersonMissingReverseRelation)
                                            {
                                                var isTargetPersonGoneFromFtm = false;
                                                var targetPersonFtmId = GetPersonFtmId(targetAmtID);
                                                // A mapped target whose FTM person no longer exists
                                                // is skipped entirely; an unmapped target, with id
                                                // 0, is not.
                                                if (targetPersonFtmId > 0 && ftmDatabase.DbPersonManager.Get((int)targetPersonFtmId) == null)
                                                    isTargetPersonGoneFromFtm = true;

                                                if (!isTargetPersonGoneFromFtm)
                                                {
                                                    if (addTargetPerson)
                                                    {
                                                        // A placeholder target is added as Change with Id
                                                        // and ClientId taken from the FTM id lookup, which
                                                        // gives "0" when unmapped.
                                                        targetPerson = new Person { IsSelfClosing = false, Operation = OperationType.Change, AmtId = targetAmtID, Id = targetPersonFtmId.ToString() };
                                                        targetPerson.ClientId = targetPerson.Id;
                                                        project.People.Add(targetPerson);
                                                        SyncLog.AddLogEntry("Missing FTM Data, Relations. Add TargetPerson to project with AMTID/FTMID " + targetPerson.AmtId + "/" + targetPerson.Id);
                                                    }
                                                    if (isTargetPersonMissingReverseRelation)
                                                    {
                                                        // The relationship is recreated: mapped ids are
                                                        // dropped and Source and Target switch to AMT ids,
                                                        // swapped when the match was reverse.
                                                        rel.Operation = OperationType.New;
                                                        rel.ClientId = null;
                                                        rel.Id = null;
                                                        rel.Source = (isReverseRelation ? targetAmtID : person.AmtId).ToString();
                                                        rel.Target = (isReverseRelation ? person.AmtId : targetAmtID).ToString();
                                                        // For these four roles the reverse relation uses an
                                                        // alternate AMT id: the first alternate when matched
                                                        // directly, or relAmt itself when matched in
                                                        // reverse, since it already is an alternate.
                                                        if (rcomp.Role == Role.Spouse || rcomp.Role == Role.Other || rcomp.Role == Role.Child || rcomp.Role == Role.Parent)
                                                        {
                                                            var dRelAmt = relAmt;
                                                            if (!isReverseRelation)
                                                            {
                                                                dRelAmt = rcomp.GetAlternateAmtId().FirstOrDefault();
                                                            }
                                                            AddReverseRelationToTarget(ref targetPerson, dRelAmt, rel.Nature, rel.Operation);
                                                        }
                                                        else if (rcomp.Role == Role.Unknown)
                                                        {
                                                            // For the Unknown role the reverse AMT id is built
                                                            // as target id, person id and a suffix: _2 when the
                                                            // person's Sex fact translates to Male, _1
                                                            // otherwise, e.g. target T1 and male person P1 give
                                                            // T1_P1_2.
                                                            var dRelAmt = relAmt;
                                                            if (!isReverseRelation)
                                                            {
                                                                dRelAmt = targetPerson.AmtId + "_" + person.AmtId + "_1";
                                                                var sexOfPerson = person.Facts.FirstOrDefault(x => x.Token == FactTokenName.Sex);
                                                                if (sexOfPerson != null && Utils.TranslateSex(sexOfPerson.Value) == Sex.Male)
                                                                    dRelAmt = targetPerson.AmtId + "_" + person.AmtId + "_2";
                                                            }
                                                            AddReverseRelationToTarget(ref targetPerson, dRelAmt, rel.Nature, rel.Operation);
                                                        }
                                                    }
                                                    // The target is recorded once per AMT id so it can
                                                    // be appended to People at the end.
                                                    if (!missingPeople.ContainsKey(targetAmtID))
                                                    {
                                                        missingPeople.Add(targetAmtID, targetPerson);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a sync record, a relationship with a pending
                                    // non-delete operation or a known role becomes New; an
                                    // Unknown-role relationship with operation Nothing is left
                                    // alone, and a Delete stays a Delete.
                                    if (rel.Operation != OperationType.Nothing && rel.Operation != OperationType.Delete ||
                                        rel.Role != Role.Unknown)
                                    {
                                        if (rel.Operation != OperationType.Delete)    
                                            rel.Operation = OperationType.New;
                                    }
                                }
                            }

                            #endregion For Relationships - Mapping to database relationship

                            #region For Citations & Tags - Mapping to database
                            
                            // Citations are matched through their sync record and then the FTM
                            // citation table; dbSource holds the FTM citation only when both
                            // exist, and it gates the citation references below.
                            foreach (var cite in person.Citations)
                            {
                                IDbSource dbSource = null;
                                var citationInFtm = dataProvider.SyncCitationProvider.GetCitation(cite.AmtId);
                                if (citationInFtm != null)
                                {
                                    // New becomes Change once a sync record exists; the
                                    // missing-row branch below can set it back to New.
                                    if (cite.Operation == OperationType.New)
                                        cite.Operation = OperationType.Change;

                                    dbSource = ftmDatabase.DbCitationManager.Get((int)citationInFtm.CitationID);
                                    if (dbSource != null)
                                    {
                                        cite.Id = citationInFtm.CitationID.ToString();
                                        cite.ClientId = citationInFtm.FtmID;
                                        cite.PersonId = person.Id;
                                        // A second citation with the same AMT id on this person is
                                        // only logged; the first mapped id stays in the lookup.
                                        if (citeAmtFtmIdLookup.ContainsKey(cite.AmtId))
                                        {
                                            SyncLog.AddLogEntry("citeAmtFtmIdLookup problem: Person: " +  person.ToString("f"));
                                            SyncLog.AddLogEntry("citeAmtFtmIdLookup problem: Citation: " + cite.ToString("f"));
                                            SyncLog.AddLogEntry("citeAmtFtmIdLookup problem: Old ID in map: " + citeAmtFtmIdLookup[cite.AmtId]);
                                        }
                                        else
                                        {
                                            citeAmtFtmIdLookup.Add(cite.AmtId, cite.Id);
                                        }
                                    }
                                    else
                                    {
                                        // The sync record points at a citation no longer in FTM,
                                        // so its ids and person link are cleared.
                                        cite.Id = String.Empty;
                                        cite.ClientId = String.Empty;
                                        cite.PersonId = String.Empty;
                                        //if citatation exists and not marked for deletion then check whether source is something which is to be inserted or it is an existing item
                                        if (!cite.IsSelfClosing)
                                        {
                                            var isSourceInFTM = false;
                                            if (!string.IsNullOrEmpty(cite.SourceId))
                                            {
                                                var sourceInSync = project.Sources
                                                    .FirstOrDefault(s => s.AmtId == cite.SourceId);
                                                if (sourceInSync != null)
                                                    isSourceInFTM = false;
                                            }
                                            else
                                                isSourceInFTM = false;
                                            if (isSourceInFTM)
                                            {
                                                if (!project.MissingCitations.Contains(cite))
                                                {
                                                    project.MissingCitations.Add(cite);
                                                    SyncLog.AddLogEntry("Adding to missing citations - changed citation AMT but CitationId which is not found in FTM (AMT/CitationId) : " + cite.AmtId + "/" + citationInFtm.CitationID.ToString() + "/" + citationInFtm.ID.ToString());
                                                }
                                            }
                                            else
                                            {
                                                // The citation is resent as New and its stale sync
                                                // record deleted.
                                                cite.Operation = FTM.Sync.Data.OperationType.New;
                                                DeleteCitation(cite.AmtId);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a sync record, a changed or new citation has its
                                    // source examined before it is created.
                                    if (cite.Operation == OperationType.Change || cite.Operation == OperationType.New)
                                    {
                                        var isSourceInFTM = true;
                                        if (!string.IsNullOrEmpty(cite.SourceId))
                                        {
                                            // A source present in this project's Sources will be
                                            // synced with it, so the citation keeps its SourceId.
                                            var sourceInSync = project.Sources
                                                .FirstOrDefault(s => s.AmtId == cite.SourceId);
                                            if (sourceInSync != null)
                                                isSourceInFTM = false;
                                            else
                                            {
                                                //Check if the Source Id is already available in the localdb
                                                var sId = GetSourceFtmId(cite.SourceId);
                                                // Otherwise the source's mapped FTM id must parse to
                                                // a positive integer with a master source in the
                                                // database for SourceId to be kept.
                                                int sIdInt;
                                                if (!string.IsNullOrEmpty(sId) && int.TryParse(sId, out sIdInt) && sIdInt > 0 && ftmDatabase.DbMasterSourceManager.Get(sIdInt) != null)
                                                {
                                                    isSourceInFTM = false;
                                                }
                                                if(isSourceInFTM)
                                                { 
                                                  // A source found neither in the project nor in FTM
                                                  // is removed from the citation.
                                                  cite.SourceId = "";
                                                  isSourceInFTM = false;//source is not there hence remove that source 
                                                }

                                            }
                                        }
                                        else
                                            isSourceInFTM = false;

                                        if (isSourceInFTM)
                                        {
                                            if (!project.MissingCitations.Contains(cite))
                                            {
                                                project.MissingCitations.Add(cite);
                                                SyncLog.AddLogEntry("Adding to missing citations - changed citation AMT but Source ID of citation is not found in FTM (AMT/CitationId) : " + cite.AmtId + "/" + citationInFtm.CitationID.ToString() + "/" + "s:"+ cite.SourceId);
                                            }
                                        }
                                        else
                                        {
                                            // The citation is created from scratch: ids and person
                                            // link cleared, operation New.
                                            cite.Id = "";
                                            cite.ClientId = "";
                                            cite.PersonId = String.Empty;
                                            cite.Operation = FTM.Sync.Data.OperationType.New;
                                        }
                                    }
                                }


                                // A citation reference is valid only when the FTM citation exists,
                                // its fact exists and a source link ties the two; an invalid
                                // non-delete reference loses its ids and, unless self-closing,
                                // becomes New.
                                foreach (var cr in cite.References)
                                {
                                    var crInFtm = dataProvider.SyncCitationReferenceProvider.GetCitationReference(cr.AmtId);
                                    if (crInFtm != null)
                                    {
                                        var isValid = false;
                                        if (dbSource != null)
                                        {
                                            // The fact comes from the reference's sync record, not
                                            // from this person's fact list.
                                            IDbFact fact = ftmDatabase.DbFactManager.Get((int)crInFtm.FactId);

                                            if (fact != null)
                                            {
                                                var idbcitLink = ftmDatabase.DbCitationLinkManager.GetSourceLink(dbSource, fact);
                                                if (idbcitLink != null)
                                                {
                                                    isValid = true;
                                                    cr.Id = CheckClientId(crInFtm.FtmId);
                                                    cr.FactId = crInFtm.FactId.ToString();
                                                    cr.PersonId = crInFtm.PersonId.ToString();
                                                    cr.ClientId = CheckClientId(crInFtm.FtmId);
                                                    cr.CitationId = crInFtm.CitationId.ToString();
                                                    // A valid reference becomes Change, or Nothing when
                                                    // it or its citation is self-closing; Delete is
                                                    // kept.
                                                    if (!cr.IsSelfClosing && !cite.IsSelfClosing && cr.Operation != OperationType.Delete)
                                                        cr.Operation = OperationType.Change;
                                                    else if (cr.Operation != OperationType.Delete)
                                                        cr.Operation = OperationType.Nothing;
                                                }
                                            }
                                        }

                                        if (!isValid)
                                        {
                                            if (cr.Operation != OperationType.Delete)
                                            {
                                                cr.Id = String.Empty;
                                                cr.ClientId = String.Empty;
                                                if (!cr.IsSelfClosing)
                                                {
                                                    cr.Operation = OperationType.New;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without a sync record, a changed or new reference is
                                        // created; Nothing and Delete are left as they are.
                                        if (cr.Operation == OperationType.Change || cr.Operation == OperationType.New)
                                        {
                                            cr.Operation = OperationType.New;
                                        }
                                    }
                                }
                            }

                            #endregion For Citations - Mapping to database

                            #region For Notes - Mapping to database

                            if (person.Note != null)
                            {       
                                // The note's FTM id comes from the sync mapping and its owner is
                                // the person's FTM id.
                                person.Note.Id = GetNoteFtmId(person.Note.AmtId);
                                person.Note.OwnerId = personFtmId;

                                // A mapped note that is not self-closing or being deleted becomes
                                // Change.
                                if (!person.Note.IsSelfClosing && !String.IsNullOrEmpty(person.Note.Id) && person.Note.Operation != OperationType.Delete)
                                    person.Note.Operation = OperationType.Change;
                            }

                            #endregion For Notes - Mapping to database

                            #region For ArtifactReferences and PersonReference, FactReference and Citation References

                            if (person.Artifacts != null)
                            {
                                foreach (var artref in person.Artifacts)
                                {
                                    // Artifact references on the person map to FTM media through
                                    // the same sync mapping as top-level artifacts, by AMT id.
                                    var artFtmId = dataProvider.SyncArtifactProvider.GetItemFtmId(artref.AmtId);
                                    if (artFtmId == null)
                                    {
                                        // An unmapped reference that is not being deleted is
                                        // created as New.
                                        if (artref.Operation != OperationType.Delete)
                                        {
                                            artref.Operation = OperationType.New;
                                        }
                                    }
                                    else
                                    {
                                        artref.Id = artFtmId;
                                        artref.ClientId = artFtmId;

                                        // True here means the media file is gone
                                        // and every reference under it must be sent again as new.
                                        var isMediaMissing = false;
                                        int artinid;
                                        // Media and sub-reference checks run only for an integer
                                        // FTM id; otherwise the reference keeps the mapped ids and
                                        // its sub-references are untouched.
                                        if (int.TryParse(artFtmId, out artinid))
                                        {
                                            var media = ftmDatabase.DbMediaFileManager.Get(artinid);
                                            // The media file is gone, so the reference is
                                            // recreated as New with ids cleared.
                                            if (media == null)
                                            {
                                                artref.Operation = OperationType.New;
                                                artref.Id = String.Empty;
                                                artref.ClientId = String.Empty;
                                                
                                                isMediaMissing = true;
                                            }
                                            if (artref.PersonReferences != null)
                                            {
                                                foreach (var pr in artref.PersonReferences)
                                                {
                                                    if (isMediaMissing)
                                                    {
                                                        pr.Operation = OperationType.New;
                                                    }
                                                    else
                                                    {
                                                        // The person reference is looked up by artifact AMT
                                                        // id, person FTM id and the Person entity type.
                                                        var prId = dataProvider.SyncArtifactReferenceProvider.GetArtifactReferenceFtmId(artref.AmtId, personFtmId, (int)EntityType.Person);
                                                        if (prId != null)
                                                        {
                                                            pr.Id = prId;
                                                            pr.ClientId = prId;
                                                        }
                                                        // Whether or not a mapping was found, a non-delete
                                                        // reference not marked SkipMapping is set to Nothing
                                                        // so it is not added again.
                                                        if (pr.Operation != OperationType.Delete && !pr.SkipMapping)
                                                        {
                                                            //      This means the Person Found, then never try to add again
                                                            pr.Operation = OperationType.Nothing;
                                                        }
                                                    }
                                                }
                                            }
                                            if (artref.FactReferences != null)
                                            {
                                                foreach (var fr in artref.FactReferences)
                                                {
                                                    if (isMediaMissing)
                                                    {
                                                        fr.Operation = FTM.Sync.Data.OperationType.New;
                                                    }
                                                    else
                                                    {
                                                        long retrievedId;
                                                        string newFactId;
                                                        // Only facts confirmed in FTM earlier in this
                                                        // person's pass are in factIDLookup; references to
                                                        // other facts keep their state.
                                                        if (factIDLookup.TryGetValue(fr.AmtId, out newFactId) && long.TryParse(newFactId, out retrievedId))
                                                        {
                                                            var dbFrId = dataProvider.SyncArtifactReferenceProvider.GetArtifactReferenceFtmId(artref.AmtId, retrievedId, (int)EntityType.Fact);
                                                            if (dbFrId != null)
                                                            {
                                                                fr.Id = dbFrId;
                                                                fr.ClientId = dbFrId;
                                                                fr.FactId = retrievedId.ToString();
                                                            }
                                                            // Once the fact is known, a non-delete fact
                                                            // reference is set to Nothing even when no reference
                                                            // mapping was found.
                                                            if (fr.Operation != OperationType.Delete)
                                                            {
                                                                fr.Operation = OperationType.Nothing;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            if (artref.CitationReferences != null)
                                            {
                                                foreach (var pr in artref.CitationReferences)
                                                {
                                                    if (isMediaMissing)
                                                    {
                                                        pr.Operation = OperationType.New;
                                                    }
                                                    else
                                                    {
                                                        long retrievedId;
                                                        string newCiteId;
                                                        // Citation references resolve through
                                                        // citeAmtFtmIdLookup, filled only for citations
                                                        // found both in the sync record and in FTM.
                                                        if (citeAmtFtmIdLookup.TryGetValue(pr.AmtId, out newCiteId) && long.TryParse(newCiteId, out retrievedId))
                                                        {
                                                            var prId = dataProvider.SyncArtifactReferenceProvider.GetArtifactReferenceFtmId(artref.AmtId, retrievedId, (int)EntityType.Citation);
                                                            if (prId != null)
                                                            {
                                                                pr.Id = prId;
                                                                pr.ClientId = prId;
                                                                pr.CitationId = retrievedId.ToString();
                                                            }
                                                            if (pr.Operation != OperationType.Delete)
                                                            {
                                                                pr.Operation = OperationType.Nothing;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            #endregion For ArtifactReferences and PersonReference, FactReference and Citation References
                        }
                    }
                }
            }
            
            // People gathered during the per-person pass are appended only when MissingPeople is
            // non-empty; otherwise they are not added.
            if (project.MissingPeople != null && project.MissingPeople.Count > 0 && missingPeople.Count > 0)
                project.People.AddRange(missingPeople.Values);

            #region For Repositories - Mapping to database

            // Repositories and sources are checked only after all people, each through a helper
            // given the project and the database.
            foreach (var repo in project.Repositories)
            {
                CheckIfRepositoryExists(project, ftmDatabase, repo);
            }

            #endregion For Repositories - Mapping to database

            #region For Sources - Mapping to database

            // Each source in the project is checked against FTM by CheckIfSourceExists.
            foreach (var source in project.Sources)
            {
                CheckIfSourceExists(project, ftmDatabase, source);
            }

            #endregion For Sources - Mapping to database
        }
        #endregion


        #endregion

    }
}
