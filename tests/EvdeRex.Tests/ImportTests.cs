/*
 * Covers importing: pairing a folder's videos with subtitles and reporting what was skipped,
 * reading SRT files in UTF-8 or GB18030 while dropping bad timings, and the material library's
 * save, load and prune behaviour.
 */
using System.Text;
using EvdeRex.App.ViewModels;
using EvdeRex.Core;

namespace EvdeRex.Tests;

public sealed class ImportTests : IDisposable
{
    private readonly TempFolder _temp = new();

    [Fact]
    public void A_folder_is_paired_summarised_and_read_into_a_material()
    {
        // a pairs exactly, b only through the b_en prefix, c has no subtitle, d has no video, e is
        // already listed, and notes.txt is some other file.
        foreach (var name in new[] { "a.mp4", "b.mp4", "b_en.srt", "c.mp4", "d.srt", "e.mp4", "e.srt", "notes.txt" })
            _temp.File(name);
        var srt = _temp.File("a.srt", "1\n00:00:01,000 --> 00:00:02,000\n你好\n");

        var (files, companions) = MediaPairing.ExpandInputs([_temp.Path]);
        // The second argument lists videos already present, so e.mp4 is skipped even though e.srt
        // exists.
        var result = MediaPairing.Pair(files, [Path.Combine(_temp.Path, "e.mp4")], companions);

        Assert.Equal(
            [("a.mp4", "a.srt", true), ("b.mp4", "b_en.srt", false)],
            result.Pairs.Select(p => (Path.GetFileName(p.VideoPath), Path.GetFileName(p.SrtPath), p.IsExactMatch)));
        Assert.Equal("已导入 2 组；1 个视频已在列表中，已跳过；1 个视频没找到同名字幕：c.mp4；1 个字幕没找到对应视频：d.srt；跳过 1 个其它文件（如 TXT）",
            MediaPairing.BuildSummary(result, result.Pairs.Count));
        Assert.Equal("a.mp4 · a.srt · 1 条字幕", new MaterialItem(result.Pairs[0].VideoPath, srt, CutCore.ParseSrtFile(srt)).Summary);
    }

    [Fact]
    public void Subtitle_files_are_read_as_utf8_or_gb18030_and_bad_timings_skipped()
    {
        // CRLF text with a two-line first cue and an impossible 00:61 timing. The expected cues
        // show the lines joined by a space, the bad cue dropped, and the third cue renumbered to
        // 2.
        const string text = "1\r\n00:00:01,000 --> 00:00:02,500\r\n第一句\r\n第二行\r\n\r\n2\r\n00:61:00,000 --> 00:62:00,000\r\n坏时间\r\n\r\n3\r\n00:00:03,000 --> 00:00:04,000\r\n第三句";
        // Registering the code-pages provider is what makes GB18030 available through
        // Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var utf8 = Path.Combine(_temp.Path, "utf8.srt");
        var gb = Path.Combine(_temp.Path, "gb.srt");
        // The UTF-8 copy is written with a byte-order mark.
        File.WriteAllText(utf8, text, new UTF8Encoding(true));
        File.WriteAllBytes(gb, Encoding.GetEncoding("GB18030").GetBytes(text));

        SubtitleCue[] expected = [new(1, 1, 2.5, "第一句 第二行"), new(2, 3, 4, "第三句")];
        Assert.Equal(expected, CutCore.ParseSrtFile(utf8));
        Assert.Equal(expected, CutCore.ParseSrtFile(gb));
    }

    [Fact]
    public async Task The_material_library_keeps_absolute_paths_and_prunes_missing_files()
    {
        var store = new MaterialLibraryStore(_temp.Path);
        // The entry with an empty video path is not loaded back, and the relative paths return
        // resolved against the current directory.
        await store.SaveAsync([new("rel/v.mp4", "rel/v.srt"), new("", "x.srt")]);

        Assert.Equal([new MaterialLibraryEntry(Path.GetFullPath("rel/v.mp4"), Path.GetFullPath("rel/v.srt"))], await store.LoadAsync());
        MaterialLibraryEntry present = new(_temp.File("v.mp4"), _temp.File("v.srt"));
        // The copy whose subtitle file doesn't exist is pruned.
        Assert.Equal([present], MaterialLibraryStore.KeepExisting([present, present with { SrtPath = _temp.Path + "/gone.srt" }]));
    }

    public void Dispose() => _temp.Dispose();
}
