/*
 * Runs as a separate updater process that waits for the calling application to exit, downloads a
 * zip package, checks its SHA-256 hash, installs it over the install directory and then starts the
 * application again. Main first finishes any pending self-replacement, then shows an UpdateForm on
 * the UI thread while a background task does each step in order and reports status and progress
 * through the form's thread-marshalling methods. The task and the UI thread share the exitCode
 * variable. The task writes it and closes the form, and Main returns it once Application.Run ends.
 * SyncDirectory writes a new copy of the updater as a .new file, and the rename swap at the top of
 * Main installs that file on the next start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

class Program
{
    /// <summary>
    /// Returns 0 on success, 1 for missing arguments, 2 when the parent does not exit in time, 3
    /// for any other failure during the update, 4 when the relaunch fails and 5 for a checksum
    /// mismatch.
    /// </summary>
    static int Main(string[] args)
    {
        // Cleanup: Remove old exe from previous update
        try
        {
            // ProcessPath can be null, and the whole swap is then skipped. Every failure here is
            // swallowed so that cleanup problems never stop the update itself.
            var thisExePath = Environment.ProcessPath;
            if (thisExePath != null)
            {
                var thisDir = Path.GetDirectoryName(thisExePath)!;
                var oldExe = Path.Combine(thisDir, "SelrilixUpdater.exe.old");
                var pendingExe = Path.Combine(thisDir, "SelrilixUpdater.exe.new");

                // Delete old leftover if exists
                try { if (File.Exists(oldExe)) File.Delete(oldExe); } catch { }

                // Safe self-update: rename swap
                if (File.Exists(pendingExe))
                {
                    // Move the running exe aside first, then put the pending file in its place;
                    // Windows allows renaming a running image but not overwriting it. If the
                    // second move fails, the running exe is moved back, so an updater stays under
                    // the original name and the pending file is tried again on the next start.
                    try
                    {
                        File.Move(thisExePath, oldExe);
                        File.Move(pendingExe, thisExePath);
                    }
                    catch
                    {
                        try { if (!File.Exists(thisExePath) && File.Exists(oldExe)) File.Move(oldExe, thisExePath); } catch { }
                    }
                }
            }
        }
        catch { }

        // Arguments are positional and all seven are required. Extra arguments are ignored.
        if (args.Length < 7)
        {
            Console.Error.WriteLine("Usage: SelrilixUpdater <parent_pid> <install_dir> <exe_to_launch> <download_url> <checksum_sha256> <file_size_bytes> <language>");
            return 1;
        }

        // int.Parse and long.Parse throw on non-numeric text before any window is shown, so such
        // input ends the process with an unhandled exception rather than one of the exit codes.
        int parentPid = int.Parse(args[0]);
        string installDir = args[1];
        string exeToLaunch = args[2];
        string downloadUrl = args[3];
        string expectedChecksum = args[4];
        long fileSize = long.Parse(args[5]);
        string language = args[6];

        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

        // The form is built on the main thread, which later runs its message loop. The background
        // task below reaches the form only through SetStatus, SetProgress and InvokeClose.
        var form = new UpdateForm(language);
        int exitCode = 0;

        Task.Run(async () =>
        {
            try
            {
                // Step 1: Wait for parent process to exit
                form.SetStatus(UpdateForm.GetString(language, "waiting"));
                try
                {
                    // GetProcessById throws ArgumentException when no process has this id, which
                    // the catch below treats as already exited. WaitForExit waits at most 30000
                    // ms, which is 30 seconds.
                    var parentProcess = Process.GetProcessById(parentPid);
                    if (!parentProcess.WaitForExit(30000))
                    {
                        form.SetStatus(UpdateForm.GetString(language, "error"));
                        exitCode = 2;
                        form.InvokeClose();
                        return;
                    }
                }
                catch (ArgumentException)
                {
                    // Process already exited
                }

                // Brief delay to ensure file handles are released
                await Task.Delay(500);

                // Step 2: Prepare temp folder & Cleanup stale temp
                var appDataBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selrilix");
                try 
                {
                    var staleTempFolder = Path.Combine(appDataBase, "update_temp");
                    if (Directory.Exists(staleTempFolder))
                    {
                         // A leftover folder older than 24 hours is removed here. A younger one is
                         // removed unconditionally a few lines below, so each run starts with an
                         // empty temp folder.
                         var creation = Directory.GetCreationTime(staleTempFolder);
                         if (DateTime.Now - creation > TimeSpan.FromHours(24))
                         {
                             Directory.Delete(staleTempFolder, true);
                         }
                    }
                } catch { }

                var tempFolder = Path.Combine(appDataBase, "update_temp");
                var zipPath = Path.Combine(tempFolder, "update.zip");
                var stagingDir = Path.Combine(tempFolder, "staging");

                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
                Directory.CreateDirectory(tempFolder);

                // Step 3: Download
                form.SetStatus(UpdateForm.GetString(language, "downloading"));

                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(10);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk in chunks instead of being held in memory.
                using (var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // The server's Content-Length wins. The size passed on the command line is
                    // used only when the header is missing.
                    long totalBytes = response.Content.Headers.ContentLength ?? fileSize;

                    await using (var contentStream = await response.Content.ReadAsStreamAsync())
                    await using (var fs = File.Create(zipPath))
                    {
                        var buffer = new byte[81920];
                        long downloaded = 0;
                        int bytesRead;
                        while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
                        {
                            await fs.WriteAsync(buffer.AsMemory(0, bytesRead));
                            downloaded += bytesRead;
                            if (totalBytes > 0)
                            {
                                // For example, 40960 of 81920 bytes gives 40960 * 100 / 81920 =
                                // 50. The multiplication is done in long before the division, so
                                // large files keep whole-percent precision.
                                int percent = (int)(downloaded * 100 / totalBytes);
                                form.SetProgress(percent);
                            }
                        }
                    }
                }

                // Step 4: Verify checksum
                form.SetStatus(UpdateForm.GetString(language, "verifying"));
                // A negative value switches the bar back to marquee mode, because hashing reports
                // no progress.
                form.SetProgress(-1);

                string actualChecksum;
                await using (var fs = File.OpenRead(zipPath))
                {
                    // The hash is formatted as lowercase hex. Since the comparison ignores case,
                    // an uppercase expected checksum also matches.
                    var hash = await SHA256.HashDataAsync(fs);
                    actualChecksum = Convert.ToHexStringLower(hash);
                }

                if (!string.Equals(actualChecksum, expectedChecksum, StringComparison.OrdinalIgnoreCase))
                {
                    // The downloaded file is discarded, and the error stays on screen for 3
                    // seconds before the form closes.
                    Directory.Delete(tempFolder, true);
                    form.SetStatus(UpdateForm.GetString(language, "checksum_error"));
                    exitCode = 5;
                    await Task.Delay(3000);
                    form.InvokeClose();
                    return;
                }

                // Step 5: Install
                form.SetStatus(UpdateForm.GetString(language, "installing"));

                Directory.CreateDirectory(stagingDir);
                ZipFile.ExtractToDirectory(zipPath, stagingDir, true);

                var backupDir = Path.Combine(tempFolder, "backup");
                // A copy of the current installation is taken before any file is overwritten, so a
                // failed sync can be undone from it.
                CopyDirectory(installDir, backupDir);

                form.SetProgress(-1);
                try
                {
                    SyncDirectory(stagingDir, installDir);
                }
                catch
                {
                    // Restoring copies the backup back over installDir. Files that exist only in
                    // the new package stay in place. The original exception is rethrown and ends
                    // with exit code 3.
                    try { CopyDirectory(backupDir, installDir); } catch { }
                    throw;
                }

                // Cleanup
                try { if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true); } catch { }

                // Step 6: Launch
                form.SetStatus(UpdateForm.GetString(language, "launching"));
                try
                {
                    // UseShellExecute lets the shell open exeToLaunch, so the value can be any
                    // path the shell can start. A failure only sets exit code 4, because the
                    // installation is already complete.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exeToLaunch,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Failed to launch application: " + ex.Message);
                    exitCode = 4;
                }

                form.InvokeClose();
            }
            catch (Exception ex)
            {
                // Any exception from the download, extraction, backup or sync ends here. The error
                // message stays visible for 3 seconds before the form closes.
                Console.Error.WriteLine("Update failed: " + ex.Message);
                form.SetStatus(UpdateForm.GetString(language, "error"));
                exitCode = 3;
                await Task.Delay(3000);
                form.InvokeClose();
            }
        });

        // Application.Run blocks until the background task closes the form, so exitCode is read
        // only after that task has set it.
        Application.Run(form);
        return exitCode;
    }

    /// <summary>
    /// Recursively copies the tree and overwrites existing files. Errors on single files are
    /// ignored so that as much as possible is copied. Errors while listing a directory or creating
    /// one still propagate.
    /// </summary>
    static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            try
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }
            catch { }
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            string destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
            CopyDirectory(dir, destSubDir);
        }
    }

    /// <summary>
    /// Recursively copies the staged package into destDir and overwrites files with the same name.
    /// Files present only in destDir are left in place.
    /// </summary>
    static void SyncDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            string destFile = Path.Combine(destDir, Path.GetFileName(file));
            
            // Special case: The updater itself must not be overwritten in place.
            // We write it to a separate .new file which will be swapped on next run.
            if (Path.GetFileName(file).Equals("SelrilixUpdater.exe", StringComparison.OrdinalIgnoreCase))
            {
                // The running updater's image cannot be overwritten, so the new copy goes to the
                // .new name. Main swaps it in on the next run.
                destFile = Path.Combine(destDir, "SelrilixUpdater.exe.new");
            }

            // Each file gets up to 5 attempts with 500 ms pauses in between, which is at most 2
            // seconds of waiting. The filter lets the IOException from the fifth attempt
            // propagate, and exceptions of other types propagate at once.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    File.Copy(file, destFile, true);
                    break;
                }
                catch (IOException) when (i < 4)
                {
                    Thread.Sleep(500);
                }
            }
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            string destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
            SyncDirectory(dir, destSubDir);
        }
    }
}
