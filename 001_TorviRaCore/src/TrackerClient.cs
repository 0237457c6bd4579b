using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TorviRa.Core;

/// <summary>
/// Thrown for a signed-out session, so callers can tell it apart from other request failures.
/// </summary>
public sealed class SignedOutException : Exception
{
    public SignedOutException() : base("Signed out of the tracker.") { }
}

public sealed class ApiException : Exception
{
    public HttpStatusCode Status { get; }
    public string Error { get; }
    public Dictionary<string, string>? Errors { get; }
}
