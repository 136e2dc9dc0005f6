/*
 * Names three states a script line can take, each pinned to an explicit integer.
 */
namespace EvdeRex.Core;

public enum ScriptLineStatus
{
    Whole = 0,
    Stitched = 1,
    Unmatched = 2,
}
