/*
 * Holds one script-matching outcome: kept cue ids in order, unmatched sentences, the sentence
 * count and per-cue excerpts keyed by cue id; Segments and Lines stay empty unless set through
 * init.
 */
namespace EvdeRex.Core;

public sealed record ScriptMatchResult(IReadOnlyList<int> Order, IReadOnlyList<string> Unmatched, int SentenceCount, IReadOnlyDictionary<int, string> Trim)
{
    public ScriptMatchResult(IReadOnlyList<int> order, IReadOnlyList<string> unmatched, int sentenceCount)
        : this(order, unmatched, sentenceCount, new Dictionary<int, string>())
    {
    }

    public IReadOnlyList<ScriptSegment> Segments { get; init; } = Array.Empty<ScriptSegment>();
    public IReadOnlyList<ScriptLineMatch> Lines { get; init; } = Array.Empty<ScriptLineMatch>();
}

public sealed record ScriptLineMatch(string Text, ScriptLineStatus Status, int Pieces);
