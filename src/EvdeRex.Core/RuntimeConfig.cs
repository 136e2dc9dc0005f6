/*
 * Chooses the proxy base URL and ffmpeg path: configured values apply only when the EVDEREX_DEV
 * environment variable is exactly "1"; otherwise the fixed production URL and an empty ffmpeg path
 * are returned.
 */
namespace EvdeRex.Core;

public static class RuntimeConfig
{
    public const string ProductionProxyBaseUrl = "http://203.0.113.10:8787";
    public static bool IsDeveloperMode =>
        string.Equals(Environment.GetEnvironmentVariable("EVDEREX_DEV"), "1", StringComparison.Ordinal);

    public static string ResolveProxyBaseUrl(string configured)
    {
        if (!IsDeveloperMode)
            return ProductionProxyBaseUrl;
        // Blank settings also fall back; others lose surrounding spaces and trailing slashes.
        return string.IsNullOrWhiteSpace(configured)
            ? ProductionProxyBaseUrl
            : configured.Trim().TrimEnd('/');
    }

    public static string ResolveFfmpegPath(string configured) =>
        IsDeveloperMode ? (configured ?? "").Trim() : "";
}
