/*
 * Matches simplified-Chinese script text against traditional-Chinese subtitles. Lines are classed
 * as whole, stitched from several pieces, or unmatched, and matched lines are cut. Also checks
 * that a session uses up words, how text is normalised and split into sentences, and how semantic
 * search candidates are chosen within a character budget.
 */
using EvdeRex.Core;

namespace EvdeRex.Tests;

public class ScriptMatchTests
{
    internal const string TraditionalSrt = """
        1
        00:00:00,500 --> 00:00:02,500
        大家好，今天我們來聊聊剪輯

        2
        00:00:03,000 --> 00:00:05,000
        這個不要，說錯了

        3
        00:00:05,500 --> 00:00:08,000
        字幕可以幫我們快速找到每一句話

        4
        00:00:08,500 --> 00:00:11,000
        剪輯的時候先看字幕

        5
        00:00:11,500 --> 00:00:13,000
        最後記得點讚關注
        """;

    [Fact]
    public void Match_finds_whole_partial_and_stitched_lines_and_cuts_them()
    {
        var cues = CutCore.ParseSrt(TraditionalSrt);
        // Four sentences: the whole of cue 1, the tail of cue 3, the head of cue 2 joined to the
        // tail of cue 5, and one with no match.
        var script = "大家好，今天我们来聊聊剪辑。快速找到每一句话！这个不要点赞关注。明天下雨带伞";

        var result = ScriptMatcher.Match(cues, script);

        // Order lists the cues in script order, and Trim holds the kept excerpt of each partly
        // used cue, quoted in the subtitle's own traditional characters.
        Assert.Equal([1, 3, 2, 5], result.Order);
        Assert.Equal(new Dictionary<int, string> { [3] = "快速找到每一句話", [2] = "這個不要", [5] = "點讚關注" }, result.Trim);
        Assert.Equal(["明天下雨带伞"], result.Unmatched);
        Assert.Equal(4, result.SentenceCount);
        Assert.Equal(
            [(ScriptLineStatus.Whole, 1), (ScriptLineStatus.Whole, 1), (ScriptLineStatus.Stitched, 2), (ScriptLineStatus.Unmatched, 0)],
            result.Lines.Select(l => (l.Status, l.Pieces)));
        // 6.667 is 5.5 plus 7/15 of cue 3's 2.5 s (seven of its fifteen characters come before 快).
        // Likewise 4.0 is 3.0 + 4/8 of 2 s, and 12.25 is 11.5 + 4/8 of 1.5 s. Untrimmed edges get
        // the 0.15 pad, for example 0.5 − 0.15 = 0.35.
        var cuts = CutCore.BuildExportSegments(cues, result.Segments);
        Assert.Equal(
            [(0.35, 2.65), (6.667, 8.15), (2.85, 4.0), (12.25, 13.15)],
            cuts.Select(c => (Math.Round(c.Start, 3), Math.Round(c.End, 3))));
        // Replaying Order and Trim through ApplyAiOrderSegments reproduces exactly the kept
        // segments of the match.
        Assert.Equal(result.Segments, CutCore.ApplyAiOrderSegments(cues, result.Order, result.Trim).Where(r => r.IsKept).Select(r => r.Segment));
    }

    [Fact]
    public void A_session_uses_up_words_and_normalizing_folds_spellings()
    {
        var session = new ScriptMatchSession(CutCore.ParseSrt(TraditionalSrt));
        Assert.Equal(ScriptLineStatus.Whole, session.Add("快速找到每一句话").Status);
        // The first Add used up these words, so the same sentence finds nothing; Lines still
        // records both attempts, but Segments holds only one.
        var again = session.Add("快速找到每一句话");
        Assert.Equal(ScriptLineStatus.Unmatched, again.Status);
        Assert.Empty(again.Segments);
        Assert.Equal(2, session.Lines.Count);
        Assert.Single(session.Segments);

        // Traditional forms fold to simplified, full-width letters and digits become lowercase
        // ASCII, and punctuation is removed.
        Assert.Equal("说话ab12", ScriptMatcher.Normalize("說話，ＡＢ１２！"));
        // The decimal point in 3.5 does not split a sentence, and the empty piece between 。。 is
        // dropped.
        Assert.Equal(["第一句", "价格3.5元", "第三句"], ScriptMatcher.SplitSentences("第一句。价格3.5元！\n第三句。。"));
    }

    [Fact]
    public void Semantic_candidates_rank_by_shared_bigrams_with_context_over_the_budget()
    {
        SubtitleCue Cue(int id, string text) => new(id, id, id + 1, text);
        IReadOnlyList<IReadOnlyList<SubtitleCue>> materials =
        [
            [Cue(1, "开场白随便说说"), Cue(2, "今天讲剪輯技巧"), Cue(3, "中间过渡一下"), Cue(4, "无关的内容很多")],
            [Cue(1, "另一条素材开头"), Cue(2, "剪辑技巧很重要")],
        ];

        Assert.Equal(6, MaterialSearch.BuildSemanticCandidates(materials, "剪辑技巧").Count);
        var picked = MaterialSearch.BuildSemanticCandidates(materials, "剪辑技巧", context: 1, maxChars: 35);

        Assert.Equal(["1:1", "1:2", "1:3", "2:1", "2:2"], picked.Select(c => c.Key));
        // The first hit's window (20 characters) doesn't fit; the next one's (14) still does.
        Assert.Equal(["2:1", "2:2"], MaterialSearch.BuildSemanticCandidates(materials, "剪辑技巧", context: 1, maxChars: 16).Select(c => c.Key));
        // A one-character query produces no candidates.
        Assert.Empty(MaterialSearch.BuildSemanticCandidates(materials, "剪", maxChars: 10));
    }
}
