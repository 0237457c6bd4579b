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

    public ApiException(HttpStatusCode status, string error, Dictionary<string, string>? errors = null,
        string? message = null) : base(message ?? error)
    {
        Status = status;
        Error = error;
        // Callers read the field errors without a null check, so there is always a dictionary.
        Errors = errors ?? new();
    }
}

/// <summary>The tracker site's client.</summary>
public sealed partial class TrackerApi
{
    /// <summary>The JSON of the site and of the resume file: web defaults with snake_case names.</summary>
    public static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
}
