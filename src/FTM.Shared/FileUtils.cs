using System;
using System.IO;

namespace FTM.Shared
{
    /// <summary>
    /// Folders and temporary files used by the sync code. The folders come from
    /// <see cref="Settings"/> and are created on first use.
    /// </summary>
    public static class FileUtils
    {
        public static string FtmApplicationData
        {
            get { return EnsureFolder(Settings.Default.FtmApplicationDataFolder, "AppData"); }
        }

        public static string SharedTempDirectory
        {
            get { return EnsureFolder(Settings.Default.SharedTempFolder, "Temp"); }
        }

        /// <summary>
        /// Path of the tree file that is open in the host; set by the host.
        /// </summary>
        public static string FtmTreeDataFilePath { get; set; }

        public static string GetTempSyncMappingsDbFilePath()
        {
            return Path.Combine(SharedTempDirectory, "TempSyncMappings.sync");
        }

        /// <summary>
        /// Deletes the files of a folder that match a search pattern such as "{id}*.zip".
        /// </summary>
        public static void DeleteFiles(string directory, string searchPattern)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return;

            foreach (string file in Directory.GetFiles(directory, searchPattern))
            {
                Delete(file);
            }
        }

        /// <summary>
        /// Gives a temp file path "name.ext" in the shared temp folder. With overwrite an existing file
        /// of that name is deleted; otherwise a free name "name_N.ext" is chosen. The file is not created.
        /// </summary>
        public static string CreateTempFile(string name, string extension, bool overwrite)
        {
            string path = Path.Combine(SharedTempDirectory, name + NormalizeExtension(extension));
            if (overwrite)
            {
                Delete(path);
                return path;
            }

            int version = 0;
            return File.Exists(path) ? CreateNextTempFile(name, extension, ref version, false) : path;
        }

        /// <summary>
        /// Gives the first free path "prefix_N.ext" in the shared temp folder with N > version, and
        /// leaves N in version. With create the file is made empty.
        /// </summary>
        public static string CreateNextTempFile(string prefix, string extension, ref int version, bool create)
        {
            string path;
            do
            {
                version++;
                path = Path.Combine(SharedTempDirectory, prefix + "_" + version + NormalizeExtension(extension));
            } while (File.Exists(path));

            if (create)
            {
                File.Create(path).Dispose();
            }

            return path;
        }

        /// <summary>
        /// Deletes a file if it exists.
        /// </summary>
        public static void Delete(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static string NormalizeExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return string.Empty;

            return extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
        }

        private static string EnsureFolder(string folder, string defaultName)
        {
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "SyncManager", defaultName);
            }

            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
