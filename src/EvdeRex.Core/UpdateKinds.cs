/*
 * Two enums name update kinds; only the prepared one includes None, as its default zero value.
 */
namespace EvdeRex.Core;

public enum PreparedUpdateKind
{
    None = 0,
    Delta = 1,
    FullInstaller = 2,
}

public enum UpdatePackageKind
{
    /// <summary>
    /// These numbers differ from PreparedUpdateKind's, so a numeric cast between the two enums maps
    /// to the wrong kind.
    /// </summary>
    FullInstaller = 0,
    Delta = 1,
}
