/*
 * Appends timestamped, level-tagged lines to one log file. InitLog must run first to set the path,
 * defaulting to a folder under the temp directory. Info and Error both go through Write, which
 * formats the message, adds time, process id and level, and appends it under a lock.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    public static class Logger
    {
        private static readonly object sLock = new object();
        private static string sLogFile;

        public static void InitLog(string name, string dir)
        {
            if (dir == null)
            {
                dir = Path.Combine(Path.GetTempPath(), "BrilaLix");
            }
            Directory.CreateDirectory(dir);
            sLogFile = Path.Combine(dir, name + ".log");
        }

        public static void Info(string fmt, params object[] args)
        {
            Write("INFO", fmt, args);
        }

        public static void Error(string fmt, params object[] args)
        {
            Write("ERROR", fmt, args);
        }

        private static void Write(string level, string fmt, object[] args)
        {
            // With no arguments the text is used as is, so braces in a plain message are not
            // parsed as format placeholders.
            string text = args.Length == 0 ? fmt : String.Format(fmt, args);
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}{4}",
                DateTime.Now, Process.GetCurrentProcess().Id, level, text, Environment.NewLine);
            lock (sLock)
            {
                File.AppendAllText(sLogFile, line);
            }
        }
    }
}
