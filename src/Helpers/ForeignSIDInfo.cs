/*
 * Carries a security identifier together with its resolved domain, name and kind, all set through
 * the constructor and left writable afterwards.
 */
using System.Security.Principal;

namespace ADGroupManagerWeb.Helpers
{
    public class ForeignSIDInfo
    {
        public SecurityIdentifier SID
        { get; set; }

        public string DomainName
        { get; set; }
        public string Name
        { get; set; }

        public SidType Type
        { get; set; }

        /// <summary>
        /// Numbering starts at 1, so an unset SidType value of 0 matches no named member.
        /// </summary>
        public enum SidType
        {
            User = 1,
            Computer = 2,
            Group = 3,
            Domain = 4,
            Other = 5
        }


        public ForeignSIDInfo(SecurityIdentifier sid, string domainName, string name, SidType type)
        {
            SID = sid;
            Name = name;
            DomainName = domainName;
            Type = type;
        }
    }
}
