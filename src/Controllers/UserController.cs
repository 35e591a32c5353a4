/*
 * Handles sign-in and sign-out against an Active Directory domain, either through Windows
 * authentication or through a login form that checks the user's credentials against the domain.
 * Login and AuthenticateAsync both first send the user to license registration when the license
 * snapshot taken in the constructor requires it. A form login then finds the user, rejects
 * disabled accounts, decides admin status, applies OU limits to non-admins and issues a cookie
 * with claims. After sign-in, admins go to Admin/Settings and everyone else to Group/List.
 * GetDomainInfo and SetTrialInfo prepare the domain field and branding data each time the login
 * view is rendered.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ADGroupManagerWeb.Controllers;

public class UserController : Controller
{
    private readonly ILogger                   _logger;
    private readonly IConfiguration            _configuration;
    private readonly LicenseHelper             _licenseHelper;
    private readonly IDataProtectionProvider   _dataProtectionProvider;
    private readonly SettingsHelper            _settingsHelper;
    private readonly IHostEnvironment          _hostEnvironment;
    private readonly UITextService _uiTextService;

    /// <summary>
    /// Read once in the constructor, so every license check and trial banner in a request uses the
    /// same snapshot.
    /// </summary>
    private LicenseInfo LicenseInfo { get; set; }

    public UserController(ILogger<UserController> logger,
                          IConfiguration configuration,
                          LicenseHelper licenseHelper,
                          IDataProtectionProvider dataProtectionProvider,
                          SettingsHelper settingsHelper,
                          IHostEnvironment hostEnvironment,
                          UITextService uiTextService)
    {
        _logger                = logger;
        _configuration         = configuration;
        _licenseHelper         = licenseHelper;
        _dataProtectionProvider = dataProtectionProvider;
        _settingsHelper        = settingsHelper;
        _hostEnvironment       = hostEnvironment;
        _uiTextService         = uiTextService;
        LicenseInfo            = _licenseHelper?.GetLicenseInfo();
    }

    [AllowAnonymous]
    public IActionResult AccessDenied()
    {
        // The request id comes from the current diagnostic Activity when there is one, otherwise
        // from the HTTP trace identifier.
        return View("Error", new ErrorViewModel
        {
            RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier,
            ErrorMessage = "Access Denied. You do not have permission to access this resource."
        });
    }

    [AllowAnonymous]
    public IActionResult Login(string addMessage = null, string errorMessage = null)
    {
        // Three license states send the user to registration: no license data, an expired trial,
        // or a valid license that is not active.
        if (LicenseInfo.NoLicenseData) return RedirectToAction("Register", "License");
        if (LicenseInfo.TrialExpired)  return RedirectToAction("Register", "License");
        if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive) return RedirectToAction("Register", "License");

        // Windows authentication — auto-redirect if already authenticated
        var authMethod = _configuration["Authentication"];
        // The setting is compared in lower case, so "Windows" and "WINDOWS" both choose this
        // branch; any other value, or no value, falls through to the form login.
        if (authMethod?.ToLower() == "windows")
        {
            if (User.Identity.IsAuthenticated)
            {
                if (!User.IsInRole("ADGMAdmin"))
                    return RedirectToAction("List", "Group");
                return RedirectToAction("Settings", "Admin");
            }
            // Windows auth failed / not configured
            return View("Error", new ErrorViewModel
            {
                RequestId   = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier,
                ErrorMessage = "Windows Authentication failed. Please contact your administrator."
            });
        }

        SetTrialInfo();

        // LogoutAsync passes its message here through the addMessage route value.
        if (!string.IsNullOrEmpty(addMessage))   ViewData["addMessage"] = addMessage;
        if (!string.IsNullOrEmpty(errorMessage)) ModelState.AddModelError(string.Empty, errorMessage);

        var data      = new LoginData();
        var domainInfo = GetDomainInfo();
        data.DomainName            = domainInfo.DomainName;
        data.CanUserEditDomainName = domainInfo.CanEditDomainName;
        // On failure the form is still shown, with a null domain name and editing left enabled,
        // since DomainInfo defaults CanEditDomainName to true.
        if (domainInfo.Failed)
            ModelState.AddModelError(string.Empty, "Error preparing authorization form: " + domainInfo.ErrorMessage);

        return View("Login", data);
    }

    [AllowAnonymous]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AuthenticateAsync(LoginData loginData)
    {
        if (LicenseInfo.NoLicenseData) return RedirectToAction("Register", "License");
        if (LicenseInfo.TrialExpired)  return RedirectToAction("Register", "License");
        if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive) return RedirectToAction("Register", "License");

        _logger.LogDebug("Starting forms authentication");

        // An invalid post rebuilds the domain fields from settings and shows the form again
        // without contacting the domain.
        if (!ModelState.IsValid || loginData is null)
        {
            SetTrialInfo();
            var info = GetDomainInfo();
            loginData ??= new LoginData();
            loginData.CanUserEditDomainName = info.CanEditDomainName;
            loginData.DomainName            = info.DomainName;
            return View("Login", loginData);
        }

        var domainInfo  = GetDomainInfo();
        // The domain typed by the user is only used when settings allow editing; otherwise the
        // configured or discovered domain is used.
        string domainName = domainInfo.CanEditDomainName ? loginData.DomainName : domainInfo.DomainName;
        loginData.CanUserEditDomainName = domainInfo.CanEditDomainName;
        // The form's domain is reset to the resolved default, so a redisplayed form shows that
        // value and not what the user typed.
        loginData.DomainName            = domainInfo.DomainName;

        try
        {
            // The context binds with the submitted credentials, and errors from binding or from
            // the lookup below are handled by the catch block, which shows the generic
            // authentication-failed message.
            using var ctx  = new PrincipalContext(ContextType.Domain, domainName, loginData.UserName, loginData.Password);
            using var user = UserPrincipal.FindByIdentity(ctx, loginData.UserName);

            // Enabled is nullable, and GetValueOrDefault turns an unknown state into false, so
            // such an account is refused like a disabled one.
            if (user is null || !user.Enabled.GetValueOrDefault())
            {
                ModelState.AddModelError(string.Empty, _uiTextService.GetText("login.msg_invalid_credentials"));
                SetTrialInfo();
                return View("Login", loginData);
            }

            // Admin status is decided before the OU check because admins skip OU restrictions.
            bool isAdmin = IsAdminUser(user, ctx);

            // OU restriction check (skip for admins)
            if (!isAdmin)
            {
                _logger.LogDebug("User is not admin, now check OU restrictions");

                var allowedOUs = _configuration.GetSection("AllowedOUs").Get<string[]>() ?? Array.Empty<string>();
                // An empty list, or one containing "*", means no OU restriction.
                if (allowedOUs is { Length: > 0 } && !allowedOUs.Contains("*"))
                {
                    var userDN = user.DistinguishedName;
                    _logger.LogDebug("Check OU restrictions for user {Username} DN: {DistinguishedName}", user.SamAccountName, userDN);

                    // A user whose distinguished name is empty is not checked and goes on to
                    // sign-in.
                    if (!string.IsNullOrEmpty(userDN) && !IsUserInAllowedOU(userDN, allowedOUs))
                    {
                        _logger.LogWarning("User " + user.SamAccountName + " not in allowed OU. Access denied.");
                        ModelState.AddModelError(string.Empty, _uiTextService.GetText("login.msg_access_denied"));
                        SetTrialInfo();
                        return View("Login", loginData);
                    }
                }
                else
                {
                    _logger.LogDebug("No OU restrictions for user {Username}", user.SamAccountName);
                }
            }

            // Build claims
            var protector = _dataProtectionProvider.CreateProtector("ADGMWebSessionKey");
            // The domain, user name and password are encrypted with the "ADGMWebSessionKey"
            // protector, so only a protector created with the same purpose string can read them
            // back. UserID is a fresh GUID on every sign-in.
            var claims    = new List<Claim>
            {
                new("UserID",                     Guid.NewGuid().ToString()),
                new("UserID2",                    protector.Protect(domainName)),
                new("UserID3",                    protector.Protect(loginData.UserName)),
                new("UserID4",                    protector.Protect(loginData.Password)),
                new(ClaimTypes.WindowsAccountName, user.SamAccountName),
                new(ClaimTypes.Sid,                user.Sid.Value),
            };

            // Display name: use DisplayName if set, otherwise fall back to Name.
            if (!string.IsNullOrWhiteSpace(user.DisplayName))
                claims.Add(new Claim(ClaimTypes.Name, user.DisplayName));
            else
                claims.Add(new Claim(ClaimTypes.Name, user.Name));

            // Role: "ADGMAdmin" for admin users, "User" for everyone else.
            claims.Add(new Claim(ClaimTypes.Role,
                isAdmin ? "ADGMAdmin" : "User"));

            var identity  = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new ClaimsPrincipal(identity);

            // The cookie is not persistent and expires a fixed time after sign-in, taken from
            // InactiveSessionTimeoutInMinutes with a default of 60; a value of 30 gives an expiry
            // 30 minutes from now.
            await HttpContext.SignInAsync(principal,
                new AuthenticationProperties
                {
                    IsPersistent = false,
                    ExpiresUtc   = DateTimeOffset.UtcNow.AddMinutes(
                        _configuration.GetValue<int>("AppSettings:InactiveSessionTimeoutInMinutes", 60))
                });

            // Route based on role
            return principal.IsInRole("ADGMAdmin")
                ? RedirectToAction("Settings", "Admin")
                : RedirectToAction("List", "Group");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Authentication failed for user {Username} in domain {Domain}", loginData.UserName, domainName);
            ModelState.AddModelError(string.Empty, _uiTextService.GetText("login.msg_auth_failed"));
            SetTrialInfo();
            return View("Login", loginData);
        }
    }

    // ── OU check ──────────────────────────────────────────────────────────────

    private bool IsUserInAllowedOU(string userDN, string[] allowedOUs)
    {
        // Matching is case-insensitive because both the user's DN and each allowed entry are
        // lowercased. Any trailing run of DN components may match. For
        // "CN=User1,OU=Sales,DC=corp,DC=local" the candidates are the full DN,
        // "ou=sales,dc=corp,dc=local", "dc=corp,dc=local" and "dc=local". An allowed entry
        // "OU=Sales,DC=corp,DC=local" therefore matches at the second step. Entries are compared
        // exactly, so spaces after commas in a configured entry prevent a match.
        userDN = userDN.ToLowerInvariant();
        foreach (var ou in allowedOUs)
        {
            var ouLower  = ou.ToLowerInvariant();
            var userOUs  = userDN.Split(',');
            for (var i = 0; i < userOUs.Length; i++)
            {
                var currentOU = string.Join(",", userOUs.Skip(i));
                if (currentOU == ouLower) return true;
            }
        }
        return false;
    }

    private bool IsAdminUser(UserPrincipal user, PrincipalContext ctx)
    {
        try
        {
            // Settings are bound fresh on each call from the "Administration" section; if that
            // section is missing, both lists stay null and the user is not an admin.
            var adminSettings = new AdministrationSettings();
            _configuration?.GetSection("Administration")?.Bind(adminSettings);

            // Username check
            if (adminSettings.AdminUsers?.Any(u =>
                    user.SamAccountName.Equals(u, StringComparison.OrdinalIgnoreCase)) == true)
                return true;

            // Group-member check
            return adminSettings.AdminGroups?.Any(g =>
            {
                // An error on one group is logged and counts as not a member, so the remaining
                // groups are still checked.
                try   { return user.IsMemberOf(ctx, IdentityType.Name, g); }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error checking group membership for {group}", g);
                    return false;
                }
            }) == true;
        }
        catch (Exception ex)
        {
            // Any other error makes the user a non-admin rather than failing the login.
            _logger.LogError(ex, "Error checking admin status for user {Username}", user.SamAccountName);
            return false;
        }
    }

    public async Task<IActionResult> LogoutAsync(string addMessage = null)
    {
        var authMethod = _configuration["Authentication"];
        // Under Windows authentication there is no cookie session to end, so the user is sent back
        // to the group list.
        if (authMethod?.ToLower() == "windows")
            return RedirectToAction("List", "Group");

        // Signs out of the default authentication scheme, then redirects to Login, which shows the
        // message.
        await HttpContext.SignOutAsync();
        var message = addMessage ?? _uiTextService.GetText("login.logout_success");
        return RedirectToAction("Login", new { addMessage = message });
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Holds domain information resolved from settings or the connected domain server.</summary>
    private class DomainInfo
    {
        public string DomainName          { get; set; }
        public bool   CanEditDomainName   { get; set; } = true;
        public bool   Failed              { get; set; }
        public string ErrorMessage        { get; set; }
    }

    /// <summary>
    /// When no default domain is configured, a context for the machine's own domain is opened and
    /// its connected server name is used as the domain name. The context is only created in that
    /// case, and the using declaration accepts the null otherwise.
    /// </summary>
    private DomainInfo GetDomainInfo()
    {
        var result = new DomainInfo();
        try
        {
            var settings = _settingsHelper.CommonSettings;
            var domainName     = settings.DefaultDomainName;
            using var context  = string.IsNullOrEmpty(domainName) ? new PrincipalContext(ContextType.Domain) : null;
            result.DomainName  = context is null ? domainName : context.ConnectedServer;
            result.CanEditDomainName = _settingsHelper.CommonSettings.CanUserChangeDomainName;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get domain information");
            result.Failed       = true;
            // The exception message is later shown on the login form by Login.
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    private void SetTrialInfo()
    {
        // Fills the branding values that the login view reads. It is called on every path that
        // renders the login view.
        ViewData["AppTitle"] = _uiTextService.GetText("branding.app_title");
        ViewData["Tagline"]  = _uiTextService.GetText("branding.tagline");

        var bgColor = _uiTextService.GetText("branding.bg_color");
        if (!string.IsNullOrEmpty(bgColor))
            ViewData["BGColor"] = $"background-color: {bgColor} !important;";

        ViewData["Footer"] = _uiTextService.GetText("branding.footer");
        ViewData["Logo"]   = _uiTextService.GetText("branding.logo_big");
        // Reset on every call so a non-trial license shows an empty trial banner.
        ViewData["TrialInfo"] = string.Empty;

        // The trial message takes precedence; the license-expiry warning is only set when the
        // license is not a trial.
        if (LicenseInfo.IsTrial)
            ViewData["TrialInfo"] = _uiTextService.GetText("msg.trial_expires") + " " + LicenseInfo.TrialEndDate.ToShortDateString();
        else if (LicenseInfo.LicenseSoonToExpire)
            ViewData["LicenseSoonToExpire"] = _uiTextService.GetText("msg.license_soon_to_expire", LicenseInfo.LicenseEndDate.Date.ToShortDateString());
    }
}
