/*
 * Shared JSON options (indented, nulls omitted) and a writer that serializes to a uniquely named
 * temp file beside the target, then moves it over the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeRex.Core;

internal static class LocalJson
{
    internal static readonly JsonSerializerOptions Options = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    internal static async Task WriteAsync<T>(string path, T value, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The move overwrites an existing file. If anything fails, the finally block deletes the
        // leftover temp file.
        try { await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value, Options), new System.Text.UTF8Encoding(false), ct); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
