/*
 * Persisted request counter for one BucketKey, with its window start stored as ticks.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ADGroupManagerWeb.Models;

public class RateLimitBucket
{
    public int ID { get; set; }

    public string? BucketKey { get; set; }

    // Ticks representing the start of the current rate-limit window.
    public long WindowStart { get; set; }

    public int RequestCount { get; set; }

    /// <summary>
    /// Not mapped; zero or negative ticks read as DateTime.MinValue.
    /// </summary>
    [NotMapped]
    public DateTime WindowStartDate
    {
        get
        {
            return WindowStart <= 0L ? DateTime.MinValue : new DateTime(WindowStart);
        }
    }
}
