/*
 * Internal serializable exception type that adds no state; each constructor only forwards its
 * message, inner exception or serialization data to System.Exception.
 */
namespace CyteMex.Core.Common
{
    using System;
    using System.Runtime.Serialization;
    using CyteMex.Core.Common;

    [Serializable]
    internal class CertificateException : Exception
    {
        public CertificateException()
        {
        }

        public CertificateException(string message) : base(message)
        {
        }

        public CertificateException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor, which lets the Serializable attribute rebuild the base
        /// fields.
        /// </summary>
        protected CertificateException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
