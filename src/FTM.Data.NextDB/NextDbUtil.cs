namespace FTM.Data.NextDB
{
    public static class NextDbUtil
    {
        /// <summary>
        /// Hands back the hidden database key with the given index.
        /// </summary>
        public static string GetB(int index)
        {
            // The key is not part of this build: tree files are plain SQLite.
            return null;
        }
    }
}
