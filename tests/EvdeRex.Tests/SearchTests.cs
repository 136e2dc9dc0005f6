/*
 * Covers keyword search over materials: which cues are hit, the before/after context labels, time
 * labels and source text, and the segments built around hits, around checked cues or around a
 * chosen range, with the padding bounded by neighbouring cues and the video's end. Also checks
 * clip file naming.
 */
using EvdeRex.App.ViewModels;
using EvdeRex.Core;

namespace EvdeRex.Tests;

public class SearchTests
{
    private static readonly SubtitleCue[] Cues =
    [
        new(1, 1.0, 3.0, "我们先说价格"), new(2, 3.1, 5.0, "价格其实不贵"), new(3, 6.0, 8.0, "最后说服务"),
    ];

    [Fact]
    public void A_keyword_finds_cues_with_context_and_cuts_around_them()
    {
        var material = new MaterialItem("/videos/talk.mp4", "/videos/talk.srt", Cues);

        // Cues 1 and 3 contain 说; cue 2 does not.
        var hits = MaterialSearch.Search([material.ToSource()], "说");

        Assert.Equal([1, 3], hits.Select(h => h.CueId));
        var first = new SearchHitRow(hits[0], "说");
        var last = new SearchHitRow(hits[1], "说");
        Assert.Equal(("前文：已到字幕开头", "后文：价格其实不贵"), (first.BeforeText, first.AfterText));
        Assert.Equal(("前文：价格其实不贵", "后文：已到字幕结尾"), (last.BeforeText, last.AfterText));
        Assert.Equal("talk.mp4 · 6秒 — 8秒", last.VideoName + " · " + last.TimeText);
        Assert.Equal("本条素材 · 1秒", new FindResultRow(hits[0], "", isCurrentVideo: true).SourceText);
        Assert.True(new SearchCueRow(Cues[2], isHit: true).IsHit);
        // A whitespace-only keyword finds nothing.
        Assert.Empty(MaterialSearch.Search([material.ToSource()], "  "));

        // Hit cue 3 spans 6–8 s. Two seconds before gives 4.0, and three after would be 11, held
        // to the 9 s video length; the label is the trimmed keyword.
        Assert.Equal(new CutSegment(4.0, 9.0, "服务"), MaterialSearch.BuildExtractSegment(hits[1], 2, 3, videoDuration: 9, keyword: " 服务 "));
        // Cues given out of order are joined in time order and padded 0.15 s on each side, giving
        // 0.85 to 5.15.
        Assert.Equal(new CutSegment(0.85, 5.15, "我们先说价格 价格其实不贵"), MaterialSearch.BuildCueSelectionSegment([Cues[1], Cues[0]]));
        Assert.Equal(new CutSegment(2, 4, "价格"), MaterialSearch.BuildSelectedSegment(2, 4, 9, " 价格 "));
        // An end of 10 past a 9-second video is refused.
        Assert.Throws<ArgumentException>(() => MaterialSearch.BuildSelectedSegment(2, 10, 9, "价格"));
    }

    [Fact]
    public void Separate_runs_of_checked_cues_keep_their_own_bounded_padding()
    {
        // Indexes 0 and 2 are not adjacent, so each gets its own span. Cue 1 ends at 3.0 +
        // min(0.15, 0.1/2) = 3.05, and cue 3's end of 8.15 is cut to the 8.1 duration.
        var segments = MaterialSearch.BuildCueSelectionSegments(Cues, [2, 0], padding: 0.15, videoDuration: 8.1);

        Assert.Equal([(0.85, 3.05), (5.85, 8.1)], segments.Select(s => (Math.Round(s.Start, 3), Math.Round(s.End, 3))));
        // Index 3 is past the end of the three cues.
        Assert.Throws<ArgumentException>(() => MaterialSearch.BuildCueSelectionSegments(Cues, [3]));
    }

    [Fact]
    public void Clip_names_replace_slashes_and_avoid_existing_files()
    {
        using var temp = new TempFolder();
        var input = temp.File("talk.mp4");

        // The slash becomes an underscore in the file name.
        Assert.Equal(Path.Combine(temp.Path, "talk_价格_服务.mp4"), FfmpegExporter.DefaultClipOutputPath(input, "价格/服务"));
        temp.File("talk_片段.mp4");
        // A blank keyword falls back to 片段, and the existing file pushes the name to _2.
        Assert.Equal(Path.Combine(temp.Path, "talk_片段_2.mp4"), FfmpegExporter.DefaultClipOutputPath(input, " "));
    }
}
