using System;
using System.Threading;
using System.Threading.Tasks;

namespace FTM.Sync.Manager.SpecificSyncEntities
{
    /// <summary>
    /// Contract for specific entity synchronization
    /// </summary>
    public interface ISpecificSyncEntity
    {
        /// <summary>
        /// Execute synchronization for it's entities
        /// </summary>
        Task<bool> ExecuteAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Event to raise progress of execution
        /// </summary>
        event EventHandler<Tuple<int, int, string>> ExecutionProgress;

        /// <summary>
        /// Event to raise when execution done
        /// </summary>
        event EventHandler<bool> ExecutionDone;
    }
}
