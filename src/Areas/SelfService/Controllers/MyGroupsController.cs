/*
 * Lists the Active Directory groups the signed-in user belongs to. Index passes the same license
 * and session gate as the dashboard and sets branding data. It then opens a PrincipalContext,
 * finds the user by sAMAccountName and reads each group plus extra attributes from its
 * DirectoryEntry. The list is sorted by name, an audit row is written to SQLite when logging is
 * enabled, and the list is passed to the view. A failure to find the account, or any AD error,
 * goes to Error with a message. UserGroupInfo is the per-group view model.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using ADGroupManagerWeb.Controllers.Api;
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;

namespace ADGroupManagerWeb.Areas.SelfService.Controllers
{
    [Area("SelfService")]
    [Authorize]
    [ModuleRequired("SSP")]
    public class MyGroupsController : Controller
    {
        private readonly ILogger<MyGroupsController> _logger;
        private readonly Helpers.LicenseHelper _licenseHelper;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly Helpers.SettingsHelper _settingsHelper;
        private readonly Helpers.UITextService _uiTextService;
        /// <summary>
        /// Used only to write self-service audit rows in Index.
        /// </summary>
        private readonly Helpers.SQLiteDBContext _dBContext;

        /// <summary>
        /// Filled once in the constructor; the gate and the trial notice both read this value.
        /// </summary>
        public LicenseInfo LicenseInfo { get; set; }

        public MyGroupsController(ILogger<MyGroupsController> logger,
            Helpers.LicenseHelper licenseHelper,
            IDataProtectionProvider dataProtectionProvider,
            Helpers.SettingsHelper settingsHelper,
            Helpers.UITextService uiTextService,
            Helpers.SQLiteDBContext dBContext)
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
        /// Returns a redirect result when the request must stop, or null to continue. License
        /// states are tested first, then whether login data can be read from the user's claims.
        /// </summary>
        private IActionResult CheckLicenseAndAuthentication()
        {
            if (LicenseInfo.NoLicenseData) { return RedirectToAction("Register", "License", new { area = "", message = "" }); }
            if (LicenseInfo.TrialExpired) { return RedirectToAction("Register", "License", new { area = "", message = "" }); }
            if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive) { return RedirectToAction("Register", "License", new { area = "", message = "" }); }
            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                _logger.LogError("Failed to get current user login data");
                return RedirectToAction("Login", "User", new { area = "", addMessage = "Session expired! Please log in again." });
            }
            return null;
        }

        /// <summary>
        /// Puts branding texts and at most one license notice into ViewData; a trial notice wins
        /// over the soon-to-expire notice.
        /// </summary>
        private void SetTrialInfo()
        {
            ViewData["AppTitle"] = _uiTextService.GetText("branding.app_title");
            ViewData["Tagline"] = _uiTextService.GetText("branding.tagline");
            var bgColor = _uiTextService.GetText("branding.bg_color");
            if (!string.IsNullOrEmpty(bgColor)) { ViewData["BGColor"] = $"background-color: {bgColor} !important;"; }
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
            var licenseCheck = CheckLicenseAndAuthentication();
            if (licenseCheck != null)
            {
                return licenseCheck;
            }

            SetTrialInfo();

            // Get current user's login data
            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);

            // Read AD for actual user's groups
            List<UserGroupInfo> userGroups = new List<UserGroupInfo>();

            // The outer try turns any failure while opening the context, finding the user or
            // enumerating groups into the Error view.
            try
            {
                // The context stays open until every group has been read and disposed inside this
                // block.
                using (var context = GetPrincipalContext(loginData))
                {
                    // The lookup uses the sAMAccountName from the login data; a null result means
                    // no matching account and leads to Error.
                    using var userPrincipal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, loginData.UserSamAccountName);
                    if (userPrincipal != null)
                    {
                        // The search result is disposed by the using declaration when the if block
                        // ends.
                        using var groups = userPrincipal.GetGroups();

                        foreach (var group in groups)
                        {
                            // A failure on one group is logged and that group still appears with
                            // basic fields, so one unreadable group does not fail the whole page.
                            try
                            {
                                var groupInfo = new UserGroupInfo
                                {
                                    Name = group.Name,
                                    Description = group.Description,
                                    DistinguishedName = group.DistinguishedName
                                };

                                // Get additional details from underlying DirectoryEntry
                                var groupEntry = (DirectoryEntry)group.GetUnderlyingObject();

                                // Get group type
                                if (groupEntry.Properties.Contains("groupType"))
                                {
                                    // groupType is a signed 32-bit bit field. For example, a
                                    // global security group is 0x80000002 (-2147483646). Decoding
                                    // it into type and scope is left to ManagerController's static
                                    // helpers.
                                    int groupTypeValue = (int)groupEntry.Properties["groupType"].Value;
                                    groupInfo.GroupType = ManagerController.GetGroupType(groupTypeValue);
                                    groupInfo.GroupScope = ManagerController.GetGroupScope(groupTypeValue);
                                }

                                // Get email
                                if (groupEntry.Properties.Contains("mail"))
                                {
                                    // Convert.ToString returns an empty string rather than null
                                    // when the value is null.
                                    groupInfo.Email = Convert.ToString(groupEntry.Properties["mail"].Value);
                                }

                                // Get managed by
                                if (groupEntry.Properties.Contains("managedBy"))
                                {
                                    // managedBy holds the manager's distinguished name, which
                                    // ADHelper.ProcessDN converts before display.
                                    groupInfo.ManagedBy = ADHelper.ProcessDN(Convert.ToString(groupEntry.Properties["managedBy"].Value));
                                }

                                userGroups.Add(groupInfo);
                            }
                            catch (Exception ex)
                            {
                                // The fallback entry leaves GroupType, GroupScope, Email and
                                // ManagedBy null.
                                _logger.LogWarning(ex, $"Failed to read details for group: {group.Name}");

                                // Add basic info even if detail reading fails
                                userGroups.Add(new UserGroupInfo
                                {
                                    Name = group.Name,
                                    Description = group.Description,
                                    DistinguishedName = group.DistinguishedName
                                });
                            }
                            // Each group is disposed after its details are read, whether or not
                            // the read succeeded.
                            group.Dispose();
                        }

                        // Sort groups by name
                        userGroups = userGroups.OrderBy(g => g.Name).ToList();
                    }
                    else
                    {
                        // Returning here still disposes the principal and the context through the
                        // using blocks.
                        _logger.LogError($"User principal not found for {loginData.UserSamAccountName}");
                        return Error("Unable to find your account. Please contact your administrator.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read user group memberships from Active Directory");
                // The exception's message is shown to the user as part of the error text.
                return Error("Error reading group memberships: " + ex.Message);
            }

            // Log view access
            if (_settingsHelper.CommonSettings.IsLoggingEnabled)
            {
                // A row is written only when logging is enabled. Details records the count, for
                // example "12 groups", and DateInt holds local-time ticks from DateTime.Now.
                _dBContext.SelfServiceAuditLogs.Add(new SelfServiceAuditLog
                {
                    Username = loginData.UserSamAccountName,
                    DisplayName = User.Identity.Name,
                    ActionType = "Groups View",
                    Details = $"{userGroups.Count} groups",
                    IPAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                    DateInt = DateTime.Now.Ticks
                });
                // This is outside the try above, so a database exception here leaves the action
                // instead of rendering the Error view.
                _dBContext.SaveChanges();
            }

            // The model is the name-sorted list; it is empty when the user has no groups.
            return View(userGroups);
        }

        private string GetGroupScope(int groupTypeValue)
        {
            int scopeBits = groupTypeValue & 0x7FFFFFFF;
            return scopeBits switch
            {
                0x00000001 => "Builtin",
                0x00000002 => "Global",
                0x00000004 => "Domain Local",
                0x00000008 => "Universal",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// With stored credentials, the context binds to the named domain as that user. Otherwise
        /// it uses the domain and credentials of the process's own security context.
        /// </summary>
        private PrincipalContext GetPrincipalContext(LoginData loginData)
        {
            if (!loginData.UseCurrentUserAuth)
            {
                return new PrincipalContext(ContextType.Domain, loginData.DomainName, loginData.UserName, loginData.Password);
            }
            else
            {
                return new PrincipalContext(ContextType.Domain);
            }
        }

        private List<UserGroupInfo> GetDemoGroups()
        {
            return new List<UserGroupInfo>
            {
                new UserGroupInfo { Name = "IT-Support-Team", Description = "IT Support staff members", GroupType = "Security", GroupScope = "Global", ManagedBy = "John Smith", Email = "it.support@demo-company.example" },
                new UserGroupInfo { Name = "All-Staff", Description = "Company-wide distribution list", GroupType = "Distribution", GroupScope = "Universal", ManagedBy = "Emma Davis", Email = "all-staff@demo-company.example" },
                new UserGroupInfo { Name = "VPN-Access", Description = "Users authorized for VPN access", GroupType = "Security", GroupScope = "Domain Local", ManagedBy = "John Smith" },
                new UserGroupInfo { Name = "Project-Phoenix", Description = "Cloud Migration Initiative team", GroupType = "Security", GroupScope = "Global", ManagedBy = "David Wilson", Email = "phoenix.team@demo-company.example" },
                new UserGroupInfo { Name = "SharePoint-Users", Description = "SharePoint access for all licensed users", GroupType = "Security", GroupScope = "Domain Local", ManagedBy = "Alice Cooper" },
                new UserGroupInfo { Name = "Development-Team", Description = "Software development department", GroupType = "Security", GroupScope = "Global", ManagedBy = "Sarah Johnson", Email = "dev@demo-company.example" },
                new UserGroupInfo { Name = "Office365-E3-License", Description = "Users assigned Office 365 E3 license", GroupType = "Security", GroupScope = "Universal" },
                new UserGroupInfo { Name = "Domain Users", Description = "All domain users", GroupType = "Security", GroupScope = "Global" }
            };
        }

        /// <summary>
        /// Caching is turned off so a stale error page is not served again.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error(string message)
        {
            return View("/Views/Error/Error.cshtml", new Models.ErrorViewModel
            {
                RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier,
                ErrorMessage = message
            });
        }
    }

    // Simple view model for groups
    public class UserGroupInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string DistinguishedName { get; set; }
        /// <summary>
        /// Null when the groupType attribute is missing or the detail read failed.
        /// </summary>
        public string GroupType { get; set; }
        public string GroupScope { get; set; }
        /// <summary>
        /// Holds the text produced by ADHelper.ProcessDN, not the raw distinguished name.
        /// </summary>
        public string ManagedBy { get; set; }
        public string Email { get; set; }
    }
}
