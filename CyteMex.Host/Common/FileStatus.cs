/*
 * Outcome of one file in a signing request.
 */
namespace CyteMex.Host.Common
{
    public enum FileStatus
    {
        New,
        Signed,
        Error
    }
}
