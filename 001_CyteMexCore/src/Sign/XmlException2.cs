using System;

namespace CyteMex.Core.Sign
{
    /// <summary>
    /// An invoice XML that cannot be read; the inner exception says why.
    /// </summary>
    [Serializable]
    public class XmlException2 : Exception
    {
        public XmlException2(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
