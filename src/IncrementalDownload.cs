/*
 * Runs an incremental download of an online tree into the local project. BeginDownload settles the
 * sync id and opens a sync session. DownloadChanges fetches changes through a
 * DownloadChangesTreeServiceProvider, reads them into projectData, and adds delete markers for
 * items that exist locally but are gone online; EndDownload then writes projectData to a delta
 * file. The online-id sets and new-item dictionaries are filled from the reader in DownloadChanges
 * and must be filled before ProcessDeletedItems reads them. Provider progress events are turned
 * into status text on syncManager.
 */
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Shared;
using FTM.Sync.Shared.API3;
using MyFamily.Shared.Interfaces;
using Sync.ATM3;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using WebServiceProxies.API3.Exception;
using WebServiceProxies.API3.ServiceProvider;
using FTM.Services;
using MediaTag = FTM.Data.DF.Sync.DataObjects.MediaTag;
using StoredCitationReference = FTM.Data.DF.Sync.DataObjects.CitationReference;
using Person = FTM.Sync.Data.Person;
using Citation = FTM.Sync.Data.Citation;

namespace FTM.Sync.Manager
{
	/// <summary>
	///             Represents Incremental Download
	/// </summary>
	internal class IncrementalDownload : ProjectDownload
	{
		#region Private Fields

		/// <summary>
		/// Tree attributes passed to the constructor; when not null, BeginDownload uses them to
		/// look up this machine's sync record.
		/// </summary>
		private MemberTreeAttributes _treeInfo;
		/// <summary>
		/// AmtIds of facts the reader saw online; a stored fact whose AmtId is absent here (and not
		/// new) gets a delete marker.
		/// </summary>
		private readonly HashSet<string> onlineFacts = new HashSet<string>();
		private readonly HashSet<string> onlineRelations = new HashSet<string>();
		/// <summary>
		/// AmtIds of citation references seen online; stored references missing here are marked for
		/// deletion under their citation.
		/// </summary>
		private readonly HashSet<string> onlineCitationReferences = new HashSet<string>();
		/// <summary>
		/// Keys of media tags seen online, in the form PersonAmtId + "_" + MediaAmtId, matching the
		/// keys built in ProcessDeletedItems.
		/// </summary>
		private readonly HashSet<string> onlineCrops = new HashSet<string>();
		/// <summary>
		/// Facts the reader flagged as new, keyed by AmtId; if such a key already exists in the
		/// local sync table, ProcessDeletedItems turns that fact's Operation into Modify.
		/// </summary>
		private readonly Dictionary<string, Fact> _newFacts = new Dictionary<string, Fact>();
		private readonly Dictionary<string, Relationship> _newRelations = new Dictionary<string, Relationship>();

		/// <summary>
		/// Latest total reported by the provider; it is the "of N" figure in the person, citation,
		/// source and repository status texts.
		/// </summary>
		private int currentTotalCount;
		private int _alreadyDownloadedCount = 0;
		/// <summary>
		/// Becomes true once a non-zero people total is known, which switches person progress from
		/// the indefinite formatter to the "count of total" formatter.
		/// </summary>
		private bool _peopleChangesLoaded = false;

		private IDataService _dataService;
		/// <summary>
		/// Media ids handed to the provider as AmtOfMediasToDownloadInfo; may be null.
		/// </summary>
		private List<string> _mediasAmtIds;
		/// <summary>
		/// Holds the provider only while its request and error checks run, so
		/// SyncManager_SyncCanceled can cancel it; cleared to null afterwards.
		/// </summary>
		private DownloadChangesTreeServiceProvider _serviceProviderAPI3;
		/// <summary>
		/// Last percentage sent by ReportAnalyzeChanges; progress is only raised when a new value
		/// exceeds it.
		/// </summary>
		private int _currentChangePercent;
		private long _totalChangeAnalyzeItems;
		#endregion

		#region Internal Methods

		/// <summary>
		/// All arguments are optional; the task type is fixed to IncrementalDownload so later
		/// stages and listeners treat this as an incremental run.
		/// </summary>
		internal IncrementalDownload(MemberTreeAttributes treeInfo, string ftmTreeName = null, IDataService dataService = null, List<string> amtIds = null) : base()
		{
			_treeInfo = treeInfo;

			ProjectName = ftmTreeName;

			_dataService = dataService;
			syncState.TaskType = SyncType.IncrementalDownload;
			_mediasAmtIds = amtIds;
		}

		#endregion

		#region Protected Methods


		/// <summary>
		/// Decides the sync id, opens the sync session and records the start before OnSyncStarted
		/// fires, so listeners see a FileId and start time.
		/// </summary>
		protected override void BeginDownload()
		{
			Guid syncId = syncState.SyncId;

			if (_treeInfo != null)
			{
				SyncAttributes syncAttributes = syncManager.GetSyncRecordForMachine(_treeInfo, false);
				Guid newSyncId = syncAttributes != null ? syncAttributes.SyncId : Guid.Empty;
				// The machine's stored sync id replaces the current one only when it is non-empty
				// and different; an empty or missing record keeps the existing id.
				if (newSyncId != syncId && newSyncId != Guid.Empty)
				{
					syncId = newSyncId;
					syncState.SyncId = syncId;
				}
			}

			downloadState = DownloadState.Begin;

			// The setting chooses between a full and a normal incremental session; both return the
			// FileId that later steps use.
			if (FTM.Shared.Settings.Default.SyncDoFullIncrementalSync)
			{
				syncState.FileId = syncManager.BeginFullIncrementalSync(syncId, ProjectName);
			}
			else
			{
				syncState.FileId = syncManager.BeginIncrementalSync(syncId, ProjectName);
			}

			syncState.SyncStart = DateTime.Now;
			syncManager.OnSyncStarted(syncState);
		}

		/// <summary>
		///         Checks Online tree attributes about modifications
		/// </summary>
		/// <param name="currentState"></param>
		/// <param name="lastTreeAttributes"></param>
		/// <returns></returns>
		private bool TreeHasOnlineChanges(FtmSyncState currentState, MemberTreeAttributes lastTreeAttributes)
		{
			// Any date at or before 1970-01-01 counts as unset, and an unset date on either side
			// forces a download.
			DateTime nullDateTime = new DateTime(1970, 1, 1);

			if (currentState == null || currentState.TreeModified <= nullDateTime)
			{
				return true;
			}

			if (lastTreeAttributes == null || lastTreeAttributes.DateModified <= nullDateTime)
			{
				return true;
			}

			// Both dates are cut to whole seconds first, so 10:00:05.9 online against 10:00:05.1
			// stored compares equal and reports no changes.
			if ((GetTrimSecondsTicks(lastTreeAttributes.DateModified) <= GetTrimSecondsTicks(currentState.TreeModified)))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Builds the set of distinct person AmtIds tagged in a media item from the local media
		/// tags; a null or empty id gives an empty set.
		/// </summary>
		private HashSet<string> GetPersonsAssociatedWithMedia(string amtMediaID)
		{
			HashSet<string> result = new HashSet<string>();
			if (!string.IsNullOrEmpty(amtMediaID))
			{
				var cropRects = syncManager.Provider.SyncMediaTagProvider.GetMediaTagsByMediaAmtId(amtMediaID);
				foreach (var cropRect in cropRects)
				{
					if (!result.Contains(cropRect.PersonAmtId))
					{
						result.Add(cropRect.PersonAmtId);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Does nothing unless the tree id is positive and TreeHasOnlineChanges reports a change;
		/// in that case projectData is left as it was.
		/// </summary>
		protected override void DownloadChanges()
		{
			FtmSyncState currentState = syncState;

			bool treeHasOnlineChanges = TreeHasOnlineChanges(currentState, syncManager.LastTreeAttributes);

			if (currentState.TreeId > 0 && treeHasOnlineChanges)
			{
				MemberTreeAttributes curTreeAttributes = syncManager.GetTreeAttributes(currentState.TreeId);
				// A missing "before" snapshot is only logged; the later concurrent-change check
				// then has nothing to compare and is skipped.
				if (curTreeAttributes == null)
				{
					SyncLog.AddLogEntry($"Can't get Tree Attributes before Update by tree {currentState.TreeId}");
				}

				// Change Download State
				downloadState = DownloadState.Process;
				syncManager.OnDownloadStarting(syncState);

				// Lets a cancel on syncManager reach the provider while the request runs; the
				// handler is removed again in the finally block.
				syncManager.SyncCanceled += SyncManager_SyncCanceled;

				_serviceProviderAPI3 = new DownloadChangesTreeServiceProvider(currentState.TreeId, currentState?.TreeModified);
				_serviceProviderAPI3.AmtOfMediasToDownloadInfo = _mediasAmtIds;

				API3DownloadTreeResponse downloadTreeResponse  = null;
				// Handlers are attached just before SendRequest and detached in finally, so the
				// provider holds no references to this instance even if the request throws.
				try
				{
					_serviceProviderAPI3.OnPeopleChangesLoaded += OnPeopleChangesLoaded;
					_serviceProviderAPI3.OnChangeMaxStepsCount += OnChangeMaxStepsCount;
					_serviceProviderAPI3.OnPersonsDonwload += OnPersonsDownload;
					_serviceProviderAPI3.OnCitationsDownload += OnCitationsDownload;
					_serviceProviderAPI3.OnSourcesDownload += OnSourcesDownload;
					_serviceProviderAPI3.OnRepositoriesDownload += OnRepositoriesDownload;
					_serviceProviderAPI3.OnMediaDownload += OnMediaDownload;
					_serviceProviderAPI3.OnIndefiniteProcessStarted += OnIndefiniteProcessStarted;

					// Lets the provider ask which people are tagged in a given media item,
					// answered from local media tags.
					_serviceProviderAPI3.GetAssosiatedWithMediaPersons = (x) => GetPersonsAssociatedWithMedia(x);
					downloadTreeResponse =_serviceProviderAPI3.SendRequest();
				}
				finally
				{
					_serviceProviderAPI3.OnPeopleChangesLoaded -= OnPeopleChangesLoaded;
					_serviceProviderAPI3.OnChangeMaxStepsCount -= OnChangeMaxStepsCount;
					_serviceProviderAPI3.OnPersonsDonwload -= OnPersonsDownload;
					_serviceProviderAPI3.OnCitationsDownload -= OnCitationsDownload;
					_serviceProviderAPI3.OnSourcesDownload -= OnSourcesDownload;
					_serviceProviderAPI3.OnRepositoriesDownload -= OnRepositoriesDownload;
					_serviceProviderAPI3.OnMediaDownload -= OnMediaDownload;
					_serviceProviderAPI3.OnIndefiniteProcessStarted -= OnIndefiniteProcessStarted;

					_serviceProviderAPI3.GetAssosiatedWithMediaPersons = null;

					syncManager.SyncCanceled -= SyncManager_SyncCanceled;
				}
				// A null syncManager or an aborted or cancelled sync ends the method quietly,
				// before any error checks and without filling projectData.
				if (syncManager?.IncrementalSyncHasBeenAbortedOrCancelled ?? true)
					return;

				// A null provider or reported errors always throw: a RestServiceProviderException
				// is rethrown as is, and for an AggregateException the first such inner exception
				// is thrown; anything else becomes a generic ApplicationException.
				if (_serviceProviderAPI3?.HasErrors ?? true)
				{
					if (_serviceProviderAPI3?.DownloadException is RestServiceProviderException)
					{
						throw _serviceProviderAPI3.DownloadException;
					}
					else if (_serviceProviderAPI3?.DownloadException is AggregateException && ((AggregateException)_serviceProviderAPI3.DownloadException).InnerExceptions?.OfType<RestServiceProviderException>()?.Any() == true)
					{
						throw ((AggregateException)_serviceProviderAPI3.DownloadException).InnerExceptions.OfType<RestServiceProviderException>().First();
					}
					throw new ApplicationException("Download changes with errors. Please retry again");
				}

				// The failed link maps are used twice: the reader skips those items and
				// RemoveFromSyncBase deletes their local records.
				Dictionary<Gid, List<Gid>> failedCitations = _serviceProviderAPI3.FailedCitationsLinks;
				Dictionary<Gid, List<Tuple<Gid, Gid>>> failedSources = _serviceProviderAPI3.FailedSourcesLinks;
				Dictionary<Gid, List<Gid>> failedRepos = _serviceProviderAPI3.FailedRepositoryLinks;


				// Reads the attributes again, with one retry on null, to detect edits made online
				// while the download ran.
				MemberTreeAttributes treeAttributesAfter = syncManager.GetTreeAttributes(currentState.TreeId);
				if (treeAttributesAfter == null)
				{
					SyncLog.AddLogEntry($"Can't get Tree Attributes after Update by tree {currentState.TreeId}");
					treeAttributesAfter = syncManager.GetTreeAttributes(currentState.TreeId);
				}
				if (curTreeAttributes != null && treeAttributesAfter != null)
				{
					// Exact tick comparison: any change in DateModified between the two reads
					// means the downloaded data may be inconsistent, so the sync is flagged for
					// retry without an error report, and then the method throws.
					if (curTreeAttributes.DateModified.Ticks != treeAttributesAfter.DateModified.Ticks)
					{
						if (syncManager.SyncErrorHandler != null)
						{
							syncManager.SyncErrorHandler.ShouldSendErrorReport = false;
							syncManager.SyncErrorHandler.ShouldRetrySync = true;
						}
						throw new ApplicationException("Tree have been modified while getting info. Please retry again");
					}
				}

				// From here on a cancel no longer reaches the provider, because
				// SyncManager_SyncCanceled finds null.
				_serviceProviderAPI3 = null;

				//Recover
				IncrementalRecover recover = new IncrementalRecover(syncManager, _dataService); // perform recovering
				// Recovery runs on the raw response before it is read, and its result is stored on
				// syncManager as InstumentalDeleteMaps.
				syncManager.InstumentalDeleteMaps = recover.Recovering(downloadTreeResponse);

				IProvideData apiProvider = ProvideDataCreator.Create(downloadTreeResponse);

				// Clears state left by an earlier run before the reader fills it again.
				onlineFacts.Clear();
				onlineRelations.Clear();
				onlineCrops.Clear();
				_newFacts.Clear();
				_newRelations.Clear();

				downloadState = DownloadState.Download;
				// The reader is told which items failed, the last known modification ticks, and
				// how to get media width and height from stored artifacts; the callback returns
				// null when no local artifact has that AmtId.
				AP3TreesDataReader reader = new AP3TreesDataReader(currentState.TreeId, SchemaType.Aurora);
				reader.SetFailedItems(failedCitations, failedSources, failedRepos);
				reader.SetLastUpdateDateTime(currentState.TreeModified.Ticks);
				reader.SetGetMediaWidthHeightByAmtID(mediasAmtId => {
					Artifact artifact = syncManager.GetArtifactByAmtId(mediasAmtId);
					if (artifact != null)
						return new Tuple<long?, long?>(artifact.AmtWidth, artifact.AmtHeight);
					else
						return null;
				});

				projectData = reader.ReadProject(apiProvider);

				// Marks the project data as coming from the online tree.
				projectData.FromAmt = true;

				// Falls back in order: attributes after the download, attributes before it, the
				// last known attributes, and finally the stored sync attributes for the tree.
				DateTime? lastTreeModDate = (
					treeAttributesAfter ?? curTreeAttributes ?? syncManager.LastTreeAttributes
				)?.DateModified ?? syncManager.GetSyncAttributes(currentState.TreeId)?.DateModified;

				// With no date at all the sync is flagged for retry without a report, and the
				// error is wrapped as a RestServiceProviderException.
				if (lastTreeModDate == null)
				{
					SyncLog.AddLogEntry($"IncrementalDownload.DownloadChanges : Can't get Last Tree modification Date");
					if (syncManager.SyncErrorHandler != null)
					{
						syncManager.SyncErrorHandler.ShouldSendErrorReport = false;
						syncManager.SyncErrorHandler.ShouldRetrySync = true;
					}
					throw new RestServiceProviderException(new ApplicationException("Tree have been unavailable while getting info. Please retry again"));
				}

				projectData.ProjectModificationDate = lastTreeModDate.Value;

				projectData.Statistics = new Statistics();
				// NumPeopleInTree is the tree-wide total from the response, not the number of
				// people downloaded.
				projectData.Statistics.NumPeopleInTree = downloadTreeResponse.TotalPersonsCount;

				syncManager.OnCurrentProgressIsBlock(GlobalStrings.AnalyzingOnlineChanges, 100);
				_currentChangePercent = 0;
				// The item count is set to the people downloaded so far. ProcessDeletedItems
				// resets it after it adds the deleted people.
				_totalChangeAnalyzeItems = projectData.People.Count;

				//Analize Phase
				syncManager.OnCurrentProgressIsMargee(GlobalStrings.AnalyzingOnlineChanges);
				// Copies the reader's online-id sets and new-item maps into fields so
				// ProcessDeletedItems can check local records against them.
				onlineCitationReferences.Clear();
				onlineCitationReferences.UnionWith(reader.GetonlineCitationReferences());
				onlineFacts.Clear();
				onlineFacts.UnionWith(reader.GetonlineFacts());
				_newFacts.Clear();
				// Dictionary.Add throws on a repeated key, so the reader's new facts and relations
				// must have distinct AmtIds.
				reader.Get_newFacts().ToList().ForEach(x => _newFacts.Add(x.Key, x.Value));
				onlineRelations.Clear();
				onlineRelations.UnionWith(reader.GetonlineRelations());
				_newRelations.Clear();
				reader.Get_newRelations().ToList().ForEach(x => _newRelations.Add(x.Key, x.Value));
				onlineCrops.Clear();
				onlineCrops.UnionWith(reader.GetonlineCrops());

				// Local records of failed citations, sources and repositories are deleted before
				// deletions are worked out.
				RemoveFromSyncBase(failedCitations, failedSources, failedRepos);

				// Must run before ProcessCropRects: it adds delete crop rects and delete-marked
				// artifacts that ProcessCropRects then sees.
				ProcessDeletedItems(downloadTreeResponse);



				// Crop rects added as deletions above still reach the final step of
				// ProcessCropRects, which marks their downloaded people as modified.
				ProcessCropRects();



				// The new-item maps are only needed during analysis and are emptied afterwards.
				_newFacts.Clear();
				_newRelations.Clear();
			}
		}

		/// <summary>
		/// For each failed item only the dictionary key is used: its identifier picks the local
		/// record to delete, and the listed values are ignored.
		/// </summary>
		private void RemoveFromSyncBase(Dictionary<Gid, List<Gid>> failedCitations, Dictionary<Gid, List<Tuple<Gid, Gid>>> failedSources, Dictionary<Gid, List<Gid>> failedRepos)
		{
			//Gid':[Gid', Gid', Gid']
			foreach (var item in failedCitations)
			{
				// Exceptions are caught per item, so one failed delete does not stop the rest of
				// the loop.
				try
				{
					string id = GidHelper.GetIdentifier(item.Key);
					if (!string.IsNullOrEmpty(id))
					{
						syncManager.DeleteCitation(id);
					}
				}
				catch { }
			}

			//Gid':[(CitationGid, UserCitationGid)', (CitationGid, UserCitationGid)']
			foreach (var item in failedSources)
			{
				try
				{
					string id = GidHelper.GetIdentifier(item.Key);
					if (!string.IsNullOrEmpty(id))
					{
						syncManager.DeleteSource(id);
					}
				}
				catch { }
			}

			//Gid':[Gid', Gid', Gid']
			foreach (var item in failedRepos)
			{
				try
				{
					string id = GidHelper.GetIdentifier(item.Key);
					if (!string.IsNullOrEmpty(id))
					{
						syncManager.DeleteRepository(id);
					}
				}
				catch { }
			}
		}

		private void SyncManager_SyncCanceled(object sender, EventArgs e)
		{
			// Safe to call after the request, since the field is null by then and the call is
			// skipped.
			_serviceProviderAPI3?.Cancel();
		}

		/// <summary>
		/// Converts an item index to a whole percentage and reports it only when it rises; with 250
		/// items, index 5 gives 500 / 250 = 2 percent. No total, no report.
		/// </summary>
		private void ReportAnalyzeChanges(int currentItem)
		{
			if (_totalChangeAnalyzeItems > 0)
			{
				var percent = (int)((currentItem * 100) / _totalChangeAnalyzeItems);
				if (percent > _currentChangePercent)
				{
					_currentChangePercent = percent;
					syncManager.OnCurrentProgressChanged(GlobalStrings.AnalyzingOnlineChanges, _currentChangePercent);
				}
			}
		}

		private void OnChangeMaxStepsCount(int count)
		{
			currentTotalCount = count;
		}

		/// <summary>
		/// A zero count is ignored, so the indefinite people text stays in use until a real total
		/// arrives.
		/// </summary>
		private void OnPeopleChangesLoaded(int count)
		{
			if (count == 0)
				return;

			currentTotalCount = count;
			string itemType = count > 1 ? GlobalStrings.PeopleStringSmall : GlobalStrings.PersonStringSmall;
			string statusText = string.Format(GlobalStrings.DownloadPersonsFormatter, _alreadyDownloadedCount, currentTotalCount, itemType);
			_peopleChangesLoaded = true;
			syncManager.OnCurrentProgressChanged(statusText);
		}
		/// <summary>
		/// The singular word is used for counts of 0 or 1 and the plural from 2 up; the count is
		/// also passed as the progress value.
		/// </summary>
		private void OnPersonsDownload(int count)
		{
			string itemType = count > 1 ? GlobalStrings.PeopleStringSmall : GlobalStrings.PersonStringSmall;

			_alreadyDownloadedCount = count;
			string statusText = _peopleChangesLoaded ? 
				string.Format(GlobalStrings.DownloadPersonsFormatter, count, currentTotalCount, itemType) : 
				string.Format(GlobalStrings.DownloadPeopleIndefiniteAmountFormatter, count, itemType);

			syncManager.OnCurrentProgressChanged(statusText, _alreadyDownloadedCount);
		}
		/// <summary>
		/// Citations, sources and repositories share currentTotalCount as their total, whatever the
		/// provider last reported.
		/// </summary>
		private void OnCitationsDownload(int count)
		{
			syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.DownloadCitationsFormatter, count, currentTotalCount));
		}
		private void OnSourcesDownload(int count)
		{
			syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.DownloadSourcesFormatter, count, currentTotalCount));
		}
		private void OnRepositoriesDownload(int count)
		{
			syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.DownloadRepositoriesFormatter, count, currentTotalCount));
		}
		private void OnMediaDownload(int count)
		{
			syncManager.OnCurrentProgressChanged(string.Format(GlobalStrings.DownloadMediasIndefiniteFormatter, count));
		}
		private void OnIndefiniteProcessStarted(string progressText)
		{
			syncManager.OnCurrentProgressIsMargee(progressText);
		}


		/// <summary>
		/// Integer division drops the sub-second part: 12,345,678 ticks / 10,000,000 = 1, times
		/// 10,000,000 gives 10,000,000.
		/// </summary>
		private long GetTrimSecondsTicks(DateTime dateTime)
		{
			return dateTime.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond;
		}

		/// <summary>
		/// Decides operations for downloaded crop rects by comparing stored and downloaded
		/// artifacts; ToDictionary throws on a repeated or null AmtId, so each list needs unique
		/// keys.
		/// </summary>
		private void ProcessCropRects()
		{
			var storedArtifacts = syncManager.GetArtifacts().ToDictionary(art => art.AmtId);
			var downloadedArtifacts = projectData.Artifacts.ToDictionary(art => art.AmtId);
			var downloadedPeople = projectData.People.ToDictionary(p => p.AmtId);
			foreach (var crop in projectData.CropRects)
			{
				// For a non-delete crop whose media exists locally and was downloaded as
				// non-deleted and identical, the artifact becomes None, so it is not re-applied,
				// and the crop becomes Modify if a local tag for that person exists or Add if not.
				// Other cases keep the crop's operation as it is.
				if (crop.Operation != OperationType.Delete)
				{
					Artifact storedArtifact, downloadedArtifact;
					storedArtifact = null;
					bool storedArtifactExists = storedArtifacts.TryGetValue(crop.AmtPreferredMediaId, out storedArtifact);
					bool downloadedArtifactExists = downloadedArtifacts.TryGetValue(crop.AmtPreferredMediaId, out downloadedArtifact);
					if (storedArtifactExists)
					{
						if (downloadedArtifactExists && downloadedArtifact.Operation != OperationType.Delete)
						{
							var tagExists = syncManager.Provider.SyncMediaTagProvider.GetMediaTagsByMediaAmtId(crop.AmtPreferredMediaId).Any(mt => mt.PersonAmtId == crop.AmtId);
							if (storedArtifact.EqualsAsMedia(downloadedArtifact))
							{
								downloadedArtifact.Operation = OperationType.None;
								if (tagExists)
								{
									crop.Operation = OperationType.Modify;
								}
								else
								{
									crop.Operation = OperationType.Add;
								}
							}
						}
					}
					else
					{
						// Media not stored locally but downloaded means the crop is new.
						if (downloadedArtifactExists)
						{
							crop.Operation = OperationType.Add;
						}
					}
				}
				// Any crop that still has an operation marks its person as modified, but only if
				// that person is among the downloaded people.
				if (crop.Operation != OperationType.None)
				{
					if (downloadedPeople.ContainsKey(crop.AmtId))
					{
						downloadedPeople[crop.AmtId].Operation = OperationType.Modify;
					}
				}
			}
		}

		/// <summary>
		/// Works in phases: people deleted online, local details missing from modified people,
		/// deleted sources, repositories and media, then stale media tags on every artifact in the
		/// download.
		/// </summary>
		private void ProcessDeletedItems(API3DownloadTreeResponse downloadTreeResponse)
		{
			var deletedCropRects = new HashSet<string>();
			var deletedPeopleFtmIds = new HashSet<string>();

			//Process deleted tasks/persons
			syncManager.OnCurrentProgressIsMargee(GlobalStrings.AnalyzingOnlineChanges);

			// Only deleted people with a local FTM id get a self-closing delete entry, and each
			// also has every media tag removed.
			if (downloadTreeResponse?.DeletedPersonsIDs?.Count > 0)
			{
				foreach (var deletedGid in downloadTreeResponse.DeletedPersonsIDs)
				{
					string amtID = GidHelper.GetIdentifier(deletedGid);
					if (!string.IsNullOrEmpty(amtID))
					{
						string ftmId = syncManager.GetPersonFtmIdString(amtID);
						if (!string.IsNullOrEmpty(ftmId))
						{
							Person person = new Person();
							person.Operation = OperationType.Delete;
							person.AmtId = amtID;
							person.IsSelfClosing = true;

							this.projectData.People.Add(person);
							deletedPeopleFtmIds.Add(ftmId);
							DeleteAllCropsForPerson(projectData, amtID, deletedCropRects);
						}
					}
				}
			}




			//Process removed Persons data
			syncManager.OnCurrentProgressIsBlock(GlobalStrings.AnalyzingOnlineChanges, 100);
			// The total is reset so it includes the delete entries just added.
			_totalChangeAnalyzeItems = this.projectData.People.Count;
			_currentChangePercent = 0;
			int personIndex = 0;
			foreach (var person in this.projectData.People)
			{
				ReportAnalyzeChanges(personIndex++);
				// Only people marked Modify are compared with local data; added and deleted people
				// are skipped.
				if (person.Operation == OperationType.Modify)
				{
					long ftmPersonId = syncManager.GetPersonFtmId(person.AmtId);
					List<Fact> facts = syncManager.GetFacts(ftmPersonId);

					// Facts
					foreach (Fact fact in facts)
					{
						// A stored fact whose AmtId is neither new nor online gets a delete
						// marker; if it is a template fact it is also deleted locally at once.
						if (!string.IsNullOrWhiteSpace(fact.AmtId))
						{
							if (!_newFacts.ContainsKey(fact.AmtId))
							{
								if (!onlineFacts.Contains(fact.AmtId))
								{
									Fact deletedFact = new Fact();
									deletedFact.Operation = OperationType.Delete;
									deletedFact.AmtId = fact.AmtId;
									deletedFact.IsSelfClosing = true;
									person.Facts.Add(deletedFact);

									if (syncManager.IsTemplateFact(fact.AmtId, ftmPersonId))
									{
										syncManager.DeleteFact(fact.AmtId, ftmPersonId, false);
									}
								}
							}
							else
							{
								// A new fact whose AmtId already exists locally is turned into a
								// change instead of an add.
								SyncLog.AddLogEntry("Warning!: AmtId (" + fact.AmtId + ") of fact, marked as 'new', presents in sync table. Changing it to 'changed'.");

								_newFacts[fact.AmtId].Operation = OperationType.Modify;
							}
						}
					}
					// Facts end


					// Relations
					foreach (Relationship relationship in syncManager.GetRelationships(ftmPersonId))
					{
						if (!string.IsNullOrWhiteSpace(relationship.AmtId))
						{
							if (!_newRelations.ContainsKey(relationship.AmtId))
							{
								if (!onlineRelations.Contains(relationship.AmtId))
								{
									// Relationships whose target is a person deleted in this
									// download get no separate delete marker.
									if (!deletedPeopleFtmIds.Contains(relationship.Target))
									{
										Relationship deletedRelationship = new Relationship();
										deletedRelationship.Operation = OperationType.Delete;
										deletedRelationship.AmtId = relationship.AmtId;
										deletedRelationship.IsSelfClosing = true;
										person.Relationships.Add(deletedRelationship);
									}
								}
							}
							else
							{
								SyncLog.AddLogEntry("Warning!: AmtId (" + relationship.AmtId + ") of relationship, marked as 'new', presents in sync table. Changing it to 'changed'.");

								_newRelations[relationship.AmtId].Operation = OperationType.Modify;
							}
						}
					}
					// Relations end


					// Citations
					var citationAmtIds = syncManager.GetCitationAmtIdsByPerson(ftmPersonId);
					if (citationAmtIds != null)
					{
						foreach (string citationAmtId in citationAmtIds)
						{
							if (!string.IsNullOrEmpty(citationAmtId))
							{
								// Stored citations can be marked deleted only when the response
								// lists deleted citations and the tree id is positive; each AmtId
								// is turned into a UserCitationGid for that tree and matched
								// against the list.
								if (downloadTreeResponse?.DeletedCitationsIDs?.Count > 0)
								{
									if (syncState?.TreeId > 0)
									{
										UserCitationGid citationGid = new UserCitationGid(GidHelper.GenerateGID(citationAmtId, "9000", syncState.TreeId.ToString())?.V);

										// need to exclude user citations added local in sync base to the list of removed citations
										if (person.Citations.FirstOrDefault(cit => cit.AmtId == citationAmtId) != null)
										{
											SyncLog.AddLogEntry("Trying to add already present item to the citation list: AmtId - " + citationAmtId);
											continue;
										}

										if (downloadTreeResponse?.DeletedCitationsIDs?.Contains(citationGid) == true)
										{
											Citation deletedCitation = new Citation();
											deletedCitation.Operation = OperationType.Delete;
											deletedCitation.AmtId = citationAmtId;
											deletedCitation.IsSelfClosing = true;
											person.Citations.Add(deletedCitation);
										}
									}
								}
							}
						}
					}
					// Runs over every citation now on the person, downloaded ones and delete
					// markers alike; a citation id of 0 means there is no local citation, so it is
					// skipped.
					foreach (Citation citation in person.Citations)
					{
						long citationId = syncManager.GetCitationCitationId(citation.AmtId);
						if (citationId != 0)
						{
							List<StoredCitationReference> citationReferences = syncManager.GetCitationReferences(citationId, ftmPersonId);
							if (citationReferences != null)
							{
								foreach (StoredCitationReference citationReference in citationReferences)
								{
									if (!string.IsNullOrEmpty(citationReference.AmtId) && !onlineCitationReferences.Contains(citationReference.AmtId))
									{
										CitationReference deletedCitationReference = new CitationReference();
										deletedCitationReference.Operation = OperationType.Delete;
										deletedCitationReference.AmtId = citationReference.AmtId;
										deletedCitationReference.IsSelfClosing = true;
										citation.References.Add(deletedCitationReference);
									}
								}
							}
						}
					}
					// Citations end

					// Artifacts
					List<ArtifactReference> artifactReferences = syncManager.GetMediaReferences(ftmPersonId);
					// Each stored media reference is compared with the downloaded one that has the
					// same AmtId; if there is none, all of its stored references are marked for
					// deletion.
					foreach (ArtifactReference artRef in artifactReferences)
					{
						if (!string.IsNullOrEmpty(artRef.AmtId))
						{
							var onlineArtifactRef = person.Artifacts?.Where(x => x.AmtId == artRef.AmtId)?.FirstOrDefault();
							if (onlineArtifactRef != null && onlineArtifactRef.AmtId.Equals(artRef.AmtId))
							{
								ArtifactReference artifactForDelete = new ArtifactReference();
								artifactForDelete.AmtId = artRef.AmtId;
								artifactForDelete.ClientId = artRef.ClientId;
								// All three comparisons run inside the check that the stored
								// citation reference list is not null; only references missing
								// from the downloaded entry become delete entries.
								if (artRef.CitationReferences != null)
								{
									foreach (CitationReference artCirRef in artRef.CitationReferences)
									{
										if (onlineArtifactRef.CitationReferences != null)
										{
											var cirRef = onlineArtifactRef.CitationReferences?.Where(x => x.AmtId == artCirRef.AmtId)?.FirstOrDefault()?.AmtId;
											if (!string.IsNullOrEmpty(cirRef))
												continue;
										}
										CitationReference cirRefTrgt = new CitationReference();
										cirRefTrgt.AmtId = artCirRef.AmtId;
										cirRefTrgt.Operation = OperationType.Delete;
										cirRefTrgt.ClientId = artRef.ClientId;
										cirRefTrgt.FactId = artCirRef.FactId;
										cirRefTrgt.CitationId = artCirRef.CitationId;
										cirRefTrgt.PersonId = artCirRef.PersonId;
										cirRefTrgt.Id = artCirRef.Id;
										cirRefTrgt.IsSelfClosing = true;
										artifactForDelete.AddCitationReference(cirRefTrgt);
									}
									foreach (FactReference artFactRef in artRef.FactReferences)
									{
										if (onlineArtifactRef.FactReferences != null)
										{
											var factRef = onlineArtifactRef.FactReferences?.Where(x => x.AmtId == artFactRef.AmtId)?.FirstOrDefault()?.AmtId;
											if (!string.IsNullOrEmpty(factRef))
												continue;
										}
										FactReference factRefTrgt = new FactReference();
										factRefTrgt.AmtId = artFactRef.AmtId;
										factRefTrgt.Operation = OperationType.Delete;
										factRefTrgt.ClientId = artRef.ClientId;
										factRefTrgt.FactId = artFactRef.FactId;
										factRefTrgt.PersonId = artFactRef.PersonId;
										factRefTrgt.Id = artFactRef.Id;
										factRefTrgt.IsSelfClosing = true;
										artifactForDelete.AddFactReference(factRefTrgt);
									}
									foreach (PersonReference artPerRef in artRef.PersonReferences)
									{
										if (onlineArtifactRef.PersonReferences != null)
										{
											var perRef = onlineArtifactRef.PersonReferences?.Where(x => x.AmtId == artPerRef.AmtId)?.FirstOrDefault()?.AmtId;
											if (!string.IsNullOrEmpty(perRef))
												continue;
										}
										PersonReference perRefTrgt = new PersonReference();
										perRefTrgt.AmtId = artPerRef.AmtId;
										perRefTrgt.Operation = OperationType.Delete;
										perRefTrgt.ClientId = artPerRef.ClientId;
										perRefTrgt.Id = artPerRef.Id;
										perRefTrgt.IsSelfClosing = true;
										artifactForDelete.AddPersonReference(perRefTrgt);
									}
								}
								// The partial delete entry is added only when at least one
								// reference was missing online.
								if (artifactForDelete.AllReferences.Count > 0)
								{
									if (person.Artifacts == null)
									{
										person.Artifacts = new List<ArtifactReference>();
									}
									person.Artifacts.Add(artifactForDelete);
								}
							}
							else
							{
								ArtifactReference artifactForDelete = new ArtifactReference();
								artifactForDelete.AmtId = artRef.AmtId;
								artifactForDelete.ClientId = artRef.ClientId;
								foreach (FactReference factReference in artRef.FactReferences)
								{
									FactReference factRef = new FactReference();
									factRef.AmtId = factReference.AmtId;
									factRef.Operation = OperationType.Delete;
									factRef.ClientId = artRef.ClientId;
									factRef.FactId = factReference.FactId;
									factRef.PersonId = factReference.PersonId;
									factRef.Id = factReference.Id;
									factRef.IsSelfClosing = true;
									artifactForDelete.AddFactReference(factRef);
								}
								foreach (CitationReference citationReference in artRef.CitationReferences)
								{
									CitationReference citRef = new CitationReference();
									citRef.AmtId = citationReference.AmtId;
									citRef.Operation = OperationType.Delete;
									citRef.ClientId = artRef.ClientId;
									citRef.FactId = citationReference.FactId;
									citRef.CitationId = citationReference.CitationId;
									citRef.PersonId = citationReference.PersonId;
									citRef.Id = citationReference.Id;
									citRef.IsSelfClosing = true;
									artifactForDelete.AddCitationReference(citRef);
								}
								foreach (PersonReference personReference in artRef.PersonReferences)
								{
									PersonReference perRef = new PersonReference();
									perRef.AmtId = personReference.AmtId;
									perRef.Operation = OperationType.Delete;
									perRef.ClientId = personReference.ClientId;
									perRef.Id = personReference.Id;
									perRef.IsSelfClosing = true;
									artifactForDelete.AddPersonReference(perRef);
								}
								if (person.Artifacts == null)
								{
									person.Artifacts = new List<ArtifactReference>();
								}
								person.Artifacts.Add(artifactForDelete);
							}
						}
					}

					// Downloaded media references with no stored match are new links for this
					// person: the reference becomes Modify, and its person reference for this
					// person becomes Add with SkipMapping set.
					var newArtifactsLeft = person.Artifacts.Where(downloaded => !artifactReferences.Any(stored => stored.AmtId == downloaded.AmtId));
					if (newArtifactsLeft.Count() > 0)
					{
						foreach (var newArtifact in newArtifactsLeft)
						{
							// First throws InvalidOperationException when there is no person
							// reference for this person; that case leaves the reference as set so
							// far.
							try
							{
								newArtifact.Operation = OperationType.Modify;
								newArtifact.PersonReferences.First(pr => pr.AmtId == person.AmtId).Operation = OperationType.Add;
								newArtifact.PersonReferences.First(pr => pr.AmtId == person.AmtId).SkipMapping = true;
							}
							catch(InvalidOperationException)
							{
								//well.. we did our best
							}
						}
					}


					// Artifacts end
				} 
			}

			//Process deleted Sources
			syncManager.OnCurrentProgressIsMargee(GlobalStrings.AnalyzingOnlineChanges);
			// Deleted sources, repositories and media get delete entries only when a local record
			// with that id exists.
			if (downloadTreeResponse?.DeletedSourcesIDs?.Count > 0)
			{
				foreach (var deletedGid in downloadTreeResponse.DeletedSourcesIDs)
				{
					string amtID = GidHelper.GetIdentifier(deletedGid);

					if (!string.IsNullOrEmpty(amtID) && !string.IsNullOrEmpty(syncManager.GetSourceFtmId(amtID)))
					{
						Source source = new Source();
						source.Operation = OperationType.Delete;
						source.AmtId = amtID;
						source.IsSelfClosing = true;

						projectData.Sources.Add(source);
					}
				}
			}

			//Process deleted Repositories

			if (downloadTreeResponse?.DeletedRepoIDs?.Count > 0)
			{
				foreach (var deletedGid in downloadTreeResponse.DeletedRepoIDs)
				{
					string amtID = GidHelper.GetIdentifier(deletedGid);
					if (!string.IsNullOrEmpty(amtID) && !string.IsNullOrEmpty(syncManager.GetRepositoryFtmId(amtID)))
					{
						Repository repository = new Repository();
						repository.Operation = OperationType.Delete;
						repository.AmtId = amtID;
						repository.IsSelfClosing = true;

						projectData.Repositories.Add(repository);
					}
				}
			}

			//Process deleted Medias

			if (downloadTreeResponse?.DeletedMediasIDs?.Count > 0)
			{
				// Media ids are used as plain strings here, not passed through GidHelper; each
				// local hit also has its media tags removed.
				foreach (var deletedGidString in downloadTreeResponse.DeletedMediasIDs)
				{
					if (!string.IsNullOrEmpty(deletedGidString) && syncManager.GetArtifactFtmIdByAmtId(deletedGidString) != null)
					{
						Artifact artifact = new Artifact();
						artifact.Operation = OperationType.Delete;
						artifact.AmtId = deletedGidString;
						artifact.IsSelfClosing = true;

						projectData.Artifacts.Add(artifact);
						DeleteAllCropsForMedia(projectData, deletedGidString, deletedCropRects);
					}
				}
			}
			// For every artifact in the project, including delete entries, a stored tag that is
			// neither online nor already removed gets a delete crop rect.
			if (projectData.Artifacts?.Count > 0)
			{
				foreach (var artifact in projectData.Artifacts)
				{
					if (!string.IsNullOrEmpty(artifact.AmtId))
					{
						foreach (var crop in syncManager.Provider.SyncMediaTagProvider.GetMediaTagsByMediaAmtId(artifact.AmtId))
						{
							string key = crop.PersonAmtId + "_" + crop.MediaAmtId;
							if (!onlineCrops.Contains(key) && !deletedCropRects.Contains(key))
							{
								if (projectData.CropRects == null)
								{
									projectData.CropRects = new List<CropRect>();
								}
								// At most one delete crop rect is added per person AmtId, but the
								// key is recorded in every case, so the tag is not visited again.
								if (!projectData.CropRects.Any(x => x.AmtId == crop.PersonAmtId))
								{
									projectData.CropRects.Add(new CropRect()
									{
										AmtId = crop.PersonAmtId,
										AmtPreferredMediaId = crop.MediaAmtId,
										Operation = OperationType.Delete
									});
								}
								deletedCropRects.Add(key);
							}
						}

						var artifactByAmtId = syncManager.GetArtifactByAmtId(artifact.AmtId);
						// An artifact identical to its stored copy needs no work and is set to
						// None.
						if (artifactByAmtId != null && artifactByAmtId.EqualsAsMedia(artifact))
						{
							artifact.Operation = OperationType.None;
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes every locally stored tag of a person through DeleteCropItemsImpl.
		/// </summary>
		private void DeleteAllCropsForPerson(Project projectData, string personAmtID, HashSet<string> deletedCrops)
		{
			var cropsForDelete = syncManager.Provider.SyncMediaTagProvider.GetMediaTagsByPersonAmtId(personAmtID);
			DeleteCropItemsImpl(projectData, deletedCrops, cropsForDelete);
		}

		/// <summary>
		/// Removes every locally stored tag of a media item through DeleteCropItemsImpl.
		/// </summary>
		private void DeleteAllCropsForMedia(Project projectData, string mediaAmtID, HashSet<string> deletedCrops)
		{
			var cropsForDelete = syncManager.Provider.SyncMediaTagProvider.GetMediaTagsByMediaAmtId(mediaAmtID);
			DeleteCropItemsImpl(projectData, deletedCrops, cropsForDelete);
		}

		/// <summary>
		/// Adds a delete crop rect for each tag whose PersonAmtId_MediaAmtId key is not yet in
		/// deletedCrops and records the key, so a tag is removed once even when reached through
		/// both a person and a media item.
		/// </summary>
		private void DeleteCropItemsImpl(Project projectData, HashSet<string> deletedCrops, List<MediaTag> cropsForDelete)
		{
			foreach (var crop in cropsForDelete)
			{
				string key = crop.PersonAmtId + "_" + crop.MediaAmtId;
				if (!deletedCrops.Contains(key))
				{
					if (projectData.CropRects == null)
					{
						projectData.CropRects = new List<CropRect>();
					}
					projectData.CropRects.Add(new CropRect()
					{
						AmtId = crop.PersonAmtId,
						AmtPreferredMediaId = crop.MediaAmtId,
						Operation = OperationType.Delete
					});
					deletedCrops.Add(key);
				}
			}
		}

		/// <summary>
		/// Writes projectData as an Aurora delta file named after the project id in the shared temp
		/// folder, then stores a copy in the sync log zip under a time-stamped name.
		/// </summary>
		protected override void EndDownload()
		{
			string deltaFileName = System.IO.Path.Combine(FileUtils.SharedTempDirectory, $"{syncManager.FtmProjectId}_IncrementalDownload.xml");

			ITreesDataWriter dataWriter = DataWriterCreator.Create(SchemaType.Aurora);
			IProvideData provider = ProvideDataCreator.Create(projectData, deltaFileName);

			dataWriter.WriteData(provider);
		

			
			SyncLog.SaveToZip(deltaFileName, DateTime.Now.ToString("HHmmss") + "_DownloadPrepare");
		}

		/// <summary>
		/// Only moves the state to Transform; no data is changed here.
		/// </summary>
		protected override void TransformData()
		{
			downloadState = DownloadState.Transform;
		}

		#endregion
	}

}
