/*
 * Serves the self-service dashboard page. Index first calls CheckLicenseAndAuthentication, which
 * sends the user to license registration or to login when access must be blocked. Otherwise
 * SetTrialInfo fills ViewData with branding texts and a trial or expiry notice, and the view is
 * rendered. LicenseInfo is read once in the constructor, and every later check in the request uses
 * that snapshot. Error renders the shared error view with a request id.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Areas.SelfService.Controllers
{
    [Area("SelfService")]
    [Authorize]
    [ModuleRequired("SSP")]
    public class DashboardController : Controller
    {
        private readonly ILogger<DashboardController> _logger;
        private readonly Helpers.LicenseHelper _licenseHelper;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly Helpers.SettingsHelper _settingsHelper;
        private readonly Helpers.UITextService _uiTextService;
        /// <summary>
        /// Set in the constructor from LicenseHelper; both the access check and SetTrialInfo read
        /// this value rather than asking the helper again.
        /// </summary>
        public LicenseInfo LicenseInfo { get; set; }

        public DashboardController(ILogger<DashboardController> logger, 
            Helpers.LicenseHelper licenseHelper,
            IDataProtectionProvider dataProtectionProvider,
            Helpers.SettingsHelper settingsHelper,
            Helpers.UITextService uiTextService)
        {
            _logger = logger;
            _licenseHelper = licenseHelper;
            _dataProtectionProvider = dataProtectionProvider;
            _settingsHelper = settingsHelper;
            _uiTextService = uiTextService;

            LicenseInfo = _licenseHelper?.GetLicenseInfo();
        }

        /// <summary>
        /// Returns a redirect when the request must not continue, or null to let the caller go on,
        /// so callers must test for null. The license tests run before the session test, so an
        /// unlicensed install goes to registration even for a user whose session is valid.
        /// </summary>
        private IActionResult CheckLicenseAndAuthentication()
        {
            if (LicenseInfo.NoLicenseData)
            {
                return RedirectToAction("Register", "License", new { area = "", message = "" });
            }
            else if (LicenseInfo.TrialExpired)
            {
                return RedirectToAction("Register", "License", new { area = "", message = "" });
            }
            else if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
            {
                return RedirectToAction("Register", "License", new { area = "", message = "" });
            }

            // Login data is rebuilt from the user's claims with the data protection provider; a
            // null result is treated as an expired session.
            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                _logger.LogError("Failed to get current user login data");
                return RedirectToAction("Login", "User", new { area = "", addMessage = "Session expired! Please log in again." });
            }

            return null; // Continue to action method
        }

        /// <summary>
        /// Sets all the branding values the layout reads, not only trial data. TrialInfo is reset
        /// to empty first so the view always finds a value. A trial takes precedence, so at most
        /// one of the two notices is set.
        /// </summary>
        private void SetTrialInfo()
        {
            ViewData["AppTitle"] = _uiTextService.GetText("branding.app_title");
            ViewData["Tagline"] = _uiTextService.GetText("branding.tagline");
            var bgColor = _uiTextService.GetText("branding.bg_color");
            // Only set when a colour is configured; for example "#336699" becomes
            // "background-color: #336699 !important;".
            if (!string.IsNullOrEmpty(bgColor)) { ViewData["BGColor"] = $"background-color: {bgColor} !important;"; }
            ViewData["Footer"] = _uiTextService.GetText("branding.footer");
            ViewData["Logo"] = _uiTextService.GetText("branding.logo_small");
            ViewData["AllGroupsInfoText"] = _uiTextService.GetText("branding.info_text");
            ViewData["TrialInfo"] = string.Empty;

            if (LicenseInfo.IsTrial)
            {
                // The trial text is followed by a space and the trial end date in the server
                // culture's short date format.
                ViewData["TrialInfo"] = _uiTextService.GetText("msg.trial_expires") + " " + LicenseInfo.TrialEndDate.ToShortDateString();
            }
            else if (LicenseInfo.LicenseSoonToExpire)
            {
                // The end date is passed to the text lookup as an argument instead of being
                // appended.
                ViewData["LicenseSoonToExpire"] = _uiTextService.GetText("msg.license_soon_to_expire", LicenseInfo.LicenseEndDate.Date.ToShortDateString());
            }
        }

        public IActionResult Index()
        {
            var licenseCheck = CheckLicenseAndAuthentication();
            if (licenseCheck != null)
            {
                return licenseCheck;
            }

            SetTrialInfo();

            // The display name comes from the authenticated identity's Name.
            ViewData["UserDisplayName"] = User.Identity.Name;

            return View();
        }

        /// <summary>
        /// Caching is turned off so a stale error page is not served again.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error(string message)
        {
            // An absolute view path is used because the shared error view lives outside this area.
            // RequestId takes the current Activity id when one exists and otherwise the
            // connection's TraceIdentifier.
            return View("/Views/Error/Error.cshtml", new Models.ErrorViewModel
            {
                RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier,
                ErrorMessage = message
            });
        }
    }
}
