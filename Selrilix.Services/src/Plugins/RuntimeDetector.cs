using Selrilix.Services.Apps;

namespace Selrilix.Services.Plugins;

/// <summary>
/// Tells the plugin-creating AI which plugin runtimes are installed, so it picks a language that
/// can run here.
/// </summary>
public static class RuntimeDetector
{
    private static readonly (string Language, string Executable)[] Runtimes =
    [
        ("C# (.NET)", "dotnet"),
        ("Python", "python"),
        ("Node.js", "node"),
        ("PowerShell", "pwsh"),
        ("Windows PowerShell", "powershell"),
        ("Go", "go"),
        ("Rust", "cargo"),
    ];

    /// <summary>
    /// Looking the programs up starts processes, so it is done once per run of the app.
    /// </summary>
    private static readonly Lazy<string> Summary = new(BuildSummary);

    public static string GetAvailableRuntimesSummary() => Summary.Value;

    private static string BuildSummary()
    {
        var found = Runtimes
            .Where(r => CliHelper.FindExecutable(r.Executable) != null)
            .Select(r => $"- {r.Language} (`{r.Executable}`)")
            .ToList();

        return found.Count == 0
            ? "### Available runtimes\nNo plugin runtime (dotnet, python, node, pwsh, powershell, go, cargo) was found on this system."
            : "### Available runtimes\nUse one of the runtimes installed on this system:\n" + string.Join("\n", found);
    }
}
