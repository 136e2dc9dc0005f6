/*
 * Loads and saves application settings as JSON in a given folder, or by default a folder under the
 * roaming application-data directory. On Windows the license token is encrypted with DPAPI for the
 * current user. On other systems it is written as plain text and the file is then limited to owner
 * read/write. Loading maps the stored shape onto AppSettings with nulls turned into empty strings,
 * and reports parse or decryption failures as one InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvdeRex.Core;

public sealed class SettingsStore
{
    public SettingsStore(string? directory = null)
    {
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "乌云");
    }

    public string DirectoryPath { get; }
    public string SettingsPath => Path.Combine(DirectoryPath, "settings.json");

    public async Task<AppSettings> LoadAsync(CancellationToken ct = default)
    {
        // A missing file yields default settings rather than an error.
        if (!File.Exists(SettingsPath)) return new AppSettings();
        try
        {
            // A file holding the JSON literal null is treated as corrupt by throwing into the
            // catch below.
            var stored = JsonSerializer.Deserialize<StoredSettings>(await File.ReadAllTextAsync(SettingsPath, ct)) ?? throw new JsonException();
            var token = stored.LicenseToken ?? "";
            // The encrypted token, when present, overrides the plain one; such a file cannot be
            // loaded off Windows.
            if (!string.IsNullOrEmpty(stored.ProtectedLicenseToken))
            {
                if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("此凭证由 Windows 加密，请在原 Windows 用户账户下打开设置。");
                // Bad Base64 raises FormatException and decryption under another user raises
                // CryptographicException; both are caught below.
                token = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored.ProtectedLicenseToken), null, DataProtectionScope.CurrentUser));
            }
            return new AppSettings
            {
                ProxyBaseUrl = RuntimeConfig.ResolveProxyBaseUrl(stored.ProxyBaseUrl),
                LicenseCode = stored.LicenseCode ?? "",
                LicenseToken = token,
                LicensePlan = stored.LicensePlan ?? "",
                LicenseExpiresAt = stored.LicenseExpiresAt,
                LicenseExportQuota = stored.LicenseExportQuota,
                FfmpegPath = stored.FfmpegPath ?? "",
                ExtractDirectory = stored.ExtractDirectory ?? "",
                ExportDirectory = stored.ExportDirectory ?? "",
                DraftTargetSeconds = stored.DraftTargetSeconds,
                AutoCheckUpdate = stored.AutoCheckUpdate,
                UpdateFeedUrl = stored.UpdateFeedUrl ?? ""
            };
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException)
        {
            // Only JSON, crypto and Base64 errors are wrapped; I/O errors and the non-Windows
            // error above propagate unchanged.
            throw new InvalidOperationException("设置文件损坏或凭证无法解密，请在“设置”中重新激活卡密并保存。", ex);
        }
    }

    public Task SaveAsync(AppSettings settings, CancellationToken ct = default)
    {
        var stored = new StoredSettings
        {
            ProxyBaseUrl = RuntimeConfig.ResolveProxyBaseUrl(settings.ProxyBaseUrl),
            FfmpegPath = RuntimeConfig.ResolveFfmpegPath(settings.FfmpegPath),
            ExtractDirectory = settings.ExtractDirectory.Trim(),
            ExportDirectory = settings.ExportDirectory.Trim(),
            DraftTargetSeconds = settings.DraftTargetSeconds,
            AutoCheckUpdate = settings.AutoCheckUpdate,
            UpdateFeedUrl = settings.UpdateFeedUrl.Trim(),
            LicenseCode = settings.LicenseCode.Trim(),
            LicensePlan = settings.LicensePlan.Trim(),
            LicenseExpiresAt = settings.LicenseExpiresAt,
            LicenseExportQuota = settings.LicenseExportQuota
        };
        // On Windows only the encrypted field is written and LicenseToken stays null; a null token
        // is encrypted as an empty string.
        if (OperatingSystem.IsWindows())
        {
            stored.ProtectedLicenseToken = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(settings.LicenseToken ?? ""),
                null, DataProtectionScope.CurrentUser));
        }
        else stored.LicenseToken = settings.LicenseToken;
        return SaveRestrictedAsync(SettingsPath, stored, ct);
    }

    private static async Task SaveRestrictedAsync(string path, StoredSettings data, CancellationToken ct)
    {
        await LocalJson.WriteAsync(path, data, ct);
        // Runs after the write completes, because the file must exist before its mode can be
        // changed.
        RestrictToCurrentUser(path);
    }

    private static void RestrictToCurrentUser(string path)
    {
        // On non-Windows systems, permission failures are swallowed so the save itself still
        // counts as successful.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
        }
    }

    /// <summary>
    /// On-disk shape of settings; initializers apply when a property is missing from the JSON.
    /// </summary>
    private sealed class StoredSettings
    {
        public string ProxyBaseUrl { get; set; } = "http://203.0.113.10:8787";
        public string? LicenseToken { get; set; }
        public string? ProtectedLicenseToken { get; set; }
        public string? ApiKey { get; set; }
        public string? ProtectedApiKey { get; set; }
        public string? Model { get; set; }
        public string? BaseUrl { get; set; }
        public string FfmpegPath { get; set; } = "";
        public string ExtractDirectory { get; set; } = "";
        public string ExportDirectory { get; set; } = "";
        public int DraftTargetSeconds { get; set; }
        /// <summary>
        /// Absent from older files, update checks default to on.
        /// </summary>
        public bool AutoCheckUpdate { get; set; } = true;
        public string UpdateFeedUrl { get; set; } = "";
        public string LicenseCode { get; set; } = "";
        public string LicensePlan { get; set; } = "";
        public DateTimeOffset? LicenseExpiresAt { get; set; }
        public int? LicenseExportQuota { get; set; }
    }
}
