/*
 * Checks that the config reader program moves values from receptora.txt and proxy.txt into the
 * shared JSON settings file, and that settings routes nest keys, fall back to defaults, reload
 * after outside edits and survive a half-written file. Both tests use the one config file from
 * Folders.getConfigFile and read it back with JsonSettings to see what reached disk.
 */
using System.IO;
using UpdateLib;
using Xunit;

public class UpdateLibTests
{
    [Fact]
    public void ConfigReaderSavesTheGoodValuesAndSkipsTheBadOnes()
    {
        string folder = TestFolders.Fresh("configreader");
        // The send URL has no protocol and send_interval is not a number, so only those two should
        // be skipped; query_interval's space after "=" must still parse.
        File.WriteAllText(Path.Combine(folder, "receptora.txt"),
            "api_key = KEY-1\napi_url_send = 127.0.0.1/api/send\napi_url_query=http://127.0.0.1:1/api/query\nsend_interval=abc\nquery_interval= 2500\n");
        File.WriteAllText(Path.Combine(folder, "proxy.txt"), "ip=10.1.2.3\nport=3128\nuser=operator\npass=secret\n");
        // Blanking the proxy user first means the "operator" assert proves a fresh write, not a
        // value left by an earlier run.
        ULSettings.setSetting("soft_melletra_config>proxy>user", "");

        MelletraConfigReader.MainClass.Main(new[] { folder });

        JsonSettings settings = JsonSettings.FromFile();
        Assert.Equal("KEY-1", settings.Get("soft_melletra_config", "api_key"));
        Assert.Equal("http://127.0.0.1:1/api/query", settings.Get("soft_melletra_config", "receiver", "api_url_query"));
        Assert.Equal("2500", settings.Get("soft_melletra_config", "receiver", "query_interval"));
        Assert.NotEqual("127.0.0.1/api/send", settings.Get("soft_melletra_config", "receiver", "api_url_send"));
        Assert.NotEqual("abc", settings.Get("soft_melletra_config", "receiver", "send_interval"));
        // The ip and port lines of proxy.txt end up joined into one "ip:port" value.
        Assert.Equal("10.1.2.3:3128", settings.Get("soft_melletra_config", "proxy", "ip"));
        Assert.Equal("operator", settings.Get("soft_melletra_config", "proxy", "user"));
        Assert.Equal("secret", settings.Get("soft_melletra_config", "proxy", "pass"));
        Assert.Contains("Reading file: " + folder, File.ReadAllText(Path.Combine(folder, "resultados.txt")));
    }

    [Fact]
    public void SettingsRoutesNestKeysAndFallBackToDefaults()
    {
        ULSettings.setSetting("test_route>inner>number", "42");
        ULSettings.setSetting("test_route>inner>word", "forty");

        Assert.Equal("42", ULSettings.getSetting("test_route>inner>number"));
        Assert.Equal(42, ULSettings.getSettingInt("test_route>inner>number", 7));
        // A stored value that is not a number gives the fallback, here 7.
        Assert.Equal(7, ULSettings.getSettingInt("test_route>inner>word", 7));
        Assert.Equal("none", ULSettings.getSetting("test_route>missing>number", "none"));
        // A missing key with no default comes back null.
        Assert.Null(ULSettings.getSetting("test_route>inner>missing"));
        Assert.Equal("42", JsonSettings.FromFile().Get("test_route", "inner", "number"));

        // a hostname with no protocol is asked over https
        ULSettings.setSetting("soft_melletra_config>receiver>hostname", "127.0.0.1:1");
        // whole keeps the full text so the finally block can restore it.
        string file = Folders.getConfigFile(), whole = File.ReadAllText(file);
        var edited = Newtonsoft.Json.Linq.JObject.Parse(whole);
        ((Newtonsoft.Json.Linq.JObject)edited["soft_melletra_config"]["receiver"]).Remove("protocol");
        edited["soft_melletra_config"]["receiver"]["hostname"] = "127.0.0.1:2";
        File.WriteAllText(file, edited.ToString());
        // The file is edited outside ULSettings, so the test polls until the reload shows the new
        // hostname before checking the https default.
        Assert.True(Wait.For(() => ULSettings.getSetting("soft_melletra_config>receiver>hostname") == "127.0.0.1:2"));
        Assert.StartsWith("https://127.0.0.1:2/", ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.VALIDATE_KEY));

        // another program half way through writing the file: the settings read stay, and no save replaces the file till it reads
        try
        {
            // Half the text is not valid JSON.
            File.WriteAllText(file, whole.Substring(0, whole.Length / 2));
            System.Threading.Thread.Sleep(2000); // the file watcher tries to reload it
            Assert.Equal("42", ULSettings.getSetting("test_route>inner>number"));
            Assert.ThrowsAny<System.Exception>(() => ULSettings.setSetting("test_route>inner>word", "other"));
        }
        finally
        {
            File.WriteAllText(file, whole);
        }
        // With the file whole again, a save works and keeps the number written earlier.
        ULSettings.setSetting("test_route>inner>word", "other");
        Assert.Equal("42", JsonSettings.FromFile().Get("test_route", "inner", "number"));
    }
}
