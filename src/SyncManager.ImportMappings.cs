/*
 * Copies id mappings from a local project into the sync database through the providers on
 * dataProvider. It processes people first, then repositories, sources, artifacts and crop
 * rectangles. For each person it writes the person mapping, then relationships (only outside
 * pre-validate mode), facts, citations with their references, the person note and the artifact
 * references hung on that person. One counter, currentCount, is shared by all the top-level loops
 * and advanced once per item before that item's skip checks, so the last report equals totalCount.
 * A failed add is logged with the item's "f" string and wrapped in ImportMappingsException; the
 * outer catch stores the exception in Error and wraps it again. When setIsTemplateToNull is set,
 * each group of ids is passed to its IsTemplate-clearing call once that group's loop has finished.
 */
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using TaldaTor.Shared;
using System;
using System.Linq;
using WebServiceProxies;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Synchronization Manager
    /// </summary>
    public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// Imports mappings from local project into cloud project database
        /// </summary>
        public void ImportMappings(Project project, bool isPreValidateImport = false, bool setIsTemplateToNull = false)
        {
            // Crop rectangles also advance currentCount below, so they are part of this total.
            long totalCount = project.People.Count + project.Artifacts.Count + project.Sources.Count + project.Repositories.Count + (project.CropRects?.Count ?? 0);
            // Pre-incremented before each report, so the first report is 1 and never 0. For
            // example, 2 people, 1 repository and nothing else give totalCount 3 and reports of
            // 1/3, 2/3 and 3/3, skipped items included.
            long currentCount = 0;
            // All work sits in this one try, so any exception ends the whole import, whether it is
            // a wrapped ImportMappingsException or a FormatException from one of the long.Parse
            // calls. Nothing in this method removes rows that were added before the failure.
            try
            {
                foreach (var person in project.People)
                {
                    // Reported before the skip checks below, so a skipped person still moves the
                    // bar forward.
                    ReportImportMappingsProgress(++currentCount, totalCount);

                    // The continue also skips everything below for this person: relationships,
                    // facts, citations, note and artifact references.
                    if (person.Operation == OperationType.None || person.SkipMapping)
                        continue;

                    // Without a local id there is no key to map under, so the person is only
                    // logged and the import goes on.
                    if (String.IsNullOrEmpty(person.Id))
                    {
                        SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                        continue;
                    }

                    // A non-numeric Id makes long.Parse throw here, and the outer catch wraps it
                    // as "Import Mappings".
                    long personId = long.Parse(person.Id);
                    // Deleted people never get a person mapping written; this flag decides whether
                    // AddPerson runs below.
                    bool persAmtIdToUpdate = person.Operation != OperationType.Delete;
                    // The entity stays at its defaults when the person is new but marked Delete;
                    // AddPerson is not reached in that case because persAmtIdToUpdate is already
                    // false.
                    PersonEntity persEntityToUpdate = new PersonEntity();
                    
                    // A new person mapping is built only when none exists for this local id. If
                    // one exists, it is written again, under the person's AmtId, only in
                    // pre-validate mode and when the stored AmtId differs; otherwise it is left
                    // as it is.
                    string storedAmtId = dataProvider.SyncPersonProvider.GetPersonAmtId(personId);
                    // A null result means no mapping row exists yet for this local id. A deleted
                    // person with no row gets nothing, and one with a row falls through to the
                    // else branches.
                    if (storedAmtId == null)
                    {
                        if (person.Operation != OperationType.Delete)
                        {
                            persEntityToUpdate.createDate = DateTime.UtcNow;
                            persEntityToUpdate.amtId = person.AmtId;
                            persEntityToUpdate.ftmId = long.Parse(person.Id);
                        }                        
                    }
                    else if (isPreValidateImport && storedAmtId != person.AmtId)
                    {
                        // In pre-validate mode a stored AmtId that differs from the project's is
                        // written again under the project's value, with a fresh createDate.
                        persEntityToUpdate.createDate = DateTime.UtcNow;
                        persEntityToUpdate.amtId = person.AmtId;
                        persEntityToUpdate.ftmId = personId;
                    }
                    else
                    {
                        persAmtIdToUpdate = false;
                    }

                    // Both the new-row case and the pre-validate rewrite end here. Each is written
                    // with DataState.Created, and familySearchId is never set in this method, so
                    // its default value is passed.
                    if (persAmtIdToUpdate)
                    {
                        try
                        {
                            persEntityToUpdate.modifyDate = DateTime.UtcNow;
                            dataProvider.SyncPersonProvider.AddPerson(persEntityToUpdate.ftmId, persEntityToUpdate.amtId, persEntityToUpdate.familySearchId, 
                                persEntityToUpdate.createDate, persEntityToUpdate.modifyDate, (int) DataState.Created);
                        }
                        catch (Exception e)
                        {
                            SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                            // The person's details are logged first so the wrapped exception can
                            // be traced back to the item that failed.
                            throw new ImportMappingsException("Add Person", e);
                        }
                    }

                    // Relationships are written only in a full import. A pre-validate pass still
                    // handles person mappings, facts, citations, notes and artifact references.
                    if (!isPreValidateImport)
                    {
                        foreach (var relation in person.Relationships)
                        {
                            // A relation without a ClientId cannot be matched to a local
                            // relationship or split into person ids below, so it is skipped.
                            if (relation.Operation == OperationType.None || String.IsNullOrEmpty(relation.ClientId))
                            {
                                continue;
                            }

                            var rel = new RelationshipComposite();
                            rel.ParseAmtRelationship(relation.AmtId);
                            // A relation whose AmtId parses to Role.None is skipped before any
                            // database call is made.
                            if(rel.Role == Role.None)
                            {
                                continue;
                            }

                            if (relation.ClientId != null)
                            {
                                // A failed repair of a mismatched AmtId is only logged, not
                                // rethrown, so the lookup below still runs for this relation.
                                try
                                {
                                    // try fix wrong AmtId values
                                    if (dataProvider.SyncRelationshipProvider.UpdateRelationshipWithBadAmtId(relation.AmtId, relation.ClientId))
                                    {
                                        SyncLog.AddLogEntry("Wrong Relationship AmtId detected! Person: " + person.ToString("f") + " Relationship: " + relation.ToString("f"));
                                    }
                                }
                                catch (Exception e)
                                {
                                    SyncLog.AddLogEntry(e, "Couldn't fix AmtId");
                                }
                            }

                            // The lookup matches on either id. When a mapping is found, nothing
                            // further is written for this relation.
                            var relationship = dataProvider.SyncRelationshipProvider.GetRelationshipForAmtIdOrFtmId(relation.AmtId, relation.ClientId);
                            if (relationship == null)
                            {
                                // parse ftm relationship string into compoments
                                var relComp = new RelationshipComposite();
                                // The ClientId is split into source, target and owner parts, which
                                // become PersonID, OtherID and OwnerID. These parses sit outside
                                // the try below, so a non-numeric part reaches the outer catch
                                // rather than the "Add Relationship" wrap. Type comes from
                                // relation.Role, not from the role parsed out of the AmtId above.
                                relComp.ParseFtmRelationship(relation.ClientId);

                                relationship = new FTM.Data.DF.Sync.DataObjects.Relationship
                                {
                                    FtmID = relation.ClientId,
                                    AmtID = relation.AmtId,
                                    Type = (int)relation.Role,
                                    PersonID = long.Parse(relComp.Source),
                                    OtherID = long.Parse(relComp.Target),
                                    OwnerID = long.Parse(relComp.Id),
                                    CreatedTime = relation.CreateDate,
                                    ModifiedTime = relation.UpdateDate
                                };

                                try
                                {
                                    dataProvider.SyncRelationshipProvider.AddRelationship(relationship);
                                }
                                catch (Exception e)
                                {
                                    SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                    SyncLog.AddLogEntry("Relationship: " + relation.ToString("f"));
                                    throw new ImportMappingsException("Add Relationship", e);
                                }
                            }
                        }
                    }

                    // Facts are processed in both modes and are keyed to the parsed personId.
                    foreach (var fact in person.Facts)
                    {
                        // Facts that are private, or that lack either id, are skipped without any
                        // log entry.
                        if (fact.Operation == OperationType.None || fact.SkipMapping ||
                            fact.IsPrivate || String.IsNullOrEmpty(fact.ClientId) || String.IsNullOrEmpty(fact.AmtId))
                        {
                            continue;
                        }

                        try
                        {
                            // AddFact is reached only when UpdateFactWithBadFtmId returns false
                            // and no AmtId is stored for the ClientId. A fact already mapped under
                            // any AmtId is left as it is.
                            if (!dataProvider.SyncFactProvider.UpdateFactWithBadFtmId(fact.ClientId, fact.AmtId, personId, fact.CreateDate, fact.UpdateDate))
                            {
                                var factAmtId = dataProvider.SyncFactProvider.GetFactAmtId(fact.ClientId);
                                if (string.IsNullOrEmpty(factAmtId))
                                {
                                    dataProvider.SyncFactProvider.AddFact(fact.ClientId, fact.AmtId, personId, fact.CreateDate, fact.UpdateDate, (int)DataState.Created);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                            SyncLog.AddLogEntry("Fact: " + fact.ToString("f"));
                            throw new ImportMappingsException("Add Fact", e);
                        }
                    }

                    foreach (var citation in person.Citations)
                    {
                        if (citation.Operation == OperationType.None || citation.SkipMapping)
                            continue;
                        if (String.IsNullOrEmpty(citation.AmtId) || String.IsNullOrEmpty(citation.ClientId))
                        {
                            SyncLog.AddLogEntry("(Empty Citation) Person: " + person.ToString("f"));
                            SyncLog.AddLogEntry("(Empty Citation) Citation: " + citation.ToString("f"));
                            continue;
                        }

                        // Starts at 0 and is set by exactly one of the three branches below. Every
                        // reference of this citation that is added below is stored under this
                        // value.
                        long citationId = 0;
                        bool citOpUpdate = false;
                        // The two lookups pick the branch. When neither id is mapped, a citation
                        // row is added. When the operation is Update and only the ClientId is
                        // mapped, the row is rewritten and citOpUpdate is set. In every other case
                        // the stored citation id is read by AmtId.
                        string citationAmtId = dataProvider.SyncCitationProvider.GetItemAmtId(citation.ClientId);
                        string citationFtmId = dataProvider.SyncCitationProvider.GetItemFtmId(citation.AmtId);
                        if (String.IsNullOrEmpty(citationAmtId) && String.IsNullOrEmpty(citationFtmId))
                        {
                            var cit = new CitationComposite();
                            cit.ParseCitation(citation.ClientId);
                            // The owner falls back to the current person when the ClientId carries
                            // no owner part; for example, an empty OwnerId gives ownerId =
                            // personId.
                            long ownerId = string.IsNullOrEmpty(cit.OwnerId) ? personId : long.Parse(cit.OwnerId);
                            citationId = long.Parse(cit.Id);
                            try
                            {
                                dataProvider.SyncCitationProvider.AddCitation(citation.ClientId, citation.AmtId, citationId, ownerId, citation.CreateDate, citation.UpdateDate, (int)DataState.Created);
                            }
                            catch (Exception e)
                            {
                                SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                SyncLog.AddLogEntry("Citation: " + citation.ToString("f"));
                                throw new ImportMappingsException("Add Citation", e);
                            }
                        }
                        else if (citation.Operation == OperationType.Update && !string.IsNullOrEmpty(citationAmtId) && string.IsNullOrEmpty(citationFtmId))
                        {
                            // This flag makes the reference loop below rewrite references that are
                            // already mapped, instead of leaving them as they are.
                            citOpUpdate = true;
                            var cit = new CitationComposite();
                            cit.ParseCitation(citation.ClientId);
                            long ownerId = string.IsNullOrEmpty(cit.OwnerId) ? personId : long.Parse(cit.OwnerId);
                            citationId = long.Parse(cit.Id);
                            try
                            {
                                dataProvider.SyncCitationProvider.UpdateCitationWithBadFtmId(citation.AmtId, citation.ClientId, citationId, ownerId);
                            }
                            catch (Exception e)
                            {
                                SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                SyncLog.AddLogEntry("Citation: " + citation.ToString("f"));
                                throw new ImportMappingsException("Update Citation With Bad FtmId", e);
                            }
                        }
                        else
                        {
                            // Used when both ids are mapped, when only the AmtId is mapped, or
                            // when only the ClientId is mapped but the operation is not Update.
                            citationId = dataProvider.SyncCitationProvider.GetCitationId(citation.AmtId);
                        }

                        foreach (var reference in citation.References)
                        {
                            // A reference needs both ids, because the ClientId is parsed into
                            // person, fact and citation ids and the AmtId is the key used for
                            // lookup.
                            if (reference.Operation == OperationType.None || reference.SkipMapping ||
                                String.IsNullOrEmpty(reference.AmtId) || String.IsNullOrEmpty(reference.ClientId))
                            {
                                continue;
                            }

                            // This first holds the id found by AmtId. When that is null, it is
                            // replaced by the AmtId stored for the ClientId, so it may hold either
                            // kind of id; below, only whether it is null matters.
                            var cReferenceId = dataProvider.SyncCitationReferenceProvider.GetItemFtmId(reference.AmtId);
                            if (cReferenceId == null && reference.ClientId != null)
                            {
                                // try get ftm id, for wrong AmtId
                                cReferenceId = dataProvider.SyncCitationReferenceProvider.GetItemAmtId(reference.ClientId);
                                // Finding the reference only by ClientId means it is stored under
                                // another AmtId. It is rewritten under the new AmtId with ids
                                // parsed from the ClientId. A failure is only logged, and
                                // cReferenceId stays non-null, so no add follows.
                                if (cReferenceId != null)
                                {
                                    SyncLog.AddLogEntry("Wrong Citation Reference AmtId detected! Person: " + person.ToString("f") + " Citation: " + citation.ToString("f") + "Reference: " + reference.ToString("f"));
                                    SyncLog.AddLogEntry("Fix AmtId: original-" + cReferenceId + ", new-" + reference.AmtId);
                                    try
                                    {
                                        var crComp = new CitationReferenceComposite();
                                        crComp.ParseReference(reference.ClientId);
                                        long referencePersonId = long.Parse(crComp.PersonId);
                                        long factId = long.Parse(crComp.FactId);
                                        long referenceCitationId = long.Parse(crComp.CitationId);
                                        // A mismatch is only logged. The rewrite uses the citation
                                        // id parsed from the ClientId, not the enclosing
                                        // citation's id.
                                        if (referenceCitationId != citationId)
                                        {
                                            SyncLog.AddLogEntry($"Wrong Citation Reference citationId/cId {citationId}/{referenceCitationId} detected!" + " Person: " + person.ToString("f") + " Citation: " + citation.ToString("f") + "Reference: " + reference.ToString("f"));
                                        }

                                        dataProvider.SyncCitationReferenceProvider.UpdateCitationReferenceWithBadAmtId(reference.ClientId, reference.AmtId, referencePersonId, factId, referenceCitationId);
                                    }
                                    catch (Exception e)
                                    {
                                        SyncLog.AddLogEntry(e, "Couldn't fix AmtId");
                                    }
                                }
                            }

                            // No mapping was found under either id, so a new row is added and tied
                            // to the enclosing citation's citationId.
                            if (cReferenceId == null)
                            {
                                var cr = new CitationReferenceComposite();
                                cr.ParseReference(reference.ClientId);
                                long referencePersonId = long.Parse(cr.PersonId);
                                long factId = long.Parse(cr.FactId);
                                try
                                {
                                    dataProvider.SyncCitationReferenceProvider.AddCitationReference(reference.ClientId, reference.AmtId, factId, referencePersonId, citationId, reference.CreateDate, reference.UpdateDate);
                                }
                                catch (Exception e)
                                {
                                    // Recovery after a failed add: if the new reference is not
                                    // person-only on AMT, and the existing row for the same
                                    // citation, fact and person has a person-only AmtId, that row
                                    // is replaced. In every other case the error is logged and
                                    // rethrown.
                                    var citationReferenceToPersonOnly = IsCitationReferenceToPersonOnlyOnAMT(reference.AmtId);
                                    var referenceReplaced = false;
                                    if (!citationReferenceToPersonOnly)
                                    {
                                        var oldAmtId = dataProvider.SyncCitationReferenceProvider.GetCitationAmtId(citationId, factId, referencePersonId);
                                        if (oldAmtId != null && IsCitationReferenceToPersonOnlyOnAMT(oldAmtId))
                                        {
                                            // These two calls are not in a try of their own, so an
                                            // exception from the delete or the second add goes
                                            // straight to the outer catch without the "Add
                                            // Citation Reference" wrap.
                                            dataProvider.SyncCitationReferenceProvider.DeleteByAmtId(oldAmtId);
                                            dataProvider.SyncCitationReferenceProvider.AddCitationReference(reference.ClientId, reference.AmtId, factId, referencePersonId, citationId, reference.CreateDate, reference.UpdateDate);
                                            referenceReplaced = true;
                                        }
                                    }

                                    if (!referenceReplaced)
                                    {
                                        SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                        SyncLog.AddLogEntry("Citation: " + citation.ToString("f"));
                                        SyncLog.AddLogEntry("Reference: " + reference.ToString("f"));
                                        throw new ImportMappingsException("Add Citation Reference", e);
                                    }
                                }
                            }
                            else if (citOpUpdate)
                            {
                                // Reached only when this citation took the rewrite branch and the
                                // reference is already mapped. The row is rewritten with ids
                                // parsed from the ClientId.
                                var cr = new CitationReferenceComposite();
                                cr.ParseReference(reference.ClientId);
                                long referencePersonId = long.Parse(cr.PersonId);
                                long factId = long.Parse(cr.FactId);
                                var referenceCitationId = long.Parse(cr.CitationId);
                                if (referenceCitationId != citationId)
                                {
                                    SyncLog.AddLogEntry($"Wrong Citation Reference citationId/cId {citationId}/{referenceCitationId} detected!" + " Person: " + person.ToString("f") + " Citation: " + citation.ToString("f") + "Reference: " + reference.ToString("f"));
                                }

                                try
                                {
                                    dataProvider.SyncCitationReferenceProvider.UpdateCitationReference(reference.ClientId, reference.AmtId, factId, referencePersonId, referenceCitationId);
                                }
                                catch (Exception e)
                                {
                                    SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                    SyncLog.AddLogEntry("Citation: " + citation.ToString("f"));
                                    SyncLog.AddLogEntry("Reference: " + reference.ToString("f"));
                                    throw new ImportMappingsException("Update Citation Reference", e);
                                }
                            }
                        }
                    }
                    
                    // ConvertAll takes the AmtId of every citation of this person, including those
                    // skipped above, and the call runs once per person after all of that person's
                    // citations are done.
                    if (setIsTemplateToNull && person.Citations?.Count > 0)
                    {
                        SetCitationsIsTemplateToNull(person.Citations.ConvertAll(x => x.AmtId));
                    }

                    // The note is handled only when it carries both ids and an operation other
                    // than None.
                    if (person.Note != null && !String.IsNullOrEmpty(person.Note.AmtId) &&
                        !String.IsNullOrEmpty(person.Note.Id) && person.Note.Operation != OperationType.None)
                    {
                        var note = person.Note;
                        // Person Note
                        UpdateNote(note, note.OwnerId, person, person);
                    }

                    // Each artifact reference on the person carries person, fact and citation
                    // links. Skipping the artifact skips all three kinds of link.
                    foreach (var reference in person.Artifacts)
                    {
                        if (reference.Operation == OperationType.None || reference.SkipMapping)
                            continue;

                        foreach (var personRef in reference.PersonReferences)
                        {
                            if (personRef.Operation == OperationType.None)
                                continue;

                            // A row is added only when Exists returns false, so an existing person
                            // link is never written twice by this loop.
                            if (dataProvider.SyncArtifactReferenceProvider.Exists(reference.AmtId, personId, (int)DataSourceType.Person) == false)
                            {
                                try
                                {
                                    // The int casts are unchecked by default, so only ids within
                                    // int range reach the provider with the same value. The person
                                    // link uses personId as both the owner and the target id.
                                    dataProvider.SyncArtifactReferenceProvider.AddArtifactReference(person.Id, reference.AmtId, (int)personId, (int)personId, (int)DataSourceType.Person, personRef.CreateDate, personRef.UpdateDate);
                                }
                                catch (Exception e)
                                {
                                    SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                    SyncLog.AddLogEntry("Artifact: " + reference.ToString("f"));
                                    SyncLog.AddLogEntry("PRef: " + personRef.ToString("f"));
                                    throw new ImportMappingsException("Add Artifact Reference", e);
                                }
                            }
                        }

                        foreach (var factRef in reference.FactReferences)
                        {
                            if (factRef.Operation == OperationType.None || String.IsNullOrEmpty(factRef.ClientId))
                                continue;

                            var factComp = new FactComposite();
                            // The fact id is parsed from the fact link's ClientId and stored as
                            // the target id, with personId as the owner.
                            factComp.ParseFact(factRef.ClientId);
                            var fId = long.Parse(factComp.Id);
                            if (dataProvider.SyncArtifactReferenceProvider.Exists(reference.AmtId, factRef.ClientId, fId, (int)DataSourceType.Fact) == false)
                            {
                                try
                                {
                                    dataProvider.SyncArtifactReferenceProvider.AddArtifactReference(factRef.ClientId, reference.AmtId, (int)personId, (int)fId, (int)DataSourceType.Fact, factRef.CreateDate, factRef.UpdateDate);
                                }
                                catch (Exception e)
                                {
                                    SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                    SyncLog.AddLogEntry("Artifact: " + reference.ToString("f"));
                                    SyncLog.AddLogEntry("ARef: " + factRef.ToString("f"));
                                    throw new ImportMappingsException("AddArtifactReference", e);
                                }
                            }
                        }

                        foreach (var citationRef in reference.CitationReferences)
                        {
                            if (citationRef.Operation == OperationType.None || String.IsNullOrEmpty(citationRef.ClientId))
                                continue;

                            var cr = new CitationComposite();
                            // Citation links follow the same pattern as fact links: the citation
                            // id parsed from the ClientId is the target and personId is the owner.
                            cr.ParseCitation(citationRef.ClientId);
                            var cId = long.Parse(cr.Id);
                            if (dataProvider.SyncArtifactReferenceProvider.Exists(reference.AmtId, citationRef.ClientId, cId, (int)DataSourceType.Citation) == false)
                            {
                                try
                                {
                                    dataProvider.SyncArtifactReferenceProvider.AddArtifactReference(citationRef.ClientId, reference.AmtId, (int)personId, (int)cId, (int)DataSourceType.Citation, citationRef.CreateDate, citationRef.UpdateDate);
                                }
                                catch (Exception e)
                                {
                                    SyncLog.AddLogEntry("Person: " + person.ToString("f"));
                                    SyncLog.AddLogEntry("Artifact: " + reference.ToString("f"));
                                    SyncLog.AddLogEntry("CRef: " + citationRef.ToString("f"));
                                    throw new ImportMappingsException("Add Artifact Reference", e);
                                }
                            }
                        }
                    }
                }
                
                // Runs once after every person has been processed, and covers the AmtIds of all
                // people, skipped ones included.
                if (setIsTemplateToNull)
                {
                    if (project.People?.Count > 0)
                    {
                        SetPersonAndFactsIsTemplateToNull(project.People.ConvertAll(x => x.AmtId));
                    }
                }

                // Repositories are handled after all people, and each one advances the same shared
                // counter.
                foreach (var repo in project.Repositories)
                {
                    ReportImportMappingsProgress(++currentCount, totalCount);

                    if (repo.Operation == OperationType.None || repo.SkipMapping)
                    {
                        continue;
                    }

                    // A repository is added only when its AmtId is non-empty and the lookup
                    // returns 0, which marks no mapping. The ClientId must be numeric, or
                    // long.Parse throws inside the wrapped try.
                    if (!string.IsNullOrEmpty(repo.AmtId) && dataProvider.SyncRepositoryProvider.GetRepositoryFtmId(repo.AmtId) == 0)
                    {
                        try
                        {
                            dataProvider.SyncRepositoryProvider.AddRepository(long.Parse(repo.ClientId), repo.AmtId, repo.CreateDate, repo.UpdateDate, (int) DataState.Created);
                        }
                        catch (Exception e)
                        {
                            SyncLog.AddLogEntry("Repository: " + repo.ToString("f"));
                            throw new ImportMappingsException("Add Repository", e);
                        }
                    }
                }

                if (setIsTemplateToNull)
                {
                    if (project.Repositories?.Count > 0)
                    {
                        SetRepositoryIsTemplateToNull(project.Repositories.ConvertAll(x => x.AmtId));
                    }
                }

                // Sources follow the repository pattern: a row is added only when the AmtId is
                // non-empty and no FTM id is mapped for it.
                foreach (var source in project.Sources)
                {
                    ReportImportMappingsProgress(++currentCount, totalCount);

                    if (source.Operation == OperationType.None || source.SkipMapping)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(source.AmtId) && dataProvider.SyncSourceProvider.GetSourceFtmId(source.AmtId) == 0)
                    {
                        try
                        {
                            dataProvider.SyncSourceProvider.AddSource(long.Parse(source.ClientId), source.AmtId, source.CreateDate, source.UpdateDate, (int) DataState.Created);
                        }
                        catch (Exception e)
                        {
                            SyncLog.AddLogEntry("Source: " + source.ToString("f"));
                            throw new ImportMappingsException("Add Source", e);
                        }
                    }
                }

                if (setIsTemplateToNull)
                {
                    if (project.Sources?.Count > 0)
                    {
                        SetSourceIsTemplateToNull(project.Sources.ConvertAll(x => x.AmtId));
                    }
                }

                // Artifacts with a null Id are skipped, but the add below stores ClientId, not Id.
                foreach (var artifact in project.Artifacts)
                {
                    ReportImportMappingsProgress(++currentCount, totalCount);

                    if (artifact.Operation == OperationType.None || artifact.Id == null)
                        continue;

                    // A null result means no mapping exists for this AmtId, so the artifact is
                    // added. Otherwise the existing row may have its details updated.
                    var mediaId = dataProvider.SyncArtifactProvider.GetItemFtmId(artifact.AmtId);
                    if (mediaId == null)
                    {
                        try
                        {
                            long size = 0;
                            // TryParse leaves size at 0 when Size is null or not a whole number;
                            // for example, "12kb" is stored as 0.
                            long.TryParse(artifact.Size, out size);
                            dataProvider.SyncArtifactProvider.AddArtifact(artifact.ClientId, artifact.AmtId, size, artifact.Wid, artifact.Name, artifact.Date?.Value, artifact.Description, artifact.AmtWidth, artifact.AmtHeight, artifact.CreateDate, artifact.UpdateDate);
                        }
                        catch (Exception e)
                        {
                            SyncLog.AddLogEntry("Artifact: " + artifact.ToString("f"));
                            throw new ImportMappingsException("Add Artifact", e);
                        }
                    }
                    else if (!string.IsNullOrEmpty(artifact.AmtId))
                    {
                        // Name, date, description and Wid are rewritten only for Update
                        // operations, but the dimensions below are written for any operation.
                        if(artifact.Operation == OperationType.Update)
                        {
                            dataProvider.SyncArtifactProvider.UpdateArtifactDataUsingAMTID(artifact.AmtId, artifact.Name, artifact.Date?.Value, artifact.Description, artifact.Wid);
                        }

                        // Both dimensions must be above 0. A null AmtWidth or AmtHeight compares
                        // false, so nothing is written and .Value is never read on a null.
                        if (artifact.AmtWidth > 0)
                        {
                            if (artifact.AmtHeight > 0)
                            {
                                dataProvider.SyncArtifactProvider.UpdateArtifactDataByAmtIDWithHeightAndHeight(artifact.AmtId, artifact.AmtWidth.Value, artifact.AmtHeight.Value);
                            }
                        }
                    }
                }

                // Crop rectangles are counted in totalCount, so each one advances the counter
                // here, even when it is null.
                if (project.CropRects?.Count > 0)
                {
                    foreach (var crop in project.CropRects)
                    {
                        ReportImportMappingsProgress(++currentCount, totalCount);
                        if (crop == null)
                        {
                            continue;
                        }

                        // Missing ids are logged before the operation check, so a crop marked None
                        // is still logged when it lacks an id.
                        if (string.IsNullOrEmpty(crop?.AmtId))
                        {
                            SyncLog.AddLogEntry("CropRect.AmtId is null or empty - skipped: " + crop.ToString("f"));
                            continue;
                        }

                        if (string.IsNullOrEmpty(crop.AmtPreferredMediaId))
                        {
                            SyncLog.AddLogEntry("CropRect.AmtPreferredMediaId is null or empty - skipped: " + crop.ToString("f"));
                            continue;
                        }

                        if (crop.Operation == OperationType.None || crop.SkipMapping)
                        {
                            continue;
                        }

                        // The crop's AmtId is used as the person's AmtId to fetch that person's
                        // existing media tags.
                        var mediaTags = dataProvider.SyncMediaTagProvider.GetMediaTagsByPersonAmtId(crop.AmtId);

                        // Now, sync media tags for the person
                        var notExist = !mediaTags.Any(x => x.MediaAmtId == crop.AmtPreferredMediaId);
                        // A tag is added when none of this person's tags points at the preferred
                        // media, and updated otherwise, so this loop writes at most one tag per
                        // person and media pair.
                        if (notExist)
                        {
                            dataProvider.SyncMediaTagProvider.AddTag(crop.AmtId, crop.AmtPreferredMediaId,
                                crop.X, crop.Y, crop.Width, crop.Height);
                        }
                        else
                        {
                            dataProvider.SyncMediaTagProvider.UpdateTag(crop.AmtId, crop.AmtPreferredMediaId,
                                crop.X, crop.Y, crop.Width, crop.Height);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Error keeps the exception as caught, which may already be an
                // ImportMappingsException from an inner catch, so the rethrown exception can nest
                // two wraps.
                Error = e;
                throw new ImportMappingsException("Import Mappings", e);
            }
        }
    }
}
