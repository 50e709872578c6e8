/*
 * Runs DalvaVel as a separate mono process in a fresh folder, with a generated exe.config whose
 * PortName is the port of a loopback listener owned by the test, so the test plays the receiver's
 * end of the link. ReadFrame takes each frame the program sends, and Answer sends it frames built
 * by Receiver.Frame. Each test calls Start first, since it blocks until the program connects and
 * sets m_Client, which Dispose closes after killing the process. A background thread copies the
 * program's standard output into m_Output, which Log reads under the same lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UpdateLib;
using Xunit;

// DalvaVel run as its users run it, against a bridge port of the test (the receiver's side)
public class DalvaVelTests : IDisposable
{
    private readonly string m_Folder = TestFolders.Fresh("dalvavel");
    private readonly TcpListener m_Bridge = BridgePort();
    private Process m_DalvaVel;
    private TcpClient m_Client;
    private readonly System.Collections.Generic.List<string> m_Output = new System.Collections.Generic.List<string>();

    // DalvaVel reads the port as a 16-bit number: a free one under 32768
    private static TcpListener BridgePort()
    {
        // Ports are tried from 20000 upward, and the first that binds is kept, so a port already
        // in use just moves the search on.
        for (int port = 20000; ; port++)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                return listener;
            }
            catch (SocketException) { }
        }
    }

    // DalvaVel started with these settings, but for the key, value pairs given
    private void Start(params string[] changed)
    {
        File.Copy(Path.Combine(Utils.GetProcessPath(), "DalvaVel.exe"), Path.Combine(m_Folder, "DalvaVel.exe"));
        string[][] settings = {
            new[] { "PortName", ((IPEndPoint)m_Bridge.LocalEndpoint).Port.ToString() }, new[] { "PortBaudRate", "127.0.0.1" },
            new[] { "Timeout", "10" }, new[] { "LastDL", "4091D525," }, new[] { "Lastcmd", "D405" }, new[] { "textBoxIntentos", "1" },
            new[] { "textEspera", "60" }, new[] { "IntervaloOktext", "1" }, new[] { "IntervalotextBox", "1" }, new[] { "WR", "NO" },
            new[] { "Aplicar", "NO" }, new[] { "Archivo", "none.txt" }, new[] { "TxWhenRx", "NO" }, new[] { "textBoxReintentos", "1" } };
        // changed holds key, value pairs: Start("TxWhenRx", "SI") sets TxWhenRx to SI. Single
        // throws if a key is not already in the list above.
        for (int i = 0; i < changed.Length; i += 2) settings.Single(s => s[0] == changed[i])[1] = changed[i + 1];
        File.WriteAllText(Path.Combine(m_Folder, "DalvaVel.exe.config"), "<configuration><appSettings>" +
            string.Concat(settings.Select(s => "<add key=\"" + s[0] + "\" value=\"" + s[1] + "\" />")) + "</appSettings></configuration>");

        // The working directory is the test folder, so the program's log.csv and tx_ok.txt land
        // there, where the tests read them.
        m_DalvaVel = Process.Start(new ProcessStartInfo("mono", "DalvaVel.exe") { WorkingDirectory = m_Folder, UseShellExecute = false, RedirectStandardOutput = true });
        new System.Threading.Thread(() =>
        {
            string line;
            while ((line = m_DalvaVel.StandardOutput.ReadLine()) != null) lock (m_Output) m_Output.Add(line);
        }) { IsBackground = true }.Start();
        // Blocks until DalvaVel opens its connection to the bridge port.
        m_Client = m_Bridge.AcceptTcpClient();
        // A frame that never comes makes the read throw after 10 seconds instead of hanging the
        // test.
        m_Client.ReceiveTimeout = 10000;
    }

    public void Dispose()
    {
        if (!m_DalvaVel.HasExited) m_DalvaVel.Kill();
        m_Client.Close();
        m_Bridge.Stop();
    }

    private byte[] ReadFrame()
    {
        NetworkStream stream = m_Client.GetStream();
        byte[] head = new byte[3];
        // Read may return fewer bytes than asked, so each part is read in a loop until complete.
        for (int read = 0; read < 3; ) read += stream.Read(head, read, 3 - read);
        // The frame is the three header bytes, head[2] bytes counted by the length, and one
        // checksum byte. A length of 0x10 gives 20 bytes, as in the first test.
        byte[] frame = new byte[head[2] + 4];
        head.CopyTo(frame, 0);
        for (int read = 3; read < frame.Length; ) read += stream.Read(frame, read, frame.Length - read);
        return frame;
    }

    private void Answer(params byte[] data)
    {
        byte[] frame = Receiver.Frame(data);
        m_Client.GetStream().Write(frame, 0, frame.Length);
    }

    // What DalvaVel printed (it writes log.csv with the same lines)
    private string Log()
    {
        lock (m_Output) return string.Join("\n", m_Output);
    }

    [Fact]
    public void RemoteCommandFrameCarriesTheAddressTheCommandAndItsChecksum()
    {
        Start();
        byte[] frame = ReadFrame();
        // The address bytes 40 91 D5 25 come from LastDL, and the three bytes before the checksum
        // come from Lastcmd D405.
        Assert.Equal(new byte[] { 0x7E, 0x00, 0x10, 0x17, 0x01, 0x00, 0x13, 0xA2, 0x00, 0x40, 0x91, 0xD5, 0x25, 0xFF, 0xFE, 0x00, 0x44, 0x34, 0x05, 0xED }, frame);
        // Checksum rule: all bytes after the length, checksum included, sum to 0xFF modulo 256.
        Assert.Equal(0xFF, frame.Skip(3).Sum(b => b) % 256);
    }

    [Fact]
    public void OnlyTheOkAnswerOfTheSameAddressAndCommandCounts()
    {
        Start();
        ReadFrame();
        // These three answers differ only in the last address byte (0x99 instead of 0x25) or in
        // the final status byte (0x01 instead of 0x00).
        byte[] otherAddress = { 0x97, 0x01, 0x00, 0x13, 0xA2, 0x00, 0x40, 0x91, 0xD5, 0x99, 0xFF, 0xFE, 0x44, 0x34, 0x00 };
        byte[] error = { 0x97, 0x01, 0x00, 0x13, 0xA2, 0x00, 0x40, 0x91, 0xD5, 0x25, 0xFF, 0xFE, 0x44, 0x34, 0x01 };
        byte[] ok = { 0x97, 0x01, 0x00, 0x13, 0xA2, 0x00, 0x40, 0x91, 0xD5, 0x25, 0xFF, 0xFE, 0x44, 0x34, 0x00 };
        Answer(0x8A, 0x00); // a modem status
        Answer(otherAddress);
        Answer(error);
        Assert.True(Wait.For(() => Log().Contains("RX | ERROR")));
        Assert.DoesNotContain("TX OK", Log());

        // Writing the first 6 bytes, pausing 300 ms, then the rest makes the program rebuild one
        // frame from two separate reads.
        byte[] whole = Receiver.Frame(ok); // in two TCP segments
        m_Client.GetStream().Write(whole, 0, 6);
        System.Threading.Thread.Sleep(300);
        m_Client.GetStream().Write(whole, 6, whole.Length - 6);
        Assert.True(Wait.For(() => Log().Contains("TX OK;")));
        Assert.Contains(";4091D525;D405;", Log().Split('\n').Single(l => l.StartsWith("TX OK;")));
        Assert.True(Wait.For(() => Log().Contains("Finalizado")));
        Assert.EndsWith("4091D525,", File.ReadAllText(Path.Combine(m_Folder, "tx_ok.txt")).Trim());
    }

    [Fact]
    public void WithTxWhenRxTheCommandGoesToTheAddressThatSpoke()
    {
        Start("TxWhenRx", "SI", "LastDL", "4009D525,");
        Answer(0x90, 0x00, 0x13, 0xA2, 0x00, 0x40, 0x09, 0xD5, 0x25, 0xFF, 0xFE, 0x01, 0x12, 0x34);
        // Bytes 9 to 12 of the command frame are the low four address bytes, here those of the
        // 0x90 frame's sender 4009D525.
        Assert.Equal(new byte[] { 0x40, 0x09, 0xD5, 0x25 }, ReadFrame().Skip(9).Take(4));
    }
}
