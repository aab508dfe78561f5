using System;
using System.IO;

namespace EvveVel.LoggerService
{
    /// <summary>
    /// Writes one line per entry to the TextWriter it is given. Calls come from several threads at
    /// once, so each line is written under a lock on that writer.
    /// </summary>
    public class ApplicationLog
    {
        #region private members

        private readonly TextWriter writer;

        #endregion private members

        #region constructor

        public ApplicationLog(TextWriter output)
        {
            writer = output;
        }

        #endregion constructor

        #region public method

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message, Exception ex = null)
        {
            Write("ERROR", ex == null ? message : message + " " + ex.Message);
        }

        #endregion public method

        #region private methods

        private void Write(string level, string message)
        {
            lock (writer)
            {
                writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + message);
            }
        }

        #endregion private methods
    }
}
