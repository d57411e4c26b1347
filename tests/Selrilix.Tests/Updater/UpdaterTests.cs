using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;

namespace Selrilix.Tests.Updater;

/// <summary>
/// Runs the net48 build of SelrilixUpdater under xvfb-run and mono against a zip served on
/// 127.0.0.1.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own root, deleted in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("selrilix-updater-").FullName;
    private string Install => Path.Combine(_root, "install");
    private string Marker => Path.Combine(_root, "launched");

    public UpdaterTests()
    {
        Directory.CreateDirectory(Path.Combine(Install, "sub"));
        File.WriteAllText(Path.Combine(Install, "app.txt"), "old");
        File.WriteAllText(Path.Combine(Install, "sub", "data.txt"), "old data");
        // Not in the package: the update must leave files the zip does not carry.
        File.WriteAllText(Path.Combine(Install, "keep.txt"), "only in the old install");
        // The exe to launch: a script that leaves a marker when started.
        var launcher = Path.Combine(Install, "launch.sh");
        File.WriteAllText(launcher, $"#!/bin/sh\necho started > '{Marker}'\n");
        // The launcher must be executable to be started.
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Update_WithRightChecksum_InstallsPackageAndLaunches()
    {
        var zip = MakePackage();
        var (exitCode, output) = await RunUpdaterAsync(zip, Convert.ToHexStringLower(SHA256.HashData(zip)));

        Assert.True(exitCode == 0, output);
        Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "app.txt")));
        Assert.Equal("new data", File.ReadAllText(Path.Combine(Install, "sub", "data.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(Install, "sub", "added.txt")));
        Assert.Equal("only in the old install", File.ReadAllText(Path.Combine(Install, "keep.txt")));
        // The package's SelrilixUpdater.exe is expected as .exe.new, with nothing written under
        // the plain name.
        Assert.Equal("updater v2", File.ReadAllText(Path.Combine(Install, "SelrilixUpdater.exe.new")));
        Assert.False(File.Exists(Path.Combine(Install, "SelrilixUpdater.exe")));
        // The launched script can finish after the updater exits, so poll for the marker.
        await WaitForAsync(() => File.Exists(Marker));
        Assert.True(File.Exists(Marker), "the exe to launch was not started");
    }

    [Fact]
    public async Task Update_WithWrongChecksum_ExitsWith5AndLeavesInstallUntouched()
    {
        var before = Snapshot();
        var zip = MakePackage();
        // A well-formed 64-character hex checksum that cannot match the package.
        var (exitCode, output) = await RunUpdaterAsync(zip, new string('0', 64));

        Assert.True(exitCode == 5, output);
        // The snapshot maps relative paths to contents, so any added, removed or changed file
        // fails.
        Assert.Equal(before, Snapshot());
        Assert.False(File.Exists(Marker));
    }

    private static byte[] MakePackage()
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. The archive must be disposed
        // before ToArray so the zip is complete.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text)
            {
                using var w = new StreamWriter(archive.CreateEntry(name).Open());
                w.Write(text);
            }
            Add("app.txt", "new");
            Add("sub/data.txt", "new data");
            Add("sub/added.txt", "added");
            Add("SelrilixUpdater.exe", "updater v2");
        }
        return ms.ToArray();
    }

    private Dictionary<string, string> Snapshot() =>
        Directory.GetFiles(Install, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(Install, f), File.ReadAllText);

    private async Task<(int ExitCode, string Output)> RunUpdaterAsync(byte[] zip, string checksum)
    {
        // Port 0 lets the OS pick a free port, which is released for HttpListener to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Serves the same zip for any path until the listener is disposed. GetContextAsync then
        // throws, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); } catch { return; }
                ctx.Response.ContentLength64 = zip.Length;
                await ctx.Response.OutputStream.WriteAsync(zip);
                ctx.Response.Close();
            }
        });

        // Under mono, waiting on a process that is not a child returns at once: pass one that has
        // already exited.
        using var parent = Process.Start("true")!;
        // The updater is given a parent process id that has already exited, so it does not wait.
        await parent.WaitForExitAsync();

        var exe = typeof(UpdaterTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "UpdaterExe").Value!;
        var psi = new ProcessStartInfo("xvfb-run")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // -a picks a free display. The updater's arguments are positional: parent id, install
        // folder, exe to launch, URL, checksum, size, language.
        foreach (var arg in new[] { "-a", "mono", exe, parent.Id.ToString(), Install, Path.Combine(Install, "launch.sh"),
                     $"http://127.0.0.1:{port}/update.zip", checksum, zip.Length.ToString(), "en" })
            psi.ArgumentList.Add(arg);
        // Keeps anything written under the config home inside _root, which Dispose removes.
        psi.Environment["XDG_CONFIG_HOME"] = Directory.CreateDirectory(Path.Combine(_root, "config")).FullName;

        using var process = Process.Start(psi)!;
        // Both streams are read before waiting, so a full pipe cannot stall the child.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEndAsync();
        // After two minutes WaitForExitAsync throws instead of returning.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        await process.WaitForExitAsync(cts.Token);
        return (process.ExitCode, await stdout + await stderr);
    }

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Up to 50 × 100 ms = 5 s. It returns without throwing, and the caller asserts.
        for (int i = 0; i < 50 && !condition(); i++)
            await Task.Delay(100);
    }
}
