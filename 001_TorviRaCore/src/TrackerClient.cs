using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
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

    /// <summary>A call to the site that failed; the message is a sentence the pilot can read.</summary>
    public ApiException(HttpStatusCode status, string error, Dictionary<string, string>? errors, string message)
        : base(message)
    {
        Status = status;
        Error = error;
        // Callers read the field errors without a null check, so there is always a dictionary.
        Errors = errors ?? new();
    }
}

/// <summary>The tracker site's client.</summary>
public sealed partial class TrackerApi : IFlightApi
{
    /// <summary>The JSON of the site and of the resume file: web defaults with snake_case names.</summary>
    public static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient _http;

    /// <summary>A client of the site at <paramref name="server"/>, naming this app's version to it.</summary>
    public TrackerApi(Uri server, string version)
    {
        _http = new HttpClient { BaseAddress = server, Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("TorviRa", version));
    }

    /// <summary>The device token from the sign-in; null while signed out.</summary>
    public string? Token { get; set; }

    /// <summary>True while the flight being tracked is a free flight, whose calls go to the free-flight routes.</summary>
    public bool Free { get; set; }

    // The error body the site sends with a failure status.
    private sealed record SiteError(string? Error, string? Message, Dictionary<string, string>? Errors);

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body,
        CancellationToken ct, bool signIn = false, HttpCompletionOption read = HttpCompletionOption.ResponseContentRead)
    {
        using var request = new HttpRequestMessage(method, path);
        if (Token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        var response = await _http.SendAsync(request, read, ct);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            // The sign-in calls carry no session to lose, so a refusal there is an ordinary error.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !signIn) throw new SignedOutException();
            SiteError? said = null;
            try { said = await response.Content.ReadFromJsonAsync<SiteError>(Json, ct); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
            var code = (int)response.StatusCode;
            var message = said?.Message
                ?? (said?.Errors is { Count: > 0 } errors ? string.Join(" ", errors.Values) : null)
                ?? $"The website couldn't do that ({code.ToString(CultureInfo.InvariantCulture)} {response.ReasonPhrase}).";
            throw new ApiException(response.StatusCode, said?.Error ?? code.ToString(CultureInfo.InvariantCulture),
                said?.Errors, message);
        }
    }

    // orNone lets "no content" through as null; otherwise an empty answer is as unreadable as a
    // broken one, so callers never get a null.
    private async Task<T> CallAsync<T>(HttpMethod method, string path, object? body = null,
        CancellationToken ct = default, bool signIn = false, bool orNone = false)
    {
        using var response = await SendAsync(method, path, body, ct, signIn);
        try
        {
            var value = response.StatusCode == HttpStatusCode.NoContent ? default
                : await response.Content.ReadFromJsonAsync<T>(Json, ct);
            if (value == null && !orNone) throw new JsonException("The answer was empty.");
            return value!;
        }
        catch (JsonException)
        {
            throw new ApiException(response.StatusCode, "bad_reply", null,
                "The website sent an answer the tracker couldn't read.");
        }
    }

    private async Task CallAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        using var response = await SendAsync(method, path, body, ct);
    }

    // Streams a file to the given path, reporting the share done from 0 to 1.
    private async Task DownloadAsync(string path, string to, IProgress<double>? progress, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, ct, read: HttpCompletionOption.ResponseHeadersRead);
        var length = response.Content.Headers.ContentLength;
        await using var from = await response.Content.ReadAsStreamAsync(ct);
        await using var file = File.Create(to);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await from.ReadAsync(buffer, ct)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            if (length is > 0) progress?.Report((double)done / length.Value);
        }
        progress?.Report(1);
    }

    // A path segment taken from what the pilot or the site typed.
    private static string Seg(string value) => Uri.EscapeDataString(value);

    private static string Num(double value) => value.ToString(CultureInfo.InvariantCulture);
}
