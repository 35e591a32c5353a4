/*
 * Shows the signed-in user's own directory profile in the self-service area. Index first passes
 * the license and session gate and honours the profile-view setting. It then opens a domain
 * context, either with the credentials stored at login or with the process's own identity. It
 * copies a fixed set of user attributes into a label-to-value dictionary for the view. An audit
 * record is written only after a successful read.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Areas.SelfService.Controllers
{
    [Area("SelfService")]
    [Authorize]
    [ModuleRequired("SSP")]
    public class ProfileController : Controller
    {
        private readonly ILogger<ProfileController> _logger;
        private readonly LicenseHelper _licenseHelper;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly SettingsHelper _settingsHelper;
        private readonly UITextService _uiTextService;
        private readonly SQLiteDBContext _dBContext;

        public LicenseInfo LicenseInfo { get; set; }

        public ProfileController(
            ILogger<ProfileController> logger, LicenseHelper licenseHelper, IDataProtectionProvider dataProtectionProvider, SettingsHelper settingsHelper, UITextService uiTextService, SQLiteDBContext dBContext)
        {
            _logger = logger;
            _licenseHelper = licenseHelper;
            _dataProtectionProvider = dataProtectionProvider;
            _settingsHelper = settingsHelper;
            _uiTextService = uiTextService;
            _dBContext = dBContext;
            LicenseInfo = _licenseHelper?.GetLicenseInfo();
        }

        /// <summary>
        /// A null result means "carry on". Any non-null result is a redirect the caller must return
        /// at once. License problems are checked before the session, so an unlicensed install goes
        /// to registration even for a valid login.
        /// </summary>
        private IActionResult CheckLicenseAndAuthentication()
        {
            if (LicenseInfo.NoLicenseData)
            {
                return RedirectToAction("Register", "License", new { area = "" });
            }
            else if (LicenseInfo.TrialExpired)
            {
                return RedirectToAction("Register", "License", new { area = "" });
            }
            else if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
            {
                return RedirectToAction("Register", "License", new { area = "" });
            }

            // This only confirms that login data can be read. Index reads it again itself.
            var currentLoginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (currentLoginData == null)
            {
                _logger.LogError("Failed to get current user login data");
                return RedirectToAction("Login", "User", new { area = "", addMessage = "Session expired! Please log in again." });
            }

            return null;
        }

        /// <summary>
        /// Adds trial or expiry notices to the branding. TrialInfo is reset to empty first so the
        /// view always gets a string. The expiry notice is set only when the install is not a
        /// trial.
        /// </summary>
        private void SetTrialInfo()
        {
            ViewData["AppTitle"] = _uiTextService.GetText("branding.app_title");
            ViewData["Tagline"] = _uiTextService.GetText("branding.tagline");
            var bgColor = _uiTextService.GetText("branding.bg_color");
            if (!string.IsNullOrEmpty(bgColor))
                ViewData["BGColor"] = "background-color: " + bgColor + " !important;";
            ViewData["Footer"] = _uiTextService.GetText("branding.footer");
            ViewData["Logo"] = _uiTextService.GetText("branding.logo_small");
            ViewData["AllGroupsInfoText"] = _uiTextService.GetText("branding.info_text");
            ViewData["TrialInfo"] = string.Empty;

            if (LicenseInfo.IsTrial)
            {
                ViewData["TrialInfo"] = _uiTextService.GetText("msg.trial_expires") + " " + LicenseInfo.TrialEndDate.ToShortDateString();
            }
            else if (LicenseInfo.LicenseSoonToExpire)
            {
                ViewData["LicenseSoonToExpire"] = _uiTextService.GetText("msg.license_soon_to_expire", LicenseInfo.LicenseEndDate.Date.ToShortDateString());
            }
        }

        public IActionResult Index()
        {
            IActionResult result = CheckLicenseAndAuthentication();
            if (result != null) return result;

            var ss = _settingsHelper.SelfServiceSettings;
            // When profile viewing is disabled, users are sent to the self-service dashboard
            // instead of being shown an error.
            if (!ss.AllowProfileView)
            {
                return RedirectToAction("Index", "Dashboard", new { area = "SelfService" });
            }

            SetTrialInfo();

            var userProfile = new Dictionary<string, string>();
            var currentLoginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);

            try
            {
                using (var context = GetPrincipalContext(currentLoginData))
                {
                    // The lookup is by sAMAccountName only, taken from the login data, not by UPN.
                    using var userPrincipal = UserPrincipalEx.FindByIdentity(context, IdentityType.SamAccountName, currentLoginData.UserSamAccountName);
                    if (userPrincipal != null)
                    {
                        // The labels double as display text. Attributes that are unset in the
                        // directory come through as null values.
                        userProfile["Display Name"] = userPrincipal.DisplayName;
                        userProfile["Username"] = userPrincipal.SamAccountName;
                        userProfile["Email"] = userPrincipal.EmailAddress;
                        userProfile["First Name"] = userPrincipal.GivenName;
                        userProfile["Last Name"] = userPrincipal.Surname;
                        userProfile["Job Title"] = userPrincipal.JobTitle;
                        userProfile["Department"] = userPrincipal.Department;
                        userProfile["Company"] = userPrincipal.Company;
                        userProfile["Office"] = userPrincipal.Office;
                        userProfile["Division"] = userPrincipal.Division;
                        userProfile["Employee ID"] = userPrincipal.EmployeeId;
                        userProfile["Employee Number"] = userPrincipal.EmployeeNumber;
                        userProfile["Telephone"] = userPrincipal.VoiceTelephoneNumber;
                        userProfile["Description"] = userPrincipal.Description;
                    }
                    else
                    {
                        _logger.LogError("Failed to find user principal for " + currentLoginData.UserSamAccountName);
                        // The not-found path returns before the audit block, so it writes no audit
                        // record.
                        return Error("Unable to load your profile. Please contact your administrator.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read user profile from Active Directory");
                // Any bind or lookup failure shows its exception text on the error page.
                return Error("Error reading profile: " + ex.Message);
            }

            if (_settingsHelper.CommonSettings.IsLoggingEnabled)
            {
                // DisplayName here is the signed-in identity's name, while Username is the login
                // data's sAMAccountName. The time is stored as local-time ticks.
                _dBContext.SelfServiceAuditLogs.Add(new SelfServiceAuditLog()
                {
                    Username = currentLoginData.UserSamAccountName,
                    DisplayName = User.Identity.Name,
                    ActionType = "Profile View",
                    Details = "",
                    IPAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                    DateInt = DateTime.Now.Ticks
                });
                _dBContext.SaveChanges();
            }

            return View(userProfile);
        }

        private PrincipalContext GetPrincipalContext(LoginData loginData)
        {
            // Stored login credentials are used unless the login chose current-user
            // authentication. In that case the context uses the machine's domain and the identity
            // the process runs under.
            if (!loginData.UseCurrentUserAuth)
            {
                return new PrincipalContext(ContextType.Domain, loginData.DomainName, loginData.UserName, loginData.Password);
            }
            else
            {
                return new PrincipalContext(ContextType.Domain);
            }
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error(string message)
        {
            // This controller uses /Views/Error/Error.cshtml, a different view from the password
            // reset flow.
            return View("/Views/Error/Error.cshtml", new ErrorViewModel { RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier, ErrorMessage = message });
        }
    }
}
