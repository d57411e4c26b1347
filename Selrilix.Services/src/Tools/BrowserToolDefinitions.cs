/*
 * Declares the fixed set of browser-control tools as plain data. Each entry pairs a snake_case
 * name with a description, a list of typed parameters, and the subset of those parameter names
 * that must be supplied. Nothing here drives a browser: the entries only describe calls, and name
 * matching and argument handling belong to whatever consumes ToolDefinition. The static readonly
 * array is built once, when the class is first used, and every reader shares it.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class BrowserToolDefinitions
{
    /// <summary>
    /// Exposed as IReadOnlyList, so readers get indexed access in declaration order. Every name in
    /// a Required array also appears in that entry's Parameters. Entries whose Required is
    /// Array.Empty accept a call with no arguments at all. Parameter types are lowercase strings
    /// such as string and boolean, not CLR types.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            // A name is the string a caller uses to pick a tool, so renaming one breaks any lookup
            // by the old text. The fields argument of web_fill_form is typed string, so the
            // selector map arrives as JSON text such as {"#q": "x"}, not as a nested object. Its
            // submit_selector is optional, so a call with fields alone only fills the form.
            Name = "web_navigate",
            Description = "Navigate to a URL in the built-in browser.",
            Parameters = new[]
            {
                new ToolParameter { Name = "url", Type = "string", Description = "The URL to navigate to." }
            },
            Required = new[] { "url" }
        },
        new()
        {
            Name = "web_read_page",
            Description = "Read the text content of the current page in the browser.",
            Parameters = new[]
            {
                new ToolParameter { Name = "include_html", Type = "boolean", Description = "If true, include raw HTML instead of extracted text. Default false." }
            },
            Required = Array.Empty<string>()
        },
        new()
        {
            Name = "web_search",
            Description = "Search the web using the configured search engine.",
            Parameters = new[]
            {
                new ToolParameter { Name = "query", Type = "string", Description = "The search query." }
            },
            Required = new[] { "query" }
        },
        new()
        {
            Name = "web_fill_form",
            Description = "Fill form fields on the current page using CSS selectors.",
            Parameters = new[]
            {
                new ToolParameter { Name = "fields", Type = "string", Description = "JSON object mapping CSS selectors to values, e.g. {\"#name\": \"Jan\", \"#email\": \"jan@example.com\"}." },
                new ToolParameter { Name = "submit_selector", Type = "string", Description = "Optional CSS selector of a submit button to click after filling." }
            },
            Required = new[] { "fields" }
        },
        new()
        {
            Name = "web_click",
            Description = "Click an element on the current page by CSS selector.",
            Parameters = new[]
            {
                new ToolParameter { Name = "selector", Type = "string", Description = "CSS selector of the element to click." }
            },
            Required = new[] { "selector" }
        },
        new()
        {
            Name = "web_execute_js",
            Description = "Execute JavaScript code on the current page.",
            Parameters = new[]
            {
                new ToolParameter { Name = "script", Type = "string", Description = "The JavaScript code to execute." }
            },
            Required = new[] { "script" }
        },
        new()
        {
            Name = "web_get_info",
            Description = "Get information about the current browser page (URL, title, loading state).",
            Parameters = Array.Empty<ToolParameter>(),
            Required = Array.Empty<string>()
        },
        new()
        {
            Name = "web_back",
            Description = "Navigate back in browser history.",
            Parameters = Array.Empty<ToolParameter>(),
            Required = Array.Empty<string>()
        },
        new()
        {
            Name = "web_close",
            Description = "Hide the browser window.",
            Parameters = Array.Empty<ToolParameter>(),
            Required = Array.Empty<string>()
        }
    };
}
