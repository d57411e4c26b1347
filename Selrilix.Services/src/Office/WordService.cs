/*
 * Exposes Microsoft Word to a tool-calling caller. ExecuteToolAsync makes sure Word is running and
 * waits briefly for an active document. It then parses the call's JSON arguments on an STA thread
 * and routes by tool name to one of five handlers. Each handler gets the running Word.Application,
 * works on its ActiveDocument and returns a ToolResult. Every COM reference a handler obtains is
 * released in a finally block, so early returns release them too. COM failures and other
 * exceptions come back as error results instead of propagating.
 */
using System.Text;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Office;

/// <summary>
/// Microsoft Word integration via COM automation.
/// Operations run on STA threads (required for Office COM).
/// </summary>
public class WordService : IWordService
{
    /// <summary>
    /// Cap on how many characters ReadDocument returns before it truncates.
    /// </summary>
    private const int MaxDocumentChars = 10000;

    /// <summary>
    /// Every tool name that ExecuteToolAsync dispatches starts with this prefix.
    /// </summary>
    public string ToolPrefix => "word_";

    /// <summary>
    /// Only checks whether Word is already running and never starts it; ExecuteToolAsync does the
    /// launching.
    /// </summary>
    public bool IsAvailable()
    {
        return ComHelper.IsRunning("Word.Application");
    }

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            // Launch and the document wait happen before any handler runs, so each handler can
            // assume a Word instance exists, though not that a document is open.
            await ComHelper.LaunchAndWaitAsync("Word.Application", "winword", cancellationToken);
            await WaitForActiveDocumentAsync(cancellationToken);

            return await Task.FromResult(ComHelper.InvokeOnSta(() =>
            {
                // Malformed JSON throws here and, like a missing required property in a handler,
                // ends up in the general catch as an "Error:" result.
                using var args = JsonDocument.Parse(toolCall.ArgumentsJson);
                var root = args.RootElement;

                switch (toolCall.Name)
                {
                    case "word_get_info":
                        return GetInfo(toolCall.Id);
                    case "word_read_document":
                        return ReadDocument(toolCall.Id);
                    case "word_write_text":
                        return WriteText(root, toolCall.Id);
                    case "word_find_replace":
                        return FindReplace(root, toolCall.Id);
                    case "word_insert_table":
                        return InsertTable(root, toolCall.Id);
                    default:
                        // Names that match no case return an error result rather than throwing.
                        return new ToolResult(toolCall.Id, $"Unknown Word tool: {toolCall.Name}", IsError: true);
                }
            }));
        }
        catch (System.Runtime.InteropServices.COMException cex)
        {
            // This catch comes before the general one so COM failures get their own message
            // prefix.
            return new ToolResult(toolCall.Id, $"Word COM error: {cex.Message}", IsError: true);
        }
        catch (Exception ex)
        {
            // This also catches the cancellation exception thrown by Task.Delay in
            // WaitForActiveDocumentAsync, so cancelling yields an error result instead of throwing
            // to the caller.
            return new ToolResult(toolCall.Id, $"Error: {ex.Message}", IsError: true);
        }
    }

    // After launching Word, the document window needs a moment before ActiveDocument is accessible.
    // This retries up to 5 seconds so every tool call benefits, not just word_get_info.
    private static async Task WaitForActiveDocumentAsync(CancellationToken ct)
    {
        // Ten checks with a 500 ms delay after each failure give roughly 5 seconds in total. After
        // the last miss the method returns normally, and the handler then reports that no document
        // is open.
        for (int i = 0; i < 10; i++)
        {
            var hasDoc = ComHelper.InvokeOnSta(() =>
            {
                // Each check gets its own Word reference on the STA thread and releases it in
                // finally, so no COM object crosses threads or outlives a check.
                dynamic? wordApp = ComHelper.TryGetActiveObject("Word.Application");
                if (wordApp == null) return false;
                // Any exception while reading ActiveDocument counts as "not ready yet" rather than
                // aborting the wait.
                try { return wordApp.ActiveDocument != null; }
                catch { return false; }
                finally { ComHelper.ReleaseCom(wordApp); }
            });

            if (hasDoc) return;
            await Task.Delay(500, ct);
        }
    }

    private static ToolResult GetInfo(string id)
    {
        dynamic wordApp = ComHelper.GetActiveObjectOrThrow("Word.Application", "Word");
        dynamic? doc = null;

        try
        {
            doc = wordApp.ActiveDocument;
            // With no active document, a Protected View window is the likely cause, so the user
            // gets a hint to enable editing instead of a generic message.
            if (doc is null)
            {
                // Check if there are Protected View windows open (document opened but not active as editable)
                try
                {
                    // Failure to read the Protected View count is swallowed and falls through to
                    // the generic "no document" error.
                    var pvCount = (int)wordApp.ProtectedViewWindows.Count;
                    if (pvCount > 0)
                        return new ToolResult(id, "The document is open in Protected View. Please click 'Enable Editing' in the yellow bar at the top of Word, then try again.", IsError: true);
                }
                catch { }
                return new ToolResult(id, "No document is open in Word.", IsError: true);
            }

            var info = new StringBuilder();
            info.AppendLine($"Document: {doc.Name}");
            info.AppendLine($"Path: {doc.FullName}");
            // Each statistic is computed by Word on request, and the label written with it names
            // what is being reported.
            info.AppendLine($"Pages: {doc.ComputeStatistics(2)}");
            info.AppendLine($"Words: {doc.ComputeStatistics(0)}");
            info.AppendLine($"Characters: {doc.ComputeStatistics(3)}");
            info.AppendLine($"Paragraphs: {doc.ComputeStatistics(4)}");

            return new ToolResult(id, info.ToString());
        }
        finally
        {
            // Release order runs from the document to the application.
            ComHelper.ReleaseCom(doc);
            ComHelper.ReleaseCom(wordApp);
        }
    }

    private static ToolResult ReadDocument(string id)
    {
        dynamic wordApp = ComHelper.GetActiveObjectOrThrow("Word.Application", "Word");
        dynamic? doc = null;
        dynamic? content = null;

        try
        {
            doc = wordApp.ActiveDocument;
            // Same Protected View check as GetInfo.
            if (doc is null)
            {
                try
                {
                    var pvCount = (int)wordApp.ProtectedViewWindows.Count;
                    if (pvCount > 0)
                        return new ToolResult(id, "The document is open in Protected View. Please click 'Enable Editing' in the yellow bar at the top of Word, then try again.", IsError: true);
                }
                catch { }
                return new ToolResult(id, "No document is open in Word.", IsError: true);
            }

            content = doc.Content;
            // A non-string or null Text becomes an empty string, so the whitespace check below
            // also covers it.
            string text = content.Text as string ?? "";

            // This is not an error result, because the document is open and readable.
            if (string.IsNullOrWhiteSpace(text))
                return new ToolResult(id, "The document is open but contains no readable text (it may contain only images or embedded objects).");

            // For example, a 12,000-character document returns its first 10,000 characters
            // followed by the truncation note.
            if (text.Length > MaxDocumentChars)
                text = text[..MaxDocumentChars] + "\n... (truncated to 10000 characters)";

            return new ToolResult(id, text);
        }
        finally
        {
            ComHelper.ReleaseCom(content);
            ComHelper.ReleaseCom(doc);
            ComHelper.ReleaseCom(wordApp);
        }
    }

    // Writes text at the given position. For "end", writes directly into the document body
    // just before the final paragraph mark — unlike Selection, this works
    // regardless of where the user has clicked in the document.
    private static ToolResult WriteText(JsonElement args, string id)
    {
        // Text is required, and a missing property throws. Position defaults to "end" when absent
        // or null. Style is applied only when it is non-empty.
        string text = args.GetProperty("text").GetString()!;
        string position = args.TryGetProperty("position", out var posProp)
            ? posProp.GetString() ?? "end" : "end";
        string? style = args.TryGetProperty("style", out var stProp) ? stProp.GetString() : null;

        dynamic wordApp = ComHelper.GetActiveObjectOrThrow("Word.Application", "Word");
        dynamic? doc = null;
        dynamic? range = null;

        try
        {
            doc = wordApp.ActiveDocument;
            if (doc is null) return new ToolResult(id, "No document is open in Word.", IsError: true);

            // Matching is case-insensitive. Any value other than start or cursor writes at the
            // end, while the result message echoes the position exactly as it was given.
            switch (position.ToLowerInvariant())
            {
                case "start":
                    // A collapsed range at offset 0 marks the very start of the body. InsertBefore
                    // grows the range over the new text, so the style then applies to it.
                    range = doc.Range(0, 0);
                    range.InsertBefore(text);
                    if (!string.IsNullOrEmpty(style)) range.Style = style;
                    break;

                case "cursor":
                    // Typing goes through the user's live selection, so the outcome depends on
                    // where they last clicked.
                    wordApp.Selection.TypeText(text);
                    if (!string.IsNullOrEmpty(style)) wordApp.Selection.Style = style;
                    break;

                default: // "end"
                    // doc.Content.End includes the final paragraph mark; pull back 1 so insertion
                    // lands inside the document body, just before that mark.
                    dynamic? docContent = null;
                    try
                    {
                        // The temporary Content object is released as soon as its End has been
                        // read, instead of being held until the method ends.
                        docContent = doc.Content;
                        int lastPos = (int)docContent.End - 1;
                        range = doc.Range(lastPos, lastPos);
                    }
                    finally { ComHelper.ReleaseCom(docContent); }
                    // Assigning Text to the collapsed range inserts the text, and the range then
                    // covers it for the style step.
                    range.Text = text;
                    if (!string.IsNullOrEmpty(style)) range.Style = style;
                    break;
            }

            return new ToolResult(id, $"Text inserted at {position}." + (!string.IsNullOrEmpty(style) ? $" Style: {style}" : ""));
        }
        finally
        {
            ComHelper.ReleaseCom(range);
            ComHelper.ReleaseCom(doc);
            ComHelper.ReleaseCom(wordApp);
        }
    }

    // Uses Word's native Find/Replace, which works on the document loaded in memory.
    private static ToolResult FindReplace(JsonElement args, string id)
    {
        string find = args.GetProperty("find").GetString()!;
        string replace = args.GetProperty("replace").GetString()!;

        dynamic wordApp = ComHelper.GetActiveObjectOrThrow("Word.Application", "Word");
        dynamic? doc = null;
        dynamic? docRange = null;
        dynamic? find2 = null;

        try
        {
            doc = wordApp.ActiveDocument;
            if (doc is null) return new ToolResult(id, "No document is open in Word.", IsError: true);

            docRange = doc.Content;
            // Find is taken from the full document Content, so the search spans the whole body.
            find2 = docRange.Find;
            find2.ClearFormatting();
            find2.Replacement.ClearFormatting();
            // These property settings are repeated as explicit arguments to Execute below.
            find2.Text = find;
            find2.Replacement.Text = replace;
            find2.Forward = true;
            find2.Wrap = 1;
            find2.Format = false;
            find2.MatchCase = false;
            find2.MatchWholeWord = false;

            // Execute takes the find text, case-insensitive and not whole-word, forward, with the
            // replacement text and a replace mode. The returned bool reports whether any match was
            // found.
            bool found = (bool)find2.Execute(find, false, false, false, false, false, true, 1, false, replace, 2);

            // Find and replace strings are echoed back in the message.
            return new ToolResult(id, found
                ? $"Replaced all occurrences of \"{find}\" with \"{replace}\"."
                : $"No occurrences of \"{find}\" found.");
        }
        finally
        {
            ComHelper.ReleaseCom(find2);
            ComHelper.ReleaseCom(docRange);
            ComHelper.ReleaseCom(doc);
            ComHelper.ReleaseCom(wordApp);
        }
    }

    private static ToolResult InsertTable(JsonElement args, string id)
    {
        int rows = args.GetProperty("rows").GetInt32();
        int cols = args.GetProperty("columns").GetInt32();
        var data = args.GetProperty("data");

        // The data argument must be a JSON string that itself holds a nested array of strings. A
        // real JSON array makes GetString throw, which ends as an error result.
        var tableData = System.Text.Json.JsonSerializer.Deserialize<string[][]>(data.GetString()!);
        if (tableData == null) return new ToolResult(id, "Invalid data array.", IsError: true);

        dynamic wordApp = ComHelper.GetActiveObjectOrThrow("Word.Application", "Word");
        dynamic? doc = null;
        dynamic? content = null;
        dynamic? table = null;

        try
        {
            doc = wordApp.ActiveDocument;
            if (doc is null) return new ToolResult(id, "No document is open in Word.", IsError: true);

            // Collapse to the end of the document content
            content = doc.Content;
            content.Collapse(0); // 0 = wdCollapseEnd

            // Insert a new paragraph to hold the table
            content.InsertParagraphAfter();

            // Re-collapse to insertion point
            content.Collapse(0);

            // Add table — Word positions it at the range start
            table = doc.Tables.Add(content, rows, cols);

            // Enable borders via the Borders object
            table.Borders.Enable = true;

            // Fill cells
            for (int r = 0; r < tableData.Length && r < rows; r++)
            {
                for (int c = 0; c < tableData[r].Length && c < cols; c++)
                {
                    dynamic? cell = null;
                    dynamic? cellRange = null;
                    try
                    {
                        // Word table cells are 1-based, hence the +1 on both indices.
                        cell = table.Cell(r + 1, c + 1);
                        cellRange = cell.Range;
                        cellRange.Text = tableData[r][c];
                    }
                    finally
                    {
                        // Each cell's Range and Cell are released within the same iteration, so a
                        // large table does not pile up live COM references.
                        ComHelper.ReleaseCom(cellRange);
                        ComHelper.ReleaseCom(cell);
                    }
                }
            }

            // The message reports the requested size, not how many cells were filled.
            return new ToolResult(id, $"Table inserted: {rows} rows x {cols} columns.");
        }
        finally
        {
            // Objects are released from the table outward to the application.
            ComHelper.ReleaseCom(table);
            ComHelper.ReleaseCom(content);
            ComHelper.ReleaseCom(doc);
            ComHelper.ReleaseCom(wordApp);
        }
    }
}
