namespace EvdeRex.Core;

/// <summary>Export encoding presets.</summary>
public enum ExportQuality
{
    /// <summary>
    /// default(ExportQuality) is High, the first member with value zero.
    /// </summary>
    High,
    Fast,
    Lossless,
}
