/*
 * Reconciles the identifiers of sync records between the local FTM database and AMT after an
 * upload, and writes the resulting id mappings into the sync tables. The two CheckIf...Exists
 * helpers look up a repository or source's FTM id by its AMT id, compare it with the FTM database
 * and rewrite its Operation and ids to match. CombineMappings copies AMT ids from a returned
 * mapping project onto the uploaded project's added items and reports whether any went unmatched.
 * The Import...Mapping methods store new FTM-to-AMT id pairs through dataProvider, skipping pairs
 * already known; most wrap a provider failure in ImportMappingsException after logging it. The
 * Set...IsTemplateToNull methods, BulkClearIsTeplate and IgnoreUnsupportedMedia update sync-table
 * flags and statuses.
 */
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.NextDB;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using OperationType = FTM.Sync.Data.OperationType;
using Person = FTM.Sync.Data.Person;
using Fact = FTM.Sync.Data.Fact;
using Citation = FTM.Sync.Data.Citation;
using CitationReference = FTM.Sync.Data.CitationReference;
using Artifact = FTM.Sync.Data.Artifact;
using Repository = FTM.Sync.Data.Repository;
using Source = FTM.Sync.Data.Source;

namespace FTM.Sync.Manager
{
    public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// Check Repository is exists in FTM DB and some AMT fix after
        /// </summary>
        private void CheckIfRepositoryExists(Project project, IFtmDatabaseNext ftmDatabase, Repository repo)
        {
            // ClientId and Id are both overwritten with the FTM id looked up from the AMT id, so
            // any incoming ClientId is discarded before the checks below.
            repo.ClientId = GetRepositoryFtmId(repo.AmtId);
            repo.Id = repo.ClientId;

            IDbRepository fromDb = null;
            int numericClientIdFromDb;
            // TryParse leaves numericClientIdFromDb at 0 for a null, empty or non-numeric id, and
            // fromDb then stays null; a parsed 0 or negative value also skips the lookup.
            if (int.TryParse(repo.ClientId, out numericClientIdFromDb))
            {
                fromDb = ftmDatabase.DbRepositoryManager.Get(numericClientIdFromDb);
            }

            // Only records with a positive FTM id that are not self-closing and still carry a
            // pending Added or Modified change are checked against the database here; everything
            // else falls to the else branch.
            if (!repo.IsSelfClosing && numericClientIdFromDb > 0 && repo.Operation != OperationType.Deleted && repo.Operation != OperationType.None)
            {
                if (fromDb == null)
                {
                    // The mapping points at a row the FTM database no longer has, so a
                    // modification cannot be applied and the repository is recreated as new
                    // instead; a record already marked Added keeps that operation.
                    if (repo.Operation == OperationType.Modified)
                    {
                        repo.Operation = OperationType.Added;
                    }
                    // The ids are cleared because they referred to the missing row, and the stale
                    // mapping for this AMT id is removed so a fresh one can be stored later.
                    repo.ClientId = "";
                    repo.Id = "";
                    DeleteRepository(repo.AmtId);
                }
                else
                {
                    // The row exists, so an Added record is already present and needs no action,
                    // while any other pending operation becomes Modified.
                    if (repo.Operation == OperationType.Added)
                    {
                        repo.Operation = OperationType.None;
                    }
                    else
                    {
                        repo.Operation = OperationType.Modified;
                    }
                }
            }
            else
            {
                // Catches records with no usable FTM id (for example an empty lookup result, which
                // parses to 0) that are neither Added nor Deleted, including ones marked None, and
                // turns them into additions. Records with a negative id, or a positive id that
                // were self-closing, None or Deleted, are left unchanged.
                if (repo.Operation != OperationType.Deleted
                    && repo.Operation != OperationType.Added
                    && numericClientIdFromDb == 0)
                {
                    repo.ClientId = "";
                    repo.Id = "";
                    repo.Operation = OperationType.Added;
                    SyncLog.AddLogEntry("Fixing Repository to new with AMTID: " + repo.AmtId);
                }
            }
        }

        /// <summary>
        /// Check Source is exists in FTM DB and some AMT fix after
        /// </summary>
        private void CheckIfSourceExists(Project project, IFtmDatabaseNext ftmDatabase, Source source)
        {
            // Same lookup as for repositories: the FTM id found for the AMT id replaces both
            // ClientId and Id.
            source.ClientId = GetSourceFtmId(source.AmtId);
            source.Id = source.ClientId;

            IDbMasterSource fromDb = null;
            int numericClientIdFromDb;
            // As with repositories, a failed parse leaves the id at 0 and no database lookup is
            // made.
            if (int.TryParse(source.ClientId, out numericClientIdFromDb))
            {
                fromDb = ftmDatabase.DbMasterSourceManager.Get(numericClientIdFromDb);
            }

            // A source qualifies for the database check under the same conditions as a repository:
            // positive id, not self-closing, operation Added or Modified.
            if (!source.IsSelfClosing && numericClientIdFromDb > 0 && source.Operation != OperationType.Deleted && source.Operation != OperationType.None)
            {
                if (fromDb == null)
                {
                    // Unlike the repository case, only a Modified source whose row is missing is
                    // reset; an Added source with a missing row keeps its ids and operation
                    // unchanged.
                    if (source.Operation == OperationType.Modified)
                    {
                        source.ClientId = "";
                        source.Id = "";
                        source.Operation = OperationType.Added;

                        DeleteSource(source.AmtId);
                        // The source's RepositoryId is cleared only when it is set, no repository
                        // in this project has that AMT id, and no FTM id is mapped for it, so the
                        // recreated source does not point at a repository that cannot be resolved.
                        if (!string.IsNullOrEmpty(source.RepositoryId) && project.Repositories.FirstOrDefault(x => x.AmtId == source.RepositoryId) == null && string.IsNullOrEmpty(GetRepositoryFtmId(source.RepositoryId)))
                        {
                            source.RepositoryId = "";
                        }
                    }
                }
                else
                {
                    // With the row present, Added becomes None because nothing remains to add, and
                    // any other pending operation becomes Modified.
                    if (source.Operation == OperationType.Added)
                    {
                        source.Operation = OperationType.None;
                    }
                    else
                    {
                        source.Operation = OperationType.Modified;
                    }
                }
            }
            else
            {
                // Sources with no usable FTM id that are not Added or Deleted become new
                // additions, mirroring the repository fix-up.
                if (source.Operation != OperationType.Deleted
                    && source.Operation != OperationType.Added
                    && numericClientIdFromDb == 0)
                {
                    source.ClientId = "";
                    source.Id = "";
                    source.Operation = OperationType.Added;
                    SyncLog.AddLogEntry("Fixing Source to new with AMTID: " + source.AmtId);
                }
            }
        }

        /// <summary>
        /// Returns false when any argument is null. Otherwise returns true if at least one item
        /// needing an AMT id had no entry with the same ClientId in newMappings, and false when
        /// every such item was matched. amtDownload is only null-checked.
        /// </summary>
        public bool CombineMappings(Project ftmUpload, Project newMappings, Project amtDownload)
        {
            if (ftmUpload == null || newMappings == null || amtDownload == null)
            {
                return false;
            }

            // Set by any unmatched person, fact, weblink, citation reference, artifact reference,
            // repository or source, and never reset once true.
            bool retryImport = false;

            if (ftmUpload.People != null && ftmUpload.People.Count > 0)
            {
                foreach (Person ftmPerson in ftmUpload.People)
                {
                    // Deleted people are skipped entirely, along with their notes, facts,
                    // weblinks, citations and artifacts.
                    if (ftmPerson.Operation == OperationType.Deleted)
                    {
                        continue;
                    }
                    // People are matched between the two projects by ClientId; FirstOrDefault
                    // takes the first match if several share one.
                    var personMapping = newMappings.People.Where(p => p.ClientId == ftmPerson.ClientId).FirstOrDefault();
                    if (personMapping != null)
                    {
                        // The AMT id is copied only for new people or people that have none yet,
                        // so an existing non-empty AMT id on a non-added person is kept.
                        if (ftmPerson.Operation == OperationType.Added || string.IsNullOrEmpty(ftmPerson.AmtId))
                        {
                            ftmPerson.AmtId = personMapping.AmtId;
                        }
                    }
                    else
                    {
                        // Without a person mapping none of the child items can be matched, so the
                        // rest of this person is skipped and a retry is requested.
                        retryImport = true;
                        continue;
                    }
                    // Check Notes
                    if (ftmPerson.Note != null && personMapping.Note != null && ftmPerson.Note.AmtId != personMapping.Note.AmtId)
                    {
                        // When both notes exist and their AMT ids differ, the mapping's AMT id
                        // wins, even when the local note already had a different non-empty id.
                        ftmPerson.Note.AmtId = personMapping.Note.AmtId;
                    }
                    // Check Facts
                    if (ftmPerson.Facts != null && ftmPerson.Facts.Count > 0)
                    {
                        // Only added facts without an AMT id are updated; ToList takes a snapshot
                        // of that filter before the loop assigns AmtId, which would change the
                        // filter result.
                        foreach (Fact ftmFact in ftmPerson.Facts.Where(f => string.IsNullOrEmpty(f.AmtId) && f.Operation == OperationType.Added).ToList())
                        {
                            // Facts are looked up among the mapped person's facts by ClientId, so
                            // the same ClientId under another person is never matched.
                            var factMapping = personMapping.Facts.Where(f => f.ClientId == ftmFact.ClientId).FirstOrDefault();
                            if (factMapping != null)
                            {
                                ftmFact.AmtId = factMapping.AmtId;
                            }
                            else
                            {
                                retryImport = true;
                            }
                        }
                    }

                    // Check Weblinks
                    if (ftmPerson.Weblinks != null && ftmPerson.Weblinks.Count > 0)
                    {
                        foreach (Weblink ftmWeblink in ftmPerson.Weblinks)
                        {
                            // Only added weblinks take their AMT id from the mapping; other
                            // weblinks keep their current id.
                            if (ftmWeblink.Operation == OperationType.Added)
                            {
                                var weblinkMapping = personMapping.Weblinks.Where(w => w.ClientId == ftmWeblink.ClientId).FirstOrDefault();
                                if (weblinkMapping != null)
                                {
                                    ftmWeblink.AmtId = weblinkMapping.AmtId;
                                }
                                else
                                {
                                    retryImport = true;
                                }
                            }
                        }
                    }

                    // Check Citations and References
                    if (ftmPerson.Citations != null && ftmPerson.Citations.Count > 0)
                    {
                        foreach (Citation ftmCitation in ftmPerson.Citations)
                        {
                            if (ftmCitation.Operation != OperationType.Deleted)
                            {
                                var citationMapping = personMapping.Citations.Where(c => c.ClientId == ftmCitation.ClientId).FirstOrDefault();
                                if (citationMapping != null)  // if GID was not saved in FTM before, then AMT id is not updated
                                {
                                    // A non-deleted citation that has no mapping is skipped
                                    // without requesting a retry; when one exists, only an added
                                    // citation receives the mapped AMT id, while its references
                                    // are still processed whatever the citation's operation.
                                    if (ftmCitation.Operation == OperationType.Added)
                                    {
                                        ftmCitation.AmtId = citationMapping.AmtId;
                                    }
                                    // Added references of the citation are matched by ClientId
                                    // against the mapped citation's references, and a missing one
                                    // requests a retry.
                                    foreach (var citationReference in ftmCitation.References)
                                    {
                                        if (citationReference.Operation == OperationType.Added)
                                        {
                                            var citationRefMapping = citationMapping.References.Where(r => r.ClientId == citationReference.ClientId).FirstOrDefault();
                                            if (citationRefMapping != null)
                                            {
                                                citationReference.AmtId = citationRefMapping.AmtId;
                                            }
                                            else
                                            {
                                                retryImport = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Check links for artifact references
                    if (ftmPerson.Artifacts != null && ftmPerson.Artifacts.Count > 0)
                    {
                        foreach (var artifact in ftmPerson.Artifacts)
                        {
                            // Every artifact person reference without an AMT id gets the current
                            // person's AMT id, whatever its operation.
                            if (artifact.PersonReferences?.Count > 0)
                            {
                                foreach (PersonReference t in artifact.PersonReferences)
                                {
                                    if (string.IsNullOrEmpty(t.AmtId))
                                    {
                                        t.AmtId = personMapping.AmtId;
                                    }
                                }
                            }
                            if (artifact.CitationReferences?.Count > 0)
                            {
                                foreach (CitationReference citationReference in artifact.CitationReferences)
                                {
                                    // An added citation reference with no AMT id yet is resolved
                                    // through the person's mapped citations, comparing the
                                    // reference's Id with each citation's ClientId.
                                    if (citationReference.Operation == OperationType.Added && String.IsNullOrEmpty(citationReference.AmtId))
                                    {
                                        var citationMapping = personMapping.Citations.Where(c => c.ClientId == citationReference.Id).FirstOrDefault();
                                        if (citationMapping != null)
                                        {
                                            citationReference.AmtId = citationMapping.AmtId;
                                        }
                                        else
                                        {
                                            retryImport = true;
                                        }
                                    }
                                }
                            }
                            if (artifact.FactReferences?.Count > 0)
                            {
                                foreach (FactReference factReference in artifact.FactReferences)
                                {
                                    // Fact references are resolved the same way, matching the
                                    // reference's Id against the ClientId of the mapped person's
                                    // facts.
                                    if (factReference.Operation == OperationType.Added && String.IsNullOrEmpty(factReference.AmtId))
                                    {
                                        var factMapping = personMapping.Facts.Where(f => f.ClientId == factReference.Id).FirstOrDefault();
                                        if (factMapping != null)  // if GID was not saved in FTM before, then AMT id is not updated
                                        {
                                            factReference.AmtId = factMapping.AmtId;
                                        }
                                        else
                                        {
                                            retryImport = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (ftmUpload.Repositories != null && ftmUpload.Repositories.Count > 0)
            {
                foreach (Repository repo in ftmUpload.Repositories)
                {
                    // Only added repositories are matched by ClientId against
                    // newMappings.Repositories; other repositories keep their ids.
                    if (repo.Operation == OperationType.Added)
                    {
                        var mappedRepo = newMappings.Repositories.Where(r => r.ClientId == repo.ClientId).FirstOrDefault();
                        if (mappedRepo != null)
                        {
                            repo.AmtId = mappedRepo.AmtId;
                        }
                        else
                        {
                            retryImport = true;
                        }
                    }
                }
            }

            if (ftmUpload.Sources != null && ftmUpload.Sources.Count > 0)
            {
                foreach (Source src in ftmUpload.Sources)
                {
                    // Only added sources are matched by ClientId against newMappings.Sources, and
                    // each one without a match requests a retry.
                    if (src.Operation == OperationType.Added)
                    {
                        var mappedSource = newMappings.Sources.Where(s => s.ClientId == src.ClientId).FirstOrDefault();
                        if (mappedSource != null)
                        {
                            src.AmtId = mappedSource.AmtId;
                        }
                        else
                        {
                            retryImport = true;
                        }
                    }
                }
            }

            // Every person, repository and source has been visited by this point, so one unmatched
            // item anywhere yields true.
            return retryImport;
        }

        /// <summary>
        /// Substitutes "0" for a null or empty client id, for example null becomes "0" and "17"
        /// stays "17".
        /// </summary>
        private string CheckClientId(string clientId)
        {
            return (!string.IsNullOrEmpty(clientId) ? clientId : "0");
        }

        public void ImportArtifactMapping(List<Artifact> newArtifacts, DateTime createDate, DateTime updateDate)
        {
            // A null or empty list is a no-op.
            if (newArtifacts == null || newArtifacts.Count == 0)
            {
                return;
            }

            foreach (Artifact media in newArtifacts)
            {
                // Only artifacts that have an AMT id and no FTM id recorded for it are added, so
                // an AMT id that is already mapped is never inserted twice.
                if (!String.IsNullOrEmpty(media.AmtId) && dataProvider.SyncArtifactProvider.GetItemFtmId(media.AmtId) == null)
                {
                    try
                    {
                        long size;
                        // A missing or non-numeric Size leaves size at 0 rather than failing.
                        long.TryParse(media.Size, out size);
                        // int.Parse on Wid throws for a null or non-numeric value; that failure
                        // goes to the catch below like any provider error. A null Date passes
                        // null.
                        dataProvider.SyncArtifactProvider.AddArtifact(media.ClientId, media.AmtId, size, int.Parse(media.Wid), media.Name,
                            media.Date?.Value, media.Description, media.AmtWidth, media.AmtHeight, createDate, updateDate);
                    }
                    catch (Exception e)
                    {
                        SyncLog.AddLogEntry("Artifact adding problem: " + media.ClientId + " / " + media.AmtId);
                        // The first failing artifact is logged with its ids and stops the loop, so
                        // later artifacts in the list are not added.
                        throw new ImportMappingsException("Add (ImportArtifactMapping) Artifact", e);
                    }
                }
            }
        }

        public void ImportRepositoryMapping(Dictionary<string, string> repoGidAMT, DateTime createDate, DateTime updateDate)
        {
            // Keys are FTM repository ids as numeric strings and values are AMT ids; the
            // dictionary itself must not be null.
            foreach (var key in repoGidAMT.Keys)
            {
                // Pairs with an empty AMT id, or whose AMT id already has an FTM repository id
                // other than 0, are skipped.
                if (!String.IsNullOrEmpty(repoGidAMT[key]) && dataProvider.SyncRepositoryProvider.GetRepositoryFtmId(repoGidAMT[key]) == 0)
                {
                    try
                    {
                        // long.Parse throws for a non-numeric key, which ends the import through
                        // the wrapped exception just like a failed insert.
                        dataProvider.SyncRepositoryProvider.AddRepository(long.Parse(key), repoGidAMT[key], createDate, updateDate, (int)OperationType.Added);
                    }
                    catch (Exception e)
                    {
                        SyncLog.AddLogEntry("Repository adding problem: " + key + " / " + repoGidAMT[key]);
                        throw new ImportMappingsException("Add (ImportRepositoryMapping) Repository", e);
                    }
                }
            }
        }

        public void SetRepositoryIsTemplateToNull(List<string> amtIdList)
        {
            // Ids are processed in list order and the first failure is rethrown, so ids after it
            // are not updated.
            foreach (string amtId in amtIdList)
            {
                try
                {
                    // The list must not be null, and each id is passed to the provider as given,
                    // including an empty one.
                    dataProvider.SyncRepositoryProvider.SetIsTemplateToNull(amtId);
                }
                catch (Exception e)
                {
                    SyncLog.AddLogEntry("Repository set IsTemplate to Null problem, amtId: " + amtId);
                    throw new ImportMappingsException("(SetRepositoryIsTemplateToNull) Repository", e);
                }
            }
        }

        public void SetCitationsIsTemplateToNull(List<string> amtIdList)
        {
            foreach (string amtId in amtIdList)
            {
                try
                {
                    dataProvider.SyncCitationProvider.SetIsTemplateToNull(amtId);
                }
                catch (Exception e)
                {
                    SyncLog.AddLogEntry("Citation set IsTemplate to Null problem, amtId: " + amtId);
                    throw new ImportMappingsException("(SetCitationsIsTemplateToNull) Citation", e);
                }
            }
        }

        public void SetSourceIsTemplateToNull(List<string> amtIdList)
        {
            foreach (string amtId in amtIdList)
            {
                try
                {
                    dataProvider.SyncSourceProvider.SetIsTemplateToNull(amtId);
                }
                catch (Exception e)
                {
                    SyncLog.AddLogEntry("Source set IsTemplate to Null problem, amtId: " + amtId);
                    throw new ImportMappingsException("(SetSourceIsTemplateToNull) Source", e);
                }
            }
        }

        public void SetPersonAndFactsIsTemplateToNull(List<string> amtIdList)
        {
            foreach (string amtId in amtIdList)
            {
                try
                {
                    dataProvider.SyncPersonProvider.SetIsTemplateToNull(amtId);

                    // The person's IsTemplate is cleared first; the person's facts are cleared
                    // only when an FTM person id greater than 0 is found for the AMT id.
                    long personFtmId = dataProvider.SyncPersonProvider.GetPersonFtmId(amtId);
                    if (personFtmId > 0)
                    {
                        dataProvider.SyncFactProvider.SetFactIsTemplateToNullByOwner(personFtmId);
                    }
                }
                catch (Exception e)
                {
                    SyncLog.AddLogEntry("Person set IsTemplate to Null problem, amtId: " + amtId);
                    throw new ImportMappingsException("(SetPersonAndFactsIsTemplateToNull) Person", e);
                }
            }
        }

        public void ImportSourceMapping(Dictionary<string, string> sourceGidAMT, DateTime createDate, DateTime updateDate)
        {
            // Mirrors ImportRepositoryMapping: keys are numeric FTM source ids and values AMT ids,
            // an empty value or an existing FTM source id other than 0 skips the pair, and a
            // non-numeric key throws inside the try.
            foreach (var key in sourceGidAMT.Keys)
            {
                if (!String.IsNullOrEmpty(sourceGidAMT[key]) && dataProvider.SyncSourceProvider.GetSourceFtmId(sourceGidAMT[key]) == 0)
                {
                    try
                    {
                        dataProvider.SyncSourceProvider.AddSource(long.Parse(key), sourceGidAMT[key], createDate, updateDate, (int)OperationType.Added);
                    }
                    catch (Exception e)
                    {
                        SyncLog.AddLogEntry("Source adding problem: " + key + " / " + sourceGidAMT[key]);
                        throw new ImportMappingsException("Add (ImportSourceMapping) Source", e);
                    }
                }
            }
        }

        public void ImportCitationsMapping(Dictionary<string, string> personGidAMT, Dictionary<string, string> citationsGidAMT, DateTime createDate, DateTime updateDate)
        {
            // A null or empty person dictionary is tolerated here and skips person import; the
            // citation dictionary below must not be null.
            if ((personGidAMT?.Count ?? 0) > 0)
            {
                foreach (var key in personGidAMT.Keys)
                {
                    long personId;
                    // A person is added only when the key parses to a non-zero long and that FTM
                    // person has no AMT id yet; unparsable keys are skipped silently.
                    if (long.TryParse(key, out personId) && personId != 0 && dataProvider.SyncPersonProvider.GetPersonAmtId(personId) == null)
                    {
                        try
                        {
                            dataProvider.SyncPersonProvider.AddPerson(personId, personGidAMT[key], null, createDate, updateDate, (int)OperationType.Added);
                        }
                        catch (Exception e)
                        {
                            SyncLog.AddLogEntry("Person adding problem: " + key + " / " + personGidAMT[key]);
                            throw new ImportMappingsException("Add (ImportCitationsMapping) Person", e);
                        }
                    }
                }
            }

            // Person mappings are stored before citations, so citations owned by those people can
            // refer to them.
            foreach (var key in citationsGidAMT.Keys)
            {
                if (!String.IsNullOrEmpty(citationsGidAMT[key]))
                {
                    // The pair is looked up from both sides, FTM key to AMT id and AMT id to FTM
                    // id, and added only when neither is known, so neither side is mapped twice.
                    var amtId = dataProvider.SyncCitationProvider.GetItemAmtId(key);
                    var ftmId = dataProvider.SyncCitationProvider.GetItemFtmId(citationsGidAMT[key]);
                    // Check if this mapping already exists
                    if (String.IsNullOrEmpty(amtId) && String.IsNullOrEmpty(ftmId))
                    {
                        // It has to parse for ownwer gid!
                        CitationComposite cc = new CitationComposite();
                        // The citation key is composite; CitationComposite splits it into an owner
                        // id and a citation id, which must both parse as long to be stored.
                        cc.ParseCitation(key);

                        long ownerId, id;
                        // If either part fails to parse, the pair is logged and skipped without
                        // throwing, so the remaining citations still import.
                        if (long.TryParse(cc.OwnerId, out ownerId) && long.TryParse(cc.Id, out id))
                        {
                            try
                            {
                                dataProvider.SyncCitationProvider.AddCitation(key, citationsGidAMT[key], id, ownerId, createDate, updateDate, (int)OperationType.Added);
                            }
                            catch (Exception e)
                            {
                                SyncLog.AddLogEntry("Citation adding problem: " + key + " / " + citationsGidAMT[key]);
                                throw new ImportMappingsException("Add (ImportCitationsMapping) Citation", e);
                            }
                        }
                        else
                        {
                            SyncLog.AddLogEntry("Citation adding problem (Can't parse Key): " + key + " / " + citationsGidAMT[key]);
                        }
                    }
                }
            }
        }

        public void ImportPersonAndFactMapping(Dictionary<string, string> personGidAMT, Dictionary<string, string> factGidAMT, DateTime createDate, DateTime updateDate)
        {
            // Either dictionary may be null; each null one simply skips its part of the import.
            if (personGidAMT != null)
            {
                foreach (var key in personGidAMT.Keys)
                {
                    long personId;
                    // Same person rule as in ImportCitationsMapping: a non-zero numeric key with
                    // no AMT id recorded for it.
                    if (long.TryParse(key, out personId) && personId != 0 && dataProvider.SyncPersonProvider.GetPersonAmtId(personId) == null)
                    {
                        try
                        {
                            dataProvider.SyncPersonProvider.AddPerson(personId, personGidAMT[key], null, createDate, updateDate, (int)OperationType.Added);
                        }
                        catch (Exception e)
                        {
                            SyncLog.AddLogEntry("Person adding problem: " + key + " / " + personGidAMT[key]);
                            throw new ImportMappingsException("Add (ImportPersonAndFactMapping) Person", e);
                        }
                    }
                }
            }

            if (factGidAMT != null)
            {
                foreach (var key in factGidAMT.Keys)
                {
                    // For facts the key is the composite FTM fact id and the value the AMT id;
                    // empty AMT ids are skipped.
                    if (!String.IsNullOrEmpty(factGidAMT[key]))
                    {
                        string amtId = factGidAMT[key];
                        string ftmId = key;

                        try
                        {
                            FactComposite fc = new FactComposite();
                            long ownerId;

                            // A key that FactComposite cannot parse, or whose owner is empty or
                            // not a long, is skipped without logging.
                            if (fc.ParseFact(ftmId) && !String.IsNullOrEmpty(fc.Owner) && long.TryParse(fc.Owner, out ownerId))
                            {
                                // An update of an existing row for this fact id is tried first,
                                // and its result decides whether a new row is needed.
                                bool factUpdated = dataProvider.SyncFactProvider.UpdateFactWithBadFtmId(ftmId, amtId, ownerId, createDate, updateDate);

                                // A new fact mapping is inserted only when nothing was updated and
                                // no AMT id is recorded for this FTM fact id, preventing a
                                // duplicate row.
                                if (!factUpdated && String.IsNullOrEmpty(dataProvider.SyncFactProvider.GetFactAmtId(ftmId)))
                                {
                                    dataProvider.SyncFactProvider.AddFact(ftmId, amtId, ownerId, createDate, updateDate, (int)OperationType.Added);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            SyncLog.AddLogEntry("Person fact adding problem: " + key + "/" + factGidAMT[key]);
                            throw new ImportMappingsException("Add (ImportFactMapping) Fact", e);
                        }
                    }
                }
            }
        }

        public void BulkClearIsTeplate()
        {
            // The five tables are cleared in a fixed order with no error handling, so a failure
            // leaves the tables after it unchanged and propagates to the caller.
            dataProvider.SyncPersonProvider.ClearAllIsTeplate();
            dataProvider.SyncFactProvider.ClearAllIsTeplate();
            dataProvider.SyncRepositoryProvider.ClearAllIsTeplate();
            dataProvider.SyncSourceProvider.ClearAllIsTeplate();
            dataProvider.SyncCitationProvider.ClearAllIsTeplate();
        }

        public void IgnoreUnsupportedMedia(int ftmMediaId)
        {
            // A media id already treated as unsupported is not inserted again.
            if (IsMediaUnsupported(ftmMediaId))
                return;

            try
            {
                // Records the FTM media id with status UploadRejected and empty or null values for
                // the other fields.
                DataProvider.SyncMediaProvider.InsertMedia(string.Empty, MediaStatus.UploadRejected, string.Empty, null, ftmMediaId, null, null);
            }
            catch (Exception e)
            {
                // Unlike the import methods, a failure here is only logged and not rethrown, so
                // the caller continues.
                SyncLog.AddLogEntry(e,"Can't ignore unsupported media");
            }
        }
    }
}
