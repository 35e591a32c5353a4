using System.DirectoryServices.AccountManagement;
using System.Security.Claims;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.DataProtection;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// Reads the signed-in user's login data back from the claims that UserController wrote at sign-in.
/// </summary>
public static class LoginDataManager
{
    /// <summary>
    /// UserID2/3/4 hold the protected domain name, user name and password; WindowsAccountName and
    /// Sid give the account. Under Windows authentication there are no stored credentials: the
    /// current identity is used. Null when the claims can't be read.
    /// </summary>
    public static LoginData GetCurrentLoginData(ClaimsPrincipal user, IDataProtectionProvider dataProtectionProvider, ILogger logger)
    {
        try
        {
            if (user?.Identity?.IsAuthenticated != true)
            {
                return null;
            }

            var loginData = new LoginData
            {
                UserSamAccountName = user.FindFirst(ClaimTypes.WindowsAccountName)?.Value,
                UserSIDValue = user.FindFirst(ClaimTypes.Sid)?.Value ?? user.FindFirst(ClaimTypes.PrimarySid)?.Value,
            };

            var domainClaim = user.FindFirst("UserID2");
            if (domainClaim == null)
            {
                var name = user.Identity.Name ?? "";
                loginData.UseCurrentUserAuth = true;
                loginData.UserName = name.Contains('\\') ? name[(name.IndexOf('\\') + 1)..] : name;
                loginData.UserSamAccountName ??= loginData.UserName;
                loginData.DomainName = new PrincipalContext(ContextType.Domain).ConnectedServer;
                return loginData;
            }

            var protector = dataProtectionProvider.CreateProtector("ADGMWebSessionKey");
            loginData.DomainName = protector.Unprotect(domainClaim.Value);
            loginData.UserName = protector.Unprotect(user.FindFirst("UserID3").Value);
            loginData.Password = protector.Unprotect(user.FindFirst("UserID4").Value);
            return loginData;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to read the current login data");
            return null;
        }
    }
}
