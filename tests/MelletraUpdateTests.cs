/*
 * Runs the updater as a separate mono process in a fresh install folder, and checks three outcomes
 * of one update from version 7 to 8. The constructor copies the updater and its libraries there
 * and writes version 7 of payload.txt. It builds a zip holding version 8 and serves it, with its
 * MD5 and the update description, from a local HTTP server. That server's address and key go into
 * the settings. Each test starts the updater and reads its standard output for a closing message,
 * then checks the payload, the backup folder and the stored current version.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UpdateLib;
using Xunit;

// MelletraUpdate run as the device runs it: mono MelletraUpdate.exe in an install folder of its own
public class MelletraUpdateTests
{
    private readonly string m_Install = TestFolders.Fresh("update-install");
    private readonly LocalHttpServer m_Server;

    public MelletraUpdateTests()
    {
        // The updater runs from m_Install alone, so it and these assemblies are copied there from
        // the folder the tests run from.
        foreach (string file in new[] { "MelletraUpdate.exe", "UpdateLib.dll", "GuardianLib.dll", "Newtonsoft.Json.dll", "DotNetZip.dll" })
        {
            File.Copy(Path.Combine(Utils.GetProcessPath(), file), Path.Combine(m_Install, file));
        }
        File.WriteAllText(Path.Combine(m_Install, "guardian.cfg"), "NotRunning.exe\n");
        File.WriteAllText(Path.Combine(m_Install, "payload.txt"), "version 7");

        var zip = new MemoryStream();
        using (var package = new Ionic.Zip.ZipFile())
        {
            package.AddEntry("payload.txt", "version 8");
            package.Save(zip);
        }
        // The handler reads m_UpdateInfo on each request, not when it is created. A test that
        // edits it before starting the updater therefore changes what the updater is told. Any
        // other path gets null.
        m_Server = new LocalHttpServer((path, body) => path.StartsWith("/api/update?api_key=TESTKEY") ? m_UpdateInfo.ToString() : null);
        m_Server.Files["/soft/downloads/soft_8.zip"] = zip.ToArray();
        // Lowercase hex MD5 of the exact bytes served, so the checksum matches unless a test
        // overwrites it.
        string md5 = string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(zip.ToArray()).Select(b => b.ToString("x2")));
        m_UpdateInfo = new JObject { { "software", new JObject { { "version", "8" }, { "file", "soft_8.zip" }, { "checksum", md5 } } } };

        ULSettings.setSettings(new Dictionary<string, string> {
            { "soft_melletra_config>api_key", "TESTKEY" },
            { "soft_melletra_config>receiver>hostname", "127.0.0.1:" + m_Server.Port },
            { "soft_melletra_config>receiver>protocol", "http" },
            { "soft_version>currentversion", "7" } });
    }

    private JObject m_UpdateInfo;

    private Process StartUpdater()
    {
        var info = new ProcessStartInfo("mono", "MelletraUpdate.exe") { WorkingDirectory = m_Install, UseShellExecute = false, RedirectStandardOutput = true };
        return Process.Start(info);
    }

    [Fact]
    public void NewerSoftwareIsInstalledWithTheOldFilesInABackup()
    {
        using (Process updater = StartUpdater())
        {
            // Reading stdout to its end before WaitForExit keeps the child from blocking on a full
            // pipe.
            string output = updater.StandardOutput.ReadToEnd();
            Assert.True(updater.WaitForExit(60000));
            Assert.Contains("All done", output);
        }
        Assert.Equal("version 8", File.ReadAllText(Path.Combine(m_Install, "payload.txt")));
        Assert.Equal("version 7", File.ReadAllText(Path.Combine(m_Install, "backup.7", "payload.txt")));
        Assert.Equal("8", JsonSettings.FromFile().Get("soft_version", "currentversion"));
        m_Server.Dispose();
    }

    [Fact]
    public void PackageFileThatCannotBeMovedInIsNotRecordedAsInstalled()
    {
        File.Delete(Path.Combine(m_Install, "payload.txt"));
        // A directory under the payload's name makes moving the new payload.txt into place fail.
        Directory.CreateDirectory(Path.Combine(m_Install, "payload.txt"));
        using (Process updater = StartUpdater())
        {
            string output = "";
            // Each poll appends one more line of output. The updater is killed once the abort
            // message has shown up, rather than waited for.
            Assert.True(Wait.For(() => (output += updater.StandardOutput.ReadLine() + "\n").Contains("Update aborted"), 30000));
            updater.Kill();
        }
        Assert.Equal("7", JsonSettings.FromFile().Get("soft_version", "currentversion"));
        m_Server.Dispose();
    }

    [Fact]
    public void PackageWhoseChecksumDoesNotMatchInstallsNothing()
    {
        // Well-formed 32-digit hex that is not the package's MD5.
        m_UpdateInfo["software"]["checksum"] = "0123456789abcdef0123456789abcdef";
        using (Process updater = StartUpdater())
        {
            string output = "";
            Assert.True(Wait.For(() => (output += updater.StandardOutput.ReadLine() + "\n").Contains("Checksum Failed"), 30000));
            updater.Kill();
        }
        Assert.Equal("version 7", File.ReadAllText(Path.Combine(m_Install, "payload.txt")));
        Assert.False(Directory.Exists(Path.Combine(m_Install, "backup.7")));
        Assert.Equal("7", JsonSettings.FromFile().Get("soft_version", "currentversion"));
        m_Server.Dispose();
    }
}
