/*
 * One shared Logger, built at type load, writes each event as one line to standard output.
 */
using System;

namespace Torritix.Services.PHome.Log
{
    public class Logger
    {
        private static Logger ourInstance = new Logger();

        private Logger()
        {
        }

        public static Logger GetInstance()
        {
            return ourInstance;
        }

        public void LogEvent(string source, LogLevel level, string message)
        {
            // The level prints as its enum name, such as "Error".
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + source + ": " + message);
        }
    }
}
