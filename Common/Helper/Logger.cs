using System;

namespace Common.Helper
{
    /// <summary>
    /// Writes timestamped lines to the console. The code, where given, tells which part of the
    /// server wrote the line.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Error(Exception ex) => write("ERROR", ex.ToString(), null);

        public static void Error(Exception ex, int code) => write("ERROR", ex.ToString(), code);

        public static void Error(string message, int code) => write("ERROR", message, code);

        public static void Warning(string message) => write("WARNING", message, null);

        public static void Info(string message) => write("INFO", message, null);

        public static void Info(string message, int code) => write("INFO", message, code);

        private static void write(string level, string message, int? code)
        {
            lock (_lock)
            {
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level}{(code.HasValue ? " [" + code + "]" : "")} {message}");
            }
        }
    }
}
