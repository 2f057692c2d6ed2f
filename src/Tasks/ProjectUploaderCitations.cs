/*
 * Uploads a project's citation changes to the remote tree service in four phases: deletes from a
 * list held by the sync manager, then deletes of citations marked deleted or private, then
 * creates, then modifications. Upload first counts the work to set a progress total, and each
 * phase adds its batch sizes to a running synced count that is passed on to the next phase.
 * Creation takes two requests per batch: the first obtains server Gids, and the paired second
 * request is rewritten with those Gids before it is sent. The writer's index is cleared before
 * each writer-driven phase. A failed response is logged and the loop goes on to the next batch.
 */
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using WebServiceProxies.API3.ServiceProvider;
using Citation = Sync.ATM3.Model.Citation;

namespace FTM.Sync.Manager.Tasks
{
    public class ProjectUploaderCitations
    {
        /// <summary>
        /// Not readonly because Add passes it by ref to the writer's
        /// IncrementUpdateProjectCitations, which may replace it.
        /// </summary>
        private FTM.Sync.Data.Project _project;
        private readonly SyncManager _syncManager;
        private readonly AP3TreesDataWriter _writer;
        public ProjectUploaderCitations(FTM.Sync.Data.Project project, SyncManager syncManager, AP3TreesDataWriter writer)
        {
            _project = project;
            _syncManager = syncManager;
            _writer = writer;
        }


        /// <summary>
        /// numberItemsInRequest sets the batch size only for the two delete phases. The writer
        /// decides the batching for Add and Update.
        /// </summary>
        public void Upload(Dictionary<string, string> sourceGidAMT, Dictionary<string, string> repoGidAMT, int numberItemsInRequest)
        {
            var state = _syncManager.GetCurrentState();
            List<FTM.Sync.Data.Citation> deletedCitationsList = new List<FTM.Sync.Data.Citation>();

            int syncedCitations = 0;
            int createdCitationsCount = 0;
            int updatedCitationsCount = 0;
            // Only people with at least one citation take part in the count.
            foreach (var person in _project.People.Where(x => x.Citations != null && x.Citations.Count() > 0).ToList())
            {
                // A citation is queued for deletion when it is deleted or private and has a
                // non-blank AmtId. Private citations are removed from the remote tree this way.
                List<FTM.Sync.Data.Citation> deletedCitations = person.Citations
                  .Where(x => (x.Operation == OperationType.Deleted || x.IsPrivate == true)
                  && !string.IsNullOrWhiteSpace(x.AmtId)).ToList();

                if (!string.IsNullOrEmpty(person.AmtId))
                {
                    // If any artifact of an already-uploaded person has a changed citation
                    // reference, every citation of that person is counted as updated. For example,
                    // 3 citations, only 1 of them Updated, plus 1 changed reference gives 3.
                    bool hasChangesInArtifactReferences = person.Artifacts.Where(a => a.CitationReferences.FirstOrDefault(cr => cr.Operation != OperationType.Default && cr.Operation != OperationType.Unchanged) != null).Count() > 0;
                    updatedCitationsCount += person.Citations.Where(x => x.Operation == OperationType.Updated || hasChangesInArtifactReferences).Count();
                }
                // Created citations are counted whether or not the person has an AmtId.
                createdCitationsCount += person.Citations.Where(c => c.Operation == OperationType.Created).Count();


                if (deletedCitations != null && deletedCitations.Count > 0)
                {
                    deletedCitationsList.AddRange(deletedCitations);
                }
            }

            // The progress total is deletions plus creates plus updates. Instrumental deletes are
            // not part of it.
            int totalSyncCitations = deletedCitationsList.Count + createdCitationsCount + updatedCitationsCount;

            syncedCitations = 0;
            _syncManager.OnCurrentProgressIsBlock(string.Format(GlobalStrings.SyncCitationsFormatter, syncedCitations, totalSyncCitations), totalSyncCitations);

            // If the manager has no delete maps, null is passed, and InstrumentalDelete treats
            // null as nothing to do.
            InstrumentalDelete(this._syncManager.InstumentalDeleteMaps?.CitationsAtmIds, numberItemsInRequest, state.TreeId);

            // The synced count is threaded through the phases in order, so Update reports progress
            // continuing from where Add stopped.
            syncedCitations = Delete(deletedCitationsList, numberItemsInRequest, totalSyncCitations, syncedCitations, state);

            syncedCitations = Add(sourceGidAMT, totalSyncCitations, syncedCitations);

            Update(sourceGidAMT, totalSyncCitations, syncedCitations);
        }
        /// <summary>
        /// Splits the ids into batches of numberItemsInRequest and sends each one. For example, 5
        /// ids with a batch size of 2 send requests of 2, 2 and 1. Progress is not reported here.
        /// </summary>
        private void InstrumentalDelete(List<string> engineeringDeleteIds, int numberItemsInRequest, long treeId)
        {
            if (engineeringDeleteIds == null || engineeringDeleteIds.Any() == false)
            {
                return;
            }

            List<API3UpdateContainerRequest> deleteRequests = new List<API3UpdateContainerRequest>();
            var request = new API3UpdateContainerRequest
            {
                Container = new Container
                {
                    Citations = new List<Citation>()
                }
            };
            int index = 0;
            // Each id becomes a citation Gid. "9000" is passed the same way as in Delete.
            foreach (var citationAmtId in engineeringDeleteIds)
            {
                var citation = new Citation()
                {
                    Us = EntityBase.UsEnum.Delete,
                    Gid = GidHelper.GenerateGID(citationAmtId, "9000", treeId.ToString())
                };

                request.Container.Citations.Add(citation);
                index++;
                // index is at least 1 when checked, so a batch size of 0 or less never closes a
                // batch, and every id goes into one request.
                if (index == numberItemsInRequest)
                {
                    deleteRequests.Add(request);
                    index = 0;
                    request = new API3UpdateContainerRequest
                    {
                        Container = new Container
                        {
                            Citations = new List<Citation>()
                        }
                    };
                }
            }
            // Sends the last partial batch, and sends nothing for an exact multiple.
            if (request.Container.Citations.Count > 0)
            {
                deleteRequests.Add(request);
            }

            foreach (var deleteRequest in deleteRequests)
            {
                var controller = new UpdateContainerProvider(deleteRequest);
                var response = controller.SendRequest();

                // Failures are only logged. There is no retry, and the remaining batches are still
                // sent.
                if (response == null || response.Errors?.Any() == true)
                {
                    Log(deleteRequest, response, "Error instrumental deleting Citation");
                }

            }
        }
        /// <summary>
        /// Uses the same batching as InstrumentalDelete, building Gids from each local citation's
        /// AmtId, and returns the updated synced count.
        /// </summary>
        private int Delete(List<FTM.Sync.Data.Citation> deletedCitationsList, int numberItemsInRequest, int totalSyncCitations, int syncedCitations, FtmSyncState state)
        {
            List<API3UpdateContainerRequest> updates = new List<API3UpdateContainerRequest>();
            var request = new API3UpdateContainerRequest { Container = new Container { Citations = new List<Citation> { } } };
            int index = 0;
            foreach (var citation in deletedCitationsList)
            {
                var deletedCitation = new Citation
                {
                    Us = EntityBase.UsEnum.Delete,
                    Gid = GidHelper.GenerateGID(citation.AmtId, "9000", state.TreeId.ToString())
                };
                request.Container.Citations.Add(deletedCitation);
                index++;
                if (index == numberItemsInRequest)
                {
                    updates.Add(request);
                    index = 0;
                    request = new API3UpdateContainerRequest { Container = new Container { Citations = new List<Citation> { } } };
                }
            }
            if (request.Container.Citations.Count > 0)
            {
                updates.Add(request);
            }

            foreach (var update in updates)
            {
                var controller = new UpdateContainerProvider(update);
                // Progress is advanced before the request is sent, so it counts batches attempted,
                // not batches that succeeded.
                syncedCitations += update.Container.Citations.Count;
                string text = string.Format(GlobalStrings.SyncCitationsFormatter, syncedCitations, totalSyncCitations);
                _syncManager.OnCurrentProgressChanged(text, syncedCitations);

                var response = controller.SendRequest();

                if (response == null || response.Errors?.Any() == true)
                {
                    Log(update, response, "Error delete Citation");
                }
            }
            return syncedCitations;
        }
        private int Add(Dictionary<string, string> sourceGidAMT, int totalSyncCitations, int syncedCitations)
        {
            // Filled by the writer. Maps the identifier inside each stage-one Gid to the key under
            // which the server-assigned identifier is recorded in newSyncIDs.
            Dictionary<string, string> newFTM2SyncData = new Dictionary<string, string>();
            Dictionary<string, string> update = new Dictionary<string, string>();
            Dictionary<string, string> newSyncIDs = new Dictionary<string, string>();

            // Resets the writer's position so IncrementCreatePersonCitations starts from the
            // beginning. Each call returns the next pair until null or an invalid pair.
            _writer.ClearIndex();
            string ftmSyncId = _syncManager.GetSettings()?.FTMSyncID;
            List<PairAPI3ContainerRequest> pairs = new List<PairAPI3ContainerRequest>();

            PairAPI3ContainerRequest pair = _writer.IncrementCreatePersonCitations(_project.People, sourceGidAMT, newFTM2SyncData, update, ftmSyncId);

            // All pairs are built before any is sent, so the writer has filled newFTM2SyncData and
            // update completely before responses arrive.
            while (pair != null && pair.IsValid)
            {
                pairs.Add(pair);
                pair = _writer.IncrementCreatePersonCitations(_project.People, sourceGidAMT, newFTM2SyncData, update, ftmSyncId);
            }

            foreach (var item in pairs)
            {
                var controller = new UpdateContainerProvider(item.Dummy);
                syncedCitations += item.Dummy.Container.Citations.Count;
                string text = string.Format(GlobalStrings.SyncCitationsFormatter, syncedCitations, totalSyncCitations);
                _syncManager.OnCurrentProgressChanged(text, syncedCitations);
                var response = controller.SendRequest();

                if (response == null || response.Errors?.Any() == true)
                {
                    Log(item.Dummy, response, "Error add Citation (Stage #1)");
                }

                // The GidMap is used even when an error was logged above. Without a map, the
                // second stage is skipped for this pair.
                var mapping = response?.AddCitationsResponse?.GidMap;
                if (mapping != null)
                {
                    foreach (var match in mapping)
                    {
                        // Map keys are Gid strings, so each one is wrapped in a Gid to extract its
                        // identifier.
                        var extractAmtId = GidHelper.GetIdentifier(new Gid(match.Key, null));
                        if (newFTM2SyncData.ContainsKey(extractAmtId))
                        {
                            // Dictionary.Add throws if the same key is mapped a second time,
                            // including across pairs, because newSyncIDs is shared by the whole
                            // loop.
                            newSyncIDs.Add(newFTM2SyncData[extractAmtId], GidHelper.GetIdentifier(match.Value));
                        }
                    }
                    // Called after every pair with the cumulative newSyncIDs and update
                    // dictionaries.
                    _syncManager.ImportCitationsMapping(update, newSyncIDs, DateTime.Now.ToUniversalTime(), DateTime.Now.ToUniversalTime());

                    var ids = new List<string>();
                    // Replaces each citation's Gid in the second-stage request with the
                    // server-assigned one. Citations absent from the map keep their Gid and are
                    // not added to ids.
                    foreach (var citation in item.Actual.Container.Citations)
                    {
                        if (mapping.ContainsKey(citation.Gid.V))
                        {
                            citation.Gid = mapping[citation.Gid.V];

                            var id = GidHelper.GetIdentifier(citation.Gid);
                            ids.Add(id);
                        }
                    }

                    var secondController = new UpdateContainerProvider(item.Actual);
                    var secondResponse = secondController.SendRequest();
                    if (secondResponse == null || secondResponse.Errors?.Any() == true)
                    {
                        Log(item.Actual, secondResponse, "Error add Citation (Stage #2)");
                        // On a stage-two failure, the template flag stays set for this pair's ids.
                        continue;
                    }
                    else
                    {
                        _syncManager.SetCitationsIsTemplateToNull(ids);
                    }
                }
            }

            // Built after all creates so that fact-to-citation links can use newSyncIDs. The
            // results are stored on the writer.
            var FactToCitations = new Dictionary<string, List<Tuple<string, string, int>>>();
            var FactToCitationsDeleted = new Dictionary<string, List<string>>();

            _writer.IncrementUpdateProjectCitations(ref _project, ref FactToCitations, ref FactToCitationsDeleted, newSyncIDs);
            _writer.FactToCitations = FactToCitations;
            _writer.FactToCitationsDeleted = FactToCitationsDeleted;

            _writer.RemoveFromEmptyNames(update);

            return syncedCitations;
        }
        /// <summary>
        /// Sends each batch that ModifyPersonCitations yields until it returns null. After each
        /// successful send, clears the template flag for the identifiers in that batch's Gids.
        /// </summary>
        private void Update(Dictionary<string, string> sourceGidAMT, int totalSyncCitations, int syncedCitations)
        {
            _writer.ClearIndex();
            for (API3UpdateContainerRequest item = _writer.ModifyPersonCitations(_project.People, sourceGidAMT); item != null; item = _writer.ModifyPersonCitations(_project.People, sourceGidAMT))
            {
                var controller = new UpdateContainerProvider(item);
                // As in Delete, progress counts the batch before the send result is known.
                syncedCitations += item.Container.Citations.Count;
                string text = string.Format(GlobalStrings.SyncCitationsFormatter, syncedCitations, totalSyncCitations);
                _syncManager.OnCurrentProgressChanged(text, syncedCitations);
                var response = controller.SendRequest();

                if (response == null || response.Errors?.Any() == true)
                {
                    Log(item, response, "Error update Citation");
                    continue;
                }

                List<string> amtIds = GetAmtIdsUpdated(item.Container?.Citations);
                _syncManager.SetCitationsIsTemplateToNull(amtIds);
            }
        }

        /// <summary>
        /// Extracts the identifier from each citation Gid. A null list gives an empty list.
        /// </summary>
        private List<string> GetAmtIdsUpdated(List<Citation> citations)
        {
            List<string> ids = new List<string>();
            if (citations != null)
            {
                foreach (var c in citations)
                {
                    ids.Add(GidHelper.GetIdentifier(c.Gid));
                }
            }

            return ids;
        }
        /// <summary>
        /// Writes the request and the response as two entries that share one Guid, so they can be
        /// matched in the log. A null request or response is logged as empty text.
        /// </summary>
        private void Log(UpdateContainerRequest request, UpdateContainerResponse response, string message)
        {
            var guid = Guid.NewGuid();
            SyncLog.AddLogEntry($"{guid} {message}: {request?.ToJson() ?? string.Empty}", null);
            SyncLog.AddLogEntry($"{guid} {message}: {response?.ToJson() ?? string.Empty}", null);
        }
    }
}
