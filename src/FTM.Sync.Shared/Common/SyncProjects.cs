using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FTM.Shared;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// One of two stores of project sync records (FtmSyncState), kept as JSON files in
    /// FileUtils.FtmApplicationData: the bulk store (first flag true) holds the state left by bulk
    /// uploads and downloads, the other the state of incremental syncs. Changes are written by
    /// SaveChanges, and on Dispose unless autoSave is false.
    /// </summary>
    public sealed class SyncProjects : IDisposable
    {
        private static readonly object FileLock = new object();

        private readonly string _path;
        private readonly bool _autoSave;
        private readonly List<FtmSyncState> _projects;
        private bool _changed;

        public SyncProjects(bool bulk = false, bool autoSave = true)
        {
            _path = Path.Combine(FileUtils.FtmApplicationData, bulk ? "BulkSyncProjects.json" : "SyncProjects.json");
            _autoSave = autoSave;
            lock (FileLock)
            {
                try
                {
                    _projects = File.Exists(_path) ? JsonSerializer.Deserialize<List<FtmSyncState>>(File.ReadAllText(_path)) : null;
                }
                catch (JsonException)
                {
                    // An unreadable store starts empty and is replaced on the next save.
                }
            }

            _projects ??= new List<FtmSyncState>();
        }

        public FtmSyncState FindProject(Guid ftmId)
        {
            return _projects.Find(p => p.FtmId == ftmId);
        }

        public FtmSyncState FindProject(long treeId)
        {
            return _projects.Find(p => p.TreeId == treeId);
        }

        /// <summary>
        /// Replaces the record of the same project (by FtmId, or by TreeId when the state has no FtmId), or adds it.
        /// </summary>
        public void UpdateProject(FtmSyncState state)
        {
            int index = state.FtmId != Guid.Empty
                ? _projects.FindIndex(p => p.FtmId == state.FtmId)
                : _projects.FindIndex(p => p.TreeId == state.TreeId);
            if (index >= 0)
                _projects[index] = state;
            else
                _projects.Add(state);
            _changed = true;
        }

        /// <summary>
        /// Removes the records of the project's local tree (FtmId) and of its online tree (TreeId).
        /// </summary>
        public void RemoveProject(FtmSyncState state)
        {
            if (state == null)
                return;

            _changed |= _projects.RemoveAll(p => p == state || (state.FtmId != Guid.Empty && p.FtmId == state.FtmId)
                || (state.TreeId > 0 && p.TreeId == state.TreeId)) > 0;
        }

        public void RemoveProject(long treeId)
        {
            _changed |= _projects.RemoveAll(p => p.TreeId == treeId) > 0;
        }

        public void SaveChanges()
        {
            lock (FileLock)
            {
                string temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(_projects));
                File.Move(temp, _path, true);
            }

            _changed = false;
        }

        public void Dispose()
        {
            if (_autoSave && _changed)
            {
                SaveChanges();
            }
        }
    }
}
