/*
 * Appends timestamped, category-tagged lines to a per-day log file under the local application
 * data folder and echoes each line to the console. The file name is fixed once in the static
 * constructor, so a process running past midnight keeps using the file named for its start day.
 */
using System;
using System.IO;

namespace CryptoApp.Services.Services
{
    /// <summary>
    /// Simple file logger for debugging
    /// </summary>
    public static class FileLogger
    {
        private static readonly object _lock = new();
        private static readonly string _logPath;

        static FileLogger()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logDir = Path.Combine(appData, "TaltelinGridTrading", "logs");
            Directory.CreateDirectory(logDir);
            _logPath = Path.Combine(logDir, $"talugrid_{DateTime.Now:yyyyMMdd}.log");
        }

        public static string LogPath => _logPath;

        public static void Log(string category, string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} [{category}] {message}";
            try
            {
                // Serializes appends from concurrent threads within this process.
                lock (_lock)
                {
                    File.AppendAllText(_logPath, line + Environment.NewLine);
                }
            }
            catch { }

            try { Console.WriteLine(line); } catch { } // Also to console if visible
        }
    }
}
