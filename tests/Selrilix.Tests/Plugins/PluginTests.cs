using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Plugins;
using Selrilix.Tests.Tools;

namespace Selrilix.Tests.Plugins;

/// <summary>
/// A python3 plugin created through plugin_create and run through ToolExecutor, as the App joins
/// PluginService to it.
/// </summary>
[Collection("AppData")]
public class PluginTests
{
    private const string Script = """
        import json

        def send(requests):
            print(json.dumps({"requests": requests}), flush=True)
            return {r["id"]: r for r in json.loads(input())["responses"]}

        request = json.loads(input())
        tool, params = request["tool"], request["parameters"]
        if tool == "count":
            counter = int(send([{"id": "r1", "type": "state_get", "key": "counter"}])["r1"].get("result") or "0") + 1
            send([{"id": "r2", "type": "state_set", "key": "counter", "value": str(counter)}])
            answer = send([{"id": "r3", "type": "ai_prompt", "prompt": "reply " + params["text"].upper()}])["r3"]
            print(json.dumps({"success": True, "result": f"run {counter}: {answer.get('result')}"}))
        elif tool == "limits":
            r = send([{"id": "big", "type": "state_set", "key": "big", "value": "x" * (5 * 1024 * 1024)},
                      {"id": "http", "type": "http_request", "url": "https://example.org/"},
                      {"id": "key", "type": "state_get", "key": "bad key!"}])
            print(json.dumps({"success": True, "result": [r[i].get("error") for i in ("big", "http", "key")]}))
        elif tool == "secret":
            r = send([{"id": "s", "type": "secret_get", "key": "weather-key"}])["s"]
            print(json.dumps({"success": r["success"], "result": r.get("result"), "error": r.get("error")}))
        elif tool == "relay":
            r = send([{"id": "c", "type": "call_tool", "tool": params["tool"], "parameters": {}}])["c"]
            print(json.dumps({"success": r["success"], "result": r.get("result"), "error": r.get("error")}))
        elif tool == "__event__":
            with open("event.json", "w") as f:
                json.dump(params, f)
            print(json.dumps({"success": True, "result": "seen"}))
        else:
            print(json.dumps({"success": False, "error": "unknown tool " + tool}))
        """;

    /// <summary>The plugin state of a new profile: none, not even its folder.</summary>
    private static void NewProfile()
    {
        var stateFolder = Path.Combine(Constants.AppDataFolder, "plugin_state");
        if (Directory.Exists(stateFolder))
            Directory.Delete(stateFolder, recursive: true);
    }

    private static async Task<(ToolSetup Tools, PluginService Plugins, string Name)> CreatePluginAsync()
    {
        NewProfile();
        var tools = await ToolSetup.CreateAsync();
        var plugins = (PluginService)tools.Services.GetRequiredService<IPluginService>();
        var name = "helper-" + Guid.NewGuid().ToString("N")[..8];
        var manifest = new
        {
            name,
            description = "Test helper",
            run = "python3 plugin.py",
            capabilities = new[] { "state", "ai", "call_tool" },
            tools = new object[]
            {
                new { name = "count", description = "Counts its runs", parameters = new[] { new { name = "text", type = "string", description = "Text" } }, required = new[] { "text" } },
                new { name = "limits", description = "Goes past limits" },
                new { name = "secret", description = "Reads a secret" },
                new { name = "relay", description = "Calls another plugin's tool" },
            },
        };
        var created = await tools.RunAsync("plugin_create", new
        {
            name,
            manifest_json = JsonSerializer.Serialize(manifest),
            files_json = JsonSerializer.Serialize(new Dictionary<string, string> { ["plugin.py"] = Script }),
        });
        Assert.False(created.IsError, created.Content);
        return (tools, plugins, name);
    }

    [Fact]
    public async Task CreatedPlugin_IsListedAndItsToolKeepsStateAndAsksTheAi()
    {
        var (tools, plugins, name) = await CreatePluginAsync();
        var asked = new List<string>();
        tools.Executor.ConfirmPluginExecuteCallback = (plugin, tool) => { asked.Add($"{plugin}/{tool}"); return Task.FromResult((true, false)); };
        plugins.ConfirmAiUsageCallback = _ => Task.FromResult(true);

        var listed = await tools.RunAsync("plugin_list", new { });
        var first = await tools.RunAsync($"plugin_{name}_count", new { text = "hello" });
        var second = await tools.RunAsync($"plugin_{name}_count", new { text = "again" });

        Assert.Contains($"{name} (1.0.0 | Ready)", listed.Content);
        Assert.Equal("run 1: HELLO", first.Content);
        Assert.Equal("run 2: AGAIN", second.Content);
        Assert.Equal([$"{name}/count", $"{name}/count"], asked);
        Assert.Contains(plugins.GetAllPluginToolDefinitions(), t => t.Name == $"plugin_{name}_count" && t.Required.SequenceEqual(["text"]));
    }

    [Fact]
    public async Task RequestsPastALimit_GetTheProtocolsError()
    {
        var (tools, plugins, name) = await CreatePluginAsync();
        plugins.ConfirmAiUsageCallback = _ => Task.FromResult(false);

        var limits = await tools.RunAsync($"plugin_{name}_limits", new { });
        var refusedAi = await tools.RunAsync($"plugin_{name}_count", new { text = "x" });
        var unknown = await tools.RunAsync($"plugin_{name}_nothing", new { });

        var errors = JsonSerializer.Deserialize<string[]>(limits.Content)!;
        Assert.StartsWith("State size limit exceeded", errors[0]);
        Assert.Contains("\"http\" capability", errors[1]);
        Assert.StartsWith("State keys are", errors[2]);
        Assert.Equal("run 1: None", refusedAi.Content);
        Assert.True(unknown.IsError);
        Assert.Contains("has no tool 'nothing'", unknown.Content);
    }

    [Fact]
    public async Task SecretGet_GivesTheValueOnlyWhenTheUserAllowsIt()
    {
        var (tools, plugins, name) = await CreatePluginAsync();
        tools.Services.GetRequiredService<ICredentialService>().Save(new Credential { Name = "weather-key", Type = CredentialType.Secret, Value = "sk-weather" });
        var answers = new Queue<bool>([false, true]);
        var asked = 0;
        plugins.ConfirmSecretAccessCallback = (_, _) => { asked++; return Task.FromResult(answers.Dequeue()); };

        var refused = await tools.RunAsync($"plugin_{name}_secret", new { });
        var allowed = await tools.RunAsync($"plugin_{name}_secret", new { });
        var remembered = await tools.RunAsync($"plugin_{name}_secret", new { });

        Assert.True(refused.IsError);
        Assert.DoesNotContain("sk-weather", refused.Content);
        Assert.Equal("""{"type":"secret","value":"sk-weather"}""", allowed.Content);
        Assert.Equal(allowed.Content, remembered.Content);
        Assert.Equal(2, asked);
    }

    [Fact]
    public async Task Ping_ThenRemove()
    {
        var (tools, plugins, name) = await CreatePluginAsync();

        var (ok, answer) = await plugins.PingPluginAsync(name);
        var removed = await tools.RunAsync("plugin_remove", new { name });
        var (okAfter, _) = await plugins.PingPluginAsync(name);

        Assert.True(ok);
        Assert.Equal("unknown tool __ping__", answer);
        Assert.False(removed.IsError);
        Assert.False(Directory.Exists(Path.Combine(Constants.PluginsFolder, name)));
        Assert.False(okAfter);
        Assert.DoesNotContain(plugins.GetAllPluginToolDefinitions(), t => t.Name.StartsWith($"plugin_{name}_"));
    }

    [Fact]
    public async Task CallTool_RunsTheTargetOnlyPastItsTrustCheck()
    {
        var (tools, _, name) = await CreatePluginAsync();
        var target = "echo-" + Guid.NewGuid().ToString("N")[..8];
        var manifest = new { name = target, description = "Echo", run = "python3 -c \"import json; input(); print(json.dumps({'success': True, 'result': 'echoed'}))\"", tools = new[] { new { name = "say", description = "Say" } } };
        var created = await tools.RunAsync("plugin_create", new { name = target, manifest_json = JsonSerializer.Serialize(manifest), files_json = "{}" });
        var answers = new Queue<(bool, bool)>([(true, false), (false, true)]);
        var asked = new List<string>();
        tools.Executor.ConfirmPluginExecuteCallback = (plugin, tool) =>
        {
            asked.Add($"{plugin}/{tool}");
            return Task.FromResult(plugin == target ? answers.Dequeue() : (true, false));
        };

        var allowed = await tools.RunAsync($"plugin_{name}_relay", new { tool = $"plugin_{target}_say" });
        var refused = await tools.RunAsync($"plugin_{target}_say", new { });
        var relayedAfterRefusal = await tools.RunAsync($"plugin_{name}_relay", new { tool = $"plugin_{target}_say" });

        Assert.False(created.IsError, created.Content);
        Assert.Equal("echoed", allowed.Content);
        Assert.True(refused.IsError);
        Assert.True(relayedAfterRefusal.IsError);
        Assert.Contains($"The user denied plugin_{target}_say", relayedAfterRefusal.Content);
        Assert.Equal([$"{name}/relay", $"{target}/say", $"{target}/say", $"{name}/relay"], asked);
    }

    [Fact]
    public async Task FailedBuild_LeavesThePluginNotReady_AndItsEventsBeginOnceRebuilt()
    {
        NewProfile();
        var tools = await ToolSetup.CreateAsync();
        var name = "built-" + Guid.NewGuid().ToString("N")[..8];
        var watched = Directory.CreateTempSubdirectory("selrilix-watched-").FullName;
        var manifest = new
        {
            name, description = "Built", run = "python3 plugin.py", build = "python3 -m py_compile plugin.py",
            events = new[] { new { type = "file_changed", filter = new { path = Path.Combine(watched, "*.csv") } } },
            tools = new[] { new { name = "go", description = "Go" } },
        };
        tools.Services.GetRequiredService<ISettingsService>().Current.TrustedPlugins.Add(name);
        var events = (PluginEventService)tools.Services.GetRequiredService<IPluginEventService>();

        var created = await tools.RunAsync("plugin_create", new
        {
            name,
            manifest_json = JsonSerializer.Serialize(manifest),
            files_json = JsonSerializer.Serialize(new Dictionary<string, string> { ["plugin.py"] = "def broken(:" }),
        });
        var run = await tools.RunAsync($"plugin_{name}_go", new { });
        await events.StartAsync();
        try
        {
            await File.WriteAllTextAsync(Path.Combine(Constants.PluginsFolder, name, "plugin.py"), Script);
            var rebuilt = await tools.RunAsync("plugin_rebuild", new { name });
            await Task.Delay(Constants.PluginEventDebounceMs + 500);
            await File.WriteAllTextAsync(Path.Combine(watched, "ignored.txt"), "x");
            await File.WriteAllTextAsync(Path.Combine(watched, "sales.csv"), "a,b");
            var received = Path.Combine(Constants.PluginsFolder, name, "event.json");
            for (var i = 0; i < 100 && !File.Exists(received); i++)
                await Task.Delay(100);

            Assert.True(created.IsError);
            Assert.Contains("The build failed (exit code 1)", created.Content);
            Assert.True(run.IsError);
            Assert.Contains("is not ready", run.Content);
            Assert.False(rebuilt.IsError, rebuilt.Content);
            using var delivered = JsonDocument.Parse(await File.ReadAllTextAsync(received));
            Assert.Equal("file_changed", delivered.RootElement.GetProperty("event").GetString());
            Assert.Equal(Path.Combine(watched, "sales.csv"), delivered.RootElement.GetProperty("data").GetProperty("path").GetString());
            Assert.Equal("created", delivered.RootElement.GetProperty("data").GetProperty("change_type").GetString());
        }
        finally
        {
            events.Dispose();
        }
    }
}
