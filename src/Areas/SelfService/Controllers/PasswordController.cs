/*
 * Lets a signed-in user change their own Active Directory password through a web form, with the
 * domain's effective password policy shown beside it. The GET and POST actions both run the same
 * sequence: a license and session gate, then the AllowPasswordChange switch, then branding and
 * policy ViewData, and only then the view or the change itself. The policy is read over LDAP: the
 * user's resultant fine-grained policy if one applies, otherwise the attributes on the domain
 * root, with AD interval values converted to days. The change is done through AccountManagement,
 * using either the session's stored credentials or the process identity. Each outcome is written
 * to the audit table when logging is enabled, and each failure becomes a form error.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Claims;
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;

namespace ADGroupManagerWeb.Areas.SelfService.Controllers
{
    /// <summary>
    /// The area route places these actions under SelfService, and Authorize rejects anonymous
    /// requests before any action runs.
    /// </summary>
    [Area("SelfService")]
    [Authorize]
    [Helpers.ModuleRequired("SSP")]
    public class PasswordController : Controller
    {
        private readonly ILogger<PasswordController> _logger;
        private readonly LicenseHelper _licenseHelper;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly SettingsHelper _settingsHelper;
        private readonly UITextService _uiTextService;
        /// <summary>
        /// Used only by LogPasswordChange to store audit rows.
        /// </summary>
        private readonly SQLiteDBContext _dBContext;

        public LicenseInfo LicenseInfo { get; set; }

        public PasswordController(
            ILogger<PasswordController> logger,
            LicenseHelper licenseHelper,
            IDataProtectionProvider dataProtectionProvider,
            SettingsHelper settingsHelper,
            UITextService uiTextService,
            SQLiteDBContext dBContext)
        {
            _logger = logger;
            _licenseHelper = licenseHelper;
            _dataProtectionProvider = dataProtectionProvider;
            _settingsHelper = settingsHelper;
            _uiTextService = uiTextService;
            _dBContext = dBContext;
            // License state is read once, when the controller is built, and every action on this
            // instance reuses it; a null helper leaves LicenseInfo null.
            LicenseInfo = _licenseHelper?.GetLicenseInfo();
        }

        /// <summary>
        /// Returns null when the request may proceed, and otherwise returns the redirect the caller
        /// must return unchanged. License problems are checked before the session, so a user with
        /// both gets sent to registration rather than to login.
        /// </summary>
        private IActionResult CheckLicenseAndAuthentication()
        {
            if (LicenseInfo.NoLicenseData)
            {
                return RedirectToAction("Register", "License", new { area = "", returnUrl = "" });
            }
            if (LicenseInfo.TrialExpired)
            {
                return RedirectToAction("Register", "License", new { area = "", returnUrl = "" });
            }
            if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
            {
                return RedirectToAction("Register", "License", new { area = "", returnUrl = "" });
            }

            // A null result here means the protected credentials for this session could not be
            // recovered, so the user is sent to log in again.
            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                _logger.LogError("Failed to get current user login data");
                return RedirectToAction("Login", "User", new { area = "", returnUrl = "", addMessage = "Session expired! Please log in again." });
            }

            return null;
        }

        /// <summary>
        /// Fills the layout's branding and license banner ViewData. Every action that renders a
        /// view calls it first.
        /// </summary>
        private void SetTrialInfo()
        {
            ViewData["AppTitle"] = _uiTextService.GetText("branding.app_title");
            ViewData["Tagline"] = _uiTextService.GetText("branding.tagline");

            var bgColor = _uiTextService.GetText("branding.bg_color");
            // BGColor is left unset when no colour is configured, so the view can tell that none
            // was given.
            if (!string.IsNullOrEmpty(bgColor))
                ViewData["BGColor"] = "background-color: " + bgColor + " !important;";

            ViewData["Footer"] = _uiTextService.GetText("branding.footer");
            ViewData["Logo"] = _uiTextService.GetText("branding.logo_small");
            ViewData["AllGroupsInfoText"] = _uiTextService.GetText("branding.info_text");
            ViewData["TrialInfo"] = string.Empty;

            // Trial takes precedence: while IsTrial is true, LicenseSoonToExpire is never set,
            // even if the license is close to its end date.
            if (LicenseInfo.IsTrial)
                ViewData["TrialInfo"] = _uiTextService.GetText("msg.trial_expires") + " " + LicenseInfo.TrialEndDate.ToShortDateString();
            else if (LicenseInfo.LicenseSoonToExpire)
                ViewData["LicenseSoonToExpire"] = _uiTextService.GetText("msg.license_soon_to_expire", LicenseInfo.LicenseEndDate.Date.ToShortDateString());
        }

        // GET: SelfService/Password/Change
        public IActionResult Change()
        {
            var checkResult = CheckLicenseAndAuthentication();
            if (checkResult != null) return checkResult;

            // Check if password change is enabled
            if (!_settingsHelper.SelfServiceSettings.AllowPasswordChange)
            {
                // With the feature switched off, the form is never shown and the user lands on the
                // dashboard.
                return RedirectToAction("Index", "Dashboard", new { area = "SelfService" });
            }

            SetTrialInfo();
            
            // Load password policy info for display
            LoadPasswordPolicyToViewData();

            return View(new ChangePasswordModel());
        }

        /// <summary>
        /// Best effort only: any failure, including a missing account, is logged as a warning and
        /// leaves ViewData["PasswordPolicy"] unset. The page still renders, just without the policy
        /// details.
        /// </summary>
        private void LoadPasswordPolicyToViewData()
        {
            try
            {
                var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
                using var context = GetPrincipalContext(loginData);
                // The extended principal is needed here for its DistinguishedName, which is used
                // to bind the user's own LDAP entry.
                var userPrincipal = UserPrincipalEx.FindByIdentity(context, IdentityType.SamAccountName, loginData.UserSamAccountName);
                
                if (userPrincipal != null)
                {
                    var policy = GetPasswordPolicy(loginData, userPrincipal.DistinguishedName);
                    ViewData["PasswordPolicy"] = policy;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read password policy for display");
            }
        }

        // POST: SelfService/Password/Change
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Change(ChangePasswordModel model)
        {
            var checkResult = CheckLicenseAndAuthentication();
            if (checkResult != null) return checkResult;

            // Check if password change is enabled
            if (!_settingsHelper.SelfServiceSettings.AllowPasswordChange)
            {
                return RedirectToAction("Index", "Dashboard", new { area = "SelfService" });
            }

            // Branding and policy are loaded before validation, so that every View(model) return
            // below re-renders with the layout and the policy requirements filled in.
            SetTrialInfo();
            LoadPasswordPolicyToViewData();

            if (!ModelState.IsValid)
                return View(model);

            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);

            try
            {
                // The same context as the policy display: loginData's credentials unless
                // UseCurrentUserAuth is set.
                using var context = GetPrincipalContext(loginData);
                // Looked up in the same directory, and with the same identity, as
                // GetPrincipalContext chooses for the policy display.
                var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, loginData.UserSamAccountName);

                if (user == null)
                {
                    _logger.LogError("User principal not found for " + loginData.UserSamAccountName);
                    ModelState.AddModelError("", "Unable to find your account. Please contact your administrator.");
                    return View(model);
                }

                // Change the password - this will throw if the new password doesn't meet AD complexity requirements
                user.ChangePassword(model.CurrentPassword, model.NewPassword);

                _logger.LogInformation("Password changed successfully for " + loginData.UserSamAccountName);
                
                // Log to audit
                LogPasswordChange(loginData.UserSamAccountName, true);
                
                // On success the form model is not sent back, so none of the entered passwords
                // reach the success view.
                return View("ChangeSuccess");
            }
            catch (PasswordException pwEx)
            {
                _logger.LogWarning(pwEx, "Password change failed for " + loginData.UserSamAccountName);
                // The raw directory message goes to the audit row, while the user sees the mapped
                // text from GetFriendlyPasswordError.
                LogPasswordChange(loginData.UserSamAccountName, false, pwEx.Message);
                ModelState.AddModelError("", "Password change failed: " + GetFriendlyPasswordError(pwEx.Message));
                return View(model);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                _logger.LogWarning(uaEx, "Password change unauthorized for " + loginData.UserSamAccountName);
                LogPasswordChange(loginData.UserSamAccountName, false, "Unauthorized: " + uaEx.Message);
                // This error is attached to the CurrentPassword field rather than to the form as a
                // whole, so it shows next to that input.
                ModelState.AddModelError("CurrentPassword", "The current password is incorrect.");
                return View(model);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Password change error for " + loginData.UserSamAccountName);
                LogPasswordChange(loginData.UserSamAccountName, false, ex.Message);
                ModelState.AddModelError("", "An error occurred while changing your password. Please contact your administrator.");
                return View(model);
            }
        }

        // Get password policy from AD directly
        private PasswordPolicyInfo GetPasswordPolicy(LoginData loginData, string userDN)
        {
            // Starts with ComplexityEnabled true (the class default) and every other field zero or
            // null, until one of the branches below fills it.
            var result = new PasswordPolicyInfo();
            
            try
            {
                // First try to read the user's effective password policy (FGPP or Default)
                using (var userEntry = new DirectoryEntry("LDAP://" + loginData.DomainName + "/" + userDN))
                {
                    // Explicit credentials are set only when the session does not use the current
                    // identity. Otherwise the bind runs as the process identity.
                    if (!loginData.UseCurrentUserAuth)
                    {
                        userEntry.Username = loginData.UserName;
                        userEntry.Password = loginData.Password;
                    }
                    
                    // Check if user has a Fine-Grained Password Policy
                    userEntry.RefreshCache(new string[] { "msDS-ResultantPSO" });
                    var fgppDN = userEntry.Properties["msDS-ResultantPSO"]?.Value?.ToString();
                    
                    if (!string.IsNullOrEmpty(fgppDN))
                    {
                        _logger.LogDebug("User has Fine-Grained Password Policy: " + fgppDN);
                        
                        using (var fgppEntry = new DirectoryEntry("LDAP://" + loginData.DomainName + "/" + fgppDN))
                        {
                            if (!loginData.UseCurrentUserAuth)
                            {
                                fgppEntry.Username = loginData.UserName;
                                fgppEntry.Password = loginData.Password;
                            }
                            
                            result.MinLength = GetIntProperty(fgppEntry, "msDS-MinimumPasswordLength");
                            result.HistoryCount = GetIntProperty(fgppEntry, "msDS-PasswordHistoryLength");
                            // If the attribute arrives as a Boolean, Convert.ToInt32 still yields
                            // 1 for true, so this comparison holds either way.
                            result.ComplexityEnabled = GetIntProperty(fgppEntry, "msDS-PasswordComplexityEnabled") == 1;
                            result.MinAgeDays = GetTimeSpanDays(fgppEntry, "msDS-MinimumPasswordAge");
                            result.MaxAgeDays = GetTimeSpanDays(fgppEntry, "msDS-MaximumPasswordAge");
                            result.PolicySource = "Fine-Grained Password Policy";
                            // Returning here disposes both entries and skips the domain-wide read,
                            // so fine-grained values always win over the domain defaults.
                            return result;
                        }
                    }
                }
                
                // No FGPP, read Default Domain Password Policy
                _logger.LogDebug("No FGPP found, reading Default Domain Password Policy");
                
                // Binding with only the domain name reaches the domain's root object, which
                // carries the domain-wide password attributes read below.
                using (var domainEntry = new DirectoryEntry("LDAP://" + loginData.DomainName))
                {
                    if (!loginData.UseCurrentUserAuth)
                    {
                        domainEntry.Username = loginData.UserName;
                        domainEntry.Password = loginData.Password;
                    }
                    
                    result.MinLength = GetIntProperty(domainEntry, "minPwdLength");
                    result.HistoryCount = GetIntProperty(domainEntry, "pwdHistoryLength");
                    
                    // pwdProperties bit 0 (0x1) = Password complexity enabled
                    result.ComplexityEnabled = (GetIntProperty(domainEntry, "pwdProperties") & 1) == 1;
                    
                    result.MinAgeDays = GetTimeSpanDays(domainEntry, "minPwdAge");
                    result.MaxAgeDays = GetTimeSpanDays(domainEntry, "maxPwdAge");
                    result.PolicySource = "Default Domain Policy";
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read password policy from AD");
                // Return sensible defaults
                result.MinLength = 0;
                result.ComplexityEnabled = true;
                result.PolicySource = "Unable to read policy";
            }
            
            return result;
        }

        /// <summary>
        /// Yields 0 both when the attribute is absent and when it cannot be converted, so a missing
        /// minPwdLength looks the same as a real 0.
        /// </summary>
        private int GetIntProperty(DirectoryEntry entry, string property)
        {
            try
            {
                if (entry.Properties.Contains(property))
                    return Convert.ToInt32(entry.Properties[property].Value);
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"Could not read int property {property}: {ex.Message}");
            }
            return 0;
        }

        /// <summary>
        /// Converts an AD interval attribute into a positive number of days. Any failure, including
        /// a null value reaching GetType, is logged at debug level and yields 0.
        /// </summary>
        private double GetTimeSpanDays(DirectoryEntry entry, string property)
        {
            try
            {
                if (entry.Properties.Contains(property))
                {
                    var value = entry.Properties[property].Value;
                    long ticks;
                    
                    if (value is long longVal)
                    {
                        ticks = longVal;
                    }
                    else
                    {
                        // Handle IADsLargeInteger (COM object)
                        var type = value.GetType();
                        // Large integers that arrive as COM objects expose two 32-bit halves,
                        // which are read by late binding because no compile-time type is
                        // available.
                        int highPart = (int)type.InvokeMember("HighPart", 
                            System.Reflection.BindingFlags.GetProperty, null, value, null);
                        int lowPart = (int)type.InvokeMember("LowPart", 
                            System.Reflection.BindingFlags.GetProperty, null, value, null);
                        // The cast to uint stops lowPart from sign-extending. Example: highPart -1
                        // and lowPart -2 give 0xFFFFFFFF00000000 | 0xFFFFFFFE = -2, whereas a
                        // sign-extended -2 would overwrite every high bit.
                        ticks = ((long)highPart << 32) | (uint)lowPart;
                    }
                    
                    // AD stores negative ticks for relative times
                    if (ticks == 0 || ticks == long.MinValue)
                        return 0;
                        
                    // Example: -36288000000000 ticks is -42 days, which is returned as 42.
                    return Math.Abs(TimeSpan.FromTicks(ticks).TotalDays);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"Could not read timespan property {property}: {ex.Message}");
            }
            return 0;
        }

        /// <summary>
        /// The caller owns the returned context and must dispose it. With UseCurrentUserAuth set,
        /// the context targets the computer's own domain and runs under the process identity.
        /// </summary>
        private PrincipalContext GetPrincipalContext(LoginData loginData)
        {
            if (!loginData.UseCurrentUserAuth)
            {
                return new PrincipalContext(ContextType.Domain, loginData.DomainName, loginData.UserName, loginData.Password);
            }
            return new PrincipalContext(ContextType.Domain);
        }

        /// <summary>
        /// Writes at most one row per call and saves straight away, and writes nothing while
        /// logging is disabled. Example: success false with details "x" stores "Failed - x";
        /// success true with no details stores "Success".
        /// </summary>
        private void LogPasswordChange(string username, bool success, string details = "")
        {
            if (_settingsHelper.CommonSettings.IsLoggingEnabled)
            {
                var auditLog = new SelfServiceAuditLog
                {
                    Username = username,
                    DisplayName = User.Identity.Name,
                    ActionType = "Password Change",
                    Details = (success ? "Success" : "Failed") + (string.IsNullOrEmpty(details) ? "" : " - " + details),
                    IPAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                    DateInt = DateTime.Now.Ticks
                };
                _dBContext.SelfServiceAuditLogs.Add(auditLog);
                _dBContext.SaveChanges();
            }
        }

        /// <summary>
        /// Checks run in order, with case-sensitive substring matching. A message containing both
        /// "policy" and "history" therefore gets the policy text, and a message matching none is
        /// shown as it is.
        /// </summary>
        private string GetFriendlyPasswordError(string errorMessage)
        {
            // Map common AD password policy errors to friendly messages
            if (errorMessage.Contains("password does not meet") || errorMessage.Contains("policy"))
                return "The new password does not meet the password policy requirements. See the requirements listed above.";
            if (errorMessage.Contains("old password") || errorMessage.Contains("incorrect"))
                return "The current password is incorrect.";
            if (errorMessage.Contains("too short"))
                return "The new password is too short.";
            if (errorMessage.Contains("history"))
                return "The new password was used recently. Please choose a different password.";
            if (errorMessage.Contains("minimum password age"))
                return "You cannot change your password yet. Your organization requires a minimum time between password changes.";
                
            return errorMessage;
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error(string message)
        {
            // An absolute view path is given because the shared error view is outside this area's
            // view search locations.
            return View("/Views/Error/Error.cshtml", new ErrorViewModel
            {
                RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier,
                ErrorMessage = message
            });
        }
    }

    /// <summary>
    /// Carries the policy values to the view. Ages are fractional days, and PolicySource records
    /// which branch of GetPasswordPolicy filled the values, or that reading failed.
    /// </summary>
    public class PasswordPolicyInfo
    {
        public int MinLength { get; set; }
        public bool ComplexityEnabled { get; set; } = true;
        public int HistoryCount { get; set; }
        public double MinAgeDays { get; set; }
        public double MaxAgeDays { get; set; }
        public string PolicySource { get; set; }
    }

    /// <summary>
    /// Form model checked only by data annotations before any directory call. The directory applies
    /// its own policy during ChangePassword.
    /// </summary>
    public class ChangePasswordModel
    {
        [Required(ErrorMessage = "Current password is required.")]
        [DataType(DataType.Password)]
        [Display(Name = "Current Password")]
        public string CurrentPassword { get; set; }

        [Required(ErrorMessage = "New password is required.")]
        [DataType(DataType.Password)]
        [Display(Name = "New Password")]
        [MinLength(8, ErrorMessage = "Password must be at least 8 characters.")]
        public string NewPassword { get; set; }

        [Required(ErrorMessage = "Please confirm your new password.")]
        [DataType(DataType.Password)]
        [Display(Name = "Confirm New Password")]
        [Compare("NewPassword", ErrorMessage = "The new password and confirmation do not match.")]
        public string ConfirmPassword { get; set; }
    }
}
