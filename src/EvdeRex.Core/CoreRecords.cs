/*
 * Immutable records that carry script segments, keep-or-drop choices, generated drafts, chat
 * messages and export status; being records, they compare by value.
 */
using System.Collections.Generic;

namespace EvdeRex.Core
{
    public sealed record ScriptSegment(
        int CueId,
        double Start,
        double End,
        string Text,
        bool IsPartial)
    {
        /// <summary>
        /// Computed on each read as End minus Start, so Start 2.5 and End 4.0 give 1.5, and an End
        /// before Start gives a negative value.
        /// </summary>
        public double Duration => End - Start;
    }

    public sealed record SegmentSelection(
        ScriptSegment Segment,
        bool IsKept);

    public sealed record DraftLine(
        string Section,
        string Role,
        string Text,
        string Warn);

    public sealed record DraftVersion(
        string Title,
        IReadOnlyList<string> Hits,
        IReadOnlyList<DraftLine> Lines);

    public sealed record DraftResult(
        IReadOnlyList<DraftVersion> Versions,
        IReadOnlyList<string> HookCandidates);

    public sealed record AiMessage(
        string Role,
        string Content);

    public sealed record ExportProgress(
        double Percent,
        string Message);

    public sealed record ExportResult(
        string OutputPath,
        string Encoder,
        bool UsedStreamCopy);
}
