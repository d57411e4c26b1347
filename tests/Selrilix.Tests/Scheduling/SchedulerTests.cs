using System.Collections.Concurrent;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Notifications;
using Selrilix.Services.Scheduling;
using Selrilix.Services.Settings;

namespace Selrilix.Tests.Scheduling;

[Collection("AppData")]
public class SchedulerTests
{
    [Fact]
    public async Task OneShotAndRecurringTasks_Fire()
    {
        var scheduler = new SchedulerService(new ToastNotificationService(), new JsonSettingsService());
        var fired = new ConcurrentQueue<string>();
        var recurringFired = new TaskCompletionSource();
        scheduler.TaskFired += (_, e) =>
        {
            fired.Enqueue(e.Task.Name);
            // The one-shot's handler outlasts the next 15-second tick, which must not fire it again.
            e.RegisterHandler(e.Task.TriggerType == TriggerType.OneShot
                ? Task.Delay(17_000).ContinueWith(_ => true)
                : Task.FromResult(true));
            if (e.Task.TriggerType == TriggerType.Recurring)
                recurringFired.TrySetResult();
        };

        await scheduler.StartAsync();
        try
        {
            var oneShot = await scheduler.AddAsync(new ScheduledTask { Name = "once", TriggerType = TriggerType.OneShot, DelayMs = 0 });
            // Every minute: it comes due at the next minute boundary and is picked up by the next
            // 15-second tick.
            var recurring = await scheduler.AddAsync(new ScheduledTask { Name = "every-minute", TriggerType = TriggerType.Recurring, CronExpression = "* * * * *" });
            var firstDue = recurring.NextRun;

            await recurringFired.Task.WaitAsync(TimeSpan.FromSeconds(100));
            await Task.Delay(500);

            Assert.Equal(1, fired.Count(n => n == "once"));
            Assert.False((await scheduler.GetAsync(oneShot.Id))!.IsEnabled);
            var after = (await scheduler.GetAsync(recurring.Id))!;
            Assert.True(after.IsEnabled);
            Assert.NotNull(after.LastRun);
            Assert.True(after.NextRun > firstDue);
        }
        finally
        {
            await scheduler.StopAsync();
        }
    }

    [Fact]
    public async Task FailedHandler_KeepsOneShotEnabledForTheNextTick()
    {
        var scheduler = new SchedulerService(new ToastNotificationService(), new JsonSettingsService());
        var attempts = 0;
        var firstAttempt = new TaskCompletionSource();
        scheduler.TaskFired += (_, e) =>
        {
            Interlocked.Increment(ref attempts);
            e.RegisterHandler(Task.FromResult(false));
            firstAttempt.TrySetResult();
        };

        await scheduler.StartAsync();
        try
        {
            var task = await scheduler.AddAsync(new ScheduledTask { Name = "fails", TriggerType = TriggerType.OneShot, DelayMs = 0 });
            await firstAttempt.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await Task.Delay(500);

            var after = (await scheduler.GetAsync(task.Id))!;
            Assert.True(after.IsEnabled);
            Assert.Null(after.LastRun);
            Assert.True(after.NextRun > DateTimeOffset.UtcNow);
        }
        finally
        {
            await scheduler.StopAsync();
        }
    }

    [Fact]
    public async Task InvalidCron_DisablesTheTask()
    {
        var scheduler = new SchedulerService(new ToastNotificationService(), new JsonSettingsService());
        var task = await scheduler.AddAsync(new ScheduledTask { Name = "bad", TriggerType = TriggerType.Recurring, CronExpression = "not a cron" });

        Assert.False(task.IsEnabled);
        Assert.Null(task.NextRun);
    }
}
