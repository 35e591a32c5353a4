/*
 * Web API for listing, searching, adding, removing and editing members of directory groups, and
 * for showing who can change a group. Each action first gets the caller's stored login data
 * through LoginDataManager. It then opens a PrincipalContext or a DirectoryEntry with that data,
 * using explicit credentials or the process identity depending on UseCurrentUserAuth. Reads go
 * through DirectorySearcher, and CreateMemberObject turns each directory entry into a Member;
 * writes go through GroupPrincipal or the group's underlying DirectoryEntry. SettingsHelper flags
 * control editing, time-limited membership, managedBy permission checks, OU filtering, audit rows
 * and notification mail, and audit rows are saved only after the directory write they describe.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using static ADGroupManagerWeb.Helpers.WindowsAPI;

namespace ADGroupManagerWeb.Controllers.Api
{
    /// <summary>
    /// Routes resolve under api/Members, and only callers in the User role reach any action.
    /// ApiController makes model-binding failures return 400 before an action body runs.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "User")]
    public class MembersController : ControllerBase
    {
        /// <summary>
        /// Supplies the Fields table, which decides which member attributes PutMember may change,
        /// and the AuditDataLogs table that the write actions append to.
        /// </summary>
        private readonly SQLiteDBContext _dBContext;
        private readonly ILogger<MembersController> _logger;
        /// <summary>
        /// Passed to LoginDataManager on every request to recover the caller's domain, user name,
        /// password and auth mode from the authenticated principal.
        /// </summary>
        private readonly IDataProtectionProvider _dataProtectionProvider;
        /// <summary>
        /// Source of CommonSettings and NotificationSettings; each flag is read at the moment it is
        /// needed rather than copied into this controller.
        /// </summary>
        private readonly SettingsHelper _settingsHelper;
        private readonly EmailHelper _emailHelper;
        private readonly UITextService _uiTextService;
        /// <summary>
        /// Read only for the CommonSettings:ShowAllGroupOwners switch, which counts as false when
        /// the key is absent.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Creates the appropriate PrincipalContext based on the current user's authentication method.
        /// - When UseCurrentUserAuth = false: Uses explicit credentials (DomainName, UserName, Password)
        /// - When UseCurrentUserAuth = true: Uses current Windows identity (no credentials needed)
        /// </summary>
        private PrincipalContext GetPrincipalContext(LoginData loginData)
        {
            // In explicit-credential mode the context binds to the named domain as the stored
            // user; only the domain and user name go to the log, never the password.
            if (!loginData.UseCurrentUserAuth)
            {
                _logger.LogDebug("Using explicit credentials for PrincipalContext: DomainName={DomainName}, UserName={UserName}", 
                    loginData.DomainName, loginData.UserName);
                return new PrincipalContext(ContextType.Domain, loginData.DomainName, loginData.UserName, loginData.Password);
            }
            else
            {
                // The Windows identity is fetched only to name it in the log and is disposed on
                // return. The context itself gets no name or credentials, so it binds to the
                // machine's domain under the identity the process runs as.
                using var currentIdentity = WindowsIdentity.GetCurrent();
                _logger.LogDebug("Using current user's credentials for PrincipalContext: {CurrentUser}", currentIdentity.Name);
                return new PrincipalContext(ContextType.Domain);
            }
        }

        /// <summary>
        /// Creates the appropriate DirectoryEntry based on the current user's authentication method.
        /// - When UseCurrentUserAuth = false: Uses explicit credentials (DomainName, UserName, Password)
        /// - When UseCurrentUserAuth = true: Uses current Windows identity (no credentials needed)
        /// </summary>
        private DirectoryEntry GetDirectoryEntry(LoginData loginData, string path = null)
        {
            string getPath(string inPath)
            {
                if (string.IsNullOrEmpty(inPath))
                    return $"LDAP://{loginData.DomainName}";

                return inPath;
            }

            // The credential choice matches GetPrincipalContext, so LDAP binds and principal
            // lookups in the same request run as the same account.
            if (!loginData.UseCurrentUserAuth)
            {
                return new DirectoryEntry(getPath(path), loginData.UserName, loginData.Password);
            }
            else
            {
                return new DirectoryEntry(getPath(path));
            }
        }

        public MembersController(SQLiteDBContext context, ILogger<MembersController> logger, IDataProtectionProvider dataProtectionProvider,
            SettingsHelper settingsHelper, EmailHelper emailHelper, 
            UITextService uiTextService, IConfiguration configuration)
        {
            // Every dependency comes from dependency injection and is stored as given.
            _dBContext = context;
            _logger = logger;
            _dataProtectionProvider = dataProtectionProvider;

            _settingsHelper = settingsHelper;
            _emailHelper = emailHelper;
            _uiTextService = uiTextService;
            _configuration = configuration;
        }

        /// <summary>
        /// Returns the group's members as { Items, Count } for a grid, or only { Count = 0 } when
        /// no DN arrives. Lookup failures further down also end as an empty list, not an error
        /// status.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetMembersAsync(string dn)
        {
            //query string should exists and be non-empty
            _logger.LogDebug("Calling get group members for " + dn);
            var q = HttpContext.Request.Query;
            // Second attempt to read dn straight from the query string when model binding left the
            // parameter empty.
            if (string.IsNullOrEmpty(dn))
            {                
                _logger.LogWarning("Distinguished Name not specified! Let's try the backup version.");
                if (HttpContext.Request.Query.Count > 0)
                    dn = (string)q["dn"];
            }

            if (string.IsNullOrEmpty(dn))
            {
                _logger.LogError("Completely failed. Distinguished Name not specified!");
                return Ok(new { Count = 0 });
            }

            // The DN is URL- and HTML-decoded inside GetGroupMembersAsync, so the raw value is
            // passed here.
            var members = await GetGroupMembersAsync(dn, User);

            string sortFieldName = "Name"; // default sort field
            // The string is handed to Dynamic LINQ as an expression, so a client-supplied $orderby
            // is used only after IsValidMemberOrdering accepts every clause. Anything else keeps
            // the Name default and is logged.
            if (Request.Query.ContainsKey("$orderby"))
            {
                string requestedOrder = Request.Query["$orderby"];
                if (IsValidMemberOrdering(requestedOrder))
                    sortFieldName = requestedOrder;
                else
                    _logger.LogWarning("Ignoring unsupported sort expression: " + requestedOrder);
            }

            // Count comes from the unsorted list, which sorting does not shorten, so it equals
            // Items.Count. No paging is applied; all members are returned in one response.
            return Ok(new
            {
                Items = members.AsQueryable().OrderBy(sortFieldName).ToList(),
                Count = members.Count
            });
        }


        /// <summary>
        /// Writes the editable attributes of one user, found by the DistinguishedName in the body.
        /// Returns 400 when editing is disabled or any step throws. Otherwise it returns 200 with
        /// the submitted body, which also happens when no editable fields are configured or the
        /// user is not found.
        /// </summary>
        [HttpPut]
        public async Task<IActionResult> PutMember(string id, [FromBody] Member value)
        {
            try
            {
                if (!_settingsHelper.CommonSettings.AllowEditMemberData)
                    return BadRequest();

                // Only Member fields marked editable in the database are applied. A property sent
                // in the body but not listed here is ignored, even when it differs from the
                // directory.
                var fields = _dBContext.Fields.Where(x => x.FieldType == "Member" && x.IsEditable == true).ToList();
                if (fields.Count > 0)
                {
                    LoginData currentLoginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);

                    using PrincipalContext ctx = GetPrincipalContext(currentLoginData);
                    
                    // The lookup uses the caller's context, so the later Save runs with the
                    // caller's own directory rights.
                    UserPrincipalEx user = UserPrincipalEx.FindByIdentity(ctx, IdentityType.DistinguishedName, value.DistinguishedName);

                    if (user != null)
                    {
                        // Collects one "Label: 'old' -> 'new'" line per field that really changes;
                        // the same list feeds the audit Details and the notification mail.
                        List<string> loggingChanges = new List<string>{ };

                        // Field names are matched with case-sensitive Equals against fixed keys,
                        // and an editable field with any other name does nothing. Each branch
                        // records the change before assigning, so the old value is still readable
                        // when the log line is built.
                        foreach (var field in fields)
                        {
                            if (field.Name.Equals("displayName"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.DisplayName, value.DisplayName);
                                user.DisplayName = value.DisplayName;
                            }
                            if (field.Name.Equals("department"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.Department, value.Department);
                                user.Department = value.Department;
                            }
                            if (field.Name.Equals("description"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.Description, value.Description);
                                user.Description = value.Description;
                            }
                            if (field.Name.Equals("division"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.Division, value.Division);
                                user.Division = value.Division;
                            }
                            if (field.Name.Equals("company"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.Company, value.Company);
                                user.Company = value.Company;
                            }
                            if (field.Name.Equals("email"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.EmailAddress, value.Email);
                                user.EmailAddress = value.Email;
                            }
                            if (field.Name.Equals("employeeID"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.EmployeeId, value.EmployeeID);
                                user.EmployeeId = value.EmployeeID;
                            }
                            if (field.Name.Equals("employeeNumber"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.EmployeeNumber, value.EmployeeNumber);
                                user.EmployeeNumber = value.EmployeeNumber;
                            }
                            if (field.Name.Equals("jobTitle"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.JobTitle, value.JobTitle);
                                user.JobTitle = value.JobTitle;
                            }
                            if (field.Name.Equals("office"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.Office, value.Office);
                                user.Office = value.Office;
                            }
                            if (field.Name.Equals("telephoneNumber"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.VoiceTelephoneNumber, value.TelephoneNumber);
                                user.VoiceTelephoneNumber = value.TelephoneNumber;
                            }
                            if (field.Name.Equals("username"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.SamAccountName, value.Username);
                                user.SamAccountName = value.Username;
                            }
                            // Account status is compared as text but written from the
                            // AccountDisabled flag. A null Enabled is logged as '<empty>', and
                            // afterwards the account is enabled exactly when AccountDisabled is
                            // false.
                            if (field.Name.Equals("accountStatusText"))
                            {
                                string accountStatus = "";

                                var isEnabled = user.Enabled;
                                if (isEnabled.HasValue)
                                {
                                    accountStatus = isEnabled.Value ? "Enabled" : "Disabled";
                                }

                                ChangeLogEntry(loggingChanges, field.DisplayName, accountStatus, value.AccountStatusText);
                                user.Enabled = !value.AccountDisabled;
                            }
                            if (field.Name.Equals("firstName"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.GivenName, value.FirstName);
                                user.GivenName = value.FirstName;
                            }
                            if (field.Name.Equals("lastName"))
                            {
                                ChangeLogEntry(loggingChanges, field.DisplayName, user.Surname, value.LastName);
                                user.Surname = value.LastName;
                            }
                        }

                        // One Save commits all attribute changes together. If it throws, nothing
                        // is audited or mailed and the catch returns 400 with the exception
                        // message.
                        user.Save();

                        if (_settingsHelper.CommonSettings.IsLoggingEnabled)
                        {
                            // Details joins the change lines with commas. With no real changes the
                            // row is still written, and Details reads "Edited values()".
                            _dBContext.AuditDataLogs.Add(new LoggingData
                            {
                                ManagerName = User.Identity.Name,
                                ManagerUsername = currentLoginData.UserName,
                                Type = LoggingData.AUDIT_TYPE_EDIT_MEMBER,
                                TargetName = value.Name,
                                TargetUsername = value.Username,
                                GroupName = string.Empty,
                                Details = $"Edited values({String.Join(',', loggingChanges)})",
                                DateInt = DateTime.Now.Ticks
                            });
                            // This SaveChanges stores only the audit row; Save has already
                            // committed the directory change.
                            _dBContext.SaveChanges();
                        }
                        // Send notification if enabled
                        var notificationSettings = _settingsHelper.NotificationSettings;
                        // Mail is sent only when both the global instant-notification switch and
                        // the per-event switch are on. The send is awaited, so a mail exception
                        // reaches the catch and returns 400 even though the directory change is
                        // already saved.
                        if (notificationSettings.EnableInstantNotifications && notificationSettings.NotifyOnUserEdit)
                        {
                            await _emailHelper.SendNotificationAsync(
                                "User Edited",
                                value.Name,
                                User.Identity.Name,
                                loggingChanges);
                        }
                    }
                    else
                        _logger.LogError("UserPrincipalEx NotFound");
                }

                // Echoes the submitted object, not a fresh read from the directory.
                return Ok(value);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to edit member data!");
                return BadRequest($"Editing failed: {e.Message}");
            }
        }

        /// <summary>
        /// Accepts a comma-separated list of "Property [direction]" clauses. "Name desc, Email"
        /// passes. "Name," fails on its empty second clause, "Name desc x" fails with three words,
        /// and "Foo" fails because Member has no such property.
        /// </summary>
        private static bool IsValidMemberOrdering(string ordering)
        {
            if (string.IsNullOrWhiteSpace(ordering))
                return false;

            foreach (var clause in ordering.Split(','))
            {
                var parts = clause.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts.Length > 2)
                    return false;

                // Only public instance properties of Member qualify, and the name match ignores
                // case, so "email" is accepted for Email.
                if (typeof(Member).GetProperty(parts[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) == null)
                    return false;

                // The direction word, when present, must be one of the four listed forms, compared
                // ignoring case.
                if (parts.Length == 2 &&
                    !parts[1].Equals("asc", StringComparison.OrdinalIgnoreCase) &&
                    !parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase) &&
                    !parts[1].Equals("ascending", StringComparison.OrdinalIgnoreCase) &&
                    !parts[1].Equals("descending", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Adds nothing when the two values are equal once null and empty are treated alike: (null,
        /// "") gives '&lt;empty&gt;' on both sides and no entry. ('IT', 'HR') with label Department
        /// adds Department: 'IT' -&gt; 'HR'. The comparison is ordinal and case-sensitive, so 'it'
        /// against 'IT' counts as a change.
        /// </summary>
        internal static void ChangeLogEntry(List<string> list, string fieldName, string oldValue, string newValue)
        {
            var ol = string.IsNullOrEmpty(oldValue) ? "<empty>" : oldValue;
            var nv = string.IsNullOrEmpty(newValue) ? "<empty>" : newValue;

            if (!ol.Equals(nv))
                list.Add($"{fieldName}: '{ol}' -> '{nv}'");
        }

        /// <summary>
        /// Searches the directory for candidates to add. type selects object kinds by decimal digit
        /// (see GetNewMembersAsync), and a missing query or a type below 1 returns an empty 200.
        /// </summary>
        [HttpGet("Find")]
        public async Task<IActionResult> FindMembersAsync(string query, int type)
        {
            if (string.IsNullOrEmpty(query) || type < 1)
                return Ok();

            List<Member> members = null;
            // URL-decoding runs first and HTML entities are decoded after it, so 'a%26amp%3Bb'
            // becomes 'a&amp;b' and then 'a&b'.
            string cleanQuery = System.Net.WebUtility.HtmlDecode(System.Net.WebUtility.UrlDecode(query));
            try
            {
                _logger.LogDebug("Searching object type: " + type + "; query: " + cleanQuery);

                members = await GetNewMembersAsync(cleanQuery, type, User);

                // Without braces these ifs group as follows: more than zero results branch into
                // one or many, and the else belongs to the outer test (none found).
                if (members.Count > 0)
                    if (members.Count == 1)
                        _logger.LogDebug("Found one object - " + members[0].DistinguishedName);
                    else
                        foreach (Member m in members)
                            _logger.LogDebug("Found multiple objects - " + m.DistinguishedName);
                else
                    _logger.LogDebug("No Objects Found!");
            }
            catch (Exception e)
            {
                // A failed search is only logged. members stays null, so the action answers 200
                // with a null body.
                _logger.LogError(e, "Failed to find AD object.");
            }

            return Ok(members);
        }

        /// <summary>
        /// Adds principals, given by SID or another identity string, to a group. Every outcome is a
        /// 200 carrying MembersAdded, MembersFailed, CompleteFail and ErrorMessage instead of an
        /// error status. A ttlMinutes above zero asks for expiring membership and needs
        /// EnableTimeLimitedMembership.
        /// </summary>
        [HttpPost("AddNewGroupMembers")]
        public async Task<IActionResult> AddNewGroupMembersAsync([FromForm]string groupDN, [FromForm]List<string> newMembersSIDs, [FromForm]int? ttlMinutes = null)
        {
            int membersAdded = 0;
            int membersFailed = 0;
            bool completeFail = false;
            var errorMessage = string.Empty;
            // Names of members that were added, used only to build the notification lines.
            List<string> addedMemberNames = new List<string>();

            try
            {
                // Same URL-then-HTML decoding as the other actions, applied to the group DN.
                var cleanGroupDn = System.Net.WebUtility.HtmlDecode(System.Net.WebUtility.UrlDecode(groupDN));

                LoginData loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
                if (loginData == null)
                {
                    _logger.LogError("Failed to get current user login data.");
                    await HttpContext.SignOutAsync();
                }

                // Validate TTL is only used when feature is enabled
                if (ttlMinutes.HasValue && ttlMinutes.Value > 0 && !_settingsHelper.CommonSettings.EnableTimeLimitedMembership)
                {
                    // When the feature is off, a TTL request is refused as a whole before the
                    // group is even looked up. A null, zero or negative ttlMinutes counts as no
                    // TTL.
                    _logger.LogWarning("Time-limited membership requested but feature is disabled in settings");
                    return Ok(new { MembersAdded = 0, MembersFailed = 0, CompleteFail = true, ErrorMessage = "Time-limited membership feature is not enabled. Please contact your administrator." });
                }

                using (PrincipalContext ctx = GetPrincipalContext(loginData))
                {
                    _logger.LogDebug("PrincipalContext: " + ctx.ConnectedServer + "; " + ctx.Name + "; " + ctx.ContextType + "; " +
                                     ctx.UserName);

                    // If the DN does not resolve to a group, nothing is added and the response
                    // reports zero counts with CompleteFail false.
                    GroupPrincipal g = GroupPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, cleanGroupDn);

                    if (g != null)
                    {
                        // With CheckPermsToWriteMembers on, the group's managedBy account must
                        // hold write rights on member (see CheckUserPermission) before any member
                        // is touched.
                        if (_settingsHelper.CommonSettings.CheckPermsToWriteMembers &&
                            !CheckUserPermission(cleanGroupDn, loginData, ctx))
                        {
                            return Ok(new { MembersAdded = 0, MembersFailed = false, CompleteFail = true, ErrorMessage = "Access denied, no permission for 'writeMembers'!" });
                        }
                        
                        // Each identity gets its own try, so one bad entry raises MembersFailed
                        // and the rest still run. The exception is a COM error on the TTL path,
                        // which ends the loop.
                        foreach (string newMemberSID in newMembersSIDs)
                        {
                            try
                            {
                                var cleanSid = System.Net.WebUtility.HtmlDecode(System.Net.WebUtility.UrlDecode(newMemberSID));
                                _logger.LogDebug("Locating AD object by " + cleanSid);

                                // The decoded identity string is resolved in the caller's context;
                                // a null result counts as a failure further down.
                                GeneralPrincipal memberPrincipal = GeneralPrincipal.FindByIdentity(ctx, cleanSid);

                                if (memberPrincipal != null)
                                {
                                    // Members outside the AllowedOU list are refused one at a
                                    // time. The shared errorMessage is set to a fixed text, so the
                                    // client learns that at least one was refused.
                                    if (!IsInAllowedOU(memberPrincipal.DistinguishedName))
                                    {
                                        _logger.LogWarning("Refused to add {Dn}: not in any AllowedOU.", memberPrincipal.DistinguishedName ?? string.Empty);
                                        membersFailed++;
                                        errorMessage = "One or more members are outside the allowed OUs configured by your administrator.";
                                        continue;
                                    }

                                    _logger.LogInformation("Adding " + memberPrincipal.Name + " to " + g.Name);

                                    // If TTL is specified and feature is enabled, use the DirectoryEntry approach with special syntax
                                    if (ttlMinutes.HasValue && ttlMinutes.Value > 0 && _settingsHelper.CommonSettings.EnableTimeLimitedMembership)
                                    {
                                        // The TTL path skips GroupPrincipal.Members and writes the
                                        // member attribute directly, because the expiry travels
                                        // inside the value itself. Minutes become seconds, so 90
                                        // minutes gives 5400.
                                        DirectoryEntry groupDirectoryEntry = (DirectoryEntry)g.GetUnderlyingObject();
                                        int ttlSeconds = ttlMinutes.Value * 60;
                                        
                                        // Validate DN is not null or empty before TTL operation
                                        string memberDN = memberPrincipal.DistinguishedName;
                                        if (string.IsNullOrWhiteSpace(memberDN))
                                        {
                                            _logger.LogError("Member " + memberPrincipal.Name + " has null or empty DistinguishedName");
                                            membersFailed++;
                                            continue;
                                        }
                                        
                                        // Use special TTL syntax: <TTL=seconds,distinguishedName>
                                        string memberWithTTL = $"<TTL={ttlSeconds},{memberDN}>";
                                        _logger.LogDebug("Adding member with TTL format: " + memberWithTTL);
                                        
                                        try
                                        {
                                            // The value looks like
                                            // <TTL=5400,CN=Ann,OU=Staff,DC=example,DC=org>.
                                            // CommitChanges writes it at once, separately from the
                                            // g.Save call after the loop.
                                            groupDirectoryEntry.Properties["member"].Add(memberWithTTL);
                                            groupDirectoryEntry.CommitChanges();
                                            groupDirectoryEntry.Close();
                                            
                                            _logger.LogInformation($"Successfully added {memberPrincipal.Name} with TTL of {ttlMinutes.Value} minutes ({ttlSeconds} seconds)");
                                            membersAdded++;
                                            addedMemberNames.Add(memberPrincipal.Name);
                                            
                                            // Log the time-limited membership activity
                                            if (_settingsHelper.CommonSettings.IsLoggingEnabled)
                                            {
                                                // Details records the expiry in minutes. Like every
                                                // audit row in this action, it reaches SQLite only
                                                // through the SaveChanges after the loop.
                                                _dBContext.AuditDataLogs.Add(new LoggingData
                                                {
                                                    ManagerName = User.Identity.Name,
                                                    ManagerUsername = User.Identity.Name,
                                                    Type = "Add member (temporary)",
                                                    TargetName = memberPrincipal.Name,
                                                    GroupName = g.Name,
                                                    Details = $"Expires after {ttlMinutes.Value} minutes",
                                                    DateInt = DateTime.Now.Ticks
                                                });
                                            }
                                        }
                                        catch (System.DirectoryServices.DirectoryServicesCOMException comEx)
                                        {
                                            // COM-specific error
                                            _logger.LogError(comEx, $"COM Exception adding member with TTL. Error code: {comEx.ErrorCode}");
                                            
                                            // Check if it's a PAM-related error
                                            if (comEx.ErrorCode == -2147016672) // 0x80072020
                                            {
                                                // This specific COM error code gets a message about
                                                // the server prerequisites for TTL links; any other
                                                // COM error passes on its own message.
                                                errorMessage = "Server rejected TTL request. Please verify PAM feature is enabled and Forest Functional Level is Windows Server 2016 or higher.";
                                                _logger.LogError("PAM feature may not be enabled or Forest Functional Level too low");
                                            }
                                            else
                                            {
                                                errorMessage = "Failed to add member with time limit: " + comEx.Message;
                                            }
                                            
                                            // A COM failure on a TTL add marks the whole request
                                            // CompleteFail and stops the loop, so later identities
                                            // are neither tried nor counted.
                                            membersFailed++;
                                            completeFail = true;
                                            break; // Stop processing if one fails
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any other error here counts one failure, and the
                                            // loop continues with the next identity.
                                            _logger.LogError(ex, "Unexpected error adding member with TTL");
                                            errorMessage = "Failed to add member: " + ex.Message;
                                            membersFailed++;
                                        }
                                    }
                                    else
                                    {
                                        // Normal member addition (no TTL)
                                        if (memberPrincipal.Sid != null)
                                        {
                                            _logger.LogDebug("memberPrincipal.Sid not null, use method 1");
                                            // With a SID, the add is only staged on the
                                            // GroupPrincipal and written by g.Save after the loop.
                                            // The branch below instead writes the DN into member
                                            // and commits immediately.
                                            g.Members.Add(ctx, IdentityType.Sid, memberPrincipal.Sid.Value);
                                        }
                                        else
                                        {
                                            _logger.LogDebug("memberPrincipal.Sid is null, use method 2");
                                            DirectoryEntry groupDE = (DirectoryEntry)g.GetUnderlyingObject();
                                            groupDE.Properties["member"].Add(memberPrincipal.DistinguishedName);
                                            groupDE.CommitChanges();
                                        }

                                        // The audit row is queued before g.Save runs, so the
                                        // counts and audit entries describe staged adds at this
                                        // point.
                                        if (_settingsHelper.CommonSettings.IsLoggingEnabled)
                                        {
                                            _dBContext.AuditDataLogs.Add(new LoggingData
                                            {
                                                ManagerName = User.Identity.Name,
                                                ManagerUsername = loginData.UserName,
                                                Type = LoggingData.AUDIT_TYPE_ADD,
                                                TargetName = memberPrincipal.Name,
                                                TargetUsername = memberPrincipal.SamAccountName,
                                                GroupName = g.Name,
                                                Details = "",
                                                DateInt = DateTime.Now.Ticks
                                            });
                                        }

                                        _logger.LogInformation("Successfully added " + memberPrincipal.Name + " to " + g.Name);
                                        membersAdded++;
                                        addedMemberNames.Add(memberPrincipal.Name);
                                    }
                                }
                                else
                                {
                                    _logger.LogWarning("Could not find AD object by SID = " + cleanSid);
                                    membersFailed++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An identity that is already in the group raises
                                // PrincipalExistsException and is skipped without counting as
                                // added or failed.
                                if (ex is PrincipalExistsException)
                                {
                                    _logger.LogWarning("PrincipalExistsException: " + ex.Message);
                                    continue;
                                }

                                membersFailed++;
                                _logger.LogError(ex, "Error adding " + newMemberSID + " to group " + g.Name);
                            }
                        }

                        // Commits every staged SID-based add in one write. If this throws, the
                        // outer catch sets CompleteFail and the queued audit rows are never saved,
                        // because SaveChanges is not reached.
                        g.Save();
                        _dBContext.SaveChanges();

                        // Send notification if enabled
                        var notificationSettings = _settingsHelper.NotificationSettings;
                        // The notification lists one line per added name. It is sent whenever both
                        // switches are on, even if the list is empty.
                        if (notificationSettings.EnableInstantNotifications && notificationSettings.NotifyOnUserAdd)
                        {
                            List<string> changes = new List<string>();
                            foreach (var addedMemberName in addedMemberNames)
                            {
                                changes.Add($"Member '{addedMemberName}' was added to group '{g.Name}'.");
                            }
                            await _emailHelper.SendNotificationAsync(
                                "Member Added", 
                                g.Name, 
                                User.Identity.Name,
                                changes);
                        }
                    }
                    else
                    {
                        _logger.LogError("Cannot find group!");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the per-member handling ends here. The counts gathered so
                // far are still returned, together with CompleteFail true and the message.
                completeFail = true;
                errorMessage = ex.Message;
                _logger.LogError(ex, "Adding new members to the group completely failed!");
            }

            return Ok(new { MembersAdded = membersAdded, MembersFailed = membersFailed, CompleteFail = completeFail, ErrorMessage = errorMessage });
        }

        /// <summary>
        /// Decides whether the group's managedBy account may write its members. It reads managedBy,
        /// then requires the signed-in manager to be that object or to belong to it when it is a
        /// group. It then reads the managedBy account's sAMAccountName and scans the group's ACL
        /// for rules that name that account. Any exception gives false.
        /// </summary>
        private bool CheckUserPermission(string groupDn, LoginData loginData, PrincipalContext ctx)
        {
            try
            {
                string managedBy = string.Empty;

                // Slashes inside the DN are escaped as '\/' so the ADSI path does not read them as
                // separators: CN=Sales/EU,OU=G becomes CN=Sales\/EU,OU=G.
                using (DirectoryEntry de =
                    GetDirectoryEntry(loginData, $"LDAP://{loginData.DomainName}/{groupDn.Replace("/", "\\/")}"))
                {
                    _logger.LogDebug("CheckUserPermission binding to '" + groupDn + "' to read managedBy attribute.");

                    if (de.Properties.Contains("managedBy"))
                    {
                        // Only the first managedBy value is read, and it is lowercased so the
                        // later comparisons with the manager DN and memberships ignore case.
                        managedBy = Convert.ToString(de.Properties["managedBy"][0]); //Get managedBy Distinguished Name
                        managedBy = managedBy.ToLower();
                        _logger.LogDebug("CheckUserPermission managedBy is '" + managedBy + "'");
                    }

                    if (string.IsNullOrEmpty(managedBy))
                    {
                        _logger.LogDebug("CheckUserPermission failed, managedBy is empty for group - '" + groupDn + "'");
                        return false;
                    }

                    _logger.LogDebug("CheckUserPermission loading manager data.");
                    //Load manager info
                    ManagerData managerData = new ManagerData(loginData.UserSamAccountName, loginData.UserSIDValue,
                        _logger);
                    // ManagerData supplies the signed-in manager's DN and the Memberships list
                    // used below; the returned code is only written to the debug log.
                    int loadRes = managerData.GetManagerData(loginData);
                    _logger.LogDebug("CheckUserPermission manager data load results - " + loadRes);
                    string managerDN = managerData.DistinguishedName;
                    _logger.LogDebug("CheckUserPermission manager DN - " + managerDN);
                    // A direct match means the manager is the managedBy object itself. Otherwise
                    // managedBy must be a group whose lowercased DN appears in the manager's
                    // Memberships. A managedBy object that is neither the manager nor a group
                    // gives false.
                    if (managedBy.Equals(managerDN.ToLower()))
                    {
                        _logger.LogDebug("CheckUserPermission managedBy equals to managerDN");
                    }
                    else
                    {
                        _logger.LogDebug("CheckUserPermission managedBy does not equal to managerDN. Try to check if managedBy is a group");

                        using (DirectoryEntry managedByGroupEntry =
                               GetDirectoryEntry(loginData, $"LDAP://{loginData.DomainName}/{managedBy.Replace("/", "\\/")}"))
                        {
                            string scName = managedByGroupEntry.SchemaClassName.ToLower();
                            _logger.LogDebug("CheckUserPermission managedByGroupEntry.SchemaClassName - " + scName);

                            if (scName == "group")
                            {
                                _logger.LogDebug("CheckUserPermission managedBy is a group object");

                                bool found = false;

                                foreach (var membership in managerData.Memberships)
                                {
                                    if (membership.ToLower().Equals(managedBy))
                                    {
                                        _logger.LogDebug("CheckUserPermission '" + managerDN + "' is direct or indirect member of " + managedBy);
                                        found = true;
                                        break;
                                    }
                                }

                                if (!found)
                                {
                                    string errorMessage = "CheckUserPermission failed, '" + managerDN + "' is not a member of '" + managedBy + "'";
                                    _logger.LogDebug(errorMessage);
                                    return false;
                                }
                            }
                            else
                            {
                                _logger.LogDebug("CheckUserPermission failed, managedBy is not a group object");
                                return false;
                            }
                        }
                    }

                    //Try to get the AD user object
                    string userName = string.Empty;
                    // managedBy is bound again here to read its sAMAccountName. ACL identities are
                    // matched against that name, not against the manager's own account.
                    using (DirectoryEntry userDE =
                           GetDirectoryEntry(loginData, $"LDAP://{loginData.DomainName}/{managedBy.Replace("/", "\\/")}"))
                    {
                        if (userDE.Properties.Contains("sAMAccountName"))
                        {
                            userName = Convert.ToString(userDE.Properties["sAMAccountName"][0]);
                            _logger.LogDebug("CheckUserPermission read managed by sAMAccountName - '" + userName + "'");
                        }
                        else
                        {
                            string errorMessage = "CheckUserPermission failed, cannot read sAMAccountName for '" + managedBy + "'";
                            _logger.LogDebug(errorMessage);
                            return false;
                        }
                    }

                    //get the security descriptor options
                    de.RefreshCache(new string[] { "ntSecurityDescriptor", "sAMAccountName" });
                    // RefreshCache loads ntSecurityDescriptor before ObjectSecurity is read. The
                    // rules, explicit and inherited, are translated to NTAccount form such as
                    // DOMAIN\name, so the name part can be compared.
                    ActiveDirectorySecurity security = de.ObjectSecurity;
                    Guid memberAttrGuid = new Guid("bf9679c0-0de6-11d0-a285-00aa003049e2");
                    // A rule whose ObjectType is Guid.Empty is not limited to one property, so it
                    // also covers member.
                    Guid allPropertiesGuid = Guid.Empty;

                    //iterate through the rules
                    AuthorizationRuleCollection rules =
                        security.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));

                    foreach (ActiveDirectoryAccessRule rule in rules)
                    {
                        var extractedSamAccountName = ExtractSamAccountName(rule.IdentityReference.Value);
                        
                        _logger.LogDebug("CheckUserPermission rule = " + rule);
                        _logger.LogDebug("CheckUserPermission rule.IdentityReference = " + rule.IdentityReference);
                        _logger.LogDebug("CheckUserPermission userPrincipal.SamAccountName = " + userName);
                        
                        // Only the part after the backslash is compared, ignoring case.
                        if (userName.Equals(extractedSamAccountName, StringComparison.OrdinalIgnoreCase)) //User name  
                        {
                            _logger.LogDebug("CheckUserPermission rule found, check if includes 'writeMembers' permission. ActiveDirectoryRights = " +
                                             rule.ActiveDirectoryRights + "; ObjectType = " + rule.ObjectType);
                            // Rules are read in the ACL's order. The first rule with WriteProperty
                            // for the managedBy account on member or on all properties decides:
                            // an allow rule grants access, a deny rule refuses it.
                            if ((rule.ActiveDirectoryRights & ActiveDirectoryRights.WriteProperty) != 0)
                            {
                                if (rule.ObjectType == memberAttrGuid || rule.ObjectType == allPropertiesGuid)
                                {
                                    if (rule.AccessControlType == AccessControlType.Deny)
                                        return false;
                                    _logger.LogDebug("CheckUserPermission This user has permissions to write group members.");
                                    return true;
                                }
                            }

                            // A rule for the account without WriteProperty on member or on all
                            // properties decides nothing, and the scan moves on to the next rule.
                            _logger.LogDebug("CheckUserPermission This user has no 'writeMembers' permissions.");
                        }
                    }
                }

                // Reaching this point means no rule decided, which is treated as no permission.
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CheckUserPermission Error");
            }

            return false;
        }
        
        /// <summary>
        /// Always answers 200 with { Success, Owners }. A disabled feature, a missing login or an
        /// exception is shown by Success false and an empty list.
        /// </summary>
        [HttpGet("GetGroupOwners")]
        public IActionResult GetGroupOwners([FromQuery] string groupDN)
        {
            try
            {
                // Check if feature is enabled
                if (!_configuration.GetValue<bool>("CommonSettings:ShowAllGroupOwners", false))
                {
                    return Ok(new { Success = false, Message = "Feature not enabled", Owners = new List<OwnerInfo>() });
                }

                var cleanGroupDn = System.Net.WebUtility.HtmlDecode(System.Net.WebUtility.UrlDecode(groupDN));
                _logger.LogDebug("GetGroupOwners for: " + cleanGroupDn);
                
                LoginData loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
                if (loginData == null)
                {
                    _logger.LogError("GetGroupOwners: Failed to get current user login data.");
                    return Ok(new { Success = false, Message = "Authentication failed", Owners = new List<OwnerInfo>() });
                }

                // The decoded DN goes to the private overload, which merges managedBy and
                // ACL-based owners.
                var owners = GetGroupOwners(cleanGroupDn, loginData);
                
                return Ok(new { Success = true, Owners = owners });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetGroupOwners API Error");
                return Ok(new { Success = false, Message = ex.Message, Owners = new List<OwnerInfo>() });
            }
        }

        /// <summary>
        /// Builds the owner list in two passes: the managedBy object first, then each account that
        /// an allow rule grants WriteProperty on member or on all properties. Names are
        /// deduplicated ignoring case, so an account that is both managedBy and in an ACE appears
        /// once, tagged ManagedBy. An exception returns whatever was collected up to that point.
        /// </summary>
        private List<OwnerInfo> GetGroupOwners(string groupDn, LoginData loginData)
        {
            var owners = new List<OwnerInfo>();
            var seenSamAccountNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            // System/Built-in principals to exclude from ACE-based ownership
            var builtInPrincipals = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                // Administrative groups
                "Domain Admins", "Enterprise Admins", "Account Operators",
                // System accounts
                "SYSTEM", "Administrators",
                // Built-in groups - access to ALL groups, not real ownership
                "ENTERPRISE DOMAIN CONTROLLERS", "Domain Controllers",
                // Schema, certificate and Exchange groups
                "Schema Admins", "Cert Publishers", "Organization Management", "Exchange Servers"
            };

            try 
            {
                using (DirectoryEntry de = GetDirectoryEntry(loginData, $"LDAP://{loginData.DomainName}/{groupDn.Replace("/", "\\/")}"))
                {
                    // 1. Check managedBy
                    string? managedByDn = null;
                    if (de.Properties.Contains("managedBy"))
                    {
                        managedByDn = Convert.ToString(de.Properties["managedBy"][0]);
                        _logger.LogDebug("GetGroupOwners managedBy: " + managedByDn);
                        
                        // If resolution returns null, managedBy is left out entirely rather than
                        // listed by its DN.
                        var managedByOwner = ResolveOwnerByDN(loginData, managedByDn, "ManagedBy");
                        if (managedByOwner != null) 
                        {
                            owners.Add(managedByOwner);
                            if (!string.IsNullOrEmpty(managedByOwner.SamAccountName))
                            {
                                seenSamAccountNames.Add(managedByOwner.SamAccountName);
                            }
                        }
                    }

                    // 2. Check ACEs for WriteMembers permission
                    de.RefreshCache(new string[] { "ntSecurityDescriptor" });
                    var security = de.ObjectSecurity;
                    
                    Guid memberAttrGuid = new Guid("bf9679c0-0de6-11d0-a285-00aa003049e2");
                    Guid allPropertiesGuid = Guid.Empty;

                    var rules = security.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));

                    foreach (ActiveDirectoryAccessRule rule in rules)
                    {
                        // Only allow rules carrying WriteProperty go on to the checks below; deny
                        // rules are passed over and remove nobody from the list.
                        if (rule.AccessControlType != AccessControlType.Allow) continue;
                        if ((rule.ActiveDirectoryRights & ActiveDirectoryRights.WriteProperty) == 0) continue;

                        if (rule.ObjectType == memberAttrGuid || rule.ObjectType == allPropertiesGuid)
                        {
                            string identityValue = rule.IdentityReference.Value;

                            // Skip unresolved SIDs
                            if (identityValue.StartsWith("S-1-5-32-") || 
                                identityValue.StartsWith("S-1-5-21-"))
                            {
                                // An identity that is still in SID form after translation has no
                                // account name to show or look up, so it is skipped.
                                _logger.LogDebug("GetGroupOwners skipping unresolved SID: " + identityValue);
                                continue;
                            }

                            // From here on only the bare name is used, so DOMAIN\HelpDesk becomes
                            // HelpDesk for the exclusion checks, the duplicate check and the
                            // lookup.
                            string identityName = ExtractSamAccountName(identityValue);

                            // Apply same built-in exclusion in ACL loop
                            if (builtInPrincipals.Contains(identityName))
                            {
                                _logger.LogDebug("GetGroupOwners skipping built-in: " + identityName);
                                continue;
                            }

                            // Filter out system/service accounts
                            if (identityName.StartsWith("MSOL_", StringComparison.OrdinalIgnoreCase) ||
                                identityName.StartsWith("pGMSA_", StringComparison.OrdinalIgnoreCase) ||
                                identityName.EndsWith("$", StringComparison.Ordinal) ||
                                identityName.Equals("Exchange Windows Permissions", StringComparison.OrdinalIgnoreCase) ||
                                identityName.Equals("Exchange Trusted Subsystem", StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.LogDebug("GetGroupOwners skipping system/service account: " + identityName);
                                continue;
                            }

                            // Skip if this person was already added as managedBy owner
                            if (seenSamAccountNames.Contains(identityName))
                            {
                                _logger.LogDebug("GetGroupOwners skipping duplicate (already managedBy): " + identityName);
                                continue;
                            }
                            
                            // Avoid duplicates
                            seenSamAccountNames.Add(identityName);
                            // The name is marked as seen before the lookup, so several ACEs for
                            // one account (for example explicit and inherited) add a single entry.
                            // If the lookup finds nothing, an entry using the name as its display
                            // name is still added.
                            var owner = ResolveOwnerBySamAccountName(loginData, identityName, "WriteMembersACL");
                            if (owner != null)
                            {
                                owners.Add(owner);
                            }
                            else
                            {
                                owners.Add(new OwnerInfo
                                {
                                    SamAccountName = identityName,
                                    DisplayName = identityName,
                                    OwnerType = "WriteMembersACL",
                                    IsGroup = false
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetGroupOwners Error for " + groupDn);
            }

            return owners;
        }

        /// <summary>
        /// Binds the DN with the caller's credentials and reads objectClass, displayName,
        /// sAMAccountName and mail. Missing attributes become empty strings, and DisplayName falls
        /// back to sAMAccountName. Any bind or read failure returns null.
        /// </summary>
        private OwnerInfo? ResolveOwnerByDN(LoginData loginData, string distinguishedName, string ownerType)
        {
            try
            {
                using (DirectoryEntry entry = GetDirectoryEntry(loginData, $"LDAP://{loginData.DomainName}/{distinguishedName.Replace("/", "\\/")}"))
                {
                    // Determine whether this owner is a group or a user
                    string objectClass = "";
                    if (entry.Properties.Contains("objectClass"))
                    {
                        var classes = entry.Properties["objectClass"];
                        // For top, group this yields group; for top, person, organizationalPerson,
                        // user it yields user, so only group objects set IsGroup.
                        objectClass = Convert.ToString(classes[classes.Count - 1]) ?? ""; // Last value is most specific
                    }
                    bool isGroup = objectClass.Equals("group", StringComparison.OrdinalIgnoreCase);

                    string? displayName = entry.Properties.Contains("displayName") 
                        ? Convert.ToString(entry.Properties["displayName"].Value) 
                        : "";
                    string? samAccountName = entry.Properties.Contains("sAMAccountName") 
                        ? Convert.ToString(entry.Properties["sAMAccountName"].Value) 
                        : "";
                    string? email = entry.Properties.Contains("mail") 
                        ? Convert.ToString(entry.Properties["mail"].Value) 
                        : "";

                    return new OwnerInfo
                    {
                        DistinguishedName = distinguishedName,
                        SamAccountName = samAccountName,
                        DisplayName = !string.IsNullOrEmpty(displayName) ? displayName : samAccountName,
                        Email = email,
                        OwnerType = ownerType,
                        IsGroup = isGroup
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ResolveOwnerByDN Error for " + distinguishedName);
                return null;
            }
        }

        /// <summary>
        /// Looks the name up as a user first and as a group second, both by sAMAccountName, so a
        /// user wins when both exist. Groups get no Email. Returns null when neither is found or
        /// the lookup throws.
        /// </summary>
        private OwnerInfo? ResolveOwnerBySamAccountName(LoginData loginData, string samAccountName, string ownerType)
        {
            try
            {
                using (var context = GetPrincipalContext(loginData))
                {
                    // Try User first
                    var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, samAccountName);
                    if (user != null)
                    {
                        return new OwnerInfo
                        {
                            DistinguishedName = user.DistinguishedName,
                            SamAccountName = user.SamAccountName,
                            DisplayName = !string.IsNullOrEmpty(user.DisplayName) ? user.DisplayName : user.SamAccountName,
                            Email = user.EmailAddress,
                            OwnerType = ownerType,
                            IsGroup = false
                        };
                    }
                    
                    // Try Group
                    var group = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, samAccountName);
                    if (group != null)
                    {
                        return new OwnerInfo
                        {
                            DistinguishedName = group.DistinguishedName,
                            SamAccountName = group.SamAccountName,
                            DisplayName = !string.IsNullOrEmpty(group.DisplayName) ? group.DisplayName : group.SamAccountName,
                            Email = null,
                            OwnerType = ownerType,
                            IsGroup = true
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ResolveOwnerBySamAccountName Error for " + samAccountName);
            }
            return null;
        }

        /// <summary>
        /// Extracts SAM account name from identity reference value
        /// Handles: DOMAIN\User, DOMAIN\Group, LOCAL\Administrators, BUILTIN\Administrators
        /// Falls back to raw value if no backslash found
        /// </summary>
        private string ExtractSamAccountName(string identityReferenceValue)
        {
            // Standard AD format: DOMAIN\Username or DOMAIN\Groupname
            // Also handles: LOCAL\Administrators, BUILTIN\Administrators
            var parts = identityReferenceValue.Split('\\');
            // Takes the text after the first backslash: 'CORP\jdoe' gives 'jdoe', 'Everyone' stays
            // 'Everyone', and 'A\B\C' gives 'B'.
            return parts.Length > 1 ? parts[1] : parts[0];
        }

        /// <summary>
        /// Removal counterpart of the add action. It takes SID or GUID strings in removeMembersSIDs
        /// and answers 200 with MembersRemoved, MembersFailed, CompleteFail and ErrorMessage.
        /// </summary>
        [HttpPost("RemoveMembers")]
        public async Task<IActionResult> RemoveGroupMembersAsync([FromForm] string groupDN, [FromForm]List<string> removeMembersSIDs)
        {
            int membersRemoved = 0;
            int membersFailed = 0;
            bool completeFail = false;
            var errorMessage = string.Empty;
            List<string> removedMemberNames = new List<string>();

            try
            {
                var cleanGroupDn = System.Net.WebUtility.HtmlDecode(System.Net.WebUtility.UrlDecode(groupDN));

                _logger.LogDebug("RemoveGroupMembers from " + cleanGroupDn);

                LoginData loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
                if (loginData == null)
                {
                    _logger.LogError("Failed to get current user login data.");
                    await HttpContext.SignOutAsync();
                }

                _logger.LogDebug("Current user: " + User.Identity.Name);

                using (PrincipalContext ctx = GetPrincipalContext(loginData))
                {
                    _logger.LogDebug("PrincipalContext: " + ctx.ConnectedServer + "; " + ctx.Name + "; " + ctx.ContextType + "; " +
                                     ctx.UserName);
                    _logger.LogDebug("Using PrincipalContext with user: " + loginData.UserName);

                    GroupPrincipal g = GroupPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, cleanGroupDn);

                    if (g != null)
                    {
                        // The access-denied text comes from UITextService here, while the add
                        // action uses a fixed English message.
                        if (_settingsHelper.CommonSettings.CheckPermsToWriteMembers &&
                            !CheckUserPermission(cleanGroupDn, loginData, ctx))
                            return Ok(new { MembersRemoved = 0, MembersFailed = 0, CompleteFail = true, ErrorMessage = _uiTextService.GetText("msg.access_denied_write_members") });

                        foreach (string memberGuid in removeMembersSIDs)
                        {
                            try
                            {
                                var cleanMemberGuid = System.Net.WebUtility.HtmlDecode(System.Net.WebUtility.UrlDecode(memberGuid));

                                _logger.LogDebug("Locating AD object by " + cleanMemberGuid);
                                // The decoded identity is resolved in the caller's context; one
                                // that cannot be resolved counts as failed.
                                GeneralPrincipal memberPrincipal = GeneralPrincipal.FindByIdentity(ctx, cleanMemberGuid);

                                if (memberPrincipal != null)
                                {
                                    _logger.LogInformation("Removing " + memberPrincipal.Name + " from " + g.Name);
                                    // Removals are only staged here and written by the Save below.
                                    // Each one is counted and audited before that write takes
                                    // place; a principal that is not a member counts as failed.
                                    if (!g.Members.Remove(memberPrincipal))
                                    {
                                        membersFailed++;
                                        continue;
                                    }

                                    if (_settingsHelper.CommonSettings.IsLoggingEnabled)
                                    {
                                        _dBContext.AuditDataLogs.Add(new LoggingData
                                        {
                                            ManagerName = User.Identity.Name,
                                            ManagerUsername = loginData.UserName,
                                            Type = LoggingData.AUDIT_TYPE_REMOVE,
                                            TargetName = memberPrincipal.Name,
                                            TargetUsername = memberPrincipal.SamAccountName,
                                            GroupName = g.Name,
                                            Details = "",
                                            DateInt = DateTime.Now.Ticks
                                        });
                                    }
                                    _logger.LogInformation("Successfully removed " + memberPrincipal.Name + " from " + g.Name);

                                    membersRemoved++;
                                    removedMemberNames.Add(memberPrincipal.Name);
                                }
                                else
                                {
                                    _logger.LogWarning("Could not find AD object by SID/GUID = " + cleanMemberGuid);
                                    membersFailed++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A per-member exception counts one failure, and the loop
                                // continues.
                                membersFailed++;
                                _logger.LogError(ex, "Error removing " + memberGuid + " from group " + g.Name);
                            }
                        }

                        // Saving with the same context writes all staged removals in one update.
                        // Audit rows are stored only if it succeeds, and the notification follows
                        // after that.
                        g.Save(ctx);
                        _dBContext.SaveChanges();

                        // Send notification if enabled
                        var notificationSettings = _settingsHelper.NotificationSettings;
                        if (notificationSettings.EnableInstantNotifications && notificationSettings.NotifyOnUserRemove)
                        {
                            List<string> changes = new List<string>();
                            foreach (var removedMemberName in removedMemberNames)
                            {
                                changes.Add($"Member '{removedMemberName}' was removed from group '{g.Name}'.");
                            }
                            await _emailHelper.SendNotificationAsync(
                                "Member Removed", 
                                g.Name, 
                                User.Identity.Name,
                                changes);
                        }
                    }
                    else
                    {
                        _logger.LogError("Cannot find group!");
                    }
                }
            }
            catch (Exception ex)
            {
                completeFail = true;
                errorMessage = ex.Message;
                _logger.LogError(ex, "Removing members from the group completely failed!");
            }

            return Ok(new { MembersRemoved = membersRemoved, MembersFailed = membersFailed, CompleteFail = completeFail, ErrorMessage = errorMessage });
        }

        /// <summary>
        /// Splits on ';' and trims each part. ' OU=A,DC=x ; ;OU=B,DC=x' gives "OU=A,DC=x", "" and
        /// "OU=B,DC=x": entries made only of spaces survive the split and become empty strings.
        /// </summary>
        private List<string> ProcessString(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return new List<string>();
            return input.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(item => item.Trim())
                        .ToList();
        }

        /// <summary>
        /// Suffix test against the AllowedOU list, ignoring case. An empty setting, or one with no
        /// non-empty entries, allows everything; otherwise a null DN never matches. With
        /// 'OU=Staff,DC=example,DC=org', 'CN=Ann,OU=Staff,DC=example,DC=org' passes and
        /// 'CN=Bob,OU=Temp,DC=example,DC=org' fails. Full LDAP paths work too, since only the end
        /// is compared.
        /// </summary>
        private bool IsInAllowedOU(string dnOrPath)
        {
            if (string.IsNullOrWhiteSpace(_settingsHelper.CommonSettings.AllowedOU))
                return true;

            // Empty entries are dropped because every string ends with an empty string, so one
            // would allow anything.
            var allowedOUs = ProcessString(_settingsHelper.CommonSettings.AllowedOU)
                                 .Where(o => o.Length > 0)
                                 .ToList();

            if (allowedOUs.Count == 0)
                return true;

            var current = dnOrPath ?? string.Empty;
            return allowedOUs.Any(ou => current.EndsWith(ou, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs one search from the domain root for contacts, groups, computers and user accounts
        /// matching the query. Results are filtered by ExcludedOU and AllowedOU, and a Member is
        /// built for each one kept. Search errors are logged and give whatever was collected,
        /// possibly an empty list.
        /// </summary>
        private async Task<List<Member>> GetNewMembersAsync(string query, int type, System.Security.Claims.ClaimsPrincipal user)
        {
            List<Member> members = new List<Member>();

            LoginData loginData = LoginDataManager.GetCurrentLoginData(user, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                _logger.LogError("Failed to get current user login data.");
                await HttpContext.SignOutAsync();
            }

            // The raw query goes through ADHelper before it is embedded in the filter strings,
            // which are built by string interpolation.
            string resQuery = ADHelper.FixLdapSpecialChars(query);

            bool excludeOUs = !string.IsNullOrEmpty(_settingsHelper.CommonSettings.ExcludedOU);
            List<string> excludedOUs = ProcessString(_settingsHelper.CommonSettings.ExcludedOU);
            bool allowOUs = !string.IsNullOrWhiteSpace(_settingsHelper.CommonSettings.AllowedOU);

            using (DirectoryEntry rootEntry = GetDirectoryEntry(loginData))
            {
                using (DirectorySearcher ds = new DirectorySearcher(rootEntry))
                {
                    // Setting a page size makes the searcher fetch results in pages, so a search
                    // can return more objects than fit in one server reply.
                    ds.PageSize = 1000;

                    ds.PropertiesToLoad.AddRange(new[]
                    {
                        "cn",
                        "objectClass",
                        "description",
                        "sAMAccountName",
                        "distinguishedName",
                        "userAccountControl",
                        "primaryGroupID",
                        "displayName",
                        "objectSid",
                        "physicalDeliveryOfficeName",
                        "telephoneNumber",
                        "title",
                        "department",
                        "manager",
                        "division",
                        "employeeID",
                        "mail",
                        "company",
                        "sn",
                        "givenName"
                    });

                    //Build filter
                    List<string> filters = new List<string>();
                    // Prefix search is the default: 'smi' becomes 'smi*'. With UseContainFilter it
                    // becomes '*smi*' and matches anywhere in the attribute.
                    string q = _settingsHelper.CommonSettings.UseContainFilter ? "*" + resQuery + "*" : resQuery + "*";
                    // type is read as decimal digits from the top down. With 1101, the 1000 adds
                    // the contact filter, the 100 adds the group filter, there is no 10 so no
                    // computer filter, and the remaining 1 adds the user-account filter on a fixed
                    // sAMAccountType value.
                    if (type >= 1000)
                    {
                        if (_settingsHelper.CommonSettings.SearchInDescription)
                            filters.Add(
                                $"(&(objectClass=contact)(|(givenName={q})(sn={q})(displayName={q})(description={q})))");
                        else
                            filters.Add(
                                $"(&(objectClass=contact)(|(givenName={q})(sn={q})(displayName={q})))");

                            type -= 1000;
                    }

                    if (type >= 100)
                    {
                        if (_settingsHelper.CommonSettings.SearchInDescription)
                            filters.Add($"(&(objectClass=group)(|(cn={q})(sAMAccountName={q})(description={q})))");
                        else
                            filters.Add($"(&(objectClass=group)(|(cn={q})(sAMAccountName={q})))");
                            
                        type -= 100;
                    }

                    if (type >= 10)
                    {
                        if (_settingsHelper.CommonSettings.SearchInDescription)
                            filters.Add($"(&(objectCategory=computer)(|(cn={q})(description={q})))");
                        else
                            filters.Add($"(&(objectCategory=computer)(cn={q}))");

                        type -= 10;
                    }

                    if (type >= 1)
                    {
                        if (_settingsHelper.CommonSettings.SearchInDescription)
                            filters.Add(
                                $"(&(sAMAccountType=805306368)(|(givenName={q})(sn={q})(displayName={q})(sAMAccountName={q})(userPrincipalName={q})(description={q})))");
                        else
                            filters.Add(
                                $"(&(sAMAccountType=805306368)(|(givenName={q})(sn={q})(displayName={q})(sAMAccountName={q})(userPrincipalName={q})))");

                        type -= 1;
                    }

                    // Two or more filters are joined into one OR, (|(&...)(&...)); a single filter
                    // is used as it is.
                    if (filters.Count > 1)
                        ds.Filter = "(|" + string.Join("", filters) + ")";
                    else
                        ds.Filter = filters.FirstOrDefault();

                    _logger.LogInformation("Start AD search with a filter - " + ds.Filter + " - in domain - " + rootEntry.Path);

                    try
                    {
                        // The result collection holds unmanaged handles, so it is disposed when
                        // processing ends.
                        using (SearchResultCollection allMatches = ds.FindAll())
                        {
                            _logger.LogInformation("Search done. Found " + allMatches.Count + " match(es).");
                            // Caches domain-controller lookups by foreign domain name across all
                            // results of this search, so each foreign domain is located only once.
                            Dictionary<string, DOMAIN_CONTROLLER_INFO> dcCollection = new Dictionary<string, DOMAIN_CONTROLLER_INFO>();

                            using (allMatches)
                            {
                                bool skip = false;
                                foreach (SearchResult sr in allMatches)
                                {
                                    _logger.LogInformation("Processing object - " + sr.Path);

                                    skip = false;

                                    if (excludeOUs)
                                    {
                                        _logger.LogDebug("Start check if this OU is excluded");
                                        foreach (var excludedOU in excludedOUs)
                                        {
                                            var ou = sr.Path;
                                            if (ou.ToLower().EndsWith(excludedOU.ToLower()))
                                            {
                                                _logger.LogInformation("Skipping " + ou + " because it is in excluded OU.");
                                                skip = true;
                                            }
                                        }
                                    }
                                    // The allow-list check runs only when AllowedOU is set and the
                                    // object has not already been excluded.
                                    if (!skip && allowOUs)
                                    {
                                        _logger.LogDebug("Start check if this OU is in the allowed list");

                                        if (!IsInAllowedOU(sr.Path))
                                        {
                                            _logger.LogInformation("Skipping " + sr.Path + " because it is not in any allowed OU.");
                                            skip = true;
                                        }
                                    }

                                    if (!skip)
                                    {
                                        try
                                        {
                                            // Each kept result is bound as a DirectoryEntry for
                                            // CreateMemberObject. A null Member (no cn, or an
                                            // unresolved foreign principal) is dropped, and an
                                            // exception skips only this object.
                                            using var entry = sr.GetDirectoryEntry();
                                            Member m = CreateMemberObject(entry, dcCollection);
                                            if (m != null)
                                                members.Add(m);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "Unexpected error while creating group member objects!");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to start AD search!");
                    }
                    finally
                    {
                        _logger.LogInformation("Search finally done.");
                    }
                }
            }

            return members;
        }

        /// <summary>
        /// Decodes the DN, finds the group in the caller's context and hands it to GetGroupMembers.
        /// A missing group or any exception gives an empty list.
        /// </summary>
        private async Task<List<Member>> GetGroupMembersAsync(string dn, System.Security.Claims.ClaimsPrincipal user)
        {
            var cleanDn = System.Net.WebUtility.HtmlDecode(System.Net.WebUtility.UrlDecode(dn));

            LoginData loginData = LoginDataManager.GetCurrentLoginData(user, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                _logger.LogError("Failed to get current user login data.");
                await HttpContext.SignOutAsync();
            }

            try
            {
                _logger.LogDebug("Building Principal Context and finding Group Principal");
                using (PrincipalContext ctx = GetPrincipalContext(loginData))
                {
                    GroupPrincipal groupP = GroupPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, cleanDn);
                    if (groupP != null)
                        return GetGroupMembers(groupP, loginData);
                    else
                        _logger.LogError("Unexpected error: could not find group by name '" + dn + "'");
                    return new List<Member>();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unexpected exception: could not find group by name '" + dn + "'");
                return new List<Member>();
            }
        }

        // .NET Core: AccountManagement API doesn't contain DirectoryEntry properties value «member», so...
        private List<Member> GetGroupMembers(GroupPrincipal groupPrincipal, LoginData loginData)
        {
            // Combines the DNs in the group's member attribute with the accounts that have this
            // group as their primary group, which that attribute does not list. Each DN is then
            // bound on its own and turned into a Member, and one that fails is skipped.
            _logger.LogDebug("Start GetGroupMembers for '" + groupPrincipal.DistinguishedName + "'");

            List<Member> members = new List<Member>();

            try
            {
                // One cache of foreign domain-controller info is shared by all members of this
                // group.
                Dictionary<string, DOMAIN_CONTROLLER_INFO> dcCollection = new Dictionary<string, DOMAIN_CONTROLLER_INFO>();

                //Get members from the directory entry object
                List<string> memberDNs = DoGetGroupMembers((DirectoryEntry)groupPrincipal.GetUnderlyingObject());
                _logger.LogDebug("Found " + memberDNs.Count + " member/s.");

                //get PG members
                var groupSecurityId = groupPrincipal.Sid.Value;
                // The primary-group search needs the group's RID, the last dash-separated part of
                // its SID: S-1-5-21-1-2-3-1105 gives 1105.
                if (!string.IsNullOrEmpty(groupSecurityId))
                {
                    string[] groupSecurityIdParts = groupSecurityId.Split('-');
                    if (groupSecurityIdParts.Length < 2)
                    {
                        _logger.LogWarning("Invalid objectSid. Not possible to get primary group members.");
                    }
                    else
                    {
                        memberDNs.AddRange(GetPGMembers(groupSecurityIdParts[groupSecurityIdParts.Length - 1], loginData));
                    }
                }
                else
                {
                    _logger.LogWarning("objectSid could not be found in SearchResult properties. Not possible to get primary group members.");
                }

                members.Clear();

                _logger.LogDebug("Final count with PG members " + memberDNs.Count + " member/s.");
                foreach (string memberDN in memberDNs)
                {
                    using (DirectoryEntry memberEntry = GetDirectoryEntry(loginData,
                                                            $"LDAP://{loginData.DomainName}/{memberDN.Replace("/", "\\/")}"))
                    {
                        try
                        {
                            Member m = CreateMemberObject(memberEntry, dcCollection);
                            if (m != null)
                                members.Add(m);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Unexpected error while creating group member objects!");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unexpected error: Failed to get group members.");
            }

            return members;
        }

        /// <summary>
        /// Reads the member attribute in ranges so that large groups are listed in full. The first
        /// request is member;Range=0-999. After each hit, low moves to high+1 and high grows by
        /// 999, so the next requests are 1000-1998 and then 1999-2997. When a reply has no property
        /// under the exact requested name, one last open-ended request is made from the same low,
        /// such as member;Range=1999-*, and the loop ends after it either way.
        /// </summary>
        private List<string> DoGetGroupMembers(DirectoryEntry entry)
        {
            _logger.LogDebug("Start DoGetGroupMembers");

            var listMembers = new List<string>();
            using (var directorySearcher = new DirectorySearcher(entry, "objectClass=*"))
            {
                directorySearcher.PageSize = 1000;
                directorySearcher.CacheResults = false;
                // Base scope reads only the group object itself, and the objectClass=* filter
                // matches any object.
                directorySearcher.SearchScope = SearchScope.Base;

                bool complete = false;
                var noRange = false;
                var low = 0;
                var high = 999;
                string currentProperty = string.Empty;
                while (!complete)
                {
                    currentProperty = !noRange ? "member;Range=" + low + "-" + high : "member;Range=" + low + "-*";
                    directorySearcher.PropertiesToLoad.Clear();
                    directorySearcher.PropertiesToLoad.Add(currentProperty);
                    // PropertiesToLoad holds exactly one ranged name on each pass, and
                    // CacheResults is off, so every pass asks the server again.
                    var properties = directorySearcher.FindOne().Properties;
                    if (properties.Contains(currentProperty))
                    {
                        foreach (var member in properties[currentProperty])
                        {
                            var val = (string)member;
                            _logger.LogDebug("Found member = " + val);
                            listMembers.Add(val);
                        }

                        low = high + 1;
                        high = high + 999;
                        // After a hit on the open-ended form, noRange is already true, so the loop
                        // ends.
                        complete = noRange;
                    }
                    else
                    {
                        // The first miss switches to the open-ended form, and a miss on the
                        // open-ended form ends the loop.
                        complete = noRange;
                        if (!noRange) noRange = true;
                    }
                }
            }

            return listMembers;
        }

        /// <summary>
        /// Finds every object in the domain whose primaryGroupID equals the given RID string and
        /// returns their DNs. Errors give an empty or partial list.
        /// </summary>
        private List<string> GetPGMembers(string primaryGroupID, LoginData loginData)
        {
            _logger.LogDebug("Start GetPGMembers, primaryGroupID = " + primaryGroupID);

            List<string> members = new List<string>();
            try
            {
                using (DirectoryEntry rootEntry = GetDirectoryEntry(loginData))
                {
                    using (DirectorySearcher ds = new DirectorySearcher(rootEntry))
                    {
                        // The RID goes into the filter as it is; when called from GetGroupMembers
                        // it is the digit part taken from the group's SID.
                        ds.Filter = "primaryGroupID=" + primaryGroupID;
                        ds.PageSize = 1000;
                        ds.PropertiesToLoad.Add("distinguishedName");

                        using (SearchResultCollection allMatches = ds.FindAll())
                        {
                            foreach (SearchResult sr in allMatches)
                                members.Add((string)sr.Properties["distinguishedName"][0]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unexpected error while locating objects that use this group as primary group");
            }

            return members;
        }

        /// <summary>
        /// Creates member object and resolves all available member object's properties
        /// </summary>
        /// <param name="memberEntry"></param>
        /// <param name="dcCache"></param>
        /// <returns></returns>
        private Member CreateMemberObject(DirectoryEntry memberEntry, Dictionary<string, DOMAIN_CONTROLLER_INFO> dcCache)
        {
            // Returns null when the entry lacks cn or distinguishedName, or when a foreign
            // principal cannot be resolved at all. Otherwise it returns a Member whose type comes
            // from the schema class, plus every attribute it can read. Each optional attribute has
            // its own try, so one bad value leaves the others intact.
            _logger.LogDebug("Collecting attributes from " + memberEntry.Path);

            Member member = null;

            if (memberEntry.Properties.Contains("cn"))
            {
                member = new Member();
                member.Type = "Unknown";
                // Type stays Unknown for any schema class other than user, contact, group and
                // computer; foreign principals are handled separately below.
                if (memberEntry.SchemaClassName.ToLower().Equals("user"))
                {
                    member.Type = "User";
                    // Only user objects get a PrimaryGroupID.
                    if (memberEntry.Properties.Contains("primaryGroupID"))
                        member.PrimaryGroupID = Convert.ToInt32(memberEntry.Properties["primaryGroupID"][0]);
                }
                if (memberEntry.SchemaClassName.ToLower().Equals("contact"))
                    member.Type = "Contact";
                if (memberEntry.SchemaClassName.ToLower().Equals("group"))
                    member.Type = "Group";
                if (memberEntry.SchemaClassName.ToLower().Equals("computer"))
                    member.Type = "Computer";

                //Attempt to resolve FSPs
                //For whatever reason account manager can't retrieve account object for FSPs.
                if (memberEntry.SchemaClassName.ToLower().Equals("foreignsecurityprincipal"))
                {
                    _logger.LogInformation(memberEntry.Path + " is a foreign security principal.");

                    try
                    {
                        //Get objectSid of the foreign security principal
                        if (memberEntry.Properties.Contains("objectSid"))
                        {
                            // For a foreign principal, the objectSid is looked up to find the home
                            // domain and account name. That domain's controller is then located
                            // and searched for the same SID.
                            System.Security.Principal.SecurityIdentifier fspSid = new(
                                (byte[])memberEntry.Properties["objectSid"].Value, 0);

                            ForeignSIDInfo result = SIDHelper.LookupAccountSid(fspSid, _logger);

                            // Without a domain from the lookup nothing more can be learned, so the
                            // member is dropped.
                            if (string.IsNullOrEmpty(result.DomainName))
                            {
                                _logger.LogInformation("Failed to do SID lookup for " + memberEntry.Path);
                                return null;
                            }

                            _logger.LogInformation(memberEntry.Path + " resolved to " + result.DomainName + "\\" + result.Name + " (" + result.Type + ")");

                            //Guess with what we have
                            bool found = false;
                            try
                            {
                                DOMAIN_CONTROLLER_INFO foreignDCInfo;

                                // Controller info is cached under the domain name returned by the
                                // SID lookup, so later members from the same domain reuse it.
                                if (!dcCache.ContainsKey(result.DomainName))
                                {
                                    foreignDCInfo = WindowsAPI.GetDomainControllerFromDomainName(result.DomainName, null, true);
                                    dcCache.Add(result.DomainName, foreignDCInfo);
                                }
                                else
                                {
                                    foreignDCInfo = dcCache[result.DomainName];
                                }

                                string ldapPath = $"LDAP://{foreignDCInfo.DomainControllerAddress.Replace("\\\\", string.Empty)}:389/DC={foreignDCInfo.DomainName.TrimEnd('.').Replace(".", ",DC=")}";

                                _logger.LogInformation("Foreign domain controller (Address = " + foreignDCInfo.DomainControllerAddress + "; DNS Domain name = " + foreignDCInfo.DomainName + ")");
                                _logger.LogInformation("LDAP path: " + ldapPath);

                                using (DirectoryEntry foreignDomainEntry = new DirectoryEntry(ldapPath))
                                {
                                    using (DirectorySearcher searcher = new DirectorySearcher(foreignDomainEntry))
                                    {
                                        searcher.PropertiesToLoad.Add("distinguishedName");
                                        // The search filters on objectSid, using SIDHelper's
                                        // string form of the SID.
                                        searcher.Filter = $"(objectSid={SIDHelper.SIDToString(fspSid, false)})";

                                        using (SearchResultCollection allMatches = searcher.FindAll())
                                        {
                                            // Only an exact single match replaces memberEntry. The
                                            // rest of the method then reads cn, the DN and the
                                            // other attributes from the foreign object instead of
                                            // the local placeholder.
                                            if (allMatches.Count == 0)
                                            {
                                                _logger.LogInformation("No objects found in " + foreignDCInfo.DomainName + " with SID - " + fspSid);
                                            }
                                            else if (allMatches.Count > 1)
                                            {
                                                _logger.LogInformation("Multiple objects found in " + foreignDCInfo.DomainName + " with SID - " + fspSid);
                                            }
                                            else
                                            {
                                                _logger.LogInformation("Found one object in " + foreignDCInfo.DomainName + " with SID - " + fspSid);
                                                memberEntry = allMatches[0].GetDirectoryEntry();
                                                found = true;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.LogError(e, "Error looking up additional account details in foreign domain");
                            }

                            //Still haven't found the object, gather what we have so far
                            if (!found)
                            {
                                // When the foreign domain gives no single match, the member keeps
                                // the looked-up domain and name, the placeholder's DN and a type
                                // from the SID lookup, and its other attributes stay unset.
                                member.DomainName = result.DomainName;
                                member.Name = result.Name;

                                if (memberEntry.Properties.Contains("distinguishedName"))
                                {
                                    member.DistinguishedName =
                                        Convert.ToString(memberEntry.Properties["distinguishedName"].Value);
                                }
                                else
                                {
                                    _logger.LogInformation(memberEntry.Path +
                                                           ": cannot read 'distinguishedName' attribute!");
                                    return null;
                                }

                                if (result.Type == ForeignSIDInfo.SidType.Computer)
                                    member.Type = "Computer";
                                else if (result.Type == ForeignSIDInfo.SidType.Group)
                                    member.Type = "Group";
                                else if (result.Type == ForeignSIDInfo.SidType.User)
                                    member.Type = "User";

                                return member;
                            }
                        }
                        else
                        {
                            // Without objectSid, or after an exception in this block, the
                            // placeholder falls through and is described from its own attributes
                            // like any other entry.
                            _logger.LogInformation(memberEntry.Path + ": cannot read 'objectSid' attribute!");
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error encountered during foreign SID lookup procedure");
                    }
                }

                // For a normal or replaced entry, Name comes from cn, and ADHelper derives
                // DomainName from the DN.
                member.Name = Convert.ToString(memberEntry.Properties["cn"].Value);

                if (memberEntry.Properties.Contains("distinguishedName"))
                {
                    member.DistinguishedName =
                        Convert.ToString(memberEntry.Properties["distinguishedName"].Value);
                    member.DomainName = ADHelper.GetDomainNameFromDN(member.DistinguishedName);
                }
                else
                {
                    _logger.LogInformation(memberEntry.Path + ": cannot read 'distinguishedName' attribute!");
                    return null;
                }
                
                if (member.Type == "User" || member.Type == "Computer")
                {
                    if (memberEntry.Properties.Contains("userAccountControl"))
                    {
                        // Bit 0x0002 of userAccountControl sets AccountDisabled: 514 has the bit
                        // (disabled) and 512 does not. Users and computers without the attribute
                        // keep the default.
                        int userAccountControl = (int)memberEntry.Properties["userAccountControl"][0];
                        //Calculate if account is/was disabled
                        var accountDisabled = userAccountControl & 0x0002;
                        if (Convert.ToBoolean(accountDisabled))
                            member.AccountDisabled = true;
                        else
                            member.AccountDisabled = false;
                    }
                }

                try
                {
                    if (memberEntry.Properties.Contains("description"))
                        member.Description = Convert.ToString(memberEntry.Properties["description"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'description' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'description' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("displayName"))
                        member.DisplayName = Convert.ToString(memberEntry.Properties["displayName"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'displayName' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'displayName' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("mail"))
                        member.Email = Convert.ToString(memberEntry.Properties["mail"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'mail' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'mail' attribute!");
                }

                //Get email from one of the proxyAddresses
                if (string.IsNullOrEmpty(member.Email))
                {
                    try
                    {
                        if (memberEntry.Properties.Contains("proxyAddresses"))
                        {
                            var proxyaddresses = string.Empty;
                            foreach (object proxyAddress in memberEntry.Properties["proxyAddresses"])
                            {
                                if (Convert.ToString(proxyAddress).ToLower().StartsWith("smtp:"))
                                {
                                    proxyaddresses += (proxyaddresses.Length > 0 ? Environment.NewLine : "") +
                                                      Convert.ToString(proxyAddress)?.Remove(0, 5);
                                }
                            }

                            member.Email = proxyaddresses;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Failed to read and process 'proxyAddresses' attribute!");
                    }
                }

                try
                {
                    if (memberEntry.Properties.Contains("telephoneNumber"))
                        member.TelephoneNumber = Convert.ToString(memberEntry.Properties["telephoneNumber"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'telephoneNumber' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'telephoneNumber' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("title"))
                        member.JobTitle = Convert.ToString(memberEntry.Properties["title"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'title' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'title' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("company"))
                        member.Company = Convert.ToString(memberEntry.Properties["company"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'company' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'company' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("givenName"))
                        member.FirstName = Convert.ToString(memberEntry.Properties["givenName"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'givenName' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'givenName' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("sn"))
                        member.LastName = Convert.ToString(memberEntry.Properties["sn"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'sn' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'sn' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("department"))
                        member.Department = Convert.ToString(memberEntry.Properties["department"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'department' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'department' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("physicalDeliveryOfficeName"))
                        member.Office = Convert.ToString(memberEntry.Properties["physicalDeliveryOfficeName"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path +
                                               ": cannot read 'physicalDeliveryOfficeName' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'physicalDeliveryOfficeName' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("manager"))
                        member.Manager = ADHelper.ProcessDN(Convert.ToString(memberEntry.Properties["manager"].Value));
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'manager' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'manager' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("division"))
                        member.Division = Convert.ToString(memberEntry.Properties["division"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'division' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'division' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("employeeID"))
                        member.EmployeeID = Convert.ToString(memberEntry.Properties["employeeID"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'employeeID' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'employeeID' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("employeeNumber"))
                        member.EmployeeNumber = Convert.ToString(memberEntry.Properties["employeeNumber"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'employeeNumber' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'employeeNumber' attribute!");
                }

                try
                {
                    if (memberEntry.Properties.Contains("sAMAccountName"))
                        member.Username = Convert.ToString(memberEntry.Properties["sAMAccountName"].Value);
                    else
                        _logger.LogInformation(memberEntry.Path + ": cannot read 'sAMAccountName' attribute!");
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot read 'sAMAccountName' attribute!");
                }

                if (memberEntry.Properties.Contains("objectSid"))
                {
                    try
                    {
                        // The objectSid bytes become a SecurityIdentifier; a bad value only leaves
                        // SID unset.
                        member.SID = new SecurityIdentifier((byte[])memberEntry.Properties["objectSid"][0], 0);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error getting SID for " + member.DistinguishedName);
                    }
                }

                if (memberEntry.Properties.Contains("objectGUID"))
                {
                    try
                    {
                        // The objectGUID bytes are converted to the standard Guid string form.
                        member.GUIDValue = new Guid((byte[])memberEntry.Properties["objectGUID"][0]).ToString();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error getting objectGUID for " + member.DistinguishedName);
                    }
                }

                return member;
            }

            // member is still null on this path, so null is returned.
            _logger.LogInformation(memberEntry.Path + ": cannot read 'cn' attribute!");
            return member;
        }

        /// <summary>
        /// Maps one single-digit search flag value to a label; combined values such as 11 give
        /// Unknown.
        /// </summary>
        private string GetTypeName(int typeId)
        {
            switch (typeId)
            {
                case 1:
                    return "User";
                case 10:
                    return "Computers";
                case 100:
                    return "Groups";
                case 1000:
                    return "Contacts";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Resolves a semicolon-separated list of names to Name, SID and sAMAccountName for bulk
        /// adding. Each name is tried as user sAMAccountName, user UPN, user name, group
        /// sAMAccountName and computer sAMAccountName, stopping at the first hit. Objects found
        /// outside AllowedOU are reported as not found. Per-name errors also go to the not-found
        /// list, and a failure outside the loop returns 500.
        /// </summary>
        [HttpPost("ResolveBulkUsernames")]
        public async Task<IActionResult> ResolveBulkUsernamesAsync([FromBody] BulkUsernameRequest request)
        {
            var resolvedUsers = new List<ResolvedUser>();
            var notFoundUsernames = new List<string>();

            try
            {
                var currentLoginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
                if (currentLoginData == null)
                {
                    // Here a missing login session returns 401 directly instead of signing the
                    // caller out.
                    return Unauthorized("Failed to get current user login data");
                }

                // Split by semicolon and trim whitespace
                var usernames = request.Usernames.Split(';', StringSplitOptions.RemoveEmptyEntries)
                                                .Select(u => u.Trim())
                                                .Where(u => !string.IsNullOrWhiteSpace(u))
                                                .ToList();


                using (var ctx = GetPrincipalContext(currentLoginData))
                {
                    foreach (var username in usernames)
                    {
                        try
                        {
                            // Try SamAccountName first, then UPN
                            Principal principal = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username);
                            
                            if (principal == null)
                            {
                                // Try UPN
                                principal = UserPrincipal.FindByIdentity(ctx, IdentityType.UserPrincipalName, username);
                            }
                            
                            if (principal == null)
                            {
                                // Try name
                                principal = UserPrincipal.FindByIdentity(ctx, IdentityType.Name, username);
                            }

                            // Groups
                            if (principal == null)
                            {
                                principal = GroupPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username);
                            }

                            // Computers
                            if (principal == null)
                            {
                                principal = ComputerPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username);
                            }
                            
                            // OU Filtering: If the object is found but outside the Allowed OUs, treat as not found
                            if (principal != null && !IsInAllowedOU(principal.DistinguishedName))
                            {
                                notFoundUsernames.Add(username);
                                _logger.LogWarning("Refused to resolve {Username} ({Dn}): not in any AllowedOU.", username, principal.DistinguishedName ?? string.Empty);
                                principal.Dispose(); // Dispose here since we won't use it
                                continue; 
                            }
                            
                            if (principal != null)
                            {
                                
                                // Sid.Value is read before disposal. A principal without a SID
                                // throws here, and the catch then puts the name in the not-found
                                // list.
                                resolvedUsers.Add(new ResolvedUser
                                {
                                    Name = principal.Name,
                                    SidValue = principal.Sid.Value,
                                    Username = principal.SamAccountName
                                });
                                principal.Dispose(); // Dispose after we've extracted all needed data
                            }
                            else
                            {
                                notFoundUsernames.Add(username);
                                _logger.LogWarning("Could not find user: " + username);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error resolving username: " + username);
                            notFoundUsernames.Add(username);
                        }
                    }
                }


                return Ok(new 
                { 
                    ResolvedUsers = resolvedUsers, 
                    NotFoundUsernames = notFoundUsernames,
                    TotalProcessed = usernames.Count
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ResolveBulkUsernames");
                return StatusCode(500, "Error resolving usernames");
            }
        }
    }
}
