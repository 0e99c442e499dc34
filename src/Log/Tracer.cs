using System;

namespace Elravan.Log
{
    /// <summary>
    /// Writes each line to the console with its tag; warnings and errors are marked as such.
    /// </summary>
    public static class Tracer
    {
        public static void Log(object message, TagType tag)
        {
            Write("", message, tag);
        }

        public static void LogWarning(object message, TagType tag)
        {
            Write("WARNING ", message, tag);
        }

        public static void LogError(object message, TagType tag)
        {
            Write("ERROR ", message, tag);
        }

        public static void LogException(Exception exception, TagType tag)
        {
            Write("EXCEPTION ", exception, tag);
        }

        private static void Write(string level, object message, TagType tag)
        {
            Console.WriteLine("{0}[{1}] {2}", level, tag, message);
        }
    }
}
