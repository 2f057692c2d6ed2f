using System;
using System.Threading;
using FTM.Services;
using WebServiceProxies.SyncService;
using FTM.Shared;
using FTM.Sync.Shared;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Provides functionality for continuously monitoring the status of a running sync.
    /// </summary>
    public class ProcessMonitor
    {
        /// <summary>
        /// The delay time in milliseconds between monitor events.
        /// </summary>
        private const int DefaultMonitorDelay = 5000;

        /// <summary>
        /// Gets fired as the sync status gets updates during the monitoring process.
        /// </summary>
        public event EventHandler<EventArgs<SyncStatus>> SyncStatusUpdated;

        /// <summary>
        /// The FTM sync service.
        /// </summary>
        private ISyncServiceProxy syncService;

        /// <summary>
        /// Sets a delay value between monitoring attempts.
        /// </summary>
        private int monitorDelay;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessMonitor"/> class.
        /// </summary>
        public ProcessMonitor() : this(DefaultMonitorDelay)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessMonitor"/> class.
        /// </summary>
        /// <param name="delay">Sets a delay value between monitoring attempts.</param>
        public ProcessMonitor(int delay)
        {
            syncService = SyncManager.Instance.Service;
            monitorDelay = delay;
        }

        /// <summary>
        /// Continuously checks the status of a sync and returns a SyncStatus object each monitor event.
        /// </summary>
        /// <param name="syncId">The sync ID to get monitored.</param>
        /// <returns>Returns the completed sync status.</returns>
        public SyncStatus MonitorStatus(Guid syncId)
        {
            try
            {
                SyncStatus syncStatus = null;

                do
                {
                    // Request the current status.
                    for (int i = 0; i < AppSettings.DefaultRetryC3; i++)
                    {
                        try
                        {
                            syncStatus = syncService.CheckSyncStatus(syncId);

                            // If successfull break out from retry loop
                            break;
                        }
                        catch (Exception e)
                        {
                            // If we retried the max number of times throw out of the retry loop
                            if (i == AppSettings.DefaultRetryC3 - 1)
                            {
                                // throw e resets the stack trace of the original exception before
                                // it is wrapped.
                                throw e;
                            }

                            // The first retry waits 10 seconds, later ones 60 seconds.
                            if (i == 0)
                            {
                                Thread.Sleep(AppSettings.ServiceTimeoutC10Sec);
                            }
                            else if (i > 0)
                            {
                                Thread.Sleep(AppSettings.ServiceTimeoutC60Sec);
                            }

                            // Log the retry attempt
                            SyncLog.AddLogEntry(string.Format("CheckSyncStatus failed. Re-try#: {0}", i + 1));
                        }
                    }

                    // Check if there was an error and fire an exception.

                    if (syncStatus.State == SyncState.Failed)
                    {
                        // A failed state ends monitoring at once; there is no limit on how long a
                        // non-failed, incomplete sync is polled.
                        throw new ProcessingException(ServiceType.Processing, syncStatus.ErrorDetails);
                    }
                    else if (syncStatus.State != SyncState.Complete)
                    {
                        // If registered fire the event for status updates.
                        if (SyncStatusUpdated != null)
                        {
                            // Updates are only raised for in-progress states; the completed status
                            // is returned instead of being sent to listeners.
                            SyncStatusUpdated(null, new EventArgs<SyncStatus>(syncStatus));
                        }

                        // Wait the a specified amount before checking again.
                        Thread.Sleep(monitorDelay);
                    }

                } while (syncStatus.State != SyncState.Complete);

                return syncStatus;
            }
            catch (Exception e)
            {
                if (e is ProcessingException)
                    throw;

                throw new ProcessingException(ServiceType.Unknown, e);
            }
        }
    }
}
