using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UpdateLib;

public static class TestFolders
{
    // An empty folder of the test's own
    public static string Fresh(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), "melletra-tests", name);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        return folder;
    }
}

// The settings as the programs left them on disk
public class JsonSettings
{
    private JObject m_root;

    public static JsonSettings FromFile()
    {
        return new JsonSettings { m_root = JObject.Parse(File.ReadAllText(Folders.getConfigFile())) };
    }

    public string Get(params string[] keys)
    {
        JToken token = m_root;
        foreach (string key in keys)
        {
            token = token[key];
            if (token == null) return null;
        }
        return (string)token;
    }
}
