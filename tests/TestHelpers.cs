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
        // Removes what an earlier run left, so each test starts from an empty folder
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
        // Reads the file anew each time, so it shows what was saved, not what a program holds in
        // memory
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

// A web server of the test on 127.0.0.1: Handle answers each request (path and query, form body); null is a 404
public class LocalHttpServer : IDisposable
{
    public Func<string, string, string> Handle;
    public readonly System.Collections.Generic.Dictionary<string, byte[]> Files = new System.Collections.Generic.Dictionary<string, byte[]>();
    public readonly int Port;
    private System.Net.HttpListener m_Listener;

    public LocalHttpServer(Func<string, string, string> handle)
    {
        Handle = handle;
        // Port 0 lets the system pick a free port; the probe is stopped so HttpListener can bind
        // it
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        Port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Start();
    }

    public string Url { get { return "http://127.0.0.1:" + Port; } }

    public void Start()
    {
        m_Listener = new System.Net.HttpListener();
        m_Listener.Prefixes.Add(Url + "/");
        m_Listener.IgnoreWriteExceptions = true; // a client that gave up waiting (the local admin query waits 0.5 s) stops no other
        m_Listener.Start();
        // Each thread keeps its own listener, so after Stop and Start the old thread ends on the
        // closed one
        var listener = m_Listener;
        new System.Threading.Thread(() => Serve(listener)) { IsBackground = true }.Start();
    }

    // Down: connections are refused until Start
    public void Stop()
    {
        m_Listener.Close();
    }

    public void Dispose()
    {
        Stop();
    }

    private void Serve(System.Net.HttpListener listener)
    {
        while (listener.IsListening)
        {
            System.Net.HttpListenerContext context;
            // GetContext throws once the listener is closed, which ends this thread
            try { context = listener.GetContext(); } catch { return; }
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            byte[] file;
            // Files match the path without the query and take priority over Handle, answering 200
            string answer = Files.TryGetValue(context.Request.Url.AbsolutePath, out file) ? "" : Handle(context.Request.Url.PathAndQuery, body);
            context.Response.StatusCode = answer == null ? 404 : 200;
            byte[] bytes = file ?? System.Text.Encoding.UTF8.GetBytes(answer ?? "");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}

public static class Wait
{
    // Polls until the condition holds; false after the timeout
    public static bool For(Func<bool> condition, int timeoutMs = 10000)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is always checked once, even with a zero timeout
            if (watch.ElapsedMilliseconds > timeoutMs) return false;
            System.Threading.Thread.Sleep(20);
        }
        return true;
    }
}
