using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using UpdateLib;
using Xunit;

// ObleVel started as its users start it, on its port 9009
public class ObleVelProcess : IDisposable
{
    public const string Exe = "609__340200000__obleVel_dotnet.exe";
    public readonly Process Process;

    public ObleVelProcess()
    {
        Process = Process.Start(new ProcessStartInfo("mono", Exe) { WorkingDirectory = Utils.GetProcessPath(), UseShellExecute = false });
        // Wait.For polls until GET / succeeds; a WebException means the server isn't listening
        // yet.
        Assert.True(Wait.For(() => { try { Get("/"); return true; } catch (WebException) { return false; } }));
    }

    public static string Get(string path)
    {
        // A new WebClient per call, so no headers carry over between requests.
        return new WebClient().DownloadString("http://127.0.0.1:9009" + path);
    }

    public static string Post(string path, string form)
    {
        var client = new WebClient();
        // The form body is sent as given, so callers must escape any & or = inside a value.
        client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
        return client.UploadString("http://127.0.0.1:9009" + path, form);
    }

    public void Dispose()
    {
        Process.Kill();
        Process.WaitForExit();
    }
}

public class ObleVelTests : IClassFixture<ObleVelProcess>
{
    private const string Ajax = "/templates/base/ajax/";

    private static JObject Send(string query)
    {
        return JObject.Parse(ObleVelProcess.Get(Ajax + "receiver_send.php?" + query));
    }

    private static string State(JObject queued)
    {
        // Reads the state of the action whose cfg_action_id came back from Send.
        return (string)JObject.Parse(ObleVelProcess.Get(Ajax + "get_config_state.php?cfg_action_id=" + queued["cfg_action_id"]))["state"]["ac_state"];
    }

    [Fact]
    public void ActionIsHandedOnceToTheReceiverAndExecutedByItsAnswer()
    {
        JObject set = Send("hexa_user=1A2B&action=SET&config_a_evt_code=PERIODO_TESTEO&config_a_value=0F");
        JObject get = Send("hexa_user=3C4D&action=GET&config_a_evt_code=SENSOR_SIRENA");
        // Queued but not yet handed to a receiver.
        Assert.Equal("SEND_PENDING", State(set));

        // The log text contains &, so the JSON is escaped to survive form decoding. The reply
        // lists the pending actions in the order they were queued.
        JArray handed = JArray.Parse(ObleVelProcess.Post("/query", "data=" + Uri.EscapeDataString("{\"msg_log\":[{\"date\":\"2026-12-10T15:00:00+00:00\",\"msg\":\"RX Modem 12 & 34\"}]}")));
        // hw_code is the account parsed as hex: 1A2B gives 0x1A2B, which is 6699.
        Assert.Equal(new[] { 0x1A2B, 0x3C4D }, new[] { (int)handed[0]["hw_code"], (int)handed[1]["hw_code"] });
        Assert.Equal(new[] { 4, 7 }, new[] { (int)handed[0]["data_msg_config_type"], (int)handed[1]["data_msg_config_type"] });
        // PERIODO_TESTEO maps to param 2050, and the value 0F arrives as 15.
        Assert.Equal(2050, (int)handed[0]["data_msg_config_param"]);
        Assert.Equal(15, (int)handed[0]["config_value"]);
        // A second poll gets nothing: each action is handed over once.
        Assert.Empty(JArray.Parse(ObleVelProcess.Post("/query", "data={\"msg_log\":[]}")));
        Assert.Contains("RX Modem 12 & 34", ObleVelProcess.Post(Ajax + "receiver_msg.php", "last_id=-1"));

        // The answer matches the SET by hw_code 6699 and evt_code 2050, and its value becomes that
        // action's ac_response.
        ObleVelProcess.Post("/action_response", "data=&hw_code=6699&type=86&evt_code=2050&value=21");
        JObject state = (JObject)JObject.Parse(ObleVelProcess.Get(Ajax + "get_config_state.php?cfg_action_id=" + set["cfg_action_id"]))["state"];
        Assert.Equal("EXECUTED", (string)state["ac_state"]);
        Assert.Equal("21", (string)state["ac_response"]);
        // The GET got no answer, so it is still waiting until the timeout below.
        Assert.Equal("WAITING_RESPONSE", State(get));

        System.Threading.Thread.Sleep(10000); // ObleVel's ACTION_TIMEOUT_SECS
        Assert.Equal("FAILED", State(get));
    }

    [Fact]
    public void ActionsThatCannotBeSentAreRefused()
    {
        Assert.Equal("Debe ingresar un numero de cuenta.", (string)Send("action=GET&config_a_evt_code=PERIODO_TESTEO")["msg"]);
        Assert.Equal("Debe ingresar un numero de cuenta.", (string)Send("hexa_user=XYZ&action=GET&config_a_evt_code=PERIODO_TESTEO")["msg"]);
        Assert.StartsWith("Tipo de mensaje inválido: PUT", (string)Send("hexa_user=1A2B&action=PUT&config_a_evt_code=PERIODO_TESTEO")["msg"]);
        Assert.Equal("Debe ingresar un valor.", (string)Send("hexa_user=1A2B&action=SET&config_a_evt_code=PERIODO_TESTEO")["msg"]);
        Assert.Equal("Debe elegir una acción válida.", (string)Send("hexa_user=1A2B&action=GET&config_a_evt_code=NO_EXISTE")["msg"]);
        // None of the refused requests was queued for the receiver.
        Assert.Empty(JArray.Parse(ObleVelProcess.Post("/query", "data={}")));
    }

    [Fact]
    public void ApplicationIsRunningOnlyWhileAnotherProcessRunsIt()
    {
        Assert.True(Utils.IsApplicationRunning(ObleVelProcess.Exe));
        Assert.False(Utils.IsApplicationRunning("NotRunning.exe"));
        Assert.NotEqual(0, Utils.GetProcessPID(ObleVelProcess.Exe));
    }
}
