/*
 * Static logger shared by the whole program. The static constructor loads the settings, resolves
 * the log path, trims an oversized log and writes every setting's default value. Log adds a
 * timestamp to a message and writes it to the console when running interactively and to the log
 * file when that is enabled, holding one lock for both. File output goes through a buffered
 * StreamWriter: FlushLog pushes it to disk and Close disposes it. Errors inside the logger are
 * reported to the Windows event log.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace LockyMonitor
{
    public class Logger
    {
        /// <summary>
        /// Serializes all use of writer across threads, such as the mail thread and file watcher
        /// events.
        /// </summary>
        static readonly object locker = new object();

        static string logFile;
        static bool doConsoleWriteln;
        static bool doLogToFile;
        static int maxLogfileSizeToTrimMB;
        /// <summary>
        /// Opened in one of two places: the LogfileName setter opens it when the file is new, and
        /// WriteOneLine opens it on the first write otherwise.
        /// </summary>
        static StreamWriter writer = null;

        static Logger()
        {
            // Runs before the first member of Logger is used, so the first Log call anywhere loads
            // the settings and prepares the file.
            Initialize();
        }

        private static void WriteToLog(string logMessage, string logFilePath)
        {
            // Only null or "" is skipped; Log(" ") still writes a line with a timestamp.
            if (!String.IsNullOrEmpty(logMessage))
            {
                lock (locker)
                {
                    if (doConsoleWriteln)
                        Console.Write(DateTime.Now.ToString("MM/dd/yy HH:mm:ss") + " : " + logMessage + Environment.NewLine);

                    if (doLogToFile)
                        WriteOneLine(DateTime.Now.ToString("MM/dd/yy HH:mm:ss") + " : " + logMessage + Environment.NewLine, logFilePath);
                }
            }
        }

        private static void WriteOneLine(string logMessage, string logFilePath)
        {
            // Append creates the file if it is missing. FileShare.ReadWrite lets other processes
            // read and write the log while it is open.
            if (writer == null)
                writer = new StreamWriter(File.Open(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            try
            {
                writer.Write(logMessage);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("LockyMonitor", "Error write to log : " + logFilePath + "\r\n Exception : " + e.ToString());
                // we where not able to write to the logfile, so stop writing to it
                if (writer != null)
                    writer.Dispose();
            }
        }

        /// <summary>
        /// Order matters: LogfileName must resolve logFile before the trim check and the first Log
        /// call use it.
        /// </summary>
        private static void Initialize()
        {
            DoLogToFile = Properties.Settings.Default.DoLogToFile;
            MaxLogfileSizeToTrimMB = Properties.Settings.Default.MaxLogfileSizeToTrimMB;
            LogfileName = Properties.Settings.Default.LogFileName;
            DoConsoleWriteln = Environment.UserInteractive;

            // trim the logfile to about 66% of the normal size
            if (File.Exists(logFile) && new FileInfo(logFile).Length > maxLogfileSizeToTrimMB * 1024 * 1024)
            {
                string source = File.ReadAllText(logFile);
                // Example: with a setting of 10, a file larger than 10,485,760 bytes is trimmed.
                // If it holds 3,000,000 characters, the cut starts at 990,000 and moves on to the
                // next '\n', and only the text after that newline is kept. If no newline follows,
                // IndexOf returns -1, so Substring(0) keeps the whole text.
                int bufferSize = (int)((float)source.Length * 0.33);

                // don't cut in the middle of words, move the pointer forward to the next new line
                bufferSize = source.IndexOf('\n', bufferSize);
                string target = source.Substring(bufferSize + 1);
                File.WriteAllText(logFile, target);
            }
            Log("logfile: " + logFile);
            // Logs each setting's DefaultValue, not the value in effect. The mail password is
            // replaced by asterisks.
            foreach (System.Configuration.SettingsProperty currentProperty in Properties.Settings.Default.Properties)
            {
                Log(String.Format("PropName = {0} \t Default Value = {1}", currentProperty.Name,
                    currentProperty.Name == "MailPassword" ? "****" : currentProperty.DefaultValue));
            }
            // Pushes the startup lines to disk at once instead of leaving them in the writer's
            // buffer.
            FlushLog();
        }

        /// <summary>
        /// Empty gives LockyMonitor.loc next to the executable. A bare file name such as "log.txt",
        /// for which GetDirectoryName returns "", is put next to the executable. Any value that
        /// includes a folder is used as it is.
        /// </summary>
        private static string LogfileName
        {
            get
            {
                return logFile;
            }
            set
            {
                logFile = value;
                if (String.IsNullOrEmpty(logFile) || String.IsNullOrEmpty(Path.GetDirectoryName(logFile)))
                {
                    // No path info assumed to be in the same folder as executable
                    if (String.IsNullOrEmpty(logFile))
                    {
                        logFile = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\LockyMonitor.loc";
                    }
                    else  // only a file name, put it beside the executable
                    {
                        logFile = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + logFile;
                    }
                }
                // Records the resolved path in the Windows event log under the source
                // "LockyMonitor logfile".
                EventLog.WriteEntry("LockyMonitor logfile", logFile, EventLogEntryType.Information);

                if (!File.Exists(logFile))
                {
                    writer = new StreamWriter(File.Open(logFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite));
                }
            }

        }

        private static bool DoConsoleWriteln
        {
            get
            {
                return doConsoleWriteln;
            }
            set
            {
                doConsoleWriteln = value;
            }
        }

        private static bool DoLogToFile
        {
            get
            {
                return doLogToFile;
            }
            set
            {
                doLogToFile = value;
            }
        }

        private static int MaxLogfileSizeToTrimMB
        {
            set
            {
                maxLogfileSizeToTrimMB = value;
            }
        }

        /// <summary>
        /// Any failure while writing is reported on the console and in the event log instead of
        /// being passed to the caller.
        /// </summary>
        public static void Log(string logMessage)
        {
            try
            {
                WriteToLog(logMessage, logFile);
            }
            catch (Exception e)
            {
                Console.WriteLine("error write to log : " + e.Message);
                EventLog.WriteEntry("LockyMonitor", "error write to log : " + "\r\n Exception : " + e.Message);
            }
        }

        /// <summary>
        /// If flushing fails, the writer reference is dropped, so the next WriteOneLine opens the
        /// file again.
        /// </summary>
        public static void FlushLog()
        {
            lock (locker)
            {
                if (writer != null)
                {
                    try
                    {
                        writer.Flush();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error flush log : " + e.Message);
                        EventLog.WriteEntry("LockyMonitor", "error flush log : " + "\r\n Exception : " + e.ToString());
                        if (writer != null)
                            writer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Logs its own closing line first and then disposes the writer. FlushLog takes locker
        /// again, which is allowed because C# locks are reentrant on the same thread. A later Log
        /// call reopens the file through WriteOneLine.
        /// </summary>
        public static void Close()
        {
            Log("closing logfile : " + logFile);
            lock (locker)
            {
                if (writer != null)
                {
                    FlushLog();
                    writer.Dispose();
                    writer = null;
                }
            }
        }
    }
}
