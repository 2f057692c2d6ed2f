// Stand-in for the online tree service's file upload: an upload authorization names a file in the
// stand-in's store (uploads folder) and FileUploader copies the file there in chunks, reporting progress.
using System;
using System.IO;

namespace FTM.Services
{
    public class AuthorizationType
    {
        public EndpointType Endpoint { get; set; }
        public string FileID { get; set; }
    }

    public class EndpointType
    {
        public string Location { get; set; }
    }

    public class FileUploader
    {
        public event EventHandler TotalBytesTransfered;

        public long FileSize { get; private set; }
        public long Offset { get; private set; }

        public void UploadFile(string filePath, string location)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(location));
            using (var source = File.OpenRead(filePath))
            using (var target = File.Create(location))
            {
                FileSize = source.Length;
                Offset = 0;
                var buffer = new byte[65536];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    Offset += read;
                    TotalBytesTransfered?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
