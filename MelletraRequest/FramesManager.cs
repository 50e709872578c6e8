/*
 * Queues configuration commands per device MAC and sends them one at a time, waiting for each
 * reply before the next. parseFrames checks a signed, encoded batch, reads timing settings and
 * hands each frame to the subclass's addCfgCmd. update and sendPendingMessages pick a working MAC
 * and send its oldest command through sendCfgCmdFromTable. On timeouts they retry, move to another
 * MAC, or drop the queue and pass cancel frames to attachCfgFrameCb. mPendingCmds is changed under
 * mPendingMutex, while mCurrentWorkingMac, mSendingCmd and mLastSend link the steps so that only
 * one command is in flight at a time.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UpdateLib;


namespace MelletraRequest
{
    public abstract class FramesManager : MelletraProtocol
    {
        /// <summary>
        /// Zero means no MAC; mCurrentWorkingMac and FirstKey use the same 0 for none.
        /// </summary>
        public const uint MAC_NONE = 0U;

        /// <summary>
        /// Mode byte of a configuration frame; the implicit numbering gives RESP_QUERY 2,
        /// SEND_WRITE_APPLY 3 and SEND_WRITE 4, while SEND_QUERY is fixed at 7.
        /// </summary>
        public enum EVT_CFG_MODE : int
        {
            RESP_WRITE = 1,
            RESP_QUERY,
            SEND_WRITE_APPLY,
            SEND_WRITE,
            SEND_QUERY = 7,
        }

        /// <summary>
        /// Send and response states reuse the same numbers, so SEND equals RESP_OK (0) and
        /// SEND_FORCED equals RESP_ERROR (1); which one applies depends on whether the frame is
        /// outgoing or a reply.
        /// </summary>
        public enum EVT_CFG_STATE_TYPE : int
        {
            SEND = 0,
            SEND_FORCED = 1,
            RESP_OK = 0,
            RESP_ERROR = 1,
            RESP_INVALID_CMD = 2,
            RESP_INVALID_VAL = 3,
            RESP_TIMEOUT = 4
        }

        public delegate void AttachConfigFrame(byte[] _rawframe);
        /// <summary>
        /// Receives cancel frames built by frameFromHashtable for commands dropped after timeouts;
        /// update only runs its timeout handling while this is set.
        /// </summary>
        public AttachConfigFrame attachCfgFrameCb = null;

        /// <summary>
        /// One command queue per device MAC; the oldest entry of the working MAC's queue is the
        /// command currently sent or next to be sent.
        /// </summary>
        protected Dictionary<ulong, ConfigCmdMsgQueue> mPendingCmds = new Dictionary<ulong, ConfigCmdMsgQueue>();

        /// <summary>
        /// Restarted on every send; null before the first send or after resetAll, which lets the
        /// next send go without waiting.
        /// </summary>
        protected Stopwatch mLastSend = null;
        /// <summary>
        /// Minimum gap in milliseconds before sending to a different MAC; it becomes
        /// mSendOKInterval after a reply and mSendErrInterval after a timeout abort.
        /// </summary>
        protected UInt32 mSendInterval = 10 * 1000;

        protected UInt32 mSendOKInterval = 10 * 1000;
        protected UInt32 mSendErrInterval = 10 * 1000;

        /// <summary>
        /// Number of abort rounds a MAC's queue may use, given to new queues as their RetryCount
        /// (see NoiseManager.addCommand).
        /// </summary>
        protected UInt32 mSendRetryMaxPerMac = 100;

        protected ulong mCurrentWorkingMac = 0;//MAC of the device to update (if any)

        /// <summary>
        /// Milliseconds a sent command may wait for its reply before update counts a timeout.
        /// </summary>
        protected UInt32 mMaxRespTimePerCmd = 1 * 1000;

        /// <summary>
        /// MAC of the last send; sendPendingMessages holds back a send to another MAC until
        /// mSendInterval has passed since then.
        /// </summary>
        protected ulong mLastSendMac = 0;

        /// <summary>
        /// Set from the force_send setting; when true, update starts sends itself instead of
        /// waiting for an incoming frame to name a MAC.
        /// </summary>
        protected bool mForceSend = false;

        /// <summary>
        /// True while a command awaits its reply; sendPendingMessages sends nothing while it is
        /// set.
        /// </summary>
        protected bool mSendingCmd = false;

        /// <summary>
        /// Prefix for the setting keys read in parseFrames, e.g. with "cnc_" the OK interval is
        /// read from "cnc_send_ok_interval".
        /// </summary>
        protected string mTableAbbr = "";

        /// <summary>
        /// How update treats a command whose retries ran out: MAC releases the device and may drop
        /// its whole queue, DIRECT only emits a cancel frame for that command.
        /// </summary>
        public enum COMMAND_CANCEL_TYPE
        {
            MAC,
            DIRECT
        }

        protected COMMAND_CANCEL_TYPE mCancelType = COMMAND_CANCEL_TYPE.MAC;

        /// <summary>
        /// Thread-owned lock around mPendingCmds; it has to be released on the thread that took it.
        /// </summary>
        protected Mutex mPendingMutex = new Mutex();

        protected FramesManager(string tableAbbr)
        {
            this.mTableAbbr = tableAbbr;
        }

        protected FramesManager(string tableAbbr, COMMAND_CANCEL_TYPE cancelType)
        {
            this.mTableAbbr = tableAbbr;
            this.mCancelType = cancelType;
        }

        /// <summary>
        /// Returns defVal when the token is missing or its text is not a number from 0 to 255, e.g.
        /// "300" falls back.
        /// </summary>
        protected byte parseTokenByte(JToken token, byte defVal)
        {
            byte val = defVal;

            if (token != null)
            {
                try
                {
                    val = Convert.ToByte(token.ToString());
                }
                catch (Exception)
                {

                }
            }

            return val;
        }
        /// <summary>
        /// Same fallback rule for unsigned 32-bit values: text such as "-1" or "abc" leaves defVal.
        /// </summary>
        protected UInt32 parseToken(JToken token, UInt32 defVal)
        {
            UInt32 val = defVal;

            if (token != null)
            {
                try
                {
                    val = Convert.ToUInt32((string)token);
                }
                catch (Exception)
                {

                }
            }

            return val;
        }


        /// <summary>
        /// Drops every queued command and frees the working MAC; setting mLastSend to null lets the
        /// next sendPendingMessages go at once.
        /// </summary>
        protected void resetAll()
        {
            mPendingMutex.WaitOne();

            mPendingCmds.Clear();
            mPendingMutex.ReleaseMutex();

            mCurrentWorkingMac = 0;
            mLastSend = null;
            mSendingCmd = false;
        }

        public virtual void parseFrames(JObject o)
        {
            try
            {
                string signature = (string)o["signature_data"];
                // Spaces are turned back into '+' before the check, so the signature is compared
                // against the restored text.
                string enc = ((string)o["data"]).Replace(' ', '+');

                if (getSignature(enc) == signature)
                {
                    JObject obj = fromEncStringToJsonObj(enc);

                    if (obj["config"] != null)
                    {
                        JToken cfg_obj = obj["config"];

                        // Settings arrive in seconds and are kept in milliseconds: "15" gives
                        // 15000; missing or unreadable values fall back to 15 s, 100 s, 100 rounds
                        // and 1 s.
                        mSendOKInterval = parseToken(cfg_obj[mTableAbbr + "send_ok_interval"], 15) * 1000;
                        mSendErrInterval = parseToken(cfg_obj[mTableAbbr + "send_err_interval"], 100) * 1000;

                        mSendRetryMaxPerMac = parseToken(cfg_obj[mTableAbbr + "send_max_per_mac"], 100);

                        mMaxRespTimePerCmd = parseToken(cfg_obj[mTableAbbr + "max_resp_time_per_mac"], 1) * 1000;

                        // Only the value 1 turns forcing on; any other value, including a missing
                        // key, turns it off again.
                        mForceSend = (1 == parseToken(cfg_obj[mTableAbbr + "force_send"], 0));
                        if (1 == parseToken(cfg_obj[mTableAbbr + "cancel_batch"], 0))
                        {
                            resetAll();
                            DebugCond.WriteLine("Commands Batch cancelled.");
                        }
                    }

                    //Reset batch of commands
                    if (obj["frames"] != null)
                    {
                        JArray framesObjParent = (JArray)obj["frames"];
                        if (framesObjParent != null)
                        {
                            DebugCond.WriteLine("New commands Batch received.");
                            // A new frames list replaces the whole pending batch before each frame
                            // is passed to addCfgCmd.
                            resetAll();

                            foreach (JObject o1 in framesObjParent)
                            {
                                addCfgCmd(o1);
                                
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (o["data"] != null) // an answer without a batch has nothing to apply
                    MelletraLog.LogError("Commands batch not applied: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the first MAC whose queue is not marked Used; when all are Used it clears every
        /// flag and looks again, so a non-empty dictionary yields a key within two passes. Example:
        /// A(Used), B gives B; A(Used), B(Used) clears both and gives A. An empty dictionary gives
        /// 0.
        /// </summary>
        public UInt32 FirstKey(Dictionary<ulong, ConfigCmdMsgQueue> dict)
        {
            if (dict.Keys.Count > 0)
            {
                foreach (UInt32 key in dict.Keys)
                {
                    if (!dict[key].Used)
                    {
                        DebugCond.WriteLine("Selected FirstKey as: " + key.ToString("X4"));
                        return key;
                    }
                }

                foreach (var kv in dict)
                {
                    kv.Value.Used = false;
                }
                return FirstKey(dict);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Called repeatedly: handles a timeout of the working MAC's oldest command, then tries to
        /// send. With no callback or no working MAC it only sends when forcing is on.
        /// </summary>
        public virtual void update()
        {
            if (attachCfgFrameCb==null|| mCurrentWorkingMac == 0)
            {
                if (mForceSend)
                {
                    this.sendAnyPendingMessages();
                }
                
                return;
            }
            List<byte[]> canceledList = new List<byte[]>();
            mPendingMutex.WaitOne();
            try
            {
                if (this.mPendingCmds.ContainsKey(mCurrentWorkingMac))
                {
                    ConfigCmdMsgQueue cq = this.mPendingCmds[mCurrentWorkingMac];

                    // Only a command that was already sent carries a stopwatch, so a head command
                    // not yet sent is left for sendPendingMessages.
                    Hashtable frameCfg = cq.getOldest();
                    if (frameCfg != null && frameCfg["stopwatch"] != null)
                    {
                        Stopwatch sw = ((Stopwatch)frameCfg["stopwatch"]);


                        double mili_secs = sw.Elapsed.TotalMilliseconds;
                        if (mili_secs >= this.mMaxRespTimePerCmd)
                        {
                            try
                            {
                                if (frameCfg != null)
                                {
                                    // Each timeout spends one retry, clamped at 0: with
                                    // retry_count 3 the command is resent at 2 and at 1 and given
                                    // up when the count reaches 0.
                                    int retry = ((int)frameCfg["retry_count"]) - 1;
                                    frameCfg["retry_count"] = (retry >= 0) ? retry : 0;
                                    // Restarting the stopwatch gives the resend, or the next round
                                    // after an abort, a fresh reply window.
                                    sw.Reset();
                                    sw.Start();

                                    DebugCond.WriteLine("MAC: " + mCurrentWorkingMac.ToString("X4") + " command timeout, retry count " + frameCfg["retry_count"], DebugCond.VerbosityType.NORMAL);

                                    //abort retries
                                    if (retry == 0)
                                    {
                                        // MAC mode slows sending, puts the command's retries back,
                                        // marks the queue Used so FirstKey prefers another MAC,
                                        // and spends one queue round; when rounds hit zero every
                                        // queued command becomes a cancel frame and the queue is
                                        // removed.
                                        if (mCancelType == COMMAND_CANCEL_TYPE.MAC)
                                        {
                                            this.mSendInterval = this.mSendErrInterval;
                                            frameCfg["retry_count"] = (int)frameCfg["ori_retry_count"];//restore from ori_retry_count
                                            cq.Used = true;
                                            cq.RetryCount--;
                                            if (cq.RetryCount <= 0)
                                            {
                                                DebugCond.WriteLine("MAC: " + mCurrentWorkingMac.ToString("X4") + " timeout, removing commands from queue.", DebugCond.VerbosityType.NORMAL);
                                                foreach (Hashtable obj in cq.Messages)
                                                {
                                                    canceledList.Add(this.frameFromHashtable(obj));
                                                }
                                                this.mPendingCmds.Remove(mCurrentWorkingMac);
                                            }
                                            mSendingCmd = false;
                                            // Freeing the working MAC lets sendAnyPendingMessages
                                            // or an incoming frame choose the next device.
                                            mCurrentWorkingMac = 0;
                                        }
                                        else if(mCancelType == COMMAND_CANCEL_TYPE.DIRECT)
                                        {
                                            // DIRECT mode keeps the MAC and the command queued and
                                            // only reports a cancel frame for this command.
                                            this.mSendInterval = this.mSendErrInterval;
                                            canceledList.Add(this.frameFromHashtable(frameCfg));
                                        }
                                    }
                                    else
                                    {
                                        // Forced, so the freshly restarted stopwatch does not
                                        // block the resend.
                                        this.sendCurrentCommand(this.mCurrentWorkingMac, true);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                DebugCond.WriteLine(e.ToString(), DebugCond.VerbosityType.NORMAL);
                            }

                        }
                    }
                }

            }
            catch (Exception e)
            {
                DebugCond.WriteLine("ERROR IN update: " + e.ToString(), DebugCond.VerbosityType.NORMAL);
            }
            finally {

                mPendingMutex.ReleaseMutex();
            }
            // Cancel frames are delivered after the lock is released; a failing callback is logged
            // and the remaining frames still go out.
            if (canceledList.Count > 0)
            {
                foreach (byte[] l in canceledList)
                {
                    if (l != null) // a manager with no cancel frame gives null
                    {
                        try
                        {
                            this.attachCfgFrameCb(l);
                        }
                        catch (Exception e)
                        {
                            MelletraLog.LogError("Cancelled command not queued: " + e.Message);
                        }
                    }
                }
            }
            // Each tick ends with a send attempt, which only acts when forcing is on.
            this.sendAnyPendingMessages();
        }

        /// <summary>
        /// With forcing on and commands queued, picks a working MAC through FirstKey if none is set
        /// and tries to send to it.
        /// </summary>
        protected void sendAnyPendingMessages()
        {
            if (mForceSend && mPendingCmds.Count > 0)
            {
                if (this.mCurrentWorkingMac == 0)
                {
                    this.mCurrentWorkingMac = FirstKey(mPendingCmds);
                    DebugCond.WriteLine("New current working MAC from sendAnyPendingMessages: " + this.mCurrentWorkingMac.ToString("X4"));
                }

                this.sendPendingMessages(this.mCurrentWorkingMac);
            }
        }

        /// <summary>
        /// Reads a big-endian MAC from the four bytes starting 15 bytes before the end; for a
        /// 20-byte frame those are bytes 5 to 8. Frames of 15 bytes or fewer return false.
        /// </summary>
        public bool sendPendingMsgFromNormalFrame(ref byte[] frame)
        {
            if (frame.Length > 15)
            {
                int baseCounter = frame.Length - 15;
                UInt32 mac = (UInt32)(frame[baseCounter + 0] << 24);
                mac |= (UInt32)(frame[baseCounter + 1] << 16);
                mac |= (UInt32)(frame[baseCounter + 2] << 8);
                mac |= (UInt32)(frame[baseCounter + 3] << 0);

                return this.sendPendingMessages(mac);
            }
            return false;
        }

        /// <summary>
        /// The null branch creates the stopwatch; in every case it ends restarted from 0.
        /// </summary>
        protected void resetLastSend()
        {
            if (mLastSend == null)
            {

                mLastSend = new Stopwatch();
                mLastSend.Start();
            }
            mLastSend.Reset();
            mLastSend.Start();
        }

        protected abstract void sendCfgCmdFromTable(ulong mac, Hashtable obj);

        /// <summary>
        /// Sends the oldest command only for the working MAC; callers hold mPendingMutex. Unless
        /// forced, a command still inside its reply window (under mMaxRespTimePerCmd) is not resent
        /// and false is returned.
        /// </summary>
        protected bool sendCurrentCommand(ulong mac, bool force = false)
        {
            if (mac == this.mCurrentWorkingMac && this.mPendingCmds.ContainsKey(mac))
            {
                Hashtable cfgCmd = this.mPendingCmds[mac].getOldest();
                if (cfgCmd != null)
                {
                    if (!force && cfgCmd["stopwatch"] != null)
                    {
                        Stopwatch sw = (Stopwatch)cfgCmd["stopwatch"];
                        double mili_secs = sw.Elapsed.TotalMilliseconds;
                        if (mili_secs < this.mMaxRespTimePerCmd)
                        {
                            return false;
                        }
                    }
                    // The new stopwatch marks the send time that update measures timeouts against.
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    cfgCmd["stopwatch"] = stopwatch;

                    resetLastSend();

                    if (cfgCmd.ContainsKey("cmd")) {
                        DebugCond.WriteLine("MAC: " + this.mCurrentWorkingMac.ToString("X4") + " sending command " + ((short)cfgCmd["cmd"]).ToString() + " from thread: " + Thread.CurrentThread.ManagedThreadId + ".", DebugCond.VerbosityType.NORMAL);
                    }
                    mSendingCmd = true;
                    mLastSendMac = mac;
                    sendCfgCmdFromTable(mac, cfgCmd);

                    return true;
                }
                else
                {
                    // An empty queue for the working MAC is dropped and the MAC released, so a
                    // later call can choose another device.
                    DebugCond.WriteLine("ERROR: no pending cmds for mac: " + mac, DebugCond.VerbosityType.NORMAL);
                    this.mPendingCmds.Remove(this.mCurrentWorkingMac);
                    this.mCurrentWorkingMac = 0;
                    mSendingCmd = false;
                }
            }

            return false;
        }

        /// <summary>
        /// Nothing is sent while a reply is awaited. Otherwise a send needs no previous send, an
        /// elapsed mSendInterval, or mac being the working MAC, yet switching away from the
        /// last-sent MAC still needs the full gap: with 15000 ms and a send to A 5000 ms ago, a
        /// request for B returns false.
        /// </summary>
        protected bool sendPendingMessages(ulong mac)
        {
            if (!mSendingCmd)
            {
                if (mLastSend == null || ((UInt32)mLastSend.Elapsed.TotalMilliseconds >= mSendInterval || mac == mCurrentWorkingMac))
                {
                    if (mLastSendMac != 0 && mLastSendMac != mac) {
                        if (mLastSend != null) {
                            if ((UInt32)mLastSend.Elapsed.TotalMilliseconds < mSendInterval) {
                                DebugCond.WriteLine("sendPendingMessages don't send because last send was: " + mLastSend.Elapsed.TotalMilliseconds.ToString() + " ms ago");
                                return false;
                            }
                        }
                    }
                    // A MAC with a queue becomes the working MAC when none is set, since
                    // sendCurrentCommand only sends for the working MAC.
                    if (this.mCurrentWorkingMac == 0 && this.mPendingCmds.ContainsKey(mac))
                    {
                        this.mCurrentWorkingMac = mac;
                        DebugCond.WriteLine("New current working MAC from sendPendingMessages: " + mac.ToString("X4"));
                    }

                    mPendingMutex.WaitOne();

                    bool sent = sendCurrentCommand(mac, false);

                    mPendingMutex.ReleaseMutex();

                    return sent;
                }
            }
            
            return false;
        }
        /// <summary>
        /// Turns one JSON frame of a batch into queued commands or settings.
        /// </summary>
        protected abstract void addCfgCmd(JObject cmd);

        /// <summary>
        /// Builds the cancel frame passed to attachCfgFrameCb; null means none is sent.
        /// </summary>
        public abstract byte[] frameFromHashtable(Hashtable obj);
       
    }
}
