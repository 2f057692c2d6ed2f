/*
 * Writes timestamped text lines and zipped file copies for two separate logs. Each log is a static
 * SyncLogFile, and that object's lock serialises its writes, zip updates and close. Every write
 * rebuilds the path from FileUtils.FtmApplicationData, so the writer reopens if that folder
 * changes. Errors while logging are swallowed, so callers never see them.
 */
using System;
using System.IO;
using FTM.Shared;
using Ionic.Zip;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// Log of the sync tasks: lines in Logs/SyncLog.log under FileUtils.FtmApplicationData, and
    /// copies of the exchanged files in Logs/SyncLog.zip.
    /// </summary>
    public static class SyncLog
    {
        private static readonly SyncLogFile Log = new SyncLogFile("SyncLog");

        public static void AddLogEntry(string message, FtmSyncState state = null)
        {
            // With a state given, its tree id and sync id are appended, so the lines of different
            // tasks can be told apart.
            Log.Write(state == null ? message : $"{message} (tree {state.TreeId}, sync {state.SyncId})");
        }

        public static void AddLogEntry(Exception exception, string message)
        {
            // The exception's text follows the message on a new line. Concatenation turns a null
            // exception into empty text.
            Log.Write(message + Environment.NewLine + exception);
        }

        public static void SaveToZip(string file, string entryName)
        {
            Log.SaveToZip(file, entryName);
        }
    }

    /// <summary>
    /// Log of the media tasks, kept like <see cref="SyncLog"/> in MediaSyncLog.log / .zip.
    /// </summary>
    public static class MediaSyncLog
    {
        private static readonly SyncLogFile Log = new SyncLogFile("MediaSyncLog");

        public static void AddLogEntry(Exception exception, string message)
        {
            Log.Write(message + Environment.NewLine + exception);
        }

        public static void SaveToZip(string file, string entryName)
        {
            Log.SaveToZip(file, entryName);
        }

        public static void Close()
        {
            Log.Close();
        }
    }

    /// <summary>
    /// One log file and its zip. Logging never throws: a failure to write is dropped.
    /// </summary>
    internal sealed class SyncLogFile
    {
        private readonly string _name;
        private readonly object _lock = new object();
        private StreamWriter _writer;
        private string _path;

        internal SyncLogFile(string name)
        {
            _name = name;
        }

        private string Folder
        {
            get { return Path.Combine(FileUtils.FtmApplicationData, "Logs"); }
        }

        internal void Write(string text)
        {
            lock (_lock)
            {
                try
                {
                    string folder = Folder;
                    string path = Path.Combine(folder, _name + ".log");
                    // The file is opened lazily on the first write and reopened after Close or a
                    // change of folder.
                    if (_writer == null || _path != path)
                    {
                        Close();
                        Directory.CreateDirectory(folder);
                        // Append keeps earlier runs' lines. FileShare.ReadWrite lets other readers
                        // open the file while it is held open, and AutoFlush puts each line on
                        // disk as it is written.
                        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                        _path = path;
                    }

                    // Each line holds the local time to milliseconds, the managed thread id in
                    // brackets, then the text.
                    _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {text}");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Adds a copy of the file to the zip as entryName + the file's extension, replacing an entry of that name.
        /// </summary>
        internal void SaveToZip(string file, string entryName)
        {
            lock (_lock)
            {
                try
                {
                    string folder = Folder;
                    Directory.CreateDirectory(folder);
                    using (var zip = new ZipFile(Path.Combine(folder, _name + ".zip")))
                    {
                        // The entry takes the file's extension: file "x.json" with entryName
                        // "upload" becomes "upload.json".
                        string name = entryName + Path.GetExtension(file);
                        // The old entry of that name is removed first so the zip never holds two
                        // entries under one name.
                        if (zip.ContainsEntry(name))
                        {
                            zip.RemoveEntry(name);
                        }

                        // An empty directory path puts the entry at the zip's root, and it is then
                        // renamed to name.
                        zip.AddFile(file, string.Empty).FileName = name;
                        zip.Save();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writers are disposed under the same lock as writes, so no write can be in progress. The
        /// next Write opens the file again.
        /// </summary>
        internal void Close()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
                _path = null;
            }
        }
    }
}
