using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MelletraRequest
{
    // Access control commands of the Melletra server (a batch of "frames", each with rfid_code = the account,
    // rfid_device_type, rfid_packet_type, rfid_hex_id, rfid_event_type, rfid_retry_count), one queue an account.
    // The RFID events of the devices (JSON of attachRfidEvent) answer the pending command of the same ID.
    public class RfidFramesManager : FramesManager
    {
        public delegate void SendCfgCmdMsgCb(ushort account, byte deviceType, byte packetType, string hexId, byte eventType);

        private static readonly RfidFramesManager s_instance = new RfidFramesManager();

        public SendCfgCmdMsgCb SendCfgCmdCb = null;

        private RfidFramesManager() : base("crf_") { }

        public static RfidFramesManager instance
        {
            get { return s_instance; }
        }

        protected override void addCfgCmd(JObject cmd)
        {
            try
            {
                // Taken inside the try, so the finally always releases it.
                mPendingMutex.WaitOne();

                if (cmd["rfid_code"] != null)
                {
                    // Accounts are the keys of mPendingCmds here. A code above 65535 throws, and
                    // the entry is skipped with only a debug message.
                    ushort code = Convert.ToUInt16((string)cmd["rfid_code"]);

                    if (!mPendingCmds.ContainsKey(code))
                    {
                        mPendingCmds.Add(code, new ConfigCmdMsgQueue(code, (int)mSendRetryMaxPerMac));
                    }

                    Hashtable obj = new Hashtable();
                    obj["code"] = code;
                    obj["device_type"] = Convert.ToByte((string)cmd["rfid_device_type"]);
                    obj["packet_type"] = Convert.ToByte((string)cmd["rfid_packet_type"]);
                    obj["hex_id"] = (string)cmd["rfid_hex_id"];
                    obj["event_type"] = Convert.ToByte((string)cmd["rfid_event_type"]);
                    obj["retry_count"] = Convert.ToInt32((string)cmd["rfid_retry_count"]);
                    obj["ori_retry_count"] = obj["retry_count"];
                    obj["real_state"] = ConfigCmdMsgQueue.State.Pending;

                    mPendingCmds[code].Messages.Add(obj);
                    DebugCond.WriteLine("Added RFID command to account: " + code.ToString("X4"), DebugCond.VerbosityType.Debug);
                }
            }
            catch (Exception ex)
            {
                DebugCond.Write(ex.ToString(), DebugCond.VerbosityType.Debug);
            }
            finally
            {
                mPendingMutex.ReleaseMutex();
            }
        }

        protected override void sendCfgCmdFromTable(ulong mac, Hashtable obj)
        {
            if (SendCfgCmdCb != null)
            {
                // Keys are account codes, so the ulong key is narrowed back to ushort.
                SendCfgCmdCb((ushort)mac, (byte)obj["device_type"], (byte)obj["packet_type"], (string)obj["hex_id"], (byte)obj["event_type"]);
            }
        }

        public void sendPendingMsgFromCfgFrame(ref byte[] frame)
        {
            JObject rfidEvent;
            try
            {
                // The frame is UTF-8 JSON. Anything that does not parse is ignored, and no queue
                // is touched.
                rfidEvent = JObject.Parse(Encoding.UTF8.GetString(frame));
            }
            catch (Exception)
            {
                return;
            }

            // "code" must be present and fit a ushort.
            ushort code = (ushort)rfidEvent["code"];

            mPendingMutex.WaitOne();
            try
            {
                if (code == mCurrentWorkingMac && mPendingCmds.ContainsKey(code))
                {
                    ConfigCmdMsgQueue queue = mPendingCmds[code];
                    Hashtable cmd = queue.getOldest();
                    // Only the oldest command is matched. hex_id is parsed in base 16 and compared
                    // with the numeric id, so "1A" matches id 26.
                    if (cmd != null && Convert.ToUInt64((string)cmd["hex_id"], 16) == (ulong)rfidEvent["id"])
                    {
                        queue.removeFirst();
                        mSendInterval = mSendOKInterval;
                        mSendingCmd = false;
                        DebugCond.WriteLine("Responded RFID command of account: " + code.ToString("X4"), DebugCond.VerbosityType.Debug);

                        if (queue.Messages.Count == 0)
                        {
                            mPendingCmds.Remove(code);
                            mCurrentWorkingMac = 0;
                            // Returning here skips sendPendingMessages, so nothing more is sent
                            // for this account.
                            return;
                        }
                    }
                }
            }
            finally
            {
                mPendingMutex.ReleaseMutex();
            }

            // Reached whether or not the event matched, so the next command or a resend goes out.
            sendPendingMessages(code);
        }

        // The event that reports a command given up on
        public override byte[] frameFromHashtable(Hashtable obj)
        {
            JObject eventMsg = new JObject();
            eventMsg["code"] = (ushort)obj["code"];
            eventMsg["device_type"] = (int)(byte)obj["device_type"];
            eventMsg["packet_type"] = (int)(byte)obj["packet_type"];
            eventMsg["id"] = Convert.ToUInt64((string)obj["hex_id"], 16);
            eventMsg["event_type"] = (int)(byte)obj["event_type"];
            // Whole seconds since the Unix epoch, in UTC.
            eventMsg["timestamp"] = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            eventMsg["resp_state"] = (int)EVT_CFG_STATE_TYPE.RESP_TIMEOUT;
            return Encoding.UTF8.GetBytes(eventMsg.ToString());
        }
    }
}
