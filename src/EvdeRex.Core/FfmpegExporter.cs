/*
 * Cuts a video down to chosen time segments by running an external ffmpeg executable, and builds
 * the result in a temporary folder beside the output. ExportAsync finds the executable, uses
 * ProbeAsync to read the duration and whether there is audio, and clamps segment ends to that
 * duration. It then tries, in order: stream copy (Lossless only), each listed hardware encoder
 * that passes a short synthetic probe, and stream copy again for Fast or High. Each candidate file
 * must pass IsValidOutputAsync before it is moved into place, and the working folder is removed
 * whichever way the export ends.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EvdeRex.Core;

public sealed class FfmpegExporter
{
    /// <summary>
    /// Every ffmpeg call goes through this runner; when none is passed in, a ProcessRunner is
    /// created.
    /// </summary>
    private readonly IProcessRunner _runner;
    public FfmpegExporter(IProcessRunner? runner = null) { _runner = runner ?? new ProcessRunner(); }

    /// <summary>
    /// Uses invariant culture with up to six decimals, so ffmpeg always gets a dot decimal: 12.5
    /// gives "12.5", 3.0 gives "3", 1.23456789 gives "1.234568".
    /// </summary>
    private static string Number(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// A configured path takes priority and must exist. Otherwise the application folder is checked
    /// before each PATH entry, one candidate name at a time.
    /// </summary>
    public static string ResolveExecutable(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            // Surrounding whitespace and double quotes are stripped and %NAME% variables are
            // expanded before the path is made absolute.
            string path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredPath.Trim().Trim('"')));
            if (!File.Exists(path)) throw new FileNotFoundException("找不到设置中的导出引擎，请重新选择可执行文件。", path);
            return path;
        }
        // Off Windows, "ffmpeg.exe" is also tried, but only after "ffmpeg" has been searched in
        // both places.
        string[] names = OperatingSystem.IsWindows() ? new[] { "ffmpeg.exe" } : new[] { "ffmpeg", "ffmpeg.exe" };
        foreach (string name in names)
        {
            string bundled = Path.Combine(AppContext.BaseDirectory, name);
            if (File.Exists(bundled)) return bundled;
            foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = Path.Combine(directory.Trim('"'), name);
                if (File.Exists(candidate)) return candidate;
            }
        }
        throw new FileNotFoundException("找不到内置导出引擎。请把安装包完整解压/安装后再试；开发调试时可在设置中指定引擎路径。");
    }

    /// <summary>
    /// Uses the input's folder unless a directory is given. If "&lt;name&gt;_精简版.mp4" is taken, it
    /// counts up from _2, so with "a.mkv" and an existing "a_精简版.mp4" the result is "a_精简版_2.mp4".
    /// The file is only checked here, not created.
    /// </summary>
    public static string DefaultOutputPath(string inputPath, string? outputDirectory = null)
    {
        string directory = string.IsNullOrWhiteSpace(outputDirectory) ? Path.GetDirectoryName(Path.GetFullPath(inputPath))! : Path.GetFullPath(outputDirectory);
        string name = Path.GetFileNameWithoutExtension(inputPath) + "_精简版";
        string output = Path.Combine(directory, name + ".mp4");
        int index = 2;
        while (File.Exists(output)) { output = Path.Combine(directory, $"{name}_{index}.mp4"); index++; }
        return output;
    }

    /// <summary>
    /// Same numbering scheme as DefaultOutputPath, with the sanitized keyword as the suffix in
    /// place of the fixed one.
    /// </summary>
    public static string DefaultClipOutputPath(string inputPath, string keyword, string? outputDirectory = null)
    {
        string directory = string.IsNullOrWhiteSpace(outputDirectory) ? Path.GetDirectoryName(Path.GetFullPath(inputPath))! : Path.GetFullPath(outputDirectory);
        string token = MaterialSearch.SanitizeFileToken(keyword);
        string baseName = Path.GetFileNameWithoutExtension(inputPath) + "_" + token;
        string output = Path.Combine(directory, baseName + ".mp4");
        int index = 2;
        while (File.Exists(output))
        {
            output = Path.Combine(directory, $"{baseName}_{index}.mp4");
            index++;
        }
        return output;
    }

    public async Task<ExportResult> ExportAsync(
        string inputPath, IReadOnlyList<CutSegment> segments, ExportQuality quality, string? ffmpegPath = null,
        IProgress<ExportProgress>? progress = null, CancellationToken cancellationToken = default,
        string? preferredOutputPath = null)
    {
        double lastPercent = 0;
        // Progress never moves backwards: a lower percent is re-reported as the highest value seen
        // so far, with the new message.
        void Report(double percent, string message)
        {
            double value = ProgressValues.Clamp(percent, lastPercent);
            lastPercent = Math.Max(lastPercent, value);
            progress?.Report(new ExportProgress(lastPercent, message));
        }

        if (!File.Exists(inputPath)) throw new FileNotFoundException("所选视频已不存在，请重新选择视频。", inputPath);
        if (segments.Count == 0) throw new ArgumentException("请至少勾选一个片段后再开始剪辑。");
        // Rejects NaN, infinite, negative or empty segments before any process is started.
        if (segments.Any(s => !double.IsFinite(s.Start) || !double.IsFinite(s.End) || s.Start < 0 || s.End <= s.Start))
            throw new ArgumentException("片段时间无效，请重新导入字幕。");
        inputPath = Path.GetFullPath(inputPath);
        string ffmpeg = ResolveExecutable(ffmpegPath);
        Report(0, "正在读取视频信息…");
        MediaInfo media = await ProbeAsync(ffmpeg, inputPath, cancellationToken);
        // Segment ends are clamped to the probed length, so 95–105 s on a 100 s video becomes
        // 95–100 s. A segment starting at or after 100 s is empty after clamping and is rejected
        // on the next line.
        CutSegment[] cuts = segments.Select(s => s with { End = Math.Min(s.End, media.Duration) }).ToArray();
        if (cuts.Any(s => s.Start >= media.Duration || s.End <= s.Start)) throw new InvalidOperationException("字幕时间超出了视频时长，请确认字幕与视频完全对应。");
        // The expected output length, used both to scale encode progress and to check the encoded
        // file's duration.
        double total = cuts.Sum(s => s.Duration);
        string output = string.IsNullOrWhiteSpace(preferredOutputPath) ? DefaultOutputPath(inputPath) : Path.GetFullPath(preferredOutputPath);
        // A dot-prefixed folder with a random GUID in the output's own directory, so parallel
        // exports don't collide and the final File.Move stays on one volume.
        string working = Path.Combine(Path.GetDirectoryName(output)!, ".evderex_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(working);
        string staged = Path.Combine(working, "result.mp4");
        try
        {
            if (quality == ExportQuality.Lossless)
            {
                Report(2, "正在无损裁切，边界可能对齐到关键帧…");
                bool copied = await TryStreamCopyAsync(ffmpeg, inputPath, cuts, working, staged, Report, cancellationToken);
                // The copy result gets a loose check only (it exists, is non-empty and can be
                // probed), since keyframe-aligned cuts may not match the requested length.
                if (copied) copied = await IsValidOutputAsync(ffmpeg, staged, total, false, cancellationToken);
                if (copied)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // File.Move without overwrite throws if the output path has been taken since
                    // it was chosen.
                    File.Move(staged, output);
                    Report(100, "无损导出完成");
                    return new ExportResult(output, "copy", true);
                }
                // Falls through to hardware encoding, which treats Lossless as High.
                Report(lastPercent, "无损复制失败，正在改用高画质硬件编码…");
            }
            // The encoder list is searched on stdout and stderr together, and each name must match
            // on word boundaries.
            ProcessResult encoders = await _runner.RunAsync(ffmpeg, new[] { "-hide_banner", "-encoders" }, cancellationToken: cancellationToken);
            string listed = encoders.StandardOutput + encoders.StandardError;
            string scriptPath = Path.Combine(working, "filters.txt");
            await File.WriteAllTextAsync(scriptPath, BuildFilterGraph(cuts, media.HasAudio), new UTF8Encoding(false), cancellationToken);
            ExportQuality effectiveQuality = quality == ExportQuality.Lossless ? ExportQuality.High : quality;
            bool anyHardwareListed = false;
            // The order of HardwareEncoders sets the preference. Being listed is not enough: an
            // encoder is used only if its probe encode succeeds.
            foreach (string encoder in HardwareEncoders)
            {
                if (!Regex.IsMatch(listed, @"\b" + encoder + @"\b")) continue;
                anyHardwareListed = true;
                bool isVideoToolbox = encoder is "h264_videotoolbox";
                Report(lastPercent, isVideoToolbox ? "正在检测本机视频编码器…" : $"正在检测硬件编码器：{encoder}…");
                if (!await ProbeHardwareAsync(ffmpeg, encoder, effectiveQuality, cancellationToken)) continue;
                Report(lastPercent, isVideoToolbox ? "正在剪辑，使用本机视频编码器…" : $"正在剪辑，使用 {encoder} 硬件编码…");
                // Clears a partial file left by an earlier encoder attempt.
                if (File.Exists(staged)) File.Delete(staged);
                // Maps the filter graph outputs, encodes audio as AAC (128k for Fast, 192k
                // otherwise) or drops it, and sends -progress key=value lines to stderr, where the
                // line callback picks them up.
                ProcessResult encode = await _runner.RunAsync(ffmpeg, new List<string>
                {
                    "-hide_banner", "-nostdin", "-y", "-i", inputPath, "-filter_complex_script", scriptPath,
                    "-map", "[outv]"
                }.Concat(media.HasAudio ? new[] { "-map", "[outa]" } : Array.Empty<string>())
                 .Concat(EncoderArguments(encoder, effectiveQuality))
                 .Concat(media.HasAudio ? new[] { "-c:a", "aac", "-b:a", effectiveQuality == ExportQuality.Fast ? "128k" : "192k" } : new[] { "-an" })
                 .Concat(new[] { "-fps_mode", "vfr", "-movflags", "+faststart", "-progress", "pipe:2", "-nostats", staged }).ToList(),
                    line =>
                    {
                        // Encoding fills 5–98 percent: with a total of 200 s and out_time at 100
                        // s, the report is 5 + 93 × 0.5 = 51.5.
                        double? seconds = ParseProgressSeconds(line);
                        if (seconds is double value && total > 0 && double.IsFinite(value))
                            Report(5 + 93 * Math.Clamp(value / total, 0, 1), "正在编码成片…");
                    }, cancellationToken);
                bool encoded = encode.ExitCode == 0;
                // Re-encoded output must match the expected length within max(0.5 s, 3 %); a 60 s
                // target allows ±1.8 s.
                if (encoded) encoded = await IsValidOutputAsync(ffmpeg, staged, total, true, cancellationToken);
                if (encoded)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    File.Move(staged, output);
                    Report(100, "剪辑完成");
                    return new ExportResult(output, encoder, false);
                }
            }
            // Lossless is not retried here because its copy attempt already ran at the start.
            if (quality is ExportQuality.Fast or ExportQuality.High)
            {
                Report(lastPercent, anyHardwareListed ? "硬件编码失败，正在改用无损模式（不重新编码）…" : "本机没有可用硬件编码器，正在改用无损模式（不重新编码）…");
                if (File.Exists(staged)) File.Delete(staged);
                bool copied = await TryStreamCopyAsync(ffmpeg, inputPath, cuts, working, staged, Report, cancellationToken);
                if (copied) copied = await IsValidOutputAsync(ffmpeg, staged, total, false, cancellationToken);
                if (copied)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    File.Move(staged, output);
                    Report(100, "已用无损模式导出（本机无可用硬件编码）");
                    return new ExportResult(output, "copy", true);
                }
            }
            throw new InvalidOperationException("没有可用的硬件编码器，或硬件导出失败，无损复制也未成功。请在画质中选择「无损」重试；或更新显卡驱动后再试（需本机支持硬件编码）。本程序不使用软件 H.264。若仍失败，请检查视频是否损坏和输出目录是否可写。");
        }
        finally { try { Directory.Delete(working, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Encodes three 128×128 black frames into the null muxer. h264_mf gets a second try without
    /// -hw_encoding. Each try has a 15 s timeout linked to the caller's token: a timeout only
    /// counts as failure, while caller cancellation propagates.
    /// </summary>
    private async Task<bool> ProbeHardwareAsync(string ffmpeg, string encoder, ExportQuality quality, CancellationToken cancellationToken)
    {
        IReadOnlyList<string>[] candidates = encoder == "h264_mf" ? new[]
        {
            EncoderArguments("h264_mf", quality),
            EncoderArgumentsSoftMf(quality)
        } : new[] { EncoderArguments(encoder, quality) };
        foreach (IReadOnlyList<string> extra in candidates)
        {
            using CancellationTokenSource probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            probeTimeout.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                string[] probeArgs = new[]
                {
                    "-hide_banner", "-nostdin", "-v", "error",
                    "-f", "lavfi", "-i", "color=c=black:s=128x128:r=25:d=0.2",
                    "-frames:v", "3", "-an"
                }.Concat(extra).Concat(new[] { "-f", "null", "-" }).ToArray();
                var result = await _runner.RunAsync(ffmpeg, probeArgs, cancellationToken: probeTimeout.Token);
                if (result.ExitCode == 0) return true;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        }
        return false;
    }

    /// <summary>
    /// Cuts each segment with input seeking and codec copy (first video stream, plus the first
    /// audio stream if present) into numbered MKV files, then joins them with the concat demuxer.
    /// Progress runs from 3 to 75 across the cuts and reports 80 before the join. The first failing
    /// cut returns false.
    /// </summary>
    private async Task<bool> TryStreamCopyAsync(string ffmpeg, string input, IReadOnlyList<CutSegment> cuts, string working, string output, Action<double, string> report, CancellationToken ct)
    {
        var list = new StringBuilder();
        for (int i = 0; i < cuts.Count; i++)
        {
            // Zero-padded names keep the manifest in the same order as the cuts.
            string segment = $"segment_{i:00000}.mkv";
            var result = await _runner.RunAsync(ffmpeg, new[]
            {
                "-hide_banner", "-nostdin", "-y", "-ss", Number(cuts[i].Start), "-i", input, "-t", Number(cuts[i].Duration),
                "-map", "0:v:0", "-map", "0:a:0?", "-sn", "-dn", "-c", "copy", "-avoid_negative_ts", "make_zero", Path.Combine(working, segment)
            }, cancellationToken: ct);
            if (result.ExitCode != 0) return false;
            // Plain names in the manifest resolve against the manifest's own folder, which is the
            // working folder holding the segments.
            list.AppendLine($"file '{segment}'");
            report(3 + 72.0 * (i + 1) / cuts.Count, $"无损裁切：{i + 1}/{cuts.Count}");
        }
        string manifest = Path.Combine(working, "concat.txt");
        await File.WriteAllTextAsync(manifest, list.ToString(), new UTF8Encoding(false), ct);
        report(80, "正在无损拼接…");
        var joined = await _runner.RunAsync(ffmpeg, new[] { "-hide_banner", "-nostdin", "-y", "-f", "concat", "-safe", "0", "-i", manifest, "-map", "0:v:0", "-map", "0:a:0?", "-c", "copy", "-movflags", "+faststart", output }, cancellationToken: ct);
        return joined.ExitCode == 0;
    }

    public async Task<double> ReadDurationAsync(string inputPath, string? ffmpegPath = null, CancellationToken ct = default) => (await ProbeAsync(ResolveExecutable(ffmpegPath), inputPath, ct).ConfigureAwait(false)).Duration;

    private sealed record MediaInfo(double Duration, bool HasAudio);

    /// <summary>
    /// Runs ffmpeg with an input and no output, and only the stderr banner is parsed; the exit code
    /// is not checked. A missing Duration line or a missing video stream line is treated as
    /// unreadable.
    /// </summary>
    private async Task<MediaInfo> ProbeAsync(string ffmpeg, string path, CancellationToken ct)
    {
        var result = await _runner.RunAsync(ffmpeg, new[] { "-hide_banner", "-nostdin", "-i", path }, cancellationToken: ct);
        // Only the form H:MM:SS.frac matches, so a "Duration: N/A" banner leads to the exception
        // below.
        var match = Regex.Match(result.StandardError, @"Duration:\s*(\d+:\d{2}:\d{2}\.\d+)");
        if (!match.Success || !Regex.IsMatch(result.StandardError, @"Stream #.*Video:")) throw new InvalidOperationException("无法读取视频信息，请确认文件未损坏且格式受支持。");
        double duration = CutCore.ToSeconds(match.Groups[1].Value);
        if (duration <= 0) throw new InvalidOperationException("视频时长为空，无法剪辑。");
        return new MediaInfo(duration, Regex.IsMatch(result.StandardError, @"Stream #.*Audio:"));
    }

    /// <summary>
    /// Returns false for a missing or empty file or one that can't be probed. When exact, the
    /// duration must be within max(0.5 s, 3 % of expected).
    /// </summary>
    private async Task<bool> IsValidOutputAsync(string ffmpeg, string path, double expected, bool exact, CancellationToken ct)
    {
        if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;
        try
        {
            var result = await ProbeAsync(ffmpeg, path, ct);
            return !exact || Math.Abs(result.Duration - expected) <= Math.Max(0.5, expected * .03);
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Shared rate control is 4M/6M/8M bitrate/maxrate/bufsize for Fast and 12M/18M/24M otherwise,
    /// plus per-encoder quality options. VideoToolbox gets only the bitrate, pixel format and
    /// -allow_sw. Any unlisted encoder throws.
    /// </summary>
    public static IReadOnlyList<string> EncoderArguments(string encoder, ExportQuality quality)
    {
        bool fast = quality == ExportQuality.Fast;
        string[] rate = { "-c:v", encoder, "-b:v", fast ? "4M" : "12M", "-maxrate", fast ? "6M" : "18M", "-bufsize", fast ? "8M" : "24M", "-pix_fmt", "yuv420p" };
        return encoder switch
        {
            "h264_nvenc" => [.. rate, "-preset", fast ? "p1" : "p6", "-rc", "vbr", "-cq", fast ? "27" : "19"],
            "h264_qsv" => [.. rate, "-preset", fast ? "veryfast" : "slow", "-global_quality", fast ? "27" : "19"],
            "h264_amf" => [.. rate, "-quality", fast ? "speed" : "quality"],
            "h264_mf" => [.. rate, "-hw_encoding", "1"],
            "h264_videotoolbox" => new[] { "-c:v", "h264_videotoolbox", "-b:v", fast ? "4M" : "12M", "-pix_fmt", "yuv420p", "-allow_sw", "1" },
            _ => throw new ArgumentException("不支持的硬件编码器。")
        };
    }

    /// <summary>
    /// Same rate control as EncoderArguments for h264_mf, but without -hw_encoding.
    /// ProbeHardwareAsync uses it as the second h264_mf candidate.
    /// </summary>
    public static IReadOnlyList<string> EncoderArgumentsSoftMf(ExportQuality quality)
    {
        bool fast = quality == ExportQuality.Fast;
        return new[]
        {
            "-c:v", "h264_mf", "-b:v", fast ? "4M" : "12M", "-maxrate", fast ? "6M" : "18M", "-bufsize", fast ? "8M" : "24M", "-pix_fmt", "yuv420p"
        };
    }

    public static IReadOnlyList<string> HardwareEncoders { get; } = Array.AsReadOnly(new[] { "h264_nvenc", "h264_qsv", "h264_amf", "h264_mf", "h264_videotoolbox" });

    /// <summary>
    /// Splits the first video (and first audio) stream into one copy per segment, trims each copy
    /// and resets its timestamps, then concatenates them in order. Two segments with audio end in
    /// "[v0][a0][v1][a1]concat=n=2:v=1:a=1[joinedv][outa]". Filters are joined with ";\n" for
    /// -filter_complex_script.
    /// </summary>
    public static string BuildFilterGraph(IReadOnlyList<CutSegment> segments, bool hasAudio)
    {
        if (segments.Count == 0) throw new ArgumentException("至少需要一个片段。");
        var lines = new List<string>();
        lines.Add($"[0:v:0]split={segments.Count}" + string.Concat(Enumerable.Range(0, segments.Count).Select(i => $"[vs{i}]")));
        if (hasAudio) lines.Add($"[0:a:0]asplit={segments.Count}" + string.Concat(Enumerable.Range(0, segments.Count).Select(i => $"[as{i}]")));
        for (int i = 0; i < segments.Count; i++)
        {
            string range = "start=" + Number(segments[i].Start) + ":end=" + Number(segments[i].End);
            lines.Add($"[vs{i}]trim={range},setpts=PTS-STARTPTS[v{i}]");
            if (hasAudio) lines.Add($"[as{i}]atrim={range},asetpts=PTS-STARTPTS[a{i}]");
        }
        string order = string.Concat(Enumerable.Range(0, segments.Count).Select(i => hasAudio ? $"[v{i}][a{i}]" : $"[v{i}]"));
        lines.Add(order + $"concat=n={segments.Count}:v=1:a={(hasAudio ? 1 : 0)}[joinedv]" + (hasAudio ? "[outa]" : ""));
        // Rounds dimensions down to even numbers for yuv420p, for example 1281×721 becomes
        // 1280×720.
        lines.Add("[joinedv]scale=trunc(iw/2)*2:trunc(ih/2)*2,format=yuv420p[outv]");
        return string.Join(";\n", lines);
    }

    /// <summary>
    /// Reads "out_time=" or "time=" clock values, or "out_time_us=" in microseconds, so
    /// "out_time_us=1500000" gives 1.5. Any other line returns null.
    /// </summary>
    public static double? ParseProgressSeconds(string line)
    {
        var match = Regex.Match(line, @"(?:out_time=|time=)\s*(\d+:\d{2}:\d{2}(?:\.\d+)?)");
        if (match.Success) return CutCore.ToSeconds(match.Groups[1].Value);
        if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line["out_time_us=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out long micros)) return micros / 1_000_000.0;
        return null;
    }
}
