using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Tools;
using Selrilix.Tests.Ai;

namespace Selrilix.Tests.Tools;

[Collection("AppData")]
public class ToolExecutorTests
{
    [Fact]
    public async Task WriteThenRead_OldContentIsKeptAsAVersionAndRestored()
    {
        var tools = await ToolSetup.CreateAsync();
        var file = tools.PathOf("notes", "todo.txt");

        Assert.False((await tools.RunAsync("write_file", new { path = file, content = "first draft" })).IsError);
        Assert.False((await tools.RunAsync("write_file", new { path = file, content = "second draft" })).IsError);
        var read = await tools.RunAsync("read_file", new { path = file });
        Assert.Equal("second draft", read.Content);

        var versioning = tools.Services.GetRequiredService<IVersioningService>();
        var version = Assert.Single(await versioning.GetVersionsAsync(), v => v.OriginalPath == file);
        await versioning.RestoreVersionAsync(version.Id);
        Assert.Equal("first draft", await File.ReadAllTextAsync(file));
    }

    [Fact]
    public async Task ConfirmationDenied_WriteAndOfficeWriteDoNotRun()
    {
        var tools = await ToolSetup.CreateAsync();
        var asked = new List<(string, string)>();
        tools.Executor.ConfirmWriteCallback = (first, second) =>
        {
            asked.Add((first, second));
            return Task.FromResult(false);
        };
        var file = tools.PathOf("denied.txt");

        var write = await tools.RunAsync("write_file", new { path = file, content = "secret plan" });
        var excel = await tools.RunAsync("excel_write_cells", new { range = "A1", values = "[[1]]" });

        Assert.True(write.IsError);
        Assert.Contains("denied", write.Content);
        Assert.False(File.Exists(file));
        Assert.Equal((file, "secret plan"), asked[0]);
        Assert.True(excel.IsError);
        Assert.Contains("denied", excel.Content);
        Assert.Equal(2, asked.Count);
    }

    [Fact]
    public async Task PathOutsideAllowedFolders_IsRefusedWithoutAsking()
    {
        var tools = await ToolSetup.CreateAsync();
        var outside = Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.txt");
        tools.Executor.ConfirmWriteCallback = (_, _) => throw new InvalidOperationException("must not ask");

        var write = await tools.RunAsync("write_file", new { path = outside, content = "x" });
        var list = await tools.RunAsync("list_files", new { path = tools.Folder + "/../" });

        Assert.True(write.IsError);
        Assert.Contains("Access denied", write.Content);
        Assert.False(File.Exists(outside));
        Assert.True(list.IsError);
        Assert.Contains("Access denied", list.Content);
    }

    [Fact]
    public async Task ListAndSearchFiles_StayInsideTheFolder()
    {
        var tools = await ToolSetup.CreateAsync();
        Directory.CreateDirectory(tools.PathOf("docs", "2024"));
        await File.WriteAllTextAsync(tools.PathOf("docs", "Report.PDF"), "a");
        await File.WriteAllTextAsync(tools.PathOf("docs", "2024", "report-q1.pdf"), "b");
        await File.WriteAllTextAsync(tools.PathOf("docs", "notes.txt"), "c");

        var list = await tools.RunAsync("list_files", new { path = tools.PathOf("docs") });
        var search = await tools.RunAsync("search_files", new { directory = tools.Folder, pattern = "report*.pdf" });

        Assert.Equal([tools.PathOf("docs", "2024") + "/", tools.PathOf("docs", "notes.txt"), tools.PathOf("docs", "Report.PDF")], list.Content.Split('\n'));
        Assert.Equal(2, search.Content.Split('\n').Length);
    }

    [Fact]
    public async Task ListProcesses_ShowsTheTestProcess()
    {
        var tools = await ToolSetup.CreateAsync();
        using var self = Process.GetCurrentProcess();

        var result = await tools.RunAsync("sys_list_processes", new { filter = self.ProcessName });

        Assert.False(result.IsError);
        Assert.Contains(result.Content.Split('\n'), line => line.TrimStart().StartsWith($"{self.Id} "));
    }

    [Fact]
    public async Task KillProcess_AsksFirst_AndRunsOnlyWhenAllowed()
    {
        var tools = await ToolSetup.CreateAsync();
        using var sleeper = Process.Start("sleep", "60");
        var answer = false;
        var asked = new List<string>();
        tools.Executor.ConfirmSystemActionCallback = (action, tool) =>
        {
            asked.Add($"{action} | {tool}");
            return Task.FromResult(answer);
        };

        var denied = await tools.RunAsync("sys_kill_process", new { process = sleeper.Id.ToString() });
        Assert.True(denied.IsError);
        Assert.False(sleeper.HasExited);

        answer = true;
        var killed = await tools.RunAsync("sys_kill_process", new { process = sleeper.Id.ToString() });
        Assert.Contains("killed", killed.Content);
        Assert.True(sleeper.WaitForExit(5000));
        Assert.Equal($"kill_process: {sleeper.Id} | sys_kill_process", asked[0]);
    }

    [Fact]
    public async Task ScopedCallbacks_ApplyInsideTheScope_AndDisposeAnswersPendingPromptsAndRestores()
    {
        var tools = await ToolSetup.CreateAsync();
        var executor = tools.Executor;
        Func<string, string, Task<bool>> original = (_, _) => Task.FromResult(true);
        executor.ConfirmWriteCallback = original;
        var prompt = new TaskCompletionSource<bool>();

        Task<ToolResult> pending;
        using (executor.ScopeConfirmCallbacks((_, _) => prompt.Task, null, null))
        {
            pending = tools.RunAsync("write_file", new { path = tools.PathOf("scoped.txt"), content = "x" });
            await Task.Delay(200);
            Assert.False(pending.IsCompleted);
        }

        var result = await pending.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(result.IsError);
        Assert.False(File.Exists(tools.PathOf("scoped.txt")));
        Assert.Same(original, executor.ConfirmWriteCallback);
    }

    [Fact]
    public async Task SevenZip_CompressListExtract_RoundTrip()
    {
        var tools = await ToolSetup.CreateAsync();
        Directory.CreateDirectory(tools.PathOf("src"));
        await File.WriteAllTextAsync(tools.PathOf("src", "hello.txt"), "hello archive");
        var archive = tools.PathOf("out.zip");

        var compress = await tools.RunAsync("zip_compress", new { source = tools.PathOf("src"), output = archive });
        var list = await tools.RunAsync("zip_list", new { archive });
        var extract = await tools.RunAsync("zip_extract", new { archive, output = tools.PathOf("unpacked") });

        Assert.False(compress.IsError, compress.Content);
        Assert.Contains("hello.txt", list.Content);
        Assert.False(extract.IsError, extract.Content);
        Assert.Equal("hello archive", await File.ReadAllTextAsync(tools.PathOf("unpacked", "src", "hello.txt")));
    }

    [Fact]
    public async Task FfmpegInfo_DescribesAMediaFile()
    {
        var tools = await ToolSetup.CreateAsync();
        var wav = tools.PathOf("tone.wav");
        await File.WriteAllBytesAsync(wav, MakeWav(sampleRate: 8000, seconds: 2));

        var info = await tools.RunAsync("ffmpeg_info", new { path = wav });
        var missing = await tools.RunAsync("ffmpeg_convert", new { input = tools.PathOf("missing.wav"), output = tools.PathOf("out.mp3") });

        Assert.True(missing.IsError, missing.Content);
        var stream = JsonDocument.Parse(info.Content).RootElement.GetProperty("streams")[0];
        Assert.Equal("pcm_s16le", stream.GetProperty("codec_name").GetString());
        Assert.Equal("8000", stream.GetProperty("sample_rate").GetString());
        Assert.Equal(2.0, double.Parse(stream.GetProperty("duration").GetString()!, System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public async Task VsCodeOpen_StartsCodeWithThePath()
    {
        var tools = await ToolSetup.CreateAsync();
        var log = tools.PathOf("code.log");
        Environment.SetEnvironmentVariable("VSCODE_STANDIN_LOG", log);
        var file = tools.PathOf("Program.cs");
        await File.WriteAllTextAsync(file, "// code");

        var result = await tools.RunAsync("vscode_open", new { path = file });

        Assert.False(result.IsError, result.Content);
        for (var i = 0; i < 50 && !File.Exists(log); i++)
            await Task.Delay(100);
        Assert.Equal($"open {file}", (await File.ReadAllTextAsync(log)).Trim());
    }

    [Fact]
    public async Task ToDoAndTeams_ReachMicrosoftGraph()
    {
        var tools = await ToolSetup.CreateAsync();

        var lists = await tools.RunAsync("todo_list_lists", new { });
        var listId = JsonDocument.Parse(lists.Content).RootElement.GetProperty("value")[0].GetProperty("id").GetString();
        var created = await tools.RunAsync("todo_create_task", new { list_id = listId, title = "Buy milk", due_date = "2027-01-02T10:00:00" });
        var tasks = await tools.RunAsync("todo_list_tasks", new { list_id = listId });
        var sent = await tools.RunAsync("teams_send_message", new { chat_id = "48:notes", message = "Hello from Selrilix" });
        var lost = await tools.RunAsync("teams_send_message", new { chat_id = "19:no-such-chat", message = "Hello" });
        // What Graph refuses is reported as an error.
        var noList = await tools.RunAsync("todo_create_task", new { list_id = "no-such-list", title = "Lost" });
        var noTask = await tools.RunAsync("todo_complete_task", new { list_id = listId, task_id = "no-such-task" });
        var badDate = await tools.RunAsync("teams_create_meeting", new { subject = "Sync", start_time = "tomorrow", end_time = "later" });

        Assert.True(noList.IsError, noList.Content);
        Assert.True(noTask.IsError, noTask.Content);
        Assert.True(badDate.IsError, badDate.Content);
        Assert.True(lost.IsError);
        Assert.StartsWith("Task created.", created.Content);
        var task = Assert.Single(JsonDocument.Parse(tasks.Content).RootElement.GetProperty("value").EnumerateArray());
        Assert.Equal("Buy milk", task.GetProperty("title").GetString());
        Assert.Equal("Message sent.", sent.Content);
        Assert.Equal("Error: NotFound", lost.Content);
    }

    [Fact]
    public async Task SchedulerTools_RejectATaskWithoutUsableTime()
    {
        var tools = await ToolSetup.CreateAsync();

        var noTime = await tools.RunAsync("scheduler_add", new { name = "no time" });
        var badCron = await tools.RunAsync("scheduler_add", new { name = "bad cron", trigger_type = "recurring", cron = "every day" });
        var added = await tools.RunAsync("scheduler_add", new { name = "standup", trigger_type = "recurring", cron = "0 9 * * 1-5", action_type = "ai_prompt", action_payload = "Plan my day" });
        var list = await tools.RunAsync("scheduler_list", new { });

        Assert.True(noTime.IsError);
        Assert.True(badCron.IsError);
        Assert.False(added.IsError, added.Content);
        Assert.DoesNotContain("bad cron", list.Content);
        Assert.Contains("standup [Recurring 0 9 * * 1-5, AiPrompt] enabled", list.Content);
    }

    [Fact]
    public async Task UnknownTool_GivesAnErrorResult()
    {
        var tools = await ToolSetup.CreateAsync();

        var result = await tools.RunAsync("teleport_user", new { to = "Mars" });

        Assert.True(result.IsError);
        Assert.Equal("Unknown tool: teleport_user", result.Content);
    }

    [Fact]
    public async Task ChatToolLoop_TheModelsToolCallIsCarriedOutByToolExecutor()
    {
        var tools = await ToolSetup.CreateAsync();
        var (factory, _) = await AiSetup.CreateAsync("anthropic", "claude-sonnet-4-6");
        var file = tools.PathOf("from-chat.txt");
        var arguments = JsonSerializer.Serialize(new { path = file, content = "written by the model" });

        var answer = await factory.GetProvider()!.SendMessageWithToolsAsync(
            [new ChatMessage("user", $"call write_file {arguments}")],
            ToolDefinitions.FileTools,
            tools.Executor.ExecuteAsync);

        Assert.Equal("written by the model", await File.ReadAllTextAsync(file));
        Assert.Equal($"Tool write_file returned: File written successfully: {file}", answer);
    }

    /// <summary>A mono 16-bit PCM WAV file of silence.</summary>
    internal static byte[] MakeWav(int sampleRate, int seconds)
    {
        var dataBytes = sampleRate * 2 * seconds;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(sampleRate); w.Write(sampleRate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(dataBytes); w.Write(new byte[dataBytes]);
        return ms.ToArray();
    }
}
