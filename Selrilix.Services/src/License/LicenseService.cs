using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Security;

namespace Selrilix.Services.License;

/// <summary>
/// Checks the licence key (AppSettings.LicenseKey, protected with DPAPI) with the licence server
/// at Constants.ApiBaseUrl over the "SelrilixApi" client, bound to this machine's hardware id.
/// Every answer that is not a verified answer of the server is a refusal: Error "network_error"
/// when the server could not be reached or its answer not verified, otherwise the server's own
/// error (expired, not_found, hwid_mismatch, ...).
/// </summary>
public class LicenseService : ILicenseService, IDisposable
{
    private static readonly JsonSerializerOptions AnswerJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingsService _settingsService;
    private readonly DpapiProtector _protector;
    private System.Threading.Timer? _timer;
    private bool _lastValid;

    public event EventHandler? LicenseInvalidated;
    public event EventHandler<UpdateInfo>? UpdateAvailable;

    public LicenseService(IHttpClientFactory httpClientFactory, ISettingsService settingsService, DpapiProtector protector)
    {
        _httpClientFactory = httpClientFactory;
        _settingsService = settingsService;
        _protector = protector;
    }

    public async Task<LicenseValidationResult> ValidateAsync(CancellationToken ct = default)
    {
        var key = _protector.Unprotect(_settingsService.Current.LicenseKey);
        if (string.IsNullOrWhiteSpace(key))
            return Remember(new LicenseValidationResult(false, "not_found", "No licence key has been entered.", null, null, null));

        LicenseAnswer? answer;
        try
        {
            var client = _httpClientFactory.CreateClient("SelrilixApi");
            client.Timeout = TimeSpan.FromSeconds(Constants.ApiRequestTimeoutSeconds);
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            using var response = await client.PostAsJsonAsync($"{Constants.ApiBaseUrl}/license/validate", new
            {
                license_key = key,
                hardware_id = GetHardwareId(),
                app_version = version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}",
            }, ct);
            answer = await response.Content.ReadFromJsonAsync<LicenseAnswer>(AnswerJson, ct);
            if (answer is null || !response.IsSuccessStatusCode && answer.Error is null)
                return Remember(new LicenseValidationResult(false, "network_error", $"The licence server answered {(int)response.StatusCode}.", null, null, null));
        }
        catch (Exception ex) when (ex is HttpRequestException or SignatureVerificationException or JsonException
                                       or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return Remember(new LicenseValidationResult(false, "network_error", ex.Message, null, null, null));
        }

        var valid = answer.Valid && answer.Error is null;
        return Remember(new LicenseValidationResult(
            valid,
            valid ? null : answer.Error ?? "not_found",
            answer.Message,
            answer.Tier,
            answer.ExpiresAt,
            answer.Update));
    }

    /// <summary>
    /// Keeps whether the licence was valid; a network error leaves that as it was, so only the
    /// server's refusal of a licence it accepted before raises LicenseInvalidated.
    /// </summary>
    private LicenseValidationResult Remember(LicenseValidationResult result)
    {
        if (result.Error != "network_error")
            _lastValid = result.IsValid;
        return result;
    }

    private sealed record LicenseAnswer(bool Valid, string? Error, string? Message, string? Tier, DateTime? ExpiresAt, UpdateInfo? Update);

    public void StartPeriodicCheck()
    {
        var interval = TimeSpan.FromHours(Constants.LicenseCheckIntervalHours);
        _timer?.Dispose();
        _timer = new System.Threading.Timer(_ => _ = CheckAsync(), null, interval, interval);
    }

    public void StopPeriodicCheck()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private async Task CheckAsync()
    {
        var wasValid = _lastValid;
        var result = await ValidateAsync();
        if (wasValid && !result.IsValid && result.Error != "network_error")
            LicenseInvalidated?.Invoke(this, EventArgs.Empty);
        if (result.AvailableUpdate is { } update)
            UpdateAvailable?.Invoke(this, update);
    }

    /// <summary>
    /// A hash of the operating system's id for this machine (Windows' MachineGuid, elsewhere
    /// /etc/machine-id) and the machine name: the same on every run, different on another machine.
    /// </summary>
    public string GetHardwareId()
    {
        string? machineId = null;
        try
        {
            machineId = OperatingSystem.IsWindows()
                ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        }
        catch (Exception)
        {
            // The machine name alone still gives a stable id.
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{machineId}|{Environment.MachineName}")))[..32];
    }

    public void Dispose()
    {
        StopPeriodicCheck();
        GC.SuppressFinalize(this);
    }
}
