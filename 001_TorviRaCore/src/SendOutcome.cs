namespace TorviRa.Core;

// What one send round trip came to: sent, to be retried, a completed flight,
// or one that had already ended on the site.
public enum SendOutcome
{
    /// <summary>
    /// Either of the last two means the flight is over, here or on the site.
    /// </summary>
    Sent, WillRetry, Finished, EndedOnSite,
}
