/*
 * Checks that settings survive a save and load with their text trimmed, the licence fields intact
 * and owner-only file permissions. The saved proxy URL and ffmpeg path are kept only when
 * EVDEREX_DEV is set. Unreadable settings files must be reported. The constructor captures
 * EVDEREX_DEV and Dispose restores it, so a test leaves the variable as it found it.
 */
using EvdeRex.Core;

namespace EvdeRex.Tests;

// Every test that reads or sets EVDEREX_DEV is in this class, so none of them runs in parallel.
public sealed class SettingsTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly string? _developerMode = Environment.GetEnvironmentVariable("EVDEREX_DEV");

    [Fact]
    public async Task Saved_settings_load_back_with_the_export_folder_and_licence()
    {
        // Developer mode is switched off, so the store runs as in production while saving and
        // loading.
        Environment.SetEnvironmentVariable("EVDEREX_DEV", null);
        var store = new SettingsStore(_temp.Path);
        var saved = new AppSettings
        {
            LicenseCode = " CODE ", LicenseToken = "token", LicensePlan = "pro",
            LicenseExpiresAt = DateTimeOffset.UtcNow.AddDays(3), LicenseExportQuota = 9,
            ExtractDirectory = " /tmp/extract ", ExportDirectory = " /tmp/export ",
            AutoCheckUpdate = false, UpdateFeedUrl = "http://127.0.0.1:9/feed.json", DraftTargetSeconds = 60,
        };

        await store.SaveAsync(saved);
        var loaded = await store.LoadAsync();

        Assert.Equal(
            ("CODE", "token", "pro", saved.LicenseExpiresAt, 9, "/tmp/extract", "/tmp/export", false, saved.UpdateFeedUrl, 60),
            (loaded.LicenseCode, loaded.LicenseToken, loaded.LicensePlan, loaded.LicenseExpiresAt, loaded.LicenseExportQuota,
                loaded.ExtractDirectory, loaded.ExportDirectory, loaded.AutoCheckUpdate, loaded.UpdateFeedUrl, loaded.DraftTargetSeconds));
        // The licence is active because a token is present and its expiry is three days ahead.
        Assert.True(loaded.IsLicenseActive);
        Assert.Contains("\"LicenseToken\": \"token\"", File.ReadAllText(store.SettingsPath));
        // The settings file must be readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(store.SettingsPath));
    }

    [Theory]
    [InlineData(null, RuntimeConfig.ProductionProxyBaseUrl, "")]
    [InlineData("1", "http://127.0.0.1:8080", "/opt/ffmpeg")]
    public async Task Developer_mode_alone_keeps_the_configured_proxy_and_ffmpeg(string? mode, string proxy, string ffmpeg)
    {
        Environment.SetEnvironmentVariable("EVDEREX_DEV", mode);
        var store = new SettingsStore(_temp.Path);

        await store.SaveAsync(new AppSettings { ProxyBaseUrl = "http://127.0.0.1:8080/", FfmpegPath = " /opt/ffmpeg " });
        var loaded = await store.LoadAsync();

        Assert.Equal((proxy, ffmpeg), (loaded.ProxyBaseUrl, loaded.FfmpegPath));
    }

    [Fact]
    public async Task Unreadable_settings_and_inactive_licences_are_reported()
    {
        var store = new SettingsStore(_temp.Path);
        // A file holding ProtectedLicenseToken and a file of malformed JSON must both fail with
        // InvalidOperationException.
        foreach (var text in new[] { """{"ProtectedLicenseToken":"AAAA"}""", "{ broken" })
        {
            File.WriteAllText(store.SettingsPath, text);
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.LoadAsync());
        }

        // A blank token is inactive, a past expiry is inactive, and a token with no expiry is
        // active.
        Assert.False(new AppSettings { LicenseToken = " " }.IsLicenseActive);
        Assert.False(new AppSettings { LicenseToken = "t", LicenseExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) }.IsLicenseActive);
        Assert.True(new AppSettings { LicenseToken = "t" }.IsLicenseActive);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVDEREX_DEV", _developerMode);
        _temp.Dispose();
    }
}
