namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// Scope bits of the groupType attribute.
/// </summary>
public enum ADSGroupScopeEnum
{
    GlobalGroup = 2,
    DomainLocalGroup = 4,
    UniversalGroup = 8,
}

/// <summary>
/// The security bit of the groupType attribute; without it a group is a distribution group.
/// </summary>
public enum ADSGroupTypeEnum
{
    SecurityGroup = unchecked((int)0x80000000),
}
