using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FTM.Sync.Shared;
using Sync.ATM3;
using Sync.ATM3.Model;

namespace FTM.Sync.Manager
{
    public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// Serialises the person requests of the clean-up workers.
        /// </summary>
        private readonly object personRequestLock = new object();
        private int changesTimerHoldDepth;
        private bool holdStoppedChangesTimer;

        /// <summary>
        /// Person gids (member-tree form) queued per identifier for the next clean-up round.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> treePersons = new Dictionary<string, HashSet<string>>();
        private readonly object treePersonsLock = new object();

        /// <summary>
        /// Person gids already sent by a clean-up worker.
        /// </summary>
        private readonly HashSet<string> updatedPersons = new HashSet<string>();
        private readonly object updatedPersonsLock = new object();

        /// <summary>
        /// HoldChangesTimer(false) before and HoldChangesTimer(true) after each person request (calls
        /// nest): while a request runs the online-change poll is held, and it goes on after the
        /// outermost one.
        /// </summary>
        private void HoldChangesTimer(bool done)
        {
            lock (personRequestLock)
            {
                if (!done)
                {
                    if (changesTimerHoldDepth++ == 0 && _changesTimer != null && _changesTimer.Enabled)
                    {
                        _changesTimer.Stop();
                        holdStoppedChangesTimer = true;
                    }
                }
                else if (changesTimerHoldDepth > 0 && --changesTimerHoldDepth == 0 && holdStoppedChangesTimer)
                {
                    holdStoppedChangesTimer = false;
                    _changesTimer?.Start();
                }
            }
        }

        /// <summary>
        /// The member-tree person gid (as GidHelper.GeneratePersonGID makes it) of a person gid.
        /// </summary>
        private Gid GenerateMemberTreePersonGid(Gid gid)
        {
            return gid == null ? null : GidHelper.GeneratePersonGID(GidHelper.GetIdentifier(gid));
        }

        /// <summary>
        /// The state a sync task works on: the current one, or a new one when no tree is linked. The
        /// sync id (not kept in the database) is this machine's sync record of the linked tree.
        /// </summary>
        internal FtmSyncState GetTaskState()
        {
            FtmSyncState state = GetCurrentState() ?? new FtmSyncState();
            state.Status = state.Status ?? new FTM.Services.SyncStatus { TreeId = state.TreeId };
            if (state.SyncId == Guid.Empty && state.TreeId > 0)
            {
                try
                {
                    var tree = LastTreeAttributes?.TreeId == state.TreeId ? LastTreeAttributes : GetSyncAttributes(state.TreeId);
                    state.SyncId = GetSyncRecordForMachine(tree)?.SyncId ?? Guid.Empty;
                }
                catch (Exception exc)
                {
                    SyncLog.AddLogEntry(exc, $"Can't get the sync record of tree {state.TreeId}");
                }
            }
            return state;
        }
    }
}

namespace FTM.Utilities
{
    public static class ConcurrentDictionaryExtensions
    {
        /// <summary>
        /// Adds the value, or replaces the one stored under the key.
        /// </summary>
        public static void ForceAdd<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary.AddOrUpdate(key, value, (k, old) => value);
        }
    }
}
