using System.Collections.Generic;

namespace ADGroupManagerWeb.Helpers
{
    /// <summary>
    /// Static helpers for splitting distinguished names and escaping text placed in LDAP search
    /// filters.
    /// </summary>
    public static class ADHelper
    {
        /// <summary>
        /// Parses an LDAP DN and returns the object's name
        /// </summary>
        /// <param name="nameDN">LDAP DN string</param>
        /// <returns>Object Name</returns>
        public static string ProcessDN(string nameDN)
        {
            if (string.IsNullOrEmpty(nameDN))
            {
                return string.Empty;
            }

            List<string> objectLocation = GetParts(nameDN);
            // Keeps everything after the first '=' of the first part, so "CN=Smith\, J,OU=Staff"
            // gives "Smith\, J" with the escape left in place. A part without '=' is returned
            // whole.
            return objectLocation[0].Remove(0, objectLocation[0].IndexOf('=') + 1);
        }

        /// <summary>
        /// Splits on commas not preceded by a backslash, so an escaped comma stays inside its part.
        /// A trailing comma is appended so the last part is emitted too; an empty input yields one
        /// empty part.
        /// </summary>
        private static List<string> GetParts(string dn)
        {
            List<string> parts = new List<string>();
            int start = 0;
            dn += ",";
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == ',' && dn[i - 1] != '\\')
                {
                    parts.Add(dn.Substring(start, i - start));
                    start = i + 1;
                }
            }
            return parts;
        }

        /// <summary>
        /// Converts a Distinguished Name (DN) to a domain name.
        /// </summary>
        /// <param name="DN">The distinguished name to convert (e.g., "CN=Users,CN=Test domain,DC=mydomain,DC=xyz").</param>
        /// <returns>The domain name extracted from the DN (e.g., "mydomain.xyz").</returns>
        public static string GetDomainNameFromDN(string DN)
        {
            if (string.IsNullOrEmpty(DN))
            {
                return string.Empty;
            }

            List<string> dnParts = GetParts(DN);
            string domainName = "";
            // Starts at index 1 so the leading object part is never read as a domain component;
            // the match on "DC=" is case-sensitive.
            for (int i = 1; i < dnParts.Count; ++i)
            {
                if (dnParts[i].StartsWith("DC="))
                {
                    domainName += dnParts[i].Remove(0, 3) + ".";
                }
            }
            if (domainName.Length == 0)
            {
                return string.Empty;
            }
            // Drops the trailing dot, so "DC=mydomain,DC=xyz" becomes "mydomain.xyz".
            return domainName.Remove(domainName.Length - 1);
        }

        /// <summary>
        /// Fixes LDAP special characters
        /// </summary>
        /// <param name="text"> The LDAP filter string that needs special characters fixed </param>
        /// <returns></returns>
        public static string FixLdapSpecialChars(string text)
        {
            // Backslash must be replaced first; otherwise the backslashes introduced by the later
            // replacements would be escaped again.
            return text
                .Replace("\\", "\\5C")
                .Replace("(", "\\28")
                .Replace(")", "\\29")
                .Replace("&", "\\26")
                .Replace("|", "\\7C")
                .Replace("=", "\\3D")
                .Replace(">", "\\3E")
                .Replace("<", "\\3C")
                .Replace("~", "\\7E")
                .Replace("*", "\\2A")
                .Replace("/", "\\2F")
                .Replace(",", "\\2C")
                .Replace("+", "\\2B");
        }
    }
}
