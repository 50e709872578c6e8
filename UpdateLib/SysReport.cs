/*
 * Gathers a diagnostic snapshot of the host machine and this installation into one JSON object,
 * and posts it to a report endpoint. sendReport calls buildSystemReport, which fills the sections
 * one after another: settings, software version, network, OS, paths, disk, modem MAC and logs.
 * Most probes sit in their own try block, so a failing one writes "Error" or a similar text into
 * its field instead of aborting the report. The OS type is probed first and becomes an isLinux
 * flag, which decides whether later probes run shell commands or read Windows environment
 * variables and counters. Folders supplies the log and config file names, and builds app-data and
 * temp paths that end with a separator, creating them when needed.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Net.Sockets;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Specialized;


namespace UpdateLib
{
    public class SysReport
    {
        public SysReport()
        {
            
        }

        /// <summary>
        /// Sends the whole report as one form field named "report" holding the JSON text, and
        /// returns the server's reply parsed as a JObject. Any failure is rethrown as a plain
        /// Exception whose message carries the URL and whatever body arrived. This covers network
        /// errors, error status codes (which WebClient raises as WebException) and a reply that is
        /// not a JSON object. The original exception type and stack trace are not kept.
        /// </summary>
        public static JObject sendReport(string modemMAC = "")
        {
            string api_key = ULSettings.getSetting("soft_melletra_config>api_key", null);
            string json_report = buildSystemReport(modemMAC).ToString();

            string url = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.REPORT)+ "?api_key=" + api_key;
            
            // Declared before the try so that the catch can quote the reply; it stays empty when
            // the failure happens before a body was received.
            string responseFromServer = "";
            
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                    NameValueCollection Response = new NameValueCollection();
                    Response.Add("report", json_report);
                
                    byte[] result = wc.UploadValues(url, "POST", Response);

                    responseFromServer = System.Text.Encoding.UTF8.GetString(result);

                    // Throws if the body is not a JSON object, such as an array or an HTML error
                    // page; that lands in the catch with responseFromServer already filled.
                    JObject jResult = JObject.Parse(responseFromServer);
                    return jResult;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error sending report info to url: " + url + " Error:\n" + ex.Message + "\nResponse received: " + responseFromServer);
            }
            finally
            {
                
            }
            
        }


        //build full info object
        public static JObject buildSystemReport(string modemMAC = "")
        {
            // Every section is filled even if others fail, so the result always has the same
            // top-level keys. The one exception is Disk, which collapses to a single string on
            // error.
            JObject report = new JObject();

            // Local time without a zone offset.
            report["ReportTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            //add settings contents
            try
            {
                report["Settings"] = ULSettings.getSettingsObject();
            }
            catch
            {
                report["Settings"] = "Error";
            }

            //Software version
            try
            {
                report["SoftVersion"] = getSoftwareVersion();
            }
            catch
            {
                report["SoftVersion"] = "Unknown";
            }


            //Network information
            report["Network"] = new JObject();

            //Local IP address
            try
            {
                report["Network"]["LocalIP"] = getLocalIp();
            }
            catch
            {
                report["Network"]["LocalIP"] = "Error";
            }            

            //OS Information
            report["OS"] = new JObject();
            
            //Operating System type
            try
            {
                report["OS"]["Type"] = getOS();
            }
            catch
            {
                report["OS"]["Type"] = "Error";
            }
            // Computed from the stored value after the try, so an "Error" result counts as not
            // Linux. Only the exact string "Linux", which getOS returns for PlatformID.Unix,
            // selects the shell-command branches below.
            bool isLinux = ((string)report["OS"]["Type"] == "Linux");
            
                        
            //OSVersion
            try
            {
                report["OS"]["Version"] = getOSVersion(isLinux);
            }
            catch
            {
                report["OS"]["Version"] = "Error";
            }

            //CPU Architecture
            try
            {
                report["OS"]["Architecture"] = getSystemArchitecture(isLinux);
            }
            catch
            {
                report["OS"]["Architecture"] = "Error";
            }
           
            //number of processors
            try
            {
                report["OS"]["ProcessorCount"] = Environment.ProcessorCount.ToString();
            }
            catch
            {
                report["OS"]["ProcessorCount"] = "Error";
            }

            //dotnet and mono
            try
            {
                report["OS"]["DotNetRuntime"] = Environment.Version.ToString(); //Mono responds as the .net runtime
                // MonoVersion is recorded only on Linux. If it throws, DotNetRuntime is
                // overwritten with "Error" even though it was already set.
                if ((string)report["OS"]["Type"] == "Linux")
                {
                    report["OS"]["MonoVersion"] = getMonoVersion();
                }
                
            }
            catch
            {
                report["OS"]["DotNetRuntime"] = "Error";
            }

            //total ram memory
            try
            {
                // Unlike most sections, the memory fields keep the exception message, e.g. a
                // permission error from writing the helper script on Linux.
                report["OS"]["TotalRam"] = getMemTotal(isLinux);
            }
            catch (Exception ex)
            {
                report["OS"]["TotalRam"] = "Error: "+ex.Message;
            }

            //free ram memory
            try
            {
                report["OS"]["FreeRam"] = getMemFree(isLinux);
            }
            catch (Exception ex)
            {
                report["OS"]["FreeRam"] = "Error: " + ex.Message;
            }
            
                
            //Paths
            report["Paths"] = new JObject();
            //install path
            try
            {
                report["Paths"]["InstallPath"] = Utils.GetProcessPath();
            }
            catch
            {
                report["Paths"]["InstallPath"] = "Error";
            }
            

            

            //drive information
            report["Disk"] = new JObject();

            try
            {
                // The drive is the root of the install path, e.g. "C:\" on Windows or "/" on
                // Linux. If any property below throws, the whole Disk object is replaced by the
                // string "Error", which discards the fields already written.
                DriveInfo i = getDriveInfo(Path.GetPathRoot(Utils.GetProcessPath()));
                // The three size values are stored as numbers in bytes, not strings.
                report["Disk"]["AvailableFreeSpace"] = i.AvailableFreeSpace;
                report["Disk"]["TotalFreeSpace"] =  i.TotalFreeSpace;
                report["Disk"]["TotalSize"] =       i.TotalSize;
                report["Disk"]["RootDirectory"] =   i.RootDirectory.Name;
                report["Disk"]["DriveFormat"] =     i.DriveFormat;
                report["Disk"]["DriveType"] =       i.DriveType.ToString();
            }
            catch
            {
                report["Disk"] = "Error";
            }


            //MODEM INFORMATION
            report["modemMAC"] = modemMAC;


            //Read Log Files

            report["Logs"] = new JObject();
            
            // Files from the app-data logs folder are keyed by their file name. Each value is the
            // base64 of the file's last 50 KB, "" when the file is missing, or "[ERROR: ...]"
            // text.
            report["Logs"][Folders.LOG_DOMOUPDATE] =                  readLogFile(Folders.LOG_DOMOUPDATE);
            report["Logs"][Folders.LOG_CONFIGREADER] =                readLogFile(Folders.LOG_CONFIGREADER);
            report["Logs"][Folders.LOG_OBLEVEL] =             readLogFile(Folders.LOG_OBLEVEL);
            report["Logs"][Folders.LOG_DOMOREQUEST] =                 readLogFile(Folders.LOG_DOMOREQUEST);
      
            // The _ERROR logs and the config files below are read from the install folder instead
            // of the logs folder.
            report["Logs"][Folders.LOG_DOMOUPDATE_CRITICAL] =         readProcessPathFile(Folders.LOG_DOMOUPDATE_CRITICAL);
            report["Logs"][Folders.LOG_CONFIGREADER_CRITICAL] =       readProcessPathFile(Folders.LOG_CONFIGREADER_CRITICAL);
            report["Logs"][Folders.LOG_OBLEVEL_CRITICAL] =    readProcessPathFile(Folders.LOG_OBLEVEL_CRITICAL);
            report["Logs"][Folders.LOG_RECEIVER_CRITICAL] =           readProcessPathFile(Folders.LOG_RECEIVER_CRITICAL);
            
            // On Windows 9x, or NT 5.x and older, config.ini is not read and a fixed message is
            // stored in its place.
            report["Logs"][Folders.RECEIVER_CONFIG_INI] =             isXPOrOlder() ? "Disabled reading config.ini for older OSes." : readProcessPathFile(Folders.RECEIVER_CONFIG_INI);
            

            report["Logs"][Folders.GUARDIAN_CFG] =                    readProcessPathFile(Folders.GUARDIAN_CFG);
            report["Logs"][Folders.GUARDIAN_LOG] =                    readProcessPathFile(Folders.GUARDIAN_LOG);


            return report;
        }
        /// <summary>
        /// Reads the FileVersion resource of the file holding the executing assembly, i.e. this
        /// library rather than the host executable. The result is null if that file has no version
        /// resource.
        /// </summary>
        public static string getSoftwareVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fvi.FileVersion; //The version of the file

            return version;
        }
        public static string getLocalIp()
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            string ips = "";
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ips += ip.ToString() + ",";
                }
            }
            // Drops the trailing comma left by the loop.
            return ips.Length > 0 ? ips.Substring(0, ips.Length - 1): "";
        }
        /// <summary>
        /// On Linux, returns the raw output of uname -m. On Windows, it maps environment variables
        /// to "x64", "x86", "ARM" or "Unknown". A missing PROCESSOR_ARCHITECTURE makes str null;
        /// the resulting exception is caught here and gives "Error".
        /// </summary>
        public static string getSystemArchitecture(bool isLinux)
        {
            try
            {
                if (isLinux)
                {
                    return Utils.executeCommand("uname", "-m");
                }
                else //for windows, try to get PROCESSOR_ARCHITECTURE env variable
                {
                    string str = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                    string str64 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");

                    // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on 64-bit Windows,
                    // where PROCESSOR_ARCHITECTURE reads "x86". It must therefore be tested first
                    // to report the machine rather than the process.
                    if (str64 != null && str64 != "" && str64.Contains("64"))
                        return "x64";

                    if (str.Contains("86"))
                        return "x86";

                    // Order matters here: "AMD64" gives "x64", and because "64" is tested before
                    // "ARM", "ARM64" also gives "x64".
                    if (str.Contains("64"))
                        return "x64";

                    if (str.Contains("ARM"))
                        return "ARM";

                    return "Unknown";
                }
            }
            catch
            {
                return "Error";
            }
        }
        /// <summary>
        /// Used on Linux only; other systems get "Unknown". On first use it writes a helper script
        /// and marks it executable, which needs write access there. The script prints the second
        /// field of the second line of free -m plus " MB", e.g. "7862 MB". Errors propagate to the
        /// caller.
        /// </summary>
        public static string getMemTotal(bool isLinux)
        {
            if (isLinux)
            {
                //creamos un script para referenciar luego
                if ( !System.IO.File.Exists("/usr/local/bin/belnenix-get-memtotal") )
                {
                    System.IO.File.WriteAllText("/usr/local/bin/belnenix-get-memtotal", "#/bin/bash\nfree -m | awk 'NR==2 {print $2 \" MB\"}'" );//original Bash
                    Utils.executeCommand("chmod", "+x /usr/local/bin/belnenix-get-memtotal");
                }
                return Utils.executeCommand("/bin/bash", "-c /usr/local/bin/belnenix-get-memtotal");
            }
            else
            {
                return "Unknown";
            }
            
        }
        /// <summary>
        /// On Linux, runs a helper script at a fixed path that must print two numbers separated by
        /// one space, and returns (first − second) / 1024 with integer division. For example,
        /// "8000000 2000000" gives 6000000 / 1024 = "5859 MB". On other systems it reads the
        /// "Available MBytes" performance counter once.
        /// </summary>
        public static string getMemFree(bool isLinux)
        {
            if (isLinux)
            {
                string response = Utils.executeCommand("/usr/local/bin/belnenix-get-memfree","");
                // Splitting on single spaces and trimming removes the trailing newline so
                // long.Parse accepts the values. Repeated spaces would leave empty entries that
                // long.Parse rejects, and that exception goes to the caller.
                string[] mems = response.Split(' ');
                for (int i = 0; i < mems.Length; i++)
                    mems[i] = mems[i].Trim('\n', ' ', '\t');

                return ((long.Parse(mems[0]) - long.Parse(mems[1])) / 1024).ToString() + " MB";
            }
            else
            {
                using (var ramCounter = new PerformanceCounter("Memory", "Available MBytes"))
                    return ramCounter.NextValue().ToString() +" MB";
            }
        }

        /// <summary>
        /// Returns the full uname -a line on Linux, or Environment.OSVersion's text elsewhere. Any
        /// exception becomes "Error".
        /// </summary>
        public static string getOSVersion(bool isLinux)
        {
            try
            {                
                if (isLinux)
                {
                    return Utils.executeCommand("uname", "-a");
                }
                else
                {
                    return Environment.OSVersion.ToString();
                }
            }
            catch
            {
                return "Error";
            }
        }
        /// <summary>
        /// The Mono.Runtime type only exists under Mono. Its non-public static GetDisplayName is
        /// called through reflection. "Not Mono" is returned when either the type or that method
        /// cannot be found.
        /// </summary>
        public static string getMonoVersion()
        {
            Type type = Type.GetType("Mono.Runtime");
            if (type != null)
            {
                MethodInfo displayName = type.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static);
                if (displayName != null)
                    return (string)displayName.Invoke(null, null);

            }

            return "Not Mono";
        }
        /// <summary>
        /// DriveInfo's constructor throws ArgumentException for a name it cannot map to a drive;
        /// buildSystemReport catches that.
        /// </summary>
        public static DriveInfo getDriveInfo(string drive)
        {
            return new DriveInfo(drive);
        }

         
        //read bytes of text file with encoding (base 64)
        protected static string readLastBytes(string file, int bytesToRead = 50 * 1024)
        {
            using (var stream = File.OpenRead(file))
            {
                // Offset of the last bytesToRead bytes. For example, a 120000-byte file with the
                // 51200 default starts at 68800. A 20000-byte file gives a negative start, so the
                // whole file is read from 0.
                int start = (int)stream.Length - bytesToRead;
                if (start < 0)
                {
                    start = 0;
                    bytesToRead = (int)stream.Length;
                }

                byte[] buffer = new byte[bytesToRead];
                stream.Seek(start, SeekOrigin.Begin);
                stream.Read(buffer, 0, bytesToRead);
                stream.Close();

                // Base64 lets any bytes or encoding travel inside the JSON string. The tail may
                // begin mid-line or mid-character.
                return System.Convert.ToBase64String(buffer);
            }
        }
        
        //read file at logs folder
        public static string readLogFile(string logName)
        {
            try
            {
                // Plain concatenation works because getLogFolder returns a path ending with a
                // separator.
                string logFile = Folders.getLogFolder() + logName;

                if (File.Exists(logFile))
                {
                    return readLastBytes(logFile);//read last 50kb and encode base64
                }
                else
                    return "";
            }
            catch (FileNotFoundException exv)
            {
                exv.ToString();
                return "";
            }
            catch( Exception ex)
            {
                // Other failures return readable bracketed text in place of base64.
                return "[ERROR: "+ex.Message+"]";
            }

        }
        //read file at process path
        public static string readProcessPathFile(string logName)
        {
            try
            {
                // A separator is inserted between the process path and the file name.
                string logFile = Utils.GetProcessPath()+ Path.DirectorySeparatorChar + logName;

                if (File.Exists(logFile))
                {
                    return readLastBytes(logFile);//read last 50kb
                }
                else
                    return "";
            }
            catch (FileNotFoundException exv)
            {
                exv.ToString();
                return "";
            }
            catch (Exception ex)
            {
                return "[ERROR: " + ex.Message + "]";
            }

        }




        /// <summary>
        /// True for the Win32Windows platform (9x/Me) or NT major version 5 or lower (2000, XP,
        /// 2003). Unix and Mac are false.
        /// </summary>
        public static bool isXPOrOlder()
        {
            OperatingSystem os = Environment.OSVersion;
            Version ver = os.Version;
            return (os.Platform == PlatformID.Win32Windows) ||
                    ((os.Platform == PlatformID.Win32NT) && (ver.Major <= 5));
        }
        /// <summary>
        /// Maps platform and version to a display name. For example, NT 6.1 gives "Windows 7" and
        /// 10.x gives "Windows 10". Unlisted pairs such as NT 6.4 fall through to "Unknown
        /// Platform: Win32NT Version: 6.4". Of these names, only "Linux" is compared elsewhere in
        /// this file.
        /// </summary>
        public static string getOS()
        {
            OperatingSystem os = Environment.OSVersion;
            Version ver = os.Version;
            // Used only for the MacOSX name and the fallback text.
            string systemVersion = os.Version.Major.ToString() + "." + os.Version.Minor.ToString();

            switch (os.Platform)
            {
                case PlatformID.Win32Windows:
                    switch (os.Version.Minor)
                    {
                        case 0:
                            return "Windows 95";
                        case 10:
                            // Among Windows 98 builds, only build 2222 is named SE.
                            return os.Version.Build == 2222 ? "Windows 98 SE" : "Windows 98";
                        case 90:
                            return "Windows Me";
                    }
                    break;
                case PlatformID.Win32NT:
                    switch (os.Version.Major)
                    {
                        case 3:
                            return "Windows NT 3.51";
                        case 4:
                            return "Windows NT 4.0";
                        case 5:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    return "Windows 2000";
                                case 1:
                                    return "Windows XP";
                                case 2:
                                    return "Windows 2003";
                            }
                            break;
                        case 6:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    return "Windows Vista";
                                case 1:
                                    return "Windows 7";
                                case 2:
                                    return "Windows 8";
                                case 3:
                                    return "Windows 8.1";
                            }
                            break;
                        case 10:
                            return "Windows 10";
                    }
                    break;
                case PlatformID.Unix:
                    return "Linux";
                case PlatformID.MacOSX:
                    return "MacOSX " + systemVersion;
            }

            return "Unknown Platform: " + os.Platform + " Version: " + systemVersion;

        }

    }




    /// <summary>
    /// Directory-returning methods end with a separator, so a file name can be appended directly.
    /// </summary>
    public class Folders
    {
        public enum UPDATE_TYPE { SOFTWARE, CONFIG_INI, SCRIPT };

        /// <summary>
        /// Gives the temp subfolder per update type. An out-of-range cast value throws.
        /// </summary>
        private static string updateTypeToFolderString(UPDATE_TYPE u)
        {
            switch (u)
            {
                case UPDATE_TYPE.SOFTWARE:
                    return "software";
                case UPDATE_TYPE.CONFIG_INI:
                    return "config";
                case UPDATE_TYPE.SCRIPT:
                    return "script";
            }
            throw new Exception("updateTypeToFolderString ERROR, update switch!!");
        }
        /// <summary>
        /// These folder names carry their trailing separator so they can be concatenated without
        /// one.
        /// </summary>
        private static string TMP_DATA_FOLDER = "melletra_update" + Path.DirectorySeparatorChar;
        private static string APP_DATA_FOLDER = "melletra" + Path.DirectorySeparatorChar;
        private static string CONFIG_FILE = "melletra_config.json";

        //Log Files
        public static string LOG_DOMOUPDATE = "MelletraUpdate.log";
        public static string LOG_CONFIGREADER = "MelletraConfigReader.log";

        /// <summary>
        /// SysReport reads the _ERROR logs from the install folder, not from the logs folder.
        /// </summary>
        public static string LOG_DOMOUPDATE_CRITICAL = "MelletraUpdate_ERROR.log";
        public static string LOG_CONFIGREADER_CRITICAL = "MelletraConfigReader_ERROR.log";

        public static string LOG_OBLEVEL = "ObleVel.log";
        public static string LOG_OBLEVEL_CRITICAL = "ObleVel_ERROR.log";

        public static string LOG_DOMOREQUEST = "MelletraRequest.log";
        public static string LOG_DOMOREQUEST_CRITICAL = "MelletraRequest_ERROR.log";

        public static string RECEIVER_CONFIG_INI = "config.ini";
        public static string LOG_RECEIVER_CRITICAL = "Receptora_ERROR.log";

        public static string GUARDIAN_LOG = "guardian.log";
        public static string GUARDIAN_CFG = "guardian.cfg";


        /// <summary>
        /// The process path plus a trailing separator; it is not created or checked.
        /// </summary>
        public static string getInstallationFolder()
        {
            //The path can be used to make relative paths such as path + "\\" + "Logs" + "\\" + "log.txt";
            string Path = Utils.GetProcessPath() + System.IO.Path.DirectorySeparatorChar;
            
            return Path;
        }

        /// <summary>
        /// This is the "logs" folder under the shared app-data folder, created if missing.
        /// </summary>
        public static string getLogFolder()
        {
            return getAppDataFolder("logs");
        }
        
        //returns the ending "/" or "\" at the end of the folder string
        public static string getConfigFolder()
        {
            return getAppDataFolder(); //using default folder
        }
        //Gets full app path, creates if not found
        public static string getAppDataFolder(string subFolder = null)
        {
            string subpath = "";

            if (subFolder != null)
            {
                subpath = subFolder + Path.DirectorySeparatorChar;
            }
            // Built from CommonApplicationData (e.g. C:\ProgramData on Windows), then the app
            // folder, then the optional subfolder.
            string Source = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar +
                    APP_DATA_FOLDER + subpath;
            
            // Creation errors are swallowed, so the path is returned even if it does not exist;
            // callers only find out when they use it.
            try
            {
                if (!Directory.Exists(Source))
                {
                    Directory.CreateDirectory(Source);
                }
            }
            catch {

            }

            return Source;
        }
        
        public static string getConfigFileName()
        {
            return CONFIG_FILE;
        }
        
        /// <summary>
        /// Full path to the JSON config in the app-data folder.
        /// </summary>
        public static string getConfigFile()
        {
            return getConfigFolder() + CONFIG_FILE;
        }

        //Temporal Folders

        //Gets general temporal folder for all updates
        public static string getTempFolder()
        {
            // Path.GetTempPath already ends with a separator. This folder is not created here.
            return Path.GetTempPath() + TMP_DATA_FOLDER;
        }

        //Gets temporal folder for update
        public static string getTempFolderForUpdate(UPDATE_TYPE updatetype, JObject data)
        {
            // Path layout is temp, app folder, type folder, version. For example, SOFTWARE with
            // version "1.2.3" gives ".../software/1.2.3/". CreateDirectory also creates any
            // missing parent folders. A missing "version" key yields an empty segment.
            string Source = getTempFolder() + updateTypeToFolderString(updatetype) + Path.DirectorySeparatorChar +
                                    (string)data["version"] + Path.DirectorySeparatorChar;
           
            try
            {
                if (!Directory.Exists(Source))
                {
                    Directory.CreateDirectory(Source);
                }

                return Source;
            }
            catch (Exception ex)
            {
                // Rethrown with the folder path; the original exception type is not kept.
                throw new Exception("Error Creating temp Folder: " + Source + " - " + ex.Message);
            }
        }

        /// <summary>
        /// The "unpacked" subfolder of the SOFTWARE temp folder for that version; both levels are
        /// created if absent.
        /// </summary>
        public static string getUnpackFolder(JObject data)
        {
            String Source = getTempFolderForUpdate(UPDATE_TYPE.SOFTWARE, data) + "unpacked" + Path.DirectorySeparatorChar;

            try
            {
                if (!Directory.Exists(Source))
                {
                    Directory.CreateDirectory(Source);
                }
                return Source;
            }
            catch (Exception ex)
            {
                throw new Exception("Error Creating Unpack Folder: " + Source + " - " + ex.Message);
            }
        }   

    }
}
