/*
 * Starts an HttpListener on a free loopback port that serves whatever bytes the _files map holds
 * for a path, and 404 otherwise. The tests use it to check an update feed, refuse feeds that are
 * not newer, refuse downloads that don't verify, and choose between a delta and the full installer
 * by comparing the install folder's manifest hash. SemanticVersion ordering is checked too.
 * Dispose closes the listener, the HTTP client and the temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using EvdeRex.Core;

namespace EvdeRex.Tests;

public sealed class UpdateTests : IDisposable
{
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ installer bytes");
    private static readonly string InstallerHash = Convert.ToHexStringLower(SHA256.HashData(Installer));
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly HttpListener _listener = new();
    private readonly HttpClient _http = new();
    private readonly TempFolder _temp = new();
    private readonly string _root;

    public UpdateTests()
    {
        // Binding to port 0 makes the OS pick a free port; it is read and released so the
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_root);
        _listener.Start();
        // The serving loop runs in the background while the listener is open; Dispose closes the
        // listener to end it.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = _files.GetValueOrDefault(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    private void Serve(string path, string text) => _files[path] = Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// The feed sits under /update/, so a relative package URL such as files/setup.exe resolves to
    /// /update/files/setup.exe.
    /// </summary>
    private AppSettings Settings => new() { UpdateFeedUrl = _root + "update/feed.json" };

    [Fact]
    public async Task Check_select_and_download_the_full_installer_from_a_local_feed()
    {
        Serve("/update/feed.json", $$"""{"version":"1.3.0","url":"files/setup.exe","sha256":"{{InstallerHash}}","notes":"新功能"}""");
        _files["/update/files/setup.exe"] = Installer;
        var client = new UpdateClient(_http);

        var info = await client.CheckAsync(Settings, "1.2.0");

        Assert.NotNull(info);
        Assert.Equal("1.3.0", info.Version);
        Assert.Equal(_root + "update/files/setup.exe", info.Url);
        // The feed has no deltas, so the full installer is chosen.
        var choice = UpdateClient.SelectPackage(info, "1.2.0", _temp.Path);
        Assert.Equal(UpdatePackageKind.FullInstaller, choice.Kind);
        var path = await client.DownloadAsync(info, _temp.Path);
        Assert.Equal(Installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task Feeds_that_are_not_newer_or_do_not_verify_are_refused()
    {
        var client = new UpdateClient(_http);
        Serve("/update/feed.json", $$"""{"version":"1.2.0","url":"a.exe","sha256":"{{InstallerHash}}"}""");
        // Build metadata is ignored, so 1.2.0 is not newer than v1.2.0+build.7 and the check
        // returns null.
        Assert.Null(await client.CheckAsync(Settings, "v1.2.0+build.7"));

        Serve("/bad.exe", "not an installer");
        var downloads = Path.Combine(_temp.Path, "downloads");
        // The first case has the installer's hash but a different body. The second uses the body's
        // own uppercase hash, and the download is still refused. After each failure, no folder may
        // be left in downloads.
        foreach (var (url, hash) in new[] { ("/bad.exe", InstallerHash), ("/bad.exe", Convert.ToHexString(SHA256.HashData(_files["/bad.exe"]))) })
        {
            var info = new UpdateInfo("2.0.0", _root + url.TrimStart('/'), hash, "", [], null);
            await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(info, downloads));
            Assert.Empty(Directory.GetDirectories(downloads));
        }
    }

    [Fact]
    public void A_matching_install_folder_gets_the_smallest_delta_from_its_version()
    {
        // The folder holds EvdeRex.exe, the file DeltaUpdate.IsInstallDirectory looks for, plus
        // one nested file.
        _temp.File("EvdeRex.exe", "exe");
        _temp.File("lib/core.dll", "dll");
        string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        // Built exactly as ManifestMatches builds it, with ordinal path order putting
        // "EvdeRex.exe" before "lib/core.dll" and lines joined by '\n'.
        var manifest = Sha($"EvdeRex.exe\t{Sha("exe")}\nlib/core.dll\t{Sha("dll")}");
        var hash = new string('a', 64);
        UpdateDelta Delta(string from, long size, string? baseManifest = null) => new(from, "d" + size + ".zip", hash, size, baseManifest, null);
        // The deltas are one from 1.1.0, two from 1.2.0 with the matching manifest (300 and 200
        // bytes), and one from 1.2.0 of size 0 with no base manifest.
        var info = new UpdateInfo("1.3.0", "setup.exe", hash, "",
            [Delta("1.1.0", 10), Delta("1.2.0", 300, manifest), Delta("1.2.0", 200, manifest), Delta("1.2.0", 0)], null);

        // The expected pick is the 200-byte delta: the smallest from 1.2.0 that carries the
        // matching base manifest, passing over the 1.1.0 delta and the one with no manifest.
        Assert.Equal("d200.zip", UpdateClient.SelectPackage(info, "1.2.0", _temp.Path).Delta?.Url);
        // A MinVersion above the installed 1.2.0 forces the full installer.
        Assert.Equal(UpdatePackageKind.FullInstaller, UpdateClient.SelectPackage(info with { MinVersion = "1.2.1" }, "1.2.0", _temp.Path).Kind);
        // Changing a file changes the manifest hash, so even a matching-version delta falls back
        // to the full installer.
        _temp.File("lib/core.dll", "changed");
        Assert.Equal(UpdatePackageKind.FullInstaller,
            UpdateClient.SelectPackage(info with { Deltas = [Delta("1.2.0", 5, manifest)] }, "1.2.0", _temp.Path).Kind);
    }

    [Fact]
    public void Semantic_versions_order_prereleases_below_releases()
    {
        // Each version must sort below the next; alpha.2 comes before alpha.beta because a numeric
        // identifier sorts below an alphanumeric one.
        string[] ordered = ["1.2.3-alpha", "1.2.3-alpha.2", "1.2.3-alpha.beta", "1.2.3-beta.11", "1.2.3", "1.10.0"];
        for (var i = 1; i < ordered.Length; i++)
            Assert.True(SemanticVersion.Parse(ordered[i - 1]).CompareTo(SemanticVersion.Parse(ordered[i])) < 0, ordered[i]);
        // 2 is below 11 because numeric identifiers compare as numbers, not as text.
        Assert.True(SemanticVersion.Parse("1.2.3-beta.2").CompareTo(SemanticVersion.Parse("1.2.3-beta.11")) < 0);
        Assert.Equal(0, SemanticVersion.Parse("v1.2.3+a").CompareTo(SemanticVersion.Parse("1.2.3+b")));
        // A missing patch number, an empty string, an empty prerelease and a prefix other than v
        // are all rejected.
        foreach (var bad in new[] { "1.2", "", "1.2.3-", "x1.2.3" })
            Assert.Throws<FormatException>(() => SemanticVersion.Parse(bad));
    }

    public void Dispose()
    {
        _listener.Close();
        _http.Dispose();
        _temp.Dispose();
    }
}
