/*
 * Loads a directory account's profile and its full group membership list, for a manager identified
 * by a SID. The constructor fixes SID and Username. GetManagerData then binds with the LoginData
 * credentials, finds exactly one account by objectSid or sidHistory, fills the profile properties
 * and calls GetGroupMemberships. That method combines the memberOf values, the primary group
 * resolved by GetPrimaryGroup, and the groups reached transitively through
 * GetInheritedMemberships. The recursion reads GroupCache and currentDomainName, so GetManagerData
 * must set both before it runs. Outcomes are reported as the integer status constants rather than
 * exceptions.
 */
using System.DirectoryServices;
using System.Security.Principal;
using System.Text;
using ADGroupManagerWeb.Helpers;
using Microsoft.Extensions.Logging;

namespace ADGroupManagerWeb.Models;
/// <summary>
/// Holds one manager's identity, profile attributes and group DNs; populated either from the
/// directory or with fixed sample values.
/// </summary>
public class ManagerData
{
    /// <summary>
    /// Status codes returned by GetManagerData and GetFakeManagerData; callers compare against
    /// these, not against exceptions.
    /// </summary>
    public const int OK = 0;
    public const int MULTIPLE_USERS = 10;
    public const int NO_USERS = 20;
    public const int FAILED = 30;

    /// <summary>
    /// Maps a group DN to the DNs of groups it was found to be a member of. A null value means the
    /// group has been visited but no parent has been recorded for it yet. It is recreated on each
    /// GetManagerData call, so its contents only cover one lookup.
    /// </summary>
    private Dictionary<string, List<string>>? GroupCache;

    private readonly ILogger _logger;

    /// <summary>
    /// Excluded from JSON and data-contract serialization; SIDValue carries the same identity as a
    /// plain string.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    [System.Runtime.Serialization.IgnoreDataMember]
    public SecurityIdentifier? SID { get; set; }
    public string? SIDValue { get; set; }
    public string? DisplayName { get; set; }
    public string? DistinguishedName { get; set; }
    public string? Username { get; set; }
    public string? Department { get; set; }
    public string? JobTitle { get; set; }
    public List<string> Memberships { get; set; } = new List<string>();
    public List<ManagedGroup> ManagedGroupsList { get; set; } = new List<ManagedGroup>();
    /// <summary>
    /// Domain from the last GetManagerData call, reused to build the per-group LDAP paths during
    /// recursion.
    /// </summary>
    private string currentDomainName = "";

    /// <summary>
    /// Both arguments must be non-empty, otherwise an ArgumentException is thrown.
    /// SecurityIdentifier also throws if the SID string cannot be parsed, so a constructed instance
    /// always has SID and SIDValue set.
    /// </summary>
    public ManagerData(string userSamAccountName, string userSIDValue, ILogger logger)
    {
        _logger = logger;
        if (string.IsNullOrEmpty(userSamAccountName))
        {
            throw new ArgumentException("userSamAccountName is empty", "userSamAccountName");
        }

        if (string.IsNullOrEmpty(userSIDValue))
        {
            throw new ArgumentException("userSIDValue is empty", "userSIDValue");
        }

        SID = new SecurityIdentifier(userSIDValue);
        SIDValue = SID.Value;
        Username = userSamAccountName;
    }

    // This function reads general data about current user (such as distinguished name and group memberships) from Active Directory
    public int GetManagerData(LoginData loginData)
    {
        // The inherited-membership recursion dereferences GroupCache without null checks, so it
        // must exist before GetGroupMemberships runs.
        GroupCache = new Dictionary<string, List<string>>();
        try
        {
            currentDomainName = loginData.DomainName!;
            using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + loginData.DomainName, loginData.UserName, loginData.Password))
            {
                using (DirectorySearcher searcher = new DirectorySearcher(entry))
                {
                    // A non-zero page size makes FindAll use paged results instead of stopping at
                    // the server's per-query limit.
                    searcher.PageSize = 1000;

                    // The SID is matched in binary form. Each byte becomes a backslash plus two
                    // lowercase hex digits, e.g. byte 0x15 gives "\15", which is the escaping an
                    // LDAP filter needs for octet values.
                    byte[] sidBytes = new byte[SID!.BinaryLength];
                    SID.GetBinaryForm(sidBytes, 0);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < sidBytes.Length; i++)
                    {
                        sb.AppendFormat("\\{0:x2}", sidBytes[i]);
                    }

                    // Matching sidHistory as well lets an account that was migrated and carries
                    // the given SID only as history still be found.
                    searcher.Filter = "(|(objectSid=" + sb.ToString() + ")(sidHistory=" + sb.ToString() + "))";
                    searcher.PropertiesToLoad.AddRange(new string[] { "cn", "sAMAccountName", "distinguishedName", "thumbnailPhoto", "memberof", "primarygroupid", "objectsid", "department", "title" });

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        // Only a single unambiguous match is accepted; two or more hits and zero
                        // hits each return their own status without touching the properties.
                        if (results.Count > 1)
                        {
                            return ManagerData.MULTIPLE_USERS;
                        }
                        else if (results.Count == 0)
                        {
                            return ManagerData.NO_USERS;
                        }
                        else
                        {
                            SearchResult result = results[0];
                            // Username is replaced with the directory's sAMAccountName, which may
                            // differ from the value passed to the constructor.
                            Username = Convert.ToString(result.Properties["sAMAccountName"][0]);

                            // The DN is required because it is both the fallback for DisplayName
                            // and the basis for all membership lookups.
                            if (!result.Properties.Contains("distinguishedName"))
                            {
                                _logger.LogInformation("User found, but results do not contain distinguishedName attribute.");
                                return ManagerData.FAILED;
                            }

                            DistinguishedName = Convert.ToString(result.Properties["distinguishedName"][0]);

                            if (result.Properties.Contains("cn"))
                            {
                                DisplayName = Convert.ToString(result.Properties["cn"][0]);
                            }
                            else
                            {
                                // Without a cn attribute, the display name is derived from the DN
                                // by ADHelper.ProcessDN.
                                DisplayName = ADHelper.ProcessDN(DistinguishedName);
                            }
                            if (result.Properties.Contains("department"))
                            {
                                Department = Convert.ToString(result.Properties["department"][0]);
                            }
                            if (result.Properties.Contains("title"))
                            {
                                JobTitle = Convert.ToString(result.Properties["title"][0]);
                            }

                            // Runs while entry is still open, because the membership lookups use
                            // it as their search root.
                            Memberships.AddRange(GetGroupMemberships(loginData, result, entry));
                        }
                    }
                }
            }
            _logger.LogDebug("Finishing GetManagerData");
            return ManagerData.OK;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Get manager data failed!");
            return ManagerData.FAILED;
        }
    }

    // This function reads the distinguished name of the object's primary group from Active Directory
    public static string GetPrimaryGroup(int primaryGroupID, byte[] objectSid, DirectoryEntry aDomainEntry)
    {
        try
        {
            StringBuilder groupSid = new StringBuilder();
            for (uint i = 0; i < objectSid.Length - 4; i++)
            {
                groupSid.AppendFormat("\\{0:x2}", objectSid[i]);
            }

            for (uint k = 0; k < 4; k++)
            {
                groupSid.AppendFormat("\\{0:x2}", (primaryGroupID & 0xFF));
                primaryGroupID >>= 8;
            }
            // With no domain entry the searcher uses its default root; otherwise the search is
            // limited to the given entry.
            DirectorySearcher searcher = new DirectorySearcher();
            if (aDomainEntry != null)
            {
                searcher.SearchRoot = aDomainEntry;
            }
            searcher.Filter = "(&(objectCategory=Group)(objectSID=" + groupSid.ToString() + "))";
            searcher.PropertiesToLoad.Add("distinguishedName");

            // If no group matches, FindOne returns null and the dereference throws. The catch
            // below rethrows that as a wrapped exception, so callers see an error rather than a
            // null DN.
            return searcher.FindOne().Properties["distinguishedName"][0].ToString();
        }
        catch (Exception ex)
        {
            throw new Exception("Unexpected error while searching for Primary group.", ex);
        }
    }

    // This function reads inherited group memberships from Active Directory
    private void GetInheritedMemberships(DirectoryEntry rootEntry, LoginData loginData, List<string> inheritedMemberships, string currentGroup, int level, string parentGroup = "", bool cached = false)
    {
        if (!inheritedMemberships.Contains(currentGroup))
        {
            if (level > 0)
            {
                _logger.LogDebug("Found inherited group " + currentGroup + " from parent " + parentGroup);
                inheritedMemberships.Add(currentGroup);
            }

            // The first time a parent-to-group edge is discovered live (not replayed from cache),
            // it is recorded so a later visit to the parent can replay its memberships without
            // another directory call.
            if (level > 0 && !string.IsNullOrEmpty(parentGroup) && !cached)
            {
                // The parent key always exists here, because the parent added itself to GroupCache
                // before recursing; its value starts as null, hence the lazy list creation.
                if (GroupCache![parentGroup] == null)
                {
                    GroupCache[parentGroup] = new List<string>();
                }
                GroupCache[parentGroup].Add(currentGroup);
            }

            if (!GroupCache!.ContainsKey(currentGroup))
            {
                // The key is added before binding so a cycle back to this group takes the cached
                // branch instead of binding again.
                GroupCache.Add(currentGroup, null!);
                // Forward slashes inside the DN are escaped because an unescaped slash would be
                // read as a path separator in the LDAP path.
                _logger.LogDebug("Trying to get data from - LDAP://" + currentDomainName + "/" + currentGroup.Replace("/", "\\/"));
                using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + currentDomainName + "/" + currentGroup.Replace("/", "\\/"), loginData.UserName, loginData.Password, AuthenticationTypes.Secure))
                {
                    try
                    {
                        // Reading NativeObject forces the bind, so connection or permission errors
                        // are raised here and fall through to the search-based fallback.
                        object nativeObject = entry.NativeObject;

                        if (entry.Properties.Contains("memberOf"))
                        {
                            foreach (object groupName in entry.Properties["memberOf"])
                            {
                                GetInheritedMemberships(rootEntry, loginData, inheritedMemberships, Convert.ToString(groupName)!, level + 1, currentGroup);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Connection failed with LDAP://" + currentDomainName + "/" + currentGroup.Replace("/", "\\/"));

                        try
                        {
                            _logger.LogDebug("Trying to search by distinguishedName = " + currentGroup);
                            DirectorySearcher searcher = new DirectorySearcher();
                            if (rootEntry != null)
                            {
                                searcher.SearchRoot = rootEntry;
                            }
                            // When a direct bind to the group fails, the group is looked up by
                            // distinguishedName under rootEntry instead, with the DN escaped by
                            // ADHelper.FixLdapSpecialChars.
                            searcher.Filter = "(distinguishedName=" + ADHelper.FixLdapSpecialChars(currentGroup) + ")";
                            searcher.PropertiesToLoad.Add("memberOf");
                            SearchResult sr = searcher.FindOne();
                            if (sr != null)
                            {
                                _logger.LogDebug("Found a group: Trying to search by distinguishedName");
                                if (sr.Properties.Contains("memberOf"))
                                {
                                    foreach (object groupName in sr.Properties["memberOf"])
                                    {
                                        GetInheritedMemberships(rootEntry, loginData, inheritedMemberships, Convert.ToString(groupName)!, level + 1, currentGroup);
                                    }
                                }
                            }
                            else
                            {
                                _logger.LogDebug("No results for: Trying to search by distinguishedName");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A group whose memberships cannot be read is logged and skipped, so
                            // the rest of the walk still completes.
                            _logger.LogError(ex, "It is not possible to read members of inherited group. Group = " + currentGroup);
                        }
                    }
                }
            }
            else
            {
                // A null value means nothing was recorded for this group, so there is nothing to
                // replay.
                if (GroupCache[currentGroup] != null)
                {
                    // The loop works on a copy so that additions to the cached list during the
                    // recursive calls cannot invalidate the enumeration.
                    List<string> cachedList = new List<string>(GroupCache[currentGroup]);
                    foreach (var cachedDN in cachedList)
                    {
                        // cached is true so that replayed edges are not appended to GroupCache a
                        // second time.
                        GetInheritedMemberships(rootEntry, loginData, inheritedMemberships, cachedDN, level + 1, currentGroup, true);
                    }
                }
            }
        }
    }

    private void GetUniversalGroupsGC(string DN, List<string> memberList)
    {
    }

    /// <summary>
    /// This function get group memberships from AD (including direct, primary, inherited memberships)
    /// </summary>
    /// <param name="searchResult">SearchResult object</param>
    /// <returns>List of groups (not sorted)</returns>
    private List<string> GetGroupMemberships(LoginData loginData, SearchResult searchResult, DirectoryEntry rootEntry)
    {
        // Final list of memberships
        List<string> memberData = new List<string>();

        // Direct and primary memberships
        List<string> directMemberships = new List<string>();

        // Temporary var
        string membership = "";

        // Direct memberships
        foreach (object groupName in searchResult.Properties["memberof"])
        {
            // Each memberOf value is a group DN.
            membership = Convert.ToString(groupName)!;
            directMemberships.Add(membership);
        }

        _logger.LogDebug("Direct group memberships");
        foreach (var item in directMemberships)
        {
            _logger.LogDebug(item);
        }

        _logger.LogDebug("Primary group memberships");
        // Primary membership
        foreach (object groupID in searchResult.Properties["primarygroupid"])
        {
            // The primary group is not listed in memberOf, so it is resolved from primarygroupid
            // plus the account's binary objectsid. Any failure here propagates up to
            // GetManagerData's catch.
            membership = GetPrimaryGroup(Convert.ToInt32(groupID), (byte[])searchResult.Properties["objectsid"][0], rootEntry);
            directMemberships.Add(membership);
            _logger.LogDebug(membership);
        }

        memberData.AddRange(directMemberships);

        _logger.LogDebug("Inherited group memberships");
        // Inherited memberships
        List<string> inheritedMemberships = new List<string>();

        // memberData holds only the direct and primary groups at this point; each one starts a
        // walk at level 0.
        for (int i = 0; i < memberData.Count; i++)
        {
            GetInheritedMemberships(rootEntry, loginData, inheritedMemberships, memberData[i], 0);
        }

        // Merging keeps the first occurrence: direct and primary DNs first, then inherited DNs in
        // discovery order, skipping any already present. The cost is linear per DN, which is
        // acceptable for typical group counts.
        directMemberships.AddRange(inheritedMemberships);

        // Merge direct, primary and inherited memberships
        foreach (string DN in directMemberships)
        {
            if (memberData.Contains(DN) == false)
            {
                memberData.Add(DN);
            }
        }

        _logger.LogDebug("Final group membership list");
        foreach (var item in memberData)
        {
            _logger.LogDebug(item);
        }

        return memberData;
    }

    /// <summary>
    /// Sets fixed sample profile values without contacting the directory. SID, Username and
    /// Memberships are left as they were, and the result is always OK.
    /// </summary>
    public int GetFakeManagerData()
    {
        DisplayName = "Alex Sample";
        DistinguishedName = "CN=Alex Sample,CN=Users,DC=syverio,DC=local";
        Department = "Management";
        JobTitle = "CEO";
        return ManagerData.OK;
    }
}
