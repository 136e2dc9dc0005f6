namespace EvdeRex.Core;

/// <summary>
/// One script line's match: CueKeeps lists each overlapped cue by Id with its excerpt, or null
/// when the cue is kept whole; Segments are the cuts made from them.
/// </summary>
public sealed record ScriptLineOutcome(
    string Text,
    ScriptLineStatus Status,
    int Pieces,
    IReadOnlyList<(int CueId, string? Excerpt)> CueKeeps,
    IReadOnlyList<ScriptSegment> Segments);

/// <summary>
/// Matches script lines one at a time against the same subtitles; words a line has taken are
/// used up, so a later line can't claim them again.
/// </summary>
public sealed class ScriptMatchSession
{
    private readonly ScriptMatcher.Corpus _corpus;
    private readonly bool[] _used;
    private readonly List<ScriptLineOutcome> _lines = new();

    public ScriptMatchSession(IReadOnlyList<SubtitleCue> cues)
    {
        _corpus = ScriptMatcher.BuildCorpus(cues);
        _used = new bool[_corpus.Text.Length];
    }

    public IReadOnlyList<ScriptLineOutcome> Lines => _lines;

    public IReadOnlyList<ScriptSegment> Segments => _lines.SelectMany(l => l.Segments).ToArray();

    public ScriptLineOutcome Add(string sentence, CancellationToken cancellationToken = default)
    {
        var ranges = ScriptMatcher.MatchRanges(_corpus, _used, sentence, cancellationToken) ?? [];
        var overlaps = new List<(SubtitleCue Cue, string? Excerpt)>();
        foreach (var (start, end) in ranges)
        {
            Array.Fill(_used, true, start, end - start);
            overlaps.AddRange(ScriptMatcher.OverlappedCues(_corpus, start, end));
        }

        var status = ranges.Count switch
        {
            0 => ScriptLineStatus.Unmatched,
            1 => ScriptLineStatus.Whole,
            _ => ScriptLineStatus.Stitched
        };
        var outcome = new ScriptLineOutcome(
            sentence,
            status,
            ranges.Count,
            overlaps.Select(o => (o.Cue.Id, o.Excerpt)).ToArray(),
            overlaps.Select(o => o.Excerpt == null ? CutCore.ToSegment(o.Cue) : CutCore.TrimSegment(o.Cue, o.Excerpt)).ToArray());
        _lines.Add(outcome);
        return outcome;
    }
}
