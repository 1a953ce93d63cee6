// Stand-in for the maker's Logger library: each line goes to standard error.
using System;

namespace Logger
{
    public class LoggerClient
    {
        public static readonly LoggerClient Log = new LoggerClient();

        public void LogInformation(object source, params string[] lines)
        {
            Write("INFO", source, lines);
        }

        public void LogWarning(object source, params string[] lines)
        {
            Write("WARN", source, lines);
        }

        public void LogError(object source, params string[] lines)
        {
            Write("ERROR", source, lines);
        }

        static void Write(string level, object source, string[] lines)
        {
            Console.Error.WriteLine(level + " " + source + ": " + string.Concat(lines));
        }
    }
}
