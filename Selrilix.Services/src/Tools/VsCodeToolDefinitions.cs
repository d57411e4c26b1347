/*
 * Declares three VS Code tools as data for the model: opening a path, diffing two files and
 * installing an extension by id, each requiring all of its parameters.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

/// <summary>
/// Visual Studio Code tools, run through the code command line.
/// </summary>
public static class VsCodeToolDefinitions
{
    /// <summary>
    /// Created once on first use and read-only; every parameter here is a string, and each tool
    /// lists every one of its parameters in Required.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new()
        {
            // No field checks that a path exists or what form it takes; the description is the
            // only guide the model gets.
            Name = "vscode_open",
            Description = "Open a file or folder in VS Code.",
            Parameters =
            [
                new() { Name = "path", Type = "string", Description = "Path to the file or folder." }
            ],
            Required = ["path"]
        },
        new()
        {
            Name = "vscode_diff",
            Description = "Compare two files side by side in VS Code.",
            Parameters =
            [
                new() { Name = "file1", Type = "string", Description = "Path to the first file." },
                new() { Name = "file2", Type = "string", Description = "Path to the second file." }
            ],
            Required = ["file1", "file2"]
        },
        new()
        {
            Name = "vscode_install_extension",
            Description = "Install a VS Code extension by its id.",
            Parameters =
            [
                new() { Name = "extension_id", Type = "string", Description = "Extension id, e.g. 'ms-python.python'." }
            ],
            Required = ["extension_id"]
        }
    ];
}
