/*
 * Persists lists of recent exports and imported video/subtitle pairs as JSON in a caller-given
 * directory, and turns subtitle cues into time-bounded cut segments. Each store serializes its
 * writes through its own one-permit semaphore, while loads read without the gate and rethrow
 * malformed JSON as InvalidOperationException. MaterialSearch holds no state. Search finds keyword
 * hits that BuildExtractSegment widens into a cut, and the cue-selection builders turn checked
 * cues into clamped, labelled CutSegments. BuildSemanticCandidates trims transcripts to a
 * character budget.
 */
using System.Text.Json;

namespace EvdeRex.Core;

public sealed class HistoryStore
{
    private string _directory;
    /// <summary>
    /// One permit per instance, so concurrent AddAsync calls on the same store run their
    /// load-modify-write one at a time; two instances on one directory do not share it.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    public HistoryStore(string directory) { _directory = directory; _gate = new SemaphoreSlim(1, 1); }
    public string HistoryPath => Path.Combine(_directory, "history.json");
    /// <summary>
    /// Returns an empty list when the file is absent or holds the JSON literal null; runs outside
    /// the gate.
    /// </summary>
    public async Task<IReadOnlyList<ExportRecord>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(HistoryPath)) return [];
        try { return JsonSerializer.Deserialize<List<ExportRecord>>(await File.ReadAllTextAsync(HistoryPath, ct)) ?? []; }
        catch (JsonException ex) { throw new InvalidOperationException("历史记录文件损坏，无法读取最近导出列表。", ex); }
    }
    public async Task AddAsync(ExportRecord record, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Reading inside the gate makes the update start from the latest saved list.
            var history = await LoadAsync(ct);
            // Keep one record per output file, newest first, capped at 100 items.
            var updated = history.Where(e => e.OutputPath != record.OutputPath).Prepend(record).Take(100).ToList();
            await LocalJson.WriteAsync(HistoryPath, updated, ct);
        }
        finally { _gate.Release(); }
    }
}

public sealed class MaterialLibraryStore
{
    private string _directory;
    private readonly SemaphoreSlim _gate;
    public MaterialLibraryStore(string directory) { _directory = directory; _gate = new SemaphoreSlim(1, 1); }
    public string MaterialsPath => Path.Combine(_directory, "materials.json");
    /// <summary>
    /// Drops entries with a blank path or whose video or subtitle file no longer exists; LoadAsync
    /// does not apply this check, so callers decide when to prune.
    /// </summary>
    public static IReadOnlyList<MaterialLibraryEntry> KeepExisting(IEnumerable<MaterialLibraryEntry> entries)
        => entries.Where(e => !string.IsNullOrWhiteSpace(e.VideoPath) && !string.IsNullOrWhiteSpace(e.SrtPath)
            && File.Exists(e.VideoPath) && File.Exists(e.SrtPath)).ToList();
    public async Task<IReadOnlyList<MaterialLibraryEntry>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(MaterialsPath)) return [];
        try
        {
            var entries = JsonSerializer.Deserialize<List<MaterialLibraryEntry>>(await File.ReadAllTextAsync(MaterialsPath, ct)) ?? [];
            // Blank-path entries are dropped and paths made absolute with Path.GetFullPath
            // (relative ones resolve against the current directory); file existence is not checked
            // here.
            return entries.Where(e => !string.IsNullOrWhiteSpace(e.VideoPath) && !string.IsNullOrWhiteSpace(e.SrtPath))
                .Select(e => new MaterialLibraryEntry(Path.GetFullPath(e.VideoPath), Path.GetFullPath(e.SrtPath))).ToList();
        }
        catch (JsonException ex) { throw new InvalidOperationException("素材库文件损坏，无法读取已导入素材列表。", ex); }
    }
    public async Task SaveAsync(IEnumerable<MaterialLibraryEntry> entries, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Applies the same filtering and absolute-path normalization as LoadAsync, so saved
            // paths match what a later load returns; duplicate entries are kept.
            var normalized = entries.Where(e => !string.IsNullOrWhiteSpace(e.VideoPath) && !string.IsNullOrWhiteSpace(e.SrtPath))
                .Select(e => new MaterialLibraryEntry(Path.GetFullPath(e.VideoPath), Path.GetFullPath(e.SrtPath))).ToList();
            await LocalJson.WriteAsync(MaterialsPath, normalized, ct);
        }
        finally { _gate.Release(); }
    }
}

public static class MaterialSearch
{
    /// <summary>
    /// Matches the trimmed keyword as a case-insensitive ordinal substring; a blank keyword yields
    /// no hits. Hits come in material order, then cue order, each with the previous and next cue
    /// text as context, or "" at either end.
    /// </summary>
    public static IReadOnlyList<SearchHit> Search(IEnumerable<MaterialSource> materials, string keyword)
    {
        ArgumentNullException.ThrowIfNull(materials);
        var value = (keyword ?? "").Trim();
        if (value.Length == 0) return Array.Empty<SearchHit>();
        var results = new List<SearchHit>();
        foreach (var material in materials)
        {
            if (material.Cues is null || material.Cues.Count == 0) continue;
            // Falls back to the video's file name when no display name is set.
            var displayName = string.IsNullOrWhiteSpace(material.DisplayName) ? Path.GetFileName(material.VideoPath) : material.DisplayName;
            for (var i = 0; i < material.Cues.Count; i++)
            {
                var cue = material.Cues[i];
                if (!cue.Text.Contains(value, StringComparison.OrdinalIgnoreCase)) continue;
                results.Add(new SearchHit(material.VideoPath, displayName, cue.Id, cue.Text,
                    cue.Start, cue.End,
                    i > 0 ? material.Cues[i - 1].Text : "",
                    i + 1 < material.Cues.Count ? material.Cues[i + 1].Text : ""));
            }
        }
        return results;
    }

    /// <summary>
    /// Widens the hit by the given seconds, clamps start at 0 and end at a positive finite
    /// duration. Example: hit 2.0–5.0, before 3, after 1, duration 5.5 gives start max(0, −1) = 0
    /// and end min(6, 5.5) = 5.5.
    /// </summary>
    public static CutSegment BuildExtractSegment(SearchHit hit, double beforeSeconds, double afterSeconds,
        double? videoDuration = null, string? keyword = null)
    {
        ArgumentNullException.ThrowIfNull(hit);
        // NaN fails every comparison, so the IsFinite checks are what reject NaN and infinities.
        if (beforeSeconds < 0 || afterSeconds < 0 || !double.IsFinite(beforeSeconds) || !double.IsFinite(afterSeconds))
            throw new ArgumentException("前后保留秒数不能为负数。");
        var start = Math.Max(0, hit.Start - beforeSeconds);
        var end = hit.End + afterSeconds;
        if (videoDuration is { } duration && double.IsFinite(duration) && duration > 0)
            end = Math.Min(end, duration);
        // Happens when the duration clamp falls at or before start, e.g. a hit starting past the
        // video's end.
        if (end <= start) throw new ArgumentException("截取时间无效，请减小前后保留秒数或检查字幕时间。");
        // Label is the trimmed keyword when given, otherwise the cue text; line breaks become
        // spaces and text over 40 characters is cut to 39 plus an ellipsis.
        var source = string.IsNullOrWhiteSpace(keyword) ? hit.CueText : keyword.Trim();
        source = source.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (source.Length > 40) source = source[..39] + "…";
        return new CutSegment(start, end, source);
    }

    /// <summary>Builds a conservative cut from timeline cues selected by the user.</summary>
    public static CutSegment BuildCueSelectionSegment(IEnumerable<SubtitleCue> selectedCues, double padding = 0.15,
        double? videoDuration = null, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(selectedCues);
        if (padding < 0 || !double.IsFinite(padding)) throw new ArgumentException("时间留白不能小于零。");
        // Reuses a list the caller passed, so Min, Max and OrderBy do not enumerate the source
        // repeatedly.
        var selected = selectedCues as IList<SubtitleCue> ?? selectedCues.ToList();
        if (selected.Count == 0) throw new ArgumentException("请至少勾选一句字幕。");
        // Produces one span from the earliest start to the latest end, so any unselected cues in
        // between are included.
        var start = Math.Max(0, selected.Min(c => c.Start) - padding);
        var end = selected.Max(c => c.End) + padding;
        if (videoDuration is { } duration && double.IsFinite(duration) && duration > 0) end = Math.Min(end, duration);
        if (end <= start) throw new ArgumentException("截取时间无效，请重新勾选字幕。");
        var source = string.IsNullOrWhiteSpace(label) ? string.Join(" ", selected.OrderBy(c => c.Start).Select(c => c.Text)) : label.Trim();
        source = source.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (source.Length > 40) source = source[..39] + "…";
        return new CutSegment(start, end, source);
    }

    /// <summary>Expands a reading selection into one or more time-bound segments, preserving non-contiguous choices
    /// instead of rendering every cue between them. Boundary padding is capped at half the adjacent gap
    /// so a pad cannot cover an adjacent subtitle that was left unchecked.</summary>
    public static IReadOnlyList<CutSegment> BuildCueSelectionSegments(IReadOnlyList<SubtitleCue> transcript,
        IEnumerable<int> checkedIndices, double padding = 0.15, double? videoDuration = null, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(transcript);
        ArgumentNullException.ThrowIfNull(checkedIndices);
        if (padding < 0 || !double.IsFinite(padding)) throw new ArgumentException("时间留白不能小于零。");
        // Sorting and de-duplicating lets run detection assume strictly ascending indices and lets
        // the range check test only the first and last.
        var indices = checkedIndices.Distinct().OrderBy(i => i).ToList();
        if (indices.Count == 0) throw new ArgumentException("请至少勾选一句字幕。");
        if (indices[0] < 0 || indices[^1] >= transcript.Count) throw new ArgumentException("勾选的字幕不在全文范围内，请重新勾选。");
        var ranges = new List<(int Start, int End)>();
        // Groups consecutive indices into runs, e.g. [2, 3, 4, 7] becomes (2, 4) and (7, 7).
        var runStart = indices[0]; var previous = indices[0];
        foreach (var index in indices.Skip(1))
        {
            if (index == previous + 1) previous = index;
            else { ranges.Add((runStart, previous)); runStart = previous = index; }
        }
        ranges.Add((runStart, previous));
        var duration = videoDuration is { } value && double.IsFinite(value) && value > 0 ? value : (double?)null;
        var segments = new List<CutSegment>();
        foreach (var range in ranges)
        {
            var first = transcript[range.Start]; var last = transcript[range.End];
            var start = first.Start - padding; var end = last.End + padding;
            // Padding is capped at half the gap to the neighbouring cue, and dropped entirely when
            // cues overlap. Example: padding 0.15, previous cue ends 10.0, first starts 10.1, gap
            // 0.1, start 10.05. A run at index 0 gets full padding, clamped to 0 below.
            if (range.Start > 0) { var gap = first.Start - transcript[range.Start - 1].End; start = gap >= 0 ? first.Start - Math.Min(padding, gap / 2) : first.Start; }
            if (range.End + 1 < transcript.Count) { var gap = transcript[range.End + 1].Start - last.End; end = gap >= 0 ? last.End + Math.Min(padding, gap / 2) : last.End; }
            start = Math.Max(0, start); if (duration is { } d) end = Math.Min(end, d);
            // Runs that collapse after clamping are skipped; only an empty result is an error.
            if (end <= start) continue;
            var text = string.Join(" ", Enumerable.Range(range.Start, range.End - range.Start + 1).Select(i => transcript[i].Text));
            // A single run takes the caller's label when one is given.
            segments.Add(new CutSegment(start, end, CleanLabel(ranges.Count == 1 && !string.IsNullOrWhiteSpace(label) ? label : text)));
        }
        if (segments.Count == 0) throw new ArgumentException("截取时间无效，请重新勾选字幕。");
        // A very small gap at the margin limit can make adjacent chunks overlap; merge overlaps/touches so the batch has no repeats.
        var merged = new List<CutSegment>();
        // Segments are sorted by start. The <= test merges touching segments as well as
        // overlapping ones, and the joined text goes through CleanLabel again, so the combined
        // label is re-truncated to 40 characters.
        foreach (var s in segments.OrderBy(s => s.Start))
        {
            if (merged.Count > 0 && s.Start <= merged[^1].End) merged[^1] = merged[^1] with { End = Math.Max(merged[^1].End, s.End), Text = CleanLabel(merged[^1].Text + " " + s.Text) };
            else merged.Add(s);
        }
        return merged;
    }

    /// <summary>
    /// Same rule as the inline label code: line breaks to spaces, trimmed, over 40 characters
    /// becomes 39 plus an ellipsis.
    /// </summary>
    private static string CleanLabel(string text) { text = text.Replace('\r', ' ').Replace('\n', ' ').Trim(); return text.Length <= 40 ? text : text[..39] + "…"; }

    /// <summary>
    /// Validates without clamping: the range must lie inside a positive finite duration. The label
    /// is only trimmed, with no length limit or line-break replacement.
    /// </summary>
    public static CutSegment BuildSelectedSegment(double start, double end, double videoDuration, string keyword)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end) || !double.IsFinite(videoDuration)
            || videoDuration <= 0 || start < 0 || end <= start || end > videoDuration)
            throw new ArgumentException("提取范围无效，请在时间轴上重新选择起点和终点。");
        return new CutSegment(start, end, keyword.Trim());
    }

    /// <summary>Builds a bounded candidate set for AI semantic matching. Characters are the expensive resource, so the request is
    /// assembled whole-file when the guard allows and otherwise keeps only query bigram hits plus neighbour context.</summary>
    public static IReadOnlyList<SemanticCandidate> BuildSemanticCandidates(
        IReadOnlyList<IReadOnlyList<SubtitleCue>> materials, string query,
        int maxSentences = 400, int context = 1, int maxChars = 20000)
    {
        ArgumentNullException.ThrowIfNull(materials);
        var all = new List<SemanticCandidate>();
        // Candidate ids are "materialNumber:cueId" with a one-based material number; cues are
        // ordered by start then id, and blank-text cues are skipped.
        for (var material = 0; material < materials.Count; material++)
            foreach (var cue in materials[material].OrderBy(c => c.Start).ThenBy(c => c.Id))
                if (!string.IsNullOrWhiteSpace(cue.Text)) all.Add(new SemanticCandidate($"{material + 1}:{cue.Id}", material, cue));
        // When the whole trimmed text fits the budget, every candidate is returned regardless of
        // the query or maxSentences.
        if (all.Sum(c => c.Cue.Text.Trim().Length) <= maxChars) return all;

        // A query that normalizes to fewer than two characters has no bigrams, so the result is
        // empty.
        var wanted = Bigrams(ScriptMatcher.Normalize(query ?? ""));
        if (wanted.Count == 0) return Array.Empty<SemanticCandidate>();
        // Score is the number of distinct query bigrams the cue shares. The top maxSentences
        // scores are kept, with ties broken by original position.
        var ranked = all.Select((candidate, index) => new
        {
            Index = index,
            Score = Bigrams(ScriptMatcher.Normalize(candidate.Cue.Text)).Count(wanted.Contains)
        }).Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.Index).Take(maxSentences);

        var selected = new SortedSet<int>();
        var total = 0;
        foreach (var hit in ranked)
        {
            var range = new List<int>();
            // Takes a window of ±context around the hit within the same material, skipping indices
            // already chosen so no text is counted twice.
            for (var i = hit.Index - context; i <= hit.Index + context; i++)
                if (i >= 0 && i < all.Count && all[i].MaterialIndex == all[hit.Index].MaterialIndex && !selected.Contains(i)) range.Add(i);
            var rangeChars = range.Sum(i => all[i].Cue.Text.Trim().Length);
            // A window that would exceed the budget is skipped whole, but later smaller windows
            // can still fit: with maxChars 100 and total 90, a 15-char window is skipped and a
            // following 8-char one is added.
            if (total + rangeChars > maxChars) continue;
            total += rangeChars;
            foreach (var i in range) selected.Add(i);
        }
        // SortedSet yields candidates in their original transcript order, not score order.
        return selected.Select(i => all[i]).ToArray();
    }

    /// <summary>
    /// Distinct ordinal two-character substrings, e.g. "abab" gives {"ab", "ba"}; strings shorter
    /// than two characters give an empty set.
    /// </summary>
    private static HashSet<string> Bigrams(string text)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i + 1 < text.Length; i++) result.Add(text.Substring(i, 2));
        return result;
    }

    public static string FormatTimestampChinese(double seconds)
    {
        if (seconds < 0 || !double.IsFinite(seconds))
            throw new ArgumentException("时间必须是大于或等于零的秒数。");
        // The 1e-9 tolerance lets values a hair under a whole second round up. Example: 3725.4
        // gives 1 hour, 2 minutes, 5 seconds, and leading zero units are omitted.
        var whole = (int)Math.Floor(seconds + 1e-9);
        var hours = whole / 3600;
        var minutes = whole % 3600 / 60;
        var remainingSeconds = whole % 60;
        if (hours > 0) return $"{hours}小时{minutes}分{remainingSeconds}秒";
        if (minutes > 0) return $"{minutes}分{remainingSeconds}秒";
        return $"{remainingSeconds}秒";
    }

    public static string SanitizeFileToken(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "片段";
        var invalid = Path.GetInvalidFileNameChars();
        // Replaces the platform's invalid file-name characters and both slash kinds with '_',
        // trims surrounding spaces and dots, then caps the result at 30 characters.
        var clean = new string(text.Trim().Select(ch => invalid.Contains(ch) || ch == '/' || ch == '\\' ? '_' : ch).ToArray()).Trim(' ', '.');
        if (clean.Length == 0) return "片段";
        return clean.Length > 30 ? clean[..30] : clean;
    }
}
