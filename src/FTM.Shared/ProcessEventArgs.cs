using System;

namespace FTM.Shared
{
    /// <summary>
    /// Progress of a long operation; -1 for a count that is not known.
    /// </summary>
    public class ProcessEventArgs : EventArgs
    {
        public ProcessEventArgs(string text, int processedCount, int totalCount)
        {
            Text = text;
            ProcessedCount = processedCount;
            TotalCount = totalCount;
        }

        public string Text { get; }

        public int ProcessedCount { get; }

        public int TotalCount { get; }
    }
}
