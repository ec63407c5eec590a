/*
 * Runs an external program with each argument passed separately and collects its standard output
 * and error lines into two lists. Each line also goes to an optional callback as it arrives. If
 * the token is cancelled while waiting, the whole process tree is killed and the cancellation is
 * rethrown, so no result is returned. Otherwise the exit code comes back with both lists.
 */
using System.Diagnostics;
using System.Text;

namespace PandaDownloader.Services;

public sealed record ProcessResult(int ExitCode, List<string> Output, List<string> Errors);

public static class ProcessRunner {
  public static async Task<ProcessResult> RunAsync(string file, IEnumerable<string> arguments, Action<string>? line, CancellationToken cancellation) {
    var info = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    foreach (var argument in arguments) info.ArgumentList.Add(argument);
    List<string> output = [], errors = [];
    using var process = new Process { StartInfo = info };
    process.OutputDataReceived += (_, e) => Take(e.Data, output);
    process.ErrorDataReceived += (_, e) => Take(e.Data, errors);
    process.Start();
    process.BeginOutputReadLine(); process.BeginErrorReadLine();
    try { await process.WaitForExitAsync(cancellation); }
    catch (OperationCanceledException) {
      // Kill throws InvalidOperationException when the process has already exited; swallowing it
      // keeps the cancellation as the exception that escapes.
      try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
      throw;
    }
    return new(process.ExitCode, output, errors);
    // One line at a time, in the order they arrive, from either stream.
    void Take(string? text, List<string> lines) {
      if (text is null) return;
      // Both streams' handlers lock on the output list, so it acts as the one lock even when
      // adding to the error list.
      lock (output) { lines.Add(text); line?.Invoke(text); }
    }
  }
}
