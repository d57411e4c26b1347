using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Services.Ai;
using Selrilix.Services.Settings;

namespace Selrilix.Tests.Ai;

/// <summary>
/// The stand-in answers "reply TEXT" with TEXT, so the message names the model's answer.
/// </summary>
[Collection("AppData")]
public class RequestClassifierTests
{
    private static async Task<(RequestClassifier Classifier, AppSettings Settings, RequestCounter Requests)> CreateAsync(bool withKeys = true)
    {
        var (factory, requests) = await AiSetup.CreateAsync("openai", "gpt-4.1-mini", withKeys);
        var settings = new JsonSettingsService();
        await settings.LoadAsync();
        return (new RequestClassifier(factory), settings.Current, requests);
    }

    [Fact]
    public async Task GroupsActionAndPlugins_ComeFromTheModelsAnswer()
    {
        var (classifier, settings, _) = await CreateAsync();

        var result = await classifier.ClassifyAsync(
            """reply {"category":"Office","groups":["Office","Browser","NoSuchGroup"],"action":"plugin_remove","action_args":{"name":"csv-tool"},"plugins":["csv-tool",""]}""",
            settings, null, CancellationToken.None);

        Assert.Equal(RequestCategory.Office, result.Category);
        Assert.Equal(ToolGroup.Office | ToolGroup.Browser | ToolGroup.AlwaysOn, result.RelevantGroups);
        Assert.Equal("plugin_remove", result.DirectAction!.Tool);
        Assert.Equal("csv-tool", JsonDocument.Parse(result.DirectAction.ArgumentsJson).RootElement.GetProperty("name").GetString());
        Assert.Equal(["csv-tool"], result.RelevantPlugins!);
    }

    [Fact]
    public async Task PluginCreateWithoutArgs_GetsTheMessageAsTask()
    {
        var (classifier, settings, _) = await CreateAsync();
        var message = """reply {"category":"Code","groups":["Plugins"],"action":"plugin_create"}""";

        var result = await classifier.ClassifyAsync(message, settings, null, CancellationToken.None);

        Assert.Equal(message, JsonDocument.Parse(result.DirectAction!.ArgumentsJson).RootElement.GetProperty("task").GetString());
        Assert.True(result.IsPluginManagementOnly);
    }

    [Fact]
    public async Task UnparsableAnswer_FallsBackToCategoryNameThenDefault()
    {
        var (classifier, settings, _) = await CreateAsync();

        var byName = await classifier.ClassifyAsync("reply system", settings, null, CancellationToken.None);
        Assert.Equal(RequestCategory.System, byName.Category);
        Assert.Equal(ToolGroup.AlwaysOn | ToolGroup.System, byName.RelevantGroups);

        var unknown = await classifier.ClassifyAsync("reply I am not sure what you mean", settings, null, CancellationToken.None);
        Assert.Same(ClassificationResult.Default, unknown);
    }

    [Fact]
    public async Task NoProvider_GivesTheDefaultWithoutACall()
    {
        var (classifier, settings, requests) = await CreateAsync(withKeys: false);

        var result = await classifier.ClassifyAsync("""reply {"category":"Web","groups":["Browser"]}""", settings, null, CancellationToken.None);

        Assert.Same(ClassificationResult.Default, result);
        Assert.Equal(0, requests.Count);
    }

    [Fact]
    public async Task RepeatedRequest_IsAnsweredFromTheCache()
    {
        var (classifier, settings, requests) = await CreateAsync();
        var message = """reply {"category":"Web","groups":["Browser"]}""";

        var first = await classifier.ClassifyAsync(message, settings, null, CancellationToken.None);
        var again = await classifier.ClassifyAsync("  " + message.ToUpperInvariant().Replace("REPLY", "reply") + " ", settings, null, CancellationToken.None);
        Assert.Equal(1, requests.Count);
        Assert.Same(first, again);

        // Another active window is another cache entry; short messages are never cached.
        await classifier.ClassifyAsync(message, settings, null, CancellationToken.None, activeWindowProcess: "EXCEL");
        await classifier.ClassifyAsync("reply web", settings, null, CancellationToken.None);
        await classifier.ClassifyAsync("reply web", settings, null, CancellationToken.None);
        Assert.Equal(4, requests.Count);
    }
}
