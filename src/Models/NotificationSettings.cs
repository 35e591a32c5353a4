/*
 * Settings model for SMTP delivery, instant change notifications and scheduled report emails,
 * bound from a form and checked in two layers. Attributes cover the single-field rules (required
 * server, port range, sender address format, required frequency). Validate adds the cross-field
 * rules: credentials when authentication is on, per-line recipient address checks, required
 * recipients only when the matching feature is enabled, mandatory template placeholders, and a
 * fixed frequency set. It yields every applicable error rather than stopping at the first.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Mail;

namespace ADGroupManagerWeb.Models;
public class NotificationSettings : IValidatableObject
{
    [Required(ErrorMessage = "Server Name is required.")]
    [Display(Name = "Email Server Name (SMTP)")]
    public string? SMTPServer { get; set; }

    /// <summary>
    /// 0 and negative values fail the range check; 65535 is the highest valid TCP port.
    /// </summary>
    [Required(ErrorMessage = "Port is required.")]
    [Range(1, 65535, ErrorMessage = "Port must be a positive integer between 1 and 65535.")]
    [Display(Name = "Port")]
    public int SMTPPort { get; set; }

    [Display(Name = "Use Secured Connection (SSL/TLS/STARTTLS)")]
    public bool UseSsl { get; set; }

    [Display(Name = "Use Authentication")]
    public bool UseAuth { get; set; }

    [Display(Name = "Username")]
    public string? SMTPUserName { get; set; }

    [Display(Name = "Password")]
    public string? SMTPPassword { get; set; }

    [Display(Name = "Email Sender's Address")]
    [EmailAddress(ErrorMessage = "Invalid email address.")]
    public string? FromEmail { get; set; }

    /// <summary>
    /// When set, a missing password is accepted even with authentication on, because the stored one
    /// is being removed.
    /// </summary>
    [Display(Name = "Clear Existing Password")]
    public bool ClearPassword { get; set; }

    /// <summary>
    /// Tells the form whether a password already exists so it need not be resubmitted; it is hidden
    /// from scaffolded views.
    /// </summary>
    [ScaffoldColumn(false)]
    public bool IsPasswordSet { get; set; }

    [Display(Name = "Enable Instant Email Notifications")]
    public bool EnableInstantNotifications { get; set; }

    [Display(Name = "Notify When Group Properties Are Updated")]
    public bool NotifyOnGroupEdit { get; set; }

    [Display(Name = "Notify When A Group Member's Properties Are Updated")]
    public bool NotifyOnUserEdit { get; set; }

    [Display(Name = "Notify When Members Are Added to Groups")]
    public bool NotifyOnUserAdd { get; set; }

    [Display(Name = "Notify When Members Are Removed from Groups")]
    public bool NotifyOnUserRemove { get; set; }

    [Display(Name = "Recipient Email Addresses (To)")]
    [DataType(DataType.MultilineText)]
    public string? RecipientEmailsTo { get; set; }

    [Display(Name = "Recipient Email Addresses (CC)")]
    [DataType(DataType.MultilineText)]
    public string? RecipientEmailsCc { get; set; }

    [Display(Name = "Email Subject Template")]
    public string? EmailSubjectTemplate { get; set; }

    /// <summary>
    /// Uses the three placeholders Validate requires of a subject template, so it passes that check
    /// unchanged.
    /// </summary>
    public string DefaultEmailSubjectTemplate = "[AD Notification] {NotificationType}: '{ObjectName}' by {ModifiedBy}";

    [Display(Name = "Email Body Template")]
    [DataType(DataType.MultilineText)]
    public string? EmailBodyTemplate { get; set; }

    /// <summary>
    /// HTML body containing all five placeholders Validate requires of a body template.
    /// </summary>
    public string DefaultEmailBodyTemplate = @"<h2>Active Directory Notification</h2>
<p><strong>Type:</strong> {NotificationType}</p>
<p><strong>Object:</strong> {ObjectName}</p>
<p><strong>Modified By:</strong> {ModifiedBy}</p>
<p><strong>Date:</strong> {Date}</p>
{DetailsSection}
<hr />
<p>This is an automatic notification sent from <strong>AD Group Manager Web</strong>.</p>";

    [Display(Name = "Enable Scheduled Reports")]
    public bool EnableScheduledReports { get; set; }

    /// <summary>
    /// Required regardless of EnableScheduledReports, and further limited by Validate to three
    /// exact values.
    /// </summary>
    [Required(ErrorMessage = "Please select a frequency.")]
    [Display(Name = "Frequency")]
    public string? Frequency { get; set; }

    [Display(Name = "Email To")]
    [DataType(DataType.MultilineText)]
    public string? EmailTo { get; set; }

    [Display(Name = "Email CC")]
    [DataType(DataType.MultilineText)]
    public string? EmailCC { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (UseAuth)
        {
            if (string.IsNullOrWhiteSpace(SMTPUserName))
            {
                yield return new ValidationResult("SMTP User Name is required when authentication is enabled.", new[] { nameof(SMTPUserName) });
            }

            // A password is only demanded when no password is stored, none was posted (null, not
            // just empty) and the stored one is not being cleared. An empty string therefore
            // passes this check.
            if (!ClearPassword && SMTPPassword == null && !IsPasswordSet)
            {
                yield return new ValidationResult("SMTP Password is required when authentication is enabled.", new[] { nameof(SMTPPassword) });
            }
        }

        // Validate notification recipient emails (To)
        if (!string.IsNullOrWhiteSpace(RecipientEmailsTo))
        {
            var emails = RecipientEmailsTo.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var email in emails)
            {
                // Trimmed before checking so surrounding spaces on a line are not rejected; the
                // error text still shows the untrimmed line.
                if (!IsValidEmail(email.Trim()))
                {
                    yield return new ValidationResult($"Invalid 'To' email address: {email}", new[] { nameof(RecipientEmailsTo) });
                }
            }
        }
        else
        {
            // An empty To list is only an error when instant notifications are enabled.
            if (EnableInstantNotifications)
            {
                yield return new ValidationResult("At least one 'To' email address is required.", new[] { nameof(RecipientEmailsTo) });
            }
        }

        // Validate notification recipient emails (CC)
        if (!string.IsNullOrWhiteSpace(RecipientEmailsCc))
        {
            var emails = RecipientEmailsCc.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var email in emails)
            {
                if (!IsValidEmail(email.Trim()))
                {
                    yield return new ValidationResult($"Invalid 'CC' email address: {email}", new[] { nameof(RecipientEmailsCc) });
                }
            }
        }

        // Templates are checked even when notifications are disabled, so a null or
        // placeholder-less template always fails validation.
        if (EmailSubjectTemplate == null || !EmailSubjectTemplate.Contains("{ObjectName}") || !EmailSubjectTemplate.Contains("{ModifiedBy}") || !EmailSubjectTemplate.Contains("{NotificationType}"))
        {
            yield return new ValidationResult("Email subject template must contain {NotificationType}, {ObjectName}, and {ModifiedBy} placeholders.", new[] { nameof(EmailSubjectTemplate) });
        }

        if (EmailBodyTemplate == null || !EmailBodyTemplate.Contains("{ObjectName}") || !EmailBodyTemplate.Contains("{ModifiedBy}") || !EmailBodyTemplate.Contains("{Date}") || !EmailBodyTemplate.Contains("{DetailsSection}") || !EmailBodyTemplate.Contains("{NotificationType}"))
        {
            yield return new ValidationResult("Email body template must contain {NotificationType}, {ObjectName}, {ModifiedBy}, {Date}, and {DetailsSection} placeholders.", new[] { nameof(EmailBodyTemplate) });
        }

        // Recipients for scheduled reports, checked the same way as the notification lists.
        if (!string.IsNullOrWhiteSpace(EmailTo))
        {
            var emails = EmailTo.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var email in emails)
            {
                if (!IsValidEmail(email.Trim()))
                {
                    yield return new ValidationResult($"Invalid 'To' email address: {email}", new[] { nameof(EmailTo) });
                }
            }
        }
        else
        {
            // An empty To list is only an error when scheduled reports are enabled.
            if (EnableScheduledReports)
            {
                yield return new ValidationResult("At least one 'To' email address is required.", new[] { nameof(EmailTo) });
            }
        }

        if (!string.IsNullOrWhiteSpace(EmailCC))
        {
            var emails = EmailCC.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var email in emails)
            {
                if (!IsValidEmail(email.Trim()))
                {
                    yield return new ValidationResult($"Invalid 'CC' email address: {email}", new[] { nameof(EmailCC) });
                }
            }
        }

        // The comparison is exact and case-sensitive, so "daily" or a null Frequency both fail.
        string[] validFrequencies = { "Daily", "Weekly", "Monthly" };
        if (!validFrequencies.Contains(Frequency))
        {
            yield return new ValidationResult("Frequency must be either 'Daily', 'Weekly', or 'Monthly'.", new[] { nameof(Frequency) });
        }
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var addr = new MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }
}
