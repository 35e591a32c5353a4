/*
 * Lets a signed-in user decide, view and withdraw requests to join directory groups, and edits
 * group membership in Active Directory when a request is approved. Index lists the requests the
 * user may decide. These are the ones naming the user as manager, plus pending ones addressed to a
 * manager group the user belongs to. MyRequests lists the user's own requests. ApproveRequest and
 * DenyRequest first pass CanManageRequestAsync, then change the status, write an optional audit
 * row in the same save, and email the requester. CancelRequest lets only the requester withdraw a
 * pending request. Every state change goes through the scoped SQLiteDBContext and is written by
 * one SaveChangesAsync per action.
 */
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NLog;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace ADGroupManagerWeb.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user. The two GET pages also run
    /// CheckLicenseAndAuthentication, while the POST actions rely on this attribute plus their own
    /// login and permission checks.
    /// </summary>
    [Authorize]
    public class ManageRequestsController : Controller
    {
        private readonly Microsoft.Extensions.Logging.ILogger<ManageRequestsController> _logger;
        private readonly SQLiteDBContext _dbContext;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly SettingsHelper _settingsHelper;
        private readonly EmailHelper _emailHelper;
        private readonly LicenseHelper _licenseHelper;
        private readonly UITextService _uiTextService;
        /// <summary>
        /// Read once in the constructor and used by both the license gate and the trial banner, so
        /// a license change shows up only in a later controller instance.
        /// </summary>
        public LicenseInfo LicenseInfo { get; set; }

        public ManageRequestsController(
            Microsoft.Extensions.Logging.ILogger<ManageRequestsController> logger,
            SQLiteDBContext dbContext,
            IDataProtectionProvider dataProtectionProvider,
            SettingsHelper settingsHelper,
            EmailHelper emailHelper,
            LicenseHelper licenseHelper,
            UITextService uiTextService)
        {
            _logger = logger;
            _dbContext = dbContext;
            _dataProtectionProvider = dataProtectionProvider;
            _settingsHelper = settingsHelper;
            _emailHelper = emailHelper;
            _licenseHelper = licenseHelper;
            _uiTextService = uiTextService;
            // With a null helper this stays null, and the license checks below read its members
            // without a null check.
            LicenseInfo = _licenseHelper?.GetLicenseInfo();
        }

        /// <summary>
        /// Returns null to mean "carry on", otherwise the redirect the caller must return at once.
        /// License state is checked before the login session, so an unlicensed install goes to
        /// registration even with an expired session.
        /// </summary>
        private IActionResult CheckLicenseAndAuthentication()
        {
            if (LicenseInfo.NoLicenseData)
                return RedirectToAction("Register", "License");
            if (LicenseInfo.TrialExpired)
                return RedirectToAction("Register", "License");
            // A license that validates but is not active counts the same as no license.
            if (LicenseInfo.IsLicenseValid && !LicenseInfo.IsLicenseActive)
                return RedirectToAction("Register", "License");

            // The login data is only tested for presence here and then dropped, so callers read it
            // again themselves.
            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                _logger.LogError("Failed to get current user login data");
                return RedirectToAction("Login", "User", new { addMessage = "Session expired! Please log in again." });
            }

            return null;
        }
        /// <summary>
        /// Fills the ViewData values the shared layout reads: branding texts, an optional
        /// background style, and at most one license notice.
        /// </summary>
        private void SetTrialInfo()
        {
            ViewData["AppTitle"] = _uiTextService.GetText("branding.app_title");
            ViewData["Tagline"] = _uiTextService.GetText("branding.tagline");
            string bgColor = _uiTextService.GetText("branding.bg_color");
            // The inline style is added only when a colour is configured, so the layout keeps its
            // default background otherwise.
            if (!String.IsNullOrEmpty(bgColor))
                ViewData["BGColor"] = $"background-color: {bgColor} !important;";
            ViewData["Footer"] = _uiTextService.GetText("branding.footer");
            ViewData["Logo"] = _uiTextService.GetText("branding.logo_small");
            ViewData["AllGroupsInfoText"] = _uiTextService.GetText("branding.info_text");

            // Always set, even to empty, so the view can read TrialInfo without checking that it
            // exists.
            ViewData["TrialInfo"] = String.Empty;

            // Trial wins over the soon-to-expire notice, so a trial install never shows the
            // LicenseSoonToExpire entry.
            if (LicenseInfo.IsTrial)
            {
                ViewData["TrialInfo"] = _uiTextService.GetText("msg.trial_expires") + " " + LicenseInfo.TrialEndDate.ToShortDateString();
            }
            else if (LicenseInfo.LicenseSoonToExpire)
            {
                ViewData["LicenseSoonToExpire"] = _uiTextService.GetText("msg.license_soon_to_expire", LicenseInfo.LicenseEndDate.Date.ToShortDateString());
            }
        }
        public async Task<IActionResult> Index()
        {
            var licenseCheck = CheckLicenseAndAuthentication();
            if (licenseCheck != null) return licenseCheck;

            SetTrialInfo();

            // With in-app requests turned off, the page is skipped and the user lands on the group
            // list.
            if (!_settingsHelper.GroupDiscoverySettings.EnableInAppRequests)
            {
                return RedirectToAction("List", "Group");
            }

            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
                return RedirectToAction("Login", "User", new { addMessage = "Session expired" });

            // 1. Requests where I am the direct manager (User)
            var directRequests = await _dbContext.GroupAccessRequests
                .Where(r => (!string.IsNullOrEmpty(r.ManagerSIDValue) && r.ManagerSIDValue == loginData.UserSIDValue ||
                             r.ManagerUsername == loginData.UserSamAccountName ||
                             r.ManagerUsername.ToLower() == loginData.UserSamAccountName.ToLower() ||
                             r.ManagerUsername.EndsWith("\\" + loginData.UserSamAccountName) ||
                             r.ManagerUsername.StartsWith(loginData.UserSamAccountName + "\\")))
                .ToListAsync();

            // 2. Requests for groups where I am a member (Group Manager)
            var groupRequests = await GetRequestsForGroupMemberAsync(loginData);

            // Combine (avoid duplicates just in case)
            var allRequests = directRequests.ToList();
            // A request can match both ways, so it is added only when its ID is not already in the
            // list. This keeps each request once, in the form loaded by the first query.
            foreach (var request in groupRequests)
            {
                if (!allRequests.Any(r => r.ID == request.ID))
                {
                    allRequests.Add(request);
                }
            }

            // Sort by request date descending
            allRequests = allRequests.OrderByDescending(r => r.RequestDate).ToList();

            // Mark pending requests as read
            foreach (var request in allRequests.Where(r => r.Status == "Pending" && !r.IsRead))
            {
                request.IsRead = true;
            }
            // The loaded entities are tracked by the context, so this save writes the IsRead flags
            // changed above.
            await _dbContext.SaveChangesAsync();

            return View(allRequests);
        }

        /// <summary>
        /// Returns the pending requests whose manager is a group that contains the current user,
        /// matched by the group's distinguished name. An empty list means none apply or the
        /// membership lookup failed, and Index still shows the direct requests then.
        /// </summary>
        private async Task<List<GroupAccessRequest>> GetRequestsForGroupMemberAsync(LoginData loginData)
        {
            var result = new List<GroupAccessRequest>();

            // Get all pending requests that are for a Group Manager
            var pendingGroupRequests = await _dbContext.GroupAccessRequests
                .Where(r => r.ManagerIsGroup && r.Status == "Pending")
                .ToListAsync();

            // Skips the directory lookup entirely when no group-managed request is pending.
            if (pendingGroupRequests.Count == 0)
            {
                return result;
            }

            // Get user's group memberships using ManagerData
            var managerData = new ManagerData(loginData.UserSamAccountName, loginData.UserSIDValue, _logger);
            var returnData = managerData.GetManagerData(loginData);

            // Any code but OK from GetManagerData counts as failure. The group-based requests
            // are then dropped and the direct ones are still shown.
            if (returnData != ManagerData.OK)
            {
                _logger.LogWarning($"GetManagerData returned {returnData}");
                return result;
            }

            // Filter requests by checking if user is a member of the manager group using case-insensitive comparison
            foreach (var request in pendingGroupRequests)
            {
                // A request without a stored manager DN can never match a membership and is left
                // out.
                if (!string.IsNullOrEmpty(request.ManagerDistinguishedName) &&
                    managerData.Memberships.Any(m => m.Equals(request.ManagerDistinguishedName, StringComparison.OrdinalIgnoreCase)))
                {
                    result.Add(request);
                }
            }

            return result;
        }

        public async Task<IActionResult> MyRequests()
        {
            var licenseCheck = CheckLicenseAndAuthentication();
            if (licenseCheck != null) return licenseCheck;

            SetTrialInfo();

            if (!_settingsHelper.GroupDiscoverySettings.EnableInAppRequests)
            {
                return RedirectToAction("List", "Group");
            }

            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
                return RedirectToAction("Login", "User", new { addMessage = "Session expired" });

            // Plain equality on the stored requester name, unlike the several name forms Index
            // accepts for managers.
            var requests = await _dbContext.GroupAccessRequests
                .Where(r => r.RequesterUsername == loginData.UserSamAccountName)
                .OrderByDescending(r => r.RequestDate)
                .ToListAsync();

            return View(requests);
        }

        /// <summary>
        /// Decides whether the user may approve or deny a request, first by SID and then by group
        /// membership. Unlike Index, stored manager names are not compared here. A request that
        /// matched the user only by name on Index is refused here unless a SID or group match also
        /// holds. The method does not look at the request status.
        /// </summary>
        private async Task<bool> CanManageRequestAsync(GroupAccessRequest request, LoginData loginData)
        {
            if (loginData == null || request == null)
                return false;

            _logger.LogDebug($"CanManageRequestAsync check: User={loginData.UserSamAccountName}, SID={loginData.UserSIDValue}, " +
                             $"RequestManager={request.ManagerUsername}, ManagerSID={request.ManagerSIDValue}, " +
                             $"IsGroupManager={request.ManagerIsGroup}, ManagerDN={request.ManagerDistinguishedName}");

            // 1. Check direct SID match (robust against renames)
            if (!string.IsNullOrEmpty(loginData.UserSIDValue) &&
                !string.IsNullOrEmpty(request.ManagerSIDValue) &&
                string.Equals(request.ManagerSIDValue, loginData.UserSIDValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // 2. Check group membership if manager is a group
            if (request.ManagerIsGroup && !string.IsNullOrEmpty(request.ManagerDistinguishedName))
            {
                var managerData = new ManagerData(loginData.UserSamAccountName, loginData.UserSIDValue, _logger);
                var returnData = managerData.GetManagerData(loginData);

                if (returnData == ManagerData.OK)
                {
                    // managerData.Memberships contains DistinguishedNames of groups the user belongs to.
                    // We compare case-insensitively.
                    return managerData.Memberships.Any(m => m.Equals(request.ManagerDistinguishedName, StringComparison.OrdinalIgnoreCase));
                }
            }

            return false;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ApproveRequest(int id, string responseMessage)
        {
            try
            {
                // FindAsync tracks the entity, so the status and response fields set below are
                // saved by the later SaveChangesAsync.
                var request = await _dbContext.GroupAccessRequests.FindAsync(id);
                if (request == null)
                    return NotFound();

                // May be null for an expired session; CanManageRequestAsync then returns false and
                // the call ends as Unauthorized.
                var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);

                // Verify explicit permission
                var canManage = await CanManageRequestAsync(request, loginData);

                // Permission is checked before status, so a user without rights learns nothing
                // about the request's state.
                if (!canManage)
                {
                    return Unauthorized();
                }

                // Only a pending request can be decided; an approved, denied or cancelled one stays.
                if (request.Status != "Pending")
                {
                    TempData["ErrorMessage"] = _uiTextService.GetText("access.error_generic");
                    return RedirectToAction(nameof(Index));
                }

                // 1. Update status
                request.Status = "Approved";
                // Local server time, which is also what the notification email prints as the
                // response date.
                request.ResponseDate = DateTime.Now;
                request.ResponseMessage = responseMessage;

                // 2. Perform AD operation
                bool addedToGroup = await AddUserToGroupAsync(request.RequesterUsername, request.TargetGroupDN, loginData);
                // A failed add leaves the request pending, unsaved and unannounced.
                if (!addedToGroup)
                {
                    TempData["ErrorMessage"] = _uiTextService.GetText("access.error_generic");
                    return RedirectToAction(nameof(Index));
                }

                // 3. Audit
                if (addedToGroup && _settingsHelper.CommonSettings.IsLoggingEnabled)
                {
                    var log = new LoggingData()
                    {
                        ManagerName = User.Identity.Name,
                        ManagerUsername = loginData.UserSamAccountName,
                        Type = "Approve Access Request",
                        TargetName = request.RequesterDisplayName,
                        TargetUsername = request.RequesterUsername,
                        GroupName = request.TargetGroupName,
                        Details = $"Request approved via access request system",
                        DateInt = DateTime.Now.Ticks
                    };
                    // The audit row is only queued here and is written in the same
                    // SaveChangesAsync as the status change.
                    _dbContext.AuditDataLogs.Add(log);
                }

                // Runs only after the directory change succeeded. If this save throws, the user is
                // already in the group while the request stays pending in the database.
                await _dbContext.SaveChangesAsync();

                // 4. Notify User
                await NotifyUserOfRequestStatusAsync(request);

                TempData["Message"] = _uiTextService.GetText("access.success_approved");
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error approving request");
                // The exception message is appended to the text shown to the user.
                TempData["ErrorMessage"] = _uiTextService.GetText("access.error_generic") + ": " + ex.Message;
                return RedirectToAction(nameof(Index));
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DenyRequest(int id, string responseMessage)
        {
            try
            {
                // Denying follows the same load, permission and status steps as approving, but
                // makes no directory change.
                var request = await _dbContext.GroupAccessRequests.FindAsync(id);
                if (request == null)
                    return NotFound();

                var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);

                // Verify explicit permission
                var canManage = await CanManageRequestAsync(request, loginData);

                if (!canManage)
                {
                    return Unauthorized();
                }

                if (request.Status != "Pending")
                {
                    TempData["ErrorMessage"] = _uiTextService.GetText("access.error_generic");
                    return RedirectToAction(nameof(Index));
                }

                request.Status = "Denied";
                request.ResponseDate = DateTime.Now;
                request.ResponseMessage = responseMessage;

                // As in ApproveRequest, the audit row rides on the single save below.
                if (_settingsHelper.CommonSettings.IsLoggingEnabled)
                {
                    var log = new LoggingData()
                    {
                        ManagerName = User.Identity.Name,
                        ManagerUsername = loginData.UserSamAccountName,
                        Type = "Deny Access Request",
                        TargetName = request.RequesterDisplayName,
                        TargetUsername = request.RequesterUsername,
                        GroupName = request.TargetGroupName,
                        Details = $"Request denied via access request system",
                        DateInt = DateTime.Now.Ticks
                    };
                    _dbContext.AuditDataLogs.Add(log);
                }

                await _dbContext.SaveChangesAsync();

                // Notify User
                await NotifyUserOfRequestStatusAsync(request);

                TempData["Message"] = _uiTextService.GetText("access.success_denied");
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error denying request");
                TempData["ErrorMessage"] = _uiTextService.GetText("access.error_generic") + ": " + ex.Message;
                return RedirectToAction(nameof(Index));
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CancelRequest(int id)
        {
            try
            {
                // Cancelling writes no audit row and sends no email, and it leaves ResponseMessage
                // unchanged.
                var request = await _dbContext.GroupAccessRequests.FindAsync(id);
                if (request == null)
                    return NotFound();

                var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);

                // Owner can cancel
                if (loginData == null || request.RequesterUsername != loginData.UserSamAccountName)
                    return Unauthorized();

                // Validate status
                if (request.Status != "Pending")
                {
                    TempData["ErrorMessage"] = _uiTextService.GetText("access.pending_only_cancel");
                    return RedirectToAction(nameof(MyRequests));
                }

                request.Status = "Cancelled";
                request.ResponseDate = DateTime.Now;

                await _dbContext.SaveChangesAsync();

                TempData["Message"] = _uiTextService.GetText("access.success_cancelled");
                return RedirectToAction(nameof(MyRequests));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cancelling request");
                TempData["ErrorMessage"] = _uiTextService.GetText("access.error_generic") + ": " + ex.Message;
                return RedirectToAction(nameof(MyRequests));
            }
        }

        /// <summary>
        /// Adds the SAM account to the group given by DN and reports success as a bool, turning
        /// every failure, thrown ones included, into false after logging it. Although declared
        /// async, the directory calls run synchronously on the request thread.
        /// </summary>
        private async Task<bool> AddUserToGroupAsync(string username, string groupDn, LoginData loginData)
        {
            try
            {
                // When UseCurrentUserAuth is set, null user name and password make
                // PrincipalContext bind with the identity the process runs under, and not with the
                // stored credentials.
                using (var context = new System.DirectoryServices.AccountManagement.PrincipalContext(
                    System.DirectoryServices.AccountManagement.ContextType.Domain,
                    loginData.DomainName,
                    loginData.UseCurrentUserAuth ? null : loginData.UserName,
                    loginData.UseCurrentUserAuth ? null : loginData.Password))
                {
                    // The group is looked up by distinguished name and the user by SAM account
                    // name, matching how the request stores each.
                    using var group = System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(context,
                        System.DirectoryServices.AccountManagement.IdentityType.DistinguishedName, groupDn);
                    if (group == null)
                    {
                        _logger.LogError("Group not found: " + groupDn);
                        return false;
                    }

                    using var user = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(context,
                        System.DirectoryServices.AccountManagement.IdentityType.SamAccountName, username);
                    if (user == null)
                    {
                        _logger.LogError("User not found: " + username);
                        return false;
                    }

                    // Adding a user who is already a member is skipped, so the approval still
                    // returns true without a second Save.
                    if (!group.Members.Contains(user))
                    {
                        group.Members.Add(user);
                        // Save writes the membership change to the directory, and it is only
                        // reached when a member was actually added.
                        group.Save();
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding user " + username + " to group " + groupDn);
                return false;
            }
        }

        /// <summary>
        /// Emails the requester the outcome of a request as an HTML table. It returns quietly when
        /// no address is stored and logs any failure without rethrowing, so callers never see an
        /// email error.
        /// </summary>
        private async Task NotifyUserOfRequestStatusAsync(GroupAccessRequest request)
        {
            try
            {
                // Requests without a stored email get no notification.
                if (string.IsNullOrEmpty(request.RequesterEmail)) return;

                // The lowercased status picks the localized label. For example, "Denied" reads the
                // key "status.denied".
                var statusLocalized = _uiTextService.GetText("status." + request.Status.ToLower());
                var subject = _uiTextService.GetText("email.access_response.subject", request.TargetGroupName, statusLocalized);

                var body = $@"
                    <h2>{_uiTextService.GetText("email.access_response.title")}</h2>
                    <p>{_uiTextService.GetText("email.access_response.status", request.TargetGroupName)} <strong>{statusLocalized.ToLower()}</strong>.</p>
                    <table style='border-collapse: collapse; width: 100%;'>
                        <tr>
                            <td style='padding: 8px; border: 1px solid #ddd;'><strong>{_uiTextService.GetText("email.access_request.group")}:</strong></td>
                            <td style='padding: 8px; border: 1px solid #ddd;'>{System.Net.WebUtility.HtmlEncode(request.TargetGroupName)}</td>
                        </tr>
                        <tr>
                            <td style='padding: 8px; border: 1px solid #ddd;'><strong>{_uiTextService.GetText("email.access_response.request_date")}:</strong></td>
                            <td style='padding: 8px; border: 1px solid #ddd;'>{request.RequestDate:yyyy-MM-dd HH:mm:ss}</td>
                        </tr>
                        <tr>
                            <td style='padding: 8px; border: 1px solid #ddd;'><strong>{_uiTextService.GetText("email.access_response.response_date")}:</strong></td>
                            <td style='padding: 8px; border: 1px solid #ddd;'>{request.ResponseDate:yyyy-MM-dd HH:mm:ss}</td>
                        </tr>";

                if (!string.IsNullOrEmpty(request.ResponseMessage))
                {
                    body += $@"
                    <tr>
                        <td style='padding: 8px; border: 1px solid #ddd;'><strong>{_uiTextService.GetText("email.access_response.manager_comment")}:</strong></td>
                        <td style='padding: 8px; border: 1px solid #ddd;'>{System.Net.WebUtility.HtmlEncode(request.ResponseMessage).Replace("\n", "<br/>")}</td>
                    </tr>";
                }
                // Closes the table opened in the first part of the body, whether or not the
                // comment row was added.
                body += @"
                    </table>
                    ";

                // Only approvals get the extra closing paragraph; denials end with the table.
                if (request.Status == "Approved")
                {
                    body += "<p>" + _uiTextService.GetText("email.access_response.approved_message") + "</p>";
                }

                await _emailHelper.SendRequestEmailAsync(subject, body, request.RequesterEmail);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending notification email to " + request.RequesterEmail);
            }
        }
    }
}
