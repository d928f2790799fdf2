/*
 * Starts the command named by the first argument through the shell, rebuilding the remaining
 * arguments into one command line that splits back into the same words. A missing argument or a
 * failed start is shown in a message box and returns exit code 1 or 2; a started command returns
 * 0.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Elevate
{
    internal class Program
    {
        private const int ReturnCodeSuccess = 0;
        private const int ReturnCodeInvalidArgument = 1;
        private const int ReturnCodeFailedToStart = 2;

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                MessageBox.Show("Argument missing: shell command to execute", "Application error");
                return ReturnCodeInvalidArgument;
            }

            var command = args[0];
            var commandArgs = string.Empty;

            for (var i = 1; i < args.Length; i++)
            {
                // Joins the arguments with single spaces, quoting each one that needs it, so "a b"
                // arrives as one word; e.g. args x, y give "x y".
                if (i > 1)
                {
                    commandArgs += " ";
                }

                commandArgs += QuoteArgument(args[i]);
            }

            try
            {
                var process = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = command,
                    Arguments = commandArgs
                };

                Process.Start(process);

                // Success means only that the start call returned; the child's exit code is never
                // awaited.
                return ReturnCodeSuccess;
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format("Failed to execute command [{0}]. Error: {1}", command, e.Message), "Application error");
                return ReturnCodeFailedToStart;
            }
        }

        /// <summary>
        /// Quotes by the Windows command-line rules: backslashes are literal unless a quote follows
        /// them, so only runs before a quote or before the closing quote are doubled.
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            // An empty argument is still quoted, as "", so that it keeps its place among the
            // arguments.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }

            var quoted = new System.Text.StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Before a quote, the backslash run is doubled plus one so the quote is escaped;
                // e.g. a\"b becomes "a\\\"b".
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(c);
            }

            // Trailing backslashes are doubled so that they do not escape the closing quote; e.g.
            // my dir\ becomes "my dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }
}
