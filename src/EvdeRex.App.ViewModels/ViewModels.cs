/*
 * View-model types for a WPF editor that cuts drafts from subtitled video material.
 * DraftVersionItem wraps a draft's lines as DraftLineRow objects, groups them by section and
 * reports matched and unmatched counts once a ScriptMatchSession is set. Each row raises its own
 * notifications when its Outcome changes, but the item's counts only reach the view when
 * RefreshSummary is called. MaterialItem pairs a video with its subtitle file and turns into a
 * MaterialSource. The remaining rows are display wrappers around search hits and cues; only
 * SearchCueRow has editable checked state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Input;
using System.Windows;
using Microsoft.Win32;
using EvdeRex.Core;
using Wpf.Ui.Controls;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace EvdeRex.App.ViewModels;

public sealed record DraftSectionGroup(string Name, IReadOnlyList<DraftLineRow> Lines);

public sealed class DraftVersionItem : ObservableObject
{
    /// <summary>
    /// Groups are shown in this order, and any section name not listed here is folded into the
    /// middle one, so Groups holds at most three entries.
    /// </summary>
    private static readonly string[] SectionOrder = ["开头", "正文", "结尾"];

    public DraftVersionItem(
        string label,
        string title,
        IReadOnlyList<string> hits,
        IEnumerable<DraftLine> lines,
        IReadOnlyList<string>? hookCandidates = null)
    {
        Label = label;
        Title = title;
        Hits = hits;
        HookCandidates = hookCandidates ?? [];
        // Each row's Index starts as its position in the input sequence; InsertLine keeps Index
        // equal to position afterwards.
        Lines = new ObservableCollection<DraftLineRow>(lines.Select((line, i) => new DraftLineRow(i, line)));
        RebuildGroups();
    }

    public IReadOnlyList<DraftSectionGroup> Groups { get; private set; } = [];
    public string Label { get; }
    public string Title { get; }
    public IReadOnlyList<string> Hits { get; }
    public IReadOnlyList<string> HookCandidates { get; }
    public string HitsText => Hits.Count == 0 ? "" : "命中：" + string.Join("、", Hits);
    public ObservableCollection<DraftLineRow> Lines { get; }
    /// <summary>
    /// A one-slot semaphore, so at most one holder runs at a time; callers must acquire and release
    /// it themselves.
    /// </summary>
    public SemaphoreSlim MatchLock { get; } = new(1, 1);
    private string _durationText = "";

    private void RebuildGroups()
    {
        // Example: rows with sections [middle, first, unknown] become two groups ordered first
        // then middle, with the unknown row inside the middle group. Rows keep their Lines order
        // within a group because GroupBy preserves encounter order.
        Groups = Lines.GroupBy(l => SectionOrder.Contains(l.Section) ? l.Section : "正文")
            .OrderBy(g => Array.IndexOf(SectionOrder, g.Key))
            .Select(g => new DraftSectionGroup(g.Key, g.ToArray()))
            .ToArray();
        // 只有 Lines[0] 位置有候选配音可以换掉开头。
        foreach (var r in Lines) r.CanSwapHook = r.Index == 0 && HookCandidates.Count > 0;
        // Groups has a plain private setter, so this explicit notification is the only way the
        // view learns of regrouping.
        OnPropertyChanged(nameof(Groups));
    }

    /// <summary>在草稿指定位置插入一行，自动重编序号。</summary>
    public DraftLineRow InsertLine(int index, DraftLine line) {
        var row = new DraftLineRow(index, line);
        Lines.Insert(index, row);
        // Renumbering from zero shifts every later row by one. For example, inserting at 1 into
        // three rows turns the old indices 1 and 2 into 2 and 3. An index outside 0..Count makes
        // Insert throw before anything is renumbered.
        for (int i = 0; i < Lines.Count; i++) Lines[i].Index = i;
        // Rebuilding also recomputes CanSwapHook, so a row inserted at 0 gains the flag and the
        // displaced first row loses it.
        RebuildGroups();
        return row;
    }

    public ScriptMatchSession? Session { get; set; }
    public int MatchedCount => Lines.Count(l => l.IsMatched);
    public int UnmatchedCount => Lines.Count(l => l.IsUnmatched);
    /// <summary>
    /// Until Session is set, this shows the fixed not-yet-matched text whatever the rows' outcomes
    /// are.
    /// </summary>
    public string Summary => Session is null ? "还没对回素材" : $"能剪 {MatchedCount} 句 · 凑不上 {UnmatchedCount} 句";
    public string MatchedText => $"{MatchedCount} 句能剪";
    public string UnmatchedText => $"{UnmatchedCount} 句凑不上";
    public bool HasUnmatched => UnmatchedCount > 0;
    public string DurationText
    {
        get => _durationText;
        set => SetProperty(ref _durationText, value);
    }

    /// <summary>
    /// The count properties are computed on read and are not notified when a row's Outcome changes.
    /// Call this after updating outcomes or Session.
    /// </summary>
    public void RefreshSummary()
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(MatchedCount));
        OnPropertyChanged(nameof(UnmatchedCount));
        OnPropertyChanged(nameof(MatchedText));
        OnPropertyChanged(nameof(UnmatchedText));
        OnPropertyChanged(nameof(HasUnmatched));
    }

    /// <summary>
    /// Concatenates the segments in line order; rows whose Outcome is null contribute nothing.
    /// </summary>
    public IReadOnlyList<ScriptSegment> Segments()
    {
        return Lines.SelectMany(l => l.Segments).ToArray();
    }
}

/// <summary>
/// One line of a draft version. Outcome stays null until the line is matched against the material,
/// so the row is then neither matched nor unmatched and has no segments.
/// </summary>
public sealed class DraftLineRow(int index, DraftLine line) : ObservableObject
{
    private int _index = index;
    private bool _canSwapHook;
    private ScriptLineOutcome? _outcome;
    public string Section => line.Section;
    public string Text => line.Text;
    public int Index
    {
        get => _index;
        set => SetProperty(ref _index, value);
    }
    public bool CanSwapHook
    {
        get => _canSwapHook;
        set => SetProperty(ref _canSwapHook, value);
    }
    public ScriptLineOutcome? Outcome
    {
        get => _outcome;
        set
        {
            // SetProperty returns false when the value is equal, so the derived notifications fire
            // only on a real change.
            if (!SetProperty(ref _outcome, value)) return;
            OnPropertyChanged(nameof(IsMatched));
            OnPropertyChanged(nameof(IsUnmatched));
            OnPropertyChanged(nameof(Segments));
        }
    }
    /// <summary>
    /// Both Whole and Stitched count as matched.
    /// </summary>
    public bool IsMatched => Outcome?.Status is ScriptLineStatus.Whole or ScriptLineStatus.Stitched;
    public bool IsUnmatched => Outcome?.Status is ScriptLineStatus.Unmatched;
    public IReadOnlyList<ScriptSegment> Segments => Outcome?.Segments ?? [];
}

public sealed class FindResultRow(SearchHit hit, string why, bool isCurrentVideo, bool isBest = false)
{
    public bool IsBest { get; } = isBest;
    public SearchHit Hit { get; } = hit;
    public string TimeText => Hit.StartText;
    /// <summary>
    /// For the current video, a fixed label replaces the video name here and in SourceText.
    /// </summary>
    public string SourceName => IsCurrentVideo ? "本条素材" : Hit.VideoName;
    public string Text => Hit.CueText;
    public string SourceText => (IsCurrentVideo ? "本条素材" : Hit.VideoName) + " · " + Hit.StartText;
    public string Why { get; } = why;

    public bool HasWhy => !string.IsNullOrWhiteSpace(Why);
    public bool IsCurrentVideo { get; } = isCurrentVideo;
    public bool IsOtherVideo => !IsCurrentVideo;
}

public sealed class MaterialItem : ObservableObject
{
    public MaterialItem(string videoPath, string srtPath, IReadOnlyList<SubtitleCue> cues)
    {
        // Paths are made absolute against the process's current directory at construction, so
        // later directory changes don't affect them.
        VideoPath = Path.GetFullPath(videoPath);
        SrtPath = Path.GetFullPath(srtPath);
        Cues = cues;
        DisplayName = Path.GetFileName(VideoPath);
        CueCountText = $"{cues.Count} 条字幕";
    }

    public string VideoPath { get; }
    public string SrtPath { get; }
    public string DisplayName { get; }
    public string CueCountText { get; }
    public IReadOnlyList<SubtitleCue> Cues { get; }
    public string Summary => $"{DisplayName} · {Path.GetFileName(SrtPath)} · {CueCountText}";

    public MaterialSource ToSource()
    {
        return new MaterialSource(VideoPath, SrtPath, DisplayName, Cues);
    }
}

/// <summary>「查词」搜出来的一行（关键词 + 所在字幕那一条 + 前后各一条）。</summary>
public sealed class SearchHitRow(SearchHit hit, string keyword) : ObservableObject
{
    public SearchHit Hit { get; } = hit;
    public string Keyword { get; } = keyword;
    public string VideoName => Hit.VideoName;
    public string TimeText => Hit.RangeText;
    public string StartText => Hit.StartText;
    public string CueText => Hit.CueText;
    /// <summary>
    /// A null or empty context gets a fixed placeholder label instead of the prefixed context text;
    /// AfterText does the same.
    /// </summary>
    public string BeforeText => string.IsNullOrEmpty(Hit.BeforeContext) ? "前文：已到字幕开头" : "前文：" + Hit.BeforeContext;
    public string AfterText => string.IsNullOrEmpty(Hit.AfterContext) ? "后文：已到字幕结尾" : "后文：" + Hit.AfterContext;
    public string Summary => $"{VideoName} · {StartText} · {CueText}";
}

/// <summary>素材整片字幕里的一行，搜出来的会标记为命中。</summary>
public sealed class SearchCueRow(SubtitleCue cue, bool isHit, bool isChecked = false) : ObservableObject
{
    private bool _isChecked = isChecked;
    public SubtitleCue Cue { get; } = cue;
    public int Id => Cue.Id;
    public string Text => Cue.Text;
    public string TimeText => MaterialSearch.FormatTimestampChinese(Cue.Start);
    public string RangeText => CutCore.FormatTime(Cue.Start) + " → " + CutCore.FormatTime(Cue.End);
    public bool IsHit { get; } = isHit;
    /// <summary>
    /// This is the only mutable state among the search rows; it raises change notification for
    /// checkbox bindings.
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}
