/*
 * Lets principal searches return computers, groups, users and contacts as one type, so an identity
 * can be looked up without knowing its object class first.
 */
using System.DirectoryServices.AccountManagement;

namespace ADGroupManagerWeb.Helpers
{

    /// <summary>
    /// The value is written to be spliced into the objectClass search term, widening it to
    /// computer, group, user or contact objects.
    /// </summary>
    [DirectoryObjectClass("*)(|(objectClass=computer)(objectClass=group)(objectClass=user)(objectClass=contact)")]
    public class GeneralPrincipal : Principal
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">the context against which the principal should be created</param>
        public GeneralPrincipal(PrincipalContext context)
        {

            if (context == null)
                throw new ArgumentNullException("PrincipalContext is null");

            ContextRaw = context;
        }

        public static new GeneralPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            // The cast holds because FindByIdentityWithType builds a principal of the requested
            // type; when nothing matches the result is null.
            return (GeneralPrincipal)FindByIdentityWithType(context, typeof(GeneralPrincipal), identityValue);
        }

        public static new GeneralPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (GeneralPrincipal)FindByIdentityWithType(context, typeof(GeneralPrincipal), identityType, identityValue);
        }
    }
}
