/*
 * Carries one license check outcome, either read from the server's snake_case JSON or built
 * locally on failure; Code and Message stay empty strings when the JSON omits them.
 */
using System.Text.Json.Serialization;

namespace CyvoBex;

public sealed class LicenseResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("activated_at")]
    public string? ActivatedAt { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("days_total")]
    public int DaysTotal { get; set; }

    [JsonPropertyName("days_remaining")]
    public int DaysRemaining { get; set; }
}
