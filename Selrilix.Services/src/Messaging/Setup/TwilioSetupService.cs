using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Selrilix.Services.Messaging.Setup;

/// <summary>
/// Twilio REST API calls for the setup wizard, and the webhook update TwilioVoiceProvider makes
/// when its tunnel address changes. Every call authenticates with the Account SID and Auth Token.
/// </summary>
public class TwilioSetupService
{
    private const string ApiBaseUrl = "https://api.twilio.com/2010-04-01";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TwilioSetupService> _logger;

    public TwilioSetupService(IHttpClientFactory httpClientFactory, ILogger<TwilioSetupService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>Reads the account to verify the credentials; returns its friendly name.</summary>
    public async Task<(bool Success, string AccountName, string Error)> ValidateCredentialsAsync(
        string accountSid,
        string authToken,
        CancellationToken ct = default)
    {
        try
        {
            // The SID is escaped because it becomes part of the path.
            var account = await GetJsonAsync(accountSid, authToken, $"/Accounts/{Uri.EscapeDataString(accountSid)}.json", ct);
            // A missing or null friendly_name falls back to the SID.
            var name = account.TryGetProperty("friendly_name", out var fn) ? fn.GetString() ?? accountSid : accountSid;
            return (true, name, string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Twilio credential validation failed");
            // Every failure, including HTTP errors, becomes a false result with the message;
            // nothing is thrown to the wizard.
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>Checks that the number belongs to the account; returns its friendly name.</summary>
    public async Task<(bool Success, string Label, string Error)> ValidatePhoneNumberAsync(
        string accountSid,
        string authToken,
        string phoneNumber,
        CancellationToken ct = default)
    {
        try
        {
            var number = await FindPhoneNumberAsync(accountSid, authToken, phoneNumber, ct);
            if (number is null)
                return (false, string.Empty, $"The number {phoneNumber} was not found in this Twilio account.");

            var label = number.Value.TryGetProperty("friendly_name", out var fn) ? fn.GetString() ?? phoneNumber : phoneNumber;
            return (true, label, string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Twilio phone number validation failed");
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>Verifies the account can be reached and is active.</summary>
    public async Task<(bool Success, string Error)> TestConnectionAsync(
        string accountSid,
        string authToken,
        CancellationToken ct = default)
    {
        try
        {
            var account = await GetJsonAsync(accountSid, authToken, $"/Accounts/{Uri.EscapeDataString(accountSid)}.json", ct);
            var status = account.TryGetProperty("status", out var st) ? st.GetString() : null;
            // A missing status counts as active. Any other value fails and is reported as it
            // stands.
            return status is null or "active"
                ? (true, string.Empty)
                : (false, $"Twilio account status: {status}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Twilio connection test failed");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Points the number's voice webhook and status callback at the given URLs.
    /// </summary>
    public async Task<(bool Ok, string? Error)> UpdatePhoneNumberWebhookAsync(
        string accountSid,
        string authToken,
        string phoneNumber,
        string incomingCallUrl,
        string statusCallback,
        CancellationToken ct = default)
    {
        try
        {
            var number = await FindPhoneNumberAsync(accountSid, authToken, phoneNumber, ct);
            // The resource to update is named by the number's SID from the lookup, not by the
            // phone number.
            if (number is null || !number.Value.TryGetProperty("sid", out var sidEl))
                return (false, $"The number {phoneNumber} was not found in this Twilio account.");

            // The REST API takes form-encoded fields. Both callbacks are set to POST.
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("VoiceUrl", incomingCallUrl),
                new KeyValuePair<string, string>("VoiceMethod", "POST"),
                new KeyValuePair<string, string>("StatusCallback", statusCallback),
                new KeyValuePair<string, string>("StatusCallbackMethod", "POST"),
            });

            using var client = CreateClient(accountSid, authToken);
            using var response = await client.PostAsync(
                $"{ApiBaseUrl}/Accounts/{Uri.EscapeDataString(accountSid)}/IncomingPhoneNumbers/{sidEl.GetString()}.json", content, ct);
            // The failure text carries the status code and Twilio's response body.
            if (!response.IsSuccessStatusCode)
                return (false, $"HTTP {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}");

            return (true, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Twilio webhook update failed");
            return (false, ex.Message);
        }
    }

    private async Task<JsonElement?> FindPhoneNumberAsync(string accountSid, string authToken, string phoneNumber, CancellationToken ct)
    {
        var list = await GetJsonAsync(accountSid, authToken,
            $"/Accounts/{Uri.EscapeDataString(accountSid)}/IncomingPhoneNumbers.json?PhoneNumber={Uri.EscapeDataString(phoneNumber)}", ct);
        // Only the first match of the PhoneNumber filter is used. A response that is not an
        // object, or whose list is not an array, throws here, and the public callers turn that
        // into an error result.
        if (!list.TryGetProperty("incoming_phone_numbers", out var numbers) || numbers.GetArrayLength() == 0)
            return null;
        return numbers[0];
    }

    private async Task<JsonElement> GetJsonAsync(string accountSid, string authToken, string path, CancellationToken ct)
    {
        // Each call gets a new client with its own Authorization header. Disposing a factory
        // client leaves its pooled handler to the factory.
        using var client = CreateClient(accountSid, authToken);
        using var response = await client.GetAsync(ApiBaseUrl + path, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        // A non-success status throws with the response body, which the public methods return as
        // their error text.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {body}");
        return JsonSerializer.Deserialize<JsonElement>(body);
    }

    private HttpClient CreateClient(string accountSid, string authToken)
    {
        var client = _httpClientFactory.CreateClient();
        // HTTP Basic authentication: the Base64 of "accountSid:authToken".
        var auth = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{accountSid}:{authToken}"));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
        return client;
    }
}
