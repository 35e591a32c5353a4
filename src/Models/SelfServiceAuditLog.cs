/*
 * Persisted record of one self-service action, with user, details, client IP and time stored as
 * ticks; ActionType takes one of the constant labels.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ADGroupManagerWeb.Models;

public class SelfServiceAuditLog
{
    public int ID { get; set; }

    [Display(Name = "Username")]
    public string? Username { get; set; }

    [Display(Name = "Display Name")]
    public string? DisplayName { get; set; }

    [Display(Name = "Action")]
    public string? ActionType { get; set; }

    public string? Details { get; set; }

    public string? IPAddress { get; set; }

    // Date stored as ticks.
    public long DateInt { get; set; }

    /// <summary>
    /// Not mapped to storage; a non-positive DateInt is treated as unset and returns
    /// DateTime.MinValue.
    /// </summary>
    [NotMapped]
    public DateTime DateTimeCalc
    {
        get
        {
            if (DateInt > 0L)
            {
                return new DateTime(DateInt);
            }
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// The stored ActionType values, whose display text is the stored value itself.
    /// </summary>
    public const string ACTION_PASSWORD_CHANGE = "Password Change";
    public const string ACTION_PASSWORD_RESET = "Password Reset";
    public const string ACTION_PROFILE_VIEW = "Profile View";
    public const string ACTION_PROFILE_EDIT = "Profile Edit";
    public const string ACTION_GROUPS_VIEW = "Groups View";
}
