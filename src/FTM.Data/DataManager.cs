using FTM.Data.NextDB;

namespace FTM.Data
{
    /// <summary>
    /// The host's data service for one tree file: gives the sync code the tree's own data through NextDB.
    /// </summary>
    public class DataManager : TaldaTor.Shared.Interfaces.IDataService
    {
        /// <param name="treeFilePath">The tree's SQLite file (the same file the sync store uses).</param>
        public DataManager(string treeFilePath)
        {
            NextDB = new FtmDatabaseNext(treeFilePath);
        }

        public IFtmDatabaseNext NextDB { get; }
    }
}
