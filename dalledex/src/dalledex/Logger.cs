/*
 * Writes formatted messages to the console on every call, and also appends them to one timestamped
 * text file in a log folder beside the executable when the log level allows. The file path is
 * chosen once, in the static constructor.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ServiceProcess;

namespace dalledex
{
    static class Logger
    {
        static string LogFile()
        {
            if (DeviceManagerService.Settings.LogLevel <= 0)
                return null;
            try
            {
                Directory.CreateDirectory(logDir);
            }
            catch (Exception) {
                return null;
            }
        
            return logDir + "\\log-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt";
        }

        public static void WriteEntry(String s, params object[] args)
        {
          WriteEntry(0, s, args);
        }

        public static void WriteEntry(int level, String s, params object[] args)
        {
            // Only entries below LogLevel reach the file: with LogLevel 1, only level-0 entries,
            // such as those from the shorter overload, are written.
            if (logFile != null &&
                level < DeviceManagerService.Settings.LogLevel)
            lock (logFile)
            {
                using (StreamWriter writer = new StreamWriter(logFile, true))
                    writer.WriteLine(s, args);
            }

            Console.WriteLine(s, args);
        }

        static readonly string logDir;
        static readonly string logFile;

        static Logger()
        {
            // This is assigned before LogFile runs, because LogFile reads it.
            logDir = Directory.GetParent(Application.ExecutablePath) + "\\log";
            logFile = LogFile();
        }
    }
}
