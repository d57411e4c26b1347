using System.Diagnostics;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Window;

public partial class ActiveWindowService : IActiveWindowService
{
    /// <summary>
    /// Budget for the document, clipboard and window text handed to the assistant.
    /// </summary>
    private const int MaxContentChars = 4000;

    /// <summary>
    /// Office process names, as OverlayViewModel checks them, with their category and reader.
    /// </summary>
    private static readonly (string ProcessName, string Category, Func<int, string?> Read)[] OfficeApps =
    [
        ("WINWORD", "Word document", ReadWordContent),
        ("EXCEL", "Excel spreadsheet", ReadExcelContent),
        ("POWERPNT", "PowerPoint presentation", ReadPowerPointContent),
        ("OUTLOOK", "Outlook email", ReadOutlookContent),
    ];

    /// <summary>
    /// Captures the given window, or the foreground window when none is given. This app's own
    /// windows are skipped in favour of the next window below them, so showing the overlay does
    /// not capture the overlay itself.
    /// </summary>
    public ActiveWindowContext CaptureContext(IntPtr? windowHandle = null)
    {
        var hwnd = windowHandle ?? GetForegroundWindow();
        if (IsOwnWindow(hwnd))
        {
            // The next visible window below in the z-order is the one the user was working in.
            do hwnd = GetWindow(hwnd, GW_HWNDNEXT);
            while (hwnd != IntPtr.Zero && (IsOwnWindow(hwnd) || !IsWindowVisible(hwnd)));
        }

        string processName = string.Empty;
        string? executablePath = null;
        try
        {
            GetWindowThreadProcessId(hwnd, out uint processId);
            using var process = Process.GetProcessById((int)processId);
            processName = process.ProcessName;
            executablePath = process.MainModule?.FileName;
        }
        catch { }

        var office = OfficeApps.FirstOrDefault(a => a.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase));

        string? clipboardText = null;
        try
        {
            if (System.Windows.Clipboard.ContainsText())
            {
                clipboardText = System.Windows.Clipboard.GetText();
                if (clipboardText.Length > MaxContentChars)
                    clipboardText = clipboardText[..MaxContentChars] + "\n...";
            }
        }
        catch { }

        return new ActiveWindowContext
        {
            ProcessName = processName,
            WindowTitle = GetWindowTitle(hwnd) ?? GetElementName(hwnd) ?? string.Empty,
            ExecutablePath = executablePath,
            AppCategory = office.Category ?? "Application",
            ClipboardText = clipboardText,
            UiAutomationText = office.Read?.Invoke(MaxContentChars),
        };
    }

    private static bool IsOwnWindow(IntPtr hwnd) =>
        hwnd != IntPtr.Zero && GetWindowThreadProcessId(hwnd, out uint pid) != 0 && pid == (uint)Environment.ProcessId;

    /// <summary>
    /// The first running Office application, in Word, Excel, PowerPoint, Outlook order, that has
    /// content to read; null when none has.
    /// </summary>
    public ActiveWindowContext? TryCaptureOfficeContext()
    {
        foreach (var (processName, category, read) in OfficeApps)
        {
            var content = read(MaxContentChars);
            if (content == null)
                continue;

            return new ActiveWindowContext
            {
                ProcessName = processName,
                WindowTitle = category,
                AppCategory = category,
                UiAutomationText = content,
            };
        }

        return null;
    }

    /// <summary>
    /// Returns null when Word is not reachable, has no document, the document is blank or
    /// whitespace, or any COM call throws. Otherwise text longer than maxChars keeps only its first
    /// maxChars characters and gets a newline and "..." appended.
    /// </summary>
    private static string? ReadWordContent(int maxChars)
    {
        dynamic? app = Selrilix.Services.Office.ComHelper.TryGetActiveObject("Word.Application");
        if (app == null) return null;
        dynamic? doc = null;
        dynamic? content = null;
        try
        {
            doc = app.ActiveDocument;
            if (doc == null)
            {
                // With no active document, Word may be showing the file in Protected View.
                try
                {
                    // Any failure probing Protected View falls through to null.
                    if (app.ProtectedViewWindows.Count > 0)
                        return "[Document is open in Protected View — click 'Enable Editing' in Word to allow reading]";
                }
                catch { }
                return null;
            }

            content = doc.Content;
            string text = (content.Text as string) ?? "";
            if (string.IsNullOrWhiteSpace(text)) return null;
            return text.Length > maxChars ? text[..maxChars] + "\n..." : text;
        }
        catch { return null; }
        finally
        {
            // Released inner objects first, then the application, whichever path returned.
            Selrilix.Services.Office.ComHelper.ReleaseCom(content);
            Selrilix.Services.Office.ComHelper.ReleaseCom(doc);
            Selrilix.Services.Office.ComHelper.ReleaseCom(app);
        }
    }
}
