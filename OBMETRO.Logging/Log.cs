/*
 * Writes log messages either to the Windows Application event log or to a daily text file, tagging
 * each with a Level. Both paths name their destination after the running application, resolved by
 * CallingAssemblyName: it is the event source and also the sub-folder under LogFolder. The
 * exception overloads append the exception's message and stack trace, then go through the plain
 * overloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;

namespace OBMETRO.Logging
{
    public static class Log
    {
        #region Event log

        /// <summary>
        /// Casts of Level values outside the three named members fall back to Information.
        /// </summary>
        private static EventLogEntryType GetEventLogEntryTypeFromLevel(Level level)
        {
            switch (level)
            {
                case Level.Information:
                    return EventLogEntryType.Information;
                case Level.Warning:
                    return EventLogEntryType.Warning;
                case Level.Error:
                    return EventLogEntryType.Error;
                default:
                    return EventLogEntryType.Information;
            }
        }

        /// <summary>
        /// Get the name of the calling assembly.
        /// </summary>
        private static string CallingAssemblyName
        {
            // Prefers the entry assembly's full display name; in a web request, where there is no
            // entry assembly, it uses the application class's namespace; otherwise it uses the
            // domain's friendly name.
            get
            {
                string result = string.Empty;
                if (Assembly.GetEntryAssembly() != null)
                {
                    result = Assembly.GetEntryAssembly().FullName;
                }
                else if (HttpContext.Current != null &&
                    HttpContext.Current.ApplicationInstance != null)
                {
                    Type type = HttpContext.Current.ApplicationInstance.GetType();

                    // Classes in the "ASP" namespace are generated over the application class, so
                    // the loop climbs base types until it reaches a namespace of the application's
                    // own.
                    while (type != null && type.Namespace == "ASP")
                    {
                        type = type.BaseType;
                    }

                    result = type.Namespace;
                }
                else
                {
                    result = AppDomain.CurrentDomain.FriendlyName;
                }
                return result;
            }
        }

        /// <summary>
        /// Each call returns a new EventLog bound to the Application log, with the source
        /// re-resolved from CallingAssemblyName.
        /// </summary>
        private static EventLog GetEventLog()
        {
            EventLog log = new EventLog();
            log.Log = "Application";
            log.Source = CallingAssemblyName;
            return log;
        }

        /// <summary>
        /// The source has to be registered before writing to it, and registering a new source
        /// usually needs administrative rights.
        /// </summary>
        public static void InitialiseEventLog()
        {
            if (!EventLog.SourceExists(GetEventLog().Source))
            {
                EventLog.CreateEventSource(GetEventLog().Source, GetEventLog().Log);
            }
        }

        public static void ToEventLog(string message)
        {
            Log.ToEventLog(message, Level.Information);
        }

        public static void ToEventLog(string message, Level level)
        {
            // Disposing the EventLog after each entry means no handle is held between calls.
            using (EventLog log = GetEventLog())
            {
                log.WriteEntry(message, Log.GetEventLogEntryTypeFromLevel(level));
            }
        }

        public static void ToEventLog(string message, Level level, Exception ex)
        {
            // A null ex throws NullReferenceException here, before anything is written.
            message += string.Format("\r\n\r\nMessage:\r\n{0} \r\n\r\nStack Trace:\r\n{1}", ex.Message, ex.StackTrace);
            Log.ToEventLog(message, level);
        }


        #endregion

        #region File

        /// <summary>
        /// Files go to LogFolder\&lt;application name&gt;\yyyyMMdd.log.
        /// </summary>
        private static string LogFolder = @"C:\Logs";

        // Serialises the writers of this process, which open the day's file unshared.
        private static readonly object FileLock = new object();

        public static void ToFile(string message)
        {
            ToFile(message, Level.Information);
        }

        public static void ToFile(string message, Level level)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(level.ToString());
            // The time is UTC, so an entry from just before local midnight can carry the next or
            // previous date.
            builder.AppendLine(System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            builder.AppendLine(message);
            builder.AppendLine();
            builder.AppendLine();
            OutToFile(builder.ToString());
        }

        public static void ToFile(string message, Level level, Exception ex)
        {
            message += string.Format("\r\n\r\nMessage:\r\n{0} \r\n\r\nStack Trace:\r\n{1}", ex.Message, ex.StackTrace);
            ToFile(message, level);
        }

        private static void OutToFile(string message)
        {
            DirectoryInfo dir = new DirectoryInfo(Path.Combine(LogFolder, Log.CallingAssemblyName));
            // The file name uses the UTC date, so a new file starts at UTC midnight, not local
            // midnight.
            FileInfo file = new FileInfo(Path.Combine(dir.FullName, System.DateTime.UtcNow.ToString("yyyyMMdd") + ".log"));

            if (!Directory.Exists(dir.FullName))
            {
                Directory.CreateDirectory(dir.FullName);
            }

            // The lock only orders writers inside this process; other processes sharing the file
            // are not covered by it.
            lock (FileLock)
            {
                StreamWriter writer = null;
                if (File.Exists(file.FullName))
                {
                    writer = File.AppendText(file.FullName);
                }
                else
                {
                    writer = File.CreateText(file.FullName);
                }

                try
                {
                    writer.WriteLine(message);
                    writer.Flush();
                }
                finally
                {
                    writer.Close();
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Any value outside these three is written to the event log as Information.
    /// </summary>
    public enum Level
    {
        Information,
        Warning,
        Error
    }
}
