namespace FTM.Shared
{
    /// <summary>
    /// The kind of sync task; stored as an int in the sync state.
    /// </summary>
    public enum SyncType
    {
        Unknown = 0,
        Upload,
        Download,
        Create,
        Export,
        MediaExport,
        ExportPersonsIDs,
        IncrementalDownload,
        SyncFullIncrementalDownload,
        IncrementalSync,
        IncrementalValidate,
        ValidateIncrementalUpload
    }
}
