using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ADGroupManagerWeb.ViewComponents
{
    /// <summary>
    /// Shows managers how many unhandled access requests are assigned to them; renders the "Empty"
    /// view for admins, when in-app requests are off, or when no login data can be read.
    /// </summary>
    public class PendingRequestsNotificationViewComponent : ViewComponent
    {
        private readonly SQLiteDBContext _dbContext;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly ILogger<PendingRequestsNotificationViewComponent> _logger;
        private readonly SettingsHelper _settingsHelper;

        public PendingRequestsNotificationViewComponent(
            SQLiteDBContext dbContext,
            IDataProtectionProvider dataProtectionProvider,
            ILogger<PendingRequestsNotificationViewComponent> logger,
            SettingsHelper settingsHelper)
        {
            _dbContext = dbContext;
            _dataProtectionProvider = dataProtectionProvider;
            _logger = logger;
            _settingsHelper = settingsHelper;
        }

        public async Task<IViewComponentResult> InvokeAsync()
        {
            // Check if user is admin - admins should not see request notifications
            if (HttpContext.User.IsInRole("ADGMAdmin"))
            {
                _logger.LogDebug("User is admin, returning Empty view");
                return View("Empty");
            }

            // Check if in-app requests are enabled
            if (!_settingsHelper.GroupDiscoverySettings.EnableInAppRequests)
            {
                return View("Empty");
            }

            // A null result means the current principal carries no usable login data, so nothing
            // can be matched to a manager.
            var loginData = LoginDataManager.GetCurrentLoginData(HttpContext.User, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                return View("Empty");
            }

            // Get total request count for debugging
            var totalRequests = await _dbContext.GroupAccessRequests.CountAsync();
            // These two counts feed only the debug log and cost two extra queries on every render.
            _logger.LogDebug($"Total group access requests in database: {totalRequests}");

            // Count all pending requests for debugging
            var allPendingCount = await _dbContext.GroupAccessRequests
                .CountAsync(r => r.Status == "Pending");
            _logger.LogDebug($"Pending requests: {allPendingCount}");

            // First, check direct manager requests
            // Use SID as the primary matching method for reliability
            var directCount = await _dbContext.GroupAccessRequests
                .Where(r => (
                    // Match by SID (primary)
                    (!string.IsNullOrEmpty(r.ManagerSIDValue) && r.ManagerSIDValue == loginData.UserSIDValue) ||
                    // Match by exact username (secondary)
                    r.ManagerUsername == loginData.UserSamAccountName ||
                    // Match by lowercase username (for case insensitivity)
                    r.ManagerUsername.ToLower() == loginData.UserSamAccountName.ToLower() ||
                    // Match by username with domain prefix
                    r.ManagerUsername.EndsWith("\\" + loginData.UserSamAccountName) ||
                    r.ManagerUsername.StartsWith(loginData.UserSamAccountName + "\\")
                ) &&
                     r.Status == "Pending" &&
                     !r.IsRead)
                .CountAsync();

            // Stays 0 unless some request names a group as manager and the membership lookup
            // returns 0.
            int groupManagedCount = 0;

            // Second, check if the user is a manager of any groups that have pending requests
            if (_dbContext.GroupAccessRequests.Any(r => r.ManagerIsGroup))
            {
                var manager = new ManagerData(loginData.UserSamAccountName, loginData.UserSIDValue, _logger);
                var groupAssignmentCheck = manager.GetManagerData(loginData);

                // Only a result of 0 lets the memberships be used; any other value counts no
                // group-managed requests.
                if (groupAssignmentCheck == ManagerData.OK)
                {
                    // Get all pending requests for group managers
                    var groupRequests = await _dbContext.GroupAccessRequests
                        .Where(r => r.ManagerIsGroup && r.Status == "Pending" && !r.IsRead)
                        .ToListAsync();

                    // Each request counts once if its manager group DN matches any of the user's
                    // memberships, compared without regard to case.
                    foreach (var request in groupRequests)
                    {
                        if (!string.IsNullOrEmpty(request.ManagerDistinguishedName) &&
                            manager.Memberships.Any(m => m.Equals(request.ManagerDistinguishedName, StringComparison.OrdinalIgnoreCase)))
                        {
                            groupManagedCount++;
                        }
                    }
                }
            }

            // Total count of all pending requests assigned to this user
            var totalCount = directCount + groupManagedCount;

            // Check if the current user has any own pending requests
            var hasOwnPendingRequests = await _dbContext.GroupAccessRequests
                .AnyAsync(r => r.RequesterUsername == loginData.UserSamAccountName &&
                              r.Status == "Pending");

            var viewModel = new PendingRequestsViewModel
            {
                Count = totalCount,
                ShowMyRequests = hasOwnPendingRequests
            };

            return View(viewModel);
        }
    }

    /// <summary>
    /// ViewModel for the pending requests notification component
    /// </summary>
    public class PendingRequestsViewModel
    {
        /// <summary>
        /// Total count of all pending requests
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Whether the current user has any pending own requests
        /// </summary>
        public bool ShowMyRequests { get; set; }
    }
}
