using System;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// Writes the library's messages to the standard error stream, which the management shell shows
    /// and the web host keeps in its log.
    /// </summary>
    public static class Logger
    {
        public static void log(string message)
        {
            write("INFO", message);
        }

        public static void debug(string message)
        {
            write("DEBUG", message);
        }

        public static void error(string message)
        {
            write("ERROR", message);
        }

        public static void error(string message, Exception e)
        {
            write("ERROR", message + " " + e);
        }

        private static void write(string level, string message)
        {
            Console.Error.WriteLine("{0:s} Grasp {1}: {2}", DateTime.Now, level, message);
        }
    }
}
