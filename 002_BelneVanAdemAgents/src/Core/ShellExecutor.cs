/*
 * Runs external programs with no window, either detached or to completion with redirected output.
 * StartAndForget launches the program and returns at once with a fixed result. Execute reads
 * standard output and error while awaiting exit, then packs the exit code and text into a Result.
 * When a run fails and killing is requested, Execute ends the process tree by running taskkill
 * through itself via KillTree, and sends any kill failure to a warning handler. Every failure
 * surfaces as a ShellException carrying the start info and, once the program has started, its
 * process id.
 */
using System.Diagnostics;

namespace BelneVan.Adem.Agents.Core;

/// <summary>
/// This utility class is related to the out-of-processes type.
/// </summary>
public static class ShellExecutor
{
    /// <summary>
    /// Start new Shell Process just and return process's properties without any wait
    /// </summary>
    /// <param name="command">executable Command</param>
    /// <param name="arguments">command options</param>
    /// <returns>Shell result structure</returns>
    public static Result StartAndForget(string command, params string[] arguments)
    {
        var info = new ProcessStartInfo
        {
            FileName               = command,
            // Not redirected: nothing reads the program's output once this returns.
            RedirectStandardOutput = false,
            RedirectStandardError  = false,
            UseShellExecute        = false,
            CreateNoWindow         = true
        };

        // ArgumentList passes each entry as a separate argument, so the caller does no quoting; an
        // empty array runs the command with no arguments.
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        // Stays null until Start succeeds, so a ShellException from a failed start carries no
        // process id.
        ProcessRunningInfo? running = null;

        try
        {
            // Disposing the Process object on return releases only the handle; the launched
            // program keeps running.
            using var process = new Process { StartInfo = info };

            process.Start();

            running = new ProcessRunningInfo(process.Id);

            // The return code 0 and the empty outputs are fixed values, not the program's results,
            // so Succeeded is always true for this result.
            return new Result(info, running, 0, string.Empty, string.Empty);
        }
        catch (Exception exception)
        {
            throw new ShellException(info, running, null, exception);
        }
    }

    /// <summary>
    /// Start new Shell Process and wait until it's done
    /// </summary>
    /// <param name="command">executable Command</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <param name="arguments">command options</param>
    /// <returns>Shell result structure</returns>
    public static async Task<Result> Execute(string command, CancellationToken cancellationToken, bool killIfCanceled, params string[] arguments)
    {
        return await Execute
        (
            command, cancellationToken, killIfCanceled,         // straight through
            ActionEx.Nop<Exception>,                            // don't care about process-tree killing failure
            arguments
        );
    }

    /// <summary>
    /// Start new Shell Process and wait until it's done
    /// </summary>
    /// <param name="command">executable Command</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <param name="warningHandler">warning log if process-tree kill failed</param>
    /// <param name="arguments">command options</param>
    /// <returns>Shell result structure</returns>
    public static async Task<Result> Execute(string command, CancellationToken cancellationToken, bool killIfCanceled, Action<Exception> warningHandler, params string[] arguments)
    {
        var info = new ProcessStartInfo
        {
            FileName               = command,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true
        };

        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        ProcessRunningInfo? running = null;

        try
        {
            using var process = new Process { StartInfo = info };

            process.Start();

            running = new ProcessRunningInfo(process.Id);
            
            try
            {
                // Both streams are drained concurrently before waiting, so a child that fills
                // either pipe cannot stall waiting for a reader.
                var outputTask      = process.StandardOutput.ReadToEndAsync();
                var errorOutputTask = process.StandardError.ReadToEndAsync();

                await process.WaitForExitAsync(cancellationToken);

                var returnCode  = process.ExitCode;
                var output      = await outputTask;
                var errorOutput = await errorOutputTask;

                return new Result(info, running, returnCode, output, errorOutput);
            }
            catch (Exception) when (killIfCanceled)
            {
                // try making the underlying process go away
                try
                {
                    // Reached only when killIfCanceled is true, and for any exception, not only
                    // cancellation; with it false, the error skips this cleanup, goes to the outer
                    // catch and leaves the program running.
                    if (!process.HasExited)
                    {
                        // KillTree runs taskkill through this same method with killing enabled; if
                        // that taskkill overruns its timeout, this branch kills it directly
                        // instead of spawning another taskkill, so recursion stops one level deep.
                        // The comparison is exact and case-sensitive.
                        if (info.FileName != "taskkill")
                        {
                            await KillTree(running.ProcessId, warningHandler);
                        }
                        else
                        {
                            process.Kill();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Kill failures, including a ShellException from the taskkill run, only go to
                    // the handler and never replace the original exception.
                    warningHandler?.Invoke(exception);
                }

                // Rethrows the original error, which the outer catch then wraps.
                throw;
            }
        }
        catch (Exception exception)
        {
            // Wraps start, wait and read failures alike; running is null only when Start itself
            // failed.
            throw new ShellException(info, running, null, exception);
        }
    }

    /// <summary>
    /// Force-ends the process and its child tree with taskkill /T /F and cancels that run after 5
    /// seconds; the id is formatted culture-invariant, so 1234 becomes "1234".
    /// </summary>
    private static async Task KillTree(int processId, Action<Exception> warningHandler)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5.0));

        await Execute
        (
            command           : "taskkill",
            timeout.Token,
            killIfCanceled    : true,
            warningHandler    : warningHandler,
            arguments         : ["/T", "/F", "/PID", processId.ToString(System.Globalization.CultureInfo.InvariantCulture)]
        );
    }

    /// <summary>
    /// result of Shell Command
    /// </summary>
    public sealed record Result
    {
        public ProcessStartInfo StartInfo { get; }

        public ProcessRunningInfo RunningInfo { get; }

        public int ReturnCode { get; }

        public string Output { get; }

        public string ErrorOutput { get; }

        public bool Succeeded => ReturnCode == 0;

        public Result(ProcessStartInfo startInfo, ProcessRunningInfo runningInfo, int returnCode, string output, string errorOutput)
        {
            StartInfo   = startInfo;
            RunningInfo = runningInfo;
            ReturnCode  = returnCode;
            Output      = output;
            ErrorOutput = errorOutput;
        }
    }

    /// <summary>
    /// Holds only the id read right after Start, so it stays usable after the Process object is
    /// disposed.
    /// </summary>
    public sealed class ProcessRunningInfo
    {
        public int ProcessId { get; }

        public ProcessRunningInfo(int processId) => ProcessId = processId;
    }
}
