/*
 * Serves the group pages: the managed-group list, a group's members, the add-members form for one
 * or several groups, edit dialogs for grid rows, and the group discovery page. The list, member,
 * add and discovery actions first run the license and session check. They then fill branding and
 * trial text into ViewData through SetTrialInfo before building their view model. Group names are
 * resolved in Active Directory through a PrincipalContext built from the current user's login
 * data, using either the process identity or the explicit credentials it holds. Grid field
 * definitions come from the SQLite Fields table, filtered by FieldType "Member" or "Group".
 */
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using ADGroupManagerWeb.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Logging;
using Syncfusion.EJ2.Base;
using Microsoft.Extensions.Configuration;

namespace ADGroupManagerWeb.Controllers
{
    [Authorize]
    public class GroupController : Controller
    {
        private readonly ILogger<GroupController> _logger;
        private readonly LicenseHelper _licenseHelper;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly SQLiteDBContext _dBContext;
        private readonly SettingsHelper _settingsHelper;
        private readonly UITextService _uiTextService;
        private readonly IConfiguration _configuration;
        public LicenseInfo LicenseInfo { get; set; }

        // Helper method to get PrincipalContext when using impersonated credentials
        private PrincipalContext GetPrincipalContext(LoginData loginData)
        {
            // With UseCurrentUserAuth the context is built without a domain name or credentials,
            // so it binds as the identity the web process runs under. Otherwise DomainName,
            // UserName and Password are passed as they are. Callers own the returned context and
            // dispose of it with a using block.
            if (loginData.UseCurrentUserAuth)
            {
                // Use Windows Integrated Authentication
                return new PrincipalContext(ContextType.Domain);
            }
            else
            {
                // Use explicit credentials
                return new PrincipalContext(
                    ContextType.Domain,
                    loginData.DomainName,
                    loginData.UserName,
                    loginData.Password
                );
            }
        }

        public GroupController(
            ILogger<GroupController> logger,
            LicenseHelper licenseHelper,
            IDataProtectionProvider dataProtectionProvider,
            SQLiteDBContext dBContext,
            SettingsHelper settingsHelper,
            UITextService uiTextService,
            IConfiguration configuration)
        {
            _logger = logger;
            _licenseHelper = licenseHelper;
            _dataProtectionProvider = dataProtectionProvider;
            _dBContext = dBContext;
            _settingsHelper = settingsHelper;
            _uiTextService = uiTextService;
            _configuration = configuration;
            // License data is loaded once when the controller is constructed, so all checks and
            // banner text in one request use the same snapshot.
            LicenseInfo = _licenseHelper?.GetLicenseInfo();
        }

        /// <summary>
        /// Returns a redirect when the request must not proceed, or null when license and session
        /// are fine; callers return any non-null result directly. All three license checks send the
        /// user to License/Register, and the third fires only for a license that is valid but not
        /// active.
        /// </summary>
        private IActionResult CheckLicenseAndAuthentication()
        {
            //redirect if no license data exists
            if (LicenseInfo.NoLicenseData)
                return RedirectToAction("Register", "License");

            //redirect if trial expired
            if (LicenseInfo.TrialExpired)
                return RedirectToAction("Register", "License");

            //redirect if license is not valid
            if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
                return RedirectToAction("Register", "License");

            // When no login data can be obtained for the current user, the user is sent back to
            // login with a session-expired message. The actions below rely on this and use
            // loginData without their own null checks.
            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                _logger.LogError("Failed to get current user login data");
                return RedirectToAction("Login", "User", new { addMessage = "Session expired! Please log in again." });
            }

            return null; // No error, proceed
        }

        /// <summary>
        /// Renders the add-members form for one group whose DN arrives URL-encoded. The model is
        /// built with a placeholder name before AD is contacted. The name is replaced only when the
        /// group binds, and a group that cannot be found even with the escaped DN produces the
        /// Error view instead of the form.
        /// </summary>
        public IActionResult AddMembers(string dn)
        {
            var authCheck = CheckLicenseAndAuthentication();
            if (authCheck != null) return authCheck;

            SetTrialInfo();
            // URL-decoding runs before HTML-decoding, so "%26amp%3B" becomes "&amp;" and then "&".
            // Reversing the order would leave "&amp;" in the DN.
            var decodedDn = WebUtility.HtmlDecode(WebUtility.UrlDecode(dn));

            // Same call that already returned non-null in the check above for this request.
            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);

            // Pre-populate GroupName with a placeholder (will be updated with actual name if binding succeeds)
            var model = new AddMembersViewModel(_settingsHelper)
            {
                Fields = _dBContext.Fields.Where(x => x.FieldType == "Member").ToList(),
                GroupDN = decodedDn,
                GroupName = "[Unable To Get Name]",
            };

            // Try to bind to AD group and retrieve the group name
            try
            {
                using (var principalContext = GetPrincipalContext(loginData))
                {
                    // FindByIdentity returns null for a DN that matches no group, while connection
                    // or credential failures throw and land in the catch block.
                    var group = GroupPrincipal.FindByIdentity(principalContext, IdentityType.DistinguishedName, decodedDn);
                    if (group != null)
                    {
                        model.GroupName = group.Name;
                    }
                    else
                    {
                        // The retry percent-encodes the whole DN, e.g. "CN=Sales Team,OU=Groups"
                        // becomes "CN%3DSales%20Team%2COU%3DGroups".
                        _logger.LogWarning("Failed to bind to AD object: {DecodedDn}", decodedDn);

                        // Second attempt with escaped DN
                        group = GroupPrincipal.FindByIdentity(principalContext, IdentityType.DistinguishedName, Uri.EscapeDataString(decodedDn));
                        if (group != null)
                        {
                            model.GroupName = group.Name;
                        }
                        else
                        {
                            _logger.LogWarning("Second attempt failed with escaped DN: {EscapedDn}", Uri.EscapeDataString(decodedDn));
                            return Error($"Failed to access group. Please verify that {loginData.UserName} has permissions to access {decodedDn}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from creating the context or searching is logged with its stack
                // trace, and its message is shown on the error page.
                _logger.LogError(ex, "Failed to read group data");
                return Error($"Error accessing group: {ex.Message}");
            }

            return View("AddMembers", model);
        }

        [HttpPost]
        public IActionResult AddMembersMulti(List<string> groupDNs)
        {
            var authCheck = CheckLicenseAndAuthentication();
            if (authCheck != null) return authCheck;

            SetTrialInfo();
            // An empty or missing selection goes back to List without contacting AD.
            if (groupDNs == null || groupDNs.Count == 0)
            {
                return RedirectToAction("List");
            }

            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            var groupNames = new List<string>();
            var validDNs = new List<string>();

            // Resolve all group names
            try
            {
                // One context serves the whole batch, so an exception on any single group aborts
                // all of them.
                using (var principalContext = GetPrincipalContext(loginData))
                {
                    foreach (var dn in groupDNs)
                    {
                        // DNs are decoded as in AddMembers, but there is no escaped-DN retry, and
                        // a group that is not found is skipped with a warning instead of failing
                        // the request.
                        var decodedDn = WebUtility.HtmlDecode(WebUtility.UrlDecode(dn));
                        var group = GroupPrincipal.FindByIdentity(principalContext, IdentityType.DistinguishedName, decodedDn);
                        if (group != null)
                        {
                            // Both lists are appended together, so index i of one matches index i
                            // of the other. For input [A, B, C] where B is not found, both hold
                            // entries for A and C only.
                            validDNs.Add(decodedDn);
                            groupNames.Add(group.Name);
                        }
                        else
                        {
                            _logger.LogWarning("Multi-group add: Failed to find group {Dn}", decodedDn);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read group data for multi-group add");
                return Error($"Error accessing groups: {ex.Message}");
            }

            // Reached when no DN resolved, since any exception has already returned above.
            if (validDNs.Count == 0)
                return Error("No valid groups found.");

            // GroupDN and GroupName carry the first resolved group, so the single-group properties
            // the view shares with AddMembers still have values; in the A, C example they are A
            // and A's name.
            var model = new AddMembersViewModel(_settingsHelper)
            {
                Fields = _dBContext.Fields.Where(x => x.FieldType == "Member").ToList(),
                GroupDN = validDNs.First(),
                GroupName = groupNames.First(),
                GroupDNs = validDNs,
                GroupNames = groupNames,
            };

            return View("AddMembers", model);
        }

        /// <summary>
        /// Same bind-and-name flow as AddMembers, but builds the member grid model with edit and
        /// export permissions from the common settings. ShowAllGroupOwners is read straight from
        /// configuration and is false when the key is missing.
        /// </summary>
        public IActionResult ViewMembers(string dn)
        {
            var authCheck = CheckLicenseAndAuthentication();
            if (authCheck != null) return authCheck;

            SetTrialInfo();
            var decodedDn = WebUtility.HtmlDecode(WebUtility.UrlDecode(dn));

            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);

            // Pre-populate GroupName with a placeholder (will be updated with actual name if binding succeeds)
            var model = new ViewMembersModel()
            {
                Fields = _dBContext.Fields.Where(x => x.FieldType == "Member").ToList(),
                GroupDN = decodedDn,
                CanEditMemberData = _settingsHelper.CommonSettings.AllowEditMemberData,
                GroupName = "[Unable To Get Name]",
                AllowExportToPDF = _settingsHelper.CommonSettings.AllowExportToPDF,
                AllowExportToXLSX = _settingsHelper.CommonSettings.AllowExportToXLSX,
                SettingsHelper = _settingsHelper,
                ShowAllGroupOwners = _configuration.GetValue<bool>("CommonSettings:ShowAllGroupOwners", false)
            };

            // Try to bind to AD group and retrieve the group name
            try
            {
                using (var principalContext = GetPrincipalContext(loginData))
                {
                    var group = GroupPrincipal.FindByIdentity(principalContext, IdentityType.DistinguishedName, decodedDn);
                    if (group != null)
                    {
                        model.GroupName = group.Name;
                    }
                    else
                    {
                        _logger.LogWarning("Failed to bind to AD object: {DecodedDn}", decodedDn);

                        // Second attempt with escaped DN
                        group = GroupPrincipal.FindByIdentity(principalContext, IdentityType.DistinguishedName, Uri.EscapeDataString(decodedDn));
                        if (group != null)
                        {
                            model.GroupName = group.Name;
                        }
                        else
                        {
                            _logger.LogWarning("Second attempt failed with escaped DN: {EscapedDn}", Uri.EscapeDataString(decodedDn));
                            return Error($"Failed to access group. Please verify that {loginData.UserName} has permissions to access {decodedDn}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read group data");
                return Error($"Error accessing group: {ex.Message}");
            }

            return View("ViewMembers", model);
        }

        /// <summary>
        /// Returns the edit dialog markup for one member row from a CRUDModel JSON body, using only
        /// its Value. A missing body leaves Member null. Only fields flagged IsEditable are
        /// offered, and no license check runs here beyond the class-level [Authorize].
        /// </summary>
        public IActionResult EditMember([FromBody] CRUDModel<Member> value)
        {
            var editViewModel = new EditMemberViewModel
            {
                Member = value?.Value,
                Fields = _dBContext.Fields.Where(x => x.FieldType == "Member" && x.IsEditable).ToList()
            };

            return PartialView("_EditMemberPartial", editViewModel);
        }

        /// <summary>
        /// Works like EditMember for group rows, offering the editable fields of type "Group".
        /// </summary>
        public IActionResult EditGroup([FromBody] CRUDModel<ManagedGroup> value)
        {
            var editViewModel = new EditGroupViewModel
            {
                Group = value?.Value,
                Fields = _dBContext.Fields.Where(x => x.FieldType == "Group" && x.IsEditable).ToList()
            };

            return PartialView("_EditGroupPartial", editViewModel);
        }

        /// <summary>
        /// The checks run in a fixed order: license and session, then the Group Manager
        /// entitlement, then the ADGMAdmin redirect, so an admin without a valid license still
        /// lands on registration first. Users licensed only for the self-service portal go to its
        /// dashboard, and users with neither product go to registration.
        /// </summary>
        public IActionResult List()
        {
            var authCheck = CheckLicenseAndAuthentication();
            if (authCheck != null) return authCheck;

            // Check if user has access to Group Manager
            if (!LicenseInfo.HasGroupManager)
            {
                if (LicenseInfo.HasSelfServicePortal)
                    return RedirectToAction("Index", "Dashboard", new { area = "SelfService" });
                else
                    return RedirectToAction("Register", "License");
            }

            SetTrialInfo();
            ViewData["label.member_count"] = _uiTextService.GetText("label.member_count");
            ViewData["EnableGroupDiscovery"] = _settingsHelper.GroupDiscoverySettings.EnableGroupDiscovery;

            // Debug: Log all user claims
            foreach (var claim in User.Claims)
            {
                // Claims are written at Debug level, so they appear only when debug logging is
                // enabled for this category.
                _logger.LogDebug("Claim: {Type} = {Value}", claim.Type, claim.Value);
            }

            // ADGMAdmin users are redirected to the admin settings
            bool isADGMAdmin = User.IsInRole("ADGMAdmin");
            // Admins never see the group list; they are sent to the admin settings page.
            if (isADGMAdmin)
            {
                _logger.LogDebug("User has role 'ADGMAdmin', redirecting to Admin/Settings");
                return RedirectToAction("Settings", "Admin");
            }

            // The list grid receives every "Group" field, not only the editable ones, unlike
            // EditGroup.
            var model = new ViewGroupViewModel()
            {
                Fields = _dBContext.Fields.Where(x => x.FieldType == "Group").ToList(),
                CanEditGroupData = _settingsHelper.CommonSettings.AllowEditGroupData,
                AllowExportToXLSX = _settingsHelper.CommonSettings.AllowExportToXLSX,
                AllowExportToPDF = _settingsHelper.CommonSettings.AllowExportToPDF,
                EnableMultiGroupAdd = _settingsHelper.CommonSettings.EnableMultiGroupAdd
            };

            return View(model);
        }

        /// <summary>
        /// Serves as a routable action and as the error page returned by the other actions in the
        /// same request. Caching is disabled so an error page is not reused for later requests.
        /// RequestId prefers the current Activity id and falls back to the request's trace
        /// identifier.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error(string message)
        {
            return View("Error", new ErrorViewModel
            {
                RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier,
                ErrorMessage = message
            });
        }

        /// <summary>
        /// When discovery is switched off, the error page is rendered right after the license check
        /// and before SetTrialInfo fills ViewData. Otherwise the discovery settings are copied into
        /// the model unchanged.
        /// </summary>
        public IActionResult DiscoverGroups()
        {
            var authCheck = CheckLicenseAndAuthentication();
            if (authCheck != null) return authCheck;

            // Check if group discovery is enabled
            if (!_settingsHelper.GroupDiscoverySettings.EnableGroupDiscovery)
            {
                return View("Error", new ErrorViewModel
                {
                    RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext.TraceIdentifier,
                    ErrorMessage = "Group discovery feature is disabled by administrator."
                });
            }

            SetTrialInfo();
            var model = new DiscoverGroupsViewModel
            {
                MinSearchChars = _settingsHelper.GroupDiscoverySettings.GroupDiscoveryMinSearchChars,
                RequireSearch = _settingsHelper.GroupDiscoverySettings.GroupDiscoveryRequireSearch,
                EnableDirectEmailRequests = _settingsHelper.GroupDiscoverySettings.EnableDirectEmailRequests,
                EnableInAppRequests = _settingsHelper.GroupDiscoverySettings.EnableInAppRequests
            };
            return View(model);
        }

        /// <summary>
        /// Fills branding text and license banner data into ViewData for the layout. BGColor is
        /// added only for a non-empty color, producing e.g. "background-color: #003366
        /// !important;".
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
            ViewData["Logo"] = _uiTextService.GetText("branding.logo_small");
            ViewData["AllGroupsInfoText"] = _uiTextService.GetText("branding.info_text");

            // TrialInfo is always present and stays empty unless a trial is running, while
            // LicenseSoonToExpire is added only when needed. Trial text takes precedence, so the
            // expiry warning is not set during a trial even if LicenseSoonToExpire is also true.
            ViewData["TrialInfo"] = string.Empty;
            if (LicenseInfo.IsTrial)
            {
                // Yields the localized trial text, a space, then the end date in the server's
                // short date format.
                ViewData["TrialInfo"] = _uiTextService.GetText("msg.trial_expires") + " " + LicenseInfo.TrialEndDate.ToShortDateString();
            }
            else if (LicenseInfo.LicenseSoonToExpire)
            {
                ViewData["LicenseSoonToExpire"] = _uiTextService.GetText("msg.license_soon_to_expire", LicenseInfo.LicenseEndDate.Date.ToShortDateString());
            }
        }
    }
}
