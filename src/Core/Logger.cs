/*
 * Writes timestamped, levelled lines to one log file. Initialize sets the path and truncates the
 * file to a header line, and until it runs every Write call returns without output. Each write
 * opens, appends and closes the file inside a lock, so calls from several threads do not
 * interleave lines.
 */
using System;
using System.IO;

namespace PatrolSuite.Core
{
    public static class Logger
    {
        private static readonly object Sync = new object();
        private static string _path;

        public static void Initialize(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, "==== Patrol Suite Log ====" + Environment.NewLine);
        }

        public static void Info(string message) => Write("INFO", message, null);
        public static void Warn(string message) => Write("WARN", message, null);
        public static void Error(string message, Exception ex) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            if (string.IsNullOrEmpty(_path))
                return;

            lock (Sync)
            {
                using (StreamWriter writer = File.AppendText(_path))
                {
                    writer.WriteLine("[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}", DateTime.Now, level, message);
                    // The exception goes on its own line after the message, written with its
                    // ToString text.
                    if (ex != null)
                        writer.WriteLine(ex);
                }
            }
        }
    }
}
