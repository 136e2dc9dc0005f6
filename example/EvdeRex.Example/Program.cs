/*
 * Runs the whole pipeline from the command line. It expands the material folder, pairs videos with
 * subtitles and parses the first pair's SRT into cues. It then splits the script file into
 * sentences and matches each one in turn through one ScriptMatchSession, so a sentence can't reuse
 * words an earlier one took. Finally it exports the kept segments with ffmpeg at High quality and
 * records the output in a history kept in the output's own folder. The exit code is 2 for wrong
 * arguments, 1 for an I/O, state, argument or format error, and 0 on success.
 */
using EvdeRex.App.ViewModels;
using EvdeRex.Core;

// Pairs a folder's videos with their subtitles, matches a script against the first pair and
// exports the matched lines.
if (args.Length != 2)
{
    Console.Error.WriteLine("用法：EvdeRex.Example <素材文件夹> <文稿.txt>");
    return 2;
}

try
{
    var (files, companions) = MediaPairing.ExpandInputs([args[0]]);
    var pairing = MediaPairing.Pair(files, null, companions);
    Console.WriteLine(MediaPairing.BuildSummary(pairing, pairing.Pairs.Count));
    var pair = pairing.Pairs.FirstOrDefault() ?? throw new InvalidOperationException("没有配对成功的视频和字幕。");
    var material = new MaterialItem(pair.VideoPath, pair.SrtPath, CutCore.ParseSrtFile(pair.SrtPath));
    Console.WriteLine(material.Summary);

    var sentences = ScriptMatcher.SplitSentences(File.ReadAllText(args[1]));
    var draft = new DraftVersionItem("A", Path.GetFileNameWithoutExtension(args[1]), [],
        sentences.Select(text => new DraftLine("正文", "", text, "")));
    // Session and every row's Outcome are written while MatchLock is held; the finally releases
    // the lock even when matching throws.
    await draft.MatchLock.WaitAsync();
    try
    {
        draft.Session = new ScriptMatchSession(material.Cues);
        foreach (var row in draft.Lines) row.Outcome = draft.Session.Add(row.Text);
    }
    finally { draft.MatchLock.Release(); }
    // Summary is only recomputed here, after every row has its Outcome.
    draft.RefreshSummary();
    Console.WriteLine(draft.Summary);
    foreach (var row in draft.Lines) Console.WriteLine($"{row.Index + 1}. [{row.Outcome?.Status}] {row.Text}");

    var cuts = CutCore.BuildExportSegments(material.Cues, draft.Segments());
    var result = await new FfmpegExporter().ExportAsync(material.VideoPath, cuts, ExportQuality.High);
    // The history file goes beside the exported video, so each output folder keeps its own
    // history.
    await new HistoryStore(Path.GetDirectoryName(result.OutputPath)!)
        .AddAsync(new ExportRecord(result.OutputPath, DateTimeOffset.Now, ExportQuality.High.ToString()));
    Console.WriteLine(result.OutputPath);
    return 0;
}
catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or FormatException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
