/*
 * Owns the Quartz scheduler that runs the menu update job. Initialize must be awaited before
 * StartMenuJob, because both that method and Dispose use the scheduler it creates.
 */
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl;
using Quartz.Logging;

namespace WaiterServer.Application.MenuService;

[Singletone]
public class QuartzScheduler : IDisposable
{
    private readonly IServiceProvider _services = default!;
    IScheduler _scheduler = default!;
    IJobDetail _jobDetail = default!;

    public QuartzScheduler(IServiceProvider services)
    {
        _services = services;
        LogProvider.SetCurrentLogProvider(new QuartzLogProvider());
    }

    public async Task<QuartzScheduler> Initialize()
    {
        _scheduler = await StdSchedulerFactory.GetDefaultScheduler();
        _scheduler.JobFactory = _services.GetRequiredService<JobFactory>();

        await _scheduler.Start();

        return this;
    }

    /// <summary>
    /// Declared async void, so callers cannot await it. It clears all scheduled jobs, then
    /// schedules MenuJob to fire now and then at second 0 of minute 1 of every hour.
    /// </summary>
    internal async void StartMenuJob()
    {
        await _scheduler.Clear();

        _jobDetail = JobBuilder.Create<MenuJob>().Build();

        var trigger = TriggerBuilder.Create()
            .WithIdentity("menu_update_job")
            .StartNow()
            .WithCronSchedule("0 1 * ? * * *")
            .Build();

        await _scheduler.ScheduleJob(_jobDetail, trigger);
    }

    public void Dispose()
    {
        // The tasks returned by PauseJob and Shutdown are not awaited, so disposal does not wait
        // for the scheduler to stop.
        _scheduler.PauseJob(_jobDetail.Key);
        _scheduler.Shutdown();
    }
}
