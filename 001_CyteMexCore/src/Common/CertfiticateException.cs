namespace CyteMex.Core.Common
{
    using System;
    using System.Runtime.Serialization;
    using CyteMex.Core.Common;

    [Serializable]
    internal class CertfiticateException : Exception
    {
        public CertfiticateException()
        {
        }

        public CertfiticateException(string message) : base(message)
        {
        }

        public CertfiticateException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor, which a serializable exception needs to be rebuilt from
        /// serialized data on the other side.
        /// </summary>
        protected CertfiticateException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
