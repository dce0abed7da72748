using System;
using System.IO;

namespace Babbel.Services
{
    /// <summary> The program's log file. </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        /// <summary> Whether the serial frames are logged too. </summary>
        public static bool Detailed { get; set; }

        /// <summary> The file the lines are appended to. </summary>
        public static string FileName { get; set; }

        /// <summary> Appends a line to the log file. </summary>
        /// <param name="line"> The line. </param>
        public static void Write(string line)
        {
            // The lock keeps concurrent callers from writing to the file at the same time.
            lock (_lock)
            {
                // FileName must be set; the file is created if missing.
                File.AppendAllText(FileName, line + Environment.NewLine);
            }
        }
    }
}
