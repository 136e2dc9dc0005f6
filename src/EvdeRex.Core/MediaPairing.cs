/*
 * Sorts dropped or opened paths into videos, SRT subtitles and other files, and pairs each video
 * with at most one subtitle from its own directory. ExpandInputs first turns raw folders and files
 * into a flat file list plus companion subtitles. Pair then normalises and buckets those paths,
 * makes exact-stem matches for a whole directory, assigns separator variants to the videos still
 * free, and reports unmatched videos, orphan subtitles, already-imported videos and ignored files.
 * BuildSummary turns that result into one joined status line.
 */
namespace EvdeRex.Core;

/// <summary>
/// 文件夹导入的配对规则：视频、字幕、其它。
///
/// 配对优先按「文件名主干」完全一致（<c>a.mp4</c> ↔ <c>a.srt</c>），
/// 其次接受主干后跟分隔符的字幕变体（<c>a.mp4</c> ↔ <c>a_en.srt</c>）。
/// 一个视频只配一条字幕，配不上的留作提示，绝不把别的字幕硬塞给它。
/// </summary>
public static class MediaPairing
{
    /// <summary>
    /// Compared case-insensitively by IsSubtitle, so "a.SRT" also counts as a subtitle.
    /// </summary>
    public const string SubtitleExtension = ".srt";

    /// <summary>视频扩展名。</summary>
    public static readonly IReadOnlySet<string> VideoExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".webm" };

    /// <summary>字幕主干在视频主干之后允许出现的分隔符（<c>a.mp4</c> ↔ <c>a_v1.srt</c>）。
    /// 多个视频都能匹配时，主干更长的视频（<c>a_v1.mp4</c>）比 <c>a.mp4</c> 更强。</summary>
    private static readonly char[] VariantSeparators = { '_', '-', ' ', '(', '（', '.', '　', '[' };

    /// <summary>
    /// Only the last extension counts, so "a.mp4.srt" is a subtitle, not a video.
    /// </summary>
    public static bool IsVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path));
    public static bool IsSubtitle(string path) => Path.GetExtension(path).Equals(SubtitleExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>分桶并配对。只在同一目录内配对：先按主干完全相同，再按分隔符变体。</summary>
    public static FolderPairingResult Pair(
        IEnumerable<string> files,
        IEnumerable<string>? alreadyImportedVideos = null,
        IEnumerable<string>? companionSubtitles = null)
    {
        // Every path set, dictionary and sort below uses this comparer, so paths differing only in
        // case are treated as one file.
        var cmp = StringComparer.OrdinalIgnoreCase;
        var seen = new HashSet<string>(cmp);
        var videos = new List<string>();
        var subs = new List<string>();
        var ignored = new List<string>();
        foreach (var file in files)
        {
            if (string.IsNullOrWhiteSpace(file)) continue;
            // Paths are made absolute before deduplication, so "x/a.mp4" and its full path
            // collapse into one entry.
            var normalized = Normalize(file);
            if (!seen.Add(normalized)) continue;
            if (IsVideo(normalized)) videos.Add(normalized);
            else if (IsSubtitle(normalized)) subs.Add(normalized);
            else ignored.Add(normalized);
        }

        // 显式选中的字幕是上下文，不是孤儿字幕。未选的字幕仍按孤儿处理，避免误报。
        var companions = new HashSet<string>(cmp);
        foreach (var companion in companionSubtitles ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(companion)) continue;
            var normalized = Normalize(companion);
            // A companion already listed in files is skipped here and never enters the companions
            // set, so it can still be reported as an orphan if it stays unpaired.
            if (!IsSubtitle(normalized) || !seen.Add(normalized)) continue;
            subs.Add(normalized);
            companions.Add(normalized);
        }

        var alreadyImported = new HashSet<string>(
            (alreadyImportedVideos ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(Normalize),
            cmp);
        var pairs = new List<MediaPair>();
        var unmatched = new List<string>();
        var duplicates = new List<string>();
        var orphans = new List<string>();
        // These per-directory lists are mutated later: used subtitles are removed, and whatever
        // remains becomes the orphan list.
        var subsByDir = subs.GroupBy(DirectoryOf, cmp).ToDictionary(g => g.Key, g => g.ToList(), cmp);

        foreach (var dirGroup in videos.GroupBy(DirectoryOf, cmp))
        {
            // The alphabetical order makes "first come" deterministic. For example, a.mov sorts
            // before a.mp4, so a.mov takes a.srt and a.mp4 must look for a variant.
            var dirVideos = dirGroup.OrderBy(v => v, cmp).ToList();
            var dirSubs = subsByDir.TryGetValue(dirGroup.Key, out var found)
                ? found.OrderBy(x => x, cmp).ToList()
                : new List<string>();
            var used = new HashSet<string>(cmp);
            var match = new Dictionary<string, (string Key, bool Exact)>(cmp);

            // 完全相等的配对先整组完成，再处理变体：
            // 变体不能因为枚举顺序抢走本该完全相等配对的字幕。
            foreach (var video in dirVideos)
            {
                var stem = Path.GetFileNameWithoutExtension(video);
                // The `used` check stops a second video with the same stem from reusing a subtitle
                // already taken.
                var exact = dirSubs.FirstOrDefault(s => !used.Contains(s) && cmp.Equals(Path.GetFileNameWithoutExtension(s), stem));
                if (exact is null) continue;
                // 同主干只配一个视频：先到先得。其余视频保持无配对，避免两行用同一条 SRT。
                used.Add(exact);
                match[video] = (exact, true);
            }
            var remaining = dirVideos.Where(v => !match.ContainsKey(v)).ToList();
            var preferredVariant = new Dictionary<string, List<(string Key, int Rank)>>(cmp);
            // Each unused subtitle picks one video. The longest matching video stem wins, and on
            // equal length the lower (better) rank wins. Given a.mp4, a_v1.mp4 and a_v1_en.srt,
            // both videos rank 2, but a_v1.mp4 has the longer stem, so it is chosen.
            foreach (var subtitle in dirSubs.Where(s => !used.Contains(s)))
            {
                var subtitleStem = Path.GetFileNameWithoutExtension(subtitle);
                string? selected = null;
                var selectedRank = 0;
                // Starting at -1 ensures the first video with a non-zero rank is always selected.
                var selectedVideoStemLength = -1;
                foreach (var video in remaining)
                {
                    var rank = VariantRank(subtitleStem, video);
                    if (rank is 0) continue;
                    var videoStemLength = Path.GetFileNameWithoutExtension(video).Length;
                    if (videoStemLength < selectedVideoStemLength
                        || (videoStemLength == selectedVideoStemLength && rank >= selectedRank)) continue;
                    selected = video;
                    selectedRank = rank;
                    selectedVideoStemLength = videoStemLength;
                }
                if (selected is null) continue;
                if (!preferredVariant.TryGetValue(selected, out var candidates))
                    preferredVariant[selected] = candidates = new();
                candidates.Add((subtitle, selectedRank));
            }
            // A video may be preferred by several subtitles. It keeps the one with the lowest
            // rank, then the shortest file name, then the first in case-insensitive order. The
            // others stay unused and become orphans.
            foreach (var video in remaining)
            {
                if (!preferredVariant.TryGetValue(video, out var candidates)) continue;
                var best = candidates.OrderBy(c => c.Rank).ThenBy(c => Path.GetFileName(c.Key).Length).ThenBy(c => c.Key, cmp).First();
                used.Add(best.Key);
                match[video] = (best.Key, false);
            }

            foreach (var video in dirVideos)
            {
                // Already-imported videos still took part in matching, so their subtitles count as
                // used and are not reported as orphans, but no pair is produced for them.
                if (alreadyImported.Contains(video)) { duplicates.Add(video); continue; }
                if (match.TryGetValue(video, out var paired)) pairs.Add(new MediaPair(video, paired.Key, paired.Exact));
                else unmatched.Add(video);
            }
            // Subtitles in directories that contain no video are never touched here and all end up
            // as orphans.
            if (dirGroup.Key is not null && subsByDir.TryGetValue(dirGroup.Key, out var dirSubList))
                dirSubList.RemoveAll(used.Contains);
        }

        // Companions that stay unpaired are left out, because the user chose them as context
        // rather than as stray files.
        foreach (var list in subsByDir.Values) orphans.AddRange(list.Where(s => !companions.Contains(s)));

        orphans.Sort(cmp);
        ignored.Sort(cmp);
        return new FolderPairingResult(pairs, unmatched, orphans, duplicates, ignored);
    }

    /// <summary>
    /// Returns 0 for no match, 1 when the subtitle stem equals the full video file name (a.mp4.srt
    /// for a.mp4), and 2 for the stem followed by a separator (a_en.srt). Lower is better.
    /// </summary>
    private static int VariantRank(string srtStem, string video)
    {
        if (srtStem.Equals(Path.GetFileName(video), StringComparison.OrdinalIgnoreCase)) return 1;
        var videoStem = Path.GetFileNameWithoutExtension(video);
        // The subtitle stem must be strictly longer than the video stem, because an equal stem was
        // already handled as an exact match.
        if (srtStem.Length <= videoStem.Length) return 0;
        if (!srtStem.StartsWith(videoStem, StringComparison.OrdinalIgnoreCase)) return 0;
        // 只接受显式分隔：`demo2` 不算 `demo` 的变体。
        return Array.IndexOf(VariantSeparators, srtStem[videoStem.Length]) >= 0 ? 2 : 0;
    }

    /// <summary>把拖入/打开 panel 给出的原始输入展开为文件 + 伴随字幕。
    /// 文件夹取其一级文件，可选再加一级下级文件夹的文件；
    /// 单个视频则把所在目录的 SRT 作为伴随字幕。</summary>
    public static (List<string> Files, List<string> Companions) ExpandInputs(IEnumerable<string> paths, bool includeSubfolders = true)
    {
        var files = new List<string>();
        var companions = new List<string>();
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Folders contribute all files found, not only media. Pair later sorts them into
            // videos, subtitles and ignored files.
            if (Directory.Exists(raw))
            {
                // 文件夹导入的输入边界：只平铺一级文件 + 一级下级文件夹，
                // 不向任何方向多扫。
                files.AddRange(SafeFiles(raw));
                if (includeSubfolders)
                    foreach (var subfolder in SafeDirectories(raw))
                        files.AddRange(SafeFiles(subfolder));
                continue;
            }
            // Paths that are neither an existing folder nor an existing file are dropped without
            // any report.
            if (!File.Exists(raw)) continue;
            files.Add(raw);
            if (!IsVideo(raw)) continue;
            // Every visible SRT beside an opened video becomes a companion, including ones
            // unrelated to it. Being companions, the unpaired ones are not reported as orphans.
            var dir = Path.GetDirectoryName(Path.GetFullPath(raw));
            if (dir is not null) companions.AddRange(SafeFiles(dir).Where(IsSubtitle));
        }
        return (files, companions);
    }

    /// <summary>把配对结果格式化为一条人话摘要。</summary>
    public static string BuildSummary(FolderPairingResult result, int importedCount, IReadOnlyList<string>? unreadableSubtitles = null)
    {
        // The count of imported groups comes from the caller rather than from result.Pairs.
        var lines = new List<string> { $"已导入 {importedCount} 组" };
        if (result.AlreadyImportedVideos.Count > 0)
            lines.Add($"{result.AlreadyImportedVideos.Count} 个视频已在列表中，已跳过");
        if (result.VideosWithoutSubtitle.Count > 0)
            lines.Add($"{result.VideosWithoutSubtitle.Count} 个视频没找到同名字幕：{NameList(result.VideosWithoutSubtitle)}");
        if (result.SubtitlesWithoutVideo.Count > 0)
            lines.Add($"{result.SubtitlesWithoutVideo.Count} 个字幕没找到对应视频：{NameList(result.SubtitlesWithoutVideo)}");
        if (unreadableSubtitles is { Count: > 0 })
            lines.Add($"{unreadableSubtitles.Count} 个字幕无法读取或为空：{NameList(unreadableSubtitles)}");
        if (result.IgnoredFiles.Count > 0)
        {
            // Extensions are upper-cased and deduplicated, and at most three are shown. Files
            // without an extension are counted but add no hint.
            var exts = result.IgnoredFiles.Select(f => Path.GetExtension(f).TrimStart('.').ToUpperInvariant())
                .Where(e => e.Length > 0).Distinct().Take(3).ToList();
            var hint = exts.Count > 0 ? $"（如 {string.Join("、", exts)}）" : "";
            lines.Add($"跳过 {result.IgnoredFiles.Count} 个其它文件{hint}");
        }
        return string.Join("；", lines);
    }

    private static string NameList(IReadOnlyList<string> paths, int max = 5)
    {
        var head = string.Join("、", paths.Take(max).Select(Path.GetFileName));
        // With seven paths and max 5, this gives five names followed by "等 7 个".
        return paths.Count <= max ? head : $"{head} 等 {paths.Count} 个";
    }

    // MARK: - 内部

    private static string Normalize(string path) => Path.GetFullPath(path);

    /// <summary>字典可空性：项目开启 nullable，故不能返回 null 当作目录键。</summary>
    private static string DirectoryOf(string path) => Path.GetDirectoryName(path) ?? string.Empty;

    private static IEnumerable<string> SafeFiles(string dir)
    {
        // ToArray runs the hidden-file filter inside the try, so failures while listing fall back
        // to an empty list.
        try { return Directory.GetFiles(dir).Where(f => !IsHiddenOrSystem(f)).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> SafeDirectories(string dir)
    {
        try { return Directory.GetDirectories(dir).Where(d => !IsHiddenOrSystem(d)).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// A file is also treated as hidden when its name starts with a dot. If its attributes cannot
    /// be read, it is treated as visible and kept.
    /// </summary>
    private static bool IsHiddenOrSystem(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & (FileAttributes.Hidden | FileAttributes.System)) != 0
                || Path.GetFileName(path).StartsWith('.');
        }
        catch { return false; }
    }
}
