/*
 * Uploads a batch of local media files in parallel and records each file's result, then copies the
 * new online ids onto the project's artifacts. Workers share one queue, one lock and one counter.
 * Each result goes into the caller's success map, the failed list or the unsupported callback. The
 * artifact pass runs only after Task.WaitAll returns, so it sees every success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FTM.Shared;
using FTM.Sync.Data;
using WebServiceProxies.API3.ServiceProvider;

namespace FTM.Sync.Shared.API3
{
    /// <summary>
    /// Stores local media files online before their records are sent: each supported file is uploaded
    /// (up to maxFails tries) by up to maxTasks workers, and new artifacts of the project get the
    /// online id of their file.
    /// </summary>
    public class API3MediaFilesUploader
    {
        /// <summary>
        /// The extension from Path.GetExtension is matched ignoring case, so "a.JPG" counts. A file
        /// with no extension or a null path goes to the unsupported callback and is never uploaded.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".pdf", ".doc", ".docx", ".txt", ".rtf"
        };

        public static API3MediaFilesUploader Instance { get; } = new API3MediaFilesUploader();

        private API3MediaFilesUploader()
        {
        }

        /// <summary>Raised with the number of files processed so far.</summary>
        public event Action<int> MediaFileProcessed;
        public event Action<ProcessEventArgs> NotifyTotalMediaCountToProcess;

        /// <summary>
        /// Fills success (local media id → online id) and failed; calls unsupported for a file that is
        /// neither an image nor a document.
        /// </summary>
        public void ProcessUploadMediaToAncestry(ref Project project, List<MediaUploaded> mediaToUpload, List<Tuple<int, Exception>> failed,
            Dictionary<string, string> success, Action<int> unsupported, int maxTasks, int maxFails)
        {
            // A null list is treated as empty and null entries are dropped, so the total announced
            // next counts only real items.
            var items = (mediaToUpload ?? new List<MediaUploaded>()).Where(m => m != null).ToList();
            NotifyTotalMediaCountToProcess?.Invoke(new ProcessEventArgs(GlobalStrings.UploadingMediaFiles, 0, items.Count));
            var queue = new Queue<MediaUploaded>(items);
            var sync = new object();
            int processed = 0;

            // Each worker takes items until the queue is empty. The dequeue and every write to
            // success, failed and processed happen under sync because several workers run at once.
            Action worker = () =>
            {
                while (true)
                {
                    MediaUploaded media;
                    lock (sync)
                    {
                        if (queue.Count == 0) return;
                        media = queue.Dequeue();
                    }

                    string onlineId = null;
                    Exception error = null;
                    bool isSupported = SupportedExtensions.Contains(Path.GetExtension(media.Path ?? string.Empty));
                    // Math.Max(1, maxFails) gives at least one try, so a maxFails of 0 still tries
                    // once. With maxFails 3 a file gets up to three tries, stopping at the first
                    // non-empty id, and error keeps the last try's exception.
                    for (int attempt = 0; isSupported && onlineId == null && attempt < Math.Max(1, maxFails); attempt++)
                    {
                        try
                        {
                            if (!File.Exists(media.Path)) throw new FileNotFoundException("Media file not found", media.Path);
                            onlineId = new UploadMediaFileServiceProvider(media.Path).SendRequest();
                            if (string.IsNullOrEmpty(onlineId)) throw new InvalidOperationException("No media id returned for " + media.Path);
                        }
                        catch (FileNotFoundException e)
                        {
                            // A missing file is not retried, because a later try would find it
                            // missing too.
                            error = e;
                            break;
                        }
                        catch (Exception e)
                        {
                            error = e;
                            onlineId = null;
                        }
                    }

                    int count;
                    lock (sync)
                    {
                        if (!isSupported) unsupported?.Invoke(media.Id);
                        else if (onlineId != null) success[media.Id.ToString()] = onlineId;
                        else failed.Add(Tuple.Create(media.Id, error));
                        // count is this file's place in completion order, from 1 to items.Count.
                        // The event fires outside the lock, so handlers may see the counts out of
                        // order.
                        count = ++processed;
                    }
                    if (isSupported && onlineId == null)
                    {
                        MediaSyncLog.AddLogEntry(error, $"Media {media.Id} ({media.Path}) not uploaded");
                    }
                    MediaFileProcessed?.Invoke(count);
                }
            };

            // There is one task per item, capped at maxTasks and never fewer than one: 10 items
            // with maxTasks 4 give 4 tasks, and 0 items give one task that returns at once.
            Task.WaitAll(Enumerable.Range(0, Math.Max(1, Math.Min(maxTasks, items.Count))).Select(_ => Task.Run(worker)).ToArray());

            foreach (var artifact in project?.Artifacts ?? new List<Artifact>())
            {
                // The success keys are media.Id.ToString(). An artifact matches when its ClientId,
                // or its Id when ClientId is empty, holds that text: uploading media 7 fills an
                // artifact keyed "7", unless that artifact already has an AmtId.
                var key = string.IsNullOrEmpty(artifact.ClientId) ? artifact.Id : artifact.ClientId;
                if (string.IsNullOrEmpty(artifact.AmtId) && key != null && success.TryGetValue(key, out var amtId))
                {
                    artifact.AmtId = amtId;
                }
            }
        }
    }
}
