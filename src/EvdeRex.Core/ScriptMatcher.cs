/*
 * Matches a written script against subtitle cues. Match splits the script into sentences, passes
 * each to a ScriptMatchSession and keeps each returned cue id once, in first-seen order, with any
 * excerpt. The internal helpers join every cue's normalized text into one corpus with per-cue
 * spans. They locate a normalized sentence there with FindBest, one fuzzy span scored by edit
 * distance, or failing that with Stitch, up to MaxPieces exact pieces chosen by timing, and they
 * map corpus ranges back to cues and raw excerpts. A caller-supplied used array, indexed by corpus
 * position, keeps positions out of both searches.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EvdeRex.Core;

public static class ScriptMatcher
{
    /// <summary>
    /// Stitch fails once a sentence would need more pieces than this.
    /// </summary>
    public const int MaxPieces = 4;
    /// <summary>
    /// Pieces shorter than this are never tried, so a lone leftover character makes stitching fail.
    /// </summary>
    public const int MinPieceLength = 2;
    /// <summary>
    /// Seconds of summed gap allowed over the best stitched arrangement.
    /// </summary>
    public const double StitchTieSeconds = 1;
    // Traditional→simplified table, loaded from the embedded resource, so traditional and
    // simplified spellings normalize to the same text.
    private static readonly IReadOnlyDictionary<char, string> Simplified = LoadCharacterMap();

    private static IReadOnlyDictionary<char, string> LoadCharacterMap()
    {
        using var resource = typeof(ScriptMatcher).Assembly.GetManifestResourceStream("EvdeRex.Core.Data.TraditionalToSimplified.txt")!;
        using var reader = new System.IO.StreamReader(resource);
        var map = new Dictionary<char, string>();
        while (reader.ReadLine() is { } line)
        {
            var parts = line.Split('\t');
            // Each line must be one character, a tab, and replacements separated by spaces, of
            // which only the first is kept; other lines are skipped.
            if (parts.Length == 2 && parts[0].Length == 1)
                map[parts[0][0]] = parts[1].Split(' ')[0];
        }

        return map;
    }

    public static string Normalize(string text)
    {
        var builder = new StringBuilder();
        // FormKC first folds compatibility forms such as full-width letters to plain ones; then
        // only letters and digits survive, each replaced from the table or lowercased, so "Hello,
        // World!" becomes "helloworld".
        var folded = text.Normalize(NormalizationForm.FormKC);
        for (var index = 0; index < folded.Length; index++)
        {
            var c = folded[index];
            if (!char.IsLetterOrDigit(c)) continue;
            builder.Append(Simplified.TryGetValue(c, out var mapped) ? mapped : char.ToLowerInvariant(c).ToString());
        }

        return builder.ToString();
    }

    public static IReadOnlyList<string> SplitSentences(string script)
    {
        // Splits on runs of Chinese or Latin sentence enders, semicolons and line breaks, and on
        // any period not between two digits, so "3.5" stays whole; pieces that normalize to
        // nothing are dropped.
        return Regex.Split(script ?? "", @"[。！？!?；;\r\n]+|(?<!\d)\.|\.(?!\d)")
            .Select(s => s.Trim())
            .Where(s => Normalize(s).Length > 0)
            .ToArray();
    }

    /// <summary>Match a script sentence by sentence through a ScriptMatchSession, collecting the
    /// kept cues in order, their script excerpts and the sentences that found no match.</summary>
    public static ScriptMatchResult Match(
        IReadOnlyList<SubtitleCue> cues, string script, CancellationToken cancellationToken = default)
    {
        var sentences = SplitSentences(script);
        var session = new ScriptMatchSession(cues);
        var order = new List<int>();
        var kept = new HashSet<int>();
        var trim = new Dictionary<int, string>();
        var unmatched = new List<string>();
        foreach (var sentence in sentences)
        {
            var outcome = session.Add(sentence, cancellationToken);
            if (outcome.Status == ScriptLineStatus.Unmatched)
            {
                unmatched.Add(sentence);
                continue;
            }

            foreach (var (cueId, excerpt) in outcome.CueKeeps)
            {
                // A cue kept by an earlier sentence keeps its first position and excerpt; later
                // sentences neither move it nor replace its excerpt.
                if (!kept.Add(cueId)) continue;
                order.Add(cueId);
                if (excerpt != null) trim[cueId] = excerpt;
            }
        }

        // SentenceCount counts the sentences left after empty ones were dropped, matched or not.
        return new ScriptMatchResult(order, unmatched, sentences.Count, trim)
        {
            Segments = session.Segments,
            Lines = session.Lines.Select(l => new ScriptLineMatch(l.Text, l.Status, l.Pieces)).ToArray()
        };
    }

    internal sealed record Corpus(string Text, IReadOnlyList<CueSpan> Spans);

    /// <summary>
    /// Half-open range of a cue's normalized text in the corpus; NormLength is zero when the text
    /// has no letters or digits.
    /// </summary>
    internal sealed record CueSpan(SubtitleCue Cue, int CorpusStart, int CorpusEnd)
    {
        public int NormLength => CorpusEnd - CorpusStart;
    }

    /// <summary>
    /// Locate one normalized sentence in the corpus: single best span, else up to MaxPieces
    /// disjoint pieces. Null = no qualifying evidence.
    /// </summary>
    internal static IReadOnlyList<(int Start, int End)>? MatchRanges(
        Corpus corpus, bool[] used, string text, CancellationToken cancellationToken)
    {
        var target = Normalize(text);
        if (target.Length == 0) return null;
        // Targets of up to three characters must match exactly; longer ones accept a score of 0.8.
        var threshold = target.Length <= 3 ? 1.0 : 0.8;
        var best = FindBest(corpus.Text, used, target, threshold, cancellationToken);
        // Stitching is tried only when no single span reaches the threshold.
        return best is { } single ? new[] { (single.Start, single.End) } : Stitch(corpus, used, target, cancellationToken);
    }

    /// <summary>Up to MaxPieces disjoint exact pieces covering the sentence, each taken as long
    /// as possible from left to right; null if no valid arrangement exists. A suffix DP finds the
    /// least total timing gap between consecutive pieces, and the chosen occurrences must stay
    /// within StitchTieSeconds of it, falling back to any non-overlapping occurrence.</summary>
    private static IReadOnlyList<(int, int)>? Stitch(
        Corpus corpus, bool[] used, string target, CancellationToken cancellationToken)
    {
        var corpusText = corpus.Text;
        var blocks = new List<(int Length, List<int> Starts)>();

        // True when no corpus position in the range is already used.
        bool Free(int start, int length)
        {
            for (var k = start; k < start + length; k++)
            {
                if (used[k]) return false;
            }

            return true;
        }

        // Searching resumes one past each hit, so overlapping occurrences are all found.
        List<int> FreeOccurrences(string value)
        {
            var found = new List<int>();
            var at = corpusText.IndexOf(value, StringComparison.Ordinal);
            while (at >= 0)
            {
                if (Free(at, value.Length)) found.Add(at);
                at = corpusText.IndexOf(value, at + 1, StringComparison.Ordinal);
            }

            return found;
        }

        // Absolute seconds between the end of a piece at occurrence fromStart of one block and the
        // start of occurrence toStart of the next, both interpolated by TimeAt.
        double Gap(int firstBlock, int fromStart, int toStart)
        {
            return Math.Abs(
                TimeAt(corpus, blocks[firstBlock + 1].Starts[toStart], false) -
                TimeAt(corpus, blocks[firstBlock].Starts[fromStart] + blocks[firstBlock].Length, true));
        }

        var position = 0;
        // Greedy cover from the left: at each position take the longest substring with a free
        // occurrence, so "abcdef" with only "abc" and "def" free yields two blocks of three
        // characters.
        while (position < target.Length)
        {
            if (blocks.Count == MaxPieces) return null;
            List<int>? starts = null;
            var length = 0;
            for (var chunk = target.Length - position; chunk >= MinPieceLength; chunk--)
            {
                cancellationToken.ThrowIfCancellationRequested();
                starts = FreeOccurrences(target.Substring(position, chunk));
                if (starts.Count <= 0) continue;
                length = chunk;
                break;
            }

            // starts stays null when fewer than MinPieceLength characters remain, and is empty
            // when no piece of any allowed length is free; both fail.
            if (starts == null || starts.Count <= 0) return null;
            blocks.Add((length, starts));
            position += length;
        }

        // suffix[b][i] is the least summed gap from occurrence i of block b through the last
        // block; the last row stays all zeros.
        var suffix = new double[blocks.Count][];
        suffix[^1] = new double[blocks[^1].Starts.Count];
        for (var block = blocks.Count - 2; block >= 0; block--)
        {
            suffix[block] = new double[blocks[block].Starts.Count];
            for (var start = 0; start < suffix[block].Length; start++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var best = double.MaxValue;
                for (var next = 0; next < suffix[block + 1].Length; next++)
                    best = Math.Min(best, Gap(block, start, next) + suffix[block + 1][next]);
                suffix[block][start] = best;
            }
        }

        // Any path whose total gap is within StitchTieSeconds of the best qualifies; the 1e-9
        // absorbs rounding.
        var allowed = suffix[0].Min() + StitchTieSeconds + 1e-9;
        var pieces = new List<(int, int)>();
        double distortion = 0;
        var previous = -1;
        for (var block = 0; block < blocks.Count; block++)
        {
            var (length, starts) = blocks[block];
            int chosen = -1;
            // Occurrences are tried from last to first, so the latest one that keeps the gaps so
            // far plus the best remaining gap within the allowance, and doesn't overlap earlier
            // pieces, wins.
            for (var index = starts.Count - 1; index >= 0; index--)
            {
                var gap = block == 0 ? 0 : Gap(block - 1, previous, index);
                if (distortion + (gap + suffix[block][index]) > allowed || Overlaps(pieces, starts[index], length))
                    continue;
                chosen = index;
                break;
            }

            // An overlap can exclude every in-allowance occurrence; then the latest
            // non-overlapping one is taken regardless of timing, and if all overlap, stitching
            // fails.
            if (chosen < 0)
            {
                for (var index = starts.Count - 1; index >= 0; index--)
                {
                    if (Overlaps(pieces, starts[index], length)) continue;
                    chosen = index;
                    break;
                }

                if (chosen < 0) return null;
            }

            // distortion sums the gaps actually chosen, so later blocks are judged against the
            // path really taken.
            if (block > 0) distortion += Gap(block - 1, previous, chosen);
            previous = chosen;
            pieces.Add((starts[chosen], starts[chosen] + length));
        }

        return pieces;
    }

    private static bool Overlaps(List<(int Start, int End)> pieces, int start, int length)
    {
        // Half-open ranges: pieces that only touch don't overlap.
        return pieces.Any(p => start < p.End && p.Start < start + length);
    }

    private static double TimeAt(Corpus corpus, int index, bool isEnd)
    {
        var spans = corpus.Spans;
        // Binary search for the last span starting at or before index, or strictly before it for
        // an end position, so an end on a cue boundary stays in the earlier cue; then interpolate:
        // a span 10–20 for a cue at 5 s lasting 2 s maps index 15 to 6 s.
        int lo = 0, hi = spans.Count - 1;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (isEnd ? spans[mid].CorpusStart < index : spans[mid].CorpusStart <= index) lo = mid;
            else hi = mid - 1;
        }

        var span = spans[lo];
        if (span.NormLength == 0) return span.Cue.Start;
        var fraction = Math.Clamp((double)(index - span.CorpusStart) / span.NormLength, 0, 1);
        return span.Cue.Start + span.Cue.Duration * fraction;
    }

    /// <summary>Map a normalized-character range onto the cue's own raw text and return that
    /// slice trimmed; empty when the range starts past the text.</summary>
    private static string? SliceByNormalized(string text, int normStart, int normEnd)
    {
        // Null or empty text, or an empty range, returns the text unchanged.
        if (string.IsNullOrEmpty(text) || normEnd <= normStart) return text;
        var counted = 0;
        var begin = -1;
        var stop = text.Length;
        for (var index = 0; index < text.Length; index++)
        {
            // Each raw character weighs the length of its own normalization, zero for spaces and
            // punctuation; for "A, bc" and range 1–3, "A" reaches 1, the comma and space add
            // nothing, "b" crosses 1 and starts the slice, "c" reaches 3 and ends it, giving "bc".
            var weight = Normalize(text[index].ToString()).Length;
            if (weight == 0) continue;
            if (begin < 0 && counted + weight > normStart) begin = index;
            counted += weight;
            if (counted >= normEnd)
            {
                stop = index + 1;
                break;
            }
        }

        if (begin < 0) return "";
        return text[begin..stop].Trim();
    }
    /// <summary>
    /// Yields every cue whose span intersects the half-open range start–end, with an excerpt only
    /// when the range covers part of a non-empty span and the excerpt is non-empty and differs from
    /// the whole trimmed text; otherwise the excerpt is null.
    /// </summary>
    internal static IEnumerable<(SubtitleCue Cue, string? Excerpt)> OverlappedCues(Corpus corpus, int start, int end)
    {
        foreach (var span in corpus.Spans)
        {
            var overlapStart = Math.Max(start, span.CorpusStart);
            var overlapEnd = Math.Min(end, span.CorpusEnd);
            if (overlapEnd <= overlapStart) continue;
            if ((overlapStart == span.CorpusStart && overlapEnd == span.CorpusEnd) || span.NormLength == 0)
            {
                yield return (span.Cue, null);
                continue;
            }
            var excerpt = SliceByNormalized(span.Cue.Text, overlapStart - span.CorpusStart, overlapEnd - span.CorpusStart);
            yield return (span.Cue, excerpt is { Length: > 0 } hit && hit != span.Cue.Text.Trim() ? hit : null);
        }
    }

    /// <summary>Best viable normalized span, or null. Candidates are walked in start order; one
    /// starting at/after the current choice's end replaces it, an overlapping one only with a
    /// higher score, or an equal score and a length nearer the sentence, or equally near and
    /// longer.</summary>
    private static (int Start, int End, double Score)? FindBest(
        string corpus, bool[] used, string target, double threshold, CancellationToken cancellationToken)
    {
        // Only window lengths from ceil(n·t) to floor(n/t) can reach the threshold, since the edit
        // distance is at least the length difference; for n = 10 and t = 0.8 that is 8 to 12.
        var minimum = Math.Max(1, (int)Math.Ceiling(target.Length * threshold));
        var maximum = Math.Max(minimum, (int)Math.Floor(target.Length / threshold));
        var candidates = new List<Candidate>();
        for (var start = 0; start < corpus.Length; start++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (used[start]) continue;
            for (var length = minimum; length <= maximum && start + length <= corpus.Length; length++)
            {
                var overlapsUsed = false;
                for (var index = start; index < start + length; index++)
                {
                    if (!used[index]) continue;
                    overlapsUsed = true;
                    break;
                }

                // Longer windows from this start would contain the same used position, so stop
                // growing.
                if (overlapsUsed) break;
                // Score is one minus distance over the longer length: "abcd" against "abxd" scores
                // 1 − 1/4 = 0.75, below the 0.8 needed for four characters.
                var score = 1 - (double)EditDistance(target, corpus.AsSpan(start, length)) / Math.Max(target.Length, length);
                if (score + 1e-9 >= threshold) candidates.Add(new Candidate(start, start + length, score));
            }
        }

        if (candidates.Count == 0) return null;
        var previousEnd = -1;
        Candidate? chosen = null;
        foreach (var candidate in candidates.OrderBy(c => c.Start).ThenBy(c => c.End))
        {
            // A candidate starting at or after the current choice's end replaces it even when its
            // score is lower.
            if (chosen == null || candidate.Start >= previousEnd)
            {
                chosen = candidate;
                previousEnd = candidate.End;
                continue;
            }

            var candidateLength = candidate.End - candidate.Start;
            var chosenLength = chosen.End - chosen.Start;
            var nearer = Math.Abs(candidateLength - target.Length) < Math.Abs(chosenLength - target.Length);
            var tieNearer = Math.Abs(candidateLength - target.Length) == Math.Abs(chosenLength - target.Length);
            if (candidate.Score > chosen.Score + 1e-9 ||
                Math.Abs(candidate.Score - chosen.Score) < 1e-9 && (nearer || (tieNearer && candidateLength > chosenLength)))
            {
                chosen = candidate;
                previousEnd = candidate.End;
            }
        }

        return (chosen!.Start, chosen.End, chosen.Score);
    }

    private sealed record Candidate(int Start, int End, double Score);

    internal static Corpus BuildCorpus(IReadOnlyList<SubtitleCue> timeline)
    {
        // Cue texts are joined without separators, in timeline order, so matches may cross cue
        // boundaries and span starts never decrease, which TimeAt's binary search relies on.
        var builder = new StringBuilder();
        var spans = new List<CueSpan>(timeline.Count);
        foreach (var cue in timeline)
        {
            var corpusStart = builder.Length;
            builder.Append(Normalize(cue.Text));
            spans.Add(new CueSpan(cue, corpusStart, builder.Length));
        }

        return new Corpus(builder.ToString(), spans);
    }
    private static int EditDistance(string left, ReadOnlySpan<char> right)
    {
        // Levenshtein distance with two rolling rows; after the last swap previous holds the final
        // row, which is why the result is read from it.
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }

        return previous[right.Length];
    }
}
