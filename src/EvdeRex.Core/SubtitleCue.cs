namespace EvdeRex.Core;

/// <summary>一条字幕。Id 是 SRT 序号，Start/End 单位秒，半开区间 [Start, End)。</summary>
public sealed record SubtitleCue(int Id, double Start, double End, string Text)
{
    /// <summary>
    /// This is not clamped, so a cue whose End is before its Start gives a negative duration.
    /// </summary>
    public double Duration => End - Start;
}

/// <summary>一段时间区间（Start/End 单位秒）。</summary>
public sealed record CutSegment(double Start, double End, string Text)
{
    public double Duration => End - Start;
}
