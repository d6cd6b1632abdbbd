/*
 * Reads the raw process command line instead of the split args array, peels off the tool's own
 * path, then the log file path, then the executable token, and hands the untouched remainder to
 * Runner.Execute as the child's argument string. Quoted tokens may contain spaces, and the
 * remainder keeps its original quoting and spacing. Bad usage and any exception both give exit
 * code 255.
 */
using System;
using System.Text;
using System.IO;

namespace RunLogged
{
    class Program
    {
        #region static methods

        enum ParsePart
        {
            FirstArgument,
            RemainingArguments,
        }

        static int Main(string[] args)
        {
            // The split args serve only this count check: a log file and an executable must both
            // be given.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: RunLogged.exe \"Log.DPNE\" \"ProgramExe.DPNE\" [Arguments for ProgramExe]");
                return 255; // Bad input
            }

            try
            {
                string shellExecuteInputLogFile, shellExecuteInputExecutable;
                // The raw command line is used so the child's arguments pass on exactly as typed,
                // quotes included; the log file token must be taken before the executable token.
                string shellExecuteInputArguments = ParseFirstArgumentReturnRemainingArguments(GetCommandLineArguments(), out shellExecuteInputLogFile);
                shellExecuteInputArguments = ParseFirstArgumentReturnRemainingArguments(shellExecuteInputArguments, out shellExecuteInputExecutable);

                // Only the log path loses its surrounding quotes; the executable token is handed
                // over as parsed.
                FileInfo logFileInfo = new FileInfo(RemoveQuotes(shellExecuteInputLogFile));

                return Runner.Execute(shellExecuteInputExecutable, shellExecuteInputArguments, logFileInfo);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Exception: {0}", ex.Message);
                return 255; // Unexpected errors
            }
        }

        /// <summary>
        /// Splits off the first token, ended by a space unless it starts with a double quote, in
        /// which case it runs to the closing quote: for "C:\My Log.txt" app.exe -x the first
        /// argument is "C:\My Log.txt" with its quotes and the remainder is app.exe -x. An empty or
        /// all-space input throws at the charArray index.
        /// </summary>
        private static string ParseFirstArgumentReturnRemainingArguments(string arguments_p, out string firstArgument_pr)
        {
            char[] charArray = arguments_p.Trim().ToCharArray();

            StringBuilder builderFirstArgument = new StringBuilder();
            StringBuilder builderRemainingArguments = new StringBuilder();

            ParsePart parsePart = ParsePart.FirstArgument;

            // Quoting counts only when it starts the token; a quote met later in an unquoted token
            // is an ordinary character.
            bool bHasOpenQuote = (charArray[0] == '\"');

            foreach (char c in charArray)
            {
                if (parsePart == ParsePart.FirstArgument)
                {
                    // The opening quote falls through here because the builder is still empty, so
                    // it is appended like any other character below.
                    if ((builderFirstArgument.Length > 0) && (bHasOpenQuote))
                    {
                        if (c == '\"')
                        {
                            bHasOpenQuote = false;
                        }
                    }
                    else if (c == ' ')
                    {
                        parsePart = ParsePart.RemainingArguments;
                        // The splitting space belongs to neither part; later spaces stay in the
                        // remainder.
                        continue;
                    }

                    builderFirstArgument.Append(c); // we're still parsing in the first part
                }

                if (parsePart == ParsePart.RemainingArguments)
                {
                    builderRemainingArguments.Append(c);
                }
            }

            firstArgument_pr = builderFirstArgument.ToString().Trim();

            return builderRemainingArguments.ToString().Trim();
        }

        private static string RemoveQuotes(string from)
        {
            // Strips any number of leading and trailing double quotes, but not inner ones.
            return from.Trim(new char[] { '"'});
        }

        private static string GetCommandLineArguments()
        {
            string ownExecutable;

            return ParseFirstArgumentReturnRemainingArguments(Environment.CommandLine, out ownExecutable);
        }
        #endregion
    }
}
