/*
 * Plain data records for searching subtitle cues across video materials. SearchHit derives its
 * duration and time labels from Start and End.
 */
using System.Collections.Generic;

namespace EvdeRex.Core;
/// <summary>
/// For example, Start 2.5 and End 7.0 give a Duration of 4.5. The labels are recomputed on every
/// access.
/// </summary>
public sealed record SearchHit(string VideoPath, string VideoName, int CueId, string CueText, double Start, double End, string BeforeContext = "", string AfterContext = "") { public double Duration => End - Start; public string StartText => MaterialSearch.FormatTimestampChinese(Start); public string EndText => MaterialSearch.FormatTimestampChinese(End); public string RangeText => StartText + " — " + EndText; }
public sealed record SemanticCandidate(string Key, int MaterialIndex, SubtitleCue Cue);
public sealed record SemanticHit(string Key, string Why);
public sealed record MaterialSource(string VideoPath, string SrtPath, string DisplayName, IReadOnlyList<SubtitleCue> Cues);
