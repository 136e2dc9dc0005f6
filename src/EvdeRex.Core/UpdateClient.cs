/*
 * Checks an HTTP update feed, parses its JSON into an UpdateInfo holding a full installer and
 * optional delta packages, chooses which package to fetch, and downloads it with SHA-256 and
 * file-signature checks. CheckAsync fetches the feed, parses it through ParseFeed, drops versions
 * not newer than the running one, and resolves relative package addresses against the feed URI.
 * SelectPackage then picks an applicable delta through DeltaApplies, MeetsFloor and Prefer, or
 * falls back to the full installer. The shared HttpClient and the three timeout properties serve
 * both the check and the download; the static helpers keep no state.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvdeRex.Core;

public sealed class UpdateClient
{
    /// <summary>
    /// Supplied by the caller and used for every request; nothing in this class disposes it.
    /// </summary>
    private readonly HttpClient _http;

    public UpdateClient(HttpClient http)
    {
        _http = http;
        // Defaults: 45 s without new bytes aborts a download, 12 s bounds a whole feed check, and
        // 30 s bounds the wait for download response headers.
        StallTimeout = TimeSpan.FromSeconds(45);
        CheckTimeout = TimeSpan.FromSeconds(12);
        HeaderTimeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Applies to each individual read during a download, because the timer restarts for every
    /// chunk, so a slow but steady transfer never trips it.
    /// </summary>
    public TimeSpan StallTimeout { get; set; }

    public TimeSpan CheckTimeout { get; set; }

    public TimeSpan HeaderTimeout { get; set; }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the textual form of a SHA-256 digest; null,
    /// shorter, longer or non-hex strings yield false.
    /// </summary>
    public static bool IsSha256(string? value) =>
        value is not null && Regex.IsMatch(value, "^[0-9a-fA-F]{64}$");

    /// <summary>
    /// A non-blank UpdateFeedUrl wins; otherwise trailing slashes are stripped from the proxy base
    /// before the path is appended, so a base with or without a final '/' yields the same feed
    /// address.
    /// </summary>
    public static Uri GetFeedUri(AppSettings settings)
    {
        var custom = settings.UpdateFeedUrl;
        if (!string.IsNullOrWhiteSpace(custom))
        {
            return HttpUri(custom.Trim());
        }

        var proxy = settings.ProxyBaseUrl.Trim().TrimEnd('/');
        return HttpUri(proxy + "/update/latest");
    }

    /// <summary>
    /// Throws FormatException unless the string is an absolute URI with the http or https scheme;
    /// relative paths and other schemes are rejected.
    /// </summary>
    private static Uri HttpUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new FormatException("更新地址需要使用 HTTP 或 HTTPS。");
        }
        return uri;
    }

    /// <summary>
    /// Does not validate the top-level fields: a missing or non-string version, url, sha256 or
    /// notes becomes an empty string, and CheckAsync or SelectPackage checks them later. Malformed
    /// JSON or a non-object root throws JsonException.
    /// </summary>
    public static UpdateInfo ParseFeed(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("更新信息不是 JSON 对象。");
        }

        var deltas = new List<UpdateDelta>();
        if (root.TryGetProperty("deltas", out var array) &&
            array.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in array.EnumerateArray())
            {
                // Delta entries that are not objects, or that lack a from version, a URL or a
                // well-formed hash, are skipped without failing the whole feed.
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var from = ReadString(entry, "from");
                var url = ReadString(entry, "url");
                var hash = ReadString(entry, "sha256");
                if (string.IsNullOrWhiteSpace(from) ||
                    string.IsNullOrWhiteSpace(url) ||
                    !IsSha256(hash))
                {
                    continue;
                }

                // Size stays 0 when it is absent, not an integer or not positive; Prefer treats 0
                // as an unknown size.
                long size = 0;
                if (entry.TryGetProperty("size", out var sizeElement) &&
                    sizeElement.TryGetInt64(out var parsedSize) &&
                    parsedSize > 0)
                {
                    size = parsedSize;
                }

                deltas.Add(new UpdateDelta(
                    from,
                    url,
                    hash!,
                    size,
                    ReadString(entry, "base_manifest_sha256"),
                    ReadString(entry, "min_version")));
            }
        }

        return new UpdateInfo(
            ReadString(root, "version") ?? "",
            ReadString(root, "url") ?? "",
            ReadString(root, "sha256") ?? "",
            ReadString(root, "notes") ?? "",
            deltas,
            ReadString(root, "min_version"));
    }

    /// <summary>
    /// Decide which package to fetch. A delta is preferred only when it was
    /// cut from the exact installed version (From == current) and the installed
    /// copy survives the updater's compatibility and manifest checks; among
    /// such deltas the smallest one wins. Without an applicable delta the
    /// full installer is chosen.
    /// </summary>
    public static UpdateChoice SelectPackage(
        UpdateInfo info, string currentVersion, string installDirectory)
    {
        // Any exception SemanticVersion.Parse raises for the current or the feed version reaches
        // the caller, because neither call is guarded here.
        var current = SemanticVersion.Parse(currentVersion);
        if (SemanticVersion.Parse(info.Version).CompareTo(current) <= 0)
        {
            // Never let the feed downgrade the install. The foreground check
            // normally rejects this first; keep the guarantee for every caller
            // of the pure selector.
            return null!;
        }
        UpdateDelta? best = null;
        // A feed-wide min_version above the installed version disables every delta, so only the
        // full installer remains.
        if (MeetsFloor(info.MinVersion, current))
        {
            foreach (var delta in info.Deltas ?? Array.Empty<UpdateDelta>())
            {
                if (!DeltaApplies(delta, current, installDirectory))
                {
                    continue;
                }
                // Example: applicable deltas sized 0, 500 and 300 in that order. The first becomes
                // best by default, 500 replaces it because a known size beats an unknown one, and
                // 300 then replaces 500. A later delta of equal size never displaces an earlier
                // one.
                if (best is null || Prefer(delta, best))
                {
                    best = delta;
                }
            }
        }
        if (best is not null)
        {
            return new UpdateChoice(
                UpdatePackageKind.Delta, best.Url, best.Sha256, best);
        }

        // Reached only when no delta applies; the full installer must then have both a URL and a
        // valid hash, or InvalidDataException is thrown.
        if (!IsSha256(info.Sha256) || string.IsNullOrWhiteSpace(info.Url))
        {
            throw new InvalidDataException("更新信息缺少下载地址或 SHA256。");
        }
        return new UpdateChoice(
            UpdatePackageKind.FullInstaller, info.Url, info.Sha256, null);
    }

    /// <summary>
    /// Returns null when the feed version is blank or not newer than currentVersion. Otherwise it
    /// returns a copy of the parsed info that carries absolute URLs and only the usable deltas.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(
        AppSettings settings, string currentVersion,
        CancellationToken ct = default)
    {
        var feed = GetFeedUri(settings);
        // CheckTimeout bounds the whole check, headers and body alike.
        using var checkCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        checkCancel.CancelAfter(CheckTimeout);
        using var response = await _http
            .GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, checkCancel.Token)
            .ConfigureAwait(false);
        // A non-success status code throws here, before the body is read.
        response.EnsureSuccessStatusCode();
        var json = await response.Content
            .ReadAsStringAsync(checkCancel.Token).ConfigureAwait(false);
        var info = ParseFeed(json);
        if (string.IsNullOrWhiteSpace(info.Version) ||
            SemanticVersion.Parse(info.Version)
                .CompareTo(SemanticVersion.Parse(currentVersion)) <= 0)
        {
            return null;
        }

        var absoluteUrl = string.Empty;
        if (!string.IsNullOrWhiteSpace(info.Url))
        {
            // A relative installer URL resolves against the feed address, so a feed at
            // .../update/latest with url "pkg/setup.exe" resolves to .../update/pkg/setup.exe. The
            // result must still be http or https, or FormatException is thrown.
            absoluteUrl = HttpUri(new Uri(feed, info.Url).AbsoluteUri).AbsoluteUri;
        }
        var deltas = ResolveDeltas(feed, info.Deltas);
        if (!IsSha256(info.Sha256) || string.IsNullOrWhiteSpace(absoluteUrl))
        {
            // The full installer may be one of several candidates; accept a
            // feed that still offers a verified delta even without it.
            if (deltas.Count == 0)
            {
                throw new InvalidDataException("更新信息缺少下载地址或 SHA256。");
            }
        }

        // Sha256 can still be empty or invalid here when a delta exists; SelectPackage checks it
        // again before choosing the full installer.
        return info with
        {
            Url = absoluteUrl,
            Sha256 = info.Sha256 ?? "",
            Notes = info.Notes ?? "",
            Deltas = deltas,
        };
    }

    /// <summary>
    /// Fetches the full installer under a fixed name with no progress reporting and returns the
    /// path of the verified file inside a fresh per-call directory, which is left for the caller to
    /// remove.
    /// </summary>
    public Task<string> DownloadAsync(
        UpdateInfo info, string temporaryRoot,
        CancellationToken ct = default) =>
        DownloadVerifiedAsync(
            info.Url, info.Sha256, "EvdeRex_Setup.exe", zip: false, executable: true,
            temporaryRoot, null, "完整安装包", ct);

    /// <summary>
    /// Downloads into a .part file in a new unique directory under temporaryRoot, verifies the
    /// SHA-256 and the first two bytes, then renames the file to fileName. On any failure,
    /// including cancellation, the whole directory is deleted before the exception is rethrown.
    /// </summary>
    private async Task<string> DownloadVerifiedAsync(
        string url, string sha256, string fileName, bool zip, bool executable,
        string temporaryRoot, IProgress<UpdateProgress>? progress,
        string label, CancellationToken cancellationToken)
    {
        var uri = HttpUri(url);
        if (!IsSha256(sha256))
        {
            throw new InvalidDataException(zip ? "差量包缺少有效的 SHA256。" : "更新包缺少有效的 SHA256。");
        }
        // The "N" GUID gives each download its own directory, so opening the .part file with
        // CreateNew cannot collide with an earlier attempt.
        var directory = Path.Combine(temporaryRoot, "EvdeRex-Update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, fileName);
        var partial = path + ".part";
        try
        {
            progress?.Report(new UpdateProgress("正在连接，准备下载" + label + "…", 0));
            using var headerCancel =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // HeaderTimeout covers only the wait for response headers; once the body begins,
            // StallTimeout governs each read instead.
            headerCancel.CancelAfter(HeaderTimeout);
            HttpResponseMessage response;
            try
            {
                response = await _http.GetAsync(
                    uri, HttpCompletionOption.ResponseHeadersRead, headerCancel.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter tells the header timeout apart from caller cancellation: only a
                // cancellation the caller did not request becomes UpdateDownloadException, and a
                // cancel by the caller propagates unchanged.
                throw new UpdateDownloadException("连接更新服务器超时，没有开始下载。请检查网络后重试。", null);
            }
            using (response)
            {
                response.EnsureSuccessStatusCode();
                var expected = response.Content.Headers.ContentLength;
                await using (var input = await response.Content
                    .ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (var output = new FileStream(
                    partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    // Starting one second in the past makes the first chunk report at once, since
                    // 1 s exceeds the 200 ms throttle.
                    var lastReport = DateTime.UtcNow - TimeSpan.FromSeconds(1);
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int count;
                        // A fresh linked source for each read restarts the stall timer per chunk,
                        // and each one is disposed at the end of its loop iteration.
                        using var stall =
                            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        stall.CancelAfter(StallTimeout);
                        try
                        {
                            count = await input
                                .ReadAsync(buffer.AsMemory(), stall.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                            when (!cancellationToken.IsCancellationRequested)
                        {
                            throw new UpdateDownloadException(
                                received == 0
                                    ? "下载卡住：一直没有收到数据。请检查网络后重试。"
                                    : "下载中断：一段时间没有收到新数据。请检查网络后重试。",
                                null);
                        }
                        if (count == 0)
                        {
                            break;
                        }
                        await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken)
                            .ConfigureAwait(false);
                        received += count;
                        var reportNow = DateTime.UtcNow;
                        var intervalElapsed = reportNow - lastReport
                            >= TimeSpan.FromMilliseconds(200);
                        // Forces a report on the chunk that reaches Content-Length, so the
                        // throttle cannot leave the display behind; when the length is unknown,
                        // only the interval applies.
                        var isFinalChunk = expected is { } finalSize &&
                            finalSize > 0 && received >= finalSize;
                        if (intervalElapsed || isFinalChunk)
                        {
                            lastReport = reportNow;
                            progress?.Report(new UpdateProgress(
                                DownloadMessage(label, received, expected),
                                Percent(received, expected)));
                        }
                    }
                    // An empty body is rejected before hashing, so a zero-length response never
                    // reaches the hash comparison.
                    if (received == 0)
                    {
                        throw new UpdateDownloadException("下载结果是空文件，更新没有开始传输。请检查网络后重试。", null);
                    }
                    progress?.Report(new UpdateProgress("正在校验" + label + "…", 100));
                }

                await using (var check = new FileStream(
                    partial, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                {
                    var hash = await SHA256.HashDataAsync(check, cancellationToken).ConfigureAwait(false);
                    var actual = Convert.ToHexString(hash);
                    if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            zip ? "差量包 SHA256 校验失败。" : "更新包 SHA256 校验失败。");
                    }
                    // Rewinds after hashing to read the signature: executables must begin with
                    // "MZ" and zip packages with "PK". A file shorter than two bytes reads -1 and
                    // fails either check.
                    check.Position = 0;
                    var first = check.ReadByte();
                    var second = check.ReadByte();
                    if (executable && (first != 'M' || second != 'Z'))
                    {
                        throw new InvalidDataException("更新包不是 Windows 安装程序。");
                    }
                    if (zip && (first != 'P' || second != 'K'))
                    {
                        throw new InvalidDataException("差量包不是压缩文件。");
                    }
                }
                // The rename happens only after every check passes, so a file named fileName has
                // always been verified.
                File.Move(partial, path);
                return path;
            }
        }
        catch
        {
            // The bare catch covers every failure, cancellation included; cleanup errors are
            // swallowed so that the original exception is the one rethrown.
            try { Directory.Delete(directory, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// The percent form is used only when Content-Length is positive. Otherwise the text shows the
    /// label and the received amount.
    /// </summary>
    private static string DownloadMessage(string label, long received, long? expected)
    {
        if (expected is { } size && size > 0)
        {
            return $"正在下载更新 {Percent(received, expected):0}%（{FormatBytes(received)} / {FormatBytes(size)}）";
        }
        return "正在下载" + label + "，已接收 " + FormatBytes(received);
    }

    /// <summary>
    /// Returns -1 as the unknown marker when the length is missing or not positive, or when
    /// received is negative. Otherwise the ratio is capped at 99 before normalization: 1,000 of
    /// 1,000 bytes gives 100, capped to 99, so 100 is reported only at the verification step.
    /// </summary>
    private static double Percent(long received, long? expected)
    {
        if (expected is not { } size || size <= 0 || received < 0)
        {
            return -1;
        }
        var percent = received * 100d / size;
        if (!double.IsFinite(percent))
        {
            return -1;
        }
        return ProgressValues.NormalizeUpdate(Math.Min(99, percent));
    }

    /// <summary>
    /// Uses KB below 1 MiB and MB from there, with at most one decimal and the invariant culture:
    /// 1,536 gives "1.5 KB" and 1,048,576 gives "1 MB".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes < 1024 * 1024)
        {
            return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
        }
        return (bytes / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>
    /// Keeps deltas that have a URL, a valid hash and a from version, and resolves each URL against
    /// the feed. UriFormatException derives from FormatException, so an unparsable address is
    /// dropped here along with non-http schemes, without failing the check.
    /// </summary>
    private static List<UpdateDelta> ResolveDeltas(
        Uri feed, IReadOnlyList<UpdateDelta>? deltas)
    {
        var list = new List<UpdateDelta>();
        if (deltas is null)
        {
            return list;
        }
        foreach (var delta in deltas)
        {
            if (delta is null || string.IsNullOrWhiteSpace(delta.Url) ||
                !IsSha256(delta.Sha256) || string.IsNullOrWhiteSpace(delta.From))
            {
                continue;
            }
            try
            {
                var uri = HttpUri(new Uri(feed, delta.Url).AbsoluteUri);
                list.Add(delta with { Url = uri.AbsoluteUri });
            }
            catch (FormatException)
            {
                // Skip any entry with an unusable address.
            }
        }
        return list;
    }

    /// <summary>
    /// A delta applies only when all of these hold: its fields are well formed, the directory
    /// passes DeltaUpdate.IsInstallDirectory, From parses and equals the current version, the
    /// delta's own min_version is met, and any given base manifest hash is well formed and accepted
    /// by DeltaUpdate.ManifestMatches.
    /// </summary>
    private static bool DeltaApplies(
        UpdateDelta delta, SemanticVersion current, string installDirectory)
    {
        if (string.IsNullOrWhiteSpace(delta.From) ||
            string.IsNullOrWhiteSpace(delta.Url) ||
            !IsSha256(delta.Sha256))
        {
            return false;
        }
        if (!DeltaUpdate.IsInstallDirectory(installDirectory))
        {
            return false;
        }
        SemanticVersion from;
        try
        {
            from = SemanticVersion.Parse(delta.From);
        }
        catch (FormatException)
        {
            return false;
        }
        if (from.CompareTo(current) != 0)
        {
            return false;
        }
        if (!MeetsFloor(delta.MinVersion, current))
        {
            return false;
        }
        // A blank base manifest hash skips the manifest comparison entirely; only a hash that is
        // present but malformed rejects the delta.
        if (!string.IsNullOrWhiteSpace(delta.BaseManifestSha256))
        {
            if (!IsSha256(delta.BaseManifestSha256))
            {
                return false;
            }
            if (!DeltaUpdate.ManifestMatches(installDirectory, delta.BaseManifestSha256))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A blank floor passes, and an unparsable floor rejects. A floor equal to the current version
    /// passes because the comparison accepts 0.
    /// </summary>
    private static bool MeetsFloor(string? minVersion, SemanticVersion current)
    {
        if (string.IsNullOrWhiteSpace(minVersion))
        {
            return true;
        }
        try
        {
            return current.CompareTo(SemanticVersion.Parse(minVersion)) >= 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only a candidate with a known positive size can win. It beats a best of unknown size or a
    /// strictly larger one, and ties keep the earlier delta.
    /// </summary>
    private static bool Prefer(UpdateDelta candidate, UpdateDelta currentBest)
    {
        if (candidate.Size > 0 && (currentBest.Size <= 0 || candidate.Size < currentBest.Size))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null for a missing property and for any non-string kind, so a number or JSON null
    /// reads as absent.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return property.GetString();
    }

    /// <summary>
    /// Maps HttpRequestException to a fixed network message and other exceptions to their own
    /// message, with a generic text when that message is blank.
    /// </summary>
    private static string FullMessage(Exception exception) => exception switch
    {
        HttpRequestException => "网络中断，没有下完更新包。",
        _ => string.IsNullOrWhiteSpace(exception.Message)
            ? "更新没有完成。"
            : exception.Message,
    };

    /// <summary>
    /// Removes the whole directory containing path, which for DownloadVerifiedAsync results is the
    /// per-download folder. A blank path, a path without a directory, or a missing directory is
    /// ignored, and I/O and access errors are swallowed.
    /// </summary>
    private static void DeleteDownload(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
        catch (IOException)
        {
            // The directory lives under a per-user temporary path.
        }
        catch (UnauthorizedAccessException)
        {
            // Leave an inaccessible package in the private temporary folder.
        }
    }
}
