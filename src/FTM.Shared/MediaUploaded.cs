namespace FTM.Shared
{
    /// <summary>
    /// A local media item (by its local id) and the path of its file.
    /// </summary>
    public class MediaUploaded
    {
        public int Id { get; set; }

        public string Path { get; set; }
    }
}
