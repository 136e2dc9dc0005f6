/*
 * Holds a finished external process's exit code and its captured output and error text.
 */
namespace EvdeRex.Core;

public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError);
