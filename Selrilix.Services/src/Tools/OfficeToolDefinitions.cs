/*
 * Joins the Excel, Word, Outlook and PowerPoint tool groups, in that order, into one list that is
 * built once.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class OfficeToolDefinitions
{
    private static IReadOnlyList<ToolDefinition> BuildAll()
    {
        var list = new List<ToolDefinition>();
        // AddRange keeps duplicates, so a tool name shared by two groups would appear twice.
        list.AddRange(ExcelToolDefinitions.All);
        list.AddRange(WordToolDefinitions.All);
        list.AddRange(OutlookToolDefinitions.All);
        list.AddRange(PowerPointToolDefinitions.All);
        return list;
    }

    public static readonly IReadOnlyList<ToolDefinition> All = BuildAll();
}
