using System;

namespace Encore.Logger
{
    /// <summary>
    /// Writes one line an entry to standard error: level, type name, message and exception message.
    /// </summary>
    public static class Log
    {
        public static void LogDebug(string message, Type type)
        {
            Write("DEBUG", message, null, type);
        }

        public static void LogWarn(string message, Type type)
        {
            Write("WARN", message, null, type);
        }

        public static void LogWarn(string message, System.Exception exception, Type type)
        {
            Write("WARN", message, exception, type);
        }

        public static void LogError(string message, System.Exception exception, Type type)
        {
            Write("ERROR", message, exception, type);
        }

        private static void Write(string level, string message, System.Exception exception, Type type)
        {
            string text = String.Format("{0} {1}: {2}", level, type.Name, message);
            if (exception != null)
            {
                text += " - " + exception.Message;
            }
            Console.Error.WriteLine(text.Replace("\n", " "));
        }
    }
}
