using fenritor.Client.Exceptions;

namespace fenritor.Client;

/// <summary>
/// Thrown when a write was held to a version that the stored item no longer has; nothing was
/// changed.
/// </summary>
public class VersionMismatchException : FenritorApiException
{
    /// <summary>
    /// Creates the exception with the service's message.
    /// </summary>
    public VersionMismatchException(string message) : base(409, ErrorCodes.CONFLICT, message)
    {
    }
}
