/*
 * Reads up to three small key/value text files (receiver, IP and proxy settings), checks each
 * value, and applies them: network settings go to the OS, proxy and receiver settings are stored
 * through ULSettings. Main takes an optional folder argument, runs the readers in a fixed order
 * (receiver, IP, proxy), then moves the run's log into resultados.txt. Each reader uses the given
 * path if that file exists and otherwise searches the drive roots and their immediate subfolders.
 * All methods write to the shared static log, which Main creates before anything else.
 */
namespace MelletraConfigReader
{   
    using System;
    using UpdateLib;
    using System.Collections.Generic;
    using System.IO;

    class MainClass
    {
        public MainClass()
        {
        }

        /// <summary>
        /// A failure anywhere in the reading steps lands in the outer catch and skips the rest,
        /// including the result copy. Failures are written to the console and appended to a
        /// separate critical log beside the process, because the normal log may be what failed.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                // This must run first, since every reader and configurator logs through s_log and
                // would throw on null otherwise.
                s_log = new ULog(Folders.LOG_CONFIGREADER);
                s_log.log(UlogType.INFO, Folders.getConfigFile());
                s_log.log(UlogType.INFO, Folders.getConfigFolder());

                string folder = "";
                string pathToWrite = "";

                if (args.Length >= 1)
                {
                    // The separator is appended so the file names below can simply be
                    // concatenated; an argument "/media/usb" becomes "/media/usb/".
                    folder = args[0].Trim() + Path.DirectorySeparatorChar;
                    s_log.log(UlogType.INFO, "ARGS PATH: " + folder);
                }

                // Even with an existing folder, each reader still falls back to searching when its
                // own file is missing there. A folder argument that doesn't exist still leaves
                // folder non-empty, so the results path below keeps using it.
                if ("" != folder && Directory.Exists(folder))
                {
                    ReadReceiverConfig(folder + "receptora.txt");
                    ReadIPConfig(folder + "ip.txt");
                    ReadProxyConfig(folder + "proxy.txt");
                }
                else
                {
                    ReadReceiverConfig();
                    ReadIPConfig();
                    ReadProxyConfig();
                }

                try
                {
                    // With no argument folder is "", so the results land in the current working
                    // directory as "resultados.txt".
                    pathToWrite = folder + "resultados.txt";
                    if (File.Exists(pathToWrite))
                    {
                        File.Delete(pathToWrite);
                    }
                    // The log is copied and then deleted, so a successful run leaves only
                    // resultados.txt. Any older copy is removed first because File.Copy without
                    // overwrite throws if the target exists.
                    File.Copy(s_log.getFilePath(), pathToWrite);
                    File.Delete(s_log.getFilePath());
                }
                catch (Exception e)
                {
                    Console.WriteLine(DateTime.Now.ToString() + " - ERROR CRITICO COPIANDO RESULTADOS: " + e.Message);
                    // The inner catch logs both paths, so a failed copy can be traced without
                    // losing the configuration that was already applied.
                    StreamWriter logFile = File.AppendText(Utils.GetProcessPath() + Path.DirectorySeparatorChar + Folders.LOG_CONFIGREADER_CRITICAL);
                    logFile.WriteLine(DateTime.Now.ToString() + " - ERROR CRITICO COPIANDO RESULTADOS: " + e.Message + "\n" + s_log.getFilePath() + "\n" + pathToWrite);
                    logFile.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(DateTime.Now.ToString() + " - ERROR CRITICO: " + e.Message);
                StreamWriter logFile = File.AppendText(Utils.GetProcessPath() + Path.DirectorySeparatorChar + Folders.LOG_CONFIGREADER_CRITICAL);
                logFile.WriteLine(DateTime.Now.ToString() + " - ERROR CRITICO: " + e.Message);
                logFile.Close();
            }
        }

        /// <summary>
        /// On Unix, removable media are looked for under these mount roots and one folder below
        /// them.
        /// </summary>
        protected static string[] UnixSearchFolders()
        {
            string[] folders = {
                "/media",
                "/mnt"
            };

            return folders;
        }

        /// <summary>
        /// Fixed drive letters C through I; roots that don't exist are skipped by FindFile.
        /// </summary>
        protected static string[] WinSearchFolders()
        {
            string[] folders = {
                "C:\\",
                "D:\\",
                "E:\\",
                "F:\\",
                "G:\\",
                "H:\\",
                "I:\\"
            };

            return folders;
        }

        protected static string[] SearchFolder()
        {
            if (Utils.IsUnix())
            {
                return UnixSearchFolders();
            }
            else
            {
                return WinSearchFolders();
            }
        }

        /// <summary>
        /// Looks in each root, then in each immediate subfolder, and returns the first match in
        /// array order, so "/media/usb/ip.txt" is found but "/media/a/b/ip.txt" is not. Returns ""
        /// when nothing matches, which the readers treat as "skip this configuration".
        /// </summary>
        protected static string FindFile(string name)
        {
            string[] folders = SearchFolder();

            foreach (string folder in folders)
            {
                if (Directory.Exists(folder))
                {
                    string file;
                    DirectoryInfo di = new DirectoryInfo(folder);
                    file = di.FullName + Path.DirectorySeparatorChar + name;
                    if (File.Exists(file))
                    {
                        return file;
                    }

                    DirectoryInfo[] dirsInDir = di.GetDirectories();
                    foreach (DirectoryInfo dirInDir in dirsInDir)
                    {
                        file = dirInDir.FullName + Path.DirectorySeparatorChar + name;
                        if (File.Exists(file))
                        {
                            return file;
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Given "" or a path that doesn't exist, it searches for ip.txt; when no file is found,
        /// the network is left untouched.
        /// </summary>
        protected static void ReadIPConfig(string path = "")
        {
            string fileConfig = "";
            if ("" != path && File.Exists(path))
            {
                fileConfig = path;
            }
            else
            {
                fileConfig = FindFile("ip.txt");
            }

            if ("" != fileConfig)
            {
                s_log.log(UlogType.INFO, "Reading file: " + fileConfig);

                IniFile configFile = new IniFile(fileConfig);

                string ip      = configFile.GetTrimedValue("", "ip");               //The IP for eth0
                string netmask = configFile.GetTrimedValue("", "netmask");          //The netmask for eth0 
                string gateway = configFile.GetTrimedValue("", "gateway");          //The gateway for eth0 
                string dns     = configFile.GetTrimedValue("", "dns");              //The DNS to use

                // Each value may be null if the key is absent; ConfigureLan and its helpers handle
                // null themselves.
                ConfigureLan(ip, netmask, gateway, dns);
            }
        }

        protected static void ReadProxyConfig(string path = "")
        {
            string fileConfig = "";
            if ("" != path && File.Exists(path))
            {
                fileConfig = path;
            }
            else
            {
                // As with the IP file, a missing or unreadable path argument falls back to the
                // search, and no file means no proxy change.
                fileConfig = FindFile("proxy.txt");
            }

            if ("" != fileConfig)
            {
                s_log.log(UlogType.INFO, "Reading file: " + fileConfig);

                IniFile configFile = new IniFile(fileConfig);

                string ip   = configFile.GetTrimedValue("", "ip");         //The proxy IP
                string port = configFile.GetTrimedValue("", "port");       //The proxy PORT
                string user = configFile.GetTrimedValue("", "user");       //The proxy user
                string pass = configFile.GetTrimedValue("", "pass");       //The proxy pass


                ConfigureProxy(ip, port, user, pass);
            }
        }

        protected static void ReadReceiverConfig(string path = "")
        {
            string fileConfig = "";
            if ("" != path && File.Exists(path))
            {
                fileConfig = path;
            }
            else
            {
                // Found the same way as the other two files; the five values pass unchecked to
                // ConfigureReceiver, which decides which to keep.
                fileConfig = FindFile("receptora.txt");
            }

            if ("" != fileConfig)
            {
                s_log.log(UlogType.INFO, "Reading file: " + fileConfig);

                IniFile configFile = new IniFile(fileConfig);

                string api_key        = configFile.GetTrimedValue("", "api_key");        //API KEY
                string api_url_send   = configFile.GetTrimedValue("", "api_url_send");   //RECEIVER API
                string api_url_query  = configFile.GetTrimedValue("", "api_url_query");  //GENERIC MELLETRA API
                string send_interval  = configFile.GetTrimedValue("", "send_interval");  //qty of seconds
                string query_interval = configFile.GetTrimedValue("", "query_interval"); //qty of seconds

                ConfigureReceiver(api_key, api_url_send, api_url_query, send_interval, query_interval);
            }
        }
        
        /// <summary>
        /// The interface id comes from an external command; an empty result means nothing is
        /// changed. Unlike the ifup path, an invalid IP does not stop the DNS step here, so
        /// nameservers are set even when the address was rejected.
        /// </summary>
        protected static void ConfigureLanConnman(string ip, string netmask, string gateway, string dns)
        {
            //# connmanctl services (get ethernet id)
            //*AO Ethernet                ethernet_5ce0c5aecd07_cable

            // https://01.org/connman/documentation

            string ethernetID = Utils.executeCommand("/usr/local/bin/belnenix-get-ethernet-id", "").Trim();
            if (ethernetID != "")
            {
                if (ip != null && Utils.IsIPv4(ip))
                {
                    //static config
                    if (netmask == null || !Utils.IsIPv4(netmask))
                    {
                        // A missing or malformed netmask falls back to a /24 mask instead of
                        // rejecting the static setup.
                        netmask = "255.255.255.0";
                    }

                    if (netmask != null && Utils.IsIPv4(netmask) && gateway != null && Utils.IsIPv4(gateway))
                    {
                        // With a valid gateway the method gets id, "manual", ip, netmask and
                        // gateway; without one, only the address is passed.
                        s_log.log(UlogType.INFO, Utils.executeCommand("/usr/lib/connman/test/set-ipv4-method", ethernetID + " manual " + ip + " " + netmask + " " + gateway));
                    }
                    else
                    {
                        s_log.log(UlogType.INFO, Utils.executeCommand("/usr/lib/connman/test/set-ipv4-method", ethernetID + " manual " + ip));
                    }                        
                }
                else
                {
                    //Set dhcp
                    if ("auto" == ip || "dhcp" == ip)
                    {
                        s_log.log(UlogType.INFO, Utils.executeCommand("/usr/lib/connman/test/set-ipv4-method", ethernetID + " dhcp"));
                    }
                    else
                    {
                        s_log.log(UlogType.ERROR, "Not a valid ip address");
                    }
                }

                //Set dns
                string defDNS = "8.8.8.8 8.8.4.4";
                if (dns != null)
                {
                    bool validDNS = true;

                    string[] dnsIPs = dns.Split(',');
                    string vDNS = "";
                    foreach (string dnsIP in dnsIPs)
                    {
                        string vDnsIP = dnsIP.Trim();
                        if (!Utils.IsIPv4(vDnsIP))
                        {
                            validDNS = false;
                            break;
                        }
                        vDNS = vDNS + vDnsIP + " ";
                    }

                    vDNS = vDNS.Trim();

                    if (validDNS)
                    {
                        s_log.log(UlogType.INFO, Utils.executeCommand("/usr/lib/connman/test/set-nameservers", ethernetID + " " + vDNS));
                    }
                    else
                    {
                        s_log.log(UlogType.INFO, Utils.executeCommand("/usr/lib/connman/test/set-nameservers", ethernetID + " " + defDNS));
                    }                        
                }
                else
                {
                    s_log.log(UlogType.INFO, Utils.executeCommand("/usr/lib/connman/test/set-nameservers", ethernetID + " " + defDNS));
                }
            }
            else
            {
                s_log.log(UlogType.INFO, "Couldn't get the ethernet id: " + ethernetID);
            }
        }

        /// <summary>
        /// The loopback and usb0 blocks are written on every run, so the rewritten interfaces file
        /// always keeps them ahead of the eth0 section.
        /// </summary>
        static protected string s_base_interface = "auto lo\r\n" +
            "iface lo inet loopback\r\n\r\n" +
            "iface usb0 inet static\r\n" +
            "    address 192.168.7.2\r\n" +
            "    netmask 255.255.255.0\r\n" +
            "    network 192.168.7.0\r\n" +
            "    gateway 192.168.7.1\r\n\r\n";

        static protected string s_base_eth0_dhcp = "auto eth0\r\n" +
            "iface eth0 inet dhcp\r\n\r\n";

        static protected string s_base_eth0_static = "auto eth0\r\n" +
            "iface eth0 inet static\r\n" +
            "address @ADDRESS\r\n" +
            "netmask @NETMASK\r\n" +
            "gateway @GATEWAY\r\n";

        /// <summary>
        /// No trailing line break; this is always the last text written.
        /// </summary>
        static protected string s_base_eth0_nameservers = "dns-nameservers @DNS";

        /// <summary>
        /// Builds a complete interfaces text in memory and rewrites the file only when the IP is a
        /// valid address or "auto"/"dhcp"; any other value returns before touching the file.
        /// </summary>
        protected static void ConfigureLanIfup(string ip, string netmask, string gateway, string dns)
        {
            string result = s_base_interface;

            if (ip != null && Utils.IsIPv4(ip))
            {
                //static config

                if (netmask == null || !Utils.IsIPv4(netmask))
                {
                    netmask = "255.255.255.0";
                }

                if (gateway == null || !Utils.IsIPv4(gateway))
                {
                    // Without a valid gateway in the file, the current default gateway reported by
                    // the external command is reused.
                    gateway = Utils.executeCommand("/usr/local/bin/belnenix-get-default-gateway", "").Trim();
                }                

                result = result + s_base_eth0_static;
                result = result.Replace("@ADDRESS", ip);
                result = result.Replace("@NETMASK", netmask);
                result = result.Replace("@GATEWAY", gateway);
            }
            else
            {
                //Set dhcp
                if ("auto" == ip || "dhcp" == ip)
                {
                    result = result + s_base_eth0_dhcp;
                }
                else
                {
                    s_log.log(UlogType.ERROR, "Not a valid ip address");
                    return; // the interfaces stay as they are
                }
            }

            //Set dns
            string defDNS = "8.8.8.8 8.8.4.4";

            string vDNS = "";

            // Starts false so a missing dns key uses the default list; the loop below sets it back
            // to false on the first invalid entry.
            bool validDNS = false;

            if (dns != null)
            {
                validDNS = true;

                string[] dnsIPs = dns.Split(',');
                foreach (string dnsIP in dnsIPs)
                {
                    string vDnsIP = dnsIP.Trim();
                    if (!Utils.IsIPv4(vDnsIP))
                    {
                        validDNS = false;
                        break;
                    }
                    vDNS = vDNS + vDnsIP + " ";
                }

                vDNS = vDNS.Trim();

            }

            result = result + s_base_eth0_nameservers;

            result = result.Replace("@DNS", ((!validDNS) ? defDNS : vDNS));

            // Clear interfaces
            Utils.executeCommand("/usr/bin/truncate", "-s0 /etc/network/interfaces");

            // The truncate must come before this append, or the new text would be added after the
            // old configuration. The restart then applies it, and its output is logged.
            File.AppendAllText("/etc/network/interfaces", result);
            s_log.log(UlogType.INFO, Utils.executeCommand("/usr/bin/service", "networking restart"));
        }

        /// <summary>
        /// Returns false off Unix or when a helper throws, and true otherwise, even when a helper
        /// only logged an invalid value. The presence of the connman script picks which of the two
        /// methods is used.
        /// </summary>
        protected static bool ConfigureLan(string ip, string netmask, string gateway, string dns)
        {
            //Connect to LAN
            if (!Utils.IsUnix())
            {
                return false;
            }

            try
            {
                if (File.Exists("/usr/lib/connman/test/set-ipv4-method"))
                {
                    ConfigureLanConnman(ip, netmask, gateway, dns);
                }
                else
                {
                    ConfigureLanIfup(ip, netmask, gateway, dns);
                }
            }
            catch (Exception e)
            {
                s_log.log(UlogType.ERROR, e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Nothing is stored when the ip key is absent, and the method still returns true.
        /// </summary>
        protected static bool ConfigureProxy(string ip, string port, string user, string pass)
        {
            try
            {
                if (ip != null)
                {
                    if (user == null)
                    {
                        // Missing credentials become empty strings, so all three keys are always
                        // written together and earlier values are replaced.
                        user = "";
                    }
                    if (pass == null)
                    {
                        pass = "";
                    }

                    if (port != null && IsNumber(port))
                    {
                        ip = ip + ":" + port;
                    }

                    var dictionary = new Dictionary<string, string>();
                    dictionary.Add("soft_melletra_config>proxy>ip",   ip);
                    dictionary.Add("soft_melletra_config>proxy>user", user);
                    dictionary.Add("soft_melletra_config>proxy>pass", pass);

                    ULSettings.setSettings(dictionary);
                }                
            }
            catch (Exception e)
            {
                s_log.log(UlogType.ERROR, e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each value is stored only if it passes its check; a value that fails is left out of the
        /// dictionary and not written. Returns false only when logging or storing throws.
        /// </summary>
        protected static bool ConfigureReceiver(string api_key, string api_url_send, string api_url_query, string send_interval, string query_interval)
        {
            try
            {
                // The API key is masked so it never appears in the log, which is later copied to
                // resultados.txt.
                s_log.log(UlogType.INFO, "Creating config for api_key: "     + (string.IsNullOrEmpty(api_key) ? "" : "****") + 
                                         " ( api_url_send="           + api_url_send + 
                                         " api_url_query="            + api_url_query + 
                                         " send_interval="            + send_interval + 
                                         " query_interval="           + query_interval + 
                                         " )");

                var dictionary = new Dictionary<string, string>();
                if (api_key != "" && api_key != null)
                {
                    dictionary.Add("soft_melletra_config>api_key", api_key);
                }

                if (api_url_send != null && (api_url_send.ToLower().StartsWith("http://") || api_url_send.ToLower().StartsWith("https://")))
                {
                    dictionary.Add("soft_melletra_config>receiver>api_url_send", api_url_send);
                }

                if (api_url_query != null && (api_url_query.ToLower().StartsWith("http://") || api_url_query.ToLower().StartsWith("https://")))
                {
                    dictionary.Add("soft_melletra_config>receiver>api_url_query", api_url_query);
                }

                // Intervals must pass IsNumber, so "30" is kept and "30s" or " 30" is dropped.
                if (send_interval != null && IsNumber(send_interval))
                {
                    dictionary.Add("soft_melletra_config>receiver>send_interval", send_interval);
                }

                if (query_interval != null && IsNumber(query_interval))
                {
                    dictionary.Add("soft_melletra_config>receiver>query_interval", query_interval);
                }

                // Called even when nothing passed its check, in which case the dictionary is
                // empty.
                ULSettings.setSettings(dictionary);                
            }
            catch (Exception e)
            {
                s_log.log(UlogType.ERROR, e.Message);
                return false;
            }

            return true;

        }

        // a whole number written as such ("08" or "abc" are not)
        protected static bool IsNumber(string value)
        {
            int number;
            // The round trip also rejects "+5" and " 5", while "-5" passes because it prints back
            // unchanged.
            return int.TryParse(value, out number) && number.ToString() == value;
        }

        /// <summary>
        /// Shared by every method. It stays null until Main sets it, so these methods only work
        /// after Main has created the log.
        /// </summary>
        protected static ULog s_log                        = null;        
    }
}
