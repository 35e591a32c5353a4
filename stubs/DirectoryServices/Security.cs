/*
 * Reads security identifiers and an object's DACL from their binary forms, turns SIDs into account
 * names through Ldap.AccountName when NTAccount is asked for, and answers role checks by a
 * directory membership lookup.
 */
using System.Collections;
using System.Globalization;
using System.Security.Claims;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.Security.Principal
{
    public abstract class IdentityReference
    {
        public abstract string Value { get; }

        public override string ToString() => Value;
    }

    public sealed class NTAccount : IdentityReference
    {
        private readonly string _name;

        public NTAccount(string name) => _name = name;

        public override string Value => _name;
    }

    /// <summary>
    /// A security identifier, from its "S-1-..." form or its binary form.
    /// </summary>
    public sealed class SecurityIdentifier : IdentityReference
    {
        private readonly byte _revision;
        private readonly long _authority;
        private readonly uint[] _subAuthorities;

        /// <summary>
        /// Only the "S-1-..." form is read here; .NET also accepts the SDDL short names of
        /// well-known accounts, such as "BA", which throw in this stub.
        /// </summary>
        public SecurityIdentifier(string sddlForm)
        {
            var parts = sddlForm?.Split('-');
            if (parts == null || parts.Length < 3 || !parts[0].Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Value was invalid.", nameof(sddlForm));
            }
            _revision = byte.Parse(parts[1], CultureInfo.InvariantCulture);
            _authority = long.Parse(parts[2], CultureInfo.InvariantCulture);
            _subAuthorities = parts.Skip(3).Select(p => uint.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// The buffer is read with no check of its length, revision or sub-authority count, all of
        /// which .NET validates before reading.
        /// </summary>
        public SecurityIdentifier(byte[] binaryForm, int offset)
        {
            _revision = binaryForm[offset];
            int count = binaryForm[offset + 1];
            _authority = 0;
            for (int i = 2; i < 8; i++)
            {
                _authority = (_authority << 8) | binaryForm[offset + i];
            }
            _subAuthorities = new uint[count];
            for (int i = 0; i < count; i++)
            {
                _subAuthorities[i] = BitConverter.ToUInt32(binaryForm, offset + 8 + 4 * i);
            }
        }

        public int BinaryLength => 8 + 4 * _subAuthorities.Length;

        public override string Value => "S-" + _revision + "-" + _authority + string.Concat(_subAuthorities.Select(s => "-" + s));

        internal SecurityIdentifier AccountDomainSid => _subAuthorities.Length > 1 && _subAuthorities[0] == 21
            ? new SecurityIdentifier(string.Join("-", Value.Split('-').SkipLast(1)))
            : null;

        public void GetBinaryForm(byte[] binaryForm, int offset) => ToBytes().CopyTo(binaryForm, offset);

        internal byte[] ToBytes()
        {
            var bytes = new byte[BinaryLength];
            bytes[0] = _revision;
            bytes[1] = (byte)_subAuthorities.Length;
            for (int i = 0; i < 6; i++)
            {
                bytes[7 - i] = (byte)(_authority >> (8 * i));
            }
            for (int i = 0; i < _subAuthorities.Length; i++)
            {
                BitConverter.GetBytes(_subAuthorities[i]).CopyTo(bytes, 8 + 4 * i);
            }
            return bytes;
        }
    }

    /// <summary>
    /// The account the process runs as; on Windows the machine's sign-in gives it.
    /// </summary>
    public class WindowsIdentity : ClaimsIdentity, IDisposable
    {
        private WindowsIdentity(string name) : base(new[] { new Claim(ClaimTypes.Name, name) }, "Negotiate")
        {
        }

        public static WindowsIdentity GetCurrent() => new(Environment.UserName);

        /// <summary>Holds no token here, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// IsInRole asks the directory whether the account is a member of the group, nested groups included.
    /// </summary>
    public class WindowsPrincipal : ClaimsPrincipal
    {
        public WindowsPrincipal(WindowsIdentity identity) : base(identity)
        {
        }

        /// <summary>
        /// Windows answers from the group SIDs held in the account's token, not by a directory
        /// query; here any "DOMAIN\" prefix is cut from both names before the lookup.
        /// </summary>
        public override bool IsInRole(string role)
        {
            using var context = new PrincipalContext(ContextType.Domain);
            var name = Identity?.Name ?? "";
            var user = UserPrincipal.FindByIdentity(context, name.Contains('\\') ? name.Split('\\')[1] : name);
            var group = GroupPrincipal.FindByIdentity(context, role.Contains('\\') ? role.Split('\\')[1] : role);
            return user != null && group != null && user.IsMemberOfNested(group);
        }
    }
}

namespace System.Security.AccessControl
{
    public enum AccessControlType
    {
        Allow = 0,
        Deny = 1,
    }

    public abstract class AuthorizationRule
    {
        protected AuthorizationRule(IdentityReference identity) => IdentityReference = identity;

        public IdentityReference IdentityReference { get; }
    }

    public abstract class AccessRule : AuthorizationRule
    {
        protected AccessRule(IdentityReference identity, AccessControlType type) : base(identity)
        {
            AccessControlType = type;
        }

        public AccessControlType AccessControlType { get; }
    }

    public sealed class AuthorizationRuleCollection : IEnumerable<AuthorizationRule>
    {
        private readonly List<AuthorizationRule> _rules;

        internal AuthorizationRuleCollection(List<AuthorizationRule> rules) => _rules = rules;

        public IEnumerator<AuthorizationRule> GetEnumerator() => _rules.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace System.DirectoryServices
{
    [Flags]
    public enum ActiveDirectoryRights
    {
        WriteProperty = 32,
        ExtendedRight = 256,
        GenericAll = 983551,
    }

    public sealed class ActiveDirectoryAccessRule : AccessRule
    {
        internal ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights rights, AccessControlType type,
            Guid objectType) : base(identity, type)
        {
            ActiveDirectoryRights = rights;
            ObjectType = objectType;
        }

        public ActiveDirectoryRights ActiveDirectoryRights { get; }
        public Guid ObjectType { get; }
    }

    /// <summary>
    /// The DACL of an object's nTSecurityDescriptor (self-relative form); identities are translated
    /// to "DOMAIN\name" through the directory when NTAccount is asked for.
    /// </summary>
    public sealed class ActiveDirectorySecurity
    {
        private readonly byte[] _descriptor;
        private readonly LdapConnection _connection;
        private readonly string _server;

        internal ActiveDirectorySecurity(byte[] descriptor, LdapConnection connection, string server)
        {
            _descriptor = descriptor;
            _connection = connection;
            _server = server;
        }

        public AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
        {
            var rules = new List<AuthorizationRule>();
            var sd = _descriptor;
            int dacl = sd.Length >= 20 ? BitConverter.ToInt32(sd, 16) : 0;
            if (dacl == 0)
            {
                return new AuthorizationRuleCollection(rules);
            }
            int count = BitConverter.ToUInt16(sd, dacl + 4);
            int position = dacl + 8;
            var names = new Dictionary<string, IdentityReference>();
            for (int n = 0; n < count; n++)
            {
                byte type = sd[position];
                byte flags = sd[position + 1];
                int size = BitConverter.ToUInt16(sd, position + 2);
                bool inherited = (flags & 0x10) != 0;
                if (type is 0 or 1 or 5 or 6 && (inherited ? includeInherited : includeExplicit))
                {
                    int mask = BitConverter.ToInt32(sd, position + 4);
                    int p = position + 8;
                    Guid objectType = Guid.Empty;
                    if (type is 5 or 6)
                    {
                        int objectFlags = BitConverter.ToInt32(sd, p);
                        p += 4;
                        if ((objectFlags & 1) != 0)
                        {
                            objectType = new Guid(sd.AsSpan(p, 16));
                            p += 16;
                        }
                        if ((objectFlags & 2) != 0)
                        {
                            p += 16; // the inherited object type
                        }
                    }
                    var sid = new SecurityIdentifier(sd, p);
                    if (!names.TryGetValue(sid.Value, out var identity))
                    {
                        var account = targetType == typeof(NTAccount) ? Ldap.AccountName(_connection, _server, sid) : null;
                        identity = account == null ? sid : new NTAccount(account);
                        names[sid.Value] = identity;
                    }
                    rules.Add(new ActiveDirectoryAccessRule(identity, (ActiveDirectoryRights)mask,
                        type is 0 or 5 ? AccessControlType.Allow : AccessControlType.Deny, objectType));
                }
                position += size;
            }
            return new AuthorizationRuleCollection(rules);
        }
    }
}
