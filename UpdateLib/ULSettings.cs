/*
 * Keeps the program's settings as one JSON object read from the config file, addressed by routes
 * whose keys are joined with '>', and maps each MelletraUrl to an endpoint URL and a polling
 * interval. The first read or write calls init, which loads the file, sets up the proxy and starts
 * a watcher that reloads the file and runs the registered callbacks when it changes on disk.
 * Writes go through setSetting or setSettings, which change s_Contents in memory and then save the
 * whole object back. A named mutex guards loads and saves. A .NET Mutex can be re-entered by the
 * thread that holds it, so the nested waits in setSettings, init, load and save do not block, as
 * long as each wait is matched by a release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

namespace UpdateLib {
	public class ULSettings {
		/// <summary>
		/// Endpoints known to the settings. getDefaultMelletraUrl resolves each one to a URL, and
		/// getDefaultMelletraIntervalMs gives an interval for the ones that have one.
		/// </summary>
		public enum MelletraUrl {
			HOSTNAME,
			SEND,
			SENDCFG,
			SENDLANVOTORCFG,
			SENDNOISECFG,
			SENDRFID,
			QUERY,
			UPDATE,
			DOWNLOADS,
			VALIDATE_KEY,
			ADMIN_SERVER_QUERY,
			ADMIN_SERVER_RESPONSE,
			REQUEST,
			REPORT,
			GENERICMSG,
			NUCLEATIONDATA
		}

		/// <summary>
		/// The mutex is named, so every process that opens this name shares the lock, not just the
		/// threads of this process.
		/// </summary>
		protected static Mutex s_FileMutex = new Mutex(false, "UpdateLib.FileMutex");
		/// <summary>
		/// Set by activateFileWatcher so the watcher is registered at most once per process.
		/// </summary>
		protected static bool s_FileWatcherActive = false;
		/// <summary>
		/// Run in order of registration after each reload caused by a change on disk.
		/// </summary>
		protected static List<FileChangeCallback> s_Callbacks = new List<FileChangeCallback>();
		/// <summary>
		/// Read first without the lock and then checked again under it, so the load and the watcher
		/// setup happen once.
		/// </summary>
		protected static bool s_Init = false;
		protected static JObject s_Contents = null;
		protected static bool s_Loaded = false; // s_Contents holds the file as last read: a save may replace it

		/// <summary>
		/// While either flag is set, OnFileChanged ignores events, so this process does not reload
		/// the file in the middle of its own read or write.
		/// </summary>
		protected static bool s_iAmSaving = false;
		protected static bool s_iAmLoading = false;

		/// <summary>
		/// Returns the live object rather than a copy. Edits to it change what getSetting sees, but
		/// they reach the file only with the next save. This method does not call init, so it can
		/// return null before any other setting call.
		/// </summary>
		public static JObject getSettingsObject() {
			return s_Contents;
		}

		/// <summary>
		/// All pairs are applied in memory first and then written by a single save, so the file is
		/// rewritten once for the whole batch.
		/// </summary>
		public static void setSettings(Dictionary<string, string> settingsDic) {
			// the file watcher must not reload the file between the change and its save
			s_FileMutex.WaitOne();
			try {
				foreach (KeyValuePair<string, string> pair in settingsDic) {
					_setSetting(pair.Key, pair.Value, false);
				}

				save();
			}
			finally {
				s_FileMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Applies one route and saves at once. If the save throws, the in-memory change has
		/// already been made.
		/// </summary>
		public static void setSetting(string route, string Value) {
			s_FileMutex.WaitOne();
			try {
				_setSetting(route, Value, true);
			}
			finally {
				s_FileMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Caller must hold the mutex. Walks the route and creates missing objects on the way. For
		/// example, "a&gt;b&gt;c" with "1" on an empty object gives {"a":{"b":{"c":"1"}}}. The cast
		/// fails if a value on the path exists but is not an object.
		/// </summary>
		protected static void _setSetting(string route, string Value, bool Save) {
			init();
			if (!s_Loaded)
				load(); // throws while the file can't be read, before a save would replace it

			JObject contents = s_Contents;
			string[] keys = route.Split('>');
			for (int i = 0; i < keys.Length - 1; i++) {
				string key = keys[i];
				if (contents[key] == null) {
					contents[key] = new JObject();
				}

				contents = (JObject)contents[key];
			}

			// The last key gets the value as a string and replaces whatever was there, even a
			// nested object.
			string idx = keys[keys.Length - 1];
			contents[idx] = Value;

			if (Save)
				save();
		}

		/// <summary>
		/// Any failure gives _default: a missing setting (int.Parse of null) or text that is not an
		/// integer.
		/// </summary>
		public static int getSettingInt(string route, int _default = 0) {
			try {
				return int.Parse(getSetting(route));
			}
			catch {
				return _default;
			}
		}

		/// <summary>
		/// Returns _default as soon as a key on the path is missing. The last token is cast to
		/// string, so a stored number comes back as its text. Reads s_Contents without taking the
		/// mutex.
		/// </summary>
		public static string getSetting(string route, string _default = null) {
			init();

			JObject contents = s_Contents;
			string[] keys = route.Split('>');
			for (int i = 0; i < keys.Length - 1; i++) {
				string key = keys[i];
				if (contents[key] != null) {
					contents = (JObject)contents[key];
				}
				else {
					return _default;
				}
			}

			string idx = keys[keys.Length - 1];
			if (contents[idx] != null) {
				return (string)contents[idx];
			}
			else {
				return _default;
			}
		}

		/// <summary>
		/// A failed load is swallowed here, leaving an empty or last-read object and s_Loaded
		/// false. The next write then retries the load and surfaces the error.
		/// </summary>
		protected static void init() {
			if (!s_Init) {
				s_FileMutex.WaitOne();
				try {
					if (!s_Init) {
						try {
							load();
						}
						catch {
						}
						s_Init = true;

						Utils.initProxy("");
						activateFileWatcher();
					}
				}
				finally {
					s_FileMutex.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// Replaces s_Contents with the parsed file; a missing file gives an empty object. s_Loaded
		/// records whether this read succeeded.
		/// </summary>
		protected static void load() {
			s_iAmLoading = true;

			string fileName = Folders.getConfigFile();
			FileStream fs = null;
			StreamReader sr = null;
			try {
				s_FileMutex.WaitOne();

				if (File.Exists(fileName)) {
					fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Read);
					sr = new StreamReader(fs);

					string json = sr.ReadToEnd();
					if (json.Length > 0) {
						// Invalid JSON throws here and is handled by the catch below.
						s_Contents = JObject.Parse(json);
					}
					else if (s_Contents == null) { // else emptied by a writer that is not done: the settings read stay
						s_Contents = new JObject();
					}
				}
				else {
					s_Contents = new JObject();
				}
				s_Loaded = true;
			}
			catch (Exception e) {
				// the settings last read stay
				s_Loaded = false;
				if (s_Contents == null)
					s_Contents = new JObject();

				// Only the message of the original error is kept in the new exception.
				throw new Exception("Error Reading Config File Update File: " + fileName + " - " + e.Message);
			}
			finally {
				s_iAmLoading = false;

				// Errors while closing or releasing are ignored, so they do not replace an
				// exception already thrown above.
				try {
					if (sr != null)
						sr.Close();
					if (fs != null)
						fs.Close();
					s_FileMutex.ReleaseMutex();
				}
				catch {
				}
			}
		}

		/// <summary>
		/// Watches the config folder, filtered to the config file name. It is called from init
		/// while the mutex is held.
		/// </summary>
		protected static void activateFileWatcher() {
			if (!s_FileWatcherActive) {
				string folder = Folders.getConfigFolder();
				Utils.RegisterFileWatcher(folder, OnFileChanged, Folders.getConfigFileName());

				s_FileWatcherActive = true;
			}
		}

		public delegate void FileChangeCallback();
		public static void addFileChangeCallback(ULSettings.FileChangeCallback callback) {
			s_Callbacks.Add(callback);
		}

		/// <summary>
		/// Reloads and notifies only for the config file name; events for other names are just
		/// logged. If the reload fails, the method returns without running callbacks or logging,
		/// and the settings last read are kept.
		/// </summary>
		protected static void OnFileChanged(object source, FileSystemEventArgs e) {
			if (s_iAmSaving || s_iAmLoading)  {
				return;
			}

			if (e.Name == Folders.getConfigFileName()) {
				try {
					load();
				}
				catch {
					return;
				}

				// Repeats the proxy setup that init does, before the callbacks run.
				Utils.initProxy("");

				foreach (FileChangeCallback callback in s_Callbacks) {
					callback();
				}
			}
			Console.WriteLine("File: " + e.FullPath + " " + e.ChangeType);
		}

		/// <summary>
		/// Writes the whole object as compact JSON on one line. FileMode.Create truncates the file
		/// first, so a reader in another process may see it empty mid-write; load keeps its earlier
		/// contents in that case.
		/// </summary>
		protected static void save() {
			s_iAmSaving = true;

			string fileName = Folders.getConfigFile();
			FileStream fs = null;
			StreamWriter sw = null;
			try {
				s_FileMutex.WaitOne();

				fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
				sw = new StreamWriter(fs);

				string json = JsonConvert.SerializeObject(s_Contents);
				if (json.Length > 0) {
					sw.WriteLine(json);
				}
			}
			catch (Exception e) {
				// s_Contents is not rolled back when writing fails.
				throw new Exception("Error Writting Config File Update File: " + fileName + " - " + e.Message);
			}
			finally {
				try {
					if (sw != null)
						sw.Close();
					if (fs != null)
						fs.Close();
					s_FileMutex.ReleaseMutex();
				}
				catch {
				}

				// Cleared only after the stream is closed, so change events raised during the
				// write are ignored.
				s_iAmSaving = false;
			}
		}

		/// <summary>
		/// Returns null for a null or empty key and for any failure of the request or of parsing
		/// the reply. Otherwise it returns the parsed reply, whatever it contains. The key is
		/// appended to the URL as given.
		/// </summary>
		public static JObject validateApiKey(string api_key) {
			if (api_key == null || api_key.Length == 0) {
				return null;
			}

			try {
				using (WebClient wc = new WebClient()) {
					byte[] rawresp = wc.DownloadData(getDefaultMelletraUrl(MelletraUrl.VALIDATE_KEY) + "?api_key=" + api_key);
					string respBody = System.Text.Encoding.UTF8.GetString(rawresp);
					return JObject.Parse(respBody);
				}
			}
			catch {
				return null;
			}
		}

		public static string getApiKey() {
			return getSetting("soft_melletra_config>api_key");
		}

		/// <summary>
		/// A stored interval takes precedence; otherwise the base value is used. For example, QUERY
		/// with no query_interval setting gives 2000. Endpoints without an interval give -1.
		/// </summary>
		public static int getDefaultMelletraIntervalMs(MelletraUrl url) {
			switch (url) {
				case MelletraUrl.SEND:
					return getSettingInt("soft_melletra_config>receiver>send_interval", getBaseDefaultMelletraIntervalMs(url));
				case MelletraUrl.SENDCFG:
					return getSettingInt("soft_melletra_config>receiver>sendcfg_interval", getBaseDefaultMelletraIntervalMs(url));
				case MelletraUrl.GENERICMSG:
					return getSettingInt("soft_melletra_config>receiver>genericmsg_interval", getBaseDefaultMelletraIntervalMs(url));
				case MelletraUrl.SENDLANVOTORCFG:
					return getSettingInt("soft_melletra_config>receiver>sendlanvotorcfg_interval", getBaseDefaultMelletraIntervalMs(url));
				case MelletraUrl.SENDNOISECFG:
					return getSettingInt("soft_melletra_config>receiver>sendnoisecfg_interval", getBaseDefaultMelletraIntervalMs(url));
				case MelletraUrl.SENDRFID:
					return getSettingInt("soft_melletra_config>receiver>query_rfid_interval", getBaseDefaultMelletraIntervalMs(url));
				case MelletraUrl.QUERY:
					return getSettingInt("soft_melletra_config>receiver>query_interval", getBaseDefaultMelletraIntervalMs(url));
				case MelletraUrl.UPDATE:
					return getSettingInt("soft_melletra_config>receiver>update_interval", getBaseDefaultMelletraIntervalMs(url));
				case MelletraUrl.REPORT:
					return getSettingInt("soft_melletra_config>receiver>report_interval", getBaseDefaultMelletraIntervalMs(url));
				default:
					return -1;
			}
		}

		/// <summary>
		/// Fallback intervals in milliseconds; -1 for endpoints that have no interval.
		/// </summary>
		protected static int getBaseDefaultMelletraIntervalMs(MelletraUrl url) {
			switch (url) {
				case MelletraUrl.SEND:
					return 5000;
				case MelletraUrl.SENDCFG:
					return 5000;
				case MelletraUrl.GENERICMSG:
					return 5000;
				case MelletraUrl.SENDLANVOTORCFG:
					return 5000;
				case MelletraUrl.SENDNOISECFG:
					return 5000;
				case MelletraUrl.SENDRFID:
					return 250;
				case MelletraUrl.QUERY:
					return 2000;
				case MelletraUrl.UPDATE:
					return 60000;
				case MelletraUrl.REPORT:
					return 43200000;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Most endpoints can be overridden one by one in the settings. UPDATE, DOWNLOADS,
		/// VALIDATE_KEY, REQUEST and REPORT are instead built from the hostname and protocol
		/// settings.
		/// </summary>
		public static string getDefaultMelletraUrl(MelletraUrl url) {
			switch (url) {
				case MelletraUrl.ADMIN_SERVER_QUERY:
					return getSetting("soft_melletra_config>receiver>admin_server_query", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.ADMIN_SERVER_RESPONSE:
					return getSetting("soft_melletra_config>receiver>admin_server_response", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.HOSTNAME:
					return getSetting("soft_melletra_config>receiver>hostname", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.SEND:
					return getSetting("soft_melletra_config>receiver>api_url_send", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.SENDCFG:
					return getSetting("soft_melletra_config>receiver>api_url_sendcfg", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.SENDLANVOTORCFG:
					return getSetting("soft_melletra_config>receiver>api_url_sendlanvotorcfg", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.SENDNOISECFG:
					return getSetting("soft_melletra_config>receiver>api_url_sendnoisecfg", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.SENDRFID:
					return getSetting("soft_melletra_config>receiver>api_url_sendrfid", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.QUERY:
					return getSetting("soft_melletra_config>receiver>api_url_query", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.GENERICMSG:
					return getSetting("soft_melletra_config>receiver>api_url_sendgenericmsg", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.NUCLEATIONDATA:
					return getSetting("soft_melletra_config>receiver>api_url_nucleationdata", getBaseDefaultMelletraUrl(url));
				case MelletraUrl.UPDATE:
				case MelletraUrl.DOWNLOADS:
				case MelletraUrl.VALIDATE_KEY:
				case MelletraUrl.REQUEST:
				case MelletraUrl.REPORT:
					return getBaseHostnameMelletraUrl(url);
				default:
					return getBaseDefaultMelletraUrl(url);
			}
		}

		protected static string getBaseHostnameMelletraUrl(MelletraUrl url) {
			string hostname = getSetting("soft_melletra_config>receiver>hostname");
			string protocol = getSetting("soft_melletra_config>receiver>protocol", "https");

			if (hostname != null) {
				hostname = protocol + "://" + hostname;
				switch (url) {
					case MelletraUrl.UPDATE:
						return hostname + "/api/update";
					case MelletraUrl.REPORT:
						return hostname + "/api/report";
					case MelletraUrl.DOWNLOADS:
						return hostname + "/soft";
					case MelletraUrl.REQUEST:
						return hostname + "/api/request";
					case MelletraUrl.VALIDATE_KEY:
						return hostname + "/api/validatekey";
				}
			}

			return getBaseDefaultMelletraUrl(url);
		}

		/// <summary>
		/// Built-in fallbacks used when no setting applies.
		/// </summary>
		protected static string getBaseDefaultMelletraUrl(MelletraUrl url) {
			switch (url) {
				case MelletraUrl.ADMIN_SERVER_QUERY:
					return "http://127.0.0.1:9009/query";
				case MelletraUrl.ADMIN_SERVER_RESPONSE:
					return "http://127.0.0.1:9009/action_response";
				case MelletraUrl.HOSTNAME:
					return "www.lanlania.com.ar";
				case MelletraUrl.SEND:
					return "https://www.lanlania.com.ar/api/send";
				case MelletraUrl.SENDCFG:
					return "https://www.lanlania.com.ar/api/sendcfg";
				case MelletraUrl.SENDLANVOTORCFG:
					return "https://www.lanlania.com.ar/api/sendlanvotorcfg";
				case MelletraUrl.SENDNOISECFG:
					return "https://www.lanlania.com.ar/api/sendnoisecfg";
				case MelletraUrl.SENDRFID:
					return "";
				case MelletraUrl.QUERY:
					return "https://www.lanlania.com.ar/api/query";
				case MelletraUrl.VALIDATE_KEY:
					return "https://www.lanlania.com.ar/api/validatekey";
				case MelletraUrl.GENERICMSG:
					return "https://www.lanlania.com.ar/api/sendgenericmsg";
				case MelletraUrl.NUCLEATIONDATA:
					return "https://www.lanlania.com.ar/api/update_nucleation_data";
				case MelletraUrl.UPDATE:
					return "https://www.lanlania.com.ar/api/update";
				case MelletraUrl.REPORT:
					return "https://www.lanlania.com.ar/api/report";
				case MelletraUrl.DOWNLOADS:
					return "https://www.lanlania.com.ar/soft";
				case MelletraUrl.REQUEST:
					return "https://www.lanlania.com.ar/api/request";
				default:
					return "";
			}
		}
	}
}
