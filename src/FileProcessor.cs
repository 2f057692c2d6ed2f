using System;
using WebServiceProxies.SyncService;
using FTM.Sync.Shared;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Base class for all file processors like file export or download to and from web service.
    /// </summary>
    public class FileProcessor
    {
        /// <summary>
        /// In seconds; a progress event fires at most about this often, apart from the final one.
        /// </summary>
        private const double DefaultNotificationInterval = 10;

        /// <summary>
        /// Default sync service proxy.
        /// </summary>
        protected ISyncServiceProxy  syncService;

        /// <summary>
        /// Reference to the sync manager object to be used to fire event notifications.
        /// </summary>
        protected SyncManager        syncManager;

        /// <summary>
        /// Timestamp when last notification was send.
        /// </summary>
        protected DateTime           lastUpdate;

        /// <summary>
        /// Time interval for continuous notification (in seconds).
        /// </summary>
        protected TimeSpan           notificationInterval;

        /// <summary>
        /// Protected initializing constructor.
        /// </summary>
        protected FileProcessor()
        {
            syncManager = SyncManager.Instance;
            syncService = syncManager.Service;
            notificationInterval = TimeSpan.FromSeconds(DefaultNotificationInterval);
            // Starts the throttle clock at construction, so the first progress report waits for a
            // full interval unless the transfer is already complete.
            lastUpdate = DateTime.Now;
        }

        /// <summary>
        /// Fires progress change notification when ready and resets the timeout counter.
        /// </summary>
        /// <param name="totalBytes">Total bytes to transfer.</param>
        /// <param name="changeBytes">Bytes transfered so far.</param>
        protected void OnProgressChanged(long totalBytes, long changeBytes)
        {
            TimeSpan timeSpan = new TimeSpan(DateTime.Now.Ticks - lastUpdate.Ticks);
            // The completion case bypasses the throttle so listeners always see the final total,
            // for example 4096 of 4096 bytes.
            if (timeSpan.TotalSeconds > notificationInterval.TotalSeconds || totalBytes == changeBytes)
            {
                // Fire event notification.
                syncManager.OnProcessingChanged(totalBytes, changeBytes);

                // Throttle down event notification.
                lastUpdate = DateTime.Now;
            }
        }
    }
}
