using System;

namespace MelletraRequest
{
    // A line of the log handed to the servers in msg_log: {"date": ..., "msg": ...}
    public class LogEntry
    {
        public DateTime date;
        public string msg;

        public LogEntry(string message)
        {
            date = DateTime.Now;
            msg = message;
        }
    }
}
