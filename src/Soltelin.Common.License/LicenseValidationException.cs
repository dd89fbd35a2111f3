/*
 * Exception type for license validation failures, offering the usual message, inner-exception and
 * parameterless constructors plus a serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Soltelin.Common.License
{
    [Serializable]
    public class LicenseValidationException : Exception
    {
        public LicenseValidationException(string message) : base(message)
        {
        }

        public LicenseValidationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public LicenseValidationException()
        {
        }

        /// <summary>
        /// Lets a formatter rebuild the exception from serialized data, which the Serializable
        /// attribute relies on.
        /// </summary>
        protected LicenseValidationException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
