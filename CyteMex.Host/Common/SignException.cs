using System;

namespace CyteMex.Host.Common
{
    /// <summary>
    /// A signing failure whose message the controllers return to the page as it is.
    /// </summary>
    [Serializable]
    public class SignException : Exception
    {
        public SignException(string message) : base(message)
        {
        }
    }
}
