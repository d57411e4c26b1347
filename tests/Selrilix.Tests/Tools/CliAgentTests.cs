using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core.Services;
using Selrilix.Services.Security;

namespace Selrilix.Tests.Tools;

/// <summary>
/// cli_delegate_task through ToolExecutor, with the agent stand-in installed as "claude" in npm's
/// global folder (a fresh prefix for this run).
/// </summary>
[Collection("AppData")]
public class CliAgentTests
{
    private static readonly Lazy<string> NpmPrefix = new(() =>
    {
        var prefix = Directory.CreateTempSubdirectory("selrilix-npm-").FullName;
        Environment.SetEnvironmentVariable("NPM_CONFIG_PREFIX", prefix);
        var claude = Path.Combine(prefix, "bin", "claude");
        Directory.CreateDirectory(Path.GetDirectoryName(claude)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "cli-agent", "agent"), claude);
        File.SetUnixFileMode(claude, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return prefix;
    });

    [Fact]
    public async Task DelegatedTask_RunsTheAgentAndStreamsItsOutput()
    {
        _ = NpmPrefix.Value;
        var tools = await ToolSetup.CreateAsync();
        tools.Services.GetRequiredService<ISettingsService>().Current.AnthropicApiKey = new DpapiProtector().Protect("sk-ant-test");
        var streamed = new List<string>();
        tools.Executor.OnCliAgentOutput = streamed.Add;

        var result = await tools.RunAsync("cli_delegate_task", new { agent = "claude", prompt = "Rename the variables", working_directory = tools.Folder });

        Assert.False(result.IsError, result.Content);
        Assert.Equal($"claude is working in {tools.Folder} (--dangerously-skip-permissions)\nDone: Rename the variables", result.Content.ReplaceLineEndings("\n"));
        Assert.Equal(result.Content.ReplaceLineEndings("\n").Split('\n'), streamed);
    }

    [Fact]
    public async Task AgentWithoutItsKeyOrNotInstalled_GivesTheCodesError()
    {
        _ = NpmPrefix.Value;
        var tools = await ToolSetup.CreateAsync();
        tools.Services.GetRequiredService<ISettingsService>().Current.GoogleApiKey = "";

        var noKey = await tools.RunAsync("cli_delegate_task", new { agent = "gemini", prompt = "Write tests" });
        var notInstalled = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            tools.Services.GetRequiredService<ICliAgentService>().RunAgentAsync("codex", "Write tests", tools.Folder, CancellationToken.None));

        Assert.True(noKey.IsError);
        Assert.Equal("The agent 'gemini' is not available: it needs its API key in Settings.", noKey.Content);
        Assert.Equal("The codex agent is not installed.", notInstalled.Message);
    }
}
