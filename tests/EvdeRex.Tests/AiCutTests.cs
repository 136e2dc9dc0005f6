/*
 * Covers AI-assisted cutting from end to end. It builds the prompt messages, pulls an id order out
 * of a chatty reply and applies that order, with trims, to rows. It then turns the kept rows into
 * export segments whose padding is bounded by the gaps to neighbouring cues.
 */
using EvdeRex.Core;

namespace EvdeRex.Tests;

public class AiCutTests
{
    private static readonly SubtitleCue[] Cues =
    [
        new(1, 0.0, 2.0, "开场白"), new(2, 2.1, 4.0, "口误重来"), new(3, 5.0, 7.0, "正式内容一"), new(4, 7.1, 9.0, "正式内容二"),
    ];

    [Fact]
    public void An_ai_reply_becomes_ordered_rows_and_export_segments()
    {
        var messages = CutCore.BuildAiMessages(Cues, " ");
        Assert.Equal(["system", "user"], messages.Select(m => m.Role));
        Assert.Contains("删去废片和重复内容", messages[1].Content);
        Assert.Contains("[2] 口误重来\n[3] 正式内容一", messages[1].Content);

        // The JSON sits inside prose and a code fence. The expected [3, 4, 1] shows that unknown
        // id 99 and the repeated 3 are dropped, and that the string "1" is accepted as an id.
        var order = CutCore.ParseAiOrder("好的，结果如下 [备注]\n```json\n{\"order\":[3,4,99,3,\"1\"]}\n```", Cues);
        Assert.Equal([3, 4, 1], order);

        // The ordered ids come first, and cue 2, which is not in the order, is appended as not
        // kept. Cue 1 is partial because the trim map gives it an excerpt.
        var rows = CutCore.ApplyAiOrderSegments(Cues, order, new Dictionary<int, string> { [1] = "场白" });
        Assert.Equal([(3, true, false), (4, true, false), (1, true, true), (2, false, false)],
            rows.Select(r => (r.Segment.CueId, r.IsKept, r.Segment.IsPartial)));
        // 3 and 4 join across a short pause; a pad next to another cue is bounded by half the gap to it,
        // and a trimmed edge gets none.
        Assert.Equal([(4.85, 9.15), (0.667, 2.05)], CutCore.BuildExportFromRows(Cues, rows).Select(s => (s.Start, s.End)));
        // A short pause that holds a dropped cue or trimmed-away words keeps the lines apart.
        SubtitleCue[] close = [new(1, 0.0, 2.0, "开场白"), new(2, 2.05, 2.2, "嗯"), new(3, 2.25, 2.85, "正式内容")];
        Assert.Equal([(0, 2.025), (2.225, 3.0)], CutCore.MergeSegments(close, [1, 3]).Select(s => (s.Start, s.End)));
        var trimmed = CutCore.ApplyAiOrderSegments(close, [2, 3], new Dictionary<int, string> { [3] = "式内容" });
        Assert.Equal([(2.025, 2.225), (2.4, 3.0)], CutCore.BuildExportFromRows(close, trimmed).Select(s => (s.Start, s.End)));

        // Listed ids lead and the rest follow in their original order, giving [4, 2, 1, 3].
        var clips = CutCore.ApplyAiOrder(Cues, [4, 2]);
        Assert.Equal([4, 2, 1, 3], clips.Select(c => c.Cue.Id));
        // Only the chosen cues 4 and 2 are exported. Cue 4 starts at 7.1 minus half of its 0.1 gap
        // to cue 3 (7.05) and ends at 9.0 + 0.15. Cue 2 gets 2.05 and 4.15, because half of its
        // 1.0 gap to cue 3 exceeds the 0.15 pad.
        Assert.Equal([(7.05, 9.15), (2.05, 4.15)], CutCore.SelectExportSegments(Cues, clips).Select(s => (s.Start, s.End)));
        // Adjacent cues 1 and 2 merge into one span; its start 0 − 0.15 is held at 0.
        Assert.Equal([(0, 4.15)], CutCore.MergeSegments(Cues, [1, 2]).Select(s => (s.Start, s.End)));
    }

    [Fact]
    public void Replies_without_an_order_and_unknown_ids_are_refused()
    {
        // Plain prose with no JSON, and JSON without an "order" key, both count as malformed
        // replies.
        Assert.Throws<FormatException>(() => CutCore.ParseAiOrder("抱歉，我无法完成。", Cues));
        Assert.Throws<FormatException>(() => CutCore.ParseAiOrder("{\"ids\":[1,2]}", Cues));
        Assert.Throws<ArgumentException>(() => CutCore.ApplyAiOrderSegments(Cues, [1, 7]));
    }
}
