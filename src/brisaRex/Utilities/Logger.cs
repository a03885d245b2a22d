/*
 * Base for log writers: derived classes implement Log and use FormatLog to build one line of
 * timestamp, process ID, level and message separated by vertical bars, such as "<time> | 4312 |
 * INFO   | Started".
 */
using System;
using System.Diagnostics;

namespace brisaRex.Utilities
{
    public enum LogType
    {
        ERROR   = 0,
        WARNING = 10,
        INFO    = 20,
        FILEINFO = 30,
        DEBUG    = 40
    }

    public abstract class Logger
    {
        /// <summary>
        /// Captured once in the constructor, so every line from one instance carries the same ID.
        /// </summary>
        private int ProcessID { get; set; }

        protected Logger()
        {
            ProcessID = Process.GetCurrentProcess().Id;
        }

        public abstract void Log(LogType type, Object msg);

        protected string FormatLog(Object msg, LogType type)
        {
            return String.Format("{0} | {1} | {2} | {3}",
                TimeStamp(), ProcessID, GetTypeName(type), msg);
        }

        protected String GetTypeName(LogType level)
        {
            // Each known level is padded to eight characters so the columns line up; a value
            // outside the enum gives UNKNOWN.
            switch (level)
            {
                case LogType.ERROR:
                    return " ERROR  ";
                case LogType.WARNING:
                    return "WARNING ";
                case LogType.INFO:
                    return "  INFO  ";
                case LogType.FILEINFO:
                    return "FILEINFO";
                case LogType.DEBUG:
                    return " DEBUG  ";
            }
            return "UNKNOWN";
        }

        protected String TimeStamp()
        {
            // Quoted separators keep the output independent of culture-specific date and time
            // separators; ffff gives ten-thousandths of a second, in local time.
            return DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ffff");
        }

    }

}
