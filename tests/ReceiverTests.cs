/*
 * Exercises the receiver started by Receiver.EnsureStarted, one running instance shared by every
 * test here. Each test uses its own device MACs and accounts, and starts its search at the current
 * length of Receiver.Messages. That way messages from other tests and periodic heartbeats don't
 * match. Tests write Contact-ID events as frames from devices, then wait for the monitoring
 * messages and acknowledgement frames they cause. Some reach into the receiver's statics through
 * reflection to shorten intervals or switch features, restoring them in finally blocks.
 * ReceiverLogTests calls the log compression and size-capping methods directly on a fresh folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

public class ReceiverTests
{
    public ReceiverTests()
    {
        // Only the first call does any work; every test instance shares the same receiver.
        Receiver.EnsureStarted();
    }

    private static void Event(uint mac, byte[] contactId)
    {
        Receiver.Modem.Write(Receiver.FromDevice(mac, contactId));
    }

    // Once the receiver's queue to the monitoring software is empty, the index of the next message there:
    // what it queued is sent (one more time when its ACK came late)
    private static int Sent()
    {
        // colaMonitoreo is read through ICollection, since only its count is needed; zero means
        // nothing is left waiting to go to the monitoring software.
        Assert.True(Wait.For(() => ((System.Collections.ICollection)Receiver.Field("colaMonitoreo")).Count == 0));
        return Receiver.Messages.Count;
    }

    [Fact]
    public void AlarmEventGoesToTheMonitoringAndIsAcknowledgedToTheDevice()
    {
        int mark = Receiver.Messages.Count;
        byte[] alarm = Receiver.ContactId("1234", '1', "13001001");
        Event(0x4091D525, alarm);

        // The monitoring message carries the event digits without the check digit or the trailing
        // 0x20.
        Assert.Equal("5011 181234113001001", Receiver.WaitMessage("5011 181234", ref mark));
        // The acknowledgement is a 0x10 frame to the same device, whose RF data, from byte 17,
        // starts with the eight Contact-ID bytes.
        byte[] ack = Receiver.NextFrame(0x10, 0x4091D525);
        Assert.Equal(alarm.Take(8), ack.Skip(17).Take(8));
    }

    [Fact]
    public void MessageWithAWrongCheckDigitIsNotQueued()
    {
        int mark = Receiver.Messages.Count;
        byte[] wrong = Receiver.ContactId("1235", '1', "13001001");
        // Flips the low bit of the check nibble, the last nibble of byte 7, so the check fails.
        wrong[7] ^= 0x01;
        Event(0x4091D526, wrong);
        Event(0x4091D526, Receiver.ContactId("1236", '1', "13001001"));

        // The prefix matches both 1235 and 1236, so finding 1236 first shows the corrupted 1235
        // was not sent.
        Assert.Equal("5011 181236113001001", Receiver.WaitMessage("5011 18123", ref mark));
    }

    [Fact]
    public void UnacknowledgedMessageIsSentAgainAndRewrittenAsLateOnceOld()
    {
        int mark = Sent(); // no heartbeat ahead of it
        // Without an ACK the receiver sends the message again.
        Receiver.Silent = true;
        try
        {
            Event(0x4091D530, Receiver.ContactId("2222", '1', "13101002"));
            Assert.Equal("5011 182222113101002", Receiver.WaitMessage("5011 182222", ref mark));
            // Steps past the first copy to find the resend.
            mark++;
            Assert.Equal("5011 182222113101002", Receiver.WaitMessage("5011 182222", ref mark));
            Thread.Sleep(3500); // older than mensajeTimeoutS, 3 s in the tests' config.ini
        }
        finally { Receiver.Silent = false; }
        // Once older than the timeout, the still-queued message goes out in this rewritten form,
        // and with ACKs back on it is accepted.
        Assert.Equal("5011 182222175511119", Receiver.WaitMessage("5011 182222175511119", ref mark));
        Sent(); // acknowledged, the late message leaves the queue
        // The last message for the account is the rewritten one, so the original was not sent
        // after it.
        lock (Receiver.Messages) Assert.Equal("5011 182222175511119", Receiver.Messages.Last(m => m.StartsWith("5011 182222")));
    }

    [Fact]
    public void AccountHeardFromAnotherDeviceIsReportedAsCloned()
    {
        int mark = Receiver.Messages.Count;
        Event(0x4091D540, Receiver.ContactId("5555", '1', "13001001"));
        // The same account heard from a second MAC.
        Event(0x4091D541, Receiver.ContactId("5555", '1', "13001002"));

        // The second event is still forwarded, and a separate report for the account follows it.
        Receiver.WaitMessage("5011 185555113001002", ref mark);
        Assert.Equal("5011 185555138001000", Receiver.WaitMessage("5011 185555138", ref mark));
    }

    [Fact]
    public void HeartbeatIsSentEachSupervisionInterval()
    {
        int mark = Receiver.Messages.Count;
        // Heartbeats start with this prefix; the first may arrive up to one interval after mark.
        Receiver.WaitMessage("1011           @    ", ref mark, 15000);
        DateTime first = DateTime.Now;
        mark++;
        Receiver.WaitMessage("1011           @    ", ref mark, 15000);
        Assert.InRange((DateTime.Now - first).TotalSeconds, 4, 9); // supervision of 5 s in the tests' config.ini

        // an interval of a minute or more, the last heartbeat 70 s ago
        Receiver.SetField("supervision_intervalo", 65);
        try
        {
            // The last heartbeat is further back than the 65 s interval, so one is due at once,
            // well inside the 3 s wait.
            Receiver.SetField("superv", DateTime.Now.AddSeconds(-70));
            mark = Receiver.Messages.Count;
            Receiver.WaitMessage("1011           @    ", ref mark, 3000);
        }
        finally { Receiver.SetField("supervision_intervalo", 5); }
    }

    [Fact]
    public void SameEventOfADeviceWithinDeltaTIsADuplicate()
    {
        int mark = Receiver.Messages.Count;
        byte[] first = Receiver.ContactId("3333", '1', "13002003");
        byte[] second = Receiver.ContactId("3333", '3', "13002003");
        Event(0x4091D531, first);
        Receiver.WaitMessage("5011 183333113002003", ref mark);
        Event(0x4091D531, second);
        Receiver.WaitMessage("5011 183333313002003", ref mark);

        // Repeating the device's latest event within DeltaT gives D; its earlier, different event
        // gives 0.
        Assert.Equal("D", Receiver.Call("Evento_duplicado", second, "0", "4091D531"));
        Assert.Equal("0", Receiver.Call("Evento_duplicado", first, "0", "4091D531"));
        var device = ((System.Collections.Generic.Dictionary<int, Enviode1000.Program.StateXbee>)Receiver.Field("BaseDatos"))[0x4091D531];
        device.Last_time -= 1; // a minute earlier: past DeltaT (30 s)
        Assert.Equal("0", Receiver.Call("Evento_duplicado", second, "0", "4091D531"));
    }

    [Fact]
    public void WithDuplicatesAsBroadcastOnlyARepeatedEventIsAcknowledgedToAll()
    {
        if (DateTime.Now.Second > 50) Thread.Sleep(10000); // the registry keeps event times in whole minutes
        Receiver.SetField("broadcast_duplicados", true);
        try
        {
            byte[] alarm = Receiver.ContactId("6666", '1', "13004001");
            Event(0x4091D550, alarm);
            // First sighting: acknowledged to the device only.
            Receiver.NextFrame(0x10, 0x4091D550);
            Event(0x4091D550, alarm);
            // The repeat is acknowledged to the broadcast address, whose low four bytes are
            // 0000FFFF.
            Receiver.NextFrame(0x10, 0x0000FFFF);
            Event(0x4091D550, Receiver.ContactId("6666", '3', "13004001"));
            // A different qualifier is a new event, acknowledged to the device again.
            Receiver.NextFrame(0x10, 0x4091D550);
        }
        finally { Receiver.SetField("broadcast_duplicados", false); }
    }

    [Fact]
    public void OverTcpWithSerialBackupAndMultipleReportingEachMessageGoesToBothUntilTheClientLeaves()
    {
        // Restored in finally, because the test's client replaces it.
        object active = Receiver.Field("currentClient");
        Receiver.SetField("portStr", "17008");
        Receiver.Call("StartListen");
        Receiver.Silent = true; // here the TCP client acknowledges
        Receiver.SetField("BackupSerieTcp", true);
        Receiver.SetField("ReporteMultiple", true);
        Receiver.SetField("monitoreo_ip", true);
        Receiver.SetField("supervision_intervalo", 3600); // no heartbeat meanwhile
        var received = new System.Collections.Generic.List<string>();
        try
        {
            using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", 17008))
            {
                // the monitoring software answers each "%NN#message*" with its index NN
                new Thread(() =>
                {
                    var stream = client.GetStream();
                    string text = "";
                    byte[] buffer = new byte[1024];
                    int count;
                    try
                    {
                        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            text += System.Text.Encoding.ASCII.GetString(buffer, 0, count);
                            // Handles each complete %NN#...* frame in text; a partial frame stays
                            // until more bytes arrive.
                            for (int end; text.StartsWith("%") && (end = text.IndexOf('*')) > 0; text = text.Substring(end + 1))
                            {
                                // The message starts after the four characters %NN#.
                                lock (received) received.Add(text.Substring(4, end - 4));
                                // Replies with the two index characters NN as the acknowledgement.
                                stream.Write(System.Text.Encoding.ASCII.GetBytes(text.Substring(1, 2)), 0, 2);
                            }
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                // currentClient turns positive once the receiver has accepted the connection.
                Assert.True(Wait.For(() => (int)Receiver.Field("currentClient") > 0));

                int mark = Receiver.Messages.Count;
                Event(0x4091D590, Receiver.ContactId("9990", '1', "13001001"));
                Assert.True(Wait.For(() => { lock (received) return received.Contains("5011 189990113001001"); }));
                Receiver.WaitMessage("5011 189990113001001", ref mark); // and on the backup serial port
                Sent(); // its acknowledgement taken
            }
            Assert.True(Wait.For(() => (int)Receiver.Field("currentClient") == 0, 2000)); // it closed its connection: at once, not at a later failed send
        }
        finally
        {
            Receiver.SetField("monitoreo_ip", false);
            Receiver.SetField("ReporteMultiple", false);
            Receiver.SetField("BackupSerieTcp", false);
            Receiver.SetField("currentClient", active);
            Receiver.SetField("supervision_intervalo", 5);
            Receiver.Silent = false;
        }
    }

    [Fact]
    public void AutoProgrammingWithFewDevicesRegisteredSendsBothTestPeriods()
    {
        // Builds a registry entry from a MAC and an account, with fixed values for every other
        // constructor argument.
        Func<int, string, Enviode1000.Program.StateXbee> device = (mac, account) => new Enviode1000.Program.StateXbee(
            mac, account, 5, false, 0, 5, 0, new byte[9], 0, false, 0, 0, 0, 0, 0, new byte[4], 0, 0, 0, 0);
        var previous = device(0x4091D580, "8880");
        previous.peri_66 = previous.peri_6A3 = 3; // its programming got no answer
        var current = device(0x4091D581, "8881");
        object registry = Receiver.Field("BaseDatos");
        var programming = (Enviode1000.Program.cuenta_en_prog)Receiver.Field("progamando_test");
        // Makes the previous device the one whose test-period programming is in progress, with its
        // last send at 0.
        programming.MAC = previous.MAC;
        programming.ULTIMO_ENVIO = 0;
        // Takes locker1 while swapping the registry, as the other edits of BaseDatos in these
        // tests do.
        lock (Receiver.Field("locker1"))
            Receiver.SetField("BaseDatos", new System.Collections.Generic.Dictionary<int, Enviode1000.Program.StateXbee> { { previous.MAC, previous }, { current.MAC, current } });
        Receiver.SetField("frecuencia_envio_prog", 1);
        try
        {
            // Programming the current device lowers previous's two periods from 3 to 2, and sends
            // two frames to the current device, whose periods stay at 3.
            Receiver.Call("Auto_prog_senial_test", current.MAC, "8881");
            Receiver.NextFrame(0x10, 0x4091D581); // its 66 period
            Receiver.NextFrame(0x10, 0x4091D581); // its 6A3 period
            Assert.Equal(new[] { 2, 2, 3, 3 }, new[] { previous.peri_66, previous.peri_6A3, current.peri_66, current.peri_6A3 });
        }
        finally
        {
            Receiver.SetField("frecuencia_envio_prog", 0);
            lock (Receiver.Field("locker1")) Receiver.SetField("BaseDatos", registry);
        }
    }

    [Fact]
    public void DeviceSilentPastItsPeriodIsReportedDownUntilItsTestArrives()
    {
        int mark = Receiver.Messages.Count;
        Event(0x4091D532, Receiver.ContactId("4444", '1', "13003001"));
        Receiver.WaitMessage("5011 184444113003001", ref mark);

        var devices = (System.Collections.Generic.Dictionary<int, Enviode1000.Program.StateXbee>)Receiver.Field("BaseDatos");
        lock (Receiver.Field("locker1")) devices[0x4091D532].Datelastsig -= 10; // last test 10 minutes ago, its period is 5
        for (int i = 0; i < 3; i++) // MaxFail of config.ini
        {
            // One down report per allowed failure. The match is by prefix, so any other report for
            // the account fails the equality.
            Assert.Equal("5011 184444135001000", Receiver.WaitMessage("5011 1844441350", ref mark));
            mark++;
        }
        // Once the queue drains and a second passes, no fourth down report has followed.
        mark = Sent();
        Thread.Sleep(1000);
        lock (Receiver.Messages) Assert.DoesNotContain(Receiver.Messages.Skip(mark), m => m.StartsWith("5011 1844441350"));

        Event(0x4091D532, Receiver.ContactId("4444", '1', "60301000")); // periodic test 603
        // The report for its return has qualifier 3 where the down reports had 1.
        Assert.Equal("5011 184444335001000", Receiver.WaitMessage("5011 1844443350", ref mark));
        mark = Sent();
        Thread.Sleep(1000);
        // Neither kind of report comes after the return.
        lock (Receiver.Messages) Assert.DoesNotContain(Receiver.Messages.Skip(mark), m => m.StartsWith("5011 18444413500") || m.StartsWith("5011 18444433500"));
    }
}

public class ReceiverLogTests
{
    [Fact]
    public void OldLogsAreCompressedAndTheCompressedOnesKeptUnderTheCap()
    {
        // A fresh folder, so only the three files below exist.
        string folder = TestFolders.Fresh("logs");
        // Seeded random bytes hardly compress, so each .gz stays close to 700 KiB.
        var random = new Random(1);
        byte[] older = new byte[700 * 1024], newer = new byte[700 * 1024];
        random.NextBytes(older);
        random.NextBytes(newer);
        File.WriteAllBytes(Path.Combine(folder, "Demo-2026-12-01.csv"), older);
        File.WriteAllBytes(Path.Combine(folder, "Demo-2026-12-02.csv"), newer);
        File.WriteAllText(Path.Combine(folder, "Demo-2026-12-03.csv"), "today");

        string comp = Path.Combine(folder, "comp");
        // All_comp moves every log except the named current one into comp as .gz.
        Receiver.Call("All_comp", folder, comp, "Demo-2026-12-03.csv");
        Assert.Equal(new[] { "Demo-2026-12-03.csv" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        using (var gzip = new GZipStream(File.OpenRead(Path.Combine(comp, "Demo-2026-12-01.csv.gz")), CompressionMode.Decompress))
        {
            var content = new MemoryStream();
            gzip.CopyTo(content);
            Assert.Equal(older, content.ToArray());
        }

        // Makes the older compressed log two days old.
        File.SetLastWriteTime(Path.Combine(comp, "Demo-2026-12-01.csv.gz"), DateTime.Now.AddDays(-2));
        // With a cap of 1, the older compressed file is deleted and the newer one kept.
        Receiver.Call("Tamanio", comp, "Demo", ".gz", 1L, 0);
        Assert.Equal(new[] { "Demo-2026-12-02.csv.gz" }, Directory.GetFiles(comp).Select(Path.GetFileName));
    }
}
