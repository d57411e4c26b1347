/*
 * Handles the screenshot tool. It reads target, window_title and save_path from the JSON
 * arguments, then picks either one window or the whole virtual desktop and captures it with GDI
 * into PNG bytes. When a path is given, it writes the file once the user confirms. It always
 * returns the image as base64 on the result. Capture creates the device contexts and the bitmap
 * and frees them on every path; FindWindowByTitle supplies the handle when a title is given.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

/// <summary>
/// sys_screenshot: captures the whole screen, the foreground window, or a window found by title,
/// and returns it as a PNG image for the model (Windows only: GDI capture).
/// </summary>
public partial class ToolExecutor
{
    private async Task<ToolResult> TakeScreenshotAsync(ToolCall toolCall, JsonElement args, CancellationToken ct)
    {
        // Any target other than "window", unknown values included, captures the whole screen.
        var target = (Optional(args, "target") ?? "screen").ToLowerInvariant();
        var windowTitle = Optional(args, "window_title");
        // The save path is validated and normalized up front, so a rejected path fails before
        // anything is captured.
        var savePath = Optional(args, "save_path") is { Length: > 0 } path ? _pathValidator.ValidateAndNormalize(path) : null;

        byte[] png;
        string what;
        if (target == "window")
        {
            // Without a title, the foreground window is used.
            var hwnd = string.IsNullOrEmpty(windowTitle) ? GetForegroundWindow() : FindWindowByTitle(windowTitle);
            if (hwnd == IntPtr.Zero)
                return Error(toolCall, string.IsNullOrEmpty(windowTitle) ? "No window is in the foreground." : $"No visible window title contains '{windowTitle}'.");
            // The rectangle is in screen coordinates. Only a window found by its title is drawn
            // with PrintWindow; the foreground window passes a zero handle and is copied from the
            // screen with BitBlt.
            GetWindowRect(hwnd, out var rect);
            // PrintWindow draws the window itself, so a window behind others is captured whole.
            png = Capture(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, windowTitle is { Length: > 0 } ? hwnd : IntPtr.Zero);
            what = "window";
        }
        else
        {
            // The virtual screen spans all monitors; its left and top can be negative when a
            // monitor lies to the left of or above the primary one.
            png = Capture(GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
                GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN), IntPtr.Zero);
            what = "screen";
        }

        if (savePath != null)
        {
            // The user must approve the write; the callback is shown a size placeholder rather
            // than the image bytes.
            if (!await ConfirmAsync(ConfirmWriteCallback, savePath, $"[PNG screenshot, {png.Length} bytes]"))
                return Denied(toolCall);
            // Missing parent folders are created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(savePath)!);
            await File.WriteAllBytesAsync(savePath, png, ct);
        }

        // The image is returned whether or not it was saved, so saving never stops it from
        // reaching the model.
        return new ToolResult(toolCall.Id, savePath is null ? $"Screenshot of the {what} taken." : $"Screenshot of the {what} saved to {savePath}.")
        {
            ImageBase64 = Convert.ToBase64String(png),
            ImageMimeType = "image/png",
        };
    }

    /// <summary>
    /// Copies the screen area, or with a window handle what that window draws, into a PNG.
    /// </summary>
    private static byte[] Capture(int left, int top, int width, int height, IntPtr window)
    {
        // A zero or negative size is refused before any GDI object is created.
        if (width <= 0 || height <= 0)
            throw new InvalidOperationException("The area to capture is empty (the window may be minimized).");

        // The pixels land in a bitmap compatible with the screen, selected into a memory DC; the
        // object it replaces is kept so it can be selected back.
        var screenDc = GetDC(IntPtr.Zero);
        var memoryDc = CreateCompatibleDC(screenDc);
        var bitmap = CreateCompatibleBitmap(screenDc, width, height);
        var previous = SelectObject(memoryDc, bitmap);
        try
        {
            // CAPTUREBLT also copies layered windows drawn over the area, and PW_RENDERFULLCONTENT
            // asks PrintWindow to render the window's full content.
            var drawn = window != IntPtr.Zero
                ? PrintWindow(window, memoryDc, PW_RENDERFULLCONTENT)
                : BitBlt(memoryDc, 0, 0, width, height, screenDc, left, top, SRCCOPY | CAPTUREBLT);
            if (!drawn)
                throw new InvalidOperationException("The screen could not be captured.");

            // The bitmap is selected out of the memory DC before WPF reads it.
            SelectObject(memoryDc, previous);
            // CreateBitmapSourceFromHBitmap copies the pixels, so the GDI bitmap can still be
            // deleted in finally.
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
        finally
        {
            // Runs on success and on every throw, freeing the bitmap and the memory DC and
            // releasing the screen DC.
            DeleteObject(bitmap);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    private static IntPtr FindWindowByTitle(string titlePart)
    {
        var found = IntPtr.Zero;
        // A single 512-character buffer serves every window; GetWindowText copies at most 511
        // characters, so only the start of a longer title is searched.
        var buffer = new char[512];
        // The first visible top-level window whose title contains the text, ignoring case, wins,
        // and returning false stops the enumeration.
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd))
                return true;
            var length = GetWindowText(hwnd, buffer, buffer.Length);
            if (length > 0 && new string(buffer, 0, length).Contains(titlePart, StringComparison.OrdinalIgnoreCase))
            {
                found = hwnd;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        // Stays zero when no window matched.
        return found;
    }

    #region Native Methods

    /// <summary>
    /// GetSystemMetrics indexes that give the virtual screen's origin and size.
    /// </summary>
    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    private const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000, PW_RENDERFULLCONTENT = 2;

    /// <summary>
    /// Sequential layout matching the Win32 RECT that GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, char[] text, int maxCount);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr src, int srcX, int srcY, uint rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);

    #endregion
}
