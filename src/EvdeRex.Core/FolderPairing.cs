/*
 * Immutable records that carry the outcome of pairing video files with SRT subtitle files,
 * including unmatched, already-imported and ignored paths.
 */
using System.Collections.Generic;

namespace EvdeRex.Core;
public sealed record MediaPair(string VideoPath, string SrtPath, bool IsExactMatch);
public sealed record FolderPairingResult(IReadOnlyList<MediaPair> Pairs, IReadOnlyList<string> VideosWithoutSubtitle, IReadOnlyList<string> SubtitlesWithoutVideo, IReadOnlyList<string> AlreadyImportedVideos, IReadOnlyList<string> IgnoredFiles);
