/*
 * Buffers outgoing frames in five FramesQueue instances (normal, Lorsavo config, LanvoTor config,
 * Noise config and RFID) that post to the Melletra endpoints, and polls the server for actions and
 * generic messages. autoSendFrames calls loadConfig, createMainThread and initSend in that order.
 * The main thread starts two polling threads, then every 100 ms updates each queue and each frames
 * manager singleton. The polling threads fetch signed, base64, zipped JSON, check the signature,
 * unpack it into Hashtable lists and pass non-empty lists to the registered callbacks. The class
 * also forwards device response frames to a local admin server, sends a system report on a timer,
 * and offers one-shot MAC list requests; exit saves the queues and aborts the threads.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Net;

using UpdateLib;

namespace MelletraRequest
{
    /// <summary>
    /// Holds the thread handles as static fields, so a second instance cannot start its own main
    /// thread while one is running. Signature checks, base64 decoding and unzipping are inherited
    /// from MelletraProtocol.
    /// </summary>
    public class MelletraRequest: MelletraProtocol
    {
        // Actions Recieve callback (from Melletra server)
        public delegate void ReceiveActions(List<Hashtable> actionList);
        /// <summary>
        /// Declared but not used by this class; config frames reach the managers through the
        /// FramesQueue response callbacks that initSend sets up.
        /// </summary>
        public delegate void ReceiveConfigs(List<byte[]> configList);
        public delegate void ReceiveGenericMsg(List<Hashtable> msgList);

        // Request control
        static private Thread s_Thread = null;
        /// <summary>
        /// Created inside mainThread rather than by createMainThread, so they exist only once the
        /// main thread has started running.
        /// </summary>
        static private Thread s_ThreadActions = null;
        static private Thread s_ThreadGenericMsg = null;

        // Melletra server configuration
        private string MELLETRA_API_KEY = ULSettings.getApiKey();
        private string MELLETRA_HOSNAME = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.HOSTNAME);
        private string MELLETRA_API_SENDFRAMES = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.SEND);
        private string MELLETRA_API_SENDCFGFRAMES = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.SENDCFG);
        private string MELLETRA_API_SENDLANVOTORCFGFRAMES = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.SENDLANVOTORCFG);
        private string MELLETRA_API_SENDNOISECFGFRAMES = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.SENDNOISECFG);
        private string MELLETRA_API_SENDRFID = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.SENDRFID);
        private string MELLETRA_API_QUERYACTIONS = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.QUERY);
        private string MELLETRA_API_QUERYACTIONS_LOCAL = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.ADMIN_SERVER_QUERY);
        private string MELLETRA_API_SENDRESPONSE_LOCAL = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.ADMIN_SERVER_RESPONSE);
        private string MELLETRA_API_GENERICMSG = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.GENERICMSG);
        private string MELLETRA_API_NUCLEATIONDATA = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.NUCLEATIONDATA);
        /// <summary>
        /// Intervals are in milliseconds: the polling threads compare them with
        /// Stopwatch.ElapsedMilliseconds, and the report timer takes them directly.
        /// </summary>
        private int MELLETRA_INTERVAL_SEND = ULSettings.getDefaultMelletraIntervalMs(ULSettings.MelletraUrl.SEND);
        private int MELLETRA_INTERVAL_SENDCFG = ULSettings.getDefaultMelletraIntervalMs(ULSettings.MelletraUrl.SENDCFG);
        private int MELLETRA_INTERVAL_SENDRFID = ULSettings.getDefaultMelletraIntervalMs(ULSettings.MelletraUrl.SENDRFID);
        private int MELLETRA_INTERVAL_QUERY = ULSettings.getDefaultMelletraIntervalMs(ULSettings.MelletraUrl.QUERY);
        private int MELLETRA_INTERVAL_REPORT = ULSettings.getDefaultMelletraIntervalMs(ULSettings.MelletraUrl.REPORT);
        private int MELLETRA_INTERVAL_GENERICMSG = ULSettings.getDefaultMelletraIntervalMs(ULSettings.MelletraUrl.GENERICMSG);

        // Actions configuration
        private ReceiveActions autoQueryCallback = null;
        private ReceiveGenericMsg genericMsgCallback = null;
        /// <summary>
        /// Measure time since the last poll; each polling thread resets and restarts its stopwatch
        /// when it fires, so the interval counts from the start of a query rather than its end.
        /// </summary>
        private System.Diagnostics.Stopwatch s_TickLastQuery = new System.Diagnostics.Stopwatch();
        private System.Diagnostics.Stopwatch s_TickLastGenericMsg = new System.Diagnostics.Stopwatch();

        // Local data
        private FramesQueue m_send = null;
        private FramesQueue m_sendLorsavoCfg = null;
        private FramesQueue m_sendLanvoTorCfg = null;
        private FramesQueue m_sendNoiseCfg = null;
        private FramesQueue m_sendRfid = null;
        /// <summary>
        /// Passed to SysReport.sendReport on every report; empty until setModemMAC is called.
        /// </summary>
        private string m_modemMac = "";

        // System report
        private System.Timers.Timer m_reportTimer = null;
        /// <summary>
        /// One-shot timer created after a failed report; it is replaced each time a report fails
        /// again.
        /// </summary>
        private System.Timers.Timer m_reportRetryTimer = null;

        // Network status
        private NetworkStatus mNetworkStatus = null;

        /// <summary>
        /// Starts no threads and creates no queues; autoSendFrames or autoQueryActions must be
        /// called for anything to be sent or polled.
        /// </summary>
        public MelletraRequest()
        {
            // Force validation of ssl certificate
            Utils.AlwaysValidateSSL();
        }

        /// <summary>
        /// Runs on the finalizer thread; it stops the report timers so their Elapsed handlers no
        /// longer call sendReport, but it leaves the worker threads alone, which only exit stops.
        /// </summary>
        ~MelletraRequest()
        {
            // Clear queue allocation
            m_send = null;
            m_sendLorsavoCfg = null;
            m_sendLanvoTorCfg = null;
            m_sendNoiseCfg = null;
            m_sendRfid = null;

            // Clear system report allocation & timer
            if ( m_reportRetryTimer != null )
            {
                m_reportRetryTimer.Stop();
                m_reportRetryTimer.Dispose();
            }

            if ( m_reportTimer != null )
            {
                m_reportTimer.Stop();
                m_reportTimer.Dispose();
            }
        }

        /// <summary>
        /// Saves every existing queue first, while the fields still point at them, then clears the
        /// queues and aborts the threads only if a main thread is running. Calling it with no
        /// running thread saves queues but leaves them in place.
        /// </summary>
        public void exit()
        {
            // Save queues
            if (m_send != null)
            {
                m_send.trySaveQueue();
            }

            if (m_sendLorsavoCfg != null)
            {
                m_sendLorsavoCfg.trySaveQueue();
            }

            if (m_sendLanvoTorCfg != null)
            {
                m_sendLanvoTorCfg.trySaveQueue();
            }

            if (m_sendNoiseCfg != null)
            {
                m_sendNoiseCfg.trySaveQueue();
            }

            if (m_sendRfid != null)
            {
                m_sendRfid.trySaveQueue();
            }
            
            // Stop main thread
            if ( s_Thread != null )
            {
                // After the aborts below, s_ThreadActions and s_ThreadGenericMsg still hold the
                // aborted threads; a later mainThread run overwrites them.
                DebugCond.WriteLine("Closing MelletraRequest\n" + "Aborting current running Threads",
                    DebugCond.VerbosityType.NORMAL);

                // Clear allocations first to avoid StackOverflows
                m_send = null;
                m_sendLorsavoCfg = null;
                m_sendLanvoTorCfg = null;
                m_sendNoiseCfg = null;
                m_sendRfid = null;
                
                if (s_ThreadActions != null)
                    s_ThreadActions.Abort();
                if (s_ThreadGenericMsg != null)
                    s_ThreadGenericMsg.Abort();
                s_Thread.Abort();
                s_Thread = null; // the aborted thread skips its own reset

                MelletraLog.LogInfo("MelletraRequest Closed");
            }
        }

        /// <summary>
        /// Queues the frame first, then checks whether it is a device response;
        /// checkResponeForLocalServer reads byte index 10 at least, so a frame shorter than 11
        /// bytes throws after it has already been queued.
        /// </summary>
        public void attachFrame(byte[] _rawframe)
        {
            if ( m_send != null )
            {
                m_send.attachFrame(_rawframe);
                checkResponeForLocalServer(_rawframe);
            }
        }
        public void attachLorsavoCfgFrame(byte[] _rawframe)
        {
            if ( m_sendLorsavoCfg != null )
            {
                m_sendLorsavoCfg.attachFrame(_rawframe);
                checkResponeForLocalServer(_rawframe);
            }
        }
        public void attachLanvoTorCfgFrame(byte[] _rawframe)
        {
            if (m_sendLanvoTorCfg != null)
            {
                // The frame queued is the one returned by frameFix, while the response check still
                // looks at the unmodified _rawframe.
                m_sendLanvoTorCfg.attachFrame(LanvoTorFramesManager.instance.frameFix(_rawframe));
                checkResponeForLocalServer(_rawframe);
            }
        }
        /// <summary>
        /// Unlike the other attach methods, Noise config frames are not checked for a local-server
        /// response.
        /// </summary>
        public void attachNoiseCfgFrame(byte[] _rawframe)
        {
            if (m_sendNoiseCfg != null)
            {
                m_sendNoiseCfg.attachFrame(NoiseManager.instance.frameFix(_rawframe));
            }
        }

        /// <summary>
        /// Also used as RfidFramesManager's attach callback in initSend, so both JSON events from
        /// attachRfidEvent and manager frames end up in the same RFID queue.
        /// </summary>
        public void attachRfidEventRaw(byte[] _rawFrame)
        {
            if ( m_sendRfid != null )
            {
                m_sendRfid.attachFrame( _rawFrame );
            }
        }

        /// <summary>
        /// Builds one RFID event as JSON text and queues it through attachRfidEventRaw; does
        /// nothing when the RFID queue was not created, such as when its URL is empty.
        /// </summary>
        public void attachRfidEvent(ushort account,
                                    byte deviceType,
                                    byte packetType,
                                    byte[] ID,
                                    byte eventType)
        {
            if ( m_sendRfid != null )
            {
                JObject eventMsg = new JObject();
                eventMsg["code"] = account;
                eventMsg["device_type"] = (int)deviceType;
                eventMsg["packet_type"] = (int)packetType;

                byte[] eventID = new byte[8];                               // ID is 8 bytes on communication protocol but that's confusing on backends
                // ID may be at most 8 bytes; a longer one makes the destination index negative and
                // Array.Copy throws. Example: ID {0x01,0x02,0x03} becomes {0,0,0,0,0,1,2,3}.
                Array.Copy( ID, 0, eventID, eventID.Length - ID.Length, ID.Length );    // Copy packet ID and put it on right side array to keep congruency
                Array.Reverse( eventID );                                                // Reverse array elements order, since its read from non-reversed bytearray

                // Continuing the example, the reversed array {3,2,1,0,0,0,0,0} read by
                // BitConverter on a little-endian machine gives 0x010203 = 66051, the ID read as a
                // big-endian number.
                eventMsg["id"] = BitConverter.ToUInt64(eventID,0);          // Parse to UInt64 now all ID bytes fits on UInt64 variable and support pseudo-double-precision format
                eventMsg["event_type"] = (int)eventType;

                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);    // Set server timestamp since MelletraCore has no internal clock
                // Whole seconds since 1970-01-01 UTC, truncated to int.
                eventMsg["timestamp"] = (int)t.TotalSeconds;

                eventMsg["resp_state"] = 0;

                string eventStr = eventMsg.ToString();

                attachRfidEventRaw(Encoding.UTF8.GetBytes(eventStr));
            }
        }
        
        /// <summary>
        /// Detects device response frames and reports them to the local admin server; it reads
        /// bytes 8 to 13, so a matching frame must be at least 14 bytes long. The request runs on
        /// the caller's thread with a 30 s timeout and its result is ignored.
        /// </summary>
        private void checkResponeForLocalServer( byte[] _rawframe )
        {
            bool isResponse = false;

            // Types 86 and 89 count as responses when the high nibble of byte 11 is 2; type 24
            // also needs low nibble 5 and 'R' in byte 12. Shift binds tighter than &, so this is
            // (b >> 4) & 0x0F.
            if ( _rawframe[10] == 86 || 
                 _rawframe[10] == 89 )
            {
                if ( (_rawframe[11] >> 4 & 0x0F) == 2 )
                {
                    isResponse = true;
                }
            }
            else if ( _rawframe[10] == 24 )
            {
                if ( (_rawframe[11] >> 4 & 0x0F) == 3 )
                {
                    if ( ( _rawframe[11] & 0x0F) == 5 && _rawframe[12] == 'R' ) // "R" = Frame Response
                    {
                        isResponse = true;
                    }
                }
            }

            if ( isResponse )
            {
                // Extract fields
                ushort hw_code = (ushort)( _rawframe[8] << 8 | _rawframe[9] );
                byte   type = _rawframe[10];
                // A 12-bit code made of the low nibble of byte 11 and all of byte 12. Example:
                // type 86 with byte 11 = 0x23 and byte 12 = 0x10 gives 3 << 8 | 16 = 784; type 24
                // with 0x35 and 'R' (82) gives 5 << 8 | 82 = 1362.
                ushort event_code = (ushort)( ( _rawframe[11] & 0x0F ) << 8 | _rawframe[12] );
                
                // Type 24 frames are sent to the local server as type 71.
                if ( type == 24 )
                {
                    type = 71;
                }

                byte value = _rawframe[13];

                HttpRequest.downloadData( MELLETRA_API_SENDRESPONSE_LOCAL,
                                          "&hw_code=" + hw_code.ToString() +
                                          "&type=" + type.ToString() +
                                          "&evt_code=" + event_code.ToString() +
                                          "&value=" + value.ToString(),
                                          30000 );  // timeout = 30s;
            }
            
        }

        /// <summary>
        /// Only checks that the key field is not null and logs otherwise; it is also registered as
        /// the settings file-change callback, where it rereads nothing.
        /// </summary>
        protected void loadConfig()
        {
            try
            {    
                if (MELLETRA_API_KEY == null)
                {
                    MelletraLog.LogError("Coudn't read api key!");
                }
            }
            catch (Exception e)
            {
                MelletraLog.LogError("Couldn't load config file!\n" + e.Message);
            }
        }

        /// <summary>
        /// The static s_Thread makes this a single-start guard: a second call while the thread
        /// exists only logs an error.
        /// </summary>
        protected void createMainThread()
        {
            if (s_Thread == null)
            {
                DebugCond.WriteLine("Creating new thread for MelletraRequest",
                    DebugCond.VerbosityType.NORMAL);

                s_Thread = new Thread(mainThread);
                s_Thread.Start();
            }
            else
            {
                MelletraLog.LogError("Only one instance of MelletraRequest is allowed.");
            }
        }

        /// <summary>
        /// The polling threads are started before the loop, so they begin even while initSend has
        /// not yet created the queues; the loop tolerates that through its null checks.
        /// </summary>
        protected void mainThread()
        {
            DebugCond.WriteLine("Creating new thread for query actions",
                DebugCond.VerbosityType.NORMAL);

            s_ThreadActions = new Thread(sendActionsThread);
            s_ThreadActions.Start();

            s_ThreadGenericMsg = new Thread(sendGenericMsgThread);
            s_ThreadGenericMsg.Start();

            // Checked from inside the thread itself, so IsAlive stays true while the loop runs;
            // the loop keeps going until exit aborts the thread.
            while (s_Thread.IsAlive)
            {
                if (m_send != null)
                {
                    // Queues are updated before the frames managers on each pass, then the thread
                    // sleeps 100 ms, so one pass runs about ten times a second plus the time the
                    // updates take.
                    m_send.update();
                }

                if (m_sendLorsavoCfg != null)
                {
                    m_sendLorsavoCfg.update();
                }

                if (m_sendLanvoTorCfg != null)
                {
                    m_sendLanvoTorCfg.update();
                }

                if (m_sendNoiseCfg != null)
                {
                    m_sendNoiseCfg.update();
                }

                if (m_sendRfid != null)
                {
                    m_sendRfid.update();
                }

                LorsavoFramesManager.instance.update();
                LanvoTorFramesManager.instance.update();
                NoiseManager.instance.update();
                RfidFramesManager.instance.update();

                Thread.Sleep(100);
            }

            // Thread is destroyed, log it
            s_Thread = null;
            for (int i = 0; i < 100; ++i)
            {
                DebugCond.WriteLine("ERROR: Main thread destroyed!",
                    DebugCond.VerbosityType.Important);
            }
        }

        /// <summary>
        /// Polls queryActions every MELLETRA_INTERVAL_QUERY ms, checking every 10 ms. Example: with
        /// 5000 ms and a query that takes 1200 ms, the next query starts about 5000 ms after the
        /// previous one started. The callback runs on this thread, so a slow callback delays the
        /// next poll.
        /// </summary>
        private void sendActionsThread()
        {
            s_TickLastQuery.Start();
            while (s_ThreadActions.IsAlive)
            {
                if (s_TickLastQuery.ElapsedMilliseconds > MELLETRA_INTERVAL_QUERY)
                {
                    s_TickLastQuery.Reset();
                    s_TickLastQuery.Start();

                    // Without a callback the stopwatch still restarts but no request is made, so
                    // setting a callback takes effect within one interval.
                    if (autoQueryCallback != null)
                    {
                        List<Hashtable> retVal = queryActions();
                        if (retVal != null && retVal.Count > 0)
                        {
                            autoQueryCallback(retVal);
                        }
                    }
                }

                Thread.Sleep(10);
            }
            s_ThreadActions = null;
        }

        /// <summary>
        /// Returns null for an empty response or any parsing error, and an empty list when the
        /// signature does not match or the payload cannot be decoded; callers treat both as nothing
        /// to deliver.
        /// </summary>
        private List<Hashtable> queryGenericMsg()
        {
            // Empty return object and returned object pointers
            List<Hashtable> returnedObj = null;
            string response = HttpRequest.downloadData(MELLETRA_API_GENERICMSG 
                                                    + "?api_key=" + MELLETRA_API_KEY,
                                                       "",
                                                        30000);   // timeout = 30s;

            // Wrong parsing or empty response - return null
            try
            {
                if ( response.Length == 0 )
                {
                    return returnedObj;
                }

                // Parse json response
                JObject responseObj = JObject.Parse(response);
                // Base64 uses '+', which form-style URL decoding turns into a space; replacing
                // spaces restores it before the signature check and decoding.
                string frameSignature = ((string)responseObj["signature_data"]).Replace(' ', '+');
                string jfy = ((string)responseObj["data"]).Replace(' ', '+');

                JArray jarray = null;

                // Validate signature
                if (getSignature(jfy) == frameSignature)
                {
                    // Decode Data
                    try
                    {
                        // Payload is base64 of zipped JSON array text; any failure in these three
                        // steps leaves jarray null and yields an empty list.
                        byte[] zippedFrames = DecBase64(jfy);
                        // UnZip Data
                        string jarrayStr = UnZipStr(zippedFrames);
                        jarray = JArray.Parse(jarrayStr);
                    }
                    catch
                    {
                        jarray = null;
                    }
                }
                else
                {
                    MelletraLog.LogError("Package " + frameSignature + " bad signature, discarding!");
                }

                List<Hashtable> returnedList = new List<Hashtable>();

                if ( jarray != null )
                {
                    foreach (JObject jobject in jarray)
                    {
                        Hashtable newMsg = new Hashtable();
                        // hgm_serial arrives as a string and must parse as a UInt32; a bad or
                        // missing value in any one item throws and the whole call returns null.
                        newMsg["mac"] = UInt32.Parse((string)jobject["hgm_serial"]);

                        string hexaMsg;
                        // Kept both as the original text and as the bytes returned by
                        // StringToByteArray.
                        newMsg["hexamsg"] = hexaMsg = (string)jobject["hgm_msg"];

                        // Msg String to Array
                        newMsg["msg"] = StringToByteArray(hexaMsg);

                        returnedList.Add(newMsg);
                    }
                }

                return returnedList;
            }
            catch (Exception e)
            {
                MelletraLog.LogError("queryGenericMsg: Error parsing response:\n" + response);
                MelletraLog.LogError(e.ToString());

                return null;
            }
        }
        /// <summary>
        /// Same timing pattern as sendActionsThread, but using MELLETRA_INTERVAL_GENERICMSG and the
        /// generic message callback.
        /// </summary>
        private void sendGenericMsgThread()
        {
            s_TickLastGenericMsg.Start();
            while (s_ThreadGenericMsg.IsAlive)
            {
                if (s_TickLastGenericMsg.ElapsedMilliseconds > MELLETRA_INTERVAL_GENERICMSG)
                {
                    s_TickLastGenericMsg.Reset();
                    s_TickLastGenericMsg.Start();

                    if (genericMsgCallback != null)
                    {
                        List<Hashtable> retVal = queryGenericMsg();
                        if (retVal != null && retVal.Count > 0)
                        {
                            genericMsgCallback(retVal);
                        }
                    }
                }

                Thread.Sleep(10);
            }
            s_ThreadGenericMsg = null;
        }

        /// <summary>
        /// Serializes the log returned by MelletraLog.getLog(true) under msg_log; the
        /// IsoDateTimeConverter writes any DateTime values in ISO 8601 form.
        /// </summary>
        protected string getQuerySyncParameters()
        {
            Hashtable msgObj = new Hashtable() { 
                { "msg_log", MelletraLog.getLog(true) } // Pass warnings
            }; 

            return JsonConvert.SerializeObject(msgObj, new IsoDateTimeConverter());
        }

        /// <summary>
        /// Sends the sync parameters to the remote server (30 s timeout) and then to the local
        /// admin server (0.5 s timeout), one after the other, and merges both action lists. Returns
        /// null on an empty remote reply or any parsing error.
        /// </summary>
        protected List<Hashtable> queryActions()
        { 
            List<Hashtable> returnedObj = null;

            // Get query sync parameters
            string postParams = "";
            try
            {
                // The JSON is percent-escaped; if building it fails, the requests still go out
                // with empty parameters.
                postParams = Uri.EscapeDataString(getQuerySyncParameters());
            }
            catch (Exception exc)
            {
                MelletraLog.LogError("Error: getQuerySyncParameters(): " + exc.ToString());
            }

            string response = HttpRequest.downloadData(MELLETRA_API_QUERYACTIONS 
                                                    + "?api_key=" + MELLETRA_API_KEY,
                                                       postParams,
                                                       30000);   // timeout = 30s;

            string response_local = HttpRequest.downloadData(MELLETRA_API_QUERYACTIONS_LOCAL,
                                                      postParams,
                                                      500);     // timeout = 0.5s;

            // Wrong parsing or empty response - return null
            try
            {
                // An empty remote reply returns null even if the local server answered, because
                // this check comes before the local reply is parsed.
                if ( response.Length == 0 )
                {
                    return returnedObj;
                }

                // Parse json response
                JObject responseObj = JObject.Parse(response);
                // Remote actions use the "signature" field, not "signature_data" as in
                // queryGenericMsg; spaces are turned back into '+' for the same reason there.
                string frameSignature = ((string)responseObj["signature"]).Replace(' ', '+');
                string jfy = ((string)responseObj["data"]).Replace(' ', '+');

                // Parse local json response
                JArray response_jarray_local = null;
                // The local reply is a plain JSON array without signature or compression; if it
                // does not parse, only remote actions are used.
                try
                {
                    response_jarray_local = JArray.Parse(response_local);
                }
                catch(Exception)
                {
                    response_jarray_local = null;
                }

                JArray jarray = null;

                // Validate signature
                if (getSignature(jfy) == frameSignature)
                {
                    // Decode Data
                    try
                    {
                        byte[] zippedFrames = DecBase64(jfy);
                        // UnZip Data
                        string jarrayStr = UnZipStr(zippedFrames);
                        jarray = JArray.Parse(jarrayStr);
                    }
                    catch
                    {
                        jarray = null;
                    }
                }
                else
                {
                    // A bad remote signature drops only the remote actions; local actions are
                    // still returned.
                    MelletraLog.LogError("Package " + frameSignature + " bad signature, discarding!");
                }

                // Join local response and remote response
                JArray finalJarray = new JArray();
                if (jarray != null)
                {
                    foreach(JObject eachJSon in jarray)
                    {
                        finalJarray.Add(eachJSon);
                    }
                }
                if(response_jarray_local != null)
                {
                    foreach(JObject eachJSon in response_jarray_local)
                    {
                        finalJarray.Add(eachJSon);
                    }
                }

                // Return hash
                List<Hashtable> returnedList = new List<Hashtable>();

                foreach(JObject jarrayObj in finalJarray)
                {
                    Hashtable newCommand = new Hashtable();

                    // General config for all frames
                    newCommand["company_code"] = (byte)(uint)jarrayObj["company_code"];
                    newCommand["receiver_code"] = (byte)(uint)jarrayObj["receiver_code"];
                    newCommand["hw_code"] = (ushort)jarrayObj["hw_code"];
                    newCommand["hw_serial"] = (uint)jarrayObj["hw_serial"];

                    // Fields for each action type
                    newCommand["action_type"] = (string)jarrayObj["action_type"];
                    // Unknown action types are still returned, carrying only the common fields and
                    // action_type.
                    if( (string)newCommand["action_type"] == "DOMOTIC_ACTION" )
                    {
                        newCommand["io_states"] = (byte)(uint)jarrayObj["io_states"];
                        newCommand["io_conf"] = (byte)(uint)jarrayObj["io_conf"];
                    }
                    else if ((string)newCommand["action_type"] == "RESET")
                    {
                        // Nothing to add
                    }
                    else if ((string)newCommand["action_type"] == "CONFIG_A" )
                    {
                        newCommand["data_msg_config_type"] = (byte)(uint)jarrayObj["data_msg_config_type"];
                        newCommand["data_msg_config_param"] = (ushort)jarrayObj["data_msg_config_param"];
                        newCommand["config_value"] = (byte)(uint)jarrayObj["config_value"];
                    }
                    else if ((string)newCommand["action_type"] == "CONFIG_MANUAL")
                    {
                        newCommand["msg_type"] = (byte)(uint)jarrayObj["msg_type"];
                        newCommand["data_msg_config_type"] = (byte)(uint)jarrayObj["data_msg_config_type"];
                        newCommand["data_msg_config_param"] = (ushort)jarrayObj["data_msg_config_param"];
                        newCommand["config_value"] = (byte)(uint)jarrayObj["config_value"];
                    }

                    returnedList.Add(newCommand);
                }

                return returnedList;
            }
            catch(Exception e)
            {
                MelletraLog.LogError("queryActions: Error parsing response:\n" + response);
                MelletraLog.LogError(e.ToString());

                return null;
            }
        }

        /// <summary>
        /// Reports Faulted_Connection until initSend has created the NetworkStatus.
        /// </summary>
        public MelletraRequestStatus getStatus()
        {
            return mNetworkStatus == null ? MelletraRequestStatus.Faulted_Connection : mNetworkStatus.getStatus();
        }

        public NetworkStatus getNetworkStatus()
        {
            return mNetworkStatus;
        }

        /// <summary>
        /// Given to the normal queue as its attach-frame callback. Managers are tried in the order
        /// LanvoTor, Lorsavo, Noise, and the first one that returns true stops the chain; the frame
        /// is passed by ref so that manager can replace it.
        /// </summary>
        protected void sendPendingMsgFromNormalFrame(ref byte[] frame)
        {
            if(LanvoTorFramesManager.instance.sendPendingMsgFromNormalFrame(ref frame))
            {

            }
            else if(LorsavoFramesManager.instance.sendPendingMsgFromNormalFrame(ref frame))
            {

            }
            else if (NoiseManager.instance.sendPendingMsgFromNormalFrame(ref frame))
            {

            }
        }

        /// <summary>
        /// Can be called more than once: each queue and the NetworkStatus are created only while
        /// null. Manager callbacks, however, are reassigned on every call. Called from
        /// autoSendFrames, autoQueryActions and loadQueue.
        /// </summary>
        protected void initSend()
        {
            loadConfig();

            if (mNetworkStatus == null)
            {
                mNetworkStatus = new NetworkStatus(MELLETRA_HOSNAME);
            }

            // Init frames managers
            LorsavoFramesManager.instance.attachCfgFrameCb = new FramesManager.AttachConfigFrame(attachLorsavoCfgFrame);
            LanvoTorFramesManager.instance.attachCfgFrameCb = new FramesManager.AttachConfigFrame(attachLanvoTorCfgFrame);
            NoiseManager.instance.attachCfgFrameCb = new FramesManager.AttachConfigFrame(attachNoiseCfgFrame);
            RfidFramesManager.instance.attachCfgFrameCb = new FramesManager.AttachConfigFrame(attachRfidEventRaw);

            // A missing or empty key is only logged; the queues are still created with it appended
            // to their URLs.
            if (MELLETRA_API_KEY == null || "" == MELLETRA_API_KEY)
            {
                MelletraLog.LogError("Starting send without api key!!");
            }

            // Init melletra queue system
            if (m_send == null)
            {
                m_send = new FramesQueue(
                    MELLETRA_API_KEY,                                                   // Melletra api key
                    MELLETRA_API_SENDFRAMES + "?api_key=" + MELLETRA_API_KEY,               // URL: Send frames
                    MELLETRA_INTERVAL_SEND,                                             // Send frames polling interval in ms
                    "qdata.bin",                                                    // File: Save send queue
                    null,                                                           // Response Callback
                    sendPendingMsgFromNormalFrame,                                  // Attach Frame callback (to fill a message in a normal frame)
                    false                                                           // has large responses
                    );
                // Called right after construction so frames saved by a previous exit are queued
                // again before new ones arrive.
                m_send.tryLoadQueue();
            }

            if (m_sendLorsavoCfg == null)
            {
                // All three config queues share MELLETRA_INTERVAL_SENDCFG and hand server
                // responses to their own manager's parseFrames.
                m_sendLorsavoCfg = new FramesQueue(
                    MELLETRA_API_KEY,                                                   // Melletra api key
                    MELLETRA_API_SENDCFGFRAMES + "?api_key=" + MELLETRA_API_KEY,            // URL: Send cfg frames
                    MELLETRA_INTERVAL_SENDCFG,                                          // Send frames polling interval in ms
                    "qlorsavocfgdata.bin",                                          // File: Save send cfg queue
                    new FramesQueue.ResponseCallback(LorsavoFramesManager.instance.parseFrames),   // Response Callback
                    new FramesQueue.AttachFrameCb(LorsavoFramesManager.instance.sendPendingMsgFromCfgFrame), // Attach Frame callback (to fill a message in a cfg frame)
                    true                                                            // has large responses
                    );
                m_sendLorsavoCfg.tryLoadQueue();
            }

            if (m_sendLanvoTorCfg == null)
            {
                m_sendLanvoTorCfg = new FramesQueue(
                    MELLETRA_API_KEY,                                                   // Melletra api key
                    MELLETRA_API_SENDLANVOTORCFGFRAMES + "?api_key=" + MELLETRA_API_KEY,    // URL: Send cfg frames
                    MELLETRA_INTERVAL_SENDCFG,                                          // Send frames polling interval in ms
                    "qlanvotorcfgdata.bin",                                         // File: Save send cfg queue
                    new FramesQueue.ResponseCallback(LanvoTorFramesManager.instance.parseFrames),  // Response Callback
                    new FramesQueue.AttachFrameCb(LanvoTorFramesManager.instance.sendPendingMsgFromCfgFrame), // Attach Frame callback (to fill a message in a cfg frame)
                    true                                                            // has large responses
                    );
                m_sendLanvoTorCfg.tryLoadQueue();
            }

            if (m_sendNoiseCfg == null)
            {
                m_sendNoiseCfg = new FramesQueue(
                    MELLETRA_API_KEY,                                                   // Melletra api key
                    MELLETRA_API_SENDNOISECFGFRAMES + "?api_key=" + MELLETRA_API_KEY,       // URL: Send cfg frames
                    MELLETRA_INTERVAL_SENDCFG,                                          // Send frames polling interval in ms
                    "qnoisecfgdata.bin",                                            // File: Save send cfg queue
                    new FramesQueue.ResponseCallback(NoiseManager.instance.parseFrames),   // Response Callback
                    new FramesQueue.AttachFrameCb(NoiseManager.instance.sendPendingMsgFromCfgFrame), // Attach Frame callback (to fill a message in a cfg frame)
                    true                                                            // has large responses
                    );
                m_sendNoiseCfg.tryLoadQueue();
            }

            // The RFID queue is created only when its URL is configured; otherwise m_sendRfid
            // stays null and RFID events are dropped.
            if (m_sendRfid == null &&
                   MELLETRA_API_SENDRFID != "" )
            {
                m_sendRfid = new FramesQueue(
                    MELLETRA_API_KEY,                                                   // Melletra api key
                    MELLETRA_API_SENDRFID + "?api_key=" + MELLETRA_API_KEY,                 // URL: Send rfid frames
                    MELLETRA_INTERVAL_SENDRFID,                                         // Send frames polling interval in ms
                    "qdatarfid.bin",                                                // File: Save send queue
                    new FramesQueue.ResponseCallback(RfidFramesManager.instance.parseFrames), // Response Callback
                    new FramesQueue.AttachFrameCb(RfidFramesManager.instance.sendPendingMsgFromCfgFrame), // Attach Frame callback (to fill a message in a cfg frame)
                    true                                                            // has large responses
                    );
                m_sendRfid.tryLoadQueue();
            }
        }

        /// <summary>
        /// The main thread is created before initSend, so for a short time it runs with null
        /// queues; passing false calls exit instead.
        /// </summary>
        public void autoSendFrames(bool do_autoSend = true)
        {
            if (do_autoSend)
            {
                // Clear statiscs queue
                loadConfig();

                // Create main thread
                createMainThread();

                // Init actions
                initSend();

                // Enable callback
                ULSettings.addFileChangeCallback(loadConfig);
            }
            else
            {
                // Exit
                exit();
            }
        }

        /// <summary>
        /// Only stores the callback and ensures the queues exist; polling happens on the thread
        /// started by mainThread, so nothing is queried until autoSendFrames has started it.
        /// </summary>
        public void autoQueryActions(ReceiveActions callback, bool do_autoQuery = true)
        {
            // Insert callback in autoQueue
            autoQueryCallback = do_autoQuery ? callback : null;

            // Init actions
            initSend();
        }

        /// <summary>
        /// Setting null stops delivery; the polling thread keeps running but makes no request.
        /// </summary>
        public void setGenericMsgcallback(ReceiveGenericMsg callback)
        {
            genericMsgCallback = callback;
        }

        public List<string> getMacsNulled()
        {
            return getMacs(true);
        }

        /// <summary>
        /// Synchronous request using WebClient with no timeout of its own. Returns null when ack is
        /// not "OK" or on any error, otherwise the strings from the data array in order.
        /// </summary>
        public List<string> getMacs(bool only_nulled = false)
        {
            string urlAux = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.REQUEST);
            string urlConnect = urlAux + "?api_key=" + MELLETRA_API_KEY + "&cmd=" + (only_nulled ? "get_signal_null_macs" : "get_macs");

            try
            {
                byte[] response;
                using (WebClient client = new WebClient())
                {
                    response = client.DownloadData(urlConnect);
                }
                string responseStr = Encoding.UTF8.GetString(response);
                JObject responseObj = JObject.Parse(responseStr);

                if ((string)responseObj["ack"] == "OK")
                {
                    List<string> listMacs = new List<string>();
                    JArray jarray = (JArray)responseObj["data"];

                    for (int i=0; i<jarray.Count; ++i)
                    {
                        listMacs.Add((string)jarray[i]);
                    }

                    return listMacs;
                }
            }
            catch (Exception exc)
            {
                string errorMsg = "Error getting macs:\n" + exc.Message;
                MelletraLog.LogError(errorMsg);
            }

            return null;
        }

        /// <summary>
        /// Same request pattern as getMacs; each data item must be a two-element array, and its
        /// first and second elements are passed to MelletraHardware in that order.
        /// </summary>
        public List<MelletraHardware> getMacsAndCodes()
        {
            string urlAux = ULSettings.getDefaultMelletraUrl(ULSettings.MelletraUrl.REQUEST);
            string urlConnect = urlAux + "?api_key=" + MELLETRA_API_KEY + "&cmd=" + "get_macs_and_codes";

            try
            {
                byte[] response;
                using (WebClient client = new WebClient())
                {
                    response = client.DownloadData(urlConnect);
                }
                string responseStr = Encoding.UTF8.GetString(response);
                JObject responseObj = JObject.Parse(responseStr);

                if ((string)responseObj["ack"] == "OK")
                {
                    List<MelletraHardware> listMacsAndCodes = new List<MelletraHardware>();
                    JArray jarray = (JArray)responseObj["data"];

                    for (int i = 0; i < jarray.Count; ++i)
                    {
                        JArray hw = (JArray)jarray[i];
                        listMacsAndCodes.Add(new MelletraHardware((string)hw[0], (string)hw[1]));
                    }

                    return listMacsAndCodes;
                }
            }
            catch (Exception exc)
            {
                string errorMsg = "Error getting macs and codes:\n" + exc.Message;
                MelletraLog.LogError(errorMsg);
            }

            return null;
        }

        public void writeLog(string message)
        {
            MelletraLog.writeLog(message);
        }

        /// <summary>
        /// Reflects only the normal frames queue; the config and RFID queues are not included.
        /// </summary>
        public string getStatusDebugInfo()
        {
            return (m_send == null ? "" : m_send.getStatusDebugInfo());
        }

        public int getQueueSize()
        {
            return (m_send == null ? 0 : m_send.getQueueSize());
        }

        /// <summary>
        /// initSend guarantees m_send exists before loadQueue is called on it.
        /// </summary>
        public void loadQueue()
        {
            initSend();
            m_send.loadQueue();
        }

        /// <summary>
        /// These setters write to the manager singletons, so the callback applies to every user of
        /// that manager, not just this instance.
        /// </summary>
        public void setLorsavoSendConfigCommandCb(LorsavoFramesManager.SendCfgCmdMsgCb cb)
        {
            LorsavoFramesManager.instance.SendCfgCmdCb = cb;
        }

        public void setLanvoTorSendConfigCommandCb(LanvoTorFramesManager.SendCfgCmdMsgCb cb)
        {
            LanvoTorFramesManager.instance.SendCfgCmdCb = cb;
        }

        public void setNoiseSendConfigCommandCb(NoiseManager.SendCfgCmdMsgCb cb)
        {
            NoiseManager.instance.SendCfgCmdCb = cb;
        }

        public void setRfidConfigCommandCb(RfidFramesManager.SendCfgCmdMsgCb cb)
        {
            RfidFramesManager.instance.SendCfgCmdCb = cb;
        }

        /// <summary>
        /// With autoReset false the timer fires once. Elapsed runs on a thread pool thread, so
        /// sendReport may run at the same time as the worker threads.
        /// </summary>
        private System.Timers.Timer createReportTimer(int interval, bool autoReset = true)
        {
            // Create a timer with the given interval.
            System.Timers.Timer timer = new System.Timers.Timer(interval);
            // Hook up the Elapsed event for the timer. 
            timer.AutoReset = autoReset;

            timer.Elapsed += onSendReport;

            // Start!
            timer.Enabled = true;

            return timer;
        }

        /// <summary>
        /// Any failure replaces the pending retry timer with a new one-shot 60 s timer; if the
        /// retry fails too, it schedules another, so retries repeat every 60 s until a report
        /// succeeds.
        /// </summary>
        public void sendReport()
        {
            try
            {
                MelletraLog.LogInfo("MelletraRequest sending SysReport");
                SysReport.sendReport(m_modemMac);
            }
            catch (Exception exc)
            {
                MelletraLog.LogError(exc.Message);

                if (m_reportRetryTimer != null)
                {
                    m_reportRetryTimer.Stop();
                    m_reportRetryTimer.Dispose();
                    m_reportRetryTimer = null;
                }

                // Try again after a few seconds (60s)
                m_reportRetryTimer = createReportTimer(60000, false);
            }
        }

        private void onSendReport(object source, ElapsedEventArgs e)
        {
            sendReport();
        }

        /// <summary>
        /// Replaces any existing periodic report timer with a new one at MELLETRA_INTERVAL_REPORT,
        /// stores the MAC, then sends a report at once.
        /// </summary>
        public void setModemMAC(string mac)
        {
            if (m_reportTimer != null)
            {
                m_reportTimer.Stop();
                m_reportTimer.Dispose();
            }
            m_reportTimer = createReportTimer(MELLETRA_INTERVAL_REPORT, true);

            m_modemMac = mac;
            sendReport();
        }

        /// <summary>
        /// Builds a JSON array by hand, one object per entry; {5:7, 9:2} gives [{ "hw": 5, "core":
        /// 7 },{ "hw": 9, "core": 2 }]. An empty dictionary sends nothing.
        /// </summary>
        public void sendNucleationData(Dictionary<UInt32, UInt32> hws)
        {
            if ( hws.Count > 0 )
            {
                string url = MELLETRA_API_NUCLEATIONDATA + "?api_key=" + MELLETRA_API_KEY;
                string json = "[";

                foreach ( KeyValuePair<UInt32, UInt32> item in hws )
                {
                    json += "{ \"hw\": " + item.Key + ", " +
                             "\"core\": " + item.Value + " },";
                }

                // Removing the last character is safe only because at least one entry was written.
                json = json.Substring( 0, json.Length - 1 );    // Eject last char (",")
                json += "]";

                // Sent on a new thread so the caller does not wait up to 30 s; the result is not
                // checked.
                Thread sendThread = new Thread(() => {
                    HttpRequest.downloadData(url,
                                             json,
                                             30000);   // timeout = 30s
                });

                sendThread.Start();
            }
        }
    }
}
