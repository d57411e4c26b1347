/*
 * Describes the spreadsheet tools as ToolDefinition data: a no-argument metadata query, cell reads
 * and writes, a single-cell formula setter, chart creation and range formatting.
 * OfficeToolDefinitions appends this list first when it builds its combined list, so the order
 * here is the order these entries take there. Every parameter is a string or a boolean, and
 * structured data travels as JSON text.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class ExcelToolDefinitions
{
    /// <summary>
    /// Ranges use A1 notation and may carry a sheet prefix such as Sheet1!A1:B5. There is also a
    /// separate optional sheet parameter, so a caller can name the sheet twice; these definitions
    /// do not say which one wins in a clash. For excel_write_cells, values is typed string, so a
    /// two-by-two block is sent as the JSON text [["Name","Age"],["Alice",30]] and must be parsed
    /// by the receiver. Its range names only the starting cell, not the full extent.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            // Required sets differ by tool. excel_create_chart is the only entry that requires
            // sheet. excel_format_range requires only range, so a call that gives range alone is
            // valid and all six formatting options may be absent. Colours are hex strings like
            // #FF0000. chart_type is limited to six names only by its description, and nothing in
            // these definitions enforces a list of allowed values.
            Name = "excel_get_info",
            Description = "Get metadata about the active Excel workbook: sheet names, used ranges, active sheet.",
            Parameters = Array.Empty<ToolParameter>(),
            Required = Array.Empty<string>()
        },
        new()
        {
            Name = "excel_read_cells",
            Description = "Read cell values from the active Excel workbook. Returns a 2D JSON array of values.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "range", Type = "string", Description = "Cell range to read, e.g. 'A1:C10' or 'Sheet1!A1:B5'." },
                new() { Name = "sheet", Type = "string", Description = "Optional sheet name. Uses active sheet if not specified." }
            },
            Required = new[] { "range" }
        },
        new()
        {
            Name = "excel_write_cells",
            Description = "Write values to cells in the active Excel workbook. Values is a 2D JSON array.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "range", Type = "string", Description = "Starting cell range, e.g. 'A1' or 'Sheet1!A1'." },
                new() { Name = "values", Type = "string", Description = "2D JSON array of values, e.g. [[\"Name\",\"Age\"],[\"Alice\",30]]." },
                new() { Name = "sheet", Type = "string", Description = "Optional sheet name. Uses active sheet if not specified." }
            },
            Required = new[] { "range", "values" }
        },
        new()
        {
            Name = "excel_set_formula",
            Description = "Set a formula in a specific cell in the active Excel workbook.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "cell", Type = "string", Description = "Cell address, e.g. 'B10'." },
                new() { Name = "formula", Type = "string", Description = "Formula to set, e.g. '=SUM(B1:B9)'." },
                new() { Name = "sheet", Type = "string", Description = "Optional sheet name. Uses active sheet if not specified." }
            },
            Required = new[] { "cell", "formula" }
        },
        new()
        {
            Name = "excel_create_chart",
            Description = "Create a chart in the active Excel workbook from the specified data range.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "sheet", Type = "string", Description = "Sheet name where the data is located." },
                new() { Name = "data_range", Type = "string", Description = "Data range for the chart, e.g. 'A1:B10'." },
                new() { Name = "chart_type", Type = "string", Description = "Chart type: 'column', 'bar', 'line', 'pie', 'area', 'scatter'." },
                new() { Name = "title", Type = "string", Description = "Optional chart title." }
            },
            Required = new[] { "sheet", "data_range", "chart_type" }
        },
        new()
        {
            Name = "excel_format_range",
            Description = "Format cells in the active Excel workbook (bold, italic, font color, background color, number format).",
            Parameters = new ToolParameter[]
            {
                new() { Name = "range", Type = "string", Description = "Cell range to format, e.g. 'A1:C1'." },
                new() { Name = "bold", Type = "boolean", Description = "Set bold formatting." },
                new() { Name = "italic", Type = "boolean", Description = "Set italic formatting." },
                new() { Name = "font_color", Type = "string", Description = "Font color as hex string, e.g. '#FF0000'." },
                new() { Name = "bg_color", Type = "string", Description = "Background color as hex string, e.g. '#FFFF00'." },
                new() { Name = "number_format", Type = "string", Description = "Number format string, e.g. '#,##0.00' or 'yyyy-mm-dd'." },
                new() { Name = "sheet", Type = "string", Description = "Optional sheet name. Uses active sheet if not specified." }
            },
            Required = new[] { "range" }
        }
    };
}
