/*
 * Declares the records that carry update data: a published release with its deltas, the package
 * picked from it, the prepared result, progress reports and a download failure type. They hold
 * data only, with no logic.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvdeRex.Core;

public sealed record UpdateInfo(
    string Version,
    string Url,
    string Sha256,
    string Notes,
    IReadOnlyList<UpdateDelta> Deltas,
    string? MinVersion);

/// <summary>
/// A delta cut from version From; Size 0 means unknown, and the optional base manifest hash must
/// match the installed files.
/// </summary>
public sealed record UpdateDelta(
    string From,
    string Url,
    string Sha256,
    long Size,
    string? BaseManifestSha256,
    string? MinVersion);

/// <summary>
/// Url and Sha256 are stored apart from Delta, so nothing here ties them to Delta's own values.
/// </summary>
public sealed record UpdateChoice(
    UpdatePackageKind Kind,
    string Url,
    string Sha256,
    UpdateDelta? Delta);

public sealed record PreparedUpdate(
    PreparedUpdateKind Kind,
    string Version,
    string Notes,
    string? PayloadPath = null,
    string? CleanupDirectory = null,
    string? InstallDirectory = null,
    bool FellBackToFull = false,
    string? FallbackReason = null,
    long Bytes = 0)
{
    /// <summary>
    /// Shared instance with empty Version and Notes and every optional member at its default: null
    /// paths, FellBackToFull false, Bytes 0.
    /// </summary>
    public static PreparedUpdate None { get; } =
        new(PreparedUpdateKind.None, string.Empty, string.Empty);
}

public readonly record struct UpdateProgress(string Message, double Percent);

public sealed class UpdateDownloadException(string message, Exception? inner = null) : Exception(message, inner);
