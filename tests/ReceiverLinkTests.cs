using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class ReceiverLinkTests
{
    /// <summary>
    /// Each test starts the shared receiver; after the first, this returns at once.
    /// </summary>
    public ReceiverLinkTests()
    {
        Receiver.EnsureStarted();
    }

    private static byte[] Hex(string hex)
    {
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
    }

    [Fact]
    public void BridgeClientReachesTheModemAndHearsItsFrames()
    {
        using (var client = new TcpClient("127.0.0.1", 17002))
        {
            NetworkStream stream = client.GetStream();
            byte[] atsl = Receiver.Frame(0x08, 0x05, 0x53, 0x4C);
            byte[] corrupt = Receiver.Frame(0x08, 0x06, 0x53, 0x48);
            // With its checksum flipped, the first frame must be dropped by the bridge, so the
            // first 0x08 the modem sees is the intact one.
            corrupt[corrupt.Length - 1] ^= 0xFF;
            stream.Write(corrupt, 0, corrupt.Length);
            stream.Write(atsl, 0, atsl.Length);
            Assert.Equal(atsl, Receiver.NextFrame(0x08));

            byte[] fromDevice = Receiver.FromDevice(0x4091D550, Receiver.ContactId("6666", '1', "13001001"));
            Receiver.Modem.Write(fromDevice);
            var heard = new List<byte>();
            byte[] buffer = new byte[1024];
            client.ReceiveTimeout = 5000;
            while (heard.Count < fromDevice.Length) heard.AddRange(buffer.Take(stream.Read(buffer, 0, buffer.Length)));
            Assert.Equal(fromDevice, heard.Take(fromDevice.Length));

            Thread.Sleep(3000); // idle past the bridge timeout (2 s in the tests' config.ini)
            // Draining ends at 0 when the receiver closed the link, or at IOException on the
            // timeout.
            try { while (stream.Read(buffer, 0, buffer.Length) > 0) { } } catch (System.IO.IOException) { }
            // A write to a closed socket can still succeed locally, so several writes with pauses
            // are needed before one fails.
            Assert.Throws<System.IO.IOException>(() => { for (int i = 0; i < 5; i++) { stream.Write(atsl, 0, atsl.Length); Thread.Sleep(200); } });
        }
    }

    [Fact]
    public void HubFramesAreAnsweredDirectlyAndAlongTheirRoute()
    {
        int mark = Receiver.Messages.Count;
        // type 2: the hub 4091AA10 (account 7010) with the event of the device 4091BB10 behind it; the first frame makes it known
        byte[] hubEvent = Hex("7010020" + "1" + "00000000" + "4091BB10").Concat(Receiver.ContactId("8110", '1', "13201001")).ToArray();
        Receiver.Modem.Write(Receiver.FromDevice(0x4091AA10, hubEvent));
        Thread.Sleep(500);
        // The second frame differs only in its counter byte, which the answer echoes at reply[20].
        hubEvent[3] = 2;
        Receiver.Modem.Write(Receiver.FromDevice(0x4091AA10, hubEvent));
        Assert.Equal("5011 188110113201001", Receiver.WaitMessage("5011 188110", ref mark));
        byte[] reply = Receiver.NextFrame(0x10, 0x4091AA10);
        Assert.Equal(2, reply[19]);                                     // type 2 answer
        Assert.Equal(2, reply[20]);                                     // its counter
        // The answer carries the device's address and the event's first 8 bytes (hubEvent from
        // byte 12).
        Assert.Equal(Hex("4091BB10").Concat(hubEvent.Skip(12).Take(8)), reply.Skip(25).Take(12));

        // type 5: the same kind of frame from the hub 4091AA11 (account 7011) along the relay 4091CC11
        byte[] inner = Hex("7011020" + "1" + "00000000" + "4091BB11").Concat(Receiver.ContactId("8111", '1', "13202001")).ToArray();
        byte[] routed = Hex("0000050000010000" + "4091AA11").Concat(inner).ToArray();
        Receiver.Modem.Write(Receiver.FromDevice(0x4091CC11, routed));
        Thread.Sleep(500);
        // This is the counter byte of inner, moved on by the 12 bytes of route ahead of it.
        routed[15] = 2;
        Receiver.Modem.Write(Receiver.FromDevice(0x4091CC11, routed));
        Assert.Equal("5011 188111113202001", Receiver.WaitMessage("5011 188111", ref mark));
        reply = Receiver.NextFrame(0x10, 0x4091CC11);
        Assert.Equal(6, reply[19]);                                     // routed answer
        Assert.Equal(1, reply[22]);                                     // one hop after the relay
        Assert.Equal(Hex("4091AA11"), reply.Skip(25).Take(4));          // the hub
        Assert.Equal(2, reply[31]);                                     // its type 2 answer
        // Every offset of the routed answer is 12 more than in the direct one.
        Assert.Equal(Hex("4091BB11").Concat(inner.Skip(12).Take(8)), reply.Skip(37).Take(12));
    }

    [Fact]
    public void RemoteAtAnswerOfADeviceGoesToMelletraWithItsDataOnly()
    {
        MelletraForTests.EnsureStarted();
        Func<string[]> sent = () => { lock (MelletraForTests.Received) return MelletraForTests.Received.Where(r => r.StartsWith("/api/sendcfg ") && r.Contains("4091D570")).ToArray(); };
        object own = Receiver.Field("m_Request");
        // m_Request is restored in finally even when the wait fails, so later tests get the
        // receiver's own.
        Receiver.SetField("m_Request", MelletraForTests.Request);
        try
        {
            // 0x97 from 4091D570 for D0, status 0: a set's answer without data, a query's with one byte
            Receiver.Modem.Write(Receiver.Frame(Hex("9701" + "0013A2004091D570" + "FFFE" + "4430" + "00")));
            Receiver.Modem.Write(Receiver.Frame(Hex("9702" + "0013A2004091D570" + "FFFE" + "4430" + "00" + "05")));
            Assert.True(Wait.For(() => sent().Length == 2));
        }
        finally { Receiver.SetField("m_Request", own); }
        // time, serial, status, type (01 without data, 02 with), command, data count, data
        Assert.Equal(new[] { "4091D570" + "00" + "01" + "4430" + "00", "4091D570" + "00" + "02" + "4430" + "01" + "05" }, sent().Select(r => r.Substring(21)));
    }

    [Fact]
    public void MelletraActionBecomesARadioPacketToItsDevice()
    {
        int mark = Receiver.Messages.Count;
        Receiver.Modem.Write(Receiver.FromDevice(0x4091D560, Receiver.ContactId("7777", '1', "13001001")));
        Receiver.WaitMessage("5011 187777", ref mark);
        // The event makes account 7777 known at 4091D560, and taking its acknowledgement moves the
        // cursor past it. The next 0x10 to that device is the action's packet.
        Receiver.NextFrame(0x10, 0x4091D560); // the event's acknowledge

        var action = new Hashtable { { "action_type", "CONFIG_A" }, { "company_code", (byte)0 }, { "receiver_code", (byte)0 }, { "hw_code", (ushort)0x7777 },
            { "hw_serial", 0u }, { "data_msg_config_type", (byte)4 }, { "data_msg_config_param", (ushort)0x0802 }, { "config_value", (byte)0x0F } };
        var reset = new Hashtable { { "action_type", "RESET" }, { "company_code", (byte)0 }, { "receiver_code", (byte)0 }, { "hw_code", (ushort)0x7778 }, { "hw_serial", 0x4091D561u } };
        Receiver.Call("recibirAcciones", new List<Hashtable> { action, reset });

        // A 0x10 frame's RF data starts at byte 17: 3 header bytes and 14 of type, id, addresses,
        // radius and options.
        Assert.Equal(Hex("7777564802" + "0F11"), Receiver.NextFrame(0x10, 0x4091D560).Skip(17).Take(7));
        Assert.Equal(Hex("7778471111111111"), Receiver.NextFrame(0x10, 0x4091D561).Skip(17).Take(7).Concat(new byte[] { 0x11 }));
    }
}
