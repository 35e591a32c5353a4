using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// Counts password reset requests per IP address (15-minute window) and per username (1-hour
/// window) in RateLimitBuckets, against SelfServiceSettings.RateLimitPerIp and RateLimitPerUser.
/// </summary>
public class ResetRateLimitService
{
    private readonly SQLiteDBContext _dbContext;
    private readonly SettingsHelper _settingsHelper;

    public ResetRateLimitService(SQLiteDBContext dbContext, SettingsHelper settingsHelper)
    {
        _dbContext = dbContext;
        _settingsHelper = settingsHelper;
    }

    /// <summary>
    /// Counts this request; false when either limit is now exceeded.
    /// </summary>
    public bool CheckAndIncrement(string ip, string username)
    {
        var settings = _settingsHelper.SelfServiceSettings;
        bool ipOk = Increment("ip:" + ip, TimeSpan.FromMinutes(15), settings.RateLimitPerIp);
        bool userOk = Increment("user:" + (username ?? "").Trim().ToLowerInvariant(), TimeSpan.FromHours(1), settings.RateLimitPerUser);
        _dbContext.SaveChanges();
        return ipOk && userOk;
    }

    private bool Increment(string key, TimeSpan window, int limit)
    {
        var now = DateTime.Now;
        var bucket = _dbContext.RateLimitBuckets.FirstOrDefault(b => b.BucketKey == key);
        if (bucket == null)
        {
            bucket = new RateLimitBucket { BucketKey = key };
            _dbContext.RateLimitBuckets.Add(bucket);
        }
        if (bucket.WindowStartDate + window <= now)
        {
            bucket.WindowStart = now.Ticks;
            bucket.RequestCount = 0;
        }
        bucket.RequestCount++;
        return bucket.RequestCount <= limit;
    }
}
