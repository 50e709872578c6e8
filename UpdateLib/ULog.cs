/*
 * Appends timestamped lines to a named file in the logs folder, and optionally to the console. It
 * keeps a running line count so the file can be cut back to its last REBUILD_SIZE lines whenever
 * the count passes MAX_LINES. The constructor seeds the count from the existing file and trims at
 * once. Each log call then opens, appends and closes the file, updates the count and calls
 * checkLogSize. Failures inside log are swallowed and reported only through its false return.
 */
using System;
using System.IO;
using System.Linq;

namespace UpdateLib
{
    public class ULog
    {
        /// <summary>
        /// These fields are public, but the trim run by the constructor always uses these defaults.
        /// </summary>
        public int MAX_LINES = 200; //Max lines
        public int REBUILD_SIZE = 80;//Keep this number of lines on purge
        public bool DISABLED = false; //Do not write to log files
        /// <summary>
        /// An estimate kept in memory; the file is not re-counted after construction.
        /// </summary>
        private int line_count = 0;
        private string path = "";
        private string logname = "";
        private string logfilepath = "";

        StreamWriter log_file = null;

        public bool SHOW_IN_CONSOLE = true; //Show messages in console aswell (appart from file)
        
        public ULog(string _logname)
        {
            logname = _logname;
            path = Folders.getLogFolder();
            
            logfilepath = path + logname;

            try
            {
                //Count lines at startup (and if errors)

                if (System.IO.File.Exists(logfilepath))
                {
                    string[] lines = System.IO.File.ReadAllLines(logfilepath);
                    line_count = lines.Length;
                    checkLogSize(lines);
                } 
            }
            catch (Exception ex)
            {
                // A read failure is written through log into the same file.
                log(UlogType.ERROR, "Error reading log file: " + ex.Message);
            }
        }

        //Gets path to log file
        public string getFilePath()
        {
            return logfilepath;
        }

        //Makes log file smaller when lenghty
        public void checkLogSize(string[] lines = null)
        {
            // Keeps only the last REBUILD_SIZE lines, by overwriting the file with a truncating
            // StreamWriter. For example, 201 lines start the loop at index 121 and write 80 lines,
            // then the count is reset to 80.
            StreamWriter tmpfile = null;
            try
            {
                if (line_count > MAX_LINES)
                {

                    if (lines == null)
                    {
                        lines = System.IO.File.ReadAllLines(logfilepath);
                    }
                    tmpfile = new System.IO.StreamWriter(logfilepath);

                    for (int i = (lines.Length - REBUILD_SIZE); i < lines.Length; i++)
                    {
                        tmpfile.WriteLine(lines[i]);
                    }

                    line_count = REBUILD_SIZE;
                }
            }
            catch (Exception ex)
            {
                log(UlogType.ERROR, "Error cleaning log file - Current Line Count: " + line_count + ". Reason: " + ex.Message);
            }
            finally
            {
                
                // Closing here also flushes the rewritten lines.
                if(tmpfile!=null)
                    tmpfile.Close();
                
            }
        }

        //Show text in a console and log to file
        public bool log(UlogType type, string msg)
        {
            // Nothing is written or counted while disabled.
            if (DISABLED)
                return false;

            try
            {
                // The file is opened per call, so it is not held open between messages.
                log_file = File.AppendText(logfilepath);

                log_file.WriteLine("{0} | {1} | {2}", DateTime.Now.ToString(), Enum.GetName(typeof(UlogType), type), msg);

                log_file.Close();

                if (SHOW_IN_CONSOLE)
                {
                    Console.WriteLine("{0} | {1} | {2}", DateTime.Now.ToString(), Enum.GetName(typeof(UlogType), type), msg);
                }

                line_count++;

                // A multi-line message adds its extra lines: a message counted as 3 lines raises
                // the count by 3 in total.
                line_count += Utils.CountLinesInString(msg) - 1;

                checkLogSize();

                return true;
            }
            catch
            {
                // Closes the writer if the failure happened after it was opened.
                if (log_file != null)
                    log_file.Close();
                   //too bad, no log
                return false;
            }
        }

    }
}
