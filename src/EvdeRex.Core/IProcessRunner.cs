/*
 * Declares an asynchronous, cancellable way to run an executable with an argument list and an
 * optional string callback, yielding a ProcessResult.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvdeRex.Core;

public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        Action<string>? stderrLine = null,
        CancellationToken cancellationToken = default);
}
