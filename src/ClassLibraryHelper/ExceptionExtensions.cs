using System;
using System.Diagnostics;
using System.IO;

namespace ClassLibraryHelper
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Writes the exception to Debug and appends it, with the time, to log.txt in the
        /// application's folder.
        /// </summary>
        public static void LogToDebugAndFile(this Exception ex)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{ex}{Environment.NewLine}";
            Debug.WriteLine(line);
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "log.txt"), line);
        }
    }
}
