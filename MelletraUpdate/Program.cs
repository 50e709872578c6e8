/*
 * Runs a polling updater that asks UpdateLib for version info, installs newer script, config.ini
 * and software packages, and then stops the processes listed in guardian.cfg so they pick up the
 * new files. Main owns the loop. Each pass compares installed integer versions with those in the
 * returned JSON, and each section downloads to a temporary place, installs, saves the new version
 * and removes the temporary download in a finally block. Software files go through install_files,
 * which moves each current file to a versioned backup folder before placing the new one, and moves
 * it back if placing fails. The static log must be created in Main before any other method runs,
 * and MUST_RESTART_OS is shared state that process-related failures set and the loop reports once
 * it stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UpdateLib;



namespace MelletraUpdate
{
    static class Program
    {
        /// <summary>
        /// Delay in milliseconds (60000 = one minute) after a failed pass or a missing api_key;
        /// after a failed pass the loop also waits SLEEP_ON_LOOP, so a failing pass waits two
        /// minutes in total.
        /// </summary>
        static int SLEEP_ON_ERROR = 60000;
        static int SLEEP_ON_LOOP = 60000;
        /// <summary>
        /// Set when guardian.cfg cannot be read or a listed process cannot be found or killed;
        /// nothing resets it, so once set it is reported when the loop reaches its stop branch.
        /// </summary>
        static bool MUST_RESTART_OS = false;
        /// <summary>
        /// Loaded once in Main from settings; null there means the loop never runs.
        /// </summary>
        private static string s_api_key = "";
        /// <summary>
        /// Null until Main creates it, so every method here that logs must only run after that
        /// point.
        /// </summary>
        private static ULog log = null;

        /*
         * This method deletes all previous backup folders, starting from the current version and ignoring failure
         * if one of the folders cannot be deleted. Makes the assumption that backup folders are lower than [folder_pre.current_version] created impartially from zero.
        */
        private static void delete_prev_backups(string folder_pre, int current_version)
        {
            // Any unexpected error in the loop is logged as a warning and swallowed, so the caller
            // goes on to install_files regardless.
            try
            {
                
                // Counts down to zero inclusive: with folder_pre ending in "backup." and
                // current_version 3 it tries backup.3, backup.2, backup.1 and backup.0, and a
                // negative version deletes nothing. Because the caller later writes into
                // backup.[current_version], that folder is emptied here first.
                for (int i = current_version; i >= 0; i--)
                {
                    string foldertodel = folder_pre + i;
                    if(Directory.Exists(foldertodel))
                    {
                        try
                        {
                            // Recursive delete; a failure on one folder is logged and the loop
                            // moves on to the next lower number.
                            Directory.Delete(foldertodel, true);
                            log.log(UlogType.INFO, "Deleted Previous Backup: " + foldertodel);
                        }
                        catch
                        {
                            log.log(UlogType.WARNING, "Cannot delete Previous Backup: " + foldertodel);
                        }

                    }

                     
                }
            }
            catch(Exception e)
            {
                 log.log(UlogType.WARNING, "delete_prev_backups Error " + e.Message);
            }

        }

        /// <summary>
        /// Moves each unpacked file into install_folder, first moving any file with the same name
        /// into backup_folder; both folder strings are joined directly to the file name, so they
        /// must end with a directory separator. Failures before the new file is moved are logged
        /// and the next file is tried. A failure while moving the new file puts this file's backup
        /// back and rethrows, which aborts the software update in Main before its version is saved;
        /// files placed earlier in the list stay in place.
        /// </summary>
        private static void install_files(string[] filePaths, string install_folder, string backup_folder)
        {
            bool isCritical = false;
            bool restore_previous_file = false;
            string destFile = "";
            string backupfile = "";
            // isCritical and restore_previous_file are reset at the top of each iteration, so the
            // catch only sees the state of the current file.
            foreach (string filePath in filePaths)
            {
               
                try
                {
                    restore_previous_file = false;
                    isCritical = false;
                    // Created inside the loop, so an empty filePaths array leaves no backup folder
                    // behind.
                    if (!Directory.Exists(backup_folder))
                    {
                        Directory.CreateDirectory(backup_folder);
                    }

                    string fileName = Path.GetFileName(filePath);

                    destFile = install_folder + fileName;
                    backupfile = backup_folder + fileName;

                    log.log(UlogType.INFO, "Installing: " + fileName);

                    //move installed version to backup folder, overwriting previous backup file
                    //if can't move it, means the folder is locked, probably it is the same folder we are running, so we allow a warning, but not critical error
                    if (File.Exists(destFile))
                    {

                        // A delete failure is ignored here; if the old backup is still present,
                        // the following move to backupfile throws and, since isCritical is still
                        // false, only a warning is logged and this file is not replaced.
                        try
                        {
                            //if backup file already exists, delete it
                            if (File.Exists(backupfile))
                            {
                                File.Delete(backupfile);
                            }
                        }
                        catch
                        {


                        }

                        //only thing we could do, is to move the installed version and hope that everything is ok
                        File.Move(destFile, backupfile);

                        // Marks that the catch can move the backup back to destFile if placing the
                        // new file fails.
                        restore_previous_file = true;
                    }

                    //the new file must get in place, else the installation is aborted
                    isCritical = true;
                    File.Move(filePath, destFile);

                    //file installed ok, so no critical error
                    isCritical = false;

                    log.log(UlogType.INFO, fileName + " Installed OK ");


                }
                catch (Exception e)
                {
                    // isCritical is true only while the new file is being moved into place, that
                    // is after any old file has already gone to the backup folder.
                    if (isCritical)
                    {
                        //by doing isCritical, we are causing a rollback to the last version, so abort installation if critical
                        log.log(UlogType.CRITICAL, "THIS IS A CRITICAL ERROR; MUST ROLLBACK: " + e.Message);

                        if (restore_previous_file)
                        {
                            log.log(UlogType.INFO, "Restored backup file: " + backupfile);
                            // If this restore move itself throws, that exception leaves the catch
                            // instead of the rethrow below.
                            File.Move(backupfile,
                                destFile);
                        } else
                        {
                            log.log(UlogType.CRITICAL, "CANNOT RESTORE BACKUP FILE" );
                        }
                        // Rethrows the original exception to Main, where the pass is logged as
                        // aborted and the installed version is not saved.
                        throw;
                    }
                    else
                    {
                        log.log(UlogType.WARNING, e.Message +  " - will try to continue update");
                    }
                }
            
            }
        }

        /// <summary>
        /// Returns each line of guardian.cfg from the process folder as one entry, blank lines
        /// included; each entry is a path that kill_em_all reads a pid from.
        /// </summary>
        static List<string> getProcesses()
        {

            string process_filename = Utils.GetProcessPath() + Path.DirectorySeparatorChar + "guardian.cfg";

            List<string> lines = new List<string>();

            // Opened before the try, so a missing or unreadable file throws out of this method to
            // kill_em_all, which then sets MUST_RESTART_OS.
            System.IO.StreamReader file =
                new System.IO.StreamReader(process_filename);
            try
            {
                string line;
                while ((line = file.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                
            }catch(Exception e)
            {

                // A read error partway through still returns the lines read so far, but flags that
                // an OS restart is needed.
                log.log(UlogType.WARNING, "Error geting processes. Error: " + e.Message);
                MUST_RESTART_OS = true;
            }
            finally
            {
                file.Close();
            }

            return lines;
        }

        /*
         * This sub shutdown all processes listed in guardian.cfg file
         */
        static void kill_em_all()
        {

            try
            {
                // An empty list means nothing is killed and the flag stays as it was.
                List<string> fileList = getProcesses();

                foreach (string proc_file in fileList)
                {
                    log.log(UlogType.INFO, "Reading pid from: " + proc_file);

                    try
                    {
                        int pid = Utils.GetProcessPID(proc_file);

                        // A pid of 0 is skipped, and the updater's own process is never killed
                        // even if listed.
                        if (pid != 0 && !Utils.isMyProcessId(pid))
                        {
                            log.log(UlogType.INFO, "Killing process: " + pid);
                            try
                            {
                                Utils.killProcess(pid);
                                log.log(UlogType.INFO, "Process Killed: " + pid);
                            }
                            catch
                            {
                                log.log(UlogType.WARNING, "Error Killing Process: " + pid);
                                MUST_RESTART_OS = true;
                            }

                        }
                    }
                    catch
                    {
                        // Failing to read one pid flags a restart but does not stop the remaining
                        // entries from being processed.
                        MUST_RESTART_OS = true;
                        log.log(UlogType.WARNING, "Error geting pid from: " + proc_file);
                    }

                }
            }
            catch (Exception e)
            {

                log.log(UlogType.WARNING, "Error geting processes. Error: " + e.Message);
                MUST_RESTART_OS = true;
            }
            
            
        }

        /// <summary>
        /// Exits at once if another instance is reported running; otherwise loops until a software
        /// update is installed or the api_key is missing, and any exception escaping the loop is
        /// written to the critical log file.
        /// </summary>
        static void Main()
        {

            Console.WriteLine("MelletraUpdater Running...");
            if ( Utils.IsApplicationRunning(""))
            {
                
                Console.WriteLine("ERROR: Instance of MelletraUpdate already running");
                
            } else
            { 

                try
                {
                    log = new ULog(Folders.LOG_DOMOUPDATE);

                    // The check below treats a null result as a missing api_key.
                    s_api_key = ULSettings.getSetting("soft_melletra_config>api_key", null);

                    bool stop_on_error = false;

                    if (s_api_key == null)
                    {
                        stop_on_error = true;
                        log.log(UlogType.CRITICAL, "Couldn't load api_key! Program can't run without an api_key! FATAL ERROR!");
                        // Waits once and then falls through: with stop_on_error already true the
                        // loop below never runs and Main returns.
                        System.Threading.Thread.Sleep(SLEEP_ON_ERROR);
                    }

                    UpdateLib.UpdateLib ulib = new UpdateLib.UpdateLib();
                
                    
                    while (!stop_on_error)
                        {
                           
                            try
                            {
                                // One request per pass; the returned JObject drives the three
                                // sections below, each reading its own "script", "config" or
                                // "software" entry.
                                JObject json = ulib.getUpdateInfo(s_api_key, "");

                                // Set by any section that installed something, so the listed
                                // processes are stopped once per pass rather than once per
                                // section.
                                bool installation_executed = false;

                                //scriptUpdate
                                try
                                {
                                    int scriptVersion = ulib.getScriptVersion();
                                    // Missing script data skips the section silently; the script
                                    // and config sections are optional, unlike the software entry
                                    // below.
                                    if (json["script"] != null && json["script"]["version"] != null)
                                    {
                                        // Versions are compared as integers parsed from strings:
                                        // installed 4 and "5" triggers an update, while a
                                        // non-numeric value throws and is logged by this section's
                                        // catch without affecting the other sections.
                                        int availableVersionscript = int.Parse((string)json["script"]["version"]);

                                        //installed version is older than available version
                                        if (scriptVersion < availableVersionscript)
                                        {
                                            log.log(UlogType.INFO, "script Update Found");

                                            string local_file_zip = ulib.downloadScriptZip((JObject)json["script"]);

                                            log.log(UlogType.INFO, "script file download OK, Installing");

                                            try
                                            {
                                                string unpack_folder = Folders.getUnpackFolder((JObject)json["script"]);
                                                log.log(UlogType.INFO, "Download OK, Unpacking to tmp folder: " + unpack_folder);

                                                ulib.extractUpdateZip(unpack_folder, local_file_zip);

                                                log.log(UlogType.INFO, "Extracted OK");
                                                
                                                // Runs an external tool under mono with the unpack
                                                // folder as its argument; it gets the extracted
                                                // files before they are removed below.
                                                Utils.executeCommand("mono", "/home/operator/MelletraConfigReader.exe " + unpack_folder);

                                                // GetFiles lists only the top level, so subfolders
                                                // of the unpack folder are left for
                                                // deleteTempDownload in the finally block.
                                                String[] filePaths = Directory.GetFiles(unpack_folder);
                                                foreach (String filePath in filePaths)
                                                {
                                                    string item = filePath;

                                                    if (File.Exists(item))
                                                    {
                                                        File.Delete(item);
                                                    }


                                                }

                                                // Saved only after extraction and the external run
                                                // succeed, so an earlier failure leaves the old
                                                // version and the next pass retries.
                                                ulib.saveScriptVersion(json);

                                                log.log(UlogType.INFO, "script Installed OK");

                                                installation_executed = true;

                                            }
                                            finally
                                            {
                                                //remove 
                                                try
                                                {
                                                    // Runs whether or not installation succeeded; its
                                                    // own failure is only logged so it cannot hide the
                                                    // installation's exception.
                                                    ulib.deleteTempDownload(Folders.UPDATE_TYPE.SCRIPT, (JObject)json["script"]);
                                                }
                                                catch (Exception e)
                                                {
                                                    log.log(UlogType.WARNING, "script error deleting tmp folder: "
                                                        + e.Message);
                                                }
                                            }
                                        }



                                    }


                                }
                                catch (Exception e1)
                                {
                                    log.log(UlogType.WARNING, "script update error: "
                                        + e1.Message);
                                }



                                //config.ini
                                try
                                {
                                    // The installed version is read before checking the JSON, so
                                    // an error reading it also skips this section and is logged
                                    // below.
                                    int installedVersionConfigIni = ulib.getConfigIniVersion();
                                    if (json["config"] != null && json["config"]["version"] != null)
                                    {
                                        int availableVersionConfigIni = int.Parse((string)json["config"]["version"]);


                                        if (installedVersionConfigIni < availableVersionConfigIni)
                                        {
                                            log.log(UlogType.INFO, "config.ini Update Found");

                                            string local_file_ini = ulib.downloadConfigIni((JObject)json["config"]);

                                            log.log(UlogType.INFO, "config.ini Download OK, Installing");

                                            try
                                            {
                                                //force delete existing config.ini


                                                string install_folder_config = Folders.getInstallationFolder();
                                                

                                                // File.Delete does nothing when the file is absent;
                                                // if the move below fails after this, no config.ini
                                                // is left and the version is not saved, so the next
                                                // pass downloads it again.
                                                File.Delete(install_folder_config + "config.ini");
                                                File.Move(local_file_ini, install_folder_config + "config.ini");

                                                ulib.saveConfigIniVersion(json);

                                                log.log(UlogType.INFO, "config.ini Installed OK");

                                                installation_executed = true;

                                            }
                                            finally
                                            {
                                                //remove 
                                                try
                                                {
                                                    ulib.deleteTempDownload(Folders.UPDATE_TYPE.CONFIG_INI, (JObject)json["config"]);
                                                }
                                                catch (Exception e)
                                                {
                                                    log.log(UlogType.WARNING, "config.ini error deleting tmp folder: "
                                                        + e.Message);
                                                }
                                            }
                                        }



                                    }


                                }
                                catch (Exception e1)
                                {
                                    log.log(UlogType.WARNING, "config.ini update error: " + e1.Message);
                                }











                                // Unlike the sections above, this part has no try of its own: a
                                // missing "software" entry or a non-numeric version throws to the
                                // outer catch, which also skips the process shutdown for this pass
                                // even if script or config were installed.
                                int installedVersion = ulib.getInstalledVersion();
                                int availableVersion = int.Parse((string)json["software"]["version"]);

                                //installed version is older than available version
                                if (installedVersion < availableVersion)
                                {
                                    log.log(UlogType.INFO, "New Version Found " + availableVersion + ", upgrading from " + installedVersion);
                                    log.log(UlogType.INFO, "Download Starts");

                                    // Computed before the try so the finally can use the same JSON
                                    // entry to remove the temporary download.
                                    string unpack_folder = Folders.getUnpackFolder((JObject)json["software"]);

                                    try
                                    {
                                        //Download ZIP to tmp folder, unzip to tmp subfolder
                                        string local_file_zip = ulib.downloadUpdateZip((JObject)json["software"]);

                                    log.log(UlogType.INFO, "Download OK, Unpacking to tmp folder: " + unpack_folder);

                                        ulib.extractUpdateZip(unpack_folder, local_file_zip);

                                        //Start installation, move everything in tmp to install folder (overwrite everything)
                                        string install_folder = Folders.getInstallationFolder();

                                        //backup files will be backup.[version number]
                                        string backup_folder = install_folder + "backup." + installedVersion + Path.DirectorySeparatorChar;

                                    log.log(UlogType.INFO, "Extracted OK, will install to " + install_folder);

                                        // Only top-level files are installed; subfolders in the
                                        // package are not copied.
                                        String[] filePaths = Directory.GetFiles(unpack_folder);

                                        //need to delete all previous backups, because otherwise install_files() wouldn't work
                                        delete_prev_backups(install_folder + "backup.", installedVersion);

                                        // Replaced files go to backup.[installedVersion]; for
                                        // example, upgrading from 12 stores them in backup.12
                                        // after backup.12 down to backup.0 were deleted above.
                                        install_files(filePaths, install_folder, backup_folder);

                                        



                                    }
                                    finally
                                    {
                                        //remove 
                                        try
                                        {
                                            // Runs even when install_files rethrows, so the
                                            // temporary files are removed before the error reaches
                                            // the outer catch.
                                            ulib.deleteTempDownload(Folders.UPDATE_TYPE.SOFTWARE, (JObject)json["software"]);
                                        }
                                        catch (Exception e)
                                        {
                                        log.log(UlogType.WARNING, "Error deleting tmp files: "
                                            + e.Message);
                                        }
                                    }

                                log.log(UlogType.INFO, "Saving new version to json");
                                    // Reached only if download, extraction and install_files all
                                    // completed without throwing; otherwise the old version stays
                                    // recorded and the next pass tries again.
                                    ulib.saveInstalledVersion(json);

                                    installation_executed = true;

                                    //finish execution because new update executed, all versions will be check again on next run
                                    log.log(UlogType.INFO, "All done, closing MelletraUpdate!");
                                    // Ends the loop after this pass, so the updater exits once the
                                    // processes are stopped; script and config are checked again
                                    // on the next start.
                                    stop_on_error = true;
                                }


                                if (installation_executed)
                                {
                                    log.log(UlogType.INFO, "Installation Done, Shutting Down Processes!");
                                    // Reads guardian.cfg and kills the listed processes; failures
                                    // there only set MUST_RESTART_OS.
                                    kill_em_all();
                                }
                            

                            }
                            catch (Exception e1)
                            {
                                log.log(UlogType.WARNING, e1.Message          + " - Update aborted without changes. Stack: " + e1.StackTrace);
                                // A failed pass waits here and then again below, since
                                // stop_on_error stays false.
                                System.Threading.Thread.Sleep(SLEEP_ON_ERROR);   
                            }


                            if (!stop_on_error)
                            {
                                System.Threading.Thread.Sleep(SLEEP_ON_LOOP);
                            }
                            else
                            {

                                // Reported only when the loop is about to end.
                                if(MUST_RESTART_OS)
                                {
                                    log.log(UlogType.FORCEOSRESTART, "There was a problem killing the required processes Must Restart the OS!");
                                }
                            }
                           

                        }
                }
                catch (Exception e)
                {
                    Console.WriteLine(DateTime.Now.ToString() + " - ERROR CRITICO: " + e.Message);
                    // Appended to a file in the process folder so that an error the logger cannot
                    // record, such as the ULog constructor failing, is still kept.
                    StreamWriter file = File.AppendText(Utils.GetProcessPath() + Path.DirectorySeparatorChar + Folders.LOG_DOMOUPDATE_CRITICAL);

                    file.WriteLine(DateTime.Now.ToString() + " - ERROR CRITICO: " + e.Message);
                    file.WriteLine("ERROR STACK: " + e.StackTrace);
                    
                    file.Close();

                }
            }
        }


    }
}
