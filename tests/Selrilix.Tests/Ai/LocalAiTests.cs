using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Ai;
using Selrilix.Tests.Tools;

namespace Selrilix.Tests.Ai;

/// <summary>Ollama's models through OllamaService at the stand-in, and this machine's hardware.</summary>
[Collection("AppData")]
public class LocalAiTests
{
    private sealed class Steps : IProgress<double>
    {
        public readonly List<double> Seen = [];
        public void Report(double value) => Seen.Add(value);
    }

    private static async Task<IOllamaService> CreateAsync()
    {
        var tools = await ToolSetup.CreateAsync(services =>
        {
            services.AddSingleton<IOllamaService, OllamaService>();
            services.AddSingleton<IHardwareAnalyzer, HardwareAnalyzer>();
        });
        tools.Services.GetRequiredService<ISettingsService>().Current.OllamaEndpoint = StandIn.BaseUri.ToString();
        return tools.Services.GetRequiredService<IOllamaService>();
    }

    [Fact]
    public async Task Model_IsPulledWithProgress_ListedAndDeleted()
    {
        var ollama = await CreateAsync();
        var steps = new Steps();

        var running = await ollama.CheckRunningAsync() && await ollama.CheckInstalledAsync();
        await ollama.PullModelAsync("qwen3:8b", steps);
        var listed = await ollama.ListInstalledModelsAsync();
        await ollama.DeleteModelAsync("qwen3:8b");
        var afterDelete = await ollama.ListInstalledModelsAsync();
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => ollama.PullModelAsync("no-such-model"));
        var deleteAgain = await Record.ExceptionAsync(() => ollama.DeleteModelAsync("qwen3:8b"));

        Assert.True(running);
        Assert.Equal([10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 100], steps.Seen);
        Assert.Equal(4_800_000_000, Assert.Single(listed, m => m.Tag == "qwen3:8b").SizeBytes);
        Assert.DoesNotContain(afterDelete, m => m.Tag == "qwen3:8b");
        Assert.Contains("file does not exist", unknown.Message);
        Assert.IsType<InvalidOperationException>(deleteAgain);
    }

    [Fact]
    public async Task CatalogueModel_IsJudgedAgainstTheHardware()
    {
        var ollama = await CreateAsync();
        var hardware = await new HardwareAnalyzer().AnalyzeAsync();
        var gemma = ollama.GetModelCatalog().Single(m => m.OllamaTag == "gemma3:4b");
        var llama = ollama.GetModelCatalog().Single(m => m.OllamaTag == "llama3.3:70b");
        var memTotalKb = long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"))[9..].Replace("kB", "").Trim());

        Assert.Equal((int)(memTotalKb / 1024), hardware.TotalRamMb);
        Assert.InRange(hardware.AvailableRamMb, 1, hardware.TotalRamMb);
        Assert.True(hardware.AvailableDiskMb > 0);
        Assert.Equal(hardware.GpuVramMb >= gemma.RequiredVramMb ? ModelCompatibility.Recommended : ModelCompatibility.CpuOnly,
            ollama.CheckCompatibility(gemma, hardware));
        var laptop = new HardwareInfo("Laptop GPU", 4096, "CUDA", 16384, 8000, 100_000);
        Assert.Equal(ModelCompatibility.Recommended, ollama.CheckCompatibility(gemma, laptop));
        Assert.Equal(ModelCompatibility.CpuOnly, ollama.CheckCompatibility(gemma, laptop with { GpuVramMb = 0 }));
        Assert.Equal(ModelCompatibility.NotEnough, ollama.CheckCompatibility(llama, laptop));
        Assert.Equal(ModelCompatibility.NotEnough, ollama.CheckCompatibility(gemma, laptop with { AvailableDiskMb = 1000 }));
    }
}
