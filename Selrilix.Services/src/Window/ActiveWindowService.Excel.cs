/*
 * Reads the visible cell text of the running Excel instance's active sheet as tab-separated lines.
 * It attaches to Excel through ComHelper, then walks the active workbook, sheet and used range,
 * copying each cell's displayed text. Every COM object it obtains is released, and it returns null
 * on any failure or blank result.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using Selrilix.Core.Services;
using Selrilix.Services.Office;

using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;

namespace Selrilix.Services.Window;

public partial class ActiveWindowService : IActiveWindowService
{
    /// <summary>
    /// 실행 중인 Excel 의 활성 시트 UsedRange 를 탭 구분 텍스트로 읽습니다 (최대 50행 × 20열).
    /// 누적 길이가 maxChars 를 넘으면 행 단위로 중단합니다.
    /// </summary>
    private static string? ReadExcelContent(int maxChars)
    {
        dynamic? excel = ComHelper.TryGetActiveObject("Excel.Application");
        if (excel == null)
            return null;

        // These are declared outside the try so the finally block can release whichever objects
        // were obtained, even if a later step throws.
        dynamic? workbook = null;
        dynamic? sheet = null;
        dynamic? range = null;
        try
        {
            workbook = excel.ActiveWorkbook;
            if (workbook == null)
                return null;

            sheet = excel.ActiveSheet;
            if (sheet == null)
                return null;

            range = sheet.UsedRange;
            if (range == null)
                return null;

            // This caps the read, so a 200×5 used range yields 50 rows of 5 cells.
            int rows = (int)Math.Min(range.Rows.Count, 50);
            int cols = (int)Math.Min(range.Columns.Count, 20);

            var sb = new StringBuilder();
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    dynamic? cell = null;
                    try
                    {
                        cell = range.Cells[r, c];
                        // Text is Excel's displayed, formatted string, not the raw cell value.
                        var value = cell.Text?.ToString() ?? "";
                        if (c > 1)
                            sb.Append('\t');
                        sb.Append(value);
                    }
                    finally
                    {
                        ComHelper.ReleaseCom(cell);
                    }
                }
                sb.AppendLine();
                // The length is checked only after a whole row, so the result can exceed maxChars
                // by up to one row.
                if (sb.Length > maxChars)
                    break;
            }

            var text = sb.ToString();
            // Whitespace-only output is treated the same as no content.
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Objects are released in the reverse order they were acquired.
            ComHelper.ReleaseCom(range);
            ComHelper.ReleaseCom(sheet);
            ComHelper.ReleaseCom(workbook);
            ComHelper.ReleaseCom(excel);
        }
    }
}
