namespace FTM.Sync.Shared
{
    /// <summary>
    /// Result of checking the link between the open tree and its online tree.
    /// </summary>
    public enum SyncValidateState
    {
        NotSet = 0,
        Unknown,
        Validating,
        ValidatingTreeId,
        Valid,
        Invalid,
        Error,
        NotSynced,
        SaveStateInProgress
    }

    public enum SyncValidateErrorType
    {
        NoFault = 0,
        Success,
        TreeIdNotFound,
        Http,
        Unauthorized
    }

    /// <summary>
    /// The hints step a tree must resume from; stored as an int in the sync state.
    /// </summary>
    public enum HintsSyncState
    {
        NotSet = 0,
        FilePersonNeedCalculations,
        FilePersonPreStepUpdate
    }

    /// <summary>
    /// An operation the service is asked to authorize.
    /// </summary>
    public enum SyncOperation
    {
        Upload,
        Download
    }

    /// <summary>
    /// Set by a sync task to tell the host how to handle the error it is reporting.
    /// </summary>
    public interface ISyncErrorHandler
    {
        bool ShouldSendErrorReport { get; set; }

        bool ShouldRetrySync { get; set; }
    }
}
