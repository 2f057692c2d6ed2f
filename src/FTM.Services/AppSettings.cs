namespace FTM.Services
{
    /// <summary>
    /// Retry count and waits (ms) for calls to the service.
    /// </summary>
    public static class AppSettings
    {
        public static int ServiceTimeoutC10Sec { get; set; } = 10000;

        public static int ServiceTimeoutC60Sec { get; set; } = 60000;

        public static int DefaultRetryC3 { get; set; } = 3;
    }
}
