/*
 * Runs the receiver's Main inside the test process, and lets tests act as the XBee modem and the
 * monitoring software on the far ends of two Linux pseudo-terminals. Pty opens a master, and a
 * background thread appends every byte the receiver writes to Received, under a lock on that list.
 * EnsureStarted rewrites config.ini to point at the two slave names with short test timings. It
 * then starts a thread that acknowledges monitoring messages, starts Main, and completes the
 * serial-number exchange. Tests build XBee frames and Contact-ID payloads to write, and consume
 * the receiver's output in order with NextFrame and WaitMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UpdateLib;
using Xunit;

// A Linux pseudo-terminal: the receiver opens SlaveName as a serial port, the test is the device on the other end
public class Pty
{
    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] private static extern int write(int fd, byte[] buffer, IntPtr count);

    private readonly int m_Fd;
    public readonly string SlaveName;
    public readonly List<byte> Received = new List<byte>();

    public Pty()
    {
        m_Fd = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
        // grantpt and unlockpt must run before the slave named by ptsname can be opened by the
        // receiver.
        grantpt(m_Fd);
        unlockpt(m_Fd);
        SlaveName = Marshal.PtrToStringAnsi(ptsname(m_Fd));
        new Thread(() =>
        {
            byte[] buffer = new byte[1024];
            int count;
            // Blocks in read; the loop ends when read returns 0 or -1. The thread is a background
            // one, so it doesn't keep the process alive.
            while ((count = read(m_Fd, buffer, (IntPtr)buffer.Length)) > 0)
            {
                // Readers of Received take this same lock before looking at or removing bytes.
                lock (Received) Received.AddRange(buffer.Take(count));
            }
        }) { IsBackground = true }.Start();
    }

    public void Write(byte[] data)
    {
        write(m_Fd, data, (IntPtr)data.Length);
    }
}

// The receiver's Main running in the test process, with its modem and monitoring serial ports on ptys
public static class Receiver
{
    public static Pty Modem;
    public static Pty Monitoring;
    /// <summary>
    /// Index in Modem.Received where NextFrame resumes scanning. Frames before it are consumed,
    /// whether or not they matched.
    /// </summary>
    private static int s_Frames = 0;

    // Values of the shipped config.ini the tests change, by label
    private static readonly Dictionary<string, string> s_TestConfig = new Dictionary<string, string> {
        { "Puerto serie del soft de gestion:", "/dev/null-gestion" },
        { "Espera del ACK del soft de monitoreo (x5 ms):", "100" },
        { "Timeout del mensaje (s):", "3" },
        { "Periodo de supervision de la receptora (s):", "5" },
        { "Melletra habilitado (S/N):", "N" },
        { "Puerto City TCP:", "17001" },
        { "Puerto Bridge TCP:", "17002" },
        { "Timeout Bridge TCP (s):", "2" },
        { "Receptora GPRS (S/N):", "S" },
        { "Puerto GPRS (UDP):", "27201" },
        { "Periodo de chequeo de faltas de test (ms):", "200" },
    };

    public static void EnsureStarted()
    {
        // Only the first call sets up; later calls, from every test instance, reuse the same
        // receiver.
        if (Modem != null) return;
        Assert.True((Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "").Contains("ptyioctl"),
            "the receiver's serial ports need stubs/ptyioctl.so in LD_PRELOAD (see README)");
        Modem = new Pty();
        Monitoring = new Pty();
        s_TestConfig["Puerto serie del modem:"] = Modem.SlaveName;
        s_TestConfig["Puerto serie del soft de monitoreo:"] = Monitoring.SlaveName;

        string folder = Folders.getInstallationFolder();
        string[] config = File.ReadAllLines(folder + "config.ini");
        // config.ini alternates a label line and its value line, so a matching label replaces the
        // line after it. Stopping at Length - 1 keeps i + 1 in range.
        for (int i = 0; i < config.Length - 1; i++)
        {
            if (s_TestConfig.ContainsKey(config[i])) config[i + 1] = s_TestConfig[config[i]];
        }
        File.WriteAllLines(folder + "config.ini", config);
        // Deleted so the receiver doesn't start with what an earlier run left in these files.
        File.Delete(folder + "BaseDatos.bin");
        File.Delete(folder + "queueMonitoreo.bin");

        // The acknowledging thread starts before Main, so the receiver's first messages already
        // get their ACK.
        new Thread(AnswerMonitoring) { IsBackground = true }.Start();
        // Main is static and non-public. It gets an empty args array and runs on a background
        // thread, so it ends with the test process.
        MethodInfo main = typeof(Enviode1000.Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();

        // at start the modem is asked its serial (ATSL, frame 0x08)
        byte[] atsl = NextFrame(0x08);
        // AT command response 0x88, echoing the request's frame id from byte 4, then command SL,
        // status 0, and the four serial bytes the test expects back as Mac_Xbee.
        Modem.Write(Frame(0x88, atsl[4], 0x73, 0x6C, 0x00, 0x40, 0xA1, 0xB2, 0xC3));
        Assert.True(Wait.For(() => (string)Field("Mac_Xbee") == "40A1B2C3"));
    }

    public static object Field(string name)
    {
        // Reads a static field of any visibility; an unknown name makes GetField return null and
        // GetValue throw.
        return typeof(Enviode1000.Program).GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
    }

    public static void SetField(string name, object value)
    {
        typeof(Enviode1000.Program).GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
    }

    public static object Call(string name, params object[] args)
    {
        // Exceptions thrown by the called method come back wrapped in TargetInvocationException.
        return typeof(Enviode1000.Program).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
    }

    // An XBee API frame: 0x7E, length, the data from the frame type, checksum
    public static byte[] Frame(params byte[] data)
    {
        // The checksum is 0xFF minus the low byte of the data sum. For example, Frame(0x10) gives
        // 7E 00 01 10 EF.
        return new byte[] { 0x7E, (byte)(data.Length >> 8), (byte)data.Length }.Concat(data).Concat(new[] { (byte)(0xFF - data.Sum(b => b) % 256) }).ToArray();
    }

    // A 0x90 frame from a device with that RF data
    public static byte[] FromDevice(uint mac, params byte[] rfData)
    {
        // Source address 0013A200 followed by the four mac bytes, then 16-bit address FFFE,
        // receive option 0x01, then rfData.
        return Frame(new byte[] { 0x90, 0x00, 0x13, 0xA2, 0x00, (byte)(mac >> 24), (byte)(mac >> 16), (byte)(mac >> 8), (byte)mac, 0xFF, 0xFE, 0x01 }.Concat(rfData).ToArray());
    }

    // The 9 bytes of a Contact-ID message (digits as nibbles, 0 written A, type 18, check digit, 0x20)
    public static byte[] ContactId(string account, char qualifier, string eventZone)
    {
        // Each digit becomes a nibble, 0 as 10 and A-F by their hex value. Account plus eventZone
        // must total 12 digits to give the 16 nibbles packed below.
        int[] nibbles = (account + "18" + qualifier + eventZone).Select(c => c == '0' ? 10 : Convert.ToInt32(c.ToString(), 16)).ToArray();
        // The check brings the nibble sum to a multiple of 15, and is 15 when the sum already is
        // one. For 1234, qualifier 1 and 13001001 the sum is 66, so the check is 9.
        int check = 15 - nibbles.Sum() % 15;
        nibbles = nibbles.Concat(new[] { check }).ToArray();
        // Packs the nibbles in pairs, high nibble first, into 8 bytes, then adds the trailing
        // 0x20.
        return Enumerable.Range(0, 8).Select(i => (byte)(nibbles[2 * i] << 4 | nibbles[2 * i + 1])).Concat(new byte[] { 0x20 }).ToArray();
    }

    // The next frame of that type (and destination, when given) the receiver writes to the modem
    public static byte[] NextFrame(byte type, uint to = 0, int timeoutMs = 10000)
    {
        byte[] found = null;
        Assert.True(Wait.For(() =>
        {
            lock (Modem.Received)
            {
                for (int start = s_Frames; start + 3 < Modem.Received.Count; start++)
                {
                    if (Modem.Received[start] != 0x7E) continue;
                    // The length field counts the bytes from the type up to the checksum. The
                    // whole frame adds the delimiter, the two length bytes and the checksum:
                    // length + 4.
                    int end = start + (Modem.Received[start + 1] << 8 | Modem.Received[start + 2]) + 4;
                    // A frame still arriving: give up this poll without advancing s_Frames and
                    // rescan it next time.
                    if (end > Modem.Received.Count) return false;
                    byte[] frame = Modem.Received.Skip(start).Take(end - start).ToArray();
                    s_Frames = end;
                    // Byte 3 is the frame type. In a 0x10 transmit request, bytes 9-12 are the low
                    // half of the 64-bit destination, compared big-endian. A to of 0 accepts any
                    // destination.
                    if (frame[3] == type && (to == 0 || frame.Skip(9).Take(4).SequenceEqual(BitConverter.GetBytes(to).Reverse())))
                    {
                        found = frame;
                        return true;
                    }
                    // Skips the non-matching frame; the loop's increment lands on end.
                    start = end - 1;
                }
            }
            return false;
        }, timeoutMs), "no frame 0x" + type.ToString("X2") + " to the modem");
        return found;
    }

    // Every message the monitoring software got; it answers each with ACK 0x06 unless Silent
    public static readonly List<string> Messages = new List<string>();
    public static volatile bool Silent = false;

    private static void AnswerMonitoring()
    {
        while (true)
        {
            lock (Monitoring.Received)
            {
                int end;
                // Messages end with byte 20; each is removed together with its terminator.
                while ((end = Monitoring.Received.IndexOf(20)) >= 0)
                {
                    lock (Messages) Messages.Add(Encoding.ASCII.GetString(Monitoring.Received.Take(end).ToArray()));
                    Monitoring.Received.RemoveRange(0, end + 1);
                    // While Silent, the receiver waits for an ACK that doesn't come.
                    if (!Silent) Monitoring.Write(new byte[] { 0x06 });
                }
            }
            Thread.Sleep(10);
        }
    }

    // The first message from index on that starts with prefix; its index goes to index
    public static string WaitMessage(string prefix, ref int index, int timeoutMs = 10000)
    {
        string found = null;
        int from = index, at = -1;
        Assert.True(Wait.For(() =>
        {
            lock (Messages)
            {
                // Searches from the caller's index. After a hit, index points at the match, so
                // callers step past it with index++ to find the next one.
                at = Messages.FindIndex(from, m => m.StartsWith(prefix));
                if (at >= 0) found = Messages[at];
            }
            return found != null;
        }, timeoutMs), "no message " + prefix + " to the monitoring software");
        // On timeout the assert throws before index is changed.
        index = at;
        return found;
    }
}
