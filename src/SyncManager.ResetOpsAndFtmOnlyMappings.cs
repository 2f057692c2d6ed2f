using FTM.Data.NextDB;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using TaldaTor.Shared.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTM.Sync.Manager
{
    public partial class SyncManager : IDisposable
    {
        public void ResetPersonOp(Project project, IFtmDatabaseNext ftmDatabase, Person person, OperationType oldOperationType, OperationType newOperationType, ref Dictionary<string, Person> newRefPeople)
        {
            if (person != null && !person.IsSelfClosing)
            {
                // The person is switched first because the later checks use person.Operation ==
                // newOperationType as a cascade trigger. For example, with old=Edit and
                // new=Create, an Edit person becomes Create and every fact then becomes Create,
                // even one marked Delete. If the person's code stays something else, only children
                // whose own code equals the old code change.
                if (person.Operation == oldOperationType)
                {
                    person.Operation = newOperationType;
                }

                foreach (Fact fact in person.Facts)
                {
                    if (fact.Operation == oldOperationType || person.Operation == newOperationType)
                    {
                        fact.Operation = newOperationType;
                    }
                }

                // Weblinks and the research note never cascade from the person; only items whose
                // own code equals the old code are switched.
                foreach (Weblink weblink in person.Weblinks)
                {
                    if (weblink.Operation == oldOperationType)
                    {
                        weblink.Operation = newOperationType;
                    }
                }

                foreach (Relationship relationship in person.Relationships)
                {
                    if (relationship.Operation == oldOperationType || person.Operation == newOperationType)
                    {
                        relationship.Operation = newOperationType;

                        //add missing relation endpoints to person list (if deleted in ftm earlier, as we cannot remove and re-add from ftmside now)
                        //Add person nondef
                        //and relationship to this person.

                        if (newOperationType == OperationType.Create)
                        {
                            RelationshipComposite relComposite = new RelationshipComposite();
                            // Parsing the relationship AmtId fills Target and Role. When no Target
                            // comes out, nothing further is done for this relationship.
                            relComposite.ParseAmtRelationship(relationship.AmtId);

                            if (!string.IsNullOrEmpty(relComposite.Target))
                            {
                                // This is a linear search of project.People by AmtId, repeated for
                                // every relationship being reset.
                                var targetPerson = project.People.Where(p => p.AmtId == relComposite.Target).FirstOrDefault();

                                //Is this missing in project, but not in relation list
                                if (targetPerson == null && !newRefPeople.ContainsKey(relComposite.Target))
                                {
                                    targetPerson = new Person() { Operation = OperationType.Nop, IsSelfClosing = true, AmtId = relComposite.Target, IsMissingInFtm = true };

                                    long peopleFtmId = this.GetPersonFtmId(relComposite.Target);
                                    if (peopleFtmId > 0)
                                    {
                                        var ftmPerson = ftmDatabase.DbPersonManager.Get((int)peopleFtmId);
                                        if (ftmPerson != null)
                                        {
                                            targetPerson.IsMissingInFtm = false;
                                            targetPerson.Id = peopleFtmId.ToString();
                                            targetPerson.ClientId = targetPerson.Id;
                                            targetPerson.HasMissingRelationships = true;
                                            SyncLog.AddLogEntry("ResetPersonOP: adding missing relationship person from relation Target (FtmID):" + targetPerson.Id);
                                        }
                                    }
                                    if (!targetPerson.IsMissingInFtm)
                                    {
                                        newRefPeople.Add(relComposite.Target, targetPerson);
                                    }
                                }
                                else if (targetPerson != null || newRefPeople.TryGetValue(relComposite.Target, out targetPerson))
                                {
                                    // For parent, spouse and child roles, the reverse relationship
                                    // id comes from the first alternate AmtId of the parsed
                                    // composite.
                                    if (relComposite.Role == Role.Mother || relComposite.Role == Role.Father || relComposite.Role == Role.Spouse || relComposite.Role == Role.Child)
                                    {
                                        // Add the reverse relationship onto target person
                                        string relCompositeId = relComposite.GetAlternateAmtId().FirstOrDefault();
                                        // targetPerson is the same object held in project.People
                                        // or newRefPeople, so the added relationship lands there.
                                        AddReverseRelationToTarget(ref targetPerson, relCompositeId, relationship.Nature, newOperationType);
                                    }
                                    else if (relComposite.Role == Role.Undefined)
                                    {
                                        // For an undefined role, the reverse id is built as
                                        // targetAmtId_personAmtId_1. The suffix becomes _2 when
                                        // this person's Sex fact translates to Male; for example,
                                        // target A and male person B give A_B_2. A missing Sex
                                        // fact keeps _1.
                                        string relCompositeId = targetPerson.AmtId + "_" + person.AmtId + "_1";
                                        var gender = person.Facts.FirstOrDefault(x => x.Token == FactTokenName.Sex);
                                        if (gender != null && Utils.TranslateSex(gender.Value) == Sex.Male)
                                        {
                                            relCompositeId = targetPerson.AmtId + "_" + person.AmtId + "_2";
                                        }
                                        AddReverseRelationToTarget(ref targetPerson, relCompositeId, relationship.Nature, newOperationType);
                                    }
                                }
                            }
                        }
                    }
                }

                // The general note cascades like facts, but the research note below does not.
                if (person.Note != null)
                {
                    if (person.Note.Operation == oldOperationType || person.Operation == newOperationType)
                    {
                        person.Note.Operation = newOperationType;
                    }
                }

                if (person.ResearchNote != null && person.ResearchNote.Operation == oldOperationType)
                {
                    person.ResearchNote.Operation = newOperationType;
                }

                // A citation's references are visited only when the citation itself is switched. A
                // reference holding the old code under an unchanged citation keeps its code.
                foreach (Citation citation in person.Citations)
                {
                    if (citation.Operation == oldOperationType || person.Operation == newOperationType)
                    {
                        citation.Operation = newOperationType;

                        foreach (CitationReference citationReference in citation.References)
                        {
                            if (citationReference.Operation == oldOperationType || person.Operation == newOperationType)
                            {
                                citationReference.Operation = newOperationType;
                            }
                        }
                    }
                }

                // Artifact references follow the same rule: AllReferences is walked only for
                // artifacts that were switched.
                foreach (ArtifactReference artifact in person.Artifacts)
                {
                    if (artifact.Operation == oldOperationType || person.Operation == newOperationType)
                    {
                        artifact.Operation = newOperationType;

                        foreach (Identity reference in artifact.AllReferences)
                        {
                            if (reference.Operation == oldOperationType || person.Operation == newOperationType)
                            {
                                reference.Operation = newOperationType;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses the reverse id to fill Source, Target and Role on the new relationship. A
        /// Relationships list is created if it is null. An existing relationship with the same
        /// AmtId is left as is, so repeated calls never add duplicates.
        /// </summary>
        private void AddReverseRelationToTarget(ref Person targetPerson, string relationReverseAmt, RelationshipNature nature, OperationType newOperationType)
        {
            RelationshipComposite compositeReverse = new RelationshipComposite();

            compositeReverse.ParseAmtRelationship(relationReverseAmt);

            if (compositeReverse != null)
            {
                if (targetPerson.Relationships == null)
                {
                    targetPerson.Relationships = new List<Relationship>();
                }

                var relationReverse = targetPerson.Relationships.FirstOrDefault(x => x.AmtId == relationReverseAmt);
                if (relationReverse == null)
                {
                    targetPerson.Operation = OperationType.Edit;
                    targetPerson.IsSelfClosing = false;
                    targetPerson.Relationships.Add(new Relationship()
                    {
                        AmtId = relationReverseAmt,
                        Nature = nature,
                        Operation = newOperationType,
                        Source = compositeReverse.Source,
                        Target = compositeReverse.Target,
                        Role = compositeReverse.Role
                    });
                }
            }
        }

        /// <summary>
        /// Without a dataProvider this returns silently. Otherwise all sync-state mappings are
        /// cleared in one transaction that is committed, or rolled back before the exception is
        /// rethrown.
        /// </summary>
        public void ClearMappings()
        {
            if (dataProvider == null)
                return;

            using (var trans = dataProvider.BeginTransaction())
            {
                try
                {
                    dataProvider.SyncStateProvider.ClearMappings();
                    trans.Commit();
                }
                catch (Exception)
                {
                    trans.Rollback();
                    throw;
                }
            }
        }
        /// <summary>
        /// Progress is reported only when a handler is attached, total is positive and current is
        /// below total. Convert.ToInt32 rounds half to even: 3 of 8 gives 37.5, reported as 38, and
        /// 5 of 8 gives 62.5, reported as 62.
        /// </summary>
        private void ReportImportMappingsProgress(long current, long total)
        {
            if (this.MappingsImportProgress != null && total > 0 && total > current)
            {
                try
                {
                    int progress = Convert.ToInt32(((double)current / total) * 100);
                    // Only a value above _lastProgress is raised, so repeated or falling
                    // percentages produce no event.
                    if (progress > _lastProgress && progress <= 100)
                    {
                        _lastProgress = progress;
                        this.OnMappingsImportProgress(_lastProgress);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deleted people are skipped. Each remaining person's Id must parse as a long, otherwise
        /// the FormatException reaches the outer catch, is stored in Error and rethrown. Work
        /// already written before a failure is not undone here.
        /// </summary>
        public void ImportFtmOnlyDataMappings(Project project)
        {
            try
            {
                foreach (var person in project.People)
                {
                    if (person.Operation != OperationType.Delete)
                    {
                        long ftmPersonId = long.Parse(person.Id);
                        if (person.FamilySearch != null)
                        {
                            string newFsId = null;
                            // The stored FamilySearch id is read as Item2 of the data returned for
                            // this FTM person. When nothing is stored, no update is made.
                            var fsData = dataProvider.SyncPersonProvider.GetDataPerson(ftmPersonId);
                            if (fsData != null)
                            {
                                bool hasChanges = false;
                                if (person.FamilySearch.Operation == OperationType.Delete)
                                {
                                    // A deleted FamilySearch link passes a null id to
                                    // UpdateFamilySearchId, while a changed id passes the new
                                    // value. An unchanged id writes nothing.
                                    hasChanges = true;
                                }
                                else if (!person.FamilySearch.FamilySearchId.Equals(fsData.Item2))
                                {
                                    hasChanges = true;
                                    newFsId = person.FamilySearch.FamilySearchId;
                                }

                                if (hasChanges)
                                {
                                    // A failed FamilySearch update is logged with the person and
                                    // id, and the loop goes on with the same person's notes.
                                    try
                                    {
                                        dataProvider.SyncPersonProvider.UpdateFamilySearchId(ftmPersonId, newFsId);
                                    }
                                    catch (Exception exception)
                                    {
                                        SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                        SyncLog.AddLogEntry("FamilySearchId: " + person.FamilySearch.FamilySearchId);
                                        SyncLog.AddLogEntry(exception, "Mapping import error.");
                                    }
                                }
                            }
                        }
                        foreach (var relationship in person.Relationships)
                        {
                            // Relationship notes are mapped only for relationships that are not
                            // deleted, carry a ClientId, and parse to a defined role.
                            if (relationship.Operation != OperationType.Delete && !string.IsNullOrEmpty(relationship.ClientId))
                            {
                                RelationshipComposite relCompositeAmt = new RelationshipComposite();
                                relCompositeAmt.ParseAmtRelationship(relationship.AmtId);
                                if (relCompositeAmt.Role != Role.Undefined && relationship.RtfNote != null)
                                {
                                    // Every note mapping in this method requires both AmtId and
                                    // Id, a note that is not deleted, and SkipMapping unset.
                                    if (!string.IsNullOrEmpty(relationship.RtfNote.AmtId) &&
                                    !string.IsNullOrEmpty(relationship.RtfNote.Id) &&
                                    relationship.RtfNote.Operation != OperationType.Delete && !relationship.RtfNote.SkipMapping)
                                    {
                                        UpdateNote(relationship.RtfNote, relationship.RtfNote.OwnerId, person, relationship);
                                    }
                                }
                            }
                        }

                        foreach (var fact in person.Facts)
                        {
                            if (fact.Operation != OperationType.Delete && fact.RtfNote != null)
                            {
                                if (!string.IsNullOrEmpty(fact.RtfNote.AmtId) &&
                                    !string.IsNullOrEmpty(fact.RtfNote.Id) &&
                                    fact.RtfNote.Operation != OperationType.Delete && !fact.RtfNote.SkipMapping)
                                {
                                    UpdateNote(fact.RtfNote, fact.RtfNote.OwnerId, person, fact);
                                }
                            }
                        }

                        foreach (var citation in person.Citations)
                        {
                            if (citation.Operation != OperationType.Delete && citation.RtfNote != null)
                            {
                                if (!string.IsNullOrEmpty(citation.RtfNote.AmtId) &&
                                    !string.IsNullOrEmpty(citation.RtfNote.Id) &&
                                    citation.RtfNote.Operation != OperationType.Delete && !citation.RtfNote.SkipMapping)
                                {
                                    // Unlike fact and relationship notes, a citation note is
                                    // passed to UpdateNote only when no FTM id is yet stored for
                                    // its AmtId.
                                    if (dataProvider.SyncNoteProvider.GetItemFtmId(citation.RtfNote.AmtId) == null)
                                    {
                                        //add if non existing
                                        UpdateNote(citation.RtfNote, citation.RtfNote.OwnerId, person, citation);
                                    }
                                }
                            }
                        }

                        if (person.ResearchNote != null)
                        {
                            if (!string.IsNullOrEmpty(person.ResearchNote.AmtId) &&
                            !string.IsNullOrEmpty(person.ResearchNote.Id) &&
                            person.ResearchNote.Operation != OperationType.Delete && !person.ResearchNote.SkipMapping)
                            {
                                UpdateNote(person.ResearchNote, person.ResearchNote.OwnerId, person, person);
                            }
                        }
                    }
                }

                foreach (var artifact in project.Artifacts)
                {
                    if (artifact.Operation != OperationType.Delete && artifact.RtfNote != null)
                    {
                        if (!string.IsNullOrEmpty(artifact.RtfNote.AmtId) &&
                            !string.IsNullOrEmpty(artifact.RtfNote.Id) &&
                            artifact.RtfNote.Operation != OperationType.Delete && !artifact.RtfNote.SkipMapping)
                        {
                            // Project-level artifacts have no owning person, so null is passed in
                            // its place.
                            UpdateNote(artifact.RtfNote, artifact.RtfNote.OwnerId, null, artifact);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception is kept in Error for the caller and then rethrown with its stack
                // intact.
                this.Error = exception;
                throw;
            }
        }

        /// <summary>
        /// Every person is walked, deleted or not, so each Id must parse as a long. All artifact
        /// reference rows are added in a single transaction, and any failure rolls back every row
        /// added in this run.
        /// </summary>
        public void ImportMediaReferenceMappings(Project project)
        {
            using (var trans = dataProvider.BeginTransaction())
            {
                try
                {
                    foreach (var person in project.People)
                    {
                        long ftmPersonId = long.Parse(person.Id);

                        foreach (var artifactReference in person.Artifacts)
                        {
                            // Deleted artifact references and those marked SkipMapping add no
                            // rows.
                            if (artifactReference.Operation != OperationType.Delete && !artifactReference.SkipMapping)
                            {
                                foreach (var pReference in artifactReference.PersonReferences)
                                {
                                    // The existence check keys on the artifact AmtId, the person's
                                    // FTM id and the Person entity type. Existing rows are not
                                    // added again.
                                    if (pReference.Operation != OperationType.Delete &&
                                        !dataProvider.SyncArtifactReferenceProvider.Exists(artifactReference.AmtId, ftmPersonId, (int)EntityType.Person))
                                    {
                                        try
                                        {
                                            // For a person reference, the person id serves as both
                                            // owner and item id, and its string form is the client
                                            // id.
                                            dataProvider.SyncArtifactReferenceProvider.AddArtifactReference(person.Id,
                                                            artifactReference.AmtId, (int)ftmPersonId, (int)ftmPersonId, (int)EntityType.Person, pReference.CreateDate, pReference.UpdateDate);
                                        }
                                        catch (Exception)
                                        {
                                            // The context is logged, then the exception is
                                            // rethrown to the outer catch, which rolls the whole
                                            // transaction back.
                                            SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                            SyncLog.AddLogEntry("Artifact: " + artifactReference.ToString("f"));
                                            SyncLog.AddLogEntry("PRef: " + pReference.ToString("f"));
                                            throw;
                                        }
                                    }
                                }

                                foreach (var fReference in artifactReference.FactReferences)
                                {
                                    if (fReference.Operation != OperationType.Delete && !string.IsNullOrEmpty(fReference.ClientId))
                                    {
                                        // The fact's FTM id is taken from its ClientId. It must
                                        // parse as a long and is narrowed to int for the stored
                                        // row, which is owned by the person.
                                        FactComposite factComposite = new FactComposite();
                                        factComposite.ParseFact(fReference.ClientId);
                                        long factId = long.Parse(factComposite.Id);
                                        if (!dataProvider.SyncArtifactReferenceProvider.Exists(artifactReference.AmtId, fReference.ClientId,
                                            factId, (int)EntityType.Fact))
                                        {
                                            try
                                            {
                                                dataProvider.SyncArtifactReferenceProvider.AddArtifactReference(fReference.ClientId,
                                                        artifactReference.AmtId, (int)ftmPersonId, (int)factId, (int)EntityType.Fact, fReference.CreateDate, fReference.UpdateDate);
                                            }
                                            catch (Exception)
                                            {
                                                SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                                SyncLog.AddLogEntry("Artifact: " + artifactReference.ToString("f"));
                                                // Same logging and rethrow as for person references,
                                                // so one bad fact reference aborts and rolls back
                                                // the whole import.
                                                SyncLog.AddLogEntry("ARef: " + fReference.ToString("f"));
                                                throw;
                                            }
                                        }
                                    }
                                }

                                foreach (var cReference in artifactReference.CitationReferences)
                                {
                                    if (cReference.Operation != OperationType.Delete && !string.IsNullOrEmpty(cReference.ClientId))
                                    {
                                        // Citation references mirror fact references: the parsed
                                        // citation id must be numeric, and it is stored as an int
                                        // item under the person.
                                        CitationComposite citationComposite = new CitationComposite();
                                        citationComposite.ParseCitation(cReference.ClientId);
                                        long citationID = long.Parse(citationComposite.Id);
                                        if (!dataProvider.SyncArtifactReferenceProvider.Exists(artifactReference.AmtId, cReference.ClientId,
                                            citationID, (int)EntityType.Citation))
                                        {
                                            try
                                            {
                                                dataProvider.SyncArtifactReferenceProvider.AddArtifactReference(cReference.ClientId,
                                                        artifactReference.AmtId, (int)ftmPersonId, (int)citationID, (int)EntityType.Citation, cReference.CreateDate, cReference.UpdateDate);
                                            }
                                            catch (Exception)
                                            {
                                                SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                                SyncLog.AddLogEntry("Artifact: " + artifactReference.ToString("f"));
                                                // A failure here also ends the import and rolls back
                                                // every mapping added so far.
                                                SyncLog.AddLogEntry("CRef: " + cReference.ToString("f"));
                                                throw;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The commit happens only after every person and reference has been processed
                    // without an exception.
                    trans.Commit();
                }
                catch (Exception exception)
                {
                    // The rollback runs before Error is set and the exception is rethrown, so the
                    // caller sees no partial mappings from this run.
                    trans.Rollback();
                    this.Error = exception;
                    throw;
                }
            }
        }
    }
}
