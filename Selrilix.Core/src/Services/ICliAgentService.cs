/*
 * Manages named CLI agents alongside Node.js checks. It covers detection, installation, runs with
 * optional streaming through onOutput, and killing every agent at once.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface ICliAgentService
{
    bool IsNodeJsAvailable();
    Task EnsureNodeJsAsync(CancellationToken ct);
    Task<IReadOnlyList<CliAgentInfo>> DetectAgentsAsync(CancellationToken ct);
    Task InstallAgentAsync(string agentName, CancellationToken ct);
    Task<string> RunAgentAsync(string agentName, string prompt, string workingDirectory, CancellationToken ct,
        Action<string>? onOutput = null, bool visible = false);
    void KillAllAgents();
}
