using System;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// Writes one line a call on standard error: time, level, class.method and message.
    /// </summary>
    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        private Logger()
        {
        }

        public void Info(string className, string methodName, string format, params object[] args)
        {
            Write("INFO", className, methodName, format, args);
        }

        public void Warn(string className, string methodName, string format, params object[] args)
        {
            Write("WARN", className, methodName, format, args);
        }

        public void Error(string className, string methodName, string format, params object[] args)
        {
            Write("ERROR", className, methodName, format, args);
        }

        private static void Write(string level, string className, string methodName, string format, object[] args)
        {
            // Messages without arguments are written as they are, so braces in names or JSON stay.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + className + "." + methodName + ": " + message);
        }
    }
}
