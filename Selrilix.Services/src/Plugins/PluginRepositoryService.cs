/*
 * Talks to a remote plugin repository over HTTP in four ways: searching, downloading and
 * installing an archive into the local plugins folder, zipping and uploading a local plugin, and
 * reinstalling plugins the server lists as outdated. Every request goes through CreateClient,
 * which adds a license key header and a hardware id header when those values are present. Install
 * and upload both stage a ZIP in the temp folder and delete it in a finally block. Local plugins
 * are found through IPluginService.DiscoverPluginsAsync, and the update check calls
 * DownloadAndInstallAsync once for each slug the server returns.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.License;
using Selrilix.Services.Security;

namespace Selrilix.Services.Plugins;

/// <summary>
/// Client for the plugin repository.
/// Search, download, install and upload plugins from/to the server.
/// </summary>
public class PluginRepositoryService : IPluginRepositoryService
{
    /// <summary>
    /// Every endpoint is built by appending a /v1 path to this base.
    /// </summary>
    private const string ApiBaseUrl = "https://api.selrilix.example";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IPluginService _pluginService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Used only in CreateClient to unprotect the stored license key before it is sent as a header.
    /// </summary>
    private readonly DpapiProtector _protector;
    private readonly ILicenseService _licenseService;

    public PluginRepositoryService(
        IHttpClientFactory httpClientFactory,
        IPluginService pluginService,
        ISettingsService settingsService,
        DpapiProtector protector,
        ILicenseService licenseService)
    {
        _httpClientFactory = httpClientFactory;
        _pluginService = pluginService;
        _settingsService = settingsService;
        _protector = protector;
        _licenseService = licenseService;
    }

    // ── Search ──────────────────────────────────────────────────────

    public async Task<IReadOnlyList<PluginRepositoryEntry>> SearchAsync(string query, CancellationToken ct = default)
    {
        try
        {
            var client = CreateClient();
            // The query is escaped, so spaces and ampersands cannot break the query string.
            var url = $"{ApiBaseUrl}/v1/plugins/search?q={Uri.EscapeDataString(query)}";
            var response = await client.GetAsync(url, ct);

            // A non-success status yields an empty list instead of an exception, so callers cannot
            // tell a server error from "no results".
            if (!response.IsSuccessStatusCode)
                return Array.Empty<PluginRepositoryEntry>();

            var json = await response.Content.ReadAsStringAsync(ct);

            var doc = JsonDocument.Parse(json);
            // A body without a "results" property is treated the same as no matches.
            if (!doc.RootElement.TryGetProperty("results", out var results))
                return Array.Empty<PluginRepositoryEntry>();

            var entries = new List<PluginRepositoryEntry>();
            foreach (var item in results.EnumerateArray())
            {
                // Each missing property gets a default: 0 for numbers, "" for text and "1.0.0" for
                // version. CreatedAt falls back to DateTime.MinValue when the property is absent
                // or DateTime.TryParse rejects it.
                entries.Add(new PluginRepositoryEntry
                {
                    Id = item.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
                    Slug = item.TryGetProperty("slug", out var slug) ? slug.GetString() ?? "" : "",
                    Name = item.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                    Description = item.TryGetProperty("description", out var desc) ? desc.GetString() ?? "" : "",
                    Version = item.TryGetProperty("version", out var ver) ? ver.GetString() ?? "1.0.0" : "1.0.0",
                    AuthorName = item.TryGetProperty("author_name", out var author) ? author.GetString() ?? "" : "",
                    Downloads = item.TryGetProperty("downloads", out var dl) ? dl.GetInt64() : 0,
                    CreatedAt = item.TryGetProperty("created_at", out var ca) && DateTime.TryParse(ca.GetString(), out var dt) ? dt : DateTime.MinValue,
                });
            }
            return entries;
        }
        catch (SignatureVerificationException)
        {
            // Only SignatureVerificationException is caught here. Network and JSON errors still
            // reach the caller.
            return Array.Empty<PluginRepositoryEntry>();
        }
    }

    // ── Download & Install ──────────────────────────────────────────

    public async Task<PluginInfo> DownloadAndInstallAsync(string slug, CancellationToken ct = default)
    {
        var client = CreateClient();
        var url = $"{ApiBaseUrl}/v1/plugins/{Uri.EscapeDataString(slug)}/download";
        // Headers-only completion lets the body stream straight to disk below. The using disposes
        // the response once the method is done.
        using var response = await GetVerifiedResponseAsync(client, url, ct);
        response.EnsureSuccessStatusCode();

        // Download ZIP to temp
        var tempZip = Path.Combine(Path.GetTempPath(), $"selrilix_plugin_{slug}_{Guid.NewGuid():N}.zip");
        try
        {
            // The inner block closes the file before ZipFile.OpenRead reopens the same path.
            await using (var fs = File.Create(tempZip))
                await response.Content.CopyToAsync(fs, ct);

            // Extract to plugins folder
            var pluginRoot = Constants.PluginsFolder;
            Directory.CreateDirectory(pluginRoot);

            using (var archive = ZipFile.OpenRead(tempZip))
            {
                // Collects the first path segment of every entry that has a separator. For
                // example, "foo/plugin.json" and "foo/main.py" give ["foo"]. Root-level files such
                // as "plugin.json" add nothing.
                var topDirs = archive.Entries
                    .Where(e => e.FullName.Contains('/') || e.FullName.Contains('\\'))
                    .Select(e => e.FullName.Split(new[] { '/', '\\' })[0])
                    .Distinct()
                    .ToList();

                // The archive is treated as "one folder" only if every entry, including root
                // files, sits under that folder. With "plugin.json" plus "src/a.py", topDirs is
                // ["src"], but "plugin.json" fails the check, so the slug folder is used.
                if (topDirs.Count == 1 && archive.Entries.All(e =>
                    e.FullName.StartsWith(topDirs[0] + "/") ||
                    e.FullName.StartsWith(topDirs[0] + "\\") ||
                    e.FullName == topDirs[0] + "/" ||
                    e.FullName == topDirs[0] + "\\"))
                {
                    // ZIP contains exactly one top-level folder — extract directly
                    archive.ExtractToDirectory(pluginRoot, overwriteFiles: true);
                }
                else
                {
                    // Flat ZIP (files at root) or multiple top-level folders — extract into slug subfolder
                    var targetDir = Path.Combine(pluginRoot, slug);
                    Directory.CreateDirectory(targetDir);
                    // overwriteFiles lets a reinstall or update replace files from an earlier
                    // install of the same plugin.
                    archive.ExtractToDirectory(targetDir, overwriteFiles: true);
                }
            }
        }
        finally
        {
            // Cleanup temp
            if (File.Exists(tempZip))
                File.Delete(tempZip);
        }

        // Discover the newly installed plugin
        var discovered = await _pluginService.DiscoverPluginsAsync(ct);
        // The second test ignores hyphens on both sides, so slug "csv-helper" also matches a
        // plugin named "csvhelper". The comparison ignores case.
        var installed = discovered.FirstOrDefault(p =>
            p.Name.Equals(slug, StringComparison.OrdinalIgnoreCase) ||
            p.Name.Replace("-", "").Equals(slug.Replace("-", ""), StringComparison.OrdinalIgnoreCase));

        if (installed == null)
        {
            // Fallback: DiscoverPluginsAsync uses folder name as Name, so also match DirectoryPath
            var expectedDir = Path.Combine(Constants.PluginsFolder, slug);
            // This covers archives that were extracted into the slug subfolder.
            installed = discovered.FirstOrDefault(p =>
                string.Equals(p.DirectoryPath, expectedDir, StringComparison.OrdinalIgnoreCase));
        }

        // Reaching here means extraction succeeded but no discovered plugin matched by name or
        // folder. The extracted files stay on disk.
        if (installed == null)
            throw new InvalidOperationException($"Plugin '{slug}' was downloaded but could not be discovered. Check that the ZIP contains a valid plugin.json.");

        // Build if needed
        if (installed.HasBuildStep && !installed.IsReady)
        {
            // BuildPluginAsync returns a new PluginInfo, so the built state replaces the
            // discovered one that is returned.
            installed = await _pluginService.BuildPluginAsync(installed.Name, ct);
        }

        return installed;
    }

    // ── Upload ──────────────────────────────────────────────────────

    public async Task<bool> UploadAsync(string pluginName, bool isPrivate, CancellationToken ct = default)
    {
        var plugins = await _pluginService.DiscoverPluginsAsync(ct);
        // Unlike DownloadAndInstallAsync, this lookup is an exact, case-sensitive name match.
        var plugin = plugins.FirstOrDefault(p => p.Name == pluginName)
                     ?? throw new InvalidOperationException($"Plugin '{pluginName}' not found.");

        // Create ZIP of the plugin directory
        var tempZip = Path.Combine(Path.GetTempPath(), $"selrilix_upload_{pluginName}_{Guid.NewGuid():N}.zip");
        try
        {
            // includeBaseDirectory makes the ZIP hold a single top-level folder, which is the
            // layout the install path extracts directly into the plugins root.
            ZipFile.CreateFromDirectory(plugin.DirectoryPath, tempZip, CompressionLevel.Optimal, includeBaseDirectory: true);

            // Check size
            var fileInfo = new FileInfo(tempZip);
            // The limit is in megabytes. For example, a limit of 10 allows up to 10 × 1024 × 1024
            // = 10,485,760 bytes.
            if (fileInfo.Length > Constants.PluginUploadMaxSizeMb * 1024 * 1024)
                throw new InvalidOperationException($"Plugin ZIP exceeds maximum size of {Constants.PluginUploadMaxSizeMb} MB.");

            var client = CreateClient();
            using var form = new MultipartFormDataContent();
            // The whole ZIP is read into memory, which the size check above bounds.
            var fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(tempZip, ct));
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(fileContent, "plugin_zip", $"{pluginName}.zip");
            // The server receives privacy as the string "1" or "0", not a boolean.
            form.Add(new StringContent(isPrivate ? "1" : "0"), "is_private");

            HttpResponseMessage response;
            try
            {
                response = await client.PostAsync($"{ApiBaseUrl}/v1/plugins/upload", form, ct);
            }
            catch (SignatureVerificationException ex)
            {
                // Only signature failures become exceptions here. HTTP error statuses are reported
                // as false below.
                throw new InvalidOperationException("Server response verification failed.", ex);
            }

            return response.IsSuccessStatusCode;
        }
        finally
        {
            // Runs on every exit path, including the size-limit exception, so no upload ZIP is
            // left in the temp folder.
            if (File.Exists(tempZip))
                File.Delete(tempZip);
        }
    }

    // -- Auto-update check ----------------------------------------

    public async Task<int> CheckAndUpdatePluginsAsync(CancellationToken ct = default)
    {
        var plugins = await _pluginService.DiscoverPluginsAsync(ct);
        if (plugins.Count == 0)
            return 0;

        // Plugins without a manifest have no version to compare, so they are not sent.
        var requests = plugins
            .Where(p => p.Manifest != null)
            .Select(p => new { name = p.Name, version = p.Manifest!.Version })
            .ToList();

        if (requests.Count == 0)
            return 0;

        try
        {
            var client = CreateClient();
            var url = $"{ApiBaseUrl}/v1/plugins/check-updates";
            // The body takes the form {"plugins":[{"name":…,"version":…}]}, using the anonymous
            // type's lowercase property names.
            var response = await client.PostAsJsonAsync(url, new { plugins = requests }, ct);
            if (!response.IsSuccessStatusCode)
                return 0;

            var json = await response.Content.ReadAsStringAsync(ct);
            var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("updates", out var updates))
                return 0;

            int updated = 0;
            foreach (var update in updates.EnumerateArray())
            {
                // Entries without a usable slug are skipped and not counted.
                var slug = update.TryGetProperty("slug", out var s) ? s.GetString() : null;
                if (string.IsNullOrEmpty(slug))
                    continue;

                // A failing install is swallowed, so one broken update does not stop the rest.
                // Only successful installs are counted.
                try
                {
                    await DownloadAndInstallAsync(slug, ct);
                    updated++;
                }
                catch (Exception)
                {
                    // Skip this plugin, continue with next
                }
            }
            return updated;
        }
        catch (Exception)
        {
            // Any failure outside the per-plugin block, including cancellation, returns 0, even if
            // some plugins earlier in the loop were already installed.
            return 0;
        }
    }

    // ── Helpers ─────────────────────────────────────────────────────

    private static async Task<HttpResponseMessage> GetVerifiedResponseAsync(
        HttpClient client, string url, CancellationToken ct)
    {
        try
        {
            // The caller owns the returned response and must dispose it.
            return await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (SignatureVerificationException ex)
        {
            // A signature failure is rethrown as InvalidOperationException so callers handle it
            // like other install failures.
            throw new InvalidOperationException("Server response verification failed.", ex);
        }
    }

    private HttpClient CreateClient()
    {
        // Each call gets a fresh client from the factory, so the timeout and default headers set
        // below do not leak between operations.
        var client = _httpClientFactory.CreateClient("SelrilixApi");
        client.Timeout = TimeSpan.FromSeconds(30);

        // The stored key is unprotected on every call. Neither header is added when its value is
        // null or empty.
        var key = _protector.Unprotect(_settingsService.Current.LicenseKey);
        var hardwareId = _licenseService.GetHardwareId();

        if (!string.IsNullOrEmpty(key))
            client.DefaultRequestHeaders.Add("X-License-Key", key);
        if (!string.IsNullOrEmpty(hardwareId))
            client.DefaultRequestHeaders.Add("X-HWID", hardwareId);

        return client;
    }
}
