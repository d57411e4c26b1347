/*
 * Declares five Word tools as data for the model: two readers with no parameters and three
 * editors. Every tool acts on the active document, so none takes a document path. text is the
 * single required argument of word_write_text, while word_find_replace and word_insert_table
 * require all of theirs.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

/// <summary>
/// Microsoft Word tools; they work on the active document of a running Word.
/// </summary>
public static class WordToolDefinitions
{
    /// <summary>
    /// Initialized once on first use and exposed as a read-only list. The optional parameters are
    /// the ones left out of Required, here position and style, and their defaults are stated only
    /// in their descriptions.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new()
        {
            // A tool with no arguments still sets both Parameters and Required to empty lists. For
            // word_insert_table, rows and columns are required next to data, so the table size is
            // passed apart from the shape of the cell values.
            Name = "word_get_info",
            Description = "Get information about the active Word document: name, path, pages, words, characters and paragraphs.",
            Parameters = [],
            Required = []
        },
        new()
        {
            Name = "word_read_document",
            Description = "Read the text of the active Word document.",
            Parameters = [],
            Required = []
        },
        new()
        {
            Name = "word_write_text",
            Description = "Insert text into the active Word document.",
            Parameters =
            [
                new() { Name = "text", Type = "string", Description = "Text to insert." },
                new() { Name = "position", Type = "string", Description = "Where to insert: start, end (default) or cursor." },
                new() { Name = "style", Type = "string", Description = "Optional Word style for the text, e.g. 'Heading 1'." }
            ],
            Required = ["text"]
        },
        new()
        {
            Name = "word_find_replace",
            Description = "Replace every occurrence of a text in the active Word document.",
            Parameters =
            [
                new() { Name = "find", Type = "string", Description = "Text to find." },
                new() { Name = "replace", Type = "string", Description = "Replacement text." }
            ],
            Required = ["find", "replace"]
        },
        new()
        {
            // data is a JSON string holding the rows, not a JSON array: the service deserializes it.
            Name = "word_insert_table",
            Description = "Insert a table at the end of the active Word document.",
            Parameters =
            [
                new() { Name = "rows", Type = "integer", Description = "Number of rows." },
                new() { Name = "columns", Type = "integer", Description = "Number of columns." },
                new() { Name = "data", Type = "string", Description = "Cell values as a JSON string of a 2D array, e.g. '[[\"Name\",\"Age\"],[\"Anna\",\"30\"]]'." }
            ],
            Required = ["rows", "columns", "data"]
        }
    ];
}
