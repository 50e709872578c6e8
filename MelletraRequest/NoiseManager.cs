/*
 * Singleton command manager for noise and signal-strength queries, reading its settings with the
 * "cnc_" prefix. Batch frames become per-serial HardwareNoiseConfig objects. On every hundredth
 * update these queue query commands as Hashtables under their serial, and the base class sends the
 * oldest one through SendCfgCmdCb. Replies return through sendPendingMsgFromCfgFrame, which
 * removes the answered command and starts the next send, while frameFix rewrites noise frames to
 * carry the last queried channel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using UpdateLib;

namespace MelletraRequest
{
    public class NoiseManager : FramesManager
    {
        private static readonly NoiseManager s_instance = new NoiseManager();

        /// <summary>
        /// Two-letter command codes packed into a short by stringToShort.
        /// </summary>
        public static short CMD_NOISE = stringToShort("RC");
        public static short CMD_SIGNAL = stringToShort("DB");

        public delegate void SendCfgCmdMsgCb(UInt32 mac, byte state_type, byte mode, short cmd, byte data_count, string frame_data);

        public SendCfgCmdMsgCb SendCfgCmdCb = null;

        /// <summary>
        /// Configs keyed by hwnc_hw_serial; resetAll does not clear them, and a new batch refreshes
        /// them in place.
        /// </summary>
        protected Dictionary<UInt32, HardwareNoiseConfig> m_noises = new Dictionary<UInt32, HardwareNoiseConfig>();

        /// <summary>
        /// Counts update calls; the starting value -1 makes the first call run updateState.
        /// </summary>
        protected long m_updateCount = -1;

        /// <summary>
        /// Channel of the last noise query sent, appended by frameFix.
        /// </summary>
        protected int m_lastChannel = 0;

        private NoiseManager()
            : base("cnc_")
        {
        }

        public static NoiseManager instance
        {
            get { return s_instance; }
        }

        private HardwareNoiseConfig getHardwareNoiseConfig(JObject obj)
        {
            // The serial text is read as decimal; text that cannot be parsed throws, and addCfgCmd
            // catches it.
            UInt32 serial = Convert.ToUInt32((string)obj["hwnc_hw_serial"]);
            if (m_noises.ContainsKey(serial))
            {
                return m_noises[serial];
            }

            HardwareNoiseConfig config = new HardwareNoiseConfig();
            m_noises.Add(serial, config);
            return config;
        }

        protected override void addCfgCmd(JObject cmd)
        {
            try
            {
                // Frames without hwnc_state, or marked ERASED, are skipped; others create or
                // refresh the serial's config.
                if (cmd["hwnc_state"] != null && "ERASED" != (string)cmd["hwnc_state"])
                {
                    getHardwareNoiseConfig(cmd).updateObject(cmd);
                }
            }

            catch (Exception e)
            {
                System.Diagnostics.Debug.Write(e.ToString());
            }
            finally
            {
            }
        }

        /// <summary>
        /// Appends under mPendingMutex and creates the serial's queue on first use with
        /// mSendRetryMaxPerMac rounds.
        /// </summary>
        public void addCommand(UInt32 mac, Hashtable obj)
        {

            mPendingMutex.WaitOne();
            try
            {


                if (!this.mPendingCmds.ContainsKey(mac))
                {
                    this.mPendingCmds.Add(mac, new ConfigCmdMsgQueue(mac, (int)this.mSendRetryMaxPerMac));
                }
                this.mPendingCmds[mac].Messages.Add(obj);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.Write(e.ToString());
            }
            finally
            {
                mPendingMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Puts the first character in the high byte and the second in the low byte: "AB" gives
        /// 0x4142; a single character goes to the low byte.
        /// </summary>
        protected static short stringToShort(string str)
        {
            if (str.Length == 1)
            {
                return (short)(str[0] << 0);
            }
            return (short)((str[0] << 8) | (str[1] << 0));
        }

        public void addNoiseQueryCmd(JObject cmd, int channel)
        {
            Hashtable obj = new Hashtable();

            obj["serial"] = Convert.ToUInt32((string)cmd["hwnc_hw_serial"]);
            obj["timestamp"] = Convert.ToUInt32((string)cmd["hwnc_timestamp"]);
            obj["state_type"] = (byte)EVT_CFG_STATE_TYPE.SEND;
            obj["mode"] = (byte)EVT_CFG_MODE.SEND_QUERY;
            obj["cmd"] = CMD_NOISE;
            obj["data_count"] = (byte)1;
            // Channel as two hex digits: 11 gives "0B"; sendCfgCmdFromTable parses it back.
            obj["frame_data"] = channel.ToString("X2");
            obj["state"] = (string)cmd["hwnc_state"];
            obj["retry_count"] = Convert.ToInt32((string)cmd["hwnc_retry_count"]);
            // Kept so FramesManager.update can restore retry_count after an abort round.
            obj["ori_retry_count"] = obj["retry_count"];
            // hwnc_lifetime is given in seconds and stored in milliseconds.
            obj["lifetime"] = Convert.ToInt32((string)cmd["hwnc_lifetime"]) * 1000;
            obj["real_state"] = ConfigCmdMsgQueue.State.Pending;

            this.addCommand((UInt32)obj["serial"], obj);
        }

        public void addSignalQueryCmd(JObject cmd)
        {
            Hashtable obj = new Hashtable();

            obj["serial"] = Convert.ToUInt32((string)cmd["hwnc_hw_serial"]);
            obj["timestamp"] = Convert.ToUInt32((string)cmd["hwnc_timestamp"]);
            obj["state_type"] = (byte)EVT_CFG_STATE_TYPE.SEND;
            obj["mode"] = (byte)EVT_CFG_MODE.SEND_QUERY;
            obj["cmd"] = CMD_SIGNAL;
            // Signal queries carry no data bytes.
            obj["data_count"] = (byte)0;
            obj["frame_data"] = "";
            obj["state"] = (string)cmd["hwnc_state"];
            obj["retry_count"] = Convert.ToInt32((string)cmd["hwnc_retry_count"]);
            obj["ori_retry_count"] = obj["retry_count"];
            obj["lifetime"] = Convert.ToInt32((string)cmd["hwnc_lifetime"]) * 1000;
            obj["real_state"] = ConfigCmdMsgQueue.State.Pending;

            this.addCommand((UInt32)obj["serial"], obj);
        }

        protected override void sendCfgCmdFromTable(ulong mac, Hashtable obj)
        {
            if (SendCfgCmdCb != null)
            {
                try
                {
                    if (((short)obj["cmd"]) == CMD_NOISE)
                    {
                        // The channel is recorded before sending so a later frameFix can append
                        // it: "0B" gives 11.
                        m_lastChannel = Convert.ToInt16((string)obj["frame_data"],16);
                    }
                    SendCfgCmdCb((UInt32)mac, (byte)obj["state_type"], (byte)obj["mode"], (short)obj["cmd"], (byte)obj["data_count"], (string)obj["frame_data"]);
                }
                catch (Exception e)
                {
                    MelletraLog.LogError(e.ToString());
                }
            }
        }

        /// <summary>
        /// Handles a received config frame with the MAC big-endian in bytes 4 to 7, the mode in
        /// byte 9 and the command in bytes 10 and 11; frames shorter than 13 bytes are ignored.
        /// </summary>
        public void sendPendingMsgFromCfgFrame(ref byte[] frame)
        {
            if (frame.Length >= 13)
            {
                UInt32 mac;
                mac = (UInt32)frame[3 + 1] << 24;
                mac |= (UInt32)frame[3 + 2] << 16;
                mac |= (UInt32)frame[3 + 3] << 8;
                mac |= (UInt32)frame[3 + 4] << 0;

                this.mPendingMutex.WaitOne();
                try
                {


                    int mode = frame[9];

                    short cmd = (short)(frame[10] << 8);
                    cmd |= (short)(frame[11] << 0);

                    //Check if frame corresponds to message and remove from pending messages
                    if (mac == this.mCurrentWorkingMac && this.mPendingCmds.ContainsKey(mac))
                    {

                        // Only a reply for the working MAC counts: it switches the gap to the OK
                        // interval, removes the matching command and frees the send slot.
                        if (mode == (int)EVT_CFG_MODE.RESP_QUERY || mode == (int)EVT_CFG_MODE.RESP_WRITE)
                        {
                            this.mSendInterval = this.mSendOKInterval;
                            ConfigCmdMsgQueue cq = this.mPendingCmds[this.mCurrentWorkingMac];
                            cq.removeFirstCommand(cmd);
                            DebugCond.WriteLine("Responded command " + cmd + " from MAC: " + this.mCurrentWorkingMac, DebugCond.VerbosityType.FORCE);
                            this.mSendingCmd = false;
                            // An emptied queue frees the MAC; with commands left but no rounds
                            // remaining it also returns without sending. The return still runs
                            // finally and releases the mutex.
                            if (cq.Messages.Count == 0 || cq.RetryCount <= 0)
                            {
                                if (cq.Messages.Count == 0)
                                {

                                    DebugCond.WriteLine("sendPendingMsgFromCfgFrame: Removed MAC: " + this.mCurrentWorkingMac.ToString("X4") + " from queue. RetryCount: " + cq.RetryCount.ToString());

                                    this.mPendingCmds.Remove(this.mCurrentWorkingMac);
                                    this.mCurrentWorkingMac = 0;
                                }
                                return;
                            }

                        }
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.ToString());
                }
                finally
                {
                    mPendingMutex.ReleaseMutex();
                }
                // Called after the lock is released, since sendPendingMessages takes mPendingMutex
                // itself.
                this.sendPendingMessages(mac);
            }
        }

        /// <summary>
        /// These commands have no cancel frame, so update skips the callback for them.
        /// </summary>
        public override byte[] frameFromHashtable(Hashtable obj)
        {
            return null;
        }

        protected void updateState()
        {
            if (m_noises.Count > 0)
            {
                foreach (KeyValuePair<UInt32, HardwareNoiseConfig> item in m_noises)
                {
                    HardwareNoiseConfig param = item.Value;
                    param.update();
                }
            }
        }

        public override void update()
        {
            // Runs updateState on the first call and then once every 100 calls: -1 triggers it,
            // the count climbs from 1 to 100, and 100 > 99 triggers it again.
            if (m_updateCount == -1 || m_updateCount > 99)
            {
                this.updateState();
                m_updateCount = 0;
            }
            m_updateCount++;
            base.update();
        }
        /// <summary>
        /// For a noise command (bytes 10 and 11) returns a copy one byte longer, with byte 12 set
        /// to RESP_INVALID_CMD (2) and m_lastChannel as the last byte; other frames are returned
        /// unchanged.
        /// </summary>
        public byte[] frameFix(byte[] _rawframe)
        {
            short cmd = (short)(_rawframe[10] << 8);
            cmd |= (short)(_rawframe[11] << 0);
            if (cmd == NoiseManager.CMD_NOISE)
            {
                byte[] arrayToSend = new byte[_rawframe.Length+1];
                System.Buffer.BlockCopy(_rawframe, 0, arrayToSend, 0, _rawframe.Length);
                arrayToSend[12] = (byte)EVT_CFG_STATE_TYPE.RESP_INVALID_CMD;
                arrayToSend[_rawframe.Length] = Convert.ToByte(this.m_lastChannel);


                return arrayToSend;
            }
            else
            {
                return _rawframe;
            }

           
        }
    }
}
