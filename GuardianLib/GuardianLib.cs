/*
 * Keeps a set of programs running: the names listed one per line in a config file next to this
 * assembly, plus the update executable held in m_UpdateExe, are checked every ten seconds, and any
 * that is not found is started again. Run creates the config if absent, loads the list, opens a
 * log beside it, and watches the config so that edits reload the list. A mutex guards the shared
 * list between the watcher's handler and the loop. On Unix each program is launched through mono
 * and tracked in a name-to-Process map. On Windows programs are found by process name.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Reflection;
using System.Security;
using System.Security.Permissions;

namespace GuardianLib
{
    /// <summary>
    /// Polled once before each pass of Run's loop; returning false ends the loop after the current
    /// pass and its sleep.
    /// </summary>
    public delegate bool guardianCallBackKeepRunning();

    public class GuardianLib
    {

        /// <summary>
        /// Cached result of GetCurrentOS: "" until first computed, then "unix" or "win".
        /// </summary>
        protected static string OS = "";

        private static string CFG_FILE = "guardian.cfg";
        private static string LOG_FILE = "guardian.log";        

        /// <summary>
        /// Opened by Run before anything logs; log dereferences it, so calling log earlier throws.
        /// </summary>
        private static StreamWriter m_logFile = null;

        /// <summary>
        /// Full path of the config file, filled in at the start of Run; GuardianCfgCheck and
        /// updateProcesses rely on it being set first.
        /// </summary>
        private static string m_GuardianCfg = "";

        private static string m_UpdateExe = "MelletraUpdate.exe";

        /// <summary>
        /// Replaced as a whole list under s_processesMutex, never edited in place, so the loop sees
        /// either the old or the new list.
        /// </summary>
        private static List<string> s_processes = null;

        /// <summary>
        /// A Mutex is owned by a thread and re-entrant, so ZombiesMustDie can take it again while
        /// Run's loop already holds it; each WaitOne needs its own ReleaseMutex.
        /// </summary>
        private static Mutex s_processesMutex = new Mutex();

        /// <summary>
        /// Filled only on Unix and keyed by the executable's file name, e.g. "App.exe" for a config
        /// line "bin/App.exe".
        /// </summary>
        private static Dictionary<string, Process> s_dprocesses = new Dictionary<string,Process>();


        private static void log(string type, string msg)
        {            
            m_logFile.WriteLine("{0} | {1} | {2}", System.DateTime.Now.ToString(), type, msg);
            // Flushing after each line keeps the log on disk current even if the loop never ends
            // and Close is not reached.
            m_logFile.Flush();
        }


        /// <summary>
        /// When the config is missing, writes a new one holding just the update executable; the
        /// message is tagged as an error even when creation succeeds.
        /// </summary>
        private static void GuardianCfgCheck()
        {
            //exist guardian.cfg?
            if (!File.Exists(m_GuardianCfg))
            {
                try
                {
                    // Crea el guardian.cfg
                    using (StreamWriter sw = File.AppendText(m_GuardianCfg))
                    {
                        try
                        {
                            sw.WriteLine(m_UpdateExe);
                        }
                        catch
                        {
                        }
                    }
                    log("GUARDIAN ERROR", "File " + CFG_FILE + " not found. Created a new guardian file with execution of " + m_UpdateExe);
                }
                catch (Exception e)
                {
                    log("GUARDIAN ERROR", "File " + CFG_FILE + " could not be created: " + e.Message);
                }
            }
        }


        /// <summary>
        /// Serialises reloads with the loop; the finally releases the mutex even when the read
        /// throws, and the exception still reaches the caller.
        /// </summary>
        protected static void updateProcessesSecure()
        {
            s_processesMutex.WaitOne();
            try
            {
                s_processes = updateProcesses();
            }
            finally
            {
                s_processesMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Called by the file watcher on its own thread for Changed, Created and Renamed events on
        /// the config; a failed reload is logged and the previous list stays in use.
        /// </summary>
        protected static void onGuardianCfgUpdate(object source, FileSystemEventArgs e)
        {
            try
            {
                updateProcessesSecure();
            }
            catch (Exception ex)
            {
                log("ERROR", ex.Message); // the list read before stays
                return;
            }
            System.Console.WriteLine("Updated: " + CFG_FILE);
            System.Console.WriteLine("File: " + e.FullPath + " " + e.ChangeType);
        }

        /*
         * Description: Main loop of the Guardian!
         * Params: callback checks if should keep the loop running, if null it will keep for ever
         * Returns:
        */
        public static void Run(guardianCallBackKeepRunning callback = null)
        {
            // Set first because GuardianCfgCheck and updateProcesses both read this path.
            m_GuardianCfg = GetProcessPath() + Path.DirectorySeparatorChar + CFG_FILE;

            //Open logile
            m_logFile = File.AppendText(GetProcessPath() + Path.DirectorySeparatorChar + LOG_FILE);


            GuardianCfgCheck();

            //DomusUpdater exe de soporte de reinicio, y guardian.cfg para actualizaciones futuras
            updateProcessesSecure();

            //watch the guardian changes
            string path = GetProcessPath();
            // The watcher is registered after the first load, so edits made before this point are
            // covered by that load.
            FileSystemEventHandler cb = new FileSystemEventHandler(onGuardianCfgUpdate);
            FileSystemWatcher watcher = RegisterFileWatcher(path, cb, CFG_FILE);
            // With a null callback the loop never exits.
            while (callback == null || callback())
            {
                try
                {
                    // The list is held for the whole pass, so a reload from the watcher waits
                    // until every entry has been checked and restarted.
                    s_processesMutex.WaitOne();
                    foreach (string proc in s_processes)
                    {
                        if (!IsApplicationRunning(proc))
                        {
                            // Runs before each restart, so a pass with two stopped programs calls
                            // it twice.
                            ZombiesMustDie();
                            createProcess(proc);
                        }
                    }
                }
                catch (Exception e)
                {
                    log("ERROR", e.Message);
                    log("ERROR", e.StackTrace);
                }
                finally
                {
                    s_processesMutex.ReleaseMutex();
                }
                // Sleeping outside the mutex gives the watcher's reload a window between passes.
                Thread.Sleep(10000);
            }

            // RegisterFileWatcher yields null when the folder is missing or setup fails.
            if (watcher != null)
                watcher.Dispose();
            m_logFile.Close();
        }


        /// <summary>
        /// The StreamReader is built outside the try, so a missing file throws to the caller. Each
        /// line, including blank and repeated ones, becomes an entry; the update executable is
        /// appended when absent. A read error keeps the lines read so far and skips that append.
        /// </summary>
        private static List<string> updateProcesses()
        {
            List<string> ret = new List<string>();
            // carga los nombres de archivos para iniciar
            StreamReader sr = new StreamReader(m_GuardianCfg);
            string line;

            try
            {                
                while ((line = sr.ReadLine()) != null)
                {
                    ret.Add(line);
                }
                if (!ret.Contains(m_UpdateExe))
                {
                    ret.Add(m_UpdateExe);
                }

            }
            catch
            {
            }
            finally
            {
                sr.Close();
            }
            return ret;            
        }

        /// <summary>
        /// Paths are relative to the assembly's folder. On Unix the path is quoted as one argument
        /// to mono and the Process is recorded under its file name; on Windows it is started
        /// directly and not recorded. Any failure returns null with only the "Creating" line
        /// logged.
        /// </summary>
        private static Process createProcess(string ppath)
        {
            try
            {
                log("LOG", "Creating process: " + ppath);
                string runPath = GetProcessPath();
                string mypath = runPath + Path.DirectorySeparatorChar + ppath;

                if(IsUnix())
                {
                    Process p = startProcess("mono", "\"" + mypath + "\"", "MONO_ENABLE_SHM=1");
                    s_dprocesses[Path.GetFileName(mypath)] = p;
                    return p;
                }
                else
                {
                    return startProcess(mypath);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// penv has the form NAME=VALUE; it is set in the guardian's own environment, which the
        /// started child inherits. For "MONO_ENABLE_SHM=1" the split gives the name and "1"; text
        /// after a second '=' is dropped, and a string with no '=' is ignored by the empty catch.
        /// </summary>
        private static Process startProcess(string ppath, string pparams = "", string penv = "")
        {
            try
            {
                if (penv != "")
                {
                    string[] values = penv.Split('=');
                    System.Environment.SetEnvironmentVariable(values[0], values[1]);
                }
            }
            catch
            {
            }

            Process p = new Process();
            p.StartInfo.FileName = ppath;
            p.StartInfo.Arguments = pparams;
            p.Start();
            return p;            
        }

        private static string GetCurrentOS()
        {
            if (OS == "")
            {
                PlatformID p = Environment.OSVersion.Platform;
                // A third platform value, compared as a raw integer, also counts as unix.
                if ((p == PlatformID.Unix) || (p == PlatformID.MacOSX) || ((int)p == 128))
                { OS = "unix"; }
                else
                { OS = "win"; }                
            }
            return OS;
        }
        public static bool IsUnix()
        {
            return GetCurrentOS() == "unix";
        }
        public static string GetProcessPath()
        {
            // The folder of this library's file, which is where the config, the log and the
            // started programs are looked up.
            Assembly a = Assembly.GetExecutingAssembly();
            string fullPath = a.Location;
            return Path.GetDirectoryName(fullPath);
        }


        /// <summary>
        /// Returns the first mono process whose command-line arguments or loaded module file names
        /// end with processName, or null. Matching is by suffix, so "App.exe" also matches
        /// "MyApp.exe".
        /// </summary>
        protected static Process GetDeadMonoProcess(string processName)
        { 
            Process[] monop = GetMonoProcesses();            
            for (int i=0;i<monop.Length;i++)
            {
                try
                {
                    if (RunsExe(monop[i], processName))
                    {
                        return monop[i];
                    }
                    ProcessModuleCollection pmods = monop[i].Modules;
                    for (int x = 0; x < pmods.Count; x++)
                    {                    
                        if (pmods[x].FileName.EndsWith(processName))
                        {
                            return monop[i];
                        }                    
                    }
                }
                catch (IOException) //ended while looked at (its /proc entry is gone): it runs nothing
                {
                }
                catch (InvalidOperationException) //ended while looked at (its modules): it runs nothing
                {
                }
            }
            return null;
        }

        //s_dprocesses holds process added by us, check if any are missing and try to find them!
        //ugly for now, this might need some refactoring (trying to find the process by process name)
        protected static void RecoverLostProcesses()
        {
            //find lost processes
            List<string> mustReload = new List<string>() ;
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            foreach(KeyValuePair<string, Process> entry in s_dprocesses)
            {
                // A null entry or one without a handle is re-found by scanning; if the scan fails
                // the entry is dropped, so the next check treats the program as unknown.
                if(entry.Value == null || entry.Value.Handle == System.IntPtr.Zero)
                {
                    mustReload.Add(entry.Key);
                }                
            }
            foreach(string s in mustReload)
            {
                log("LOG", "The mono process " + s + " dissapeared!");
                log("LOG", "Trying to recover it");
                Process p = GetDeadMonoProcess(s);
                if(p != null)
                {
                    log("LOG", "Mono process recovered!");
                    s_dprocesses.Remove(s);
                    s_dprocesses[s] = p;
                }
                else
                {
                    s_dprocesses.Remove(s);
                    log("ERROR", "The mono process was not recovered!");
                }
            }

        }

        /*
         * Description: Checks if a process is running, windows or mono process indistinction
         * Params: guardian base will use the current os to make the required search!
         * Returns: process status.
         */
        public static bool IsApplicationRunning(string processName)
        {
            // On Unix a tracked entry is tested through TryToKillProcess: true means it had exited
            // and was removed, so a fresh scan decides; false means still alive. Returning
            // straight after that removal avoids continuing the enumeration of the changed map.
            // Untracked names are looked up by scan and adopted when found.
            if (IsUnix())
            {
                //try to recover lost processes
                RecoverLostProcesses();
                foreach (KeyValuePair<string, Process> entry in s_dprocesses)
                {
                    if (processName == entry.Key)
                    {
                        if (TryToKillProcess(entry.Value))
                        {
                            log("LOG", processName + " not running? ( TryToKillProcess ).");
                            bool ret = IsApplicationRunningOnMono(processName);
                            log("LOG", "Was really running? " + ret.ToString());
                            return ret;
                        }
                        else
                        {
                            return true; //the process is running
                        }
                    }
                }

                //started before this guardian, or lost by it
                Process running = GetDeadMonoProcess(processName);
                if (running != null)
                {
                    s_dprocesses[processName] = running;
                    return true;
                }

                log("LOG", processName + " not running.");
                return false;
            }
            else
            {
                return IsApplicationRunningOnWindows(processName);
            }
        }

        public static bool IsApplicationRunningOnWindows(string processName)
        {
            // Windows process names drop the extension, so "App.exe" is searched as "App".
            Process[] localByName = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
            return localByName.Length > 0;
        }

        public static bool IsApplicationRunningOnMono(string processName)
        {
            return GetDeadMonoProcess(processName) != null;
        }

        //a mono process names its exe among its arguments (an exe loaded into memory is no module of it)
        protected static bool RunsExe(Process p, string processName)
        {
            // /proc/<pid>/cmdline separates arguments with NUL characters. A process that has
            // exited has no entry, and the resulting IOException is caught by GetDeadMonoProcess.
            foreach (string arg in File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0'))
            {
                if (arg.EndsWith(processName))
                {
                    return true;
                }
            }
            return false;
        }

        protected static Process[] GetMonoProcesses()
        {
            Process[] monop = Process.GetProcesses();
            List<Process> ret = new List<Process>();
            foreach (Process p in monop)
            {
                try
                {
                    // Accepts the listed exact names or any name containing "mono-sgen"; a process
                    // that ends during the check throws and is skipped.
                    if ("mono" == p.ProcessName
          || "/usr/bin/mono" == p.ProcessName
          || "/usr/local/bin/mono" == p.ProcessName
          || p.ProcessName.Contains("mono-sgen"))
                    {
                        ret.Add(p);
                    }                
                }
                catch (InvalidOperationException) //ended since it was listed: it runs nothing
                {
                }
            }
            return ret.ToArray();
        }

        protected static string ProcessGetKeyFromValue(Process p)
        {
            foreach (KeyValuePair<string, Process> entry in s_dprocesses)
            {
                // Process does not overload ==, so this matches the same Process object, not the
                // same system process.
                if (entry.Value == p)
                {
                    return entry.Key;
                }                
            }
            return null;
        }
        protected static void RemoveProcessFromDictionary(Process p)
        {
            // Only the Unix path fills the map, so Windows has nothing to remove.
            if (IsUnix())
            {
                string k = ProcessGetKeyFromValue(p);
                if (k != null)
                {
                    s_dprocesses.Remove(k);
                }
            }
        }


        //trys to kill a process, returns true if the process was killed
        protected static bool TryToKillProcess(Process p)
        {
            try
            {                
                // Returns true only for a process that has already exited, removing it from the
                // map; a running process gets false. Any exception, such as one from querying the
                // process, also gives false.
                if (p.HasExited)
                {
                    p.WaitForExit(10);
                    if (!p.HasExited)
                    {
                        p.Kill();
                    }
                    RemoveProcessFromDictionary(p);
                    return true;
                }
                else
                { 
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        //Mata todos los procesos guardian a fuego
        public static void ZombiesMustDie()
        {

            try
            {
                // On Unix every mono process found on the system is passed in, not only ones this
                // guardian started.
                if (IsUnix())
                {
                    Process[] monop = GetMonoProcesses();
                    for (int i = 0; i < monop.Length; i++)
                    {
                        TryToKillProcess(monop[i]);
                    }
                }
                else
                {
                    // Re-entered from Run's loop on the same thread, which already owns the mutex.
                    s_processesMutex.WaitOne();
                    foreach (string proc in s_processes)
                    {
                        Process[] localByName = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(proc));
                        for (int i = 0; i < localByName.Length; i++)
                        {
                            TryToKillProcess(localByName[i]);
                        }
                    }
                    s_processesMutex.ReleaseMutex();
                }
            }
            catch
            {
            }
        }
        // notifyFilter Check for specific property, default is name, size, last write
        [PermissionSetAttribute(SecurityAction.Demand, Name = "FullTrust")]        
        public static FileSystemWatcher RegisterFileWatcher(string folder, FileSystemEventHandler obj, string filter="*")
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    FileSystemWatcher watcher = new FileSystemWatcher();
                    watcher.Path = folder;
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                    watcher.Filter = filter;
                    // RenamedEventArgs derives from FileSystemEventArgs, which lets the same
                    // handler serve renames; deletions are not subscribed, so removing the config
                    // triggers no reload.
                    watcher.Changed += new FileSystemEventHandler(obj.Invoke);
                    watcher.Created += new FileSystemEventHandler(obj.Invoke);                    
                    watcher.Renamed += new RenamedEventHandler(obj.Invoke);
                    watcher.IncludeSubdirectories = false;
                    watcher.EnableRaisingEvents = true;
                    System.Console.WriteLine("Registered file system watcher to: " + folder);
                    return watcher;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("ERROR: " + ex.Message);
                return null;
            }
            // Reached when the folder does not exist; callers must accept null.
            return null;
        }
    }
}
