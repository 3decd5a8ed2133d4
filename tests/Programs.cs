/*
 * Locates the repository root and each program's build folder from the test assembly's own folder.
 * It then starts a program there and returns its exit code with everything written to standard
 * output; standard error is not captured.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs the project's programs under mono from their own output folders, with stubs/ first on
    /// PATH.
    /// </summary>
    internal static class Programs
    {
        private static readonly string TestFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');

        /// <summary>
        /// The tests run from tests/bin/&lt;configuration&gt;/&lt;framework&gt;, so four levels up
        /// is the folder that holds the projects and stubs.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(TestFolder, "../../../.."));

        public static string Output(string project)
        {
            // The tests and the programs are built in the same configuration.
            string configuration = Path.GetFileName(Path.GetDirectoryName(TestFolder));
            return Path.Combine(Root, project, "bin", configuration, "net48");
        }

        public static (int ExitCode, string Output) Run(string exe, string arguments, Dictionary<string, string> environment = null)
        {
            var start = new ProcessStartInfo("mono", Path.GetFileName(exe) + " " + arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (var process = Process.Start(start))
            {
                // Closing input at once means a program that reads the console gets end of input
                // instead of waiting.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe can't stall the
                // child while the parent waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
