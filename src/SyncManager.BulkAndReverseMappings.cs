/*
 * Copies identifier mappings between local ids and remote AmtIds in both directions.
 * ImportMappingsBulk writes every mapping found in a Project into the sync data store inside one
 * transaction, stamping each new row with the same UTC time. ReverseMappings works the other way:
 * it looks up stored mappings by AmtId, writes the local ids back onto the incoming objects, and
 * turns their Add, Update and Unknown operations into what the local side needs.
 * ChangeToFtmMappings only splits composite ClientIds already on the objects into their id fields
 * and does not touch the store. UpdateNote repairs or creates a single note mapping on its own.
 */
using System;
using System.Collections.Generic;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using DF = FTM.Data.DF.Sync;
using FTM.Data.DF.Utils;


namespace FTM.Sync.Manager
{
    public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// Makes sure a note mapping exists: it first tries UpdateNoteWithBadAmtId, falls back to
        /// ChangeNoteAmtId only if that call throws, and adds a new mapping row whenever no update
        /// reported success. Errors from the fallback and from the add are logged and swallowed, so
        /// the caller never sees an exception.
        /// </summary>
        private void UpdateNote(Note note, long ownerId, Person person, object owner)
        {
            // Stays false when the first update returns false or when both update calls fail, and
            // either case leads to the AddNote attempt below.
            bool updated = false;
            // Logs the person and owner only when they are given, then the note, then the
            // exception, so one failed mapping shows its full context.
            Action<Exception> logError = (e)=> {
                if(person != null)
                    SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                if(owner != null)
                    SyncLog.AddLogEntry(owner.GetType().Name + ": " + owner);
                SyncLog.AddLogEntry("Note: " + note.ToString("f"));
                SyncLog.AddLogEntry(e, "Mapping import error.");
            };
            try
            {
                updated = dataProvider.SyncNoteProvider.UpdateNoteWithBadAmtId(ownerId, (int)note.OwnerType, note.IsResearchNote, note.AmtId, note.Id);
            }
            catch
            {
                // Reached only when UpdateNoteWithBadAmtId throws. If it merely returns false,
                // this fallback is skipped and the code goes straight to AddNote.
                try
                {
                    updated = dataProvider.SyncNoteProvider.ChangeNoteAmtId(note.Id, note.AmtId);
                } catch(Exception ex)
                {
                    logError(ex);
                }
            }
            // The add uses the note's own create and update dates, not the current time.
            if (!updated)
            {
                try
                {
                    dataProvider.SyncNoteProvider.AddNote(note.AmtId, note.Id, ownerId, (int)note.OwnerType, note.IsResearchNote, note.IsPrivate, note.CreateDate, note.UpdateDate);
                }
                catch(Exception ex)
                {
                    logError(ex);
                }
            }
        }

        /// <summary>
        /// Runs the whole bulk import as one unit. Any exception from the import, including parse
        /// failures on ids, rolls back every row written so far and is rethrown unchanged to the
        /// caller.
        /// </summary>
        public void ImportMappingsBulk(Project project)
        {
            using (IDQTransaction transaction = dataProvider.BeginTransaction())
            {
                try
                {
                    ImportMappingsBulkUsingDF(project);
                    transaction.Commit();
                    
                }
                catch
                {
                    // Rollback if there was a error
                    transaction.Rollback();
                    
                    // A bare throw keeps the original exception type and stack after the rollback.
                    throw;
                }
            }
        }

        /// <summary>
        /// Walks people first, then repositories, sources, artifacts and crop regions, and adds one
        /// mapping row per valid item through the matching sync provider. Invalid items are usually
        /// logged and skipped, but a non-numeric person id or artifact Id throws and aborts the
        /// import.
        /// </summary>
        private void ImportMappingsBulkUsingDF(Project project)
        {
            if (dataProvider == null)
                throw new ArgumentNullException("Sync Data Provider can't be empty");

            // A project with no people list writes nothing, even when it has sources or artifacts.
            if (project?.People == null)
                return;

            // One timestamp is shared by every row as both the created and the modified time, so
            // all mappings from a run compare equal.
            DateTime currentTime = DateTime.UtcNow;
            // The progress total counts people, artifacts, sources, repositories and crop regions,
            // and each of them advances cnt by one. For example, 10 people, 5 artifacts, 3 sources
            // and 2 repositories give a total of 20.
            long total = project.People.Count + project.Artifacts.Count + project.Sources.Count + project.Repositories.Count + (project.CropRects?.Count ?? 0);
            // Incremented before each item is validated, so skipped items still move the progress
            // bar forward.
            long cnt = 0;

            foreach (Person person in project.People)
            {
                ReportImportMappingsProgress(++cnt, total);
                // long.Parse throws on an empty or non-numeric id, which ends the whole import.
                long personId = long.Parse(person.Id);
                dataProvider.SyncPersonProvider.AddPerson(personId, person.AmtId, null, currentTime, currentTime);

                foreach (Relationship relationship in person.Relationships)
                {
                    // Relationships with no ClientId or an Unknown role get no mapping row.
                    if (!String.IsNullOrEmpty(relationship.ClientId) && relationship.Role != Role.Unknown)
                    {
                        // The relationship ClientId is a composite. Its Source, Target and Id
                        // parts become PersonID, OtherID and OwnerID, and each must parse as a
                        // 64-bit integer or the import throws.
                        RelationshipComposite relComp = new RelationshipComposite();
                        relComp.ParseFtmRelationship(relationship.ClientId);
                        FTM.Data.DF.Sync.DataObjects.Relationship rel = new FTM.Data.DF.Sync.DataObjects.Relationship
                            { FtmID = relationship.ClientId,
                            AmtID = relationship.AmtId,
                            Type = (int)relationship.Role,
                            PersonID = Int64.Parse(relComp.Source),
                            OtherID = Int64.Parse(relComp.Target),
                            OwnerID = Int64.Parse(relComp.Id),
                            CreatedTime = relationship.CreateDate,
                            ModifiedTime = relationship.UpdateDate
                        };
                        dataProvider.SyncRelationshipProvider.AddRelationship(rel);
                    }
                }

                foreach (Fact fact in person.Facts)
                {
                    if (!String.IsNullOrEmpty(fact.ClientId) && !fact.SkipMapping)
                    {
                        FactComposite factComp = new FactComposite();
                        factComp.ParseFact(fact.ClientId);
                        // The fact row is keyed by the full ClientId string and owned by the
                        // current person's numeric id.
                        dataProvider.SyncFactProvider.AddFact(fact.ClientId, fact.AmtId, personId, currentTime, currentTime);
                    }
                }

                if (person.Citations != null && person.Citations.Count > 0)
                {
                    foreach (Citation citation in person.Citations)
                    {
                        // Skipped citations and citations without an AmtId are dropped silently.
                        // Only a missing ClientId is logged.
                        if (!citation.SkipMapping && !string.IsNullOrEmpty(citation.AmtId))
                        {
                            if (String.IsNullOrEmpty(citation.ClientId))
                            {
                                SyncLog.AddLogEntry("Citation.ClientId is null or empty - skipped: " + citation.ToString("f"));
                            }
                            else
                            {
                                CitationComposite citationComp = new CitationComposite();
                                citationComp.ParseCitation(citation.ClientId);

                                long reportPersonId;
                                // The owner id comes from the citation composite, not from the
                                // current person, so a citation can be recorded against another
                                // person id. A continue here moves on to the next citation.
                                if (!Int64.TryParse(citationComp.OwnerId, out reportPersonId))
                                {
                                    SyncLog.AddLogEntry("Citation.OwnerID is null or empty - skipped: " + citation.ToString("f"));
                                    continue;
                                }
                                long citationId;
                                if (!Int64.TryParse(citationComp.Id, out citationId))
                                {
                                    SyncLog.AddLogEntry("Citation.Id is null or empty - skipped: " + citation.ToString("f"));
                                    continue;
                                }
                                {
                                    // The citation row must be added before its references, which
                                    // are stored against the numeric citation id parsed above.
                                    dataProvider.SyncCitationProvider.AddCitation(citation.ClientId, citation.AmtId, citationId, reportPersonId, currentTime, currentTime);

                                    foreach (CitationReference citationsRef in citation.References)
                                    {
                                        // A reference needs a ClientId and an AmtId and must not
                                        // be marked SkipMapping, and its composite must yield
                                        // three numeric parts. Any failing part is logged and only
                                        // that reference is skipped.
                                        if (!String.IsNullOrEmpty(citationsRef.ClientId) && !citationsRef.SkipMapping && !string.IsNullOrEmpty(citationsRef.AmtId))
                                        {
                                            CitationReferenceComposite citRefComp = new CitationReferenceComposite();
                                            citRefComp.ParseReference(citationsRef.ClientId);

                                            long referenceCitationId;
                                            // The CitationId part of the reference composite is
                                            // parsed into referenceCitationId and passed in that
                                            // position to AddCitationReference.
                                            if (!Int64.TryParse(citRefComp.CitationId, out referenceCitationId))
                                            {
                                                SyncLog.AddLogEntry("CitationReference.CitationId is null or empty - skipped: " + citationsRef.ToString("f"));
                                                continue;
                                            }
                                            long reportedPersonId;
                                            if (!Int64.TryParse(citRefComp.PersonId, out reportedPersonId))
                                            {
                                                SyncLog.AddLogEntry("CitationReference.PersonId is null or empty - skipped: " + citationsRef.ToString("f"));
                                                continue;
                                            }
                                            long factId;
                                            if (!Int64.TryParse(citRefComp.FactId, out factId))
                                            {
                                                SyncLog.AddLogEntry("CitationReference.FactId is null or empty - skipped: " + citationsRef.ToString("f"));
                                                continue;
                                            }
                                            // The argument order is fact id, person id, citation
                                            // id, which differs from the order in which they were
                                            // parsed.
                                            dataProvider.SyncCitationReferenceProvider.AddCitationReference(citationsRef.ClientId, citationsRef.AmtId, factId, reportedPersonId, referenceCitationId, currentTime, currentTime);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The person note is always stored as a non-research note, and it takes the run
                // timestamp instead of the note's own dates.
                if (!string.IsNullOrEmpty(person.Note?.Id) && !string.IsNullOrEmpty(person.Note.AmtId))
                    dataProvider.SyncNoteProvider.AddNote(person.Note.AmtId, person.Note.Id, personId, (int)person.Note.OwnerType, false, person.Note.IsPrivate, currentTime, currentTime);

                if (person.Artifacts != null)
                {
                    foreach (ArtifactReference artifactRef in person.Artifacts)
                    {
                        if (!String.IsNullOrEmpty(artifactRef.AmtId))
                        {
                            // Person references record personId twice, as owner and as referenced
                            // entity, and are tagged with the Person entity type.
                            foreach (PersonReference personRef in artifactRef.PersonReferences)
                            {
                                if (!String.IsNullOrEmpty(personRef.Id))
                                {
                                    dataProvider.SyncArtifactReferenceProvider.AddArtifactReference(personRef.Id, artifactRef.AmtId, personId, personId, (int)Sync.Data.EntityType.Person, currentTime, currentTime);
                                }
                            }

                            foreach (FactReference factRef in artifactRef.FactReferences)
                            {
                                if (!String.IsNullOrEmpty(factRef.ClientId))
                                {
                                    FactComposite factComp = new FactComposite();
                                    factComp.ParseFact(factRef.ClientId);

                                    long factId = 0;
                                    // The fact id is parsed from the reference's ClientId
                                    // composite, while factRef.Id becomes the mapping key in the
                                    // add call below.
                                    if (!Int64.TryParse(factComp.Id, out factId))
                                    {
                                        SyncLog.AddLogEntry("artifactRef.FactID is null or empty - skipped: " + factRef.ToString("f"));
                                        continue;
                                    }

                                    dataProvider.SyncArtifactReferenceProvider.AddArtifactReference(factRef.Id, artifactRef.AmtId, personId, factId, (int)Sync.Data.EntityType.Fact, currentTime, currentTime);
                                }
                            }

                            // Citation references are parsed from Id rather than ClientId. A
                            // non-numeric citation id skips the reference without a log entry.
                            foreach (CitationReference citRef in artifactRef.CitationReferences)
                            {
                                if (!String.IsNullOrEmpty(citRef.Id))
                                {
                                    CitationComposite citationComp = new CitationComposite();
                                    citationComp.ParseCitation(citRef.Id);

                                    long citationId;
                                    if (Int64.TryParse(citationComp.Id, out citationId))
                                        dataProvider.SyncArtifactReferenceProvider.AddArtifactReference(citRef.Id, artifactRef.AmtId, personId, citationId, (int)Sync.Data.EntityType.Citation, currentTime, currentTime);
                                }
                            }
                        }
                    }
                }
            }

            // Each loop from here on counts its item, requires AmtId and then ClientId (logging
            // and skipping when either is empty), skips SkipMapping items silently, and only then
            // adds the row.
            if (project.Repositories?.Count > 0)
                foreach (Repository repository in project.Repositories)
                {
                    ReportImportMappingsProgress(++cnt, total);

                    if (String.IsNullOrEmpty(repository.AmtId))
                    {
                        SyncLog.AddLogEntry("Repository.AmtId is null or empty - skipped: " + repository.ToString("f"));
                        continue;
                    }

                    if (String.IsNullOrEmpty(repository.ClientId))
                    {
                        SyncLog.AddLogEntry("Repository.ClientId is null or empty - skipped: " + repository.ToString("f"));
                        continue;
                    }

                    if (repository.SkipMapping)
                        continue;

                    // The ClientId must be numeric here, because long.Parse throws otherwise and
                    // the import is aborted.
                    dataProvider.SyncRepositoryProvider.AddRepository(long.Parse(repository.ClientId), repository.AmtId, currentTime, currentTime);
                }

            if (project.Sources?.Count > 0)
                foreach (Source source in project.Sources)
                {
                    ReportImportMappingsProgress(++cnt, total);

                    if (String.IsNullOrEmpty(source.AmtId))
                    {
                        SyncLog.AddLogEntry("Source.AmtId is null or empty - skipped: " + source.ToString("f"));
                        continue;
                    }

                    if (String.IsNullOrEmpty(source.ClientId))
                    {
                        SyncLog.AddLogEntry("Source.ClientId is null or empty - skipped: " + source.ToString("f"));
                        continue;
                    }

                    if (source.SkipMapping)
                        continue;

                    dataProvider.SyncSourceProvider.AddSource(long.Parse(source.ClientId), source.AmtId, currentTime, currentTime);
                }

            if (project.Artifacts?.Count > 0)
                foreach (Artifact artifact in project.Artifacts)
            {
                    ReportImportMappingsProgress(++cnt, total);

                    if (String.IsNullOrEmpty(artifact.AmtId))
                    {
                        SyncLog.AddLogEntry("Artifact.AmtId is null or empty - skipped: " + artifact.ToString("f"));
                        continue;
                    }

                    if (String.IsNullOrEmpty(artifact.ClientId))
                    {
                        SyncLog.AddLogEntry("Artifact.ClientId is null or empty - skipped: " + artifact.ToString("f"));
                        continue;
                    }

                    if (artifact.SkipMapping)
                        continue;

                    long size;
                    // A missing or non-numeric size leaves size at 0 rather than failing the
                    // artifact.
                    Int64.TryParse(artifact.Size, out size);
                    dataProvider.SyncArtifactProvider.AddArtifact(artifact.ClientId, artifact.AmtId, size, artifact.Wid, artifact.Name, artifact.Date?.Value, artifact.Description,
                        artifact.AmtWidth, artifact.AmtHeight, currentTime, currentTime);

                    if (artifact.RtfNote != null
                        && !artifact.RtfNote.SkipMapping
                        && !String.IsNullOrEmpty(artifact.RtfNote.Id) && !String.IsNullOrEmpty(artifact.RtfNote.AmtId))
                    {
                        // The note owner is the artifact's Id, not its ClientId, and it must parse
                        // as a long. The note row is written only after the artifact row.
                        dataProvider.SyncNoteProvider.AddNote(artifact.RtfNote.AmtId, artifact.RtfNote.Id, Int64.Parse(artifact.Id), (int)artifact.RtfNote.OwnerType, false, artifact.RtfNote.IsPrivate, currentTime, currentTime);
                    }
                }

            if (project.CropRects?.Count > 0)
                foreach (CropRect cropRect in project.CropRects)
                {
                    ReportImportMappingsProgress(++cnt, total);

                    if (String.IsNullOrEmpty(cropRect.AmtId))
                    {
                        SyncLog.AddLogEntry("CropRect.AmtId is null or empty - skipped: " + cropRect.ToString("f"));
                        continue;
                    }

                    if (String.IsNullOrEmpty(cropRect.AmtPreferredMediaId))
                    {
                        SyncLog.AddLogEntry("CropRect.AmtPreferredMediaId is null or empty - skipped: " + cropRect.ToString("f"));
                        continue;
                    }

                    if (cropRect.SkipMapping)
                        continue;

                    // Crop regions become media tags tied to the preferred media AmtId and keep
                    // the rectangle values exactly as given.
                    dataProvider.SyncMediaTagProvider.AddTag(cropRect.AmtId, cropRect.AmtPreferredMediaId, cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height);
                }
        }

        /// <summary>
        /// Fills the plain id fields from each composite ClientId, for facts, relationships and
        /// citations of every person. Items with an empty ClientId keep their current ids. Nothing
        /// is read from or written to the data store.
        /// </summary>
        public void ChangeToFtmMappings(Project project)
        {
            foreach (Person person in project.People)
            {
                foreach (Fact fact in person.Facts)
                {
                    if (!String.IsNullOrEmpty(fact.ClientId))
                    {
                        FactComposite factComp = new FactComposite();
                        factComp.ParseFact(fact.ClientId);
                        fact.Id = factComp.Id;
                    }
                }

                foreach (Relationship rel in person.Relationships)
                {
                    if (!String.IsNullOrEmpty(rel.ClientId))
                    {
                        RelationshipComposite relComp = new RelationshipComposite();
                        relComp.ParseFtmRelationship(rel.ClientId);
                        rel.Id = relComp.Id;
                        rel.Source = relComp.Source;
                        rel.Target = relComp.Target;
                    }
                }

                foreach (Citation citation in person.Citations)
                {
                    if (!String.IsNullOrEmpty(citation.ClientId))
                    {
                        CitationComposite citComp = new CitationComposite();
                        citComp.ParseCitation(citation.ClientId);
                        citation.Id = citComp.Id;
                        // The citation's person id is taken from the composite owner part, which
                        // can differ from the person being iterated.
                        citation.PersonId = citComp.OwnerId;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites an incoming project in place, using the stored mappings to attach local ids and
        /// adjust operations. The people pass must run before artifact references are resolved,
        /// because fact and citation references are matched only through maps filled earlier for
        /// the same person.
        /// </summary>
        public void ReverseMappings(Project project)
        {
            foreach (Person person in project.People)
            {
                // These maps hold AmtId to local id for the current person only, and they are
                // rebuilt for every person, so artifact references cannot resolve facts or
                // citations that belong to other people.
                Dictionary<string, string> factMap = new Dictionary<string, string>();
                Dictionary<string, string> citationMap = new Dictionary<string, string>();
                // The lookup result replaces any existing id, so an unmapped person ends up with
                // an empty or null Id.
                person.Id = GetPersonFtmIdString(person.AmtId);

                // An unmapped person that is being deleted is kept out of the change log. An
                // unmapped Add is left as it is, since it is a new person. Any other unmapped
                // person falls into the else branch, where parsing the empty id throws.
                if (String.IsNullOrEmpty(person.Id) && person.Operation == OperationType.Delete)
                    person.IgnoreInChangeLog = true;
                else if (String.IsNullOrEmpty(person.Id) && person.Operation == OperationType.Add)
                {//never mind
                }
                else
                {
                    // The parse failure is logged with the person's details and rethrown, which
                    // stops the whole reverse mapping.
                    long ownerId = 0;
                    try
                    {
                        ownerId = Int64.Parse(person.Id);
                    }
                    catch (Exception)
                    {
                        SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                        throw;
                    }
                    // A person that already has a local mapping cannot be added again, so Add
                    // becomes Update.
                    if (person.Operation == OperationType.Add)
                        person.Operation = OperationType.Update;

                    foreach (Fact f in person.Facts)
                    {
                        // Fact lookup is scoped to this person's numeric id. When no mapping is
                        // found, ClientId is cleared and the fact keeps its operation.
                        f.ClientId = GetFactFtmId(f.AmtId, ownerId);
                        if (!String.IsNullOrEmpty(f.ClientId))
                        {
                            if (f.Operation == OperationType.Add) //may happen only if the amt.id was missed by one of the p.ids
                                f.Operation = OperationType.Update;

                            FactComposite fc = new FactComposite();
                            fc.ParseFact(f.ClientId);
                            f.Id = fc.Id;

                            // Any mapped fact that is not self-closing and not a Delete becomes
                            // Update, which also covers Unknown operations.
                            if (!f.IsSelfClosing && f.Operation != OperationType.Delete)
                            {
                                f.Operation = OperationType.Update;
                            }

                            // Only the first fact seen for a repeated AmtId is kept in the map,
                            // and later duplicates are ignored.
                            if (!factMap.ContainsKey(f.AmtId))
                                factMap.Add(f.AmtId, f.Id);
                        }
                    }
                    foreach (Relationship r in person.Relationships)
                    {
                        var rel = dataProvider.SyncRelationshipProvider.GetRelationshipForAmtID(r.AmtId);
                        // When a stored relationship is found, its owner, composite and endpoint
                        // ids are copied onto r. Self-closing relationships keep their operation
                        // unless it is Delete.
                        if (rel != null)
                        {
                            r.Id = rel.OwnerID.ToString();
                            r.ClientId = CheckClientId(rel.FtmID);
                            r.Source = rel.PersonID.ToString();
                            r.Target = rel.OtherID.ToString();
                            if (!r.IsSelfClosing && r.Operation != OperationType.Delete)
                            {
                                r.Operation = OperationType.Update;
                            }
                            else if (r.Operation == OperationType.Delete)
                            {
                                RelationshipComposite rc = new RelationshipComposite();
                                if (rc.ParseAmtRelationship(r.AmtId))
                                {
                                    r.Role = rc.Role;//Need this so we can validate the original ATMID when writing log entry
                                }
                            }
                        }
                        else if (r.Operation != OperationType.Unknown && r.Operation != OperationType.Delete ||
                            r.Role != Sync.Data.Role.Unknown)//bad UNKNOWN/delete rel
                        {
                            // Reached when the relationship is unmapped and either has a
                            // non-Unknown, non-Delete operation or has a known role, because &&
                            // binds tighter than ||. For example, Update becomes Add, Unknown with
                            // a known role becomes Add, and Delete stays Delete.
                            if (r.Operation != OperationType.Delete)//let researchers add relationship and resubmit mapping if necessary
                                r.Operation = OperationType.Add;
                        }
                    }
                    foreach (Citation c in person.Citations)
                    {
                        // A mapped citation takes its local id and composite from the store, and
                        // its person id is set to the current person's mapped id.
                        var citation = dataProvider.SyncCitationProvider.GetCitation(c.AmtId);
                        if (citation != null)
                        {
                            if (c.Operation == OperationType.Add) //may happen only if the amt.id was missed by one of the p.ids
                                c.Operation = OperationType.Update;
                            c.Id = citation.CitationID.ToString();
                            c.ClientId = citation.FtmID;
                            c.PersonId = person.Id;

                            // Dictionary.Add throws if two citations of the same person share an
                            // AmtId, unlike the guarded add used for facts.
                            citationMap.Add(c.AmtId, c.Id);
                        }
                        else if (c.Operation == OperationType.Update) //this will no longer happen when the amt.ids are complete - but keep it as safeguard
                            c.Operation = OperationType.Add;

                        // References are resolved even when their parent citation has no mapping,
                        // each one looked up by its own AmtId.
                        foreach (CitationReference cr in c.References)
                        {
                            var citationRef = dataProvider.SyncCitationReferenceProvider.GetCitationReference(cr.AmtId);
                            if (citationRef != null)
                            {
                                cr.FactId = citationRef.FactId.ToString();
                                cr.PersonId = citationRef.PersonId.ToString();
                                cr.ClientId = CheckClientId(citationRef.FtmId);
                                cr.CitationId = citationRef.CitationId.ToString();

                                if (!cr.IsSelfClosing && cr.Operation != OperationType.Delete)
                                {
                                    cr.Operation = OperationType.Update;
                                }
                            }
                            else if (cr.Operation == OperationType.Update) //this will no longer happen when the amt.ids are complete - but keep it as safeguard
                                cr.Operation = OperationType.Add;
                        }
                    }
                    if (person.Note != null)
                    {
                        // The lookup result replaces the note Id, so an unmapped note ends up with
                        // whatever empty value the lookup returns.
                        person.Note.Id = GetNoteFtmId(person.Note.AmtId);
                        // The note is set to Update only when it is not self-closing, not a
                        // Delete, and already has a local id.
                        if (!person.Note.IsSelfClosing && !String.IsNullOrEmpty(person.Note.Id) && person.Note.Operation != OperationType.Delete)
                            person.Note.Operation = OperationType.Update;
                    }

                    // Artifact references are resolved only when the artifact itself is mapped.
                    // Otherwise all of its person, fact and citation references stay untouched.
                    if (person.Artifacts != null)
                    {
                        foreach (ArtifactReference ar in person.Artifacts)
                        {
                            DF.ISyncProvider artifactProvider = dataProvider.SyncArtifactProvider;
                            string artifactFtmId = artifactProvider.GetItemFtmId(ar.AmtId);
                            if (artifactFtmId != null)
                            {
                                ar.Id = artifactFtmId;
                                ar.ClientId = artifactFtmId;

                                if (ar.PersonReferences != null)
                                {
                                    foreach (PersonReference pr in ar.PersonReferences)
                                    {
                                        // The lookup depends only on the artifact, this person and
                                        // the Person type, so every person reference on the same
                                        // artifact gets the same mapped id.
                                        string artRefFtmId = dataProvider.SyncArtifactReferenceProvider.GetArtifactReferenceFtmId(ar.AmtId, ownerId, (int)Sync.Data.EntityType.Person);
                                        if (artRefFtmId != null)
                                        {
                                            pr.Id = artRefFtmId;
                                            pr.ClientId = artRefFtmId;
                                        }
                                    }
                                }

                                if (ar.FactReferences != null)
                                {
                                    foreach (FactReference fr in ar.FactReferences)
                                    {
                                        long factId = 0;
                                        string fctId = null;
                                        // Fact references resolve only through factMap, so they
                                        // need a fact of this person with the same AmtId that was
                                        // mapped above. An unparsable or missing id leaves the
                                        // reference unchanged.
                                        if (factMap.TryGetValue(fr.AmtId, out fctId) && long.TryParse(fctId, out factId))
                                        {
                                            string artRefFtmId = dataProvider.SyncArtifactReferenceProvider.GetArtifactReferenceFtmId(ar.AmtId, factId, (int)Sync.Data.EntityType.Fact);
                                            if (artRefFtmId != null)
                                            {
                                                fr.Id = artRefFtmId;
                                                fr.ClientId = artRefFtmId;
                                                fr.FactId = factId.ToString();
                                            }
                                        }
                                    }
                                }

                                if (ar.CitationReferences != null)
                                {
                                    foreach (CitationReference cr in ar.CitationReferences)
                                    {
                                        long citationId = 0;
                                        string ctId = null;
                                        // Citation references resolve the same way through
                                        // citationMap, which holds only the citations of this
                                        // person found in the store.
                                        if (citationMap.TryGetValue(cr.AmtId, out ctId) && long.TryParse(ctId, out citationId))
                                        {
                                            string artRefFtmId = dataProvider.SyncArtifactReferenceProvider.GetArtifactReferenceFtmId(ar.AmtId, citationId, (int)Sync.Data.EntityType.Citation);
                                            if (artRefFtmId != null)
                                            {
                                                cr.Id = artRefFtmId;
                                                cr.ClientId = artRefFtmId;
                                                cr.CitationId = citationId.ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Repositories and sources get their local id from the store. Mapped Add items become
            // Unknown, other mapped non-Delete items become Update, and self-closing or unmapped
            // items keep their operation.
            foreach (Repository repository in project.Repositories)
            {
                repository.ClientId = GetRepositoryFtmId(repository.AmtId);
                if (!repository.IsSelfClosing && !String.IsNullOrEmpty(repository.ClientId) && repository.Operation != OperationType.Delete)
                {
                    // No need to update repository every time
                    if (repository.Operation == OperationType.Add)
                        repository.Operation = OperationType.Unknown;
                    else
                        repository.Operation = OperationType.Update;
                }
            }
            foreach (Source source in project.Sources)
            {
                source.ClientId = GetSourceFtmId(source.AmtId);
                if (!source.IsSelfClosing && !String.IsNullOrEmpty(source.ClientId) && source.Operation != OperationType.Delete)
                {
                    // No need to update source every time
                    if (source.Operation == OperationType.Add)
                        source.Operation = OperationType.Unknown;
                    else
                        source.Operation = OperationType.Update;
                }
            }
            // Mapped artifacts get their ClientId from the store whatever their operation. An Add
            // becomes Unknown, and every other operation is left as it is.
            foreach (Artifact a in project.Artifacts)
            {
                DF.ISyncProvider artifactProvider = dataProvider.SyncArtifactProvider;
                string artifactFtmId = artifactProvider.GetItemFtmId(a.AmtId);
                if (artifactFtmId != null)
                {
                    a.ClientId = artifactFtmId;
                    if (a.Operation == OperationType.Add) //repeat, this could have happened because amt/ftm ids didn't match
                        a.Operation = OperationType.Unknown;
                }
            }
        }
    }
}
