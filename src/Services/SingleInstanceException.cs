/*
 * Raised when another monitor already holds the same base folder.
 */
namespace Galmenix.ExternalIpMonitor.App.Services;

public sealed class SingleInstanceException : Exception
{
    public SingleInstanceException(string message) : base(message)
    {
    }
}
