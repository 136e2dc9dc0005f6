namespace EvdeRex.Core;

/// <summary>本地素材库条目：一段视频及其 SRT 文案。</summary>
public sealed record MaterialLibraryEntry(string VideoPath, string SrtPath);
