/*
 * Decides whether the self-service account may reset a given user's password by reading the ACL of
 * that user's directory object. It binds with the stored service account credentials, collects
 * that account's own SID and all its group SIDs, and then keeps the user's access rules that name
 * one of these SIDs and grant a right covering password reset. The result is a message string
 * rather than a bool: null means allowed, and any text is ready to show, including errors, which
 * are logged and returned instead of thrown.
 */
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ADGroupManagerWeb.Controllers
{
    public partial class AdminController
    {
        // The Reset Password extended right.
        private static readonly Guid ResetPasswordRight = new("00299570-246d-11d0-a768-00aa006e0529");

        /// <summary>
        /// Null when the self-service account may reset the password of the user (an allow rule
        /// with the Reset Password right, all extended rights or full control, for the account or
        /// one of its groups, and no deny rule for it), else the message to show.
        /// </summary>
        private string CheckResetPermission(string userDistinguishedName)
        {
            var settings = _settingsHelper.SelfServiceSettings;
            try
            {
                string server = settings.ServiceAccountDomain;
                using var account = new DirectorySearcher(new DirectoryEntry("LDAP://" + server, settings.ServiceAccountUsername, settings.ServiceAccountPassword),
                    "(sAMAccountName=" + Helpers.ADHelper.FixLdapSpecialChars(settings.ServiceAccountUsername.Split('\\').Last().Split('@').First()) + ")").FindOne()?.GetDirectoryEntry();
                if (account == null)
                {
                    return "The service account was not found in the directory.";
                }
                // tokenGroups is a constructed attribute that the directory returns only when it
                // is asked for explicitly; it holds the SIDs of every group the account belongs
                // to, nested ones included.
                account.RefreshCache(new[] { "objectSid", "tokenGroups" });
                // Two fixed well-known SIDs are added as well, so rules granted to them also count
                // for the account.
                var sids = account.Properties["tokenGroups"].Cast<byte[]>().Append((byte[])account.Properties["objectSid"].Value)
                    .Select(b => new SecurityIdentifier(b, 0).Value)
                    .Concat(new[] { "S-1-1-0", "S-1-5-11" })
                    .ToHashSet();

                // In an ADsPath a slash separates the server from the DN, so any slash inside the
                // DN has to be escaped.
                using var user = new DirectoryEntry("LDAP://" + server + "/" + userDistinguishedName.Replace("/", "\\/"),
                    settings.ServiceAccountUsername, settings.ServiceAccountPassword);
                // Explicit and inherited rules are read with SID identities so they can be matched
                // against the set; an ObjectType of Guid.Empty on an extended-right rule means all
                // extended rights.
                var rules = user.ObjectSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<ActiveDirectoryAccessRule>()
                    .Where(r => sids.Contains(r.IdentityReference.Value))
                    .Where(r => (r.ActiveDirectoryRights & ActiveDirectoryRights.GenericAll) == ActiveDirectoryRights.GenericAll
                        || ((r.ActiveDirectoryRights & ActiveDirectoryRights.ExtendedRight) != 0
                            && (r.ObjectType == ResetPasswordRight || r.ObjectType == Guid.Empty)))
                    .ToList();

                // A matching deny rule wins over any number of allow rules, whatever their order
                // in the ACL.
                if (rules.Any(r => r.AccessControlType == AccessControlType.Deny))
                {
                    return "A deny rule keeps the service account from resetting this user's password.";
                }
                return rules.Any() ? null : "The service account has no Reset Password right on this user.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check the reset permission on " + userDistinguishedName);
                return "The reset right could not be checked: " + ex.Message;
            }
        }
    }
}
