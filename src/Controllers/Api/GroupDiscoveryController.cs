/*
 * Exposes two endpoints for users in the User role: one searches Active Directory for groups the
 * caller could ask to join, the other records such a request and emails the group's manager.
 * GetDiscoverableGroups checks the discovery settings and the search length, then
 * SearchGroupsAsync builds an LDAP filter, pages through the matching groups, drops those the
 * caller already manages or that fail the configured OU rules, and adds each group's managedBy
 * details. RequestAccess reads the group and its manager from the directory again, saves a Pending
 * GroupAccessRequest, and only then sends the notification email. Every directory bind goes
 * through GetDirectoryEntry, so all lookups make the same choice of credentials, taken from the
 * caller's login data.
 */
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.DirectoryServices;
using System.Security.Claims;

namespace ADGroupManagerWeb.Controllers.Api
{
    /// <summary>
    /// Routes resolve to api/GroupDiscovery, and both the bare GET and the RequestAccess POST need
    /// the User role.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "User")]
    public class GroupDiscoveryController : ControllerBase
    {
        /// <summary>
        /// Every feature switch and limit used below is read from
        /// _settingsHelper.GroupDiscoverySettings at the moment it is needed, not copied into a
        /// field.
        /// </summary>
        private readonly ILogger<GroupDiscoveryController> _logger;
        /// <summary>
        /// Passed to LoginDataManager so it can read the caller's stored login data from the claims
        /// principal. It has no other use in this class.
        /// </summary>
        private readonly IDataProtectionProvider _dataProtectionProvider;
        /// <summary>
        /// Only RequestAccess writes through this context, adding one GroupAccessRequest for each
        /// call that succeeds.
        /// </summary>
        private readonly SQLiteDBContext _dBContext;
        private readonly SettingsHelper _settingsHelper;
        private readonly EmailHelper _emailHelper;
        /// <summary>
        /// Supplies texts by key, with format arguments such as the minimum search length or a
        /// group name.
        /// </summary>
        private readonly UITextService _uiTextService;

        public GroupDiscoveryController(
            ILogger<GroupDiscoveryController> logger,
            IDataProtectionProvider dataProtectionProvider,
            SQLiteDBContext dBContext,
            SettingsHelper settingsHelper,
            EmailHelper emailHelper,
            UITextService uiTextService)
        {
            _logger = logger;
            _dataProtectionProvider = dataProtectionProvider;
            _dBContext = dBContext;
            _settingsHelper = settingsHelper;
            _emailHelper = emailHelper;
            _uiTextService = uiTextService;
        }

        /// <summary>
        /// The gates run in order: the discovery switch, then the search length rule, then the
        /// session. Each failure returns before any directory access. The result limit is applied
        /// only after SearchGroupsAsync has processed every match, so manager lookups still run for
        /// groups that are later cut off. Example: with GroupDiscoveryMaxResults at 50 and 80
        /// matches, the first 50 in directory order are returned and total is 50, not 80.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetDiscoverableGroups(string query, string scope = "", string type = "")
        {
            // İzin kontrolleri SettingsHelper üzerinden yapılacak
            if (!_settingsHelper.GroupDiscoverySettings.EnableGroupDiscovery)
            {
                return BadRequest(_uiTextService.GetText("access.discovery_disabled"));
            }

            // Arama güvenliği kontrolü
            if (_settingsHelper.GroupDiscoverySettings.GroupDiscoveryRequireSearch)
            {
                // With the rule on and a minimum of 3, a null or blank query is rejected, and so
                // is a two-character query such as "ab". The minimum is passed to the text so the
                // message can show it.
                if (string.IsNullOrWhiteSpace(query) || query.Length < _settingsHelper.GroupDiscoverySettings.GroupDiscoveryMinSearchChars)
                {
                    return BadRequest(_uiTextService.GetText("access.search_min_chars", _settingsHelper.GroupDiscoverySettings.GroupDiscoveryMinSearchChars));
                }
            }

            // A null result means the caller's stored login data could not be read, and this is
            // reported as an expired session.
            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                _logger.LogError("Failed to get current user login data.");
                return Unauthorized("Session expired");
            }
            
            try
            {
                var groups = await SearchGroupsAsync(loginData, query, scope, type);
                
                // Take with a limit of zero or below yields an empty list, so such a setting hides
                // every result that was found.
                if (groups.Count > _settingsHelper.GroupDiscoverySettings.GroupDiscoveryMaxResults)
                {
                    groups = groups.Take(_settingsHelper.GroupDiscoverySettings.GroupDiscoveryMaxResults).ToList();
                }
                
                return Ok(new { data = groups, total = groups.Count });
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "Error searching for discoverable groups");
                // Any exception that escapes the search becomes a 500 response whose body carries
                // the exception message.
                return StatusCode(500, $"Error searching for groups: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the groups that match the query and the type options, leaving out those the
        /// caller manages and those that fail the OU rules. A single bad entry is logged and
        /// skipped rather than failing the whole search.
        /// </summary>
        private async Task<List<DiscoverableGroup>> SearchGroupsAsync(LoginData loginData, string searchQuery, string scope, string type)
        {
            var result = new List<DiscoverableGroup>();
            // The caller's managed groups are loaded first so they can be excluded from the
            // results. When GetManagerData reports anything other than OK, ManagedGroupsList is
            // not filled here, and the search goes on with whatever the object already holds.
            var manager = new ManagerData(loginData.UserSamAccountName, loginData.UserSIDValue, _logger);
            var managerErr = manager.GetManagerData(loginData);
            if (managerErr != ManagerData.OK)
            {
                _logger.LogWarning($"GetManagerData returned {managerErr}");
            }
            else
            {
                // This list is used below only to skip groups the caller already manages.
                manager.ManagedGroupsList = ManagerController.GetManagedGroups(loginData, manager, _logger);
            }

            // The filter is an AND of objectClass=group and each optional clause. The closing
            // parenthesis is appended only after all clauses have been added.
            var ldapFilter = new System.Text.StringBuilder("(&(objectClass=group)");

            // Arama sorgusu
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // Special characters are escaped before the text is placed between wildcards, so
                // the query matches as a substring of either cn or description.
                var safeQuery = ADHelper.FixLdapSpecialChars(searchQuery);
                // For the query "fin", this adds (|(cn=*fin*)(description=*fin*)).
                ldapFilter.Append($"(|(cn=*{safeQuery}*)(description=*{safeQuery}*))");
            }

            // Grup türü kontrolü
            if (!string.IsNullOrWhiteSpace(scope))
            {
                // 1.2.840.113556.1.4.803 is the LDAP bitwise-AND matching rule, so each clause
                // keeps groups whose groupType has that scope flag set. A scope value that is not
                // recognised adds nothing and leaves the scope unrestricted.
                switch (scope.ToLower())
                {
                    case "global":
                        ldapFilter.Append($"(groupType:1.2.840.113556.1.4.803:={(int)ADSGroupScopeEnum.GlobalGroup})");
                        break;
                    case "domainlocal":
                        ldapFilter.Append($"(groupType:1.2.840.113556.1.4.803:={(int)ADSGroupScopeEnum.DomainLocalGroup})");
                        break;
                    case "universal":
                        ldapFilter.Append($"(groupType:1.2.840.113556.1.4.803:={(int)ADSGroupScopeEnum.UniversalGroup})");
                        break;
                }
            }

            if (!string.IsNullOrWhiteSpace(type))
            {
                // "security" requires the security flag in groupType, and "distribution" matches
                // groups without it. Any other type value adds no clause.
                switch (type.ToLower())
                {
                    case "security":
                        ldapFilter.Append($"(groupType:1.2.840.113556.1.4.803:={(int)ADSGroupTypeEnum.SecurityGroup})");
                        break;
                    case "distribution":
                        ldapFilter.Append($"(!(groupType:1.2.840.113556.1.4.803:={(int)ADSGroupTypeEnum.SecurityGroup}))");
                        break;
                }
            }

            // Closes the outer AND that was opened when the builder was created.
            ldapFilter.Append(")");
            var finalFilter = ldapFilter.ToString();
            _logger.LogDebug("LDAP filter: " + finalFilter);

             // The search starts at the domain root returned by GetDirectoryEntry. Setting
             // PageSize turns on paged retrieval, so results beyond a single server page are still
             // returned.
             using (var entry = GetDirectoryEntry(loginData))
             using (var searcher = new DirectorySearcher(entry)
             {
                 PageSize = 1000,
                 Filter = finalFilter
             })
            {
                // Only these attributes come back with each result, so any property read later
                // from searchResult must be in this list.
                searcher.PropertiesToLoad.AddRange(new[] { 
                    "cn", 
                    "description", 
                    "distinguishedName", 
                    "managedBy", 
                    "groupType", 
                    "whenCreated", 
                    "whenChanged",
                    "mail",
                    "displayName",
                    "objectSid"
                });

                // Each OU setting is a semicolon-separated list of DN suffixes, and empty entries
                // from doubled or trailing semicolons are dropped. An empty setting turns that
                // rule off. A setting made only of semicolons turns the rule on with an empty
                // list, and then no group passes the allowed-OU test.
                bool hasOuFilter = !string.IsNullOrEmpty(_settingsHelper.GroupDiscoverySettings.GroupDiscoveryOUFilter);
                bool hasExcludedOUs = !string.IsNullOrEmpty(_settingsHelper.GroupDiscoverySettings.GroupDiscoveryExcludedOUs);

                var allowedOUs = hasOuFilter 
                    ? _settingsHelper.GroupDiscoverySettings.GroupDiscoveryOUFilter.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList()
                    : new List<string>();

                var excludedOUs = hasExcludedOUs 
                    ? _settingsHelper.GroupDiscoverySettings.GroupDiscoveryExcludedOUs.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList()
                    : new List<string>();
                
                // The using block disposes the results once the loop ends.
                using (var searchResults = searcher.FindAll())
                {
                    foreach (SearchResult searchResult in searchResults)
                    {
                        try
                        {
                            // A result without distinguishedName throws here and is logged and
                            // skipped by the catch below.
                            var groupDN = searchResult.Properties["distinguishedName"][0].ToString();

                            // Skip if already managed
                            if (manager.ManagedGroupsList.Any(g => g.DistinguishedName == groupDN))
                            {
                                continue;
                            }

                            // A group must pass both OU rules. Example: allowed
                            // "OU=IT,DC=corp,DC=local" and excluded
                            // "OU=Old,OU=IT,DC=corp,DC=local". Then
                            // "CN=G,OU=Old,OU=IT,DC=corp,DC=local" passes the allowed suffix test
                            // but is dropped as excluded.
                            if (hasOuFilter)
                            {
                                if (!IsInAllowedOU(groupDN, allowedOUs))
                                {
                                    continue; // Skip if not in allowed OUs
                                }
                            }

                            if (hasExcludedOUs)
                            {
                                if (IsInExcludedOU(groupDN, excludedOUs))
                                {
                                    continue; // Skip if in excluded OUs
                                }
                            }

                            // A missing cn or groupType yields "Unknown", and type and scope both
                            // decode the same groupType integer. Timestamps have any ".0Z" removed
                            // before parsing, are converted to server local time, and are
                            // formatted with the current culture.
                            var group = new DiscoverableGroup
                            {
                                Name = searchResult.Properties.Contains("cn") ? searchResult.Properties["cn"][0].ToString() : "Unknown",
                                DistinguishedName = groupDN,
                                Description = searchResult.Properties.Contains("description") ? searchResult.Properties["description"][0].ToString() : string.Empty,
                                GroupType = searchResult.Properties.Contains("groupType") ? ManagerController.GetGroupType(Convert.ToInt32(searchResult.Properties["groupType"][0])) : "Unknown",
                                GroupScope = searchResult.Properties.Contains("groupType") ? ManagerController.GetGroupScope(Convert.ToInt32(searchResult.Properties["groupType"][0])) : "Unknown",
                                Created = searchResult.Properties.Contains("whenCreated") ? DateTime.Parse(Convert.ToString(searchResult.Properties["whenCreated"][0])!.Replace(".0Z", string.Empty)).ToLocalTime().ToString() : string.Empty,
                                Modified = searchResult.Properties.Contains("whenChanged") ? DateTime.Parse(Convert.ToString(searchResult.Properties["whenChanged"][0])!.Replace(".0Z", string.Empty)).ToLocalTime().ToString() : string.Empty
                            };

                            // Manager details cost one more directory bind for each group with
                            // managedBy. If that lookup fails, the group is still returned with
                            // only ManagedBy set.
                            if (searchResult.Properties.Contains("managedBy"))
                            {
                                group.ManagedBy = searchResult.Properties["managedBy"][0].ToString();
                                await TryGetManagerDetailsAsync(loginData, group);
                            }

                            // The subject and body texts are filled for each group with its own
                            // name.
                            group.EmailSubject = _uiTextService.GetText("access.email_subject", group.Name);
                            group.EmailBody = _uiTextService.GetText("access.email_body", group.Name);

                            result.Add(group);
                        }
                        catch (Exception ex)
                        {
                            // Catching each result separately keeps one malformed entry from
                            // stopping the rest of the loop.
                            _logger.LogError(ex, $"Error processing search result {searchResult.Path}");
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fills the group's manager fields from the object named in its managedBy DN. displayName
        /// is preferred over name, and mail and sAMAccountName are copied when present. Any failure
        /// is logged and swallowed, and those fields are left as they were.
        /// </summary>
        private async Task TryGetManagerDetailsAsync(LoginData loginData, DiscoverableGroup group)
        {
            try
            {
                // A '/' inside the DN is escaped as "\/" because in an LDAP ADsPath a bare slash
                // separates the server part from the DN. For example, "CN=A/B,DC=corp" becomes
                // "CN=A\/B,DC=corp".
                using var managerEntry = GetDirectoryEntry(loginData, $"LDAP://{loginData.DomainName}/{group.ManagedBy.Replace("/", "\\/")}");
                if (managerEntry.Properties.Contains("displayName"))
                {
                    group.ManagerDisplayName = Convert.ToString(managerEntry.Properties["displayName"].Value);
                }
                else if (managerEntry.Properties.Contains("name"))
                {
                    group.ManagerDisplayName = Convert.ToString(managerEntry.Properties["name"].Value);
                }

                if (managerEntry.Properties.Contains("mail"))
                {
                    group.ManagerEmail = Convert.ToString(managerEntry.Properties["mail"].Value);
                }

                if (managerEntry.Properties.Contains("sAMAccountName"))
                {
                    group.ManagerUsername = Convert.ToString(managerEntry.Properties["sAMAccountName"].Value);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to get manager details for {group.ManagedBy}");
            }
        }

        /// <summary>
        /// A case-insensitive suffix match. "CN=G,OU=Sales,DC=corp,DC=local" is inside
        /// "ou=sales,dc=corp,dc=local", and so is any nested OU below it. An empty list returns
        /// false.
        /// </summary>
        private bool IsInAllowedOU(string dn, List<string> allowedOUs)
        {
            foreach (var ou in allowedOUs)
            {
                if (dn.EndsWith(ou, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same suffix test as IsInAllowedOU, where a match on any entry excludes the group. An
        /// empty list excludes nothing.
        /// </summary>
        private bool IsInExcludedOU(string dn, List<string> excludedOUs)
        {
            foreach (var ou in excludedOUs)
            {
                if (dn.EndsWith(ou, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private DirectoryEntry GetDirectoryEntry(LoginData loginData, string? path = null)
        {
            string getPath(string? inPath)
            {
                if (string.IsNullOrEmpty(inPath))
                    return "LDAP://" + loginData.DomainName;
                return inPath;
            }

            if (!loginData.UseCurrentUserAuth)
            {
                return new DirectoryEntry(getPath(path), loginData.UserName, loginData.Password);
            }
            
            return new DirectoryEntry(getPath(path));
        }

        /// <summary>
        /// Creates a Pending access request for the posted group. The record is saved before the
        /// email is attempted, so a failed notification never loses it. Mail errors are swallowed
        /// inside SendAccessRequestEmailAsync, while directory or database errors produce a 500
        /// before or without a success response.
        /// </summary>
        [HttpPost("RequestAccess")]
        public async Task<IActionResult> RequestAccess(
            [FromForm] string groupDN, 
            [FromForm] string groupName, 
            [FromForm] string requestMessage)
        {
            _logger.LogInformation($"Request access received: groupDN={groupDN}, groupName={groupName}");

            if (!_settingsHelper.GroupDiscoverySettings.EnableInAppRequests)
            {
                _logger.LogWarning("RequestAccess called but EnableInAppRequests=false");
                return BadRequest("In-app access requests are disabled by administrator");
            }

            // Only groupDN and groupName are checked here.
            if (string.IsNullOrWhiteSpace(groupDN) || string.IsNullOrWhiteSpace(groupName))
            {
                _logger.LogWarning($"Invalid request parameters: groupDN={groupDN}, groupName={groupName}");
                return BadRequest("Group information is required");
            }

            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                _logger.LogError("Failed to get current user login data.");
                return Unauthorized("Session expired");
            }

            _logger.LogDebug($"Processing request with loginData: UserName={loginData.UserSamAccountName}, SID={loginData.UserSIDValue}, Domain={loginData.DomainName}");

            try
            {
                var requesterUsername = loginData.UserSamAccountName;
                // User.Identity.Name is the fallback display name and is kept when the directory
                // lookup gives no displayName.
                var requesterDisplayName = User.Identity.Name;
                
                // Email ve DisplayName bilgilerini al
                var requesterInfo = await GetUserEmailAsync(loginData, requesterUsername);
                // GetUserEmailAsync returns empty strings rather than null on failure, so this
                // test is enough to keep the fallback.
                if (!string.IsNullOrEmpty(requesterInfo.DisplayName))
                {
                    requesterDisplayName = requesterInfo.DisplayName;
                }

                _logger.LogDebug($"Requester info: Username={requesterUsername}, DisplayName={requesterDisplayName}");
                _logger.LogDebug($"Retrieved requester email: {requesterInfo.Email}");

                // The name shown to the manager is the group's own, read from the directory.
                using (var groupEntry = GetDirectoryEntry(loginData, "LDAP://" + loginData.DomainName + "/" + groupDN.Replace("/", "\\/")))
                    groupName = Convert.ToString(groupEntry.Properties["cn"].Value);

                // Get manager information
                _logger.LogDebug($"Getting manager info for group: {groupDN}");
                // Throws when the group or its manager cannot be read, which sends the call to the
                // 500 branch before anything is saved. A group without managedBy yields an empty
                // ManagerInfo, and the request is still saved with no manager.
                var managerInfo = await GetGroupManagerInfoAsync(loginData, groupDN);
                
                _logger.LogDebug($"Manager info retrieved: Username={managerInfo.Username}, DisplayName={managerInfo.DisplayName}, " +
                                $"Email={managerInfo.Email}, IsGroup={managerInfo.IsGroup}, SID={managerInfo.SIDValue}, " +
                                $"DN={managerInfo.DistinguishedName}");

                // RequestDate is server local time, and the email later prints it as yyyy-MM-dd
                // HH:mm:ss.
                var accessRequest = new GroupAccessRequest
                {
                    RequesterUsername = requesterUsername,
                    RequesterDisplayName = requesterDisplayName,
                    RequesterEmail = requesterInfo.Email,
                    TargetGroupDN = groupDN,
                    TargetGroupName = groupName,
                    ManagerUsername = managerInfo.Username,
                    ManagerDisplayName = managerInfo.DisplayName,
                    ManagerEmail = managerInfo.Email,
                    ManagerSIDValue = managerInfo.SIDValue, // Save manager SID for group notifications
                    ManagerIsGroup = managerInfo.IsGroup, // Save if manager is a group
                    ManagerDistinguishedName = managerInfo.DistinguishedName, // Save DN for group-based approval
                    RequestMessage = requestMessage,
                    Status = "Pending",
                    RequestDate = DateTime.Now,
                    IsRead = false
                };

                // The ID logged here is read before saving. The ID returned to the client is read
                // after SaveChangesAsync.
                _logger.LogDebug($"Creating access request: ID={accessRequest.ID}, " +
                               $"Requester={accessRequest.RequesterUsername}, " +
                               $"Target={accessRequest.TargetGroupName}, " +
                               $"Manager={accessRequest.ManagerUsername}, " +
                               $"ManagerSID={accessRequest.ManagerSIDValue}, " +
                               $"ManagerIsGroup={accessRequest.ManagerIsGroup}, " +
                               $"ManagerDN={accessRequest.ManagerDistinguishedName}");

                _dBContext.GroupAccessRequests.Add(accessRequest);
                // Saving comes before the email, so the request exists even when the notification
                // is skipped or fails.
                await _dBContext.SaveChangesAsync();

                _logger.LogInformation($"Access request successfully created with ID: {accessRequest.ID}");
                _logger.LogInformation($"Group access request created: User {requesterUsername} requesting access to {groupName}");

                // Send email notification
                if (!string.IsNullOrEmpty(managerInfo.Email))
                {
                    // No email is sent when the manager has no mail attribute, and that includes a
                    // group with no manager at all. The saved request is still reported as a
                    // success.
                    _logger.LogDebug($"Attempting to send email notification to manager: {managerInfo.Email}");
                    await SendAccessRequestEmailAsync(accessRequest);
                    _logger.LogDebug("Email notification sent successfully");
                }
                else
                {
                    _logger.LogWarning($"No manager email available for notification. Manager: {managerInfo.Username}");
                }

                return Ok(new { success = true, requestId = accessRequest.ID });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error creating group access request. GroupDN: {groupDN}, GroupName: {groupName}");
                return StatusCode(500, $"Error creating access request: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up mail and displayName for the caller. When current-user auth is on and a SID is
        /// known, an objectSid search runs first, and it returns early only if that entry has mail.
        /// Otherwise a sAMAccountName search follows. DisplayName is filled only together with a
        /// found mail. Any directory error is logged and leaves both strings empty.
        /// </summary>
        private async Task<UserEmailAndName> GetUserEmailAsync(LoginData loginData, string username)
        {
            var result = new UserEmailAndName();

            try
            {
                // Try SID first if available (more reliable)
                if (loginData.UseCurrentUserAuth && !string.IsNullOrEmpty(loginData.UserSIDValue))
                {
                    using var entry = GetDirectoryEntry(loginData);
                    using var searcher = new DirectorySearcher(entry)
                    {
                        Filter = $"(objectSid={EscapeLdapSearchFilter(loginData.UserSIDValue)})",
                        PageSize = 1
                    };
                    searcher.PropertiesToLoad.Add("mail");
                    searcher.PropertiesToLoad.Add("displayName");
                    
                    // FindOne returns null when no object has this SID, and the method then falls
                    // through to the sAMAccountName search.
                    var searchResult = searcher.FindOne();
                    if (searchResult != null && searchResult.Properties.Contains("mail"))
                    {
                        result.Email = searchResult.Properties["mail"][0].ToString();
                        result.DisplayName = searchResult.Properties.Contains("displayName") 
                            ? searchResult.Properties["displayName"][0].ToString() 
                            : string.Empty;
                        return result;
                    }
                }

                // Fallback to username search
                string searchUsername = username;
                if (searchUsername.Contains('\\'))
                {
                    searchUsername = searchUsername.Split('\\').Last();
                }

                using var domainEntry = GetDirectoryEntry(loginData);
                using var userSearcher = new DirectorySearcher(domainEntry)
                {
                    Filter = $"(sAMAccountName={EscapeLdapSearchFilter(searchUsername)})",
                    PageSize = 1
                };
                userSearcher.PropertiesToLoad.Add("mail");
                userSearcher.PropertiesToLoad.Add("displayName");
                
                var userResult = userSearcher.FindOne();
                if (userResult != null && userResult.Properties.Contains("mail"))
                {
                    result.Email = userResult.Properties["mail"][0].ToString();
                    result.DisplayName = userResult.Properties.Contains("displayName") 
                        ? userResult.Properties["displayName"][0].ToString() 
                        : string.Empty;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting email for user {username}");
            }

            return result;
        }

        /// <summary>
        /// Holds the result of GetUserEmailAsync. Both strings start empty, so callers can test
        /// them with IsNullOrEmpty and never see null from a failed lookup.
        /// </summary>
        private class UserEmailAndName
        {
            public string Email { get; set; }
            public string DisplayName { get; set; }

            public UserEmailAndName()
            {
                Email = string.Empty;
                DisplayName = string.Empty;
            }
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP filter values, plus '/', as a backslash
        /// followed by two hex digits, so that user text matches literally. Example: "a*(b)"
        /// becomes "a\2a\28b\29". Each character is replaced once, so an input backslash is never
        /// escaped twice. Null or empty input is returned unchanged.
        /// </summary>
        private string EscapeLdapSearchFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return filter;

            var sb = new System.Text.StringBuilder();
            foreach (var c in filter)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    case '/': sb.Append("\\2f"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads managedBy from the group, then binds to that object to collect its name, mail,
        /// sAMAccountName and SID, and checks its schema class to see whether it is itself a group.
        /// A field stays null when its attribute is absent. Unlike the other lookups here, a
        /// failure is logged and then rethrown.
        /// </summary>
        private async Task<ManagerInfo> GetGroupManagerInfoAsync(LoginData loginData, string groupDN)
        {
            var managerInfo = new ManagerInfo();
            
            try
            {
                using (var groupEntry = GetDirectoryEntry(loginData, "LDAP://" + loginData.DomainName + "/" + groupDN.Replace("/", "\\/")))
                {
                    if (groupEntry.Properties.Contains("managedBy"))
                    {
                        var managerDN = groupEntry.Properties["managedBy"][0].ToString();
                        using (var managerEntry = GetDirectoryEntry(loginData, "LDAP://" + loginData.DomainName + "/" + managerDN.Replace("/", "\\/")))
                        {
                            // Check if manager is a group
                            managerInfo.IsGroup = managerEntry.SchemaClassName.Equals("group", StringComparison.OrdinalIgnoreCase);
                            managerInfo.DistinguishedName = managerDN;

                            // Get display name
                            if (managerEntry.Properties.Contains("displayName"))
                            {
                                managerInfo.DisplayName = Convert.ToString(managerEntry.Properties["displayName"].Value);
                            }
                            else if (managerEntry.Properties.Contains("name"))
                            {
                                managerInfo.DisplayName = Convert.ToString(managerEntry.Properties["name"].Value);
                            }

                            // Get email
                            if (managerEntry.Properties.Contains("mail"))
                            {
                                managerInfo.Email = Convert.ToString(managerEntry.Properties["mail"].Value);
                            }

                            // Get username and SID for group-to-group notification handling
                            if (managerEntry.Properties.Contains("sAMAccountName"))
                            {
                                managerInfo.Username = Convert.ToString(managerEntry.Properties["sAMAccountName"].Value);
                            }
                            if (managerEntry.Properties.Contains("objectSid"))
                            {
                                // objectSid is stored as a binary SID, and SecurityIdentifier
                                // turns it into the S-1-... string form that is saved with the
                                // request.
                                var sidBytes = (byte[])managerEntry.Properties["objectSid"].Value;
                                var sid = new System.Security.Principal.SecurityIdentifier(sidBytes, 0);
                                managerInfo.SIDValue = sid.Value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to get manager info for group {groupDN}");
                throw;
            }

            return managerInfo;
        }

        /// <summary>
        /// Carries manager attributes. Its string members stay null until GetGroupManagerInfoAsync
        /// sets them.
        /// </summary>
        private class ManagerInfo
        {
            public string Username { get; set; }
            public string DisplayName { get; set; }
            public string Email { get; set; }
            public string DistinguishedName { get; set; }
            public bool IsGroup { get; set; }
            public string SIDValue { get; set; }
        }

        /// <summary>
        /// Builds an HTML message for the manager and hands it to EmailHelper. Values taken from
        /// the directory or typed by the user are HTML-encoded before insertion. Errors are logged
        /// rather than thrown, so RequestAccess still returns success.
        /// </summary>
        private async Task SendAccessRequestEmailAsync(GroupAccessRequest request)
        {
            try
            {
                // Returns silently when there is no address to send to.
                if (string.IsNullOrEmpty(request.ManagerEmail))
                    return;

                // Get application base URL from request
                var baseUrl = System.Net.WebUtility.HtmlEncode($"{Request.Scheme}://{Request.Host}");
                var groupNameHtml = System.Net.WebUtility.HtmlEncode(request.TargetGroupName);
                var requesterDisplayNameHtml = System.Net.WebUtility.HtmlEncode(request.RequesterDisplayName);
                var requesterUsernameHtml = System.Net.WebUtility.HtmlEncode(request.RequesterUsername);
                // Line breaks become <br/> after encoding, so the inserted tags are not themselves
                // encoded.
                var requestMessageHtml = System.Net.WebUtility.HtmlEncode(request.RequestMessage).Replace("\n", "<br/>");
                
                // The subject gets the group name unencoded, and only the body is HTML.
                var subject = _uiTextService.GetText("email.access_request.subject", request.TargetGroupName);
                var body = $@"
                    <h2>{_uiTextService.GetText("email.access_request.title")}</h2>
                    <p>{_uiTextService.GetText("email.access_request.intro")}</p>
                    <table style='border-collapse: collapse; width: 100%;'>
                        <tr>
                            <td style='padding: 8px; border: 1px solid #ddd;'><strong>{_uiTextService.GetText("email.access_request.group")}:</strong></td>
                            <td style='padding: 8px; border: 1px solid #ddd;'>{groupNameHtml}</td>
                        </tr>
                        <tr>
                            <td style='padding: 8px; border: 1px solid #ddd;'><strong>{_uiTextService.GetText("email.access_request.requester")}:</strong></td>
                            <td style='padding: 8px; border: 1px solid #ddd;'>{requesterDisplayNameHtml} ({requesterUsernameHtml})</td>
                        </tr>
                        <tr>
                            <td style='padding: 8px; border: 1px solid #ddd;'><strong>{_uiTextService.GetText("email.access_request.date")}:</strong></td>
                            <td style='padding: 8px; border: 1px solid #ddd;'>{request.RequestDate:yyyy-MM-dd HH:mm:ss}</td>
                        </tr>
                        <tr>
                            <td style='padding: 8px; border: 1px solid #ddd;'><strong>{_uiTextService.GetText("email.access_request.message")}:</strong></td>
                            <td style='padding: 8px; border: 1px solid #ddd;'>{requestMessageHtml}</td>
                        </tr>
                    </table>
                    <p>{_uiTextService.GetText("email.access_request.action")}</p>
                    <p style='margin-top: 10px;'>
                        <a href='{baseUrl}' style='background-color: #007bff; color: white; padding: 10px 20px; text-decoration: none; border-radius: 5px; display: inline-block;'>
                            {_uiTextService.GetText("email.access_request.link_text")}
                        </a>
                    </p>
                    <p style='margin-top: 10px; font-size: 12px; color: #666;'>
                        {baseUrl}
                    </p>
                ";

                // Only the single address read from the manager object receives the message.
                await _emailHelper.SendRequestEmailAsync(subject, body, request.ManagerEmail);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error sending access request notification email to {request.ManagerEmail}");
            }
        }
    }
}
