namespace EvdeRex.Core;

/// <summary>单条字幕在「保留 / 删除」两态间的选择。</summary>
public sealed record ClipSelection(SubtitleCue Cue, bool IsKept);
