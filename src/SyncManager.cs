/*
 * SyncManager holds the state for syncing a local tree with the online service: the service proxy,
 * the data provider, the local database paths, flags read from app settings, and the events raised
 * as sync runs. The constructor reads configuration, sets up the service and then the timers, and
 * registers the object as the static Instance unless it is an alternate manager. Dispose undoes
 * this in turn: it closes the media log, the database and the service, and only for the primary
 * manager it stops the timers and clears Instance. IdentifyConflicts matches the local (FTM) and
 * online (AMT) change sets by AmtId and, through IsFactChanged and the id helpers, collects the
 * items that both sides updated differently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Shared;
using FTM.Sync.Data;
using FTM.Sync.Manager.Tasks;
using WebServiceProxies;
using Project = FTM.Sync.Data.Project;
using System.IO;
using WebServiceProxies.SyncService;
using System.Configuration;
using FTM.Sync.Shared;

namespace FTM.Sync.Manager
{
	public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// App setting key read by InitializeConfiguration; its value goes through bool.Parse, so
        /// any text other than true or false makes the constructor throw.
        /// </summary>
        private const string ValidateSyncDataKey = "ValidateSyncData";
        private const string DeleteTempFilesKey = "DeleteTempFiles";
        /// <summary>
        /// Filled with the project Guid by OldProjectDatabaseName, giving a file name of the form
        /// "&lt;guid&gt;.sync".
        /// </summary>
        private const string DatabaseExtensionFormat = "{0}.sync";

        /// <summary>
        /// Starts as a new instance, so readers get a usable object unless a caller assigns null.
        /// </summary>
        public InstumentalDeleteMaps InstumentalDeleteMaps { get; set; } = new InstumentalDeleteMaps();

        /// <summary>
        /// Only a primary (non-alternate) manager sets this, in its constructor, and clears it in
        /// Dispose; a later primary replaces the earlier reference, and alternate managers never
        /// touch it.
        /// </summary>
        internal static SyncManager Instance { get; private set; }

        #region Fields

        /// <summary>
        /// Exposed to the rest of the assembly through Service; it is set up by InitializeService
        /// and released by UninitializeService.
        /// </summary>
        protected ISyncServiceProxy syncService;

        protected DataProvider dataProvider;

        /// <summary>
        /// Backing fields for the public read-only properties below; nothing in this part of the
        /// class assigns them.
        /// </summary>
        protected Guid ftmProjectId;
        protected string _ftmFilePath;
        protected string databaseName;
        protected string multiSyncDatabaseName;

        protected string ftmConnectionString;
        protected bool isInitialized;
        protected bool databaseClosing;
        protected bool workingOffline;

        protected Dictionary<string, string> attachedDatabases;
        /// <summary>
        /// Fixed by the constructor; it decides whether this object registers as Instance and
        /// whether Dispose stops the timers.
        /// </summary>
        private bool _isAlternateSyncManager = false;
        #endregion

        #region Settings

        /// <summary>
        /// Public names of stored settings; they are plain keys, and what reads or writes them is
        /// outside this part of the class.
        /// </summary>
        public const string SettingAutoUpdate = "AutoUpdate";
        public const string SettingIncludePrivateFacts = "IncludePrivateFacts";
        public const string SettingIncludePrivateNotes = "IncludePrivateNotes";
        public const string SettingWasMigratedFrom2012 = "WasMigratedFrom2012";
        public const string SettingCustomMachineName = "CustomMachineName";
        public const string SettingIsRunningInPortableMode = "IsRunningInPortableMode";
        public const string SettingLastFtmFilePath = "LastFtmFilePath";
        public const string SettingLastOpenedOnMachine = "LastOpenedOnMachine";
        public const string SettingTemporaryImageMediaID = "TemporaryImageMediaID";
        public const string SettingStartUpdateByAncServerTime = "StartUpdateByAncServerTime";
        public const string SettingCrashUpdateByAncServerTime = "CrashUpdateByAncServerTime";
        public const string SettingFTMSyncID = "FTMSyncID";
        public const string SettingSyncErrorLogID = "SyncErrorLogID";

        #endregion

        #region Events

        /// <summary>
        /// Tree file of FTM is stale and needs to be reopened.
        /// </summary>
        public event EventHandler<EventArgs<string>> FtmRestartNeeded = (_a, _c) => { };

        /// <summary>
        /// Provides an estimate when the tree has changed since it can have changes but
        /// these were installed by sync and not something the user has control of it.
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncState>> TreeChanged = (_a, _c) => { };

        /// <summary>
        /// Sync status changed.
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncStatus>> StatusChanged = (_a, _c) => { };

        /// <summary>
        /// File upload has begun.
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncState>> UploadFileStarted = (_a, _c) => { };

        /// <summary>
        /// File upload has completed.
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncState>> UploadFileCompleted = (_a, _c) => { };

        /// <summary>
        /// Signal when all local changes have been uploaded.
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncState>> UploadComplete = (_a, _c) => { };

        /// <summary>
        /// Signal when a full or partial sync has begun.
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncState>> SyncStarted = (_a, _c) => { };

        /// <summary>
        /// An arbitrary point during sync where handlers should stop syncing their changes to
        /// the service.  Changes being stopped are supposed to resume when one or more of the
        /// events which mark this event complete are fired.
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncState>> DownloadStarting = (_a, _c) => { };

        /// <summary>
        /// A full or partial sync has complated to the point when all downloads have been
        /// requested, or when sync is complete.
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncProject>> DownloadComplete = (_a, _c) => { };

        /// <summary>
        /// Media has been uploaded to the server.
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncProject>> MediaUploaded = (_a, _c) => { };

        /// <summary>
        /// Like the other events that start with an empty lambda, this one can be raised without a
        /// null check; MappingsFileDownloaded is the only event here with no such default, so it
        /// stays null until someone subscribes.
        /// </summary>
        public event EventHandler<EventArgs<FTM.Services.SyncStatus>> AmtRequestProcessingChanged = (_a, _c) => { };

        public event EventHandler<EventArgs<Tuple<long, long>>> ProcessingChanged = (_a, _c) => { };
        
        /// <summary>
        /// Download mapping file started
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncState>> MappingsFileDownloadStarting = (_a, _c) => { };
        
        /// <summary>
        /// Mapping file downloaded
        /// </summary>
        public event EventHandler<EventArgs<Project>> MappingsFileDownloaded;
        
        /// <summary>
        /// Mapping file import Statring
        /// </summary>
        public event EventHandler<EventArgs<FtmSyncState>> MappingsImportStarting = (_a, _c) => { };

        /// <summary>
        /// Mapping file import progress
        /// </summary>
        public event EventHandler<EventArgs<int>> MappingsImportProgress = (_a, _c) => { };

        public event EventHandler<EventArgs<Tuple<string, int>>> CurrentProgressTextChanged = (_a, _c) => { };
        public event EventHandler<EventArgs<string>> CurrentProgressIsMargee = (_a, _c) => { };
        public event EventHandler<EventArgs<Tuple<string, int>>> CurrentProgressIsBlock = (_a, _c) => { };
        
        public event EventHandler<ProcessEventArgs> NotifyProcessChanged = (_a, _c) => { };

        #endregion

        #region Properties

        public string DatabasePath
        {
            get { return databaseName; }
        }

        public string MultiSyncDatabasePath
        {
            get { return multiSyncDatabaseName; }
        }

        public Guid FtmProjectId
        {
            get { return ftmProjectId; }
        }

        public string FtmFilePath
        {
            get
            {
                return _ftmFilePath;
            }
        }

        internal ISyncServiceProxy Service
        {
            get { return syncService; }
        }

        internal DataProvider Provider
        {
            get { return dataProvider; }
        }

        /// <summary>
        /// Readiness depends only on login state; it does not check the database or the service.
        /// </summary>
        internal bool IsReady
        {
            get
            {
                return FTMSecurity.IsLoggedIn;
            }
        }

        /// <summary>
        /// The setter is private, so only this class can change whether sync is available.
        /// </summary>
        public bool IsSyncAvailable
        {
            get;
            private set;
        }

        /// <summary>
        /// A public field that starts as true rather than false.
        /// </summary>
        public bool HasPartialErrors = true;

        public Exception Error
        {
            get;
            set;
        }
        /// <summary>
        /// Virtual, so a derived manager can replace how the in-progress flag is stored or
        /// reported.
        /// </summary>
        public virtual bool SyncIsInProgress { get; set; }

        #region Configuration Variables

        /// <summary>
        /// False unless the ValidateSyncData app setting says otherwise.
        /// </summary>
        internal bool DoValidation
        {
            get;
            set;
        }

        /// <summary>
        /// False unless the DeleteTempFiles app setting says otherwise.
        /// </summary>
        internal bool DeleteFiles
        {
            get;
            set;
        }

        #endregion

        #endregion

        #region Contstructor / Destructor


        /// <summary>
        /// The order matters: configuration flags exist before the service and timers are set up,
        /// and Instance is published last, so a primary manager is visible only after it is fully
        /// built.
        /// </summary>
        public SyncManager(bool isAlternateSyncManager = false)
        {
            _isAlternateSyncManager = isAlternateSyncManager;
            InitializeConfiguration();

            InitializeService();

            InitializeTimers();
            // An alternate manager still starts timers but never becomes Instance.
            if(!_isAlternateSyncManager)
            {
                Instance = this;
            }
        }

        #region IDispose

        /// <summary>
        /// A plain flag with no logic attached in this part of the class.
        /// </summary>
        public bool IsCriticalPhase { get; set; }

        #endregion

        /// <summary>
        /// The finalizer passes false, and all cleanup sits under the disposing branch, so nothing
        /// is released on this path; cleanup happens only through Dispose().
        /// </summary>
        ~SyncManager()
        {
            Dispose(false);
        }

        public virtual void Dispose()
        {
            Dispose(true);
            // Once cleanup has run explicitly, the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The media log is closed first, then the database, then the service connection.
                MediaSyncLog.Close();
                CloseDatabase();
                UninitializeService();
                // Timers and the static Instance belong to the primary manager only, so an
                // alternate manager being disposed leaves them alone.
                if(!_isAlternateSyncManager)
                {
                    UninitializeTimers();
                    Instance = null;
                }
            }
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Both flags start false; a missing or empty setting keeps the default, and a present
        /// value must parse as a boolean (for example "True" or "false"), or a FormatException
        /// escapes from the constructor.
        /// </summary>
        private void InitializeConfiguration()
        {
            this.DoValidation = false;
            this.DeleteFiles = false;

            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[ValidateSyncDataKey]))
            {
                this.DoValidation = bool.Parse(ConfigurationManager.AppSettings[ValidateSyncDataKey]);
            }

            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[DeleteTempFilesKey]))
            {
                this.DeleteFiles = bool.Parse(ConfigurationManager.AppSettings[DeleteTempFilesKey]);
            }
        }

        #endregion

        #region Database Methods

        /// <summary>
        /// Builds the path inside the FTM application data folder; a Guid formats with hyphens, so
        /// the result is the data folder joined with "&lt;hyphenated-guid&gt;.sync".
        /// </summary>
        public static string OldProjectDatabaseName(Guid projectId)
        {
            return Path.Combine(FileUtils.FtmApplicationData,
                string.Format(DatabaseExtensionFormat, projectId));
        }

        /// <summary>
        /// Derives the path from the tree file alone: for example "Family.ftm" becomes
        /// "Family.multi.sync" in the same folder. A null or empty path returns null.
        /// </summary>
        private static string MultiSyncDatabaseName(string ftmPath, Guid projectId)
        {
            if (string.IsNullOrEmpty(ftmPath))
                return null;

            return Path.ChangeExtension(ftmPath, "multi.sync");
        }

        #endregion

        #region Incremental sync helper methods

        /// <summary>
        /// Returns true when a fact updated on both sides really differs: a note on one side only,
        /// a note with a pending operation on either side, or any artifact reference that is not
        /// Noop counts as changed. After that the fact token is compared, then the name parts for
        /// name facts, or place, date and value for other facts. Any exception, such as one from a
        /// null argument, is swallowed and yields false, because result is only assigned after the
        /// last call that could throw.
        /// </summary>
        protected bool IsFactChanged(Sync.Data.Fact ftmFact, Sync.Data.Fact amtFact)
        {
            bool result = false;

            try
            {
                // True when exactly one side has a note.
                if ((ftmFact.RtfNote != null && amtFact.RtfNote == null) ||
                    (ftmFact.RtfNote == null && amtFact.RtfNote != null))
                {
                    return true;
                }

                if (ftmFact.RtfNote != null && amtFact.RtfNote != null)
                {
                    // Both notes exist here; a non-Noop operation on either one is enough to count
                    // as a change, without comparing note text.
                    if (ftmFact.RtfNote.Operation != Sync.Data.OperationType.Noop || amtFact.RtfNote.Operation != Sync.Data.OperationType.Noop)
                    {
                        return true;
                    }
                }

                // See if an 'artifact' has been associated with this fact
                if (ftmFact.Artifacts != null)
                {
                    // Any added, updated or deleted artifact link on the local side marks the fact
                    // changed.
                    foreach (Sync.Data.ArtifactReference reference in ftmFact.Artifacts)
                    {
                        if (reference.Operation != Sync.Data.OperationType.Noop)
                        {
                            return true;
                        }
                    }
                }
                if (amtFact.Artifacts != null)
                {
                    foreach (Sync.Data.ArtifactReference reference in amtFact.Artifacts)
                    {
                        if (reference.Operation != Sync.Data.OperationType.Noop)
                        {
                            return true;
                        }
                    }
                }

                // See if fact has been ressigned or rewitten or revalued
                if (amtFact.Token != ftmFact.Token)
                {
                    // If fact type changed, definitely changed
                    result = true;
                }
                else if (amtFact.Token == FactTokenName.Name)
                {
                    // For name facts only suffix, family and given name are compared, with
                    // culture-aware comparison; place, date and value are not looked at.
                    result = !(Utils.AreEqual(amtFact.Suffix, ftmFact.Suffix, StringComparison.CurrentCulture)
                            && Utils.AreEqual(amtFact.Family, ftmFact.Family, StringComparison.CurrentCulture)
                            && Utils.AreEqual(amtFact.Given, ftmFact.Given, StringComparison.CurrentCulture));
                }
                else
                {
                    // Place doesn't compare
                    if (!Utils.IsPlaceEqual(amtFact.Place, ftmFact.Place))
                    {
                        // Each early return skips the value comparison below; the value decides
                        // only when place and date both match.
                        return true;
                    }

                    // Date doesn't compare
                    if (!Utils.IsDateEqual(amtFact.Date, ftmFact.Date))
                    {
                        return true;
                    }
                    result = !Utils.AreEqual(amtFact.Value, ftmFact.Value, StringComparison.CurrentCulture);
                }

            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Returns an empty collection when there is no current sync state or either change set is
        /// null. A person is checked only when the local side marked it Update; each child item
        /// counts as a conflict only if both sides marked it Update and the two versions differ.
        /// The call also changes its inputs: person notes, source notes and read-only source
        /// operations in the AMT set are rewritten below.
        /// </summary>
        public ConflictCollection IdentifyConflicts(Project ftmChanges, Project amtChanges)
        {
            var results = new ConflictCollection();
            // The state supplies LastSync and TreeModified, which the image test below compares
            // against.
            var state = GetCurrentState();
            if (state == null)
            {
                return results;
            }
            if (ftmChanges != null && amtChanges != null)
            {
                foreach (Sync.Data.Person amtPerson in amtChanges.People)
                {
                    // Matching uses the first local person with the same AmtId.
                    var ftmPerson = ftmChanges.People.FirstOrDefault(p => (p.AmtId == amtPerson.AmtId));
                    if (ftmPerson != null && ftmPerson.Operation == OperationType.Update)
                    {
                        // Person nodified on both sides
                        // Compare facts, relationships, weblinks, and FS profile
                        // And add any conflicts to the list
                        var personConflict = new PersonConflict();
                        // Person points at the AMT person itself, so the note assignments below
                        // write straight into the AMT change set.
                        personConflict.Person = amtPerson;

                        foreach (Sync.Data.Fact amtFact in amtPerson.Facts)
                        {
                            if (amtFact.Operation == OperationType.Update)
                            {
                                var ftmFact = ftmPerson.Facts.FirstOrDefault(f => (f.AmtId == amtFact.AmtId));
                                if ((ftmFact != null) && (ftmFact.Operation == OperationType.Update))
                                {
                                    // Facts must differ by Equals, not be excluded from the change
                                    // log, and pass IsFactChanged before they are recorded; all
                                    // three tests must agree.
                                    if (!ftmFact.Equals(amtFact))
                                    {
                                        if (!ftmFact.IgnoreInChangeLog)
                                        {
                                            if (this.IsFactChanged(ftmFact, amtFact))
                                            {
                                                personConflict.Facts.Add(new FactConflict(ftmFact, amtFact));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        foreach (Sync.Data.Relationship amtRelationship in amtPerson.Relationships)
                        {
                            if (amtRelationship.Operation == OperationType.Update)
                            {
                                var ftmRelationship = ftmPerson.Relationships.FirstOrDefault(r => (r.AmtId == amtRelationship.AmtId));
                                if ((ftmRelationship != null) && (ftmRelationship.Operation == OperationType.Update))
                                {
                                    if (!ftmRelationship.Equals(amtRelationship))
                                    {
                                        personConflict.Relationships.Add(new RelationshipConflict(ftmRelationship, amtRelationship));
                                    }
                                }
                            }
                        }

                        foreach (Sync.Data.Weblink amtWeblink in amtPerson.Weblinks)
                        {
                            if (amtWeblink.Operation == OperationType.Update)
                            {
                                var ftmWeblink = ftmPerson.Weblinks.FirstOrDefault(w => (w.AmtId == amtWeblink.AmtId));
                                if ((ftmWeblink != null) && (ftmWeblink.Operation == OperationType.Update))
                                {
                                    if (!ftmWeblink.Equals(amtWeblink))
                                    {
                                        personConflict.Weblinks.Add(new WeblinkConflict(ftmWeblink, amtWeblink));
                                    }
                                }
                            }
                        }

                        foreach (Sync.Data.Citation amtCitation in amtPerson.Citations)
                        {
                            if (amtCitation.Operation == OperationType.Update)
                            {
                                var ftmCitation = ftmPerson.Citations.FirstOrDefault(c => (c.AmtId == amtCitation.AmtId));
                                if (ftmCitation != null && (ftmCitation.Operation == OperationType.Update))
                                {
                                    // Citations use the two-argument Equals, unlike the other
                                    // child items.
                                    if (!ftmCitation.Equals(amtCitation, true))
                                    {
                                        personConflict.Citations.Add(new CitationConflict(ftmCitation, amtCitation));
                                    }
                                }
                            }
                        }

                        // Conditions for person Note
                        if (ftmPerson.Note != null && amtPerson.Note != null &&
                            ftmPerson.Note.Operation != OperationType.Noop && ftmPerson.Note.Operation != OperationType.Delete &&
                            amtPerson.Note.Operation != OperationType.Noop && amtPerson.Note.Operation != OperationType.Delete &&
                            !string.IsNullOrEmpty(ftmPerson.Note.Value) && !string.IsNullOrEmpty(amtPerson.Note.Value) &&
                            !ftmPerson.Note.Equals(amtPerson.Note))
                        {
                            // If both don't amtuall match
                            // It's a conflict
                            personConflict.Person.Note.ConflictResolution = ConflictResolutionType.Unresolved;
                            // The AMT note takes the local note's Id and ClientId so both sides of
                            // the conflict point at the same local note.
                            personConflict.Person.Note.Id = ftmPerson.Note.Id;
                            personConflict.Person.Note.ClientId = ftmPerson.Note.ClientId;
                        }
                        else if (ftmPerson.Note != null && amtPerson.Note == null && ftmPerson.Note.Operation == OperationType.Add)
                        {
                            // SPECIAL CASE: it can happen a lot in MA3
                            // Person with ensure exist flag that already alive but not initially synchronized
                            personConflict.Person.Note = ftmPerson.Note;
                        }

                        // Conditions for person ResearchNote
                        if (ftmPerson.ResearchNote != null && amtPerson.ResearchNote != null &&
                            ftmPerson.ResearchNote.Operation != OperationType.Noop && ftmPerson.ResearchNote.Operation != OperationType.Delete &&
                            !string.IsNullOrEmpty(ftmPerson.ResearchNote.Value) && !string.IsNullOrEmpty(amtPerson.ResearchNote.Value) &&
                            !ftmPerson.ResearchNote.Equals(amtPerson.ResearchNote))
                        {
                            // If both don't amtuall match
                            // It's a conflict
                            personConflict.Person.ResearchNote.ConflictResolution = ConflictResolutionType.Unresolved;
                            personConflict.Person.ResearchNote.Id = ftmPerson.ResearchNote.Id;
                            personConflict.Person.ResearchNote.ClientId = ftmPerson.ResearchNote.ClientId;
                        }

                        // Figure out if person's FamilySearch info is a conflict
                        if (ftmPerson.FamilySearch != null && amtPerson.FamilySearch != null &&
                            ftmPerson.FamilySearch.Operation != OperationType.Noop && ftmPerson.FamilySearch.Operation != OperationType.Delete &&
                            !String.IsNullOrEmpty(ftmPerson.FamilySearch.FamilySearchId) && !String.IsNullOrEmpty(amtPerson.FamilySearch.FamilySearchId) &&
                            !ftmPerson.FamilySearch.Equals(amtPerson.FamilySearch))
                        {
                            personConflict.FamilySearch = new FamilySearchConflict(ftmPerson.FamilySearch, amtPerson.FamilySearch);
                        }

                        // The local crop rectangle is found by the person's local Id and the AMT
                        // one by AmtId, because the two change sets key them differently.
                        var ftmCropRect = ftmChanges.CropRects.FirstOrDefault((c) => (c.Id == ftmPerson.Id));
                        var amtCropRect = amtChanges.CropRects.FirstOrDefault((c) => (c.AmtId == amtPerson.AmtId));

                        bool onlyCropChanged = false;

                        if ((ftmCropRect != null) && (amtCropRect != null))
                        {
                            // Despite its name, this becomes true whenever both crop rectangles
                            // exist with an add or update on both sides, whether or not the image
                            // ids differ.
                            onlyCropChanged = (ftmCropRect.Operation != OperationType.Noop && ftmCropRect.Operation != OperationType.Delete && amtCropRect.Operation != OperationType.Noop && amtCropRect.Operation != OperationType.Delete);
                        }

                        // Person's image is a conflict
                        if (((!object.Equals(ftmPerson.ImageId, amtPerson.ImageId)) &&
                            ftmPerson.ImageIdDateStamp > state.LastSync &&
                            amtPerson.ImageIdDateStamp > state.TreeModified)
                            || onlyCropChanged)
                        {
                            var ftmImage = new PersonImage()
                            {
                                ImageId = ftmPerson.ImageId,
                                ConflictResolution = ConflictResolutionType.Pending
                            };

                            var amtImage = new PersonImage()
                            {
                                ImageId = amtPerson.ImageId,
                                ConflictResolution = ConflictResolutionType.Pending
                            };

                            // Crop rectangles go into the conflict only in the crop case; a plain
                            // image-id conflict carries none.
                            if (onlyCropChanged)
                            {
                                ftmImage.ImageCropRect = ftmCropRect;
                                amtImage.ImageCropRect = amtCropRect;
                            }

                            personConflict.ImageConflict = new PersonImageConflict(ftmImage, amtImage);
                        }
                        // A person with no conflicting parts is left out, though note changes made
                        // above stay in the AMT set.
                        if (personConflict.HasConflicts)
                        {
                            results.People.Add(personConflict);
                        }
                    }
                }
                // Handle any ambiguous repositories
                // It's done first because a source/resource cannot conflict on a repository
                // that is being deleted

                foreach (Sync.Data.Repository amtRepository in amtChanges.Repositories)
                {
                    // Repository conflicts follow the same rule: both sides must be Update and
                    // unequal.
                    if (amtRepository.Operation == OperationType.Update)
                    {
                        var ftmRepository = ftmChanges.Repositories.FirstOrDefault(r => (r.AmtId == amtRepository.AmtId));
                        if ((ftmRepository != null) && (ftmRepository.Operation == OperationType.Update))
                        {
                            if (!ftmRepository.Equals(amtRepository))
                            {
                                results.Repositories.Add(new RepositoryConflict(ftmRepository, amtRepository));
                            }
                        }
                    }
                }
                foreach (Sync.Data.Source amtSource in amtChanges.Sources)
                {
                    if (amtSource.Operation == OperationType.Update)
                    {
                        var ftmSource = ftmChanges.Sources.FirstOrDefault(s => (s.AmtId == amtSource.AmtId));

                        // This runs even when no local source matches; then the local repository
                        // id is null, and the result is true only if the AMT repository id is also
                        // empty.
                        bool repoIsEqual = IsRepoEqualById(ftmSource?.RepositoryId, amtSource.RepositoryId);
                        // Sources count as equal only when the repository matches by id and the
                        // rest matches by EqualsWithoutRepoComparing; a missing local source gives
                        // false.
                        bool isSourcesRepoEqual = repoIsEqual && (ftmSource?.EqualsWithoutRepoComparing(amtSource) ?? false);
                        if ((ftmSource != null) && (ftmSource.Operation == OperationType.Update) && !isSourcesRepoEqual)
                        {
                            // If the source is not editable, that source update
                            // is converted to a noop
                            if (ftmSource.ReadOnly)
                            {
                                // This rewrites the caller's AMT change set, so that update will
                                // be treated as Noop afterwards.
                                amtSource.Operation = OperationType.Noop;
                            }
                            else
                            {
                                if ((ftmSource.Note != null))
                                {
                                    // Both notes are given the local source's Id so the two sides
                                    // of the conflict line up on one key.
                                    ftmSource.Note.Id = ftmSource.Id;
                                }

                                if ((amtSource.Note != null))
                                {
                                    amtSource.Note.Id = ftmSource.Id;
                                }
                                // repoIsEqual is passed on so the conflict can tell whether the
                                // repository link is one of the differences.
                                results.Sources.Add(new SourceConflict(ftmSource, amtSource, repoIsEqual));
                            }
                        }
                    }
                }

                foreach (var amtArtifact in amtChanges.Artifacts)
                {
                    // Artifacts are matched and compared the same way as repositories.
                    if (amtArtifact.Operation == OperationType.Update)
                    {
                        var ftmArtifact = ftmChanges.Artifacts.FirstOrDefault(a => (a.AmtId == amtArtifact.AmtId));
                        if ((ftmArtifact != null) && (ftmArtifact.Operation == OperationType.Update))
                        {
                            if (!ftmArtifact.Equals(amtArtifact))
                            {
                                results.Artifacts.Add(new ArtifactConflict(ftmArtifact, amtArtifact));
                            }
                        }
                    }
                }
            }
            return results;
        }
        /// <summary>
        /// Both ids empty counts as equal. Otherwise the local id must parse as a long and map
        /// through GetRepositoryAmtId to the same AMT id; for example "42" is equal only if
        /// repository 42's AmtId equals the AMT string. A non-numeric local id, or an empty one
        /// paired with a non-empty AMT id, gives false.
        /// </summary>
        private bool IsRepoEqualById(string ftmRepositoryId, string amtRepositoryId)
        {
            if (string.IsNullOrEmpty(ftmRepositoryId) && string.IsNullOrEmpty(amtRepositoryId))
            {
                return true;
            }

            if (long.TryParse(ftmRepositoryId, out long ftmRepoId))
            {
                return GetRepositoryAmtId(ftmRepoId) == amtRepositoryId;
            }

            return false;
        }
        /// <summary>
        /// Same rule as IsRepoEqualById, applied to sources through GetSourceAmtId; a local id that
        /// does not parse as a long is never equal to a non-empty AMT id.
        /// </summary>
        public bool IsSourceEqualById(string ftmSourceId, string amtSourceId)
        {
            if (string.IsNullOrEmpty(ftmSourceId) && string.IsNullOrEmpty(amtSourceId))
            {
                return true;
            }

            if (long.TryParse(ftmSourceId, out long ftmSourceIdLocal))
            {
                return GetSourceAmtId(ftmSourceIdLocal) == amtSourceId;
            }

            return false;
        }
        #endregion Incremental sync helper methods

        #region Async console task code

        private bool _cancelHandled;

        public bool HasErrors;
        #region IncrementalSync

        /// <summary>
        /// MaxCount is also the starting value of _rowCount below.
        /// </summary>
        const int MaxCount = 50;
        const int MaxTaskCount = 10;
        const int MaxRetryCount = 1;

        private bool _isIncrementalSync;
        /// <summary>
        /// Starts false on each new manager.
        /// </summary>
        private bool _incrementalSyncHasBeenAbortedOrCancelled = false;


        private IncrementalUpload _incrementalUpload = null;

        private ISyncErrorHandler _syncErrorHandler;

        private const string StringAuthorizationFailed = "Authorization failed";

        private int _lastProgress;

        #endregion
        private const int MAX_ATTEMP_COUNT = 0;
        /// <summary>
        /// Static, so one timer field is shared by every SyncManager, primary or alternate.
        /// </summary>
        private static System.Timers.Timer _changesTimer;
        private bool _firstTime = false;
        private bool _onlineVersionHasChanges = false;
        private int _checkCount = 0;

        #endregion
        #region Properties
        private readonly int _timerDefault = 60;
        /// <summary>
        /// Starts at MaxCount, so the row count begins at 50.
        /// </summary>
        private int _rowCount = MaxCount;
        #endregion
    }
}
