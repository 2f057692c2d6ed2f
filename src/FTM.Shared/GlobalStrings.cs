/*
 * Constant progress texts that get their numbers through string.Format. Some counters take the
 * done count and a total. Others take only a running count, for runs whose total is not known. The
 * people formats also take the word person or people as an extra argument, picked from the two
 * small-word constants.
 */
namespace FTM.Shared
{
    /// <summary>
    /// Progress texts shown by the host; placeholders are filled with string.Format.
    /// </summary>
    public static class GlobalStrings
    {
        public const string AnalyzingOnlineChanges = "Analyzing online changes...";
        /// <summary>
        /// Fills the last slot of the people formats. For example,
        /// string.Format(DownloadPersonsFormatter, 3, 10, PeopleStringSmall) gives "Downloading
        /// people: 3 of 10".
        /// </summary>
        public const string PersonStringSmall = "person";
        public const string PeopleStringSmall = "people";

        /// <summary>{0} downloaded, {1} total, {2} "person"/"people".</summary>
        public const string DownloadPersonsFormatter = "Downloading {2}: {0} of {1}";
        /// <summary>{0} downloaded, {1} "person"/"people".</summary>
        public const string DownloadPeopleIndefiniteAmountFormatter = "Downloading {1}: {0}";
        /// <summary>
        /// {0} is the done count and {1} the total. Passing fewer arguments than the highest
        /// placeholder makes string.Format throw a FormatException.
        /// </summary>
        public const string DownloadCitationsFormatter = "Downloading citations: {0} of {1}";
        public const string DownloadSourcesFormatter = "Downloading sources: {0} of {1}";
        public const string DownloadRepositoriesFormatter = "Downloading repositories: {0} of {1}";
        /// <summary>
        /// Has only {0}, for a run of unknown size. A total passed as a second argument is ignored.
        /// </summary>
        public const string DownloadMediasIndefiniteFormatter = "Downloading media items: {0}";

        /// <summary>
        /// These have no placeholders, so string.Format returns them unchanged as long as they hold
        /// no braces.
        /// </summary>
        public const string UploadingDataToAncestry = "Uploading data to the online tree...";
        public const string UploadingMediaFiles = "Uploading media files...";
        public const string UploadMediaFilesFormatter = "Uploading media files: {0} of {1}";
        public const string ProgressCreateNewPeopleOnAncestryFormatter = "Creating people in the online tree: {0} of {1}";
        /// <summary>{0} done, {1} total, {2} "person"/"people".</summary>
        public const string SyncPeopleFormatter = "Synchronizing {2}: {0} of {1}";
        /// <summary>
        /// Takes the same argument order as the download counters: done count first, then the
        /// total.
        /// </summary>
        public const string SyncCitationsFormatter = "Synchronizing citations: {0} of {1}";
        public const string SyncSourcesFormatter = "Synchronizing sources: {0} of {1}";
        public const string SyncRepositoriesFormatter = "Synchronizing repositories: {0} of {1}";
        public const string SyncMediaFormatter = "Synchronizing media: {0} of {1}";

        /// <summary>
        /// Given name of the placeholder people made online before their data is uploaded.
        /// </summary>
        public const string UploadingPersonFakePrefix = "Uploading person";
    }
}
