using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace MelveVo.Plugin.Marketplace.Skroutz.Services;

/// <summary>
/// Wraps a Skroutz.gr API call result, capturing the runtime request and response
/// details at the time the call was made.
/// </summary>
public class SkroutzResponse<TResult>
{
    /// <summary>Gets or sets a value indicating whether the request was successful.</summary>
    public bool IsSuccess { get; set; }

    /// <summary>Gets or sets the HTTP status code returned by Skroutz.gr.</summary>
    public int StatusCode { get; set; }

    /// <summary>Gets or sets the HTTP method used (GET, POST, PUT, DELETE).</summary>
    public string? Method { get; set; }

    /// <summary>Gets or sets the full request URL (path + query string).</summary>
    public string? Url { get; set; }

    /// <summary>Gets or sets the outgoing request body.</summary>
    public string? RequestBody { get; set; }

    /// <summary>
    /// Gets or sets the masked <c>X-Auth-Token</c> value for inclusion in log entries.
    /// </summary>
    public string? TokenMask { get; set; }

    /// <summary>Gets or sets the raw response body returned by the server.</summary>
    public string? Body { get; set; }

    /// <summary>Gets or sets the parsed result data.</summary>
    public TResult? Data { get; set; }

    /// <summary>Gets or sets a human-readable error description when <see cref="IsSuccess"/> is <c>false</c>.</summary>
    public string? Error { get; set; }

    /// <summary>Gets or sets the API error code returned by Skroutz.gr.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>Gets or sets the Skroutz.gr request identifier, when returned.</summary>
    public string? RequestId { get; set; }

    /// <summary>Gets or sets the round-trip duration in milliseconds.</summary>
    public int DurationMs { get; set; }

    /// <summary>
    /// Formats the request/response details as human-readable text for use in log entries.
    /// </summary>
    /// <returns>A multi-line string suitable for <c>Log.Details</c>.</returns>
    public string FormatDetails()
    {
        var sb = new StringBuilder();

        sb.AppendLine($"{Method} {Url}");

        if (!string.IsNullOrEmpty(TokenMask))
            sb.AppendLine($"X-Auth-Token: {TokenMask}");

        if (!string.IsNullOrEmpty(RequestBody))
            sb.AppendLine(TryPrettyJson(RequestBody));

        sb.AppendLine();
        sb.AppendLine(StatusCode > 0
            ? $"{StatusCode} ({DurationMs} ms){(string.IsNullOrEmpty(RequestId) ? string.Empty : $" | {RequestId}")}"
            : "(no response)");

        if (!string.IsNullOrEmpty(Body))
            sb.AppendLine(TryPrettyJson(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            sb.AppendLine();
            sb.AppendLine($"Error: {Error}");
        }

        return SkroutzLogService.Truncate(sb.ToString().TrimEnd(), SkroutzDefaults.MaxLoggedBodyLength);
    }

    /// <summary>
    /// Attempts to parse <paramref name="raw"/> as JSON and reformat it with indentation.
    /// Returns the original string unchanged if it is not valid JSON.
    /// </summary>
    /// <param name="raw">The string to format.</param>
    /// <returns>Pretty-printed JSON, or the original string.</returns>
    static string TryPrettyJson(string raw)
    {
        try
        {
            var token = JsonConvert.DeserializeObject<JToken>(raw, SkroutzHttpClient.SerializerSettings);
            return token?.ToString(Formatting.Indented) ?? raw;
        }
        catch
        {
            return raw;
        }
    }
}
