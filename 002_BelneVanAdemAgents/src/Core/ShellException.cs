using BelneVan.Adem.Agents.Core;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace BelneVan.Adem.Agents.Core
{
    /// <summary>
    /// Exception extracts from current execution context that could be useful, 
    /// ex, caller's display information, command line, output so on.
    /// </summary>
    public sealed class ShellException : Exception
    {
        public ProcessStartInfo StartInfo { get; }
        public ShellExecutor.ProcessRunningInfo RunningInfo { get; }
        public ShellExecutor.Result Result { get; }
        public bool Canceled => InnerException is TaskCanceledException;

        public ShellException(ShellExecutor.Result result) : this(result.StartInfo, result.RunningInfo, result) { }

        public ShellException(ProcessStartInfo startInfo, ShellExecutor.ProcessRunningInfo runningInfo = null, ShellExecutor.Result result = null, Exception innerException = null)
            : base(ConstructMessage(startInfo, runningInfo, result), innerException)
        {
            this.StartInfo = startInfo;
            this.RunningInfo = runningInfo;
            this.Result = result;
        }

        private static string ConstructMessage(ProcessStartInfo startInfo, ShellExecutor.ProcessRunningInfo runningInfo, ShellExecutor.Result result)
        {
            string arg = startInfo.Arguments.Length > 0 ? " " + startInfo.Arguments : string.Empty;
            string command = "\"" + startInfo.FileName + "\"" + arg;

            // The command is failed to complete in terms of unexpected return value or exception is thrown, compared to that is failed to start before.
            if (result != default)
                return $"Failure code {result.ReturnCode} returned from [{command}].'";
            if (runningInfo != null)
                return "Failed to complete command[" + command + "].";

            return "Failed to start command[" + command + "].";
        }
    }
}
