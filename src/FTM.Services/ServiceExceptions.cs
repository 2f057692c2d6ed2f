using System;

namespace FTM.Services
{
    /// <summary>
    /// The part of the service an error came from.
    /// </summary>
    public enum ServiceType
    {
        Unknown = 0,
        SyncService,
        FileUpload,
        Processing
    }

    /// <summary>
    /// A file download from the service failed.
    /// </summary>
    public class DownloadException : Exception
    {
        public DownloadException(ServiceType serviceType, Exception innerException)
            : this(serviceType, Guid.Empty, innerException, null)
        {
        }

        public DownloadException(ServiceType serviceType, string message)
            : this(serviceType, Guid.Empty, null, message)
        {
        }

        public DownloadException(ServiceType serviceType, Guid monitorId, Exception innerException, string message)
            : base(message ?? innerException?.Message ?? "Download failed.", innerException)
        {
            ServiceType = serviceType;
            MonitorId = monitorId;
        }

        public ServiceType ServiceType { get; }

        public Guid MonitorId { get; }
    }

    /// <summary>
    /// A file upload to the service failed.
    /// </summary>
    public class UploadException : Exception
    {
        public UploadException(ServiceType serviceType, Exception innerException)
            : this(serviceType, innerException, null)
        {
        }

        /// <summary>
        /// With a file, detail is the upload location: "Upload of {file} to {detail} failed.".
        /// </summary>
        public UploadException(ServiceType serviceType, Exception innerException, string detail, string file = null)
            : base(file != null ? $"Upload of {file} to {detail} failed." : detail ?? innerException?.Message ?? "Upload failed.", innerException)
        {
            ServiceType = serviceType;
        }

        public ServiceType ServiceType { get; }
    }

    /// <summary>
    /// A server job failed, or watching it failed.
    /// </summary>
    public class ProcessingException : Exception
    {
        public ProcessingException(ServiceType serviceType, string errorDetails)
            : base(string.IsNullOrEmpty(errorDetails) ? "Processing failed." : errorDetails)
        {
            ServiceType = serviceType;
        }

        public ProcessingException(ServiceType serviceType, Exception innerException)
            : base(innerException?.Message ?? "Processing failed.", innerException)
        {
            ServiceType = serviceType;
        }

        public ServiceType ServiceType { get; }
    }
}
