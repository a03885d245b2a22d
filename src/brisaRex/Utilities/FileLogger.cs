using System;
using System.IO;

namespace brisaRex.Utilities
{
    public class FileLogger : Logger
    {
        private readonly string fileName;

        /// <summary>
        /// clear empties the file first; otherwise lines are appended to what is there.
        /// </summary>
        public FileLogger(string fileName, bool clear)
        {
            this.fileName = fileName;
            if (clear)
                File.WriteAllText(fileName, "");
        }

        public override void Log(LogType type, Object msg)
        {
            lock (this)
            {
                File.AppendAllText(fileName, FormatLog(msg, type) + Environment.NewLine);
            }
        }
    }
}
