/*
 * Runs one child process, echoing each line it writes to standard output or standard error both to
 * the console and to a log file, and returns its exit code. The console shows a coloured header
 * and start and end markers around the child's output, which itself appears in default colours.
 * Both output streams feed the same writer, so writes go through one locked path.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace RunLogged
{
    public class Runner
    {
        public static int Execute(string toRunExecutable_p, string toRunArguments_p, FileInfo logFileInfo_p) 
        {
            const int BAD_RETURN_CODE = 254;

            int returnCode = BAD_RETURN_CODE;

            // CreateText creates or overwrites the log, so each run starts with an empty file;
            // AutoFlush below makes each line reach the file as it is written.
            using (StreamWriter logStream = logFileInfo_p.CreateText())
            using (Process process = new Process())
            {
                logStream.AutoFlush = true;

                string beginOutputBlock = "!!~~~~~~~~~~~~~~~~~~~~~~~~ ShellExecute Output Start  ~~~~~~~~~~~~~~~~~~~~~~~~!!";
                string endOutputBlock =   "!!~~~~~~~~~~~~~~~~~~~~~~~~ ShellExecute Output End    ~~~~~~~~~~~~~~~~~~~~~~~~!!";
                
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine(string.Format("!--- RunLogged.exe Start........: {0} -------------------------!", DateTime.Now));
                Console.WriteLine(string.Format("Executable......................: {0}", toRunExecutable_p));
                Console.WriteLine(string.Format("LogTo File......................: {0}", logFileInfo_p.FullName));
                Console.ForegroundColor = ConsoleColor.White;
                Console.BackgroundColor = ConsoleColor.DarkMagenta;
                Console.WriteLine(beginOutputBlock);
                
                // UseShellExecute must be false for redirection to be allowed; the argument string
                // is passed through as one piece.
                ProcessStartInfo processStartInfo = new ProcessStartInfo(toRunExecutable_p, toRunArguments_p);
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;

                process.StartInfo = processStartInfo;
                // Handlers are attached before Start and the asynchronous reads so that no early
                // line is lost.
                process.OutputDataReceived += new DataReceivedEventHandler((object s, DataReceivedEventArgs e) =>
                {
                    OutputStreamBuffer(e.Data, logStream);
                });

                process.ErrorDataReceived += new DataReceivedEventHandler((object s, DataReceivedEventArgs e) =>
                {
                    OutputStreamBuffer(e.Data, logStream);
                });

                process.EnableRaisingEvents = true;
                // Colours are reset before the child starts so its echoed lines print in the
                // console's defaults.
                Console.ResetColor();

                process.Start();

                // These reads can only begin after Start; each completed line then raises its
                // event on a thread-pool thread.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // WaitForExit without a timeout also waits until the redirected streams reach end
                // of file, so the end marker follows the last echoed line.
                process.WaitForExit();

                returnCode = process.ExitCode;

                Console.ForegroundColor = ConsoleColor.White;
                Console.BackgroundColor = ConsoleColor.DarkMagenta;
                Console.WriteLine(endOutputBlock);

                Console.ResetColor();
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine(string.Format("!--- RunLogged.exe End..........: {0} process output: please see textlines between 'ShellExecute Output Start-End' ---!", DateTime.Now));
                Console.ResetColor();

                logStream.Close();
            }

            return returnCode;
        }
        
        /// <summary>
        /// Called concurrently from the stdout and stderr handlers; the lock on the writer keeps a
        /// console line and its log line together and stops the two streams interleaving. Null
        /// marks end of stream and is dropped, as are empty lines.
        /// </summary>
        private static void OutputStreamBuffer(string newOutput, StreamWriter fileStream)
        {
            if (!string.IsNullOrEmpty(newOutput))
            {
                lock (fileStream)
                {
                    Console.WriteLine(newOutput);
                    fileStream.WriteLine(newOutput);
                }
            }
        }
    }
}
