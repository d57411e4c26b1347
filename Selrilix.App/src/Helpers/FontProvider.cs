/*
 * Resolves a font name to a WPF FontFamily and falls back to Segoe UI until a .ttf of that name
 * exists in the fonts folder. GetFontFamily checks a locked in-memory cache, then the file on
 * disk. On a miss it starts a background download and returns the fallback at once, so a later
 * call gets the real font from the cache. EnsureFontAsync lets callers await that same download
 * ahead of time. Only names in the URL table can be downloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using Selrilix.Core;

namespace Selrilix.App.Helpers;

public static class FontProvider
{
    public static readonly string[] AvailableFonts = ["Segoe UI", "Inter", "Roboto", "Open Sans", "Noto Sans", "Source Sans 3", "Poppins"];

    private static readonly Dictionary<string, string> GoogleFontUrls = new()
    {
        ["Inter"] = "https://github.com/rsms/inter/raw/master/docs/font-files/Inter-Regular.ttf",
        ["Roboto"] = "https://github.com/googlefonts/roboto/raw/main/src/hinted/Roboto-Regular.ttf",
        ["Open Sans"] = "https://github.com/googlefonts/opensans/raw/main/fonts/ttf/OpenSans-Regular.ttf",
        ["Noto Sans"] = "https://github.com/google/fonts/raw/main/ofl/notosans/NotoSans%5Bwdth%2Cwght%5D.ttf",
        ["Source Sans 3"] = "https://github.com/adobe-fonts/source-sans/raw/release/TTF/SourceSans3-Regular.ttf",
        ["Poppins"] = "https://github.com/google/fonts/raw/main/ofl/poppins/Poppins-Regular.ttf",
    };

    private static readonly Dictionary<string, FontFamily> _cache = new();

    public static FontFamily GetFontFamily(string? name)
    {
        // Segoe UI is built in, so it is never cached or downloaded.
        if (string.IsNullOrEmpty(name) || name == "Segoe UI")
            return new FontFamily("Segoe UI");

        // The lock only covers the lookup, and the file load runs outside it, so two threads can
        // each build and store a family for one name.
        lock (_cache)
        {
            if (_cache.TryGetValue(name, out var cached))
                return cached;
        }

        var ttfPath = Path.Combine(Constants.FontsFolder, $"{name}.ttf");
        if (File.Exists(ttfPath))
        {
            var family = CreateFontFamilyFromFile(ttfPath, name);
            lock (_cache)
            {
                _cache[name] = family;
            }
            return family;
        }
        // The discarded task logs its own errors inside DownloadFontAsync, and this call still
        // returns the fallback.
        _ = DownloadFontAsync(name);
        return new FontFamily("Segoe UI");
    }

    /// <summary>
    /// Downloads the font in a Task, saves as .ttf in Constants.FontsFolder if missing.
    /// </summary>
    public static async Task EnsureFontAsync(string? name)
    {
        if (string.IsNullOrEmpty(name) || name == "Segoe UI")
            return;

        var ttfPath = Path.Combine(Constants.FontsFolder, $"{name}.ttf");
        if (File.Exists(ttfPath))
            return;

        await DownloadFontAsync(name);
    }

    private static async Task DownloadFontAsync(string name)
    {
        // A name with no URL entry returns without downloading and stays on the fallback.
        if (!GoogleFontUrls.TryGetValue(name, out var url))
            return;

        try
        {
            Directory.CreateDirectory(Constants.FontsFolder);
            var ttfPath = Path.Combine(Constants.FontsFolder, $"{name}.ttf");
            // Repeated misses in GetFontFamily can start several downloads for one name, and this
            // check skips any download that starts after the file exists.
            if (File.Exists(ttfPath))
                return;

            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            var data = await httpClient.GetByteArrayAsync(url);
            await File.WriteAllBytesAsync(ttfPath, data);

            if (File.Exists(ttfPath))
            {
                var family = CreateFontFamilyFromFile(ttfPath, name);
                lock (_cache)
                {
                    _cache[name] = family;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Selrilix] Font download {name}: {ex.Message}");
        }
    }

    /// <summary>
    /// WPF loads font from file: FontFamily with baseUri = folder of .ttf + fragment #internal name.
    /// </summary>
    private static FontFamily CreateFontFamilyFromFile(string ttfPath, string name)
    {
        var dir = Path.GetDirectoryName(ttfPath)!;
        var fileName = Path.GetFileName(ttfPath);
        var baseUri = new Uri(dir + "/");
        // For the name Inter in folder F, this gives the base URI F/ and the source
        // ./Inter.ttf#Inter, where the fragment selects the family of that name inside the file.
        var source = "./" + fileName + "#" + name;
        return new FontFamily(baseUri, source);
    }
}
