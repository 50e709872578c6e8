/*
 * Routes log messages to the debug output, a lazily created ULog file log and an in-memory list of
 * LogEntry objects. All of these are held in static state guarded by one Mutex. Callers read and
 * drain the in-memory list with getLog.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using UpdateLib;

namespace MelletraRequest {
    public class MelletraLog {
        private static List<LogEntry> m_Log = new List<LogEntry>();
        private static ULog m_FileLog = null;
        private static Mutex s_LogMutex = new Mutex();

        public MelletraLog() { }

        /// <summary>
        /// Creates the file log on the first call only. Every logging method calls this first, so
        /// m_FileLog is set before it is used.
        /// </summary>
        protected static void start() {
            s_LogMutex.WaitOne();
            try {
                if (m_FileLog == null) {
                    m_FileLog = new ULog(Folders.LOG_DOMOREQUEST);
                    m_FileLog.MAX_LINES = 10000;
                }
            } finally {
                s_LogMutex.ReleaseMutex();
            }
        }


        public static void LogInfo(string infoMessage) {
            start();
            System.Diagnostics.Debug.WriteLine(infoMessage);

            m_FileLog.log(UlogType.INFO, infoMessage);
        }

        public static void LogError(string errorMessage) {
            start();
            // The wrapped text goes to the debug output and the in-memory list, while the file log
            // gets the bare message.
            string message = "**** ERROR " + errorMessage + " ****";
            System.Diagnostics.Debug.WriteLine(message);
            m_FileLog.log(UlogType.ERROR, errorMessage);
            writeLog(message);
        }

        public static void writeLog(string message) {
            try {
                LogEntry entry = new LogEntry(message);
                s_LogMutex.WaitOne();
                m_Log.Add(entry);
            } finally {
                s_LogMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns a snapshot array and, by default, empties the list so each entry is handed out
        /// once.
        /// </summary>
        public static LogEntry[] getLog(bool clear = true) {
            LogEntry[] log = null;
            s_LogMutex.WaitOne();
            try {
                log = new LogEntry[m_Log.Count];
                m_Log.CopyTo(log);
                if (clear) {
                    m_Log.Clear();
                }
            } catch (Exception) {
            }
            s_LogMutex.ReleaseMutex();
            return log;
        }
    }
}
