/*
 * Runs Excel automation commands arriving as named tool calls against the active workbook of a
 * running Excel instance over late-bound COM. ExecuteToolAsync first launches Excel if needed and
 * polls for an open workbook. It then parses the JSON arguments and dispatches on the tool name to
 * one handler on an STA thread. Each handler returns a ToolResult instead of throwing for a
 * missing workbook. Each handler releases every COM object it acquired in a finally block, in
 * reverse order of acquisition. Exceptions from any step become error results tagged with the call
 * id.
 */
using System.Runtime.InteropServices;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Office;

/// <summary>
/// Interacts with Microsoft Excel via COM (legacy automation).
/// Supports reading cells, writing values, setting formulas, creating charts,
/// and formatting cells/ranges.
/// </summary>
public class ExcelService : IExcelService, IOfficeToolService
{
    /// <summary>
    /// Every name in the dispatch switch begins with this prefix.
    /// </summary>
    public string ToolPrefix => "excel_";

    /// <summary>
    /// Only detects an already running instance, whereas ExecuteToolAsync will launch Excel itself
    /// when none is running.
    /// </summary>
    public bool IsAvailable() => ComHelper.IsRunning("Excel.Application");

    /// <summary>
    /// Exceptions never escape: COM failures, JSON parse errors, missing required properties and
    /// cancellation all come back as a ToolResult with the error flag set.
    /// </summary>
    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            // Launch Excel if not already running and wait for a workbook to become active
            await ComHelper.LaunchAndWaitAsync("Excel.Application", "excel", cancellationToken);
            // Returns after at most ten polls even when no workbook appeared, so the handlers must
            // still check ActiveWorkbook for null themselves.
            await WaitForActiveWorkbookAsync(cancellationToken);

            // All COM access after the wait runs inside this one STA callback, and the handler
            // runs synchronously there.
            return await Task.FromResult(ComHelper.InvokeOnSta(() =>
            {
                // Arguments are parsed before dispatch, so malformed ArgumentsJson fails every
                // tool, including excel_get_info, which ignores them.
                using var argDoc = System.Text.Json.JsonDocument.Parse(toolCall.ArgumentsJson);
                var root = argDoc.RootElement;

                return toolCall.Name switch
                {
                    "excel_get_info" => GetInfo(toolCall.Id),
                    "excel_read_cells" => ReadCells(root, toolCall.Id),
                    "excel_write_cells" => WriteCells(root, toolCall.Id),
                    "excel_set_formula" => SetFormula(root, toolCall.Id),
                    "excel_create_chart" => CreateChart(root, toolCall.Id),
                    "excel_format_range" => FormatRange(root, toolCall.Id),
                    _ => new ToolResult(toolCall.Id, $"Unknown Excel tool: {toolCall.Name}", true)
                };
            }));
        }
        catch (COMException ex)
        {
            // COMException is caught first, so Excel-side failures get a distinct prefix from
            // generic errors such as a KeyNotFoundException for a missing required argument.
            return new ToolResult(toolCall.Id, $"Excel COM error: {ex.Message}", true);
        }
        catch (Exception ex)
        {
            // Also receives the cancellation exception thrown by Task.Delay in the wait loop, so
            // cancellation surfaces as an error result.
            return new ToolResult(toolCall.Id, $"Error: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Polls COM until an Excel workbook is open. Returns as soon as one is detected.
    /// </summary>
    private static async Task WaitForActiveWorkbookAsync(CancellationToken ct)
    {
        // ~5 seconds max
        const int maxAttempts = 10;
        // Ten attempts with a 500 ms pause after each unsuccessful poll give the five-second
        // ceiling noted above.
        const int delayMs = 500;

        for (int i = 0; i < maxAttempts; i++)
        {
            // A fresh Excel.Application reference is fetched and released on every poll rather
            // than held across the delay.
            var hasWorkbook = ComHelper.InvokeOnSta(() =>
            {
                var app = ComHelper.TryGetActiveObject("Excel.Application");
                if (app == null) return false;
                try
                {
                    // Reading ActiveWorkbook can throw while Excel is still starting, and that
                    // case counts as "no workbook yet" so polling continues.
                    return app.ActiveWorkbook != null;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    ComHelper.ReleaseCom(app);
                }
            });

            if (hasWorkbook) return;
            // The delay observes the token, so cancellation ends the wait by throwing rather than
            // returning.
            await Task.Delay(delayMs, ct);
        }
        // Don't throw — let the subsequent operation decide
    }

    /// <summary>
    /// Builds a plain-text report: workbook name and full path, the sheet count, then one line per
    /// sheet with its used-range address and an [active] marker.
    /// </summary>
    private static ToolResult GetInfo(string id)
    {
        var app = ComHelper.GetActiveObjectOrThrow("Excel.Application", "Excel");
        dynamic? workbook = null, sheet = null;

        try
        {
            workbook = app.ActiveWorkbook;
            if (workbook == null)
                return new ToolResult(id, "No workbook is open in Excel.", true);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Workbook: {workbook.Name}");
            sb.AppendLine($"Path: {workbook.FullName}");
            sb.AppendLine($"Sheets ({workbook.Sheets.Count}):");

            // The active sheet is read once and compared by name inside the loop below.
            sheet = app.ActiveSheet;
            string activeSheetName = sheet?.Name ?? "";

            // Each enumerated worksheet is released in its own finally, so a failure on one sheet
            // still frees that sheet's reference before the exception leaves the method.
            foreach (dynamic ws in workbook.Sheets)
            {
                try
                {
                    string name = ws.Name;
                    string usedRange = "";
                    dynamic? range = null;
                    try
                    {
                        // A failure reading UsedRange or its Address is reported as "(empty)"
                        // instead of aborting the whole report.
                        range = ws.UsedRange;
                        usedRange = (string)(range?.Address ?? "(empty)");
                    }
                    catch
                    {
                        usedRange = "(empty)";
                    }
                    finally { ComHelper.ReleaseCom(range); }
                    bool isActive = name == activeSheetName;
                    sb.AppendLine($"  - {name}{(isActive ? " [active]" : "")} | Used range: {usedRange}");
                }
                finally { ComHelper.ReleaseCom(ws); }
            }

            return new ToolResult(id, sb.ToString(), false);
        }
        finally
        {
            ComHelper.ReleaseCom(sheet);
            ComHelper.ReleaseCom(workbook);
            ComHelper.ReleaseCom(app);
        }
    }

    /// <summary>
    /// Returns the cell values as a JSON array of row arrays of strings, with empty cells as "".
    /// Without a "sheet" argument the application's active sheet is used.
    /// </summary>
    private static ToolResult ReadCells(System.Text.Json.JsonElement args, string id)
    {
        var rangeAddress = args.GetProperty("range").GetString()!;
        var sheetName = args.TryGetProperty("sheet", out var sheetEl) ? sheetEl.GetString() : null;

        var app = ComHelper.GetActiveObjectOrThrow("Excel.Application", "Excel");
        dynamic? workbook = null, sheet = null, range = null;

        try
        {
            workbook = app.ActiveWorkbook;
            if (workbook == null)
                return new ToolResult(id, "No workbook is open in Excel.", true);

            sheet = string.IsNullOrEmpty(sheetName)
                ? app.ActiveSheet
                : workbook.Sheets[sheetName];

            range = sheet.Range[rangeAddress];
            // Value2 yields an object[,] for a multi-cell range and a single value for one cell;
            // both shapes are normalised to the same JSON layout below.
            object rangeValues = range.Value2;

            // Convert to a string representation
            // range.Value2 can return a 2D array or a single object
            if (rangeValues is object[,] values2D)
            {
                // The array from Value2 is 1-based, hence the r + 1 and c + 1 indexing. For
                // "A1:B2" holding a, b, c and an empty cell, the result is [["a","b"],["c",""]].
                int rows = values2D.GetLength(0);
                int cols = values2D.GetLength(1);
                var result = new string[rows][];
                for (int r = 0; r < rows; r++)
                {
                    result[r] = new string[cols];
                    for (int c = 0; c < cols; c++)
                    {
                        result[r][c] = values2D[r + 1, c + 1]?.ToString() ?? "";
                    }
                }
                var json = System.Text.Json.JsonSerializer.Serialize(result);
                return new ToolResult(id, json, false);
            }
            else
            {
                // Single cell
                var json = System.Text.Json.JsonSerializer.Serialize(new object[] { new object[] { rangeValues?.ToString() ?? "" } });
                // A single cell still comes back wrapped as a 1x1 array, for example [["42"]].
                return new ToolResult(id, json, false);
            }
        }
        finally
        {
            ComHelper.ReleaseCom(range);
            ComHelper.ReleaseCom(sheet);
            ComHelper.ReleaseCom(workbook);
            ComHelper.ReleaseCom(app);
        }
    }

    /// <summary>
    /// The "values" argument is itself a JSON string that encodes a string[][], and it is
    /// deserialized separately from the argument document.
    /// </summary>
    private static ToolResult WriteCells(System.Text.Json.JsonElement args, string id)
    {
        var rangeAddress = args.GetProperty("range").GetString()!;
        var valuesJson = args.GetProperty("values").GetString()!;
        var sheetName = args.TryGetProperty("sheet", out var sheetEl) ? sheetEl.GetString() : null;

        var deserialized = System.Text.Json.JsonSerializer.Deserialize<string[][]>(valuesJson);

        // A null or empty outer array is rejected before Excel is touched.
        if (deserialized == null || deserialized.Length == 0)
            return new ToolResult(id, "Invalid values array.", true);

        var app = ComHelper.GetActiveObjectOrThrow("Excel.Application", "Excel");
        dynamic? workbook = null, sheet = null, range = null, targetRange = null;

        try
        {
            workbook = app.ActiveWorkbook;
            if (workbook == null)
                return new ToolResult(id, "No workbook is open in Excel.", true);

            sheet = string.IsNullOrEmpty(sheetName)
                ? app.ActiveSheet
                : workbook.Sheets[sheetName];

            // Build 2D array
            int rows = deserialized.Length;
            // The width comes from the first row. Shorter later rows leave trailing cells null,
            // and longer rows are cut to this width.
            int cols = deserialized[0].Length;
            var values = new object[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols && c < deserialized[r].Length; c++)
                {
                    values[r, c] = deserialized[r][c];
                }
            }

            range = sheet.Range[rangeAddress];
            // The write area spans from the anchor to the anchor offset by (rows-1, cols-1). For
            // anchor "B2" with 3 rows of 2 values, the offset is (2, 1), giving B2:C4.
            targetRange = sheet.Range[range, range.Offset[rows - 1, cols - 1]];
            targetRange.Value2 = values;

            // The message reports the padded array size, not the count of non-null values.
            return new ToolResult(id, $"Written {rows}x{cols} values starting at {rangeAddress}.", false);
        }
        finally
        {
            ComHelper.ReleaseCom(targetRange);
            ComHelper.ReleaseCom(range);
            ComHelper.ReleaseCom(sheet);
            ComHelper.ReleaseCom(workbook);
            ComHelper.ReleaseCom(app);
        }
    }

    /// <summary>
    /// The formula string is passed to Excel's Formula property unchanged, and any rejection by
    /// Excel surfaces as the COM error result.
    /// </summary>
    private static ToolResult SetFormula(System.Text.Json.JsonElement args, string id)
    {
        var cellAddress = args.GetProperty("cell").GetString()!;
        var formula = args.GetProperty("formula").GetString()!;
        var sheetName = args.TryGetProperty("sheet", out var sheetEl) ? sheetEl.GetString() : null;

        var app = ComHelper.GetActiveObjectOrThrow("Excel.Application", "Excel");
        dynamic? workbook = null, sheet = null, range = null;

        try
        {
            workbook = app.ActiveWorkbook;
            if (workbook == null)
                return new ToolResult(id, "No workbook is open in Excel.", true);

            sheet = string.IsNullOrEmpty(sheetName)
                ? app.ActiveSheet
                : workbook.Sheets[sheetName];

            range = sheet.Range[cellAddress];
            range.Formula = formula;

            return new ToolResult(id, $"Formula set in {cellAddress}: {formula}", false);
        }
        finally
        {
            ComHelper.ReleaseCom(range);
            ComHelper.ReleaseCom(sheet);
            ComHelper.ReleaseCom(workbook);
            ComHelper.ReleaseCom(app);
        }
    }

    /// <summary>
    /// Unlike the other handlers, "sheet" is required here and is looked up by name in the active
    /// workbook, never defaulting to the active sheet. An unrecognised chart_type falls back to the
    /// column mapping, but the message echoes the requested name.
    /// </summary>
    private static ToolResult CreateChart(System.Text.Json.JsonElement args, string id)
    {
        var sheetName = args.GetProperty("sheet").GetString()!;
        var dataRange = args.GetProperty("data_range").GetString()!;
        var chartType = args.GetProperty("chart_type").GetString()!;
        var title = args.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;

        // Map chart type to xlChartType
        int xlChartType = chartType.ToLowerInvariant() switch
        {
            "column" => 51,
            "bar" => 57,
            "line" => 4,
            "pie" => 5,
            "area" => 1,
            "scatter" => -4169,
            _ => 51 // default to column
        };

        var app = ComHelper.GetActiveObjectOrThrow("Excel.Application", "Excel");
        dynamic? workbook = null, sheet = null, range = null, chartObjects = null, chartObject = null, chart = null;

        try
        {
            workbook = app.ActiveWorkbook;
            if (workbook == null)
                return new ToolResult(id, "No workbook is open in Excel.", true);

            sheet = workbook.Sheets[sheetName];

            range = sheet.Range[dataRange];

            // Add chart object below the data range
            chartObjects = sheet.ChartObjects();
            // The chart is 400 by 300 and left-aligned with the data, placed 10 below its bottom
            // edge. For a range with Top 30 and Height 60, the chart's top is 100.
            chartObject = chartObjects.Add(range.Left, range.Top + range.Height + 10, 400, 300);
            chart = chartObject.Chart;
            chart.ChartType = xlChartType;
            chart.SetSourceData(range);

            // A title is applied only when non-empty. The result message includes the title
            // whenever the property is present, even if empty.
            if (!string.IsNullOrEmpty(title))
            {
                chart.HasTitle = true;
                chart.ChartTitle.Text = title;
            }

            return new ToolResult(id,
                $"Chart created: type={chartType}, data={dataRange}" + (title != null ? ", title=\"" + title + "\"" : ""),
                false);
        }
        finally
        {
            ComHelper.ReleaseCom(chart);
            ComHelper.ReleaseCom(chartObject);
            ComHelper.ReleaseCom(chartObjects);
            ComHelper.ReleaseCom(range);
            ComHelper.ReleaseCom(sheet);
            ComHelper.ReleaseCom(workbook);
            ComHelper.ReleaseCom(app);
        }
    }

    /// <summary>
    /// Every formatting property is optional and applied only when present. With none given, the
    /// range is untouched and the message lists nothing after the colon.
    /// </summary>
    private static ToolResult FormatRange(System.Text.Json.JsonElement args, string id)
    {
        var rangeAddress = args.GetProperty("range").GetString()!;
        var sheetName = args.TryGetProperty("sheet", out var sheetEl) ? sheetEl.GetString() : null;

        var app = ComHelper.GetActiveObjectOrThrow("Excel.Application", "Excel");
        dynamic? workbook = null, sheet = null, range = null;

        try
        {
            workbook = app.ActiveWorkbook;
            if (workbook == null)
                return new ToolResult(id, "No workbook is open in Excel.", true);

            sheet = string.IsNullOrEmpty(sheetName)
                ? app.ActiveSheet
                : workbook.Sheets[sheetName];

            range = sheet.Range[rangeAddress];

            // Apply bold
            if (args.TryGetProperty("bold", out var boldEl))
            {
                // GetBoolean throws for a non-boolean JSON value, which ends the call with an
                // error after any earlier properties were already applied.
                range.Font.Bold = boldEl.GetBoolean();
            }

            // Apply italic
            if (args.TryGetProperty("italic", out var italicEl))
            {
                range.Font.Italic = italicEl.GetBoolean();
            }

            // Apply font color
            if (args.TryGetProperty("font_color", out var fontColorEl))
            {
                // Colours pass through HexToBgrColor, so a string that is not six hex digits after
                // '#' gives 0 rather than an error.
                var hex = fontColorEl.GetString()!;
                range.Font.Color = HexToBgrColor(hex);
            }

            // Apply bg color
            if (args.TryGetProperty("bg_color", out var bgColorEl))
            {
                var hex = bgColorEl.GetString()!;
                range.Interior.Color = HexToBgrColor(hex);
            }

            // Apply number format
            if (args.TryGetProperty("number_format", out var formatEl))
            {
                var format = formatEl.GetString()!;
                range.NumberFormat = format;
            }

            // The summary re-reads the arguments and OfType<string> drops the null entries for
            // absent properties. Bold true plus bg_color "#FFFF00" yields "Formatted A1:B2:
            // bold=True, bg_color=#FFFF00".
            return new ToolResult(id, $"Formatted {rangeAddress}: {string.Join(", ",
                new[] {
                    args.TryGetProperty("bold", out _) ? $"bold={args.GetProperty("bold").GetBoolean()}" : null,
                    args.TryGetProperty("italic", out _) ? $"italic={args.GetProperty("italic").GetBoolean()}" : null,
                    args.TryGetProperty("font_color", out _) ? $"font_color={args.GetProperty("font_color").GetString()}" : null,
                    args.TryGetProperty("bg_color", out _) ? $"bg_color={args.GetProperty("bg_color").GetString()}" : null,
                    args.TryGetProperty("number_format", out _) ? $"number_format={args.GetProperty("number_format").GetString()}" : null
                }.OfType<string>())}", false);
        }
        finally
        {
            ComHelper.ReleaseCom(range);
            ComHelper.ReleaseCom(sheet);
            ComHelper.ReleaseCom(workbook);
            ComHelper.ReleaseCom(app);
        }
    }

    /// <summary>
    /// Converts hex color string (#RRGGBB) to BGR integer (Excel's color format).
    /// Excel uses BGR: R + G*256 + B*65536
    /// </summary>
    private static int HexToBgrColor(string hex)
    {
        // All leading '#' characters are removed, so "##FF0000" is accepted like "#FF0000".
        hex = hex.TrimStart('#');
        // Any other length returns 0. Non-hex digits of the right length make Convert.ToInt32
        // throw a FormatException instead.
        if (hex.Length != 6) return 0;
        int r = Convert.ToInt32(hex.Substring(0, 2), 16);
        int g = Convert.ToInt32(hex.Substring(2, 2), 16);
        int b = Convert.ToInt32(hex.Substring(4, 2), 16);
        // For "#FF8000", r=255, g=128 and b=0, so the result is 255 + 128*256 + 0 = 33023.
        return r + g * 256 + b * 65536;
    }
}
