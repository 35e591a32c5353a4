/*
 * Gives an authenticated principal exactly one role claim when it has none: "ADGMAdmin" for
 * administrators and "User" for everyone else. A user is an administrator when their name is
 * listed in Administration:AdminUsers or they belong to a group in Administration:AdminGroups.
 * Membership is checked with WindowsPrincipal.IsInRole when the Authentication setting is
 * "windows". Otherwise the configured entries are compared with the principal's group SID claim
 * values. The role is placed in a new identity added to the principal.
 */
using System.DirectoryServices.AccountManagement;
using System.Security.Claims;
using System.Security.Principal;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ADGroupManagerWeb.Helpers;

public class ClaimsTransformer : IClaimsTransformation
{
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    private readonly IHostEnvironment _hostEnvironment;

    public ClaimsTransformer(ILogger<ClaimsTransformer> logger, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        _logger = logger;
        _configuration = configuration;
        _hostEnvironment = hostEnvironment;
    }

    public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        // A principal that already carries any role claim is returned untouched. Because the added
        // identity holds a role claim, transforming the same principal again adds nothing.
        if (!principal.HasClaim(c => c.Type == ClaimTypes.Role))
        {
            var roleClaimList = new List<Claim>();
            var isAdministrator = false;
            var authMethod = _configuration["Authentication"];
            // A missing setting gives false, and "Windows" or "WINDOWS" gives true.
            var isWindowsAuth = authMethod?.ToLower() == "windows";

            var userIdentity = principal.Identity;
            var windowsIdentity = userIdentity as WindowsIdentity;
            // For any other scheme this stays null, and the group SID claim path further down is
            // used instead.
            var windowsPrincipal = isWindowsAuth ? new WindowsPrincipal(windowsIdentity!) : null;

            _logger.LogDebug($"Checks if the user is an Administrator - {userIdentity!.Name}");

            var administrationSettings = new AdministrationSettings();
            _logger.LogDebug($"Using appsettings.json from - {GetAppSettingsPath()}");
            
            // If the section is missing, AdminUsers and AdminGroups stay null and the user falls
            // through to the "User" role.
            _configuration?.GetSection("Administration").Bind(administrationSettings);
            var jsonOut = ConfigurationHelper.GetAllConfigurationValues(_configuration?.GetSection("Administration"));
            _logger.LogDebug($"Administration section - {jsonOut}");
            _logger.LogDebug($"isWindowsAuth - {isWindowsAuth}");

            if (administrationSettings.AdminUsers != null)
            {
                foreach (var adminName in administrationSettings.AdminUsers)
                {
                    // Case-insensitive match, so a configured "DOMAIN\ADMIN1" matches the name
                    // "domain\admin1".
                    if (userIdentity.Name.Equals(adminName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        isAdministrator = true;
                        _logger.LogDebug("User is Administrator by AdminUsers");
                        break;
                    }
                }

                // Entered only when the name already matched, so a group match here sets a flag
                // that is already true.
                if (isAdministrator && isWindowsAuth)
                {
                    if (administrationSettings.AdminGroups != null)
                    {
                        foreach (var groupName in administrationSettings.AdminGroups)
                        {
                            try
                            {
                                if (windowsPrincipal!.IsInRole(groupName))
                                {
                                    isAdministrator = true;
                                    _logger.LogDebug($"User is Administrator by AdminGroups, '{groupName}'");
                                    break;
                                }
                            }
                            catch (NoMatchingPrincipalException ex)
                            {
                                // An unresolvable group name is logged, and the loop moves on to
                                // the next configured group.
                                _logger.LogError(ex, $"No groups found by name: {groupName}");
                            }
                        }
                    }
                }
            }

            // Runs whether or not AdminUsers matched, so group membership alone grants the admin
            // role.
            if (administrationSettings.AdminGroups != null)
            {
                if (isWindowsAuth)
                {
                    foreach (var groupName in administrationSettings.AdminGroups)
                    {
                        try
                        {
                            if (windowsPrincipal!.IsInRole(groupName))
                            {
                                isAdministrator = true;
                                _logger.LogDebug($"User is Administrator by AdminGroups, '{groupName}'");
                                break;
                            }
                        }
                        catch (NoMatchingPrincipalException ex)
                        {
                            _logger.LogError(ex, $"No groups found by name: {groupName}");
                        }
                    }
                }
                else
                {
                    // Values of the principal's group SID claims, used instead of IsInRole when
                    // Windows authentication is off.
                    var groupSidClaims = principal.FindAll("http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid")
                        .Select(c => c.Value)
                        .ToList();

                    foreach (var adminGroup in administrationSettings.AdminGroups)
                    {
                        // Each entry is compared with SID strings ignoring case, so an entry only
                        // matches if it is written as a SID.
                        if (groupSidClaims.Contains(adminGroup, StringComparer.OrdinalIgnoreCase))
                        {
                            isAdministrator = true;
                            _logger.LogDebug($"User is Administrator by AdminGroups, '{adminGroup}'");
                            break;
                        }
                    }
                }
            }

            if (isAdministrator)
            {
                _logger.LogDebug("Adding 'Admin' role claim");
                roleClaimList.Add(new Claim(ClaimTypes.Role, "ADGMAdmin"));
            }
            else
            {
                _logger.LogDebug("Adding 'User' role claim");
                roleClaimList.Add(new Claim(ClaimTypes.Role, "User"));
            }

            // The authentication type labels the added identity by scheme, and a non-empty type
            // makes this identity report itself as authenticated.
            var claimsIdentity = new ClaimsIdentity(roleClaimList, isWindowsAuth ? "Windows" : "Active Directory Identity");
            principal.AddIdentity(claimsIdentity);
        }

        return Task.FromResult(principal);
    }

    private string GetAppSettingsPath()
    {
        // Used only for the debug log message above and built from the host's content root.
        return Path.Combine(_hostEnvironment.ContentRootPath, "appsettings.json");
    }
}
