/*
 * Runs the built wrapper program through dotnet in a per-test temp folder and captures its exit
 * code, stdout and stderr. Each test passes a log path, then a command and its arguments, and
 * checks the exit code, the log file and the console text. xUnit builds a new instance for each
 * test, so every test gets its own folder, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RunLogged.Tests
{
    public class RunLoggedTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("runlogged-").FullName;

        public void Dispose()
        {
            // The recursive delete also removes any log files the tests wrote.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs the built program as its users do, in a fresh temp folder, with the arguments given
        /// one by one.
        /// </summary>
        private (int ExitCode, string Output, string Error) Run(params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet");
            // The DLL is loaded from the test output folder, so the program must be built
            // alongside the tests.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RunLogged.dll"));
            foreach (string argument in arguments)
            {
                // ArgumentList passes each item as its own argument, so a value like "a  b" keeps
                // its spaces without quoting.
                startInfo.ArgumentList.Add(argument);
            }
            startInfo.WorkingDirectory = folder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read before WaitForExit, so a full pipe cannot block the child
                // process.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                return (process.ExitCode, output.Result, error.Result);
            }
        }

        [Fact]
        public void RunsProgramShowsAndLogsItsLinesAndReturnsItsExitCode()
        {
            string log = Path.Combine(folder, "run log.txt");
            // Old text is written first; the later check finds only new lines, so the log must be
            // overwritten, not appended to.
            File.WriteAllText(log, "old text\n");

            var result = Run(log, "sh", "-c", "echo out; echo; echo err >&2; exit 3");

            Assert.Equal(3, result.ExitCode);
            string[] logged = File.ReadAllLines(log);
            // Sorting is needed because stdout and stderr lines can arrive in either order; the
            // blank echo line must not appear in the log.
            Array.Sort(logged, StringComparer.Ordinal);
            Assert.Equal(new[] { "err", "out" }, logged);
            string[] shown = result.Output.Split('\n');
            int start = Array.FindIndex(shown, line => line.Contains("ShellExecute Output Start"));
            int end = Array.FindIndex(shown, line => line.Contains("ShellExecute Output End"));
            Assert.True(start >= 0 && end > start, result.Output);
            string[] between = shown[(start + 1)..end];
            Assert.Contains("out", between);
            Assert.Contains("err", between);
        }

        [Fact]
        public void PassesArgumentsAsTyped()
        {
            string log = Path.Combine(folder, "log.txt");

            var result = Run(log, "echo", "a  b", "c");

            Assert.Equal(0, result.ExitCode);
            // echo joins its arguments with one space, so "a  b c" shows that "a  b" arrived
            // intact.
            Assert.Equal(new[] { "a  b c" }, File.ReadAllLines(log));
        }

        [Fact]
        public void SingleArgumentPrintsUsage()
        {
            var result = Run("log.txt");

            Assert.Equal(255, result.ExitCode);
            Assert.StartsWith("Usage: RunLogged.exe", result.Output);
        }

        [Fact]
        public void ErrorsPrintExceptionAndReturn255()
        {
            var missingProgram = Run("log.txt", "no-such-program-runlogged");
            Assert.Equal(255, missingProgram.ExitCode);
            Assert.StartsWith("Exception:", missingProgram.Error);

            // An empty log path must also fail with 255 and print the exception to stderr.
            var emptyLogPath = Run("", "echo");
            Assert.Equal(255, emptyLogPath.ExitCode);
            Assert.StartsWith("Exception:", emptyLogPath.Error);
        }
    }
}
