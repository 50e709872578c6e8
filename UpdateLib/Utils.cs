using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace UpdateLib {
	public static class Utils {
		public static string GetProcessPath() {
			return GuardianLib.GuardianLib.GetProcessPath();
		}

		public static bool IsUnix() {
			return GuardianLib.GuardianLib.IsUnix();
		}

		public static FileSystemWatcher RegisterFileWatcher(string folder, FileSystemEventHandler handler, string filter = "*") {
			return GuardianLib.GuardianLib.RegisterFileWatcher(folder, handler, filter);
		}

		public static bool IsIPv4(string ip) {
			IPAddress address;
			// The dot count is needed because IPAddress.TryParse also accepts short forms: "10.1"
			// parses as 10.0.0.1.
			return ip != null && ip.Split('.').Length == 4 && IPAddress.TryParse(ip, out address) && address.AddressFamily == AddressFamily.InterNetwork;
		}

		/// <summary>
		/// Counts '\n' plus one: "a\nb\n" gives 3.
		/// </summary>
		public static int CountLinesInString(string text) {
			return text.Split('\n').Length;
		}

		// Runs a command and returns what it printed
		public static string executeCommand(string command, string arguments) {
			using (Process p = new Process()) {
				p.StartInfo.FileName = command;
				p.StartInfo.Arguments = arguments;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.RedirectStandardOutput = true;
				p.Start();
				// Output is read to the end before waiting, since waiting first can hang once the
				// child fills the pipe. Standard error isn't redirected.
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		// proxyAddress "" takes the proxy of the settings (soft_melletra_config>proxy>ip, >user, >pass); none: no proxy
		public static void initProxy(string proxyAddress) {
			if (proxyAddress == "") {
				proxyAddress = ULSettings.getSetting("soft_melletra_config>proxy>ip", "");
			}

			if (proxyAddress == "") {
				// null means no proxy at all, not the system proxy.
				WebRequest.DefaultWebProxy = null;
				return;
			}

			WebProxy proxy = new WebProxy(proxyAddress);
			string user = ULSettings.getSetting("soft_melletra_config>proxy>user", "");
			if (user != "") {
				proxy.Credentials = new NetworkCredential(user, ULSettings.getSetting("soft_melletra_config>proxy>pass", ""));
			}
			WebRequest.DefaultWebProxy = proxy;
		}

		/// <summary>
		/// Process-wide: a server certificate is accepted only when it has no policy errors.
		/// </summary>
		public static void AlwaysValidateSSL() {
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
		}

		// true when another process runs the exe; "" is this program's own exe
		public static bool IsApplicationRunning(string exeName) {
			if (exeName == "") {
				exeName = runningExe(Process.GetCurrentProcess());
			}
			return findProcess(exeName, true) != 0;
		}

		// pid of a process that runs the exe, 0 when none runs
		public static int GetProcessPID(string exeName) {
			return findProcess(exeName, false);
		}

		public static bool isMyProcessId(int pid) {
			return pid == Process.GetCurrentProcess().Id;
		}

		public static void killProcess(int pid) {
			Process.GetProcessById(pid).Kill();
		}

		/// <summary>
		/// Matches by file name only, so the same exe name in another folder counts. Returns the
		/// first match; with skipMine false that can be this process.
		/// </summary>
		private static int findProcess(string exeName, bool skipMine) {
			string name = Path.GetFileName(exeName.Trim());
			foreach (Process p in Process.GetProcesses()) {
				try {
					if ((!skipMine || !isMyProcessId(p.Id)) && Path.GetFileName(runningExe(p)) == name) {
						return p.Id;
					}
				}
				catch {
					// the process ended meanwhile or can't be read
				}
			}
			return 0;
		}

		// Under Mono every program is a mono process: the exe is the first argument that is not an option
		private static string runningExe(Process p) {
			if (!IsUnix()) {
				return p.MainModule.FileName;
			}

			// /proc cmdline holds the arguments separated by NUL characters: "mono --debug
			// App.exe" gives "App.exe".
			string[] args = File.ReadAllText("/proc/" + p.Id + "/cmdline").Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
			if (args.Length == 0 || !Path.GetFileName(args[0]).StartsWith("mono")) {
				return args.Length > 0 ? args[0] : "";
			}
			for (int i = 1; i < args.Length; i++) {
				if (!args[i].StartsWith("-")) {
					return args[i];
				}
			}
			return "";
		}
	}
}
