/*
 * Serves the signed-in user's managed groups and saves edits to them. The GET path rebuilds the
 * user's login data from the claims, fills a ManagerData from the directory, and passes its DN and
 * memberships to a single LDAP search that ORs one managedBy clause per DN. The PUT path checks
 * the edit setting and the editable Group fields in the database, binds to the domain as the user,
 * copies only those fields onto the group, saves it, then writes the audit row and sends the
 * notification. Both paths bind either without explicit credentials or with the user's own
 * decrypted credentials, as the login data says.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;

namespace ADGroupManagerWeb.Controllers.Api
{
    /// <summary>
    /// The groups the signed-in user manages: managedBy is the user, or a group the user belongs to
    /// directly or through nesting. Also saves an edited group's editable fields.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "User")]
    public class ManagerController : ControllerBase
    {
        /// <summary>
        /// Injected dependencies; the database context supplies the editable field definitions and
        /// receives the audit rows.
        /// </summary>
        private readonly SQLiteDBContext _dBContext;
        private readonly ILogger<ManagerController> _logger;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly SettingsHelper _settingsHelper;
        private readonly EmailHelper _emailHelper;

        public ManagerController(SQLiteDBContext context, ILogger<ManagerController> logger, IDataProtectionProvider dataProtectionProvider,
            SettingsHelper settingsHelper, EmailHelper emailHelper)
        {
            _dBContext = context;
            _logger = logger;
            _dataProtectionProvider = dataProtectionProvider;
            _settingsHelper = settingsHelper;
            _emailHelper = emailHelper;
        }

        /// <summary>
        /// The response shape is { Items, Count }, where Count is the number of items.
        /// </summary>
        [HttpGet]
        public IActionResult GetManagedGroups()
        {
            var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
            if (loginData == null)
            {
                return Unauthorized();
            }

            // GetManagerData has to return OK before the manager's DistinguishedName and
            // Memberships are used below; any other result becomes a 400.
            var manager = new ManagerData(loginData.UserSamAccountName, loginData.UserSIDValue, _logger);
            int result = manager.GetManagerData(loginData);
            if (result != ManagerData.OK)
            {
                _logger.LogWarning($"GetManagerData returned {result}");
                return BadRequest("Failed to read your account from the directory.");
            }

            // Resolves to the static overload, which does the actual search.
            var groups = GetManagedGroups(loginData, manager, _logger);
            return Ok(new { Items = groups, Count = groups.Count });
        }

        /// <summary>
        /// Saves the editable group fields of the posted group, writes the audit row and sends the
        /// notification when it is on.
        /// </summary>
        [HttpPut]
        public async Task<IActionResult> PutGroup([FromBody] ManagedGroup value)
        {
            try
            {
                // When group editing is switched off, the request is refused before anything is
                // read from the directory.
                if (!_settingsHelper.CommonSettings.AllowEditGroupData)
                    return BadRequest();

                // Only fields of type "Group" that are marked editable are written; with none, the
                // posted value is echoed back and the directory is left untouched.
                var fields = _dBContext.Fields.Where(x => x.FieldType == "Group" && x.IsEditable).ToList();
                if (fields.Count == 0)
                    return Ok(value);

                var loginData = LoginDataManager.GetCurrentLoginData(User, _dataProtectionProvider, _logger);
                // Binding as the signed-in user (or with no explicit credentials) means the
                // directory applies that account's own write rights to the save.
                using var ctx = loginData.UseCurrentUserAuth
                    ? new PrincipalContext(ContextType.Domain)
                    : new PrincipalContext(ContextType.Domain, loginData.DomainName, loginData.UserName, loginData.Password);
                // The group is located by the posted DistinguishedName, not by GroupID.
                var group = GroupPrincipalEx.FindByIdentity(ctx, IdentityType.DistinguishedName, value.DistinguishedName);
                if (group == null)
                    return NotFound($"Group not found: {value.DistinguishedName}");

                // Collects one entry per field through ChangeLogEntry; the same list feeds the
                // audit Details and the notification.
                var changes = new List<string>();
                // Field names that match no case below are skipped, so a posted value for them has
                // no effect.
                foreach (var field in fields)
                {
                    switch (field.Name)
                    {
                        case GroupFields.DisplayName:
                            // ChangeLogEntry is called before the assignment so it still sees the
                            // old value.
                            MembersController.ChangeLogEntry(changes, field.DisplayName, group.DisplayName, value.DisplayName);
                            group.DisplayName = value.DisplayName;
                            break;
                        case GroupFields.Description:
                            MembersController.ChangeLogEntry(changes, field.DisplayName, group.Description, value.Description);
                            group.Description = value.Description;
                            break;
                        case GroupFields.Email:
                            MembersController.ChangeLogEntry(changes, field.DisplayName, group.EmailAddress, value.Email);
                            // An empty posted Email is stored as null, unlike DisplayName and
                            // Description, which are assigned exactly as posted.
                            group.EmailAddress = string.IsNullOrEmpty(value.Email) ? null : value.Email;
                            break;
                        case GroupFields.Info:
                            MembersController.ChangeLogEntry(changes, field.DisplayName, group.Notes, value.Info);
                            group.Notes = string.IsNullOrEmpty(value.Info) ? null : value.Info;
                            break;
                    }
                }
                // A single Save writes every assigned property; if it throws, the catch returns a
                // 400 and no audit row or notification is produced.
                group.Save();

                if (_settingsHelper.CommonSettings.IsLoggingEnabled)
                {
                    // DateInt holds local-time ticks, which is what the scheduled report compares
                    // against. Details reads, for example, "Edited values(a,b)" for two changes.
                    _dBContext.AuditDataLogs.Add(new LoggingData
                    {
                        ManagerName = User.Identity.Name,
                        ManagerUsername = loginData.UserName,
                        Type = LoggingData.AUDIT_TYPE_EDIT_GROUP,
                        TargetName = group.Name,
                        TargetUsername = group.SamAccountName,
                        GroupName = group.Name,
                        Details = $"Edited values({string.Join(',', changes)})",
                        DateInt = DateTime.Now.Ticks
                    });
                    _dBContext.SaveChanges();
                }

                var notificationSettings = _settingsHelper.NotificationSettings;
                // Both switches must be on for a mail to be sent.
                if (notificationSettings.EnableInstantNotifications && notificationSettings.NotifyOnGroupEdit)
                {
                    await _emailHelper.SendNotificationAsync("Group Edited", group.Name, User.Identity.Name, changes);
                }
                // The posted object is returned as it was sent, not re-read from the directory.
                return Ok(value);
            }
            catch (Exception e)
            {
                // Any failure, from binding through saving, ends here and returns its message with
                // a 400.
                _logger.LogError(e, "Failed to edit group data!");
                return BadRequest($"Editing failed: {e.Message}");
            }
        }

        /// <summary>
        /// The groups whose managedBy is the manager or one of the manager's groups.
        /// </summary>
        public static List<ManagedGroup> GetManagedGroups(LoginData loginData, ManagerData manager, ILogger logger)
        {
            // GroupID is the position in the search results, assigned before the final sort by
            // name.
            var groups = new List<ManagedGroup>();
            // Example: a manager DN plus two group DNs yield
            // "(managedBy=M)(managedBy=G1)(managedBy=G2)", each DN escaped, which the filter below
            // wraps in an OR.
            var owners = new[] { manager.DistinguishedName }.Concat(manager.Memberships)
                .Select(dn => "(managedBy=" + ADHelper.FixLdapSpecialChars(dn) + ")");

            using var entry = loginData.UseCurrentUserAuth
                ? new DirectoryEntry("LDAP://" + loginData.DomainName)
                : new DirectoryEntry("LDAP://" + loginData.DomainName, loginData.UserName, loginData.Password);
            // Setting a PageSize turns on paged search, so results beyond the server's per-query
            // size limit are still returned.
            using var searcher = new DirectorySearcher(entry)
            {
                PageSize = 1000,
                Filter = "(&(objectClass=group)(|" + string.Concat(owners) + "))"
            };
            searcher.PropertiesToLoad.AddRange(new[] { "name", "displayName", "description", "distinguishedName", "mail",
                "groupType", "whenCreated", "whenChanged", "managedBy", "info", "objectSid", "member" });

            using var results = searcher.FindAll();
            foreach (SearchResult result in results)
            {
                var properties = result.Properties;
                // Returns the first value of the attribute as text, or an empty string when the
                // result lacks that attribute.
                string Text(string name) => properties.Contains(name) ? Convert.ToString(properties[name][0]) : string.Empty;
                // A missing groupType counts as 0, which yields "Distribution" and "Unknown".
                int groupType = properties.Contains("groupType") ? Convert.ToInt32(properties["groupType"][0]) : 0;

                groups.Add(new ManagedGroup
                {
                    GroupID = groups.Count,
                    Name = Text("name"),
                    DisplayName = Text("displayName"),
                    Description = Text("description"),
                    DistinguishedName = Text("distinguishedName"),
                    Email = Text("mail"),
                    Info = Text("info"),
                    ManagedBy = ADHelper.ProcessDN(Text("managedBy")),
                    GroupType = GetGroupType(groupType),
                    GroupScope = GetGroupScope(groupType),
                    Created = properties.Contains("whenCreated") ? Convert.ToDateTime(properties["whenCreated"][0]).ToLocalTime().ToString() : string.Empty,
                    Modified = properties.Contains("whenChanged") ? Convert.ToDateTime(properties["whenChanged"][0]).ToLocalTime().ToString() : string.Empty,
                    SID = properties.Contains("objectSid") ? new SecurityIdentifier((byte[])properties["objectSid"][0], 0) : null,
                    DirectMemberCount = properties.PropertyNames.Cast<string>()
                        .Where(n => n.StartsWith("member", StringComparison.OrdinalIgnoreCase)).Sum(n => properties[n].Count),
                });
            }
            logger.LogDebug($"{manager.Username} manages {groups.Count} groups");
            // Sorted by Name, so GroupID no longer matches list order.
            return groups.OrderBy(g => g.Name).ToList();
        }

        /// <summary>
        /// The top bit of groupType marks a security group; without it the group is a distribution list.
        /// </summary>
        public static string GetGroupType(int groupType)
        {
            // SecurityGroup is the top bit of an int, so a security group's value is negative;
            // e.g. 0x80000002 gives "Security" and 2 gives "Distribution".
            return (groupType & (int)ADSGroupTypeEnum.SecurityGroup) != 0 ? "Security" : "Distribution";
        }

        /// <summary>
        /// Clears the security bit and maps the remaining bits to a scope name. A value with more
        /// than one bit left, or none, gives "Unknown".
        /// </summary>
        public static string GetGroupScope(int groupType)
        {
            // Example: 0x80000004 masks to 4 and gives "Domain Local"; 0x80000006 masks to 6,
            // matches no case and gives "Unknown".
            return (groupType & ~(int)ADSGroupTypeEnum.SecurityGroup) switch
            {
                0x00000001 => "Builtin",
                (int)ADSGroupScopeEnum.GlobalGroup => "Global",
                (int)ADSGroupScopeEnum.DomainLocalGroup => "Domain Local",
                (int)ADSGroupScopeEnum.UniversalGroup => "Universal",
                _ => "Unknown"
            };
        }
    }
}
