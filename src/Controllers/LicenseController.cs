/*
 * Handles license activation: it shows the registration form, passes the submitted data to
 * LicenseHelper.ActivateLicense and shows a success page. Each action allows anonymous access, so
 * users redirected here for a missing or expired license can still reach it. Each rendered page
 * gets branding and trial text through SetTrialInfo.
 */
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;

namespace ADGroupManagerWeb.Controllers
{
    [Authorize(Roles = "ADGMAdmin, User")]
    public class LicenseController : Controller
    {
        private readonly LicenseHelper _licenseHelper;
        private readonly ILogger<LicenseController> _logger;
        private readonly SettingsHelper _settingsHelper;
        private readonly UITextService _uiTextService;
        /// <summary>
        /// Read once in the constructor and used only for the trial and expiry banner.
        /// </summary>
        private LicenseInfo LicenseInfo { get; set; }

        public LicenseController(LicenseHelper licenseHelper, ILogger<LicenseController> logger, SettingsHelper settingsHelper, UITextService uiTextService)
        {
            _licenseHelper = licenseHelper;
            _logger = logger;
            _settingsHelper = settingsHelper;
            LicenseInfo = _licenseHelper?.GetLicenseInfo();
            _uiTextService = uiTextService;
        }

        [AllowAnonymous]
        public IActionResult Register(bool? CalledFromAdminPanel)
        {
            var licenseRegisterData = new LicenseRegisterData();
            // The flag is copied only when the request supplies it; otherwise the model keeps its
            // default.
            if (CalledFromAdminPanel != null)
            {
                licenseRegisterData.CalledFromAdminPanel = CalledFromAdminPanel.Value;
            }
            SetTrialInfo();
            return View(licenseRegisterData);
        }

        [AllowAnonymous]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Register(LicenseRegisterData licenseRegisterData)
        {
            if (ModelState.IsValid)
            {
                bool success = false;
                try
                {
                    // Any exception from activation is logged and treated the same as a false
                    // result.
                    success = _licenseHelper.ActivateLicense(licenseRegisterData);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to activate license!");
                    success = false;
                }

                if (success)
                {
                    return Success(licenseRegisterData.CalledFromAdminPanel);
                }

                ModelState.AddModelError(string.Empty, "Activation failed, please contact support@software-vendor.example");
                // Calling the GET overload directly keeps this request's ModelState, so the added
                // error is shown. The view receives a new model carrying only
                // CalledFromAdminPanel.
                return Register(licenseRegisterData.CalledFromAdminPanel);
            }
            SetTrialInfo();
            return View();
        }

        [AllowAnonymous]
        public IActionResult Success(bool calledFromAdminPanel)
        {
            SetTrialInfo();
            // The success view gets the admin-panel flag through ViewData rather than a model.
            ViewData["CalledFromAdminPanel"] = calledFromAdminPanel;
            return View("Success");
        }

        /// <summary>
        /// Sets the same banner keys as GroupController's helper, except that it uses the large
        /// logo and sets no info text. Trial text again takes precedence over the expiry warning.
        /// </summary>
        private void SetTrialInfo()
        {
            ViewData["AppTitle"] = _uiTextService.GetText("branding.app_title");
            ViewData["Tagline"] = _uiTextService.GetText("branding.tagline");
            string bgColor = _uiTextService.GetText("branding.bg_color");
            if (!string.IsNullOrEmpty(bgColor))
            {
                ViewData["BGColor"] = "background-color: " + bgColor + " !important;";
            }
            ViewData["Footer"] = _uiTextService.GetText("branding.footer");
            ViewData["Logo"] = _uiTextService.GetText("branding.logo_big");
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
    }
}
