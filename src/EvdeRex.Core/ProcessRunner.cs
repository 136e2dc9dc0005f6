/*
 * Runs an executable without a shell or window and returns its exit code, full standard output and
 * standard error. Error lines also go to an optional callback as they arrive. Cancellation kills
 * the whole process tree, and any failure kills and awaits the process before rethrowing.
 */
using System.Diagnostics;
using System.Text;

namespace EvdeRex.Core;

public sealed class ProcessRunner : IProcessRunner
{
    public async Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, Action<string>? stderrLine = null, CancellationToken cancellationToken = default)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            },
        };
        // ArgumentList passes each argument separately, so the runtime quotes values containing
        // spaces.
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            process.Start();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new InvalidOperationException("无法启动导出引擎。请确认安装完整，或联系管理员检查本机环境。", exception);
        }
        // Registered after Start, so the callback never touches an unstarted process.
        using var registration = cancellationToken.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } });
        try
        {
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = new StringBuilder();
            // Both streams are drained at the same time so that neither pipe fills up and stalls
            // the child.
            var reader = Task.Run(async () =>
            {
                while (await process.StandardError.ReadLineAsync(cancellationToken) is { } line)
                {
                    error.AppendLine(line);
                    // Past 64,000 characters, only the last 32,000 are kept; 64,010 drops the
                    // first 32,010.
                    if (error.Length > 64_000) error.Remove(0, error.Length - 32_000);
                    stderrLine?.Invoke(line);
                }
            }, CancellationToken.None);
            await Task.WhenAll(process.WaitForExitAsync(cancellationToken), reader, output);
            return new ProcessResult(process.ExitCode, await output, error.ToString());
        }
        catch (Exception)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            // Waiting here ensures the process has ended before the exception propagates.
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }
    }
}
