/*
 * Schedules and runs the audit report job through Quartz. ConfigureQuartzJobs rebuilds the durable
 * job and adds a cron trigger only when scheduled reports are on, RunJobNow fires that stored job
 * once, and GetJobExecutionTimes combines the trigger's fire times with LastExecution.
 * ScheduledReportJob writes LastExecution on the QuartzSchedulerService it is given, works out the
 * report period from Frequency, reads the audit rows of that period and mails them as an HTML
 * table.
 */
using System.Net;
using System.Text;
using ADGroupManagerWeb.Models;
using Quartz;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// The scheduled report: a job that mails the audit log of the last period to the report
/// recipients, run Daily, Weekly or Monthly as the notification settings say, or at once.
/// </summary>
public class QuartzSchedulerService
{
    /// <summary>
    /// Fixed keys let every call find and replace the same job and trigger rather than adding new
    /// ones.
    /// </summary>
    private static readonly JobKey ReportJob = new("ScheduledReport", "Reports");
    private static readonly TriggerKey ReportTrigger = new("ScheduledReportTrigger", "Reports");

    private readonly ISchedulerFactory _schedulerFactory;
    private readonly ILogger<QuartzSchedulerService> _logger;

    public QuartzSchedulerService(ISchedulerFactory schedulerFactory, ILogger<QuartzSchedulerService> logger)
    {
        _schedulerFactory = schedulerFactory;
        _logger = logger;
    }

    /// <summary>
    /// When the report last started, set by the job.
    /// </summary>
    internal DateTimeOffset? LastExecution { get; set; }

    /// <summary>
    /// Replaces the report's schedule: the job is always there (so it can run at once), with a
    /// trigger only when scheduled reports are on.
    /// </summary>
    public async Task ConfigureQuartzJobs(NotificationSettings settings, bool isStartup)
    {
        var scheduler = await _schedulerFactory.GetScheduler();
        // Deleting the job also removes its triggers, so switching reports off leaves no old
        // schedule behind.
        await scheduler.DeleteJob(ReportJob);
        // StoreDurably keeps the job in the scheduler without any trigger, which is what lets
        // RunJobNow fire it while reports are off.
        var job = JobBuilder.Create<ScheduledReportJob>().WithIdentity(ReportJob).StoreDurably().Build();
        await scheduler.AddJob(job, AddJobOptions.Replacing);

        if (settings.EnableScheduledReports)
        {
            // Quartz cron fields are seconds, minutes, hours, day of month, month and day of week:
            // every run is at 07:00, weekly on Mondays, monthly on the 1st, and any other
            // Frequency, null included, runs daily.
            var cron = settings.Frequency switch
            {
                "Weekly" => "0 0 7 ? * MON",
                "Monthly" => "0 0 7 1 * ?",
                _ => "0 0 7 * * ?",
            };
            await scheduler.ScheduleJob(TriggerBuilder.Create().WithIdentity(ReportTrigger).ForJob(ReportJob)
                .WithCronSchedule(cron).Build());
        }
        _logger.LogInformation($"Scheduled report {(settings.EnableScheduledReports ? settings.Frequency : "off")}{(isStartup ? " at start" : "")}");
    }

    public async Task<(DateTimeOffset? last, DateTimeOffset? next)> GetJobExecutionTimes()
    {
        var scheduler = await _schedulerFactory.GetScheduler();
        // Null when reports are off, since no trigger was scheduled then.
        var trigger = await scheduler.GetTrigger(ReportTrigger);
        var last = trigger?.PreviousFireTimeUtc;
        // Runs started by RunJobNow do not update the trigger's PreviousFireTimeUtc, so the job's
        // own timestamp is preferred when it is later; a null LastExecution fails the comparison
        // and leaves the trigger's time.
        if (LastExecution > last || last == null)
        {
            last = LastExecution;
        }
        // Next is null whenever there is no trigger.
        return (last?.ToLocalTime(), trigger?.NextFireTimeUtc?.ToLocalTime());
    }

    public async Task RunJobNow()
    {
        var scheduler = await _schedulerFactory.GetScheduler();
        // Fires the stored job once, independent of the cron trigger.
        await scheduler.TriggerJob(ReportJob);
    }
}

/// <summary>
/// Mails the audit rows of the report period as an HTML table.
/// </summary>
[DisallowConcurrentExecution]
public class ScheduledReportJob : IJob
{
    private readonly SettingsHelper _settingsHelper;
    private readonly SQLiteDBContext _dbContext;
    private readonly EmailHelper _emailHelper;
    private readonly QuartzSchedulerService _schedulerService;

    public ScheduledReportJob(SettingsHelper settingsHelper, SQLiteDBContext dbContext, EmailHelper emailHelper, QuartzSchedulerService schedulerService)
    {
        _settingsHelper = settingsHelper;
        _dbContext = dbContext;
        _emailHelper = emailHelper;
        _schedulerService = schedulerService;
    }

    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        // Set before any work, so a run that later fails still counts as the last execution.
        _schedulerService.LastExecution = DateTimeOffset.Now;
        var settings = _settingsHelper.NotificationSettings;
        var now = DateTime.Now;
        // The period matches the cron choice: 7 days back for Weekly, one calendar month for
        // Monthly, one day otherwise.
        var from = settings.Frequency switch { "Weekly" => now.AddDays(-7), "Monthly" => now.AddMonths(-1), _ => now.AddDays(-1) };
        // DateInt is compared as local-time ticks, the same form PutGroup writes.
        var rows = _dbContext.AuditDataLogs.Where(l => l.DateInt >= from.Ticks).OrderBy(l => l.DateInt).ToList();

        var body = new StringBuilder();
        body.Append($"<h2>Audit report {from:g} – {now:g}</h2><p>{rows.Count} changes.</p>");
        body.Append("<table border=\"1\" cellpadding=\"4\" style=\"border-collapse: collapse;\"><tr><th>Date</th><th>Type</th><th>Manager</th><th>Group</th><th>Member</th><th>Details</th></tr>");
        foreach (var row in rows)
        {
            // Every cell is HTML-encoded, and a null value becomes an empty cell.
            string Cell(string text) => "<td>" + WebUtility.HtmlEncode(text ?? "") + "</td>";
            body.Append("<tr>").Append(Cell(row.DateTimeCalc.ToString("g"))).Append(Cell(row.Type)).Append(Cell(row.ManagerName))
                .Append(Cell(row.GroupName)).Append(Cell(row.TargetName)).Append(Cell(row.Details)).Append("</tr>");
        }
        body.Append("</table>");

        // The subject shows "Daily" for a null Frequency, in line with the default branch above.
        await _emailHelper.SendReportEmailAsync($"AD Group Manager report ({settings.Frequency ?? "Daily"})", body.ToString());
    }
}
