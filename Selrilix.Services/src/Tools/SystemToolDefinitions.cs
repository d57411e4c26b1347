/*
 * Declares nine system tools for launching and closing apps, listing and killing processes,
 * searching and installing winget packages, and reading OS, disk and network details, as one
 * read-only list.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class SystemToolDefinitions
{
    /// <summary>
    /// sys_close_app and sys_kill_process share one string parameter that carries either a process
    /// name without .exe or a PID, so a PID arrives as text. Their descriptions put the graceful
    /// close first and the force-kill only after it fails. sys_list_processes takes an optional
    /// filter, and its description caps output at the top 50 by memory. sys_install_package takes a
    /// winget package ID such as one found with sys_search_package, and the last three tools take
    /// no parameters.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new()
        {
            // The one app string takes either a short name or a full path, and arguments is a
            // single optional string rather than a list.
            Name = "sys_launch_app",
            Description = "Launch an application by name or path.",
            Parameters =
            [
                new() { Name = "app", Type = "string", Description = "Application name (e.g. 'notepad', 'calc') or full path." },
                new() { Name = "arguments", Type = "string", Description = "Optional command-line arguments." }
            ],
            Required = ["app"]
        },
        new()
        {
            Name = "sys_close_app",
            Description = "Gracefully close an application by process name or PID. Sends a close request to the main window.",
            Parameters =
            [
                new() { Name = "process", Type = "string", Description = "Process name (without .exe) or PID." }
            ],
            Required = ["process"]
        },
        new()
        {
            Name = "sys_list_processes",
            Description = "List running processes with PID, name, memory usage, and window title. Shows top 50 by memory.",
            Parameters =
            [
                new() { Name = "filter", Type = "string", Description = "Optional filter by process name or window title." }
            ],
            Required = []
        },
        new()
        {
            Name = "sys_kill_process",
            Description = "Force-kill a process by name or PID. Use only when graceful close fails. Protected system processes cannot be killed.",
            Parameters =
            [
                new() { Name = "process", Type = "string", Description = "Process name (without .exe) or PID." }
            ],
            Required = ["process"]
        },
        new()
        {
            Name = "sys_search_package",
            Description = "Search for a software package using winget.",
            Parameters =
            [
                new() { Name = "query", Type = "string", Description = "Search query for the package." }
            ],
            Required = ["query"]
        },
        new()
        {
            Name = "sys_install_package",
            Description = "Install a software package using winget by its package ID.",
            Parameters =
            [
                new() { Name = "package_id", Type = "string", Description = "The winget package ID to install (e.g. 'Python.Python.3.12')." }
            ],
            Required = ["package_id"]
        },
        new()
        {
            Name = "sys_info",
            Description = "Get system information: OS version, CPU, RAM usage, uptime.",
            Parameters = [],
            Required = []
        },
        new()
        {
            Name = "sys_disk_info",
            Description = "Get information about all disk drives: free space, total size, usage percentage.",
            Parameters = [],
            Required = []
        },
        new()
        {
            Name = "sys_network_info",
            Description = "Get information about active network interfaces: IP addresses, gateways, DNS servers.",
            Parameters = [],
            Required = []
        }
    ];
}
