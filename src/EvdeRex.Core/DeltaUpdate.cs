using System.Security.Cryptography;
using System.Text;

namespace EvdeRex.Core;

/// <summary>
/// Checks an install folder before a delta is chosen for it.
/// </summary>
public static class DeltaUpdate
{
    private const string ExecutableName = "EvdeRex.exe";

    public static bool IsInstallDirectory(string directory) =>
        !string.IsNullOrWhiteSpace(directory) &&
        File.Exists(Path.Combine(directory, ExecutableName));

    /// <summary>
    /// The base manifest is one "relative/path TAB sha256" line per installed file, '/'
    /// separators and lowercase hex, sorted ordinally by path and joined with '\n'; its own
    /// SHA-256 in UTF-8 is compared with sha256, case ignored.
    /// </summary>
    public static bool ManifestMatches(string installDirectory, string sha256)
    {
        var root = Path.GetFullPath(installDirectory);
        var lines = Directory
            .EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(file => (
                Path: Path.GetRelativePath(root, file).Replace('\\', '/'),
                File: file))
            .OrderBy(entry => entry.Path, StringComparer.Ordinal)
            .Select(entry => entry.Path + "\t" + HashFile(entry.File));
        var manifest = Encoding.UTF8.GetBytes(string.Join('\n', lines));
        return Convert.ToHexString(SHA256.HashData(manifest))
            .Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
