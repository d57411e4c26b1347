using Selrilix.Core.Services;

namespace Selrilix.Services.Window;

public partial class ActiveWindowService : IActiveWindowService
{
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
