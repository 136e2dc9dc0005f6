/*
 * Drives FfmpegExporter against a real ffmpeg. The tests make a 6-second test clip, export two
 * pieces of it and check the output naming, stream copy, duration and progress reports. They then
 * check the refusals for a missing input and for segments past the end, the parsing of ffmpeg
 * progress lines, the filter graph text, and how progress values are clamped for the bar.
 */
using EvdeRex.Core;

namespace EvdeRex.Tests;

public sealed class ExportTests : IDisposable
{
    private readonly TempFolder _temp = new();

    /// <summary>
    /// Report adds under a lock because List&lt;double&gt; is not thread-safe if progress arrives
    /// from more than one thread.
    /// </summary>
    private sealed class Recorder : List<double>, IProgress<ExportProgress>
    {
        public void Report(ExportProgress value) { lock (this) Add(value.Percent); }
    }

    private async Task<string> MakeVideoAsync()
    {
        var path = Path.Combine(_temp.Path, "talk.mp4");
        // "-g 1" makes every frame a keyframe, and the lavfi sources give 6 s of 96x64 video with
        // a 440 Hz tone.
        var made = await new ProcessRunner().RunAsync("ffmpeg",
        [
            "-hide_banner", "-y", "-f", "lavfi", "-i", "testsrc=size=96x64:rate=25:duration=6", "-f", "lavfi",
            "-i", "sine=frequency=440:duration=6", "-c:v", "mpeg4", "-g", "1", "-c:a", "aac", "-shortest", path,
        ]);
        Assert.Equal(0, made.ExitCode);
        return path;
    }

    [Theory]
    [InlineData(ExportQuality.Lossless)]
    [InlineData(ExportQuality.High)]
    public async Task Export_joins_the_kept_segments_into_an_mp4(ExportQuality quality)
    {
        var input = await MakeVideoAsync();
        var exporter = new FfmpegExporter(new ProcessRunner());
        var progress = new Recorder();

        // The pieces last 1.0 s and 1.5 s, so the joined output should be about 2.5 s, inside the
        // 2.3–2.8 range checked below.
        var result = await exporter.ExportAsync(input, [new(0.5, 1.5, "一"), new(3.0, 4.5, "二")], quality, progress: progress);

        Assert.Equal(Path.Combine(_temp.Path, "talk_精简版.mp4"), result.OutputPath);
        Assert.True(result.UsedStreamCopy);
        Assert.InRange(await exporter.ReadDurationAsync(result.OutputPath), 2.3, 2.8);
        Assert.Equal(100, progress[^1]);
        // Comparing the list with its sorted copy asserts that the reported percentages never go
        // down.
        Assert.Equal(progress.Order(), progress);
        // talk_精简版.mp4 now exists, so the default name moves on to the _2 suffix.
        Assert.Equal(Path.Combine(_temp.Path, "talk_精简版_2.mp4"), FfmpegExporter.DefaultOutputPath(input));
    }

    [Fact]
    public async Task Export_refuses_a_missing_input_and_segments_past_the_end()
    {
        var exporter = new FfmpegExporter();
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            exporter.ExportAsync(Path.Combine(_temp.Path, "none.mp4"), [new(0, 1, "")], ExportQuality.Lossless));
        var input = await MakeVideoAsync();
        // The clip is 6 s long, so a segment from 7 to 8 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            exporter.ExportAsync(input, [new(0, 1, ""), new(7, 8, "")], ExportQuality.Lossless));
    }

    [Fact]
    public void Progress_lines_and_the_filter_graph_are_built_for_ffmpeg()
    {
        // 1 minute 2.5 s is 62.5; out_time_us is in microseconds, so 1500000 is 1.5; any other key
        // gives null.
        Assert.Equal(62.5, FfmpegExporter.ParseProgressSeconds("out_time=00:01:02.500000"));
        Assert.Equal(1.5, FfmpegExporter.ParseProgressSeconds("out_time_us=1500000"));
        Assert.Null(FfmpegExporter.ParseProgressSeconds("frame=12"));
        // The boolean says whether audio is included. Without it, one split feeds each trim,
        // timestamps are reset, the pieces are concatenated video-only, and the frame is scaled to
        // even dimensions in yuv420p.
        Assert.Equal(
            "[0:v:0]split=2[vs0][vs1];\n[vs0]trim=start=0.5:end=1.25,setpts=PTS-STARTPTS[v0];\n" +
            "[vs1]trim=start=3:end=4,setpts=PTS-STARTPTS[v1];\n[v0][v1]concat=n=2:v=1:a=0[joinedv];\n" +
            "[joinedv]scale=trunc(iw/2)*2:trunc(ih/2)*2,format=yuv420p[outv]",
            FfmpegExporter.BuildFilterGraph([new(0.5, 1.25, ""), new(3, 4, "")], false));
        Assert.Contains("[v0][a0][v1][a1]concat=n=2:v=1:a=1[joinedv][outa]",
            FfmpegExporter.BuildFilterGraph([new(0.5, 1.25, ""), new(3, 4, "")], true));
    }

    [Fact]
    public void Progress_values_stay_within_the_bar()
    {
        // NaN and negative updates become −1, and 150 is capped at 100.
        Assert.Equal([-1, -1, 0, 100], new[] { double.NaN, -0.1, 0, 150 }.Select(ProgressValues.NormalizeUpdate));
        Assert.Equal(new ProgressValues.BarState(null, true), ProgressValues.ForUpdate(double.PositiveInfinity));
        Assert.Equal(new ProgressValues.BarState(42, false), ProgressValues.ForUpdate(42));
        // A NaN first value takes the second (30), two NaNs give 0, and values are held to the
        // 0–100 range.
        Assert.Equal([30, 0, 0, 100], new[] { (double.NaN, 30.0), (double.NaN, double.NaN), (-5, 50), (101, 0) }.Select(p => ProgressValues.Clamp(p.Item1, p.Item2)));
    }

    public void Dispose() => _temp.Dispose();
}
