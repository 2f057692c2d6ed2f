using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using TaldaTor.Shared.Interfaces;

namespace FTM.Shared
{
    /// <summary>
    /// Small comparison, conversion and threading helpers.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// File names that are never synchronized (folder and system helper files).
        /// </summary>
        private static readonly string[] IgnoredFileNames = { "thumbs.db", "desktop.ini", ".ds_store" };

        /// <summary>
        /// Compares two strings; null and empty count as equal.
        /// </summary>
        public static bool AreEqual(string first, string second, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
                return string.IsNullOrEmpty(first) && string.IsNullOrEmpty(second);

            return string.Equals(first, second, comparison);
        }

        /// <summary>
        /// Compares two places without regard to case and surrounding white space.
        /// </summary>
        public static bool IsPlaceEqual(string first, string second)
        {
            return AreEqual(first?.Trim(), second?.Trim(), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Compares two dates by their text; a missing date equals an empty one.
        /// </summary>
        public static bool IsDateEqual(FTM.Sync.Data.Date first, FTM.Sync.Data.Date second)
        {
            return AreEqual(first?.Value?.Trim(), second?.Value?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a sex fact value: "M"/"Male" and "F"/"Female" in any case; anything else is Unknown.
        /// </summary>
        public static Sex TranslateSex(string value)
        {
            switch (value?.Trim().ToUpperInvariant())
            {
                case "M":
                case "MALE":
                    return Sex.Male;
                case "F":
                case "FEMALE":
                    return Sex.Female;
                default:
                    return Sex.Unknown;
            }
        }

        public static bool IsFileIgnoredForSync(string path)
        {
            string name = Path.GetFileName(path ?? string.Empty).ToLowerInvariant();
            return Array.IndexOf(IgnoredFileNames, name) >= 0 || name.StartsWith("~$", StringComparison.Ordinal)
                || name.StartsWith("._", StringComparison.Ordinal);
        }

        /// <summary>
        /// Milliseconds to add to the local time to get the server time.
        /// </summary>
        public static double DetectDifferenceTime(DateTime serverTime, DateTime localTime)
        {
            return (serverTime - localTime).TotalMilliseconds;
        }

        /// <summary>
        /// Round-trip text of a date, independent of the current culture.
        /// </summary>
        public static string ConvertDateTimeToStringInvariant(DateTime value)
        {
            return value.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// End (exclusive) of the batch that starts at start: start + size, at most total.
        /// </summary>
        public static int GetEndItem(int start, int size, int total)
        {
            return Math.Min(start + size, total);
        }

        /// <summary>
        /// Starts the action on count worker tasks (at least one).
        /// </summary>
        public static Task[] RunParallelTasksWithAction(Action action, int count)
        {
            var tasks = new Task[Math.Max(1, count)];
            for (int i = 0; i < tasks.Length; i++)
            {
                tasks[i] = Task.Run(action);
            }

            return tasks;
        }
    }
}
