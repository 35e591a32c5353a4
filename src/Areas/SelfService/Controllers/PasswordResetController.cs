/*
 * Runs an anonymous three-step password reset against Active Directory. Start looks up the account
 * through a configured service account and chooses an SMS or email destination. Start and the
 * honeypot and rate-limit branches all end with the same redirect, whatever the outcome. Verify
 * checks the code and records the confirmed username in TempData. Complete sets that user's
 * password over LDAPS, or over signed and sealed LDAP if LDAPS cannot be opened. The steps are
 * tied together only by TempData keys, so each action must run after the one that fills its key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Areas.SelfService.Controllers
{
    /// <summary>
    /// No sign-in is required, because the user has no working password. All routes sit under
    /// selfservice/password/reset, and every action first checks ResetAllowed.
    /// </summary>
    [Area("SelfService")]
    [AllowAnonymous]
    [ModuleRequired("SSP")]
    [Route("selfservice/password/reset")]
    public class PasswordResetController : Controller
    {
        private readonly ILogger<PasswordResetController> _logger;
        private readonly LicenseHelper _licenseHelper;
        private readonly SettingsHelper _settingsHelper;
        private readonly UITextService _uiTextService;
        private readonly SQLiteDBContext _dBContext;
        private readonly ResetVerificationService _verificationService;
        private readonly ResetRateLimitService _rateLimitService;
        public LicenseInfo LicenseInfo { get; set; }

        public PasswordResetController(
            ILogger<PasswordResetController> logger,
            LicenseHelper licenseHelper,
            SettingsHelper settingsHelper,
            UITextService uiTextService,
            SQLiteDBContext dBContext,
            ResetVerificationService verificationService,
            ResetRateLimitService rateLimitService)
        {
            _logger = logger;
            _licenseHelper = licenseHelper;
            _settingsHelper = settingsHelper;
            _uiTextService = uiTextService;
            _dBContext = dBContext;
            _verificationService = verificationService;
            _rateLimitService = rateLimitService;
            // If the license helper is null, LicenseInfo stays null. Nothing in this controller
            // reads it.
            LicenseInfo = _licenseHelper?.GetLicenseInfo();
        }

        // ---------- shared helpers ----------

        private bool ResetAllowed()
        {
            // The feature needs both the setting and a configured service-account username.
            // Without either, every action returns 404, so the pages look absent rather than
            // broken.
            var s = _settingsHelper.SelfServiceSettings;
            return s.AllowPasswordReset && !string.IsNullOrEmpty(s.ServiceAccountUsername);
        }

        /// <summary>
        /// These are the same branding values every view of this flow reads from ViewData. The
        /// background style is set only when a colour is configured, so an empty value leaves the
        /// page's own style.
        /// </summary>
        private void SetBranding()
        {
            ViewData["AppTitle"] = _uiTextService.GetText("branding.app_title");
            ViewData["Tagline"] = _uiTextService.GetText("branding.tagline");
            var bg = _uiTextService.GetText("branding.bg_color");
            if (!string.IsNullOrEmpty(bg))
                ViewData["BGColor"] = "background-color: " + bg + " !important;";
            ViewData["Footer"] = _uiTextService.GetText("branding.footer");
            ViewData["Logo"] = _uiTextService.GetText("branding.logo_small");
        }

        // ---------- Step 1: start ----------

        [HttpGet("")]
        public IActionResult Index()
        {
            // Shows an empty start form. No TempData is touched here, so a new visit does not
            // clear an earlier flow's keys.
            if (!ResetAllowed()) return NotFound();
            SetBranding();
            return View("Start", new StartResetModel());
        }

        /// <summary>
        /// Step 1. The checks run in a fixed order: honeypot, model validation, rate limit,
        /// directory lookup, code send. An early branch therefore skips every later one.
        /// </summary>
        [HttpPost("")]
        [ValidateAntiForgeryToken]
        public IActionResult Start(StartResetModel model)
        {
            if (!ResetAllowed()) return NotFound();
            SetBranding();

            // This string is used for auditing and for rate limiting. A connection with no remote
            // address is recorded as "unknown".
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";

            // ----- Honeypot: a hidden field bots fill in. Treat it as a silent "success"
            // (no account lookup, no code sent) and log it for monitoring.
            if (!string.IsNullOrEmpty(model.Website))
            {
                _logger.LogInformation("Reset honeypot triggered from {IP}", HttpContext.Connection.RemoteIpAddress);
                LogAudit("(unknown)", "Password Reset", "Honeypot triggered (likely bot)", ip);
                // The TempData keys match the normal path, but the hint is empty and the method is
                // email. Verify then renders the same page a real request would.
                TempData["ResetUsername"] = model.Username;
                TempData["DestinationHint"] = "";
                TempData["Method"] = "email";
                return RedirectToAction("Verify");
            }

            // An empty username is the only failure that re-renders the form instead of
            // redirecting, because Username is the one required field.
            if (!ModelState.IsValid) return View("Start", model);

            // ----- Rate limit (per IP/username). If blocked we return the SAME response a
            // successful request would, so this can't be used to detect the limit either.
            if (!_rateLimitService.CheckAndIncrement(ip, model.Username))
            {
                _logger.LogWarning("Rate limit hit for {User} from {IP}", model.Username, ip);
                LogAudit(model.Username, "Password Reset", "Rate limit exceeded", ip);
                // Random.Next treats its upper bound as exclusive, so the pause is 400 to 899 ms.
                // The thread is blocked for that time before the usual redirect.
                System.Threading.Thread.Sleep(new Random().Next(400, 900));
                TempData["ResetUsername"] = model.Username;
                TempData["DestinationHint"] = "";
                TempData["Method"] = "email";
                return RedirectToAction("Verify");
            }

            var selfService = _settingsHelper.SelfServiceSettings;
            // The setting is compared as the exact lowercase strings "email", "sms" and "both".
            // Any other value selects no destination.
            var chosenMethod = selfService.VerificationMethod; // email | sms | both
            string destination = null;
            string destinationMethod = null;
            string noticeEmail = null;

            // Look the user up through the service account (so we can read the personal
            // email/phone attributes), by sAMAccountName first and then by UPN.
            try
            {
                // Both the context and the principal are disposed before the code is sent, so no
                // directory connection stays open during delivery.
                using (var context = OpenServiceAccountContext())
                {
                    // FindByIdentity throws when more than one object matches. That exception,
                    // like any bind or network failure, falls to the catch below, and the flow
                    // still redirects normally.
                    using (var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, model.Username)
                               ?? UserPrincipal.FindByIdentity(context, IdentityType.UserPrincipalName, model.Username))
                    {
                        if (user != null)
                        {
                            // If reading the attributes fails, the pair holds whatever was read
                            // before the failure, so either value may be null.
                            var (personalPhone, personalEmail) = ReadVerificationAttributes(user);

                            // SMS only if Twilio is configured AND a number is on file.
                            if ((chosenMethod == "sms" || chosenMethod == "both")
                                && !string.IsNullOrEmpty(personalPhone)
                                && !string.IsNullOrEmpty(selfService.TwilioAccountSid))
                            {
                                // SMS wins only when all three conditions hold. For example, with
                                // "both", a phone on file and an empty account SID, SMS is skipped
                                // and email is used. With "sms" and no SID, the else-branch
                                // rejects "sms", so no destination is set and no code is sent. The
                                // email address travels along with an SMS send as noticeEmail.
                                destination = personalPhone;
                                destinationMethod = "sms";
                                noticeEmail = personalEmail;
                            }
                            // Email fallback (or email-only mode, or 'both' with no phone).
                            else if ((chosenMethod == "email" || chosenMethod == "both")
                                && !string.IsNullOrEmpty(personalEmail))
                            {
                                destination = personalEmail;
                                destinationMethod = "email";
                            }
                            // Only the audit log tells these cases apart. The user sees the same
                            // page either way.
                            LogAudit(model.Username, "Password Reset",
                                destination != null ? "Reset requested" : "Reset requested - no verification destination on file (no personal email/phone attribute)", ip);
                        }
                        else
                        {
                            _logger.LogInformation("Reset requested for non-existent user {User} from {IP}", model.Username, ip);
                            LogAudit("(unknown)", "Password Reset", "Reset requested for non-existent user", ip);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message goes into the audit record. Destination stays null, so no
                // code is sent.
                _logger.LogError(ex, "Error during user lookup for reset");
                LogAudit("(unknown)", "Password Reset", "Reset attempt - AD lookup failed: " + ex.Message, ip);
            }

            // ----- Respond IDENTICALLY whether or not the account exists/has contact info,
            // so this can't be used to enumerate valid usernames. Add a small jitter so the
            // found/not-found branches take a similar time.
            System.Threading.Thread.Sleep(new Random().Next(300, 700));

            // These defaults are what every unsent path shows: an empty hint and the email method.
            // The service's result overrides them only when a code was actually generated, and a
            // null method in the result falls back to the chosen channel.
            string hint = "";
            string method = "email";
            if (destination != null && destinationMethod != null)
            {
                var result = _verificationService.GenerateAndSend(model.Username, destinationMethod, destination, ip, noticeEmail);
                hint = result.DestinationHint ?? "";
                method = result.Method ?? destinationMethod;
            }

            // Verify reads these keys with Peek, so they survive page reloads until the flow moves
            // on.
            TempData["ResetUsername"] = model.Username;
            TempData["DestinationHint"] = hint;
            TempData["Method"] = method;
            return RedirectToAction("Verify");
        }

        // ---------- Step 2: verify ----------

        [HttpGet("verify")]
        public IActionResult Verify()
        {
            // Step 2 form. Without a username in TempData the user is sent back to the start, for
            // example after a session timeout or when opening this URL directly.
            if (!ResetAllowed()) return NotFound();
            SetBranding();
            var username = TempData.Peek("ResetUsername") as string;
            if (string.IsNullOrEmpty(username)) return RedirectToAction("Index");

            // Peek keeps both values available for a reload. They may be null, in which case the
            // view gets nulls.
            ViewData["DestinationHint"] = TempData.Peek("DestinationHint") as string;
            ViewData["Method"] = TempData.Peek("Method") as string;
            return View(new VerifyCodeModel { Username = username });
        }

        [HttpPost("verify")]
        [ValidateAntiForgeryToken]
        public IActionResult Verify(VerifyCodeModel model)
        {
            if (!ResetAllowed()) return NotFound();
            SetBranding();
            if (!ModelState.IsValid) return View(model);

            var ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            // The username comes from the posted form, which the GET filled from TempData. The
            // service decides the outcome for that name and code pair.
            var result = _verificationService.Verify(model.Username, model.Code);

            switch (result)
            {
                case ResetVerificationService.VerifyResult.Ok:
                    LogAudit(model.Username, "Password Reset", "Verification code accepted", ip);
                    // This is the only line that sets VerifiedUsername, and both Complete actions
                    // refuse to run without it.
                    TempData["VerifiedUsername"] = model.Username;
                    return RedirectToAction("Complete");

                case ResetVerificationService.VerifyResult.Expired:
                    // Expired, not-found and wrong codes all show this same text, so the message
                    // alone does not say which one happened.
                    ModelState.AddModelError(nameof(model.Code), "That code is invalid or has expired. Please start over.");
                    LogAudit(model.Username, "Password Reset", "Code expired", ip);
                    return View(model);

                case ResetVerificationService.VerifyResult.Locked:
                    // Only the lockout gets its own message, telling the user to wait rather than
                    // start over.
                    ModelState.AddModelError(nameof(model.Code), "Too many incorrect attempts. Please wait and try again later.");
                    LogAudit(model.Username, "Password Reset", "Verification locked", ip);
                    return View(model);

                case ResetVerificationService.VerifyResult.NotFound:
                    // This case writes no audit entry, unlike the other failures.
                    ModelState.AddModelError(nameof(model.Code), "That code is invalid or has expired. Please start over.");
                    return View(model);

                default: // WrongCode
                    ModelState.AddModelError(nameof(model.Code), "That code is invalid or has expired. Please start over.");
                    LogAudit(model.Username, "Password Reset", "Wrong code entered", ip);
                    return View(model);
            }
        }

        // ---------- Step 3: set the new password ----------

        [HttpGet("complete")]
        public IActionResult Complete()
        {
            // Step 3 form. The username shown comes from TempData, not from the query string or a
            // form post.
            if (!ResetAllowed()) return NotFound();
            SetBranding();
            var username = TempData.Peek("VerifiedUsername") as string;
            if (string.IsNullOrEmpty(username)) return RedirectToAction("Index");
            return View(new CompleteResetModel { Username = username });
        }

        [HttpPost("complete")]
        [ValidateAntiForgeryToken]
        public IActionResult Complete(CompleteResetModel model)
        {
            if (!ResetAllowed()) return NotFound();
            SetBranding();
            // The password is set for the user that Verify confirmed, whatever the form names.
            var username = TempData.Peek("VerifiedUsername") as string;
            if (string.IsNullOrEmpty(username)) return RedirectToAction("Index");
            // The TempData check runs before validation, so a visitor without a verified name is
            // redirected even when the form is invalid.
            if (!ModelState.IsValid) return View(model);

            var ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            try
            {
                string distinguishedName;
                using (var context = OpenServiceAccountContext())
                using (var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username)
                           ?? UserPrincipal.FindByIdentity(context, IdentityType.UserPrincipalName, username))
                {
                    // A null principal is turned into an exception so that it fails through the
                    // same catch, audit entry and form error as a directory failure.
                    if (user == null) throw new InvalidOperationException("The account was not found.");
                    distinguishedName = user.DistinguishedName;
                }
                // The password is written by DN over a fresh LDAP connection, after the principal
                // context has been disposed.
                SetPasswordPreferLdaps(distinguishedName, model.NewPassword);
                LogAudit(username, "Password Reset", "Password reset completed", ip);
                ViewData["ResetComplete"] = true;
                // The key is removed only after a successful write. After a failure, including a
                // password the directory's policy rejects, it stays, so the user can submit again
                // without repeating verification.
                TempData.Remove("VerifiedUsername");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Password reset failed for {User}", username);
                LogAudit(username, "Password Reset", "Password reset failed: " + ex.Message, ip);
                // The exception text is shown on the form, logged and audited. The model is
                // returned with its posted values.
                ModelState.AddModelError(string.Empty, "The password could not be reset: " + ex.Message);
            }
            return View(model);
        }

        // ---------- shared low-level helpers ----------

        /// <summary>
        /// Sets a user's password by replacing the unicodePwd attribute, preferring LDAPS
        /// and falling back to signed+sealed LDAP.
        /// </summary>
        private void SetPasswordPreferLdaps(string distinguishedName, string newPassword)
        {
            // unicodePwd value: the new password in double quotes, UTF-16 little-endian.
            var pwdBytes = System.Text.Encoding.Unicode.GetBytes("\"" + newPassword + "\"");

            // Replace with a single value sets the password outright, without sending the old one.
            var modify = new ModifyRequest(distinguishedName,
                DirectoryAttributeOperation.Replace, "unicodePwd", pwdBytes);

            // Try LDAPS (636) first.
            LdapConnection connection = null;
            try
            {
                connection = OpenLdapsConnection();
            }
            catch (Exception ex)
            {
                // Any failure while opening or binding on 636 leads here. If the sealed connection
                // also fails, that exception reaches Complete's catch.
                _logger.LogWarning(ex, "LDAPS unavailable; falling back to signed+sealed LDAP for reset");
                connection = OpenSealedConnection();
            }

            // Whichever connection was opened is disposed even if SendRequest throws. The error
            // still propagates to the caller.
            using (connection)
            {
                connection.SendRequest(modify);
            }
        }

        private LdapConnection OpenLdapsConnection()
        {
            var ss = _settingsHelper.SelfServiceSettings;
            // The domain setting also serves as the server name, on the standard LDAPS port. The
            // credential is the service account, bound with Negotiate.
            var identifier = new LdapDirectoryIdentifier(ss.ServiceAccountDomain, 636);
            var credential = new NetworkCredential(ss.ServiceAccountUsername, ss.ServiceAccountPassword, ss.ServiceAccountDomain);
            var connection = new LdapConnection(identifier, credential, AuthType.Negotiate);
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.SecureSocketLayer = true;
            try
            {
                connection.Bind();
            }
            catch
            {
                // A connection whose bind failed is released before the error goes on.
                connection.Dispose();
                throw;
            }
            // The caller receives a bound connection and owns it, so the caller must dispose it.
            return connection;
        }

        private LdapConnection OpenSealedConnection()
        {
            var ss = _settingsHelper.SelfServiceSettings;
            // Port 389 is plain LDAP. Signing and sealing are then asked for at the session level
            // with Negotiate, so the unicodePwd value is not sent in clear.
            var identifier = new LdapDirectoryIdentifier(ss.ServiceAccountDomain, 389);
            var credential = new NetworkCredential(ss.ServiceAccountUsername, ss.ServiceAccountPassword, ss.ServiceAccountDomain);
            var connection = new LdapConnection(identifier, credential, AuthType.Negotiate);
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.Sealing = true;
            connection.SessionOptions.Signing = true;
            try
            {
                connection.Bind();
            }
            catch
            {
                // A connection whose bind failed is released before the error goes on.
                connection.Dispose();
                throw;
            }
            return connection;
        }

        /// <summary>
        /// Searches run as the service account with signing and sealing, not as the anonymous
        /// visitor. Each caller disposes the returned context.
        /// </summary>
        private PrincipalContext OpenServiceAccountContext()
        {
            var ss = _settingsHelper.SelfServiceSettings;
            return new PrincipalContext(ContextType.Domain, ss.ServiceAccountDomain, null,
                ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing,
                ss.ServiceAccountUsername, ss.ServiceAccountPassword);
        }

        /// <summary>
        /// Reads the personal phone and email attributes off the user object (attribute
        /// names configured in settings).
        /// </summary>
        private (string Phone, string Email) ReadVerificationAttributes(UserPrincipal user)
        {
            // The attribute names come from settings. An empty name skips that attribute, leaving
            // its value null.
            var ss = _settingsHelper.SelfServiceSettings;
            string phone = null, email = null;
            try
            {
                // Reading goes through the underlying DirectoryEntry, because these configured
                // attributes are not UserPrincipal properties.
                var directoryEntry = user.GetUnderlyingObject() as DirectoryEntry;
                if (directoryEntry != null)
                {
                    if (!string.IsNullOrEmpty(ss.PersonalPhoneAdField))
                    {
                        var v = directoryEntry.Properties[ss.PersonalPhoneAdField]?.Value;
                        if (v != null) phone = v.ToString();
                    }
                    if (!string.IsNullOrEmpty(ss.PersonalEmailAdField))
                    {
                        var v = directoryEntry.Properties[ss.PersonalEmailAdField]?.Value;
                        if (v != null) email = v.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so Start falls back to its no-destination
                // path instead of failing.
                _logger.LogWarning(ex, "Could not read verification attributes");
            }
            return (phone, email);
        }

        private void LogAudit(string username, string actionType, string details, string ip)
        {
            // With logging turned off this method does nothing, so no audit row is written and the
            // database is not touched.
            if (!_settingsHelper.CommonSettings.IsLoggingEnabled) return;
            _dBContext.SelfServiceAuditLogs.Add(new SelfServiceAuditLog
            {
                Username = username,
                DisplayName = "",
                ActionType = actionType,
                Details = details,
                IPAddress = ip,
                DateInt = DateTime.Now.Ticks
            });
            // Each call saves at once, so every step's record is stored even if a later step
            // throws.
            _dBContext.SaveChanges();
        }

        /// <summary>
        /// The response is marked no-store so that error pages are not cached.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error(string message)
        {
            return View("~/Views/Shared/Error.cshtml", new ErrorViewModel
            {
                RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier,
                ErrorMessage = message
            });
        }
    }

    /// <summary>
    /// The fields posted by the start form. Website carries no validation attributes and stays
    /// empty unless something fills the hidden field.
    /// </summary>
    public class StartResetModel
    {
        [Required(ErrorMessage = "Username is required.")]
        [Display(Name = "Username")]
        public string Username { get; set; }

        /// <summary>Honeypot field - real users never fill it in.</summary>
        public string Website { get; set; }
    }

    public class VerifyCodeModel
    {
        [Required]
        public string Username { get; set; }

        /// <summary>
        /// The code must be exactly six ASCII digits: "012345" passes, while "12345" or "12a456"
        /// fails validation before the service is called.
        /// </summary>
        [Required(ErrorMessage = "Verification code is required.")]
        [Display(Name = "Verification code")]
        [RegularExpression(@"^[0-9]{6}$", ErrorMessage = "Code must be 6 digits.")]
        public string Code { get; set; }
    }

    /// <summary>
    /// Username is required for the model to be valid, but Complete targets the TempData user. The
    /// length and match rules are only a first check, because the directory's own policy can still
    /// reject the password.
    /// </summary>
    public class CompleteResetModel
    {
        [Required]
        public string Username { get; set; }

        [Required(ErrorMessage = "New password is required.")]
        [DataType(DataType.Password)]
        [Display(Name = "New Password")]
        [MinLength(8, ErrorMessage = "Password must be at least 8 characters.")]
        public string NewPassword { get; set; }

        [Required(ErrorMessage = "Please confirm your new password.")]
        [DataType(DataType.Password)]
        [Display(Name = "Confirm New Password")]
        [Compare(nameof(NewPassword), ErrorMessage = "The passwords do not match.")]
        public string ConfirmPassword { get; set; }
    }
}
