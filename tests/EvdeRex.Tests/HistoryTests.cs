/*
 * Checks that the export history keeps one entry per output path, newest first, and that a corrupt
 * history file is reported as an InvalidOperationException.
 */
using EvdeRex.Core;

namespace EvdeRex.Tests;

public class HistoryTests
{
    [Fact]
    public async Task History_keeps_one_entry_per_output_newest_first_and_reports_a_broken_file()
    {
        using var temp = new TempFolder();
        var history = new HistoryStore(temp.Path);
        var time = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

        await history.AddAsync(new ExportRecord("/out/a.mp4", time, "High"));
        await history.AddAsync(new ExportRecord("/out/b.mp4", time.AddMinutes(1), "Fast"));
        // Re-adding a.mp4 later replaces its earlier entry, so it moves to the top with the
        // Lossless quality.
        await history.AddAsync(new ExportRecord("/out/a.mp4", time.AddMinutes(2), "Lossless"));

        Assert.Equal([("a.mp4", "Lossless"), ("b.mp4", "Fast")], (await history.LoadAsync()).Select(r => (r.FileName, r.Quality)));
        File.WriteAllText(history.HistoryPath, "[{");
        await Assert.ThrowsAsync<InvalidOperationException>(() => history.LoadAsync());
    }
}
