using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Selrilix.Core;

namespace Selrilix.App.Helpers;

/// <summary>
/// Emoji images resolve through memory, then disk, then a background download; callers get null
/// until the file exists and must ask again.
/// </summary>
internal static class EmojiImageProvider
{
    private const string CdnBase = "https://cdn.jsdelivr.net/gh/microsoft/fluentui-emoji@latest/assets/";
    private static readonly string CacheDir = Path.Combine(Constants.AppDataFolder, "emoji-cache");
    private static readonly ConcurrentDictionary<string, BitmapImage> MemoryCache = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly ConcurrentDictionary<string, byte> Downloading = new();
    private static readonly Dictionary<string, FluentEmojiEntry>? EmojiMap = LoadEmojiMap();

    private record FluentEmojiEntry(string Folder, string FileName);

    /// <summary>
    /// Returns a BitmapImage for the given emoji text, or null if loading is pending.
    /// </summary>
    public static BitmapImage? Get(string emojiElement, double size)
    {
        // Keys look like "1f44d" or "2764-fe0f": lowercase hex per rune joined by hyphens,
        // matching both the cache file names and the map keys.
        string codepoints = ToCodepoints(emojiElement);
        if (string.IsNullOrEmpty(codepoints))
            return null;

        // 1. Check memory cache; a bitmap is decoded for its size, so the size is part of the key.
        string memoryKey = $"{codepoints}@{size}";
        if (MemoryCache.TryGetValue(memoryKey, out var cached) && cached != null)
            return cached;

        // 2. Check disk cache
        string cachedPath = Path.Combine(CacheDir, codepoints + ".png");
        if (File.Exists(cachedPath))
        {
            try
            {
                var img = LoadFromFile(cachedPath, size);
                MemoryCache[memoryKey] = img;
                return img;
            }
            catch
            {
                // A cached file that fails to decode is removed so the next call downloads it
                // again instead of failing forever.
                try { File.Delete(cachedPath); } catch { }
            }
        }

        // 3. Download in background
        string? url = ResolveCdnUrl(codepoints);
        // TryAdd lets only one download per key run at a time; repeated calls while it is in
        // flight just return null.
        if (url != null && Downloading.TryAdd(codepoints, 0))
            _ = DownloadAndCacheAsync(codepoints, url);

        return null;
    }

    /// <summary>
    /// Resolves the actual CDN URL by looking up the codepoint in the emoji map.
    /// Tries with and without -fe0f suffix.
    /// </summary>
    private static string? ResolveCdnUrl(string codepointKey)
    {
        if (EmojiMap == null)
            return null;

        if (EmojiMap.TryGetValue(codepointKey, out var entry))
            return BuildUrl(entry);

        // Some emojis have -fe0f (variation selector 16) stripped on real CDN URLs
        var stripped = codepointKey.Replace("-fe0f", "");
        // The stripped lookup runs only when the key actually contained "-fe0f", avoiding a repeat
        // of the first lookup.
        if (stripped != codepointKey && EmojiMap.TryGetValue(stripped, out entry))
            return BuildUrl(entry);

        // Or fe0f may need adding
        var withVs = codepointKey + "-fe0f";
        if (EmojiMap.TryGetValue(withVs, out entry))
            return BuildUrl(entry);

        return null;
    }

    private static string BuildUrl(FluentEmojiEntry entry)
    {
        // Folder has special chars (spaces, parens) that need URL encoding
        var encodedFolder = Uri.EscapeDataString(entry.Folder);
        return CdnBase + encodedFolder + "/3D/" + entry.FileName;
    }

    private static async Task DownloadAndCacheAsync(string key, string url)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            Directory.CreateDirectory(CacheDir);
            await File.WriteAllBytesAsync(Path.Combine(CacheDir, key + ".png"), bytes);
            // Dropping the memory entry makes the next Get read the freshly written file from
            // disk.
            MemoryCache.TryRemove(key, out _);
        }
        catch
        {
            // Silently ignore — next Get() call will retry
        }
        finally
        {
            Downloading.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Loads emoji image, decoded at no less than 20 pixels high.
    /// </summary>
    private static BitmapImage LoadFromFile(string path, double size)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.UriSource = new Uri(path);
        // Decoding at a floor of 20 pixels keeps tiny requests legible; size 14 decodes at 20,
        // size 32 at 32.
        img.DecodePixelHeight = Math.Max((int)size, 20);
        // OnLoad reads the whole file during EndInit, so the file is not held open and the image
        // can be frozen.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        // Freezing makes the bitmap usable from any thread, since the memory cache is shared.
        img.Freeze();
        return img;
    }

    /// <summary>
    /// Converts emoji text to hyphen-separated lowercase hex codepoints, skipping U+FE0E.
    /// </summary>
    private static string ToCodepoints(string text)
    {
        var parts = new List<string>();
        foreach (var rune in text.EnumerateRunes())
        {
            var cp = rune.Value;
            // U+FE0E is dropped from the key, while U+FE0F is kept, so the map lookups above
            // handle the FE0F variants.
            if (cp != 0xFE0E)
                parts.Add(cp.ToString("x"));
        }
        return string.Join("-", parts);
    }

    private static Dictionary<string, FluentEmojiEntry>? LoadEmojiMap()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Matching by suffix copes with whatever namespace prefix the resource name carries.
            var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("fluent_emoji_map.json"));
            if (name == null) return null;
            using var stream = asm.GetManifestResourceStream(name);
            if (stream == null) return null;
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(stream);
            if (dict == null) return null;
            var result = new Dictionary<string, FluentEmojiEntry>(dict.Count);
            foreach (var (key, val) in dict)
            {
                var folder = val.GetProperty("folder").GetString();
                var fileName = val.GetProperty("fileName").GetString();
                if (folder != null && fileName != null)
                    result[key] = new FluentEmojiEntry(folder, fileName);
            }
            return result;
        }
        catch
        {
            // Any load or parse failure leaves the map null, and with a null map no downloads are
            // ever started.
            return null;
        }
    }
}
