/*
 * Records one completed export and derives its bare file name and a local-time display string.
 */
namespace EvdeRex.Core;

public sealed record ExportRecord(string OutputPath, DateTimeOffset ExportedAt, string Quality)
{
    public string FileName => System.IO.Path.GetFileName(OutputPath);

    public string DisplayTime => ExportedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}
