using System;
using System.IO;
using System.Net;
using FTM.Services;
using FTM.Shared;
using FTM.Sync.Shared;
using Ionic.Zip;

namespace FTM.Sync.Manager
{
    /// <summary>
    /// Provides functions for downloading the export file through the service.
    /// </summary>
    public class FileDownload : FileProcessor
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileDownload"/> class.
        /// </summary>
        public FileDownload()
        {
        }

        /// <summary>
        /// Downloads the data file from the server to the local file system and returns the file path. The file name
        /// is a unique file name on the local tamp directory
        /// </summary>
        /// <param name="monitorGuid">The guid for the service to monitor and prepare the file for download.</param>
        /// <param name="syncState">sync state</param>
        /// <returns>Path to the file containing the locally stored data for the family.</returns>
        public string DownloadDataFile(Guid monitorGuid, FtmSyncState syncState)
        {
            // Named after the monitor guid so each download gets its own temp file; the same name
            // is later reused for the extracted XML.
            string fileName = FileUtils.CreateTempFile(monitorGuid.ToString("D"), ".xml", true);
            if (syncState.TaskType == SyncType.MediaExport)
            {
                // Media exports instead use a name built from the FTM id, so a mapping file for a
                // tree always lands under the same name.
                fileName = FileUtils.CreateTempFile(string.Format("{0}_MediaUpload_Mapping", syncState.FtmId.ToString("D")), ".xml", true);
            }

            DownloadDataFile(monitorGuid, fileName, "", syncState.TaskType);

            return fileName;
        }

        /// <summary>
        /// Downloads the data file from the server to the local file system. The file name passed in should be a
        /// unique file name on the local file system.
        /// </summary>
        /// <param name="monitorGuid">The guid for the service to monitor and prepare the file for download.</param>
        /// <param name="fileName">Path to the file where the data will be saved.</param>
        public void DownloadDataFile(Guid monitorGuid, string fileName, string extraDataZipFileName = null, SyncType taskType = SyncType.Export)
        {
            try
            {
                string downloadUrl = string.Empty;
                try
                {
                    downloadUrl = syncService.GetDownloadUrl(monitorGuid);
                }
                catch (Exception e)
                {
                    throw new DownloadException(ServiceType.SyncService, monitorGuid, e, "Failed to request download url.");
                }
                bool isZipFile = false;
                string dataFile = null;

                // The URL comes from the service for this monitor guid, so a failure to get it is
                // reported separately as a sync service error.
                var operationRequest = WebRequest.Create(downloadUrl);
                operationRequest.Method = "GET";
                // Timeout is in milliseconds, so 30000 is 30 seconds for the request and response
                // headers.
                operationRequest.Timeout = 30000;

                using (var response = operationRequest.GetResponse())
                {
                    var contentType = response.ContentType;
                    Stream responseStream = response.GetResponseStream();

                    // The format is decided only by the Content-Type header; any value not listed,
                    // including one carrying a charset suffix, leaves dataFile null and leads to
                    // the ContentType exception below.
                    switch (contentType)
                    {
                        case "text/xml":
                            dataFile = fileName;
                            break;
                        case "application/zip":
                        case "application/x-zip":
                        case "application/x-zip-compressed":
                        case "application/x-compress":
                        case "application/x-compressed":
                            isZipFile = true;
                            // A zip body is saved beside the target with a .zip extension, so the
                            // XML can later be extracted to the original file name.
                            dataFile = Path.ChangeExtension(fileName, ".zip");
                            break;
                    }

                    if (!string.IsNullOrEmpty(dataFile))
                    {
                        using (responseStream)
                        {
                            using (var fileStream = File.Create(dataFile))
                            {
                                // ContentLength is -1 when the server sends no length; then
                                // totalBytes never equals changeBytes and progress is only
                                // reported on the time interval.
                                long totalBytes = response.ContentLength;
                                long changeBytes = 0;
                                byte[] buffer = null;
                                int bufferSize = 4096;
                                int bytesRead = 0;
                                // The loop writes one more zero-length chunk after the stream
                                // ends; that last pass is what reports the final progress.
                                do
                                {
                                    buffer = new byte[bufferSize];
                                    bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                                    fileStream.Write(buffer, 0, bytesRead);
                                    changeBytes += bytesRead;

                                    OnProgressChanged(totalBytes, changeBytes);
                                } while (bytesRead > 0);
                            }
                        }

                        if (isZipFile)
                        {
                            // The downloaded zip is copied into the sync log before extraction so
                            // the raw server result is kept.
                            using (ZipFile compressedFile = new ZipFile(dataFile))
                            {
                                if (taskType == SyncType.MediaExport)
                                {
                                    MediaSyncLog.SaveToZip(dataFile, DateTime.Now.ToString("HHmmss") + "_FileDownload");
                                }
                                else
                                {
                                    SyncLog.SaveToZip(dataFile, DateTime.Now.ToString("HHmmss") + "_FileDownload");
                                }

                                //extract entry and write to file that we need. 
                                foreach (var entry in compressedFile.Entries)
                                {
                                    // Every XML entry is written to the same fileName with
                                    // FileMode.Create, so if the archive holds several, only the
                                    // last one is kept.
                                    if (!entry.IsDirectory && !string.IsNullOrEmpty(entry.FileName) &&
                                        entry.FileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        using (var fileStream = new FileStream(fileName, FileMode.Create))
                                        {
                                            entry.Extract(fileStream);
                                        }
                                    }
                                }
                            }
                            // Removing the temporary zip is best effort; a failed delete must not
                            // turn a good download into an error.
                            try
                            {
                                File.Delete(dataFile);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        throw new DownloadException(ServiceType.FileUpload, "ContentType is not xml or zip: " + contentType);
                    }
                }
            }
            catch (Exception e)
            {
                if (taskType == SyncType.MediaExport)
                {
                    MediaSyncLog.AddLogEntry(e, string.Format("Error. FileDownload.DownloadDataFile({0}, {1})", monitorGuid, fileName));
                }
                else
                {
                    SyncLog.AddLogEntry(e, string.Format("Error. FileDownload.DownloadDataFile({0}, {1})", monitorGuid, fileName));
                }

                // Already-typed download errors are rethrown unchanged so their service type and
                // message survive; anything else is wrapped as Unknown.
                if (e is DownloadException)
                    throw;

                throw new DownloadException(ServiceType.Unknown, e);
            }
        }
    }
}
