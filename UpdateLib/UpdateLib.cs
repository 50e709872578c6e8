/*
 * Downloads update files named by server data into a temp folder, checks each one against its MD5
 * checksum, unpacks zip archives, and records installed versions through ULSettings. The update
 * and download base URLs are read once, when the class is first used, so later changes to the
 * hostname settings do not reach them. Each download method maps a JObject with "file" and
 * "checksum" fields to a path on the download server and returns the local file path. It throws if
 * the download or the checksum fails.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

using Ionic.Zip;

namespace UpdateLib {
	public class UpdateLib {
		/// <summary>
		/// These initialisers call ULSettings.getDefaultMelletraUrl, which also triggers its init:
		/// loading the settings file and starting the watcher.
		/// </summary>
		private static string UPDATE_SERVER = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.UPDATE);
		private static string DOWNLOAD_SERVER = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.DOWNLOADS);

		public UpdateLib() {
		}

		/// <summary>
		/// Hashes the whole file and writes each byte as two lowercase hex digits, giving a
		/// 32-character string. Any error is rethrown with the file name.
		/// </summary>
		protected string getFileMD5(string fileName) {
			try {
				using (FileStream file = new FileStream(fileName, FileMode.Open)) {
					MD5 md5 = new MD5CryptoServiceProvider();
					byte[] retVal = md5.ComputeHash(file);
					file.Close();

					StringBuilder sb = new StringBuilder();
					for (int i = 0; i < retVal.Length; i++) {
						sb.Append(retVal[i].ToString("x2"));
					}
					return sb.ToString();
				}
			}
			catch (Exception e) {
				throw new Exception("Error Checking MD5 for file temp Folder: " + fileName + " - " + e.Message);
			}
		}

		/// <summary>
		/// Removes the temp folder for this update together with everything in it.
		/// </summary>
		public void deleteTempDownload(Folders.UPDATE_TYPE type, JObject data) {
			Directory.Delete(Folders.getTempFolderForUpdate(type, data), true);
		}

		public string downloadConfigIni(JObject data) {
			// data must hold "file" and "checksum". The local path is the temp folder for the type
			// with the file name appended directly.
			string destFile = Folders.getTempFolderForUpdate(Folders.UPDATE_TYPE.CONFIG_INI, data) + data["file"];
			downloadUpdateFile("/config/" + (string)data["file"], destFile, (string)data["checksum"]);
			return destFile;
		}

		public string downloadUpdateZip(JObject data) {
			string destFile = Folders.getTempFolderForUpdate(Folders.UPDATE_TYPE.SOFTWARE, data) + data["file"];
			downloadUpdateFile("/downloads/" + (string)data["file"], destFile, (string)data["checksum"]);
			return destFile;
		}

		public string downloadScriptZip(JObject data) {
			string destFile = Folders.getTempFolderForUpdate(Folders.UPDATE_TYPE.SCRIPT, data) + data["file"];
			downloadUpdateFile("/script/" + (string)data["file"], destFile, (string)data["checksum"]);
			return destFile;
		}

		/// <summary>
		/// The checksum is checked only after the download succeeds. On a mismatch, the file stays
		/// at destfile and an exception is thrown.
		/// </summary>
		protected void downloadUpdateFile(string sourceFile, string destfile, string MD5) {
			using (var client = new WebClient()) {
				try {
					client.DownloadFile(new Uri(DOWNLOAD_SERVER + sourceFile), destfile);
				}
				catch (Exception e) {
					throw new Exception("Error Downloading Update File: " + sourceFile + " - " + e.Message);
				}

				checkFileMD5(destfile, MD5);
			}
		}

		/// <summary>
		/// Files that already exist in destination are overwritten without notice.
		/// </summary>
		public void extractUpdateZip(string destination, string file) {
			try {
				using (var zip = ZipFile.Read(file)) {
					zip.ExtractAll(destination, ExtractExistingFileAction.OverwriteSilently);
				}
			}
			catch (Exception e) {
				throw new Exception("Error Unpacking Update File: " + file + " - " + e.Message);
			}
		}

		/// <summary>
		/// Both sides are lowercased before comparing, so an uppercase checksum from the server
		/// still matches.
		/// </summary>
		private void checkFileMD5(string file, string MD5) {
			string realMD5 = getFileMD5(file).ToLower();

			if (realMD5 == MD5.ToLower()) {
				System.Diagnostics.Debug.WriteLine("MD5 OK");
			}
			else {
				System.Diagnostics.Debug.WriteLine("MD5 FAIL");
				throw new Exception("Update File Checksum Failed: " + file);
			}
		}

		/// <summary>
		/// Both keys go through one setSettings call, so they are saved together. The date uses the
		/// current culture's format.
		/// </summary>
		public void saveInstalledVersion(JObject updateinfo) {
			Dictionary<string, string> settings = new Dictionary<string, string>();
			settings.Add("soft_version>currentversion", (string)updateinfo["software"]["version"]);
			settings.Add("soft_version>lastupdate", DateTime.Now.ToString());
			ULSettings.setSettings(settings);
		}

		public void saveConfigIniVersion(JObject updateinfo) {
			Dictionary<string, string> settings = new Dictionary<string, string>();
			settings.Add("config_ini_version>currentversion", (string)updateinfo["config"]["version"]);
			settings.Add("config_ini_version>lastupdate", DateTime.Now.ToString());
			ULSettings.setSettings(settings);
		}

		public void saveScriptVersion(JObject updateinfo) {
			Dictionary<string, string> settings = new Dictionary<string, string>();
			settings.Add("script_version>currentversion", (string)updateinfo["script"]["version"]);
			settings.Add("script_version>lastupdate", DateTime.Now.ToString());
			ULSettings.setSettings(settings);
		}

		/// <summary>
		/// Returns 0 when no version is stored or the stored value is not an integer.
		/// </summary>
		public int getInstalledVersion() {
			return ULSettings.getSettingInt("soft_version>currentversion");
		}

		public int getConfigIniVersion() {
			return ULSettings.getSettingInt("config_ini_version>currentversion");
		}

		public int getScriptVersion() {
			return ULSettings.getSettingInt("script_version>currentversion");
		}

		/// <summary>
		/// POSTs "report=" plus postData as ASCII form data, with the key in the query string, and
		/// parses the reply as JSON. respBody is declared outside the try so the error message can
		/// include whatever was received; it is still empty if the request itself failed.
		/// </summary>
		public JObject getUpdateInfo(string api_key, string postData = "") {
			string reqUrl = UPDATE_SERVER + "?api_key=" + api_key;

			string respBody = "";

			try {
				using (WebClient wc = new WebClient()) {
					wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
					Byte[] byteArray = Encoding.ASCII.GetBytes("report=" + postData);
					byte[] rawresp = wc.UploadData(reqUrl, "POST", byteArray);
					respBody = System.Text.Encoding.UTF8.GetString(rawresp);
				}
				JObject resp = JObject.Parse(respBody);

				return resp;
			}
			catch (Exception e) {
				throw new Exception("Error getting update info from url: " + UPDATE_SERVER + " Error:\n" + e.Message + "\nResponse:\n" + respBody);
			}
			finally {
			}
		}
	}
}
