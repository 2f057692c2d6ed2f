namespace TaldaTor.Shared
{
    /// <summary>
    /// The host's handle on a tree file's sync store, given to SyncManager.OpenDatabase.
    /// </summary>
    public interface ISyncManager
    {
    }
}
