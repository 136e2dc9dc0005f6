/*
 * Checks that a draft sorts its lines into 开头/正文/结尾 groups, matches them against the subtitles and
 * summarises the result. It also checks that inserting a line renumbers the rows and moves the
 * hook-swap flag to whichever line is first.
 */
using EvdeRex.App.ViewModels;
using EvdeRex.Core;

namespace EvdeRex.Tests;

public class DraftVersionTests
{
    private static DraftLine Line(string section, string text) => new(section, "", text, "");

    [Fact]
    public void A_draft_groups_its_lines_and_matches_them_against_the_material()
    {
        var draft = new DraftVersionItem("A", "剪辑", [],
        [
            Line("正文", "字幕可以帮我们快速找到每一句话"),
            Line("开头", "大家好，今天我们来聊聊剪辑"),
            Line("案例", "明天下雨带伞"),
            Line("结尾", "最后记得点赞关注"),
        ]);

        // The 案例 section is not a group of its own; its line lands in 正文 (group 1), after the
        // other 正文 line.
        Assert.Equal(["开头", "正文", "结尾"], draft.Groups.Select(g => g.Name));
        Assert.Equal(["字幕可以帮我们快速找到每一句话", "明天下雨带伞"], draft.Groups[1].Lines.Select(l => l.Text));
        Assert.Equal("还没对回素材", draft.Summary);

        draft.Session = new ScriptMatchSession(CutCore.ParseSrt(ScriptMatchTests.TraditionalSrt));
        foreach (var row in draft.Lines) row.Outcome = draft.Session.Add(row.Text);
        draft.RefreshSummary();

        Assert.Equal("能剪 3 句 · 凑不上 1 句", draft.Summary);
        Assert.True(draft.HasUnmatched);
        Assert.Equal([true, true, false, true], draft.Lines.Select(l => l.IsMatched));
        // Segments follow the insertion order of Lines (cue 3, then 1, then 5), not the group
        // order; the unmatched 案例 line adds nothing.
        Assert.Equal([3, 1, 5], draft.Segments().Select(s => s.CueId));
    }

    [Fact]
    public void Inserting_a_line_renumbers_rows_and_moves_the_hook_swap()
    {
        // The last argument is the list of alternative hooks. With one present, only the first
        // line can be swapped.
        var draft = new DraftVersionItem("A", "t", [], [Line("开头", "一"), Line("正文", "二")], ["备选开头"]);
        Assert.True(draft.Lines[0].CanSwapHook);

        // The new line becomes row 0. Its Index is renumbered, it takes CanSwapHook from the old
        // first row, and it has no Outcome yet, so it is neither matched nor unmatched.
        var inserted = draft.InsertLine(0, Line("开头", "新"));

        Assert.Equal([0, 1, 2], draft.Lines.Select(l => l.Index));
        Assert.Equal([true, false, false], draft.Lines.Select(l => l.CanSwapHook));
        Assert.Same(inserted, draft.Groups[0].Lines[0]);
        Assert.False(draft.Lines[0].IsMatched || draft.Lines[0].IsUnmatched);

        var noHooks = new DraftVersionItem("B", "t", [], [Line("开头", "一")]);
        noHooks.InsertLine(0, Line("开头", "新"));
        Assert.DoesNotContain(noHooks.Lines, l => l.CanSwapHook);
    }
}
