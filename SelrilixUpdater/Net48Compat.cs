using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

/// <summary>
/// The three APIs Program.cs calls that .NET Framework 4.8 (and Mono) lack; compiled only for net48.
/// </summary>
static class Net48Compat
{
    extension(Environment)
    {
        /// <summary>
        /// The updater's own file; under Mono the process image is the mono runtime, so it comes
        /// from the entry assembly.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Convert)
    {
        public static string ToHexStringLower(byte[] bytes) =>
            BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    extension(SHA256)
    {
        public static Task<byte[]> HashDataAsync(Stream source)
        {
            using var sha = SHA256.Create();
            return Task.FromResult(sha.ComputeHash(source));
        }
    }
}
