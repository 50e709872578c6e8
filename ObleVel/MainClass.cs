/*
 * Runs an HTTP server that links a browser page with a second client that polls it. The page
 * queues configuration or reset actions through receiver_send.php and polls their state through
 * get_config_state.php. The polling client posts console lines and collects pending actions at
 * /query, then reports results to /action_response. Actions sit in a list guarded by a lock on
 * itself and move from SEND_PENDING to WAITING_RESPONSE, then to EXECUTED or FAILED. Console lines
 * sit in a mutex-guarded dictionary that receiver_msg.php reads back. Any other path is served
 * from zip contents loaded at startup, before the listener starts.
 */
namespace oblevel {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using HttpServer;
    using HttpServer.BodyDecoders;
    using HttpServer.Headers;
    using Ionic.Zip;
    using Newtonsoft.Json.Linq;
    using UpdateLib;

    internal class MainClass
    {
        /// <summary>
        /// Source of action IDs; it is only incremented inside the lock on m_ActionsToSend, so IDs
        /// are unique and the first queued action gets 1.
        /// </summary>
        protected static ulong s_LastActionID = 0;

        /// <summary>
        /// One queued action, shared between the request that created it and the later /query,
        /// /action_response and get_config_state requests; it is only touched under the lock on
        /// m_ActionsToSend.
        /// </summary>
        public class ActionToSend
        {
            public MSG_TIPO type;
            /// <summary>
            /// Account number parsed from hexadecimal text, so "1A2B" is stored as 6699.
            /// </summary>
            public ushort user;
            public DATA_MSG_CONFIG_TIPO qualifier;
            public DATA_MSG_CONFIG_A_PARAM evt_code;
            /// <summary>
            /// Holds the requested value until a matching /action_response overwrites it with the
            /// reported value, which get_config_state then returns.
            /// </summary>
            public byte value;
            public Action_STATE State;
            /// <summary>
            /// Set when /query hands the action out; the timeout check measures from here.
            /// </summary>
            public DateTime sentTimestamp;
            public ulong ID;
        }
        public static void Main(string[] args)
        {
            // Refuses to start a second copy of the process, so two servers never compete for the
            // port.
            if (Utils.IsApplicationRunning("609__340200000__obleVel_dotnet.exe"))
            {
                Console.WriteLine("ERROR: Instance of ObleVel already running");
                return;
            }
            try
            {
                s_log = new ULog(Folders.LOG_OBLEVEL);
                s_log.log(UlogType.INFO, "Starting ObleVel. Listening to: " + IPAddress.Any.ToString() + " at port: " + s_port);
                // Static files must be in memory before the listener starts, because requests read
                // s_Files without any lock.
                loadResources(Utils.GetProcessPath() + Path.DirectorySeparatorChar + ZIP_NAME);
                HttpServer.HttpListener listener = HttpServer.HttpListener.Create(IPAddress.Any, s_port);
                listener.RequestReceived += OnRequest;
                listener.Start(5);
                // Requests are handled in OnRequest through the listener event, so this loop only
                // keeps the process alive while the listener runs.
                while (listener.IsStarted)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(DateTime.Now.ToString() + " - ERROR CRITICO: " + e.Message);
                StreamWriter w = File.AppendText(Utils.GetProcessPath() + Path.DirectorySeparatorChar + Folders.LOG_OBLEVEL_CRITICAL);
                w.WriteLine(DateTime.Now.ToString() + " - ERROR CRITICO: " + e.Message);
                w.WriteLine(" ERROR STACK: " + e.StackTrace);
                w.Close();
            }
        }
        /// <summary>
        /// Maps a file extension to a MIME type; an empty name, a missing extension or an unknown
        /// one falls back to text/html.
        /// </summary>
        protected static string GetContentType(string file)
        {
            if ("" != file)
            {
                switch (Path.GetExtension(file).TrimStart('.'))
                {
                    case "htm":
                    case "html":
                        return "text/html";

                    case "js":
                        return "text/javascript";

                    case "css":
                        return "text/css";

                    case "png":
                        return "image/png";

                    case "jpg":
                    case "jpeg":
                        return "image/jpeg";

                    case "gif":
                        return "image/gif";
                }
            }
            return "text/html";
        }
        /// <summary>
        /// Assigns each incoming line the next console ID and trims the history under the mutex;
        /// the finally block releases the mutex even if an item is not a JObject and the cast
        /// throws, in which case the items already added stay stored.
        /// </summary>
        public static void SaveConsoleEntries(JArray items)
        {
            m_ConsoleLogMutex.WaitOne();
            try
            {
                for (int n = 0; n < items.Count; n++)
                {
                    m_ConsoleLogID++;
                    m_ConsoleLog.Add(m_ConsoleLogID, (JObject)items[n]);
                }
                // Trimming starts only above 100 entries and then keeps roughly the newest 50:
                // with IDs 1..101 present, keys below 101 - 50 = 51 are removed, leaving 51..101.
                if (m_ConsoleLog.Count > CONSOLE_MAX_HISTORY)
                {
                    List<long> elemToRemove = new List<long>(m_ConsoleLog.Keys);
                    foreach (long elem in elemToRemove)
                    {
                        int index = (int)elem;
                        if (index < (m_ConsoleLogID - CONSOLE_MAX_HISTORY_REMOVE))
                        {
                            m_ConsoleLog.Remove(elem);
                        }
                    }
                }
            }
            finally
            {
                m_ConsoleLogMutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Builds the console poll reply; every call increments the tick counter, and only entries
        /// with an ID above last_id are returned, so a caller passing its last seen ID receives
        /// just the newer lines.
        /// </summary>
        private static string getReceiverMsg(int last_id)
        {
            JObject jObject = new JObject();
            jObject["ok"] = true;
            jObject["tick"] = new JObject();
            m_LastTickID++;
            jObject["tick"]["last_tick_id"] = m_LastTickID;
            // Reports the history limit constant, not a measured value.
            jObject["tick"]["tick_health"] = CONSOLE_MAX_HISTORY;
            jObject["tick"]["last_tick"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            JArray jArray = new JArray();
            m_ConsoleLogMutex.WaitOne();
            try
            {
                foreach (long n in m_ConsoleLog.Keys)
                {
                    if (n > last_id)
                    {
                        JObject value = m_ConsoleLog[n];
                        JObject line = new JObject();
                        line["id"] = n;
                        // A missing or unparseable "date" throws here; the finally still releases
                        // the mutex, and the exception reaches OnRequest, which then sends no
                        // body.
                        line["time"] = DateTime.Parse((string)value["date"]).ToString("yyyy-MM-dd HH:mm:ss");
                        line["msg"] = value["msg"];
                        // Each entry is prepended, so the array comes out in the reverse of the
                        // dictionary's enumeration order.
                        jArray.AddFirst(line);
                    }
                }
            }
            finally
            {
                m_ConsoleLogMutex.ReleaseMutex();
            }
            jObject["data"] = jArray;
            return jObject.ToString();
        }

        /// <summary>
        /// Any exception, including one from a null collection left by a failed readPOSTdata,
        /// yields null, so callers only check for null.
        /// </summary>
        protected static string getPOSTdata(ParameterCollection param, string name)
        {
            try
            {
                Parameter p = (Parameter)param.Get(name);
                return p.Value;
            }
            catch
            {
                return null;
            }
        }


        protected static string getGETdata(IRequest request, string name)
        {
            try
            {
                Parameter p = (Parameter)request.Parameters.Get(name);
                return p.Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes a URL-encoded body into parameters; on a decode failure it returns null, which
        /// getPOSTdata then turns into null values.
        /// </summary>
        protected static ParameterCollection readPOSTdata(IRequest request)
        {
            try
            {
                UrlDecoder decoder = new UrlDecoder();
                DecodedData data = decoder.Decode(request.Body, request.ContentType, request.Encoding);
                ParameterCollection parameters = data.Parameters;
                return parameters;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Routes by exact path, and every failure is logged rather than rethrown, so a bad request
        /// ends with an empty response body instead of stopping the server.
        /// </summary>
        public static void OnRequest(object sender, RequestEventArgs e)
        {
            try
            {
                e.Response.Connection.Type = ConnectionType.KeepAlive;
                if (e.Request.Uri.AbsolutePath == "/templates/base/ajax/receiver_send.php")
                {
                    // The account arrives as hexadecimal text and is parsed below; every check
                    // writes to the same check_error, so the message sent back is the last one
                    // set.
                    string userAcc = getGETdata(e.Request, "hexa_user");
                    string action = getGETdata(e.Request, "action");
                    DATA_MSG_CONFIG_TIPO qualifier = DATA_MSG_CONFIG_TIPO.INTERROGAR;
                    string check_error = "";
                    bool fail = false;
                    if ((userAcc == null) || (userAcc == ""))
                    {
                        fail = true;
                        check_error = "Falta definir número de abonado";
                    }
                    if (action == "GET")
                    {
                        qualifier = DATA_MSG_CONFIG_TIPO.INTERROGAR;
                    }
                    else if (action == "SET")
                    {
                        qualifier = DATA_MSG_CONFIG_TIPO.CONFIG;
                    }
                    else
                    {
                        fail = true;
                        check_error = "Tipo de mensaje inválido: " + action + " - debe ser SEND/QUERY";
                    }
                    string evt_code = getGETdata(e.Request, "config_a_evt_code");
                    string value = getGETdata(e.Request, "config_a_value");
                    // For these two parameters the value is forced to a flag: "00" stays "00", and
                    // any other input, null included, becomes "FF", which parses to 255.
                    if ((evt_code == "BUSQUEDA_MODEM_ENCENDER") || (evt_code == "REPORTE_LINEA_TEL"))
                    {
                        value = ((value == "00") ? "00" : "FF");
                    }
                    ActionToSend action2Send = new ActionToSend();
                    try
                    {
                        // Parsing fails on null, empty, non-hex or values above FFFF, so an empty
                        // account ends with this message replacing the earlier one.
                        action2Send.user = ushort.Parse(userAcc, System.Globalization.NumberStyles.HexNumber);
                        action2Send.qualifier = qualifier;
                    }
                    catch
                    {
                        fail = true;
                        check_error = "Debe ingresar un numero de cuenta.";
                    }
                    if (!fail)
                    {
                        // A reset carries no parameter or value, so evt_code and value keep their
                        // zero defaults.
                        if (evt_code == "RESET")
                        {
                            action2Send.type = MSG_TIPO.RESET;
                        }
                        else
                        {
                            action2Send.type = MSG_TIPO.CONFIG_A;
                            // A value is required only for SET; a GET with no value leaves value
                            // at 0.
                            if (((value == null) || (value.Trim().Length == 0)) && (action == "SET"))
                            {
                                fail = true;
                                check_error = "Debe ingresar un valor.";
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(value))
                                {
                                    try
                                    {
                                        // Hexadecimal, so "FF" gives 255, and "100" overflows a
                                        // byte and is rejected.
                                        action2Send.value = byte.Parse(value, System.Globalization.NumberStyles.HexNumber);
                                    }
                                    catch
                                    {
                                        fail = true;
                                        check_error = "Debe ingresar un valor.";
                                    }
                                }
                                try
                                {
                                    // Enum.Parse matches the parameter by its enum name, so the
                                    // page must send names such as "PERIODO_TESTEO"; a null name
                                    // throws and is reported as an invalid action.
                                    action2Send.evt_code = (DATA_MSG_CONFIG_A_PARAM)Enum.Parse(typeof(DATA_MSG_CONFIG_A_PARAM), evt_code);
                                }
                                catch
                                {
                                    fail = true;
                                    check_error = "Debe elegir una acción válida.";
                                }
                            }
                        }
                        if (!fail)
                        {
                            lock (m_ActionsToSend)
                            {
                                // The state is set before the item is added to the list, because a
                                // new item defaults to WAITING_RESPONSE, which is value 0.
                                action2Send.State = Action_STATE.SEND_PENDING;
                                s_LastActionID++;
                                action2Send.ID = s_LastActionID;
                                m_ActionsToSend.Add(action2Send);
                            }
                        }
                    }
                    JObject jObject = new JObject();
                    if (!fail)
                    {
                        // The ID is returned only on success; the page uses it to poll
                        // get_config_state.php.
                        jObject["cfg_action_id"] = action2Send.ID;
                    }
                    jObject["ok"] = !fail;
                    jObject["msg"] = check_error;
                    string returnString = jObject.ToString();
                    byte[] returnBytes = Encoding.UTF8.GetBytes(returnString);
                    e.Response.Body.Write(returnBytes, 0, returnBytes.Length);
                }
                else if (e.Request.Uri.AbsolutePath == "/templates/base/ajax/receiver_msg.php")
                {
                    ParameterCollection data = readPOSTdata(e.Request);
                    string lastIdStr = getPOSTdata(data, "last_id");
                    // Without last_id the value stays -1, and since console IDs start at 1 the
                    // whole stored history is returned; a non-numeric last_id throws and the reply
                    // is empty.
                    int last_id = -1;
                    if (lastIdStr != null)
                    {
                        last_id = int.Parse(lastIdStr);
                    }

                    e.Response.ContentType.Value = "text/plain";
                    string returnString = getReceiverMsg(last_id);
                    byte[] returnBytes = Encoding.UTF8.GetBytes(returnString);
                    e.Response.Body.Write(returnBytes, 0, returnBytes.Length);
                }
                else if (e.Request.Uri.AbsolutePath == "/query")
                {
                    ParameterCollection data = null;
                    string jsondata;
                    JObject jsonObject;
                    // A body that fails to decode is only logged, so the client still receives its
                    // pending actions below.
                    try
                    {
                        data = readPOSTdata(e.Request);
                        jsondata = getPOSTdata(data, "data");
                        if (jsondata != null)
                        {
                            jsonObject = JObject.Parse(jsondata);
                            if ((jsonObject["msg_log"] != null) && (((JArray)jsonObject["msg_log"]).Count > 0))
                            {
                                SaveConsoleEntries((JArray)jsonObject["msg_log"]);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        s_log.log(UlogType.ERROR, "OnRequest: URL \"/query\" failed to decode.");
                        s_log.log(UlogType.ERROR, exc.Message);
                    }
                    JArray jArray = new JArray();
                    lock (m_ActionsToSend)
                    {
                        foreach (ActionToSend item in m_ActionsToSend)
                        {
                            // Moving each pending item to WAITING_RESPONSE means an action is
                            // handed out once, to the first /query call that sees it.
                            if (item.State == Action_STATE.SEND_PENDING)
                            {
                                item.State = Action_STATE.WAITING_RESPONSE;
                                item.sentTimestamp = DateTime.Now;
                                JObject jObject = new JObject();
                                jObject["action_type"] = "CONFIG_MANUAL";
                                jObject["hw_code"] = (uint)item.user;
                                jObject["company_code"] = 0;
                                jObject["receiver_code"] = 0;
                                jObject["hw_serial"] = 0;
                                // Enum values are character codes, so RESET goes out as 71 and
                                // CONFIG_A as 86.
                                jObject["msg_type"] = (uint)item.type;
                                jObject["data_msg_config_type"] = (uint)item.qualifier;
                                // Sent as a number, so BUSQUEDA_MODEM_ENCENDER (0x080C) becomes
                                // 2060.
                                jObject["data_msg_config_param"] = (ushort)item.evt_code;
                                jObject["config_value"] = (uint)item.value;
                                jArray.Add(jObject);
                            }
                        }
                    }
                    string returnString = jArray.ToString();
                    e.Response.Body.Write(Encoding.UTF8.GetBytes(returnString), 0, returnString.Length);
                }
                else if (e.Request.Uri.AbsolutePath == "/templates/base/ajax/get_config_state.php")
                {
                    JObject jObject = new JObject();
                    jObject["ok"] = false;
                    // A missing or non-numeric ID throws here and the reply is empty.
                    UInt64 id = UInt64.Parse(getGETdata(e.Request, "cfg_action_id"));
                    lock (m_ActionsToSend)
                    {
                        // Timeouts are applied lazily while polling, only to items visited before
                        // the loop stops at the matching ID; items after it are checked on a later
                        // call.
                        foreach (ActionToSend item in m_ActionsToSend)
                        {
                            if (item.State == Action_STATE.WAITING_RESPONSE)
                            {
                                TimeSpan span = DateTime.Now - item.sentTimestamp;
                                if (span.TotalSeconds >= ACTION_TIMEOUT_SECS)
                                {
                                    // We are managing the timeouts here, after 10 seconds of waiting, it will timeout.
                                    item.State = Action_STATE.FAILED;
                                }
                            }
                            if (item.ID == id)
                            {
                                jObject["ok"] = true;
                                jObject["state"] = new JObject();
                                jObject["state"]["ac_state"] = item.State.ToString();
                                // Decimal text of the stored byte: after an executed response of
                                // 255 the page sees "255".
                                jObject["state"]["ac_response"] = item.value.ToString();
                                break;
                            }
                        }
                    }
                    string returnString = jObject.ToString();
                    e.Response.Body.Write(Encoding.UTF8.GetBytes(returnString), 0, returnString.Length);
                }
                else if (e.Request.Uri.AbsolutePath == "/action_response")
                {
                    ParameterCollection param = readPOSTdata(e.Request);
                    // All three fields are decimal text; any missing or invalid field throws, and
                    // nothing is updated.
                    byte type = byte.Parse(getPOSTdata(param, "type"));
                    ushort evt_code = ushort.Parse(getPOSTdata(param, "evt_code"));
                    byte value = byte.Parse(getPOSTdata(param, "value"));
                    lock (m_ActionsToSend)
                    {
                        // There is no break and no account comparison, so every waiting item with
                        // the same type and parameter is marked executed; items already FAILED by
                        // timeout are left as they are.
                        foreach (ActionToSend item in m_ActionsToSend)
                        {
                            if (item.State == Action_STATE.WAITING_RESPONSE)
                            {
                                // There are two cases: 
                                // 1 - Config change response - accept
                                // 2 - Reset response - accept

                                if ((byte)item.type == type && (ushort)item.evt_code == evt_code)
                                {
                                    item.State = Action_STATE.EXECUTED;
                                    item.value = value;
                                }
                                // Special case for reset where type is RESET and evt_code is zero
                                else if ((byte)item.type == type && item.type == MSG_TIPO.RESET)
                                {
                                    item.State = Action_STATE.EXECUTED;
                                    item.value = value;
                                }

                            }
                        }
                    }
                }
                else
                {
                    string fileName2be = e.Request.Uri.AbsolutePath.Substring(1);
                    // The content type is taken before "/" is remapped; for "/" the name is empty,
                    // which GetContentType maps to text/html, matching receiver.html.
                    string contentType = GetContentType(fileName2be);

                    if (e.Request.Uri.AbsolutePath == "/")
                    {
                        fileName2be = "receiver.html";
                    }
                    // Keys are the zip entry names, so a request path must match an entry's
                    // relative name exactly; an unknown name gets an empty body.
                    if (s_Files.ContainsKey(fileName2be))
                    {
                        MemoryStream tmpStr = s_Files[fileName2be];
                        e.Response.ContentType.Value = contentType;
                        // GetBuffer can be larger than the data written, so only Length bytes are
                        // sent.
                        e.Response.Body.Write(tmpStr.GetBuffer(), 0, (int)tmpStr.Length);
                    }
                }
            }
            catch (Exception exc)
            {
                s_log.log(UlogType.ERROR, "OnRequest failed to parse request.");
                s_log.log(UlogType.ERROR, exc.Message);
                s_log.log(UlogType.ERROR, "Stack:\n" + exc.StackTrace);
            }
        }

        /// <summary>
        /// Reads every zip entry into its own MemoryStream keyed by entry name; if the zip is
        /// missing nothing is loaded and every static request gets an empty body.
        /// </summary>
        protected static void loadResources(string file)
        {
            if (File.Exists(file))
            {
                using (var zip = ZipFile.Read(file))
                {
                    foreach (var itemZip in zip)
                    {
                        MemoryStream s = new MemoryStream();
                        itemZip.Extract(s);
                        s_Files[itemZip.FileName] = s;
                    }
                    zip.Dispose();
                }
            }
        }
        protected static int s_port = 9009;
        /// <summary>
        /// Seconds an action may stay in WAITING_RESPONSE before get_config_state marks it FAILED.
        /// </summary>
        public const int ACTION_TIMEOUT_SECS = 10; 
        protected const int CONSOLE_MAX_HISTORY = 100;
        protected const int CONSOLE_MAX_HISTORY_REMOVE = 50;

        public static string ZIP_NAME = "gestion.zip";

        /// <summary>
        /// Written only during startup, then read by request handlers.
        /// </summary>
        protected static Dictionary<string, MemoryStream> s_Files = new Dictionary<string, MemoryStream>();
        /// <summary>
        /// Console lines keyed by increasing ID; guarded by m_ConsoleLogMutex.
        /// </summary>
        protected static Dictionary<long, JObject> m_ConsoleLog = new Dictionary<long, JObject>();
        /// <summary>
        /// Guarded by locking the list itself; items are never removed, so every action ID stays
        /// queryable.
        /// </summary>
        protected static List<ActionToSend> m_ActionsToSend = new List<ActionToSend>();
        protected static long m_ConsoleLogID = 0;
        /// <summary>
        /// Incremented in getReceiverMsg before the mutex is taken.
        /// </summary>
        protected static long m_LastTickID = 0;
        static Mutex m_ConsoleLogMutex = new Mutex();
        protected static ULog s_log = null;
        /// <summary>
        /// Set by receive_send, /query, /action_response and get_config_state in that order of the
        /// lifecycle; EXECUTED and FAILED are not changed again.
        /// </summary>
        public enum Action_STATE
        {
            WAITING_RESPONSE = 0,
            SEND_PENDING = 1,
            FAILED = 2,
            EXECUTED = 3,

        }
    }

    /// <summary>
    /// Each value is a character code, and that numeric code is what /query sends and
    /// /action_response compares.
    /// </summary>
    internal enum MSG_TIPO
    {
        RESET = 'G',
        CONFIG_A = 'V',
        CONFIG_MANUAL = 'Y',
        ACCION = 'i'
    }

    internal enum DATA_MSG_CONFIG_TIPO
    {
        INTERROGAR = 0x07,
        CONFIG = 0x04,
        RESPUESTA = 0x02
    }

    /// <summary>
    /// Request text is matched against these names, while the numeric codes are what is sent and
    /// compared in responses.
    /// </summary>
    internal enum DATA_MSG_CONFIG_A_PARAM
    {
        ABONADO_PARTE_1 = 0x0805,
        ABONADO_PARTE_2 = 0x0806,
        PERIODO_TESTEO = 0x0802,
        SENSOR_SIRENA = 0x0804,
        INTENTOS_BUSQ_SEÑAL = 0x0809,
        REPORTE_LINEA_TEL = 0x080B,
        BUSQUEDA_MODEM_ENCENDER = 0x080C,
        PASAR_LINEA_TEL = 0x0807,
        AUTOCONFIGURACION_CUENTA = 0x080E,
        CAMBIO_LINEA_FORZADO = 0x080F,
        TIEMPO_ESPERA_ACK = 0x081B,
        TIMEOUTS_ACK_PERMITIDOS = 0x081C,

    }
}
