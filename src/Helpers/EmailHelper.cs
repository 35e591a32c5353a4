/*
 * Builds and sends HTML mail over SMTP using the notification settings fetched from SettingsHelper
 * on each call. SendNotificationAsync fills the configured subject and body templates through
 * GenerateEmailContent and passes the result to SendEmailAsync, which mails the configured To and
 * CC lists. SendReportEmailAsync and SendRequestEmailAsync repeat the same server, credential and
 * sender checks but take recipients from other settings or from the caller, and the report path
 * can attach a file. Each of the three sending methods catches any exception, logs it and reports
 * failure as false instead of throwing.
 */
using System.Net;
using System.Net.Mail;
using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Helpers
{
    public class EmailHelper
    {
        /// <summary>
        /// Source of NotificationSettings and of the SMTP password; both are fetched at the start
        /// of every send rather than kept in this class.
        /// </summary>
        private readonly SettingsHelper _settingsHelper;
        private readonly ILogger<EmailHelper> _logger;

        public EmailHelper(SettingsHelper settingsHelper, ILogger<EmailHelper> logger)
        {
            _settingsHelper = settingsHelper;
            _logger = logger;
        }

        /// <summary>
        /// Sends an email notification asynchronously.
        /// </summary>
        /// <param name="subject">Email subject</param>
        /// <param name="body">Email body (supports HTML)</param>
        /// <returns>True if email sent successfully</returns>
        public async Task<bool> SendEmailAsync(string subject, string body)
        {
            // Address parsing also sits inside the try, so a malformed address (MailAddress throws
            // FormatException), an unreachable server or a rejected message all end in a logged
            // error and a false result rather than an exception.
            try
            {
                var settings = _settingsHelper.NotificationSettings;

                if (settings == null)
                {
                    _logger.LogError("SMTP settings are not configured.");
                    return false;
                }

                // A port of 0 counts as unset, the same as a blank server name; either stops the
                // send before any connection is attempted.
                if (string.IsNullOrWhiteSpace(settings.SMTPServer) || settings.SMTPPort == 0)
                {
                    _logger.LogError("SMTP server or port is not configured.");
                    return false;
                }

                // A new client is created per message and disposed when the method returns,
                // including on the early FromEmail return below.
                using var smtpClient = new SmtpClient(settings.SMTPServer, settings.SMTPPort);
                smtpClient.EnableSsl = settings.UseSsl;

                if (settings.UseAuth)
                {
                    // The password comes from SettingsHelper.SMTPPwd rather than the settings
                    // object and is read only when authentication is switched on; otherwise the
                    // client sends without credentials.
                    var smtpPassword = _settingsHelper.SMTPPwd;
                    smtpClient.Credentials = new NetworkCredential(settings.SMTPUserName, smtpPassword);
                }

                var fromEmail = settings.FromEmail;

                if (string.IsNullOrWhiteSpace(fromEmail))
                {
                    _logger.LogError("FromEmail is not configured.");
                    return false;
                }

                // IsBodyHtml is set unconditionally, so plain-text bodies are delivered as HTML as
                // well.
                var message = new MailMessage
                {
                    From = new MailAddress(fromEmail),
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = true // HTML format
                };

                // Add direct recipients
                var directRecipients = settings.RecipientEmailsTo
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var recipient in directRecipients)
                {
                    message.To.Add(new MailAddress(recipient.Trim()));
                }

                // Add CC recipients if provided
                if (!string.IsNullOrWhiteSpace(settings.RecipientEmailsCc))
                {
                    // The CC list uses the same one-address-per-line format and is skipped
                    // entirely when blank.
                    var ccRecipients = settings.RecipientEmailsCc
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var ccRecipient in ccRecipients)
                    {
                        message.CC.Add(new MailAddress(ccRecipient.Trim()));
                    }
                }

                // Success is logged and true returned only after the SMTP transaction completes; a
                // failure here falls into the catch below.
                await smtpClient.SendMailAsync(message);
                _logger.LogInformation("Notification email sent successfully.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending notification email.");
                return false;
            }
        }

        /// <summary>
        /// Replaces placeholders in the email template with actual values.
        /// </summary>
        /// <param name="template">Email template with placeholders</param>
        /// <param name="placeholders">Dictionary of placeholder values</param>
        /// <returns>Email content with placeholders replaced</returns>
        public string GenerateEmailContent(string template, Dictionary<string, string> placeholders)
        {
            // Each {Key} is replaced by its value. The regex then deletes every remaining {Word},
            // including one inside the substituted values; other braces, such as style rules, stay.
            // For example, "{ObjectName} by {X}" with ObjectName = "Sales" becomes "Sales by ".
            foreach (var placeholder in placeholders)
            {
                // string.Replace matches ordinally and case-sensitively, so a template token such
                // as {objectname} is not filled from the ObjectName key and is then removed by the
                // regex below.
                template = template.Replace("{" + placeholder.Key + "}", placeholder.Value);
            }
            // Remove any unmatched placeholders using regex
            template = System.Text.RegularExpressions.Regex.Replace(template, @"\{\w+\}", string.Empty);
            return template;
        }

        /// <summary>
        /// Sends a notification email with details about group and user modifications.
        /// </summary>
        /// <param name="notificationType">Type of notification (Added, Removed)</param>
        /// <param name="objectName">Name of the affected object</param>
        /// <param name="modifiedBy">User who performed the modification</param>
        /// <param name="details">Additional details of the modification</param>
        public async Task SendNotificationAsync(string notificationType, string objectName, string modifiedBy, List<string>? details = null)
        {
            var settings = _settingsHelper.NotificationSettings;

            var subjectTemplate = settings.EmailSubjectTemplate;
            var bodyTemplate = settings.EmailBodyTemplate;

            string detailsSection = string.Empty;
            // With null or empty details, DetailsSection is an empty string, so its token simply
            // vanishes from the template; otherwise it becomes a rule, an intro line and a
            // bulleted list with one item per entry, inserted as given.
            if (details != null && details.Count > 0)
            {
                var detailsBuilder = new System.Text.StringBuilder();
                detailsBuilder.AppendLine("<hr />");
                detailsBuilder.AppendLine("<p>The following details apply:</p>");
                detailsBuilder.AppendLine("<ul>");
                foreach (var detail in details)
                {
                    detailsBuilder.AppendLine($"<li>{detail}</li>");
                }
                detailsBuilder.AppendLine("</ul>");
                detailsSection = detailsBuilder.ToString();
            }

            // Any of these keys may appear in either template; Date is the server's local time in
            // 24-hour yyyy-MM-dd HH:mm:ss form.
            var placeholders = new Dictionary<string, string>
            {
                { "NotificationType", notificationType },
                { "ObjectName", objectName },
                { "ModifiedBy", modifiedBy },
                { "Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "DetailsSection", detailsSection }
            };

            // Subject and body are filled from the same dictionary, so DetailsSection's HTML would
            // also land in a subject template that uses that token.
            var subject = GenerateEmailContent(subjectTemplate, placeholders);
            var body = GenerateEmailContent(bodyTemplate, placeholders);
            // The bool from SendEmailAsync is neither returned nor checked, so callers awaiting
            // this method learn of a failed send only through the log.
            await SendEmailAsync(subject, body);
        }

        /// <summary>
        /// Same server, credential and sender checks as SendEmailAsync, but recipients come from
        /// EmailTo and EmailCC, both optional, and an existing file can be attached. If both lists
        /// are blank the message has no recipients and SmtpClient rejects it, which is caught and
        /// returned as false.
        /// </summary>
        public async Task<bool> SendReportEmailAsync(string subject, string body, string? pdfFilePath = null)
        {
            try
            {
                var settings = _settingsHelper.NotificationSettings;

                if (settings == null)
                {
                    _logger.LogError("SMTP settings are not configured.");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(settings.SMTPServer) || settings.SMTPPort == 0)
                {
                    _logger.LogError("SMTP server or port is not configured.");
                    return false;
                }

                using var smtpClient = new SmtpClient(settings.SMTPServer, settings.SMTPPort);
                smtpClient.EnableSsl = settings.UseSsl;

                if (settings.UseAuth)
                {
                    var smtpPassword = _settingsHelper.SMTPPwd;
                    smtpClient.Credentials = new NetworkCredential(settings.SMTPUserName, smtpPassword);
                }

                var fromEmail = settings.FromEmail;

                if (string.IsNullOrWhiteSpace(fromEmail))
                {
                    _logger.LogError("FromEmail is not configured.");
                    return false;
                }

                // Disposing the message also disposes its attachments, which releases the file
                // opened for the PDF once the method ends.
                using var message = new MailMessage
                {
                    From = new MailAddress(fromEmail), // Use the FromEmail setting here
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = true // HTML format
                };

                if (!string.IsNullOrWhiteSpace(settings.EmailTo))
                {
                    var toRecipients = settings.EmailTo.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var recipient in toRecipients)
                    {
                        message.To.Add(new MailAddress(recipient.Trim()));
                    }
                }

                if (!string.IsNullOrWhiteSpace(settings.EmailCC))
                {
                    var ccRecipients = settings.EmailCC.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var ccRecipient in ccRecipients)
                    {
                        message.CC.Add(new MailAddress(ccRecipient.Trim()));
                    }
                }

                // Attach PDF if provided
                if (!string.IsNullOrWhiteSpace(pdfFilePath) && File.Exists(pdfFilePath))
                {
                    // A blank path or a path to a missing file is skipped without error, so the
                    // report goes out without an attachment; an existing file is read from disk by
                    // its path.
                    var attachment = new Attachment(pdfFilePath);
                    message.Attachments.Add(attachment);
                }

                await smtpClient.SendMailAsync(message);
                _logger.LogInformation("Notification email sent successfully.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending notification email.");
                return false;
            }
        }

        /// <summary>
        /// Sends an email notification for access requests, with a dynamic recipient.
        /// </summary>
        public async Task<bool> SendRequestEmailAsync(string subject, string body, string sendToEmail)
        {
            // Only the recipient differs from SendEmailAsync: the configured To and CC lists are
            // ignored and the single address passed by the caller is used.
            try
            {
                var settings = _settingsHelper.NotificationSettings;

                if (settings == null)
                {
                    _logger.LogError("SMTP settings are not configured.");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(settings.SMTPServer) || settings.SMTPPort == 0)
                {
                    _logger.LogError("SMTP server or port is not configured.");
                    return false;
                }

                using var smtpClient = new SmtpClient(settings.SMTPServer, settings.SMTPPort);
                smtpClient.EnableSsl = settings.UseSsl;

                if (settings.UseAuth)
                {
                    var smtpPassword = _settingsHelper.SMTPPwd;
                    smtpClient.Credentials = new NetworkCredential(settings.SMTPUserName, smtpPassword);
                }

                var fromEmail = settings.FromEmail;

                if (string.IsNullOrWhiteSpace(fromEmail))
                {
                    _logger.LogError("FromEmail is not configured.");
                    return false;
                }

                var message = new MailMessage
                {
                    From = new MailAddress(fromEmail),
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = true
                };

                // Trim removes spaces around the caller's address; a null or malformed address
                // throws here and the send ends as false.
                message.To.Add(new MailAddress(sendToEmail.Trim()));

                await smtpClient.SendMailAsync(message);
                _logger.LogInformation("Request notification email sent successfully.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending request notification email.");
                return false;
            }
        }
    }
}
