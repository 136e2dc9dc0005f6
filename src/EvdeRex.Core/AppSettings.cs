/*
 * Holds the application's editable settings as mutable properties with defaults: the proxy
 * endpoint, license state, tool and folder paths, and update options. Strings default to empty,
 * and the license counts as active only when a token is present and the expiry is absent or later
 * than the current UTC time.
 */
namespace EvdeRex.Core;

public sealed class AppSettings
{
    public string ProxyBaseUrl { get; set; } = "http://203.0.113.10:8787";
    public string LicenseCode { get; set; } = "";
    /// <summary>
    /// A blank or whitespace-only token makes IsLicenseActive false, whatever the expiry.
    /// </summary>
    public string LicenseToken { get; set; } = "";
    public string LicensePlan { get; set; } = "";
    public string FfmpegPath { get; set; } = "";
    public string ExtractDirectory { get; set; } = "";
    public string ExportDirectory { get; set; } = "";
    public bool AutoCheckUpdate { get; set; } = true;
    public string UpdateFeedUrl { get; set; } = "";

    /// <summary>
    /// 成片宣称时长（秒）。
    /// </summary>
    public int DraftTargetSeconds { get; set; }

    /// <summary>
    /// 许可证到期时间。为 null 表示永久有效。
    /// </summary>
    public DateTimeOffset? LicenseExpiresAt { get; set; }

    /// <summary>
    /// 许可证导出次数配额。
    /// </summary>
    public int? LicenseExportQuota { get; set; }

    /// <summary>
    /// 许可证是否处于可用状态：已激活、Token 未过期。
    /// </summary>
    public bool IsLicenseActive =>
        !string.IsNullOrWhiteSpace(LicenseToken) &&
        (LicenseExpiresAt is null || LicenseExpiresAt > DateTimeOffset.UtcNow);
}
