using System;
using System.Diagnostics;

namespace OtgCommon.Exceptions
{
    /// <summary>
    /// An external program that ended with a failure; the message carries its exit code and
    /// standard error.
    /// </summary>
    public class ExecutableError : Exception
    {
        public ExecutableError(string message, Process process, string standardError)
            : base($"{message} Exit code {process.ExitCode}: {standardError}")
        {
        }
    }
}
