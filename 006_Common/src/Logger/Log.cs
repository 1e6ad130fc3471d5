using System;
using System.IO;

namespace Logger
{
    /// <summary>
    /// Writes log lines ("time [severity] source: message") to standard error, or to the file named by FileName.
    /// </summary>
    public static class Log
    {
        static readonly object __Lock = new object();

        /// <summary>
        /// The file that log lines are appended to; null writes them to standard error.
        /// </summary>
        public static string FileName { get; set; }

        public static void WriteLine(string Source, LogSeverity Severity, string Message, params object[] Args)
        {
            string text = (Args == null || Args.Length == 0) ? Message : String.Format(Message, Args);
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, Severity, Source, text);

            lock (__Lock)
            {
                if (String.IsNullOrEmpty(FileName))
                    Console.Error.WriteLine(line);
                else
                    File.AppendAllText(FileName, line + Environment.NewLine);
            }
        }
    }
}
