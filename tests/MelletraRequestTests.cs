/*
 * Tests MelletraRequest against LocalHttpServer, an in-process HTTP server whose replies all come
 * from MelletraForTests.Answer. MelletraForTests holds one shared MelletraRequest, built once by
 * EnsureStarted from each test's constructor. Its settings point every endpoint at the local
 * server with 200 intervals, and its callbacks record actions, generic messages and Lorsavo
 * commands in static lists. Tests steer the server by queuing one-shot replies in Answers and by
 * flipping Up, then read what was posted from Received. The lists are locked because the request's
 * threads fill them, and since state outlives each test, several tests clear the lists first or
 * compare against counts taken before acting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelletraRequest;
using Newtonsoft.Json.Linq;
using UpdateLib;
using Xunit;

// The one MelletraRequest of the test process (its threads are static), against a server of the test
public static class MelletraForTests
{
    public static LocalHttpServer Server;
    public static MelletraRequest.MelletraRequest Request;
    public static readonly MelletraProtocol Protocol = new MelletraProtocol();

    public static bool Up = true;
    public static readonly List<string> Received = new List<string>();      // "<endpoint> <hex frame>"
    public static readonly Queue<string> Answers = new Queue<string>();     // "<endpoint> <answer>", each given once
    public static readonly List<List<Hashtable>> Actions = new List<List<Hashtable>>();
    public static readonly List<List<Hashtable>> GenericMsgs = new List<List<Hashtable>>();
    public static readonly List<string> LorsavoCommands = new List<string>();
    public static int Queries = 0;
    public static int Refused = 0;

    public static void EnsureStarted()
    {
        // Only the first call builds anything; later ones return at once.
        if (Request != null) return;
        System.IO.File.Delete("melletra.db");
        Server = new LocalHttpServer(Answer);
        var settings = new Dictionary<string, string> {
            { "soft_melletra_config>api_key", "TESTKEY" },
            { "soft_melletra_config>receiver>hostname", "127.0.0.1:" + Server.Port },
            { "soft_melletra_config>receiver>protocol", "http" },
            { "soft_melletra_config>receiver>admin_server_query", Server.Url + "/admin/query" },
            { "soft_melletra_config>receiver>admin_server_response", Server.Url + "/admin/response" },
            { "soft_melletra_config>receiver>report_interval", "3600000" },
        };
        foreach (string api in new[] { "send", "sendcfg", "sendlanvotorcfg", "sendnoisecfg", "sendrfid", "query", "sendgenericmsg", "nucleationdata" })
        {
            // For example api_url_send becomes Server.Url + "/api/send", the path Answer later
            // sees as its endpoint.
            settings["soft_melletra_config>receiver>api_url_" + api] = Server.Url + "/api/" + api;
        }
        foreach (string interval in new[] { "send", "sendcfg", "sendlanvotorcfg", "sendnoisecfg", "query_rfid", "query", "genericmsg" })
        {
            settings["soft_melletra_config>receiver>" + interval + "_interval"] = "200";
        }
        ULSettings.setSettings(settings);

        Request = new MelletraRequest.MelletraRequest();
        Request.loadQueue();
        Request.autoSendFrames(true);
        Request.autoQueryActions(list => { lock (Actions) Actions.Add(list); });
        Request.setGenericMsgcallback(list => { lock (GenericMsgs) GenericMsgs.Add(list); });
        Request.setLorsavoSendConfigCommandCb((mac, stateType, mode, cmd, count, data) => { lock (LorsavoCommands) LorsavoCommands.Add(mac.ToString("X8") + " " + cmd + " " + data); });
    }

    // Signed and encoded as the Melletra server hands it
    public static string Signed(string signatureField, JToken data, string signature = null)
    {
        // The data is encoded with toEncString and paired with its signature under the given field
        // name. Passing a signature such as "AAAA" yields a reply whose signature does not match
        // its data.
        string enc = Protocol.toEncString(data);
        return new JObject { { signatureField, signature ?? Protocol.getSignature(enc) }, { "data", enc } }.ToString();
    }

    private static string Answer(string path, string body)
    {
        // The query string is cut off, so "/api/query?x=1" is matched as "/api/query".
        string endpoint = path.Split('?')[0];
        // Every call is counted, including those answered from Answers, so tests can wait for a
        // number of further polls.
        if (endpoint == "/api/query") Queries++;
        lock (Answers)
        {
            // Only the head of Answers is looked at, so a reply queued for another endpoint holds
            // back all later ones until that endpoint is called. The returned text drops the
            // "<endpoint> " prefix.
            if (Answers.Count > 0 && Answers.Peek().StartsWith(endpoint + " "))
            {
                return Answers.Dequeue().Substring(endpoint.Length + 1);
            }
        }
        if (endpoint == "/admin/query")
        {
            // The admin query body is kept raw, still form-encoded, for the log test.
            lock (Received) Received.Add("/admin/query " + body);
            return "[]";
        }
        if (endpoint == "/api/query") return Signed("signature", new JArray());
        if (endpoint == "/api/sendgenericmsg") return Signed("signature_data", new JArray());
        // Query and generic-message polls were answered above, so only posting endpoints see the
        // DOWN reply.
        if (!Up)
        {
            Refused++;
            return "{\"ack\": \"DOWN\"}";
        }
        if (body.StartsWith("data=") && body.Contains("&signature="))
        {
            // The text between "data=" and "&signature=" is unescaped, base64-decoded and unzipped
            // into a JSON array. Each element is then recorded as "<endpoint> <frame>".
            string enc = Uri.UnescapeDataString(body.Substring(5, body.IndexOf("&signature=") - 5));
            lock (Received)
            {
                foreach (JToken frame in JArray.Parse(Protocol.UnZipStr(Protocol.DecBase64(enc))))
                {
                    Received.Add(endpoint + " " + (string)frame);
                }
            }
        }
        return "{\"ack\": \"OK\"}";
    }
}

public class MelletraRequestTests
{
    public MelletraRequestTests()
    {
        // Every test class instance calls this, but only the first builds the shared request.
        MelletraForTests.EnsureStarted();
    }

    [Fact]
    public void AttachedFramesStayInTheDatabaseUntilTheServerTookThem()
    {
        byte[] frame = { 1, 0, 0, 0x12, 0x34, 0x18, 0x16, 0xA3, 0x11, 0x19, 0xA0, 0x40, 0x91, 0xD5, 0x25, 0, 0, 0, 1, 0x10, 0x10, 0xFF, 0xFF, 0xFF, 0xFF, 0x42 };
        string hex = BitConverter.ToString(frame).Replace("-", "");
        // The process-wide certificate callback must already be set and must reject a certificate
        // with chain errors.
        Assert.False(System.Net.ServicePointManager.ServerCertificateValidationCallback(null, null, null, System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors));

        // a frame the database can't take is not taken as queued
        new DbConnector().executeNonQuery("DROP TABLE qdata");
        Assert.ThrowsAny<Exception>(() => MelletraForTests.Request.attachFrame(frame));
        MelletraForTests.Request.loadQueue();

        // the server refuses the frames, then is down
        MelletraForTests.Up = false;
        int refused = MelletraForTests.Refused;
        MelletraForTests.Request.attachFrame(frame);
        // Waiting for at least two more refusals than before shows the frame was posted again
        // after the first DOWN.
        Assert.True(Wait.For(() => MelletraForTests.Refused > refused + 1));
        // With the server stopped, posts fail at the connection. After 800 ms the frame must still
        // be held, as a queue size of 1.
        MelletraForTests.Server.Stop();
        MelletraForTests.Up = true;
        System.Threading.Thread.Sleep(800);
        Assert.True(Wait.For(() => MelletraForTests.Request.getQueueSize() == 1));

        MelletraForTests.Server.Start();
        Assert.True(Wait.For(() => { lock (MelletraForTests.Received) return MelletraForTests.Received.Contains("/api/send " + hex); }));
        Assert.True(Wait.For(() => MelletraForTests.Request.getQueueSize() == 0)); // the queue's size leaves out what is being posted
        // After the restart the frame reached the server exactly once, with no second copy.
        lock (MelletraForTests.Received) Assert.Single(MelletraForTests.Received, "/api/send " + hex);
    }

    [Fact]
    public void ActionsAndGenericMessagesAreTakenOnlyWithTheirSignature()
    {
        var action = new JObject { { "action_type", "RESET" }, { "company_code", 0 }, { "receiver_code", 0 }, { "hw_code", 0x1234 }, { "hw_serial", 0x4091D525 } };
        var message = new JObject { { "hgm_serial", "1083299109" }, { "hgm_msg", "7E0001FF" } };
        lock (MelletraForTests.Answers)
        {
            // Both replies carry the bad signature "AAAA". Once they are consumed, two further
            // queries show they were handled, and nothing must have been passed on.
            MelletraForTests.Answers.Enqueue("/api/query " + MelletraForTests.Signed("signature", new JArray(action), "AAAA"));
            MelletraForTests.Answers.Enqueue("/api/sendgenericmsg " + MelletraForTests.Signed("signature_data", new JArray(message), "AAAA"));
        }
        Assert.True(Wait.For(() => MelletraForTests.Answers.Count == 0));
        int queries = MelletraForTests.Queries;
        Assert.True(Wait.For(() => MelletraForTests.Queries > queries + 1));
        Assert.Empty(MelletraForTests.Actions);
        Assert.Empty(MelletraForTests.GenericMsgs);

        lock (MelletraForTests.Answers)
        {
            MelletraForTests.Answers.Enqueue("/api/query " + MelletraForTests.Signed("signature", new JArray(action)));
            MelletraForTests.Answers.Enqueue("/api/sendgenericmsg " + MelletraForTests.Signed("signature_data", new JArray(message)));
        }
        Assert.True(Wait.For(() => MelletraForTests.Actions.Count == 1 && MelletraForTests.GenericMsgs.Count == 1));
        Hashtable received = MelletraForTests.Actions[0].Single();
        Assert.Equal("RESET", received["action_type"]);
        // Numbers are handed over typed: hw_code as ushort and hw_serial as uint.
        Assert.Equal((ushort)0x1234, received["hw_code"]);
        Assert.Equal(0x4091D525u, received["hw_serial"]);
        Hashtable generic = MelletraForTests.GenericMsgs[0].Single();
        // hgm_serial "1083299109" is decimal for 0x4091D525, and hgm_msg "7E0001FF" is parsed as
        // hex into the bytes 7E 00 01 FF.
        Assert.Equal(0x4091D525u, generic["mac"]);
        Assert.Equal(new byte[] { 0x7E, 0, 1, 0xFF }, generic["msg"]);
    }

    [Fact]
    public void QueryHandsTheLogToTheLocalServerAsAFormField()
    {
        // The +, & and % characters would be changed by form encoding if not escaped, so the entry
        // must come back with the exact same text.
        MelletraLog.writeLog("RX 12 + 34 & 56%");
        JToken entry = null;
        Assert.True(Wait.For(() =>
        {
            // Substring(13) drops "/admin/query " to leave the form body, whose data field holds
            // JSON with a msg_log list.
            lock (MelletraForTests.Received) entry = MelletraForTests.Received.Where(r => r.StartsWith("/admin/query "))
                .SelectMany(r => JObject.Parse(System.Web.HttpUtility.ParseQueryString(r.Substring(13))["data"])["msg_log"])
                .SingleOrDefault(e => (string)e["msg"] == "RX 12 + 34 & 56%");
            return entry != null;
        }));
        Assert.Equal(DateTime.Now.Date, ((DateTime)entry["date"]).Date);
    }

    // A Lorsavo batch: one command for the device 4091D525, two tries each given up on after a second
    private static void QueueLorsavoBatch(string retries)
    {
        // hwcc_serial 1083299109 is 0x4091D525 and hwcc_cmd 17481 is 0x4449. The callback records
        // them as "4091D525 17481 05".
        var batch = new JObject {
            { "config", new JObject { { "cac_send_ok_interval", "0" }, { "cac_send_err_interval", "0" }, { "cac_send_max_per_mac", "1" },
                                      { "cac_max_resp_time_per_mac", "1" }, { "cac_force_send", "1" } } },
            { "frames", new JArray(new JObject {
                { "hwcc_serial", "1083299109" }, { "hwcc_id", "7" }, { "hwcc_timestamp", "0" }, { "hwcc_state_type", "0" }, { "hwcc_mode", "4" },
                { "hwcc_cmd", "17481" }, { "hwcc_data_count", "1" }, { "hwcc_frame_data", "05" }, { "hwcc_state", "PENDING" },
                { "hwcc_retry_count", retries }, { "hwcc_lifetime", "60" } }) } };
        // The lists are shared with the other tests, so earlier entries are removed before this
        // batch.
        lock (MelletraForTests.LorsavoCommands) MelletraForTests.LorsavoCommands.Clear();
        lock (MelletraForTests.Received) MelletraForTests.Received.Clear();
        lock (MelletraForTests.Answers)
        {
            // Signed's output has one brace, the outer one, because its data is an encoded string.
            // The Replace therefore adds "ack": "OK" as the first field of the reply.
            MelletraForTests.Answers.Enqueue("/api/sendcfg " + MelletraForTests.Signed("signature_data", batch).Replace("{", "{ \"ack\": \"OK\", "));
        }
    }

    [Fact]
    public void ConfigCommandIsSentUntilItsAnswerFrameArrives()
    {
        QueueLorsavoBatch("5");
        Assert.True(Wait.For(() => MelletraForTests.LorsavoCommands.Count == 1));
        Assert.Equal("4091D525 17481 05", MelletraForTests.LorsavoCommands[0]);

        // the device's 0x97 answer as the receiver hands it: time, serial, status, result, command, data count
        byte[] answer = { 0, 0, 0, 0, 0x40, 0x91, 0xD5, 0x25, 0, 1, 0x44, 0x49, 0 };
        MelletraForTests.Request.attachLorsavoCfgFrame(answer);
        // Waiting 2.5 seconds, past the one-second answer time, shows no resend came after the
        // answer. The answer is posted as upper-case hex without dashes.
        System.Threading.Thread.Sleep(2500);
        Assert.Single(MelletraForTests.LorsavoCommands);
        lock (MelletraForTests.Received) Assert.Contains("/api/sendcfg " + BitConverter.ToString(answer).Replace("-", ""), MelletraForTests.Received);
    }

    [Fact]
    public void UnansweredConfigCommandIsRetriedThenCancelled()
    {
        // A retry count of "2" gives two sends of the command before a cancel record is posted to
        // /api/sendcfg.
        QueueLorsavoBatch("2");
        Assert.True(Wait.For(() => { lock (MelletraForTests.Received) return MelletraForTests.Received.Any(r => r.StartsWith("/api/sendcfg ")); }));
        Assert.Equal(new[] { "4091D525 17481 05", "4091D525 17481 05" }, MelletraForTests.LorsavoCommands);
        string cancel;
        lock (MelletraForTests.Received) cancel = MelletraForTests.Received.First(r => r.StartsWith("/api/sendcfg ")).Substring(13);
        // The cancel record ends with the serial 4091D525, the bytes 04 01, the command 4449 and a
        // zero count.
        Assert.EndsWith("4091D525040144" + "4900", cancel);

        // No third send may follow the cancel.
        System.Threading.Thread.Sleep(2500);
        Assert.Equal(2, MelletraForTests.LorsavoCommands.Count);
    }

    [Fact]
    public void UnansweredNoiseQueryIsGivenUpAndTheNextDeviceIsQueried()
    {
        // a device's noise config: queried at once, then once a period; no channels, no noise queries
        var rules = new HardwareNoiseConfig();
        rules.updateObject(new JObject { { "hwnc_state", "ACTIVE" }, { "hwnc_period", "1" }, { "hwnc_noise_test_per_channel_count", "1" },
                                         { "hwnc_signal_strength_test_count", "0" }, { "hwnc_channels_to_test", "" } });
        rules.update();
        // Right after update, with period 1 and no channels to test, no noise query is due.
        Assert.False(rules.isTimeToQueryNoise());

        var queried = new List<uint>();
        MelletraForTests.Request.setNoiseSendConfigCommandCb((mac, stateType, mode, cmd, count, data) => { lock (queried) queried.Add(mac); });
        // Each device has channels "0C" and one retry, so an unanswered query is not repeated for
        // long.
        Func<string, JObject> device = serial => new JObject {
            { "hwnc_hw_serial", serial }, { "hwnc_state", "ACTIVE" }, { "hwnc_period", "60" }, { "hwnc_noise_test_per_channel_count", "1" },
            { "hwnc_signal_strength_test_count", "0" }, { "hwnc_channels_to_test", "0C" }, { "hwnc_timestamp", "0" },
            { "hwnc_retry_count", "1" }, { "hwnc_lifetime", "60" } };
        var batch = new JObject {
            { "config", new JObject { { "cnc_send_ok_interval", "0" }, { "cnc_send_err_interval", "0" }, { "cnc_send_max_per_mac", "1" },
                                      { "cnc_max_resp_time_per_mac", "1" }, { "cnc_force_send", "1" } } },
            { "frames", new JArray(device("1083299110"), device("1083299111")) } };
        lock (MelletraForTests.Answers)
        {
            MelletraForTests.Answers.Enqueue("/api/sendnoisecfg " + MelletraForTests.Signed("signature_data", batch).Replace("{", "{ \"ack\": \"OK\", "));
        }
        // neither answers: the first is given up on after a second and the other is queried
        Assert.True(Wait.For(() => { lock (queried) return queried.Distinct().Count() == 2; }, 30000));
    }
}
