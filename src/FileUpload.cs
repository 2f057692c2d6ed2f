using System;
using System.IO;
using System.Threading;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Shared;
using Ionic.Zip;
using File = System.IO.File;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Provides functionality for writing an exported file, authorizing, and uploading it through the service.
    /// </summary>
    public class FileUpload : FileProcessor
    {
        /// <summary>
        /// File uploader object to be used for async upload.
        /// </summary>
        private FileUploader fileUploader;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileUpload"/> class.
        /// </summary>
        public FileUpload()
        {
        }

		/// <summary>
		/// Uploads the data file contained in the export file to the web server to be imported into the users
		/// account on the server.
		/// </summary>
		/// <param name="state">sync state</param>
        /// <param name="extraDataZipFile">extra data zip file</param>
        /// <param name="options"> All the options selected by the user.</param>
        /// <returns>Sync guid</returns>
		public Guid UploadData(FtmSyncState state, string extraDataZipFile, SyncImportOptions options = null)
        {
            try
            {
                // Inputs are checked before any service call so a bad state fails fast without
                // taking an upload authorization.
                if (!File.Exists(state.ProjectFile))
                {
                    throw new FileNotFoundException("Upload file not found.", state.ProjectFile);
                }

                if (string.IsNullOrEmpty(state.TreeName))
                {
                    throw new ArgumentException("Tree name cannot be empty.", "FtmSyncState.TreeName");
                }

                // Authorize the upload.
                AuthorizationType authorization = null;
                // Three attempts, waiting 10 seconds after the first failure and 60 seconds after
                // the second; the third failure throws. The break leaves the loop on success, so a
                // non-null authorization is used below.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        authorization = syncService.GetUploadAuthorization();
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (i == 0)
                        {
                            Thread.Sleep(AppSettings.ServiceTimeoutC10Sec);
                        }
                        else if (i == 1)
                        {
                            Thread.Sleep(AppSettings.ServiceTimeoutC60Sec);
                        }
                        else
                        {
                            throw new UploadException(ServiceType.SyncService, ex, "Authorize upload failed.");
                        }
                    }
                }

                // Compress file
                string compressedPath = null;
                try
                {
                    compressedPath = CompressFile(state.ProjectFile, extraDataZipFile);
                    if (state.TaskType == SyncType.MediaExport)
                    {
                        MediaSyncLog.SaveToZip(compressedPath, DateTime.Now.ToString("HHmmss") + "_FileUpload");
                    }
                    else
                    {
                        SyncLog.SaveToZip(compressedPath, DateTime.Now.ToString("HHmmss") + "_FileUpload");
                    }

                    // Now the file should be uploaded to the server.
                    fileUploader = new FileUploader();
                    fileUploader.TotalBytesTransfered += BytesUploaded;
                    // The zip path is still passed to the finalize calls below after this delete,
                    // so those calls get the path and must not expect the file to exist.
                    fileUploader.UploadFile(compressedPath, authorization.Endpoint.Location);
                    FileUtils.Delete(compressedPath);
                }
                catch (Exception ex)
                {
                    // If CompressFile or logging fails, authorization is still set here because
                    // the retry loop only exits with a value or by throwing.
                    throw new UploadException(ServiceType.FileUpload, ex, authorization.Endpoint.Location, state.ProjectFile);
                }

                Guid syncId = Guid.Empty;
                if (state.TaskType == SyncType.IncrementalValidate)
                {
                    syncManager.FinalizeIncrementalValidate(state.SyncId, authorization.FileID);
                    syncId = state.SyncId;
                }
                else if (state.TaskType == SyncType.IncrementalSync)
                {
                    syncManager.FinalizeIncrementalSync(state.SyncId, state.FileId, compressedPath, authorization.FileID);
                    syncId = state.SyncId;
                }
                else if (state.TaskType == SyncType.MediaExport)
                {
                    syncId = syncManager.FinalizeMediaSync(authorization.FileID, compressedPath, state.TreeId);
                }
                else
                {
                    // Create uses the FTM file name as the first name argument, other types use
                    // the tree name; options must be non-null on this path.
                    syncId = syncManager.FinalizeSyncImport(authorization.FileID, compressedPath,
                        (state.TaskType == SyncType.Create)? options.FtmFilename : options.TreeName,
                        options.TreeName, options.TreeRights, options.ExcludeInSearch);
                }

                return syncId;
            }
            catch (Exception e)
            {
                if (e is UploadException)
                    throw;

                throw new UploadException(ServiceType.Unknown, e);
            }
        }

		/// <summary>
		/// Compresses the export file for uploading.
		/// </summary>
		/// <param name="filePath">The export file to be uploaded.</param>
        /// <param name="extraDataFile"> extra data file </param>
		/// <returns>Path to the compressed file.</returns>
		private string CompressFile(string filePath, string extraDataFile)
        {
            // The temp name is taken from the export file name, so the zip has the same base name
            // as the project file.
            string zipPath = FileUtils.CreateTempFile(Path.GetFileNameWithoutExtension(filePath), "zip", false);
            using (var zip = new ZipFile(zipPath))
            {
                // The empty directory path places the file at the root of the archive.
                zip.AddFile(filePath, "");
                if (!string.IsNullOrEmpty(extraDataFile) && File.Exists(extraDataFile))
                {
                    // Extra data is renamed to ftmdata.zip inside the archive no matter what its
                    // local name is; a missing file is skipped silently.
                    zip.AddFile(extraDataFile, "").FileName = "ftmdata.zip";
                }
                zip.Save();
            }

            return zipPath;
        }

        /// <summary>
        /// Event handler to be called as file uploader notifies about uploaded status.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="arguments">Event arguments.</param>
        private void BytesUploaded(object sender, EventArgs arguments)
        {
            // Fire event notification through sync manager.
            OnProgressChanged(fileUploader.FileSize, fileUploader.Offset);
        }
    }
}
