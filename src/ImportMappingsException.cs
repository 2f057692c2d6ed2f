/*
 * Exception type for import-mapping failures with the usual constructors; the form taking only an
 * inner exception reuses that exception's message, so the inner exception must not be null.
 */
using System;
using System.Runtime.Serialization;

namespace FTM.Sync.Manager
{
    [Serializable()]
    public class ImportMappingsException : Exception
    {
        public ImportMappingsException() { }

        public ImportMappingsException(string message) : base(message) { }

        public ImportMappingsException(Exception innerException)
            : base(innerException.Message, innerException) { }

        public ImportMappingsException(string message, Exception innerException) : base(message, innerException) { }

        protected ImportMappingsException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }
    }

}
