/*
 * Keeps per-device queues of configuration commands and turns them into binary frames for two
 * device families. addCfgCmd parses a JSON command into a Hashtable and appends it to the
 * ConfigCmdMsgQueue keyed by serial in mPendingCmds. sendCfgCmdFromTable hands a stored entry to
 * the SendCfgCmdCb delegate. When a reply frame arrives, sendPendingMsgFromCfgFrame reads the
 * serial and command, removes the answered entry from the queue of mCurrentWorkingMac, drops that
 * queue once it is empty, and then calls sendPendingMessages. addCfgCmd and
 * sendPendingMsgFromCfgFrame change the queues only while holding mPendingMutex.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using UpdateLib;

namespace MelletraRequest
{
    /// <summary>
    /// One device's ordered list of pending commands, each a Hashtable built by addCfgCmd. Index 0
    /// is the oldest unless a priority entry was inserted in front. The class does no locking of
    /// its own.
    /// </summary>
    public class ConfigCmdMsgQueue
    {
        /// <summary>
        /// Stored in an entry's real_state, which addCfgCmd sets to Pending.
        /// </summary>
        public enum State
        {
            Pending,
            Sent
        }

        public ulong Mac;
        public int RetryCount = 100;

        public List<Hashtable> Messages = new List<Hashtable>();
        public bool Used = false;

        public ConfigCmdMsgQueue(ulong mac, int retryCount)
        {
            Mac = mac;
            RetryCount = retryCount;
        }

        /// <summary>
        /// Get first
        /// </summary>
        public Hashtable getFirstCommand(short cmd)
        {
            // Scans from the front and unboxes the key as short, which matches the Int16 that
            // addCfgCmd stores. Returns null when no entry has the command, so callers must check.
            if (Messages.Count > 0)
            {
                foreach (Hashtable obj in Messages)
                {
                    if ((short)obj["cmd"] == cmd) {
                        return obj;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Remove first command
        /// </summary>
        public void removeFirstCommand(short cmd)
        {
            // Removes only the first matching entry, so later duplicates of the same cmd stay
            // queued. A command that is not in the list is a no-op.
            Hashtable obj = getFirstCommand(cmd);
            if (obj != null)
            {
                Messages.Remove(obj);
            }
        }

        /// <summary>
        /// Get first
        /// </summary>
        public Hashtable getFirstType(byte type)
        {
            if (Messages.Count > 0)
            {
                foreach (Hashtable obj in Messages)
                {
                    // Unboxes msg_type as byte, so each entry scanned must hold a byte under that
                    // key, as the LanvoTor entries do.
                    if ((byte)obj["msg_type"] == type)
                    {
                        return obj;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Remove first command
        /// </summary>
        public void removeFirstType(byte type)
        {
            Hashtable obj = getFirstType(type);
            if (obj != null)
            {
                Messages.Remove(obj);
            }
        }

        /// <summary>
        /// Remove first element from message list
        /// </summary>
        public void removeFirst()
        {
            // On an empty list this does nothing instead of throwing.
            if (Messages.Count > 0)
            {
                Messages.RemoveAt(0);
            }
        }

        /// <summary>
        /// Get oldest pending message in a queue
        /// </summary>
        public Hashtable getOldest()
        {
            // Returns the head without removing it, or null when the list is empty.
            if (Messages.Count > 0)
            {
                return Messages[0];
            }
            return null;
        }
    }

    /// <summary>
    /// Singleton manager for one frame layout: 13-byte outgoing command frames, and replies that
    /// carry the result in byte 9 and the command in bytes 10-11.
    /// </summary>
    public class LorsavoFramesManager : FramesManager
    {
        /// <summary>
        /// Receives the unboxed fields of one queued entry, with the mac narrowed to uint.
        /// </summary>
        public delegate void SendCfgCmdMsgCb(uint mac, byte state_type, byte mode, short cmd, byte data_count, string frame_data);

        private static readonly LorsavoFramesManager s_instance = new LorsavoFramesManager();

        public SendCfgCmdMsgCb SendCfgCmdCb = null;

        /// <summary>
        /// The private constructor and the static readonly field make instance the only object. The
        /// prefix string is passed to the base constructor.
        /// </summary>
        private LorsavoFramesManager() : base("cac_") { }

        public static LorsavoFramesManager instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// Every field arrives as a string and is converted. Convert returns 0 for a missing (null)
        /// string, while a non-numeric one throws; the exception is logged and the entry is
        /// dropped. The queue for the serial is created before parsing, so a failed parse can leave
        /// an empty queue behind. Lifetime is scaled by 1000, so "30" becomes 30000.
        /// </summary>
        protected override void addCfgCmd(Newtonsoft.Json.Linq.JObject cmd)
        {
            try
            {
                mPendingMutex.WaitOne();

                // Commands without hwcc_serial are ignored silently.
                if (cmd["hwcc_serial"] != null)
                {
                    uint serial = Convert.ToUInt32((string)cmd["hwcc_serial"]);

                    if (!mPendingCmds.ContainsKey(serial))
                    {
                        // Each new queue starts with the manager-wide retry limit
                        // mSendRetryMaxPerMac.
                        mPendingCmds.Add(serial, new ConfigCmdMsgQueue(serial, (int)mSendRetryMaxPerMac));
                    }

                    Hashtable obj = new Hashtable();
                    obj["id"] = Convert.ToUInt64((string)cmd["hwcc_id"]);
                    obj["serial"] = serial;
                    obj["timestamp"] = Convert.ToUInt32((string)cmd["hwcc_timestamp"]);
                    obj["state_type"] = Convert.ToByte((string)cmd["hwcc_state_type"]);
                    obj["mode"] = Convert.ToByte((string)cmd["hwcc_mode"]);
                    obj["cmd"] = Convert.ToInt16((string)cmd["hwcc_cmd"]);
                    obj["data_count"] = Convert.ToByte((string)cmd["hwcc_data_count"]);
                    obj["frame_data"] = (string)cmd["hwcc_frame_data"];
                    obj["state"] = (string)cmd["hwcc_state"];
                    obj["retry_count"] = Convert.ToInt32((string)cmd["hwcc_retry_count"]);
                    // ori_retry_count keeps the starting value separately from retry_count.
                    obj["ori_retry_count"] = Convert.ToInt32((string)cmd["hwcc_retry_count"]);
                    obj["lifetime"] = Convert.ToInt32((string)cmd["hwcc_lifetime"]) * 1000;

                    obj["real_state"] = ConfigCmdMsgQueue.State.Pending;

                    mPendingCmds[serial].Messages.Add(obj);
                    DebugCond.WriteLine("Added command to MAC: " + serial.ToString("X4"), DebugCond.VerbosityType.Debug);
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
            // Without a registered callback the entry is not sent. Cast failures are not caught
            // here and reach the caller.
            if (SendCfgCmdCb != null)
            {
                SendCfgCmdCb((uint)mac,
                                (byte)obj["state_type"],
                                (byte)obj["mode"],
                                (short)obj["cmd"],
                                (byte)obj["data_count"],
                                (string)obj["frame_data"]);
            }
        }

        public void sendPendingMsgFromCfgFrame(ref byte[] frame)
        {
            // Shorter frames are ignored entirely, including the follow-up sendPendingMessages
            // call.
            if (frame.Length >= 13)
            {
                // Bytes 4-7 hold the serial big-endian, the same layout frameFromHashtable writes.
                // For example, 00 00 12 34 gives 0x1234.
                uint serial = (((uint)frame[4]) << 24) |
                                (((uint)frame[5]) << 16) |
                                (((uint)frame[6]) << 8) |
                                (((uint)frame[7]) << 0);

                mPendingMutex.WaitOne();

                try
                {
                    int result = frame[9];
                    short cmd = (short)((frame[10] << 8) | (frame[11] << 0));

                    // A reply from any device other than the one currently being served, or from
                    // one without a queue, changes nothing, but the method still goes on to
                    // sendPendingMessages.
                    if (serial == mCurrentWorkingMac && mPendingCmds.ContainsKey(serial))
                    {
                        // 1 and 2 are the two values frameFromHashtable puts in byte 9, so either
                        // counts as an answer.
                        if (result == 2 || result == 1)
                        {
                            mSendInterval = mSendOKInterval;
                            ConfigCmdMsgQueue queue = mPendingCmds[mCurrentWorkingMac];
                            queue.removeFirstCommand(cmd);
                            DebugCond.WriteLine("Responded command " + cmd + " from MAC: " + mCurrentWorkingMac.ToString("X4"), DebugCond.VerbosityType.Debug);
                            mSendingCmd = false;

                            // Returning here skips sendPendingMessages, and the finally block
                            // still releases the mutex. An empty queue is removed and
                            // mCurrentWorkingMac is reset to 0. A queue whose retries are used up
                            // but still has entries is kept.
                            if (queue.Messages.Count == 0 || queue.RetryCount <= 0)
                            {
                                if (queue.Messages.Count == 0)
                                {
                                    DebugCond.WriteLine("sendPendingMsgFromCfgFrame: Removed MAC: " + queue.Mac.ToString("X4") + " from queue. RetryCount: " + queue.RetryCount, DebugCond.VerbosityType.Debug);
                                    mPendingCmds.Remove(queue.Mac);
                                    mCurrentWorkingMac = 0;
                                }
                                return;
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    DebugCond.WriteLine(ex.ToString(), DebugCond.VerbosityType.Debug);
                }
                finally
                {
                    mPendingMutex.ReleaseMutex();
                }

                // Runs after the mutex is released, for the serial taken from the reply.
                sendPendingMessages(serial);
            }
        }

        public override byte[] frameFromHashtable(Hashtable obj)
        {
            if (obj != null)
            {
                byte[] frame = new byte[13];
                // Whole seconds since the Unix epoch, truncated to int and written big-endian to
                // bytes 0-3.
                int ticks = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                frame[0] = (byte)((ticks >> 24) & 0xff);
                frame[1] = (byte)((ticks >> 16) & 0xff);
                frame[2] = (byte)((ticks >> 8) & 0xff);
                frame[3] = (byte)((ticks >> 0) & 0xff);

                uint serial = (uint)obj["serial"];
                frame[4] = (byte)((serial >> 24) & 0xff);
                frame[5] = (byte)((serial >> 16) & 0xff);
                frame[6] = (byte)((serial >> 8) & 0xff);
                frame[7] = (byte)((serial >> 0) & 0xff);

                frame[8] = 0x04;
                // Byte 9 is 1 when the command carries data and 2 when data_count is 0.
                frame[9] = (byte)(((byte)obj["data_count"] > 0) ? 1 : 2); // ACC

                short cmd = (short)obj["cmd"];
                // The command goes big-endian into bytes 10-11, so cmd 0x0102 gives 01 02. Byte 12
                // stays 0.
                frame[10] = (byte)((cmd >> 8) & 0xff);
                frame[11] = (byte)((cmd >> 0) & 0xff);
                frame[12] = 0;

                return frame;
            }
            // A null entry yields an empty array rather than null.
            return new byte[] { };
        }
    }

    /// <summary>
    /// Singleton manager for a second layout. It uses 16-byte frames in which a 12-bit command and
    /// a 4-bit ack field share byte 11, accepts replies of at least 15 bytes, and can order queued
    /// entries by priority.
    /// </summary>
    public class LanvoTorFramesManager : FramesManager
    {
        public delegate void SendCfgCmdMsgCb(uint mac, ushort code, byte msg_type, byte mode, short cmd, byte val, byte msg_type_val, byte force, byte checksum);

        /// <summary>
        /// Message type whose replies are matched by msg_type instead of by command number.
        /// </summary>
        public static int CMD_TYPE_ACTION = 105;

        private static readonly LanvoTorFramesManager s_instance = new LanvoTorFramesManager();

        public SendCfgCmdMsgCb SendCfgCmdCb = null;

        private LanvoTorFramesManager() : base("ccc_") { }

        public static LanvoTorFramesManager instance
        {
            get { return s_instance; }
        }

        protected override void addCfgCmd(Newtonsoft.Json.Linq.JObject cmd)
        {
            try
            {
                mPendingMutex.WaitOne();

                if (cmd["hwcc_serial"] != null)
                {
                    uint serial = Convert.ToUInt32((string)cmd["hwcc_serial"]);

                    if (!mPendingCmds.ContainsKey(serial))
                    {
                        mPendingCmds.Add(serial, new ConfigCmdMsgQueue(serial, (int)mSendRetryMaxPerMac));
                    }

                    Hashtable obj = new Hashtable();
                    obj["id"] = Convert.ToUInt64((string)cmd["hwcc_id"]);
                    obj["serial"] = serial;
                    obj["timestamp"] = Convert.ToUInt32((string)cmd["hwcc_timestamp"]);
                    obj["code"] = Convert.ToUInt16((string)cmd["hwcc_code"]);
                    obj["msg_type"] = Convert.ToByte((string)cmd["hwcc_msg_type"]);
                    obj["mode"] = Convert.ToByte((string)cmd["hwcc_mode"]);
                    obj["cmd"] = Convert.ToInt16((string)cmd["hwcc_cmd"]);
                    obj["val"] = Convert.ToByte((string)cmd["hwcc_val"]);
                    obj["msg_type_val"] = Convert.ToByte((string)(cmd["hwcc_msg_type_val"]));
                    obj["force"] = Convert.ToByte((string)cmd["hwcc_force"]);
                    obj["checksum"] = Convert.ToByte((string)cmd["hwcc_checksum"]);
                    obj["state"] = (string)cmd["hwcc_state"];
                    obj["retry_count"] = Convert.ToInt32((string)cmd["hwcc_retry_count"]);
                    obj["ori_retry_count"] = Convert.ToInt32((string)cmd["hwcc_retry_count"]);
                    obj["lifetime"] = Convert.ToInt32((string)cmd["hwcc_lifetime"]) * 1000;
                    obj["real_state"] = ConfigCmdMsgQueue.State.Pending;

                    // Priority is optional. A missing value converts to 0 and a non-numeric one is
                    // caught and set to 0, so a bad priority never drops the command.
                    try
                    {
                        obj["priority"] = Convert.ToInt32((string)cmd["hwcc_priority"]);
                    }
                    catch
                    {
                        obj["priority"] = 0;
                    }

                    // A positive priority puts the entry at the front, so of two priority entries
                    // added as A then B, B is sent first. The early return still runs finally and
                    // releases the mutex.
                    if((int)obj["priority"] > 0)
                    {
                        mPendingCmds[serial].Messages.Insert(0, obj);
                        return;
                    }
                    else
                    {
                        mPendingCmds[serial].Messages.Add(obj);
                    }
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
                // Unlike the other manager, unboxing errors here are caught and logged, so a
                // malformed entry is skipped quietly.
                try
                {
                    ushort code = (ushort)obj["code"];
                    byte msg_type = (byte)obj["msg_type"];
                    byte mode = (byte)obj["mode"];
                    short cmd = (short)obj["cmd"];
                    byte val = (byte)obj["val"];
                    byte msg_type_val = (byte)(obj["msg_type_val"]);
                    byte force = (byte)obj["force"];
                    byte checksum = (byte)obj["checksum"];

                    SendCfgCmdCb((uint)mac, code, msg_type, mode, cmd, val, msg_type_val, force, checksum);
                }
                catch (Exception ex)
                {
                    DebugCond.WriteLine(ex.ToString(), DebugCond.VerbosityType.Debug);
                }
            }
        }
        
        public void sendPendingMsgFromCfgFrame(ref byte[] frame)
        {
            if (frame.Length >= 15)
            {
                uint serial = (((uint)frame[4]) << 24) |
                                (((uint)frame[5]) << 16) |
                                (((uint)frame[6]) << 8) |
                                (((uint)frame[7]) << 0);

                mPendingMutex.WaitOne();

                try
                {
                    byte time_type = frame[10];
                    // Byte 11 splits into a high-nibble ack and the top four command bits, and
                    // byte 12 holds the low eight. For example, bytes 0x21 0x34 give ack 2 and cmd
                    // 0x134.
                    int ack = (frame[11] >> 4) & 0x0f;
                    short cmd = (short)((((frame[11]) & 0x0f) << 8) | (frame[12]));

                    if (serial == mCurrentWorkingMac && mPendingCmds.ContainsKey(serial))
                    {
                        // Ack 2 is the same nibble that frameFromHashtable writes into byte 11
                        // with 0x20.
                        if (ack == 0x02)
                        {
                            ConfigCmdMsgQueue queue = mPendingCmds[mCurrentWorkingMac];
                            // Action replies remove the first entry whose msg_type is 105,
                            // whatever its command. Other replies remove the first entry with the
                            // matching cmd.
                            if (time_type == CMD_TYPE_ACTION)
                            {
                                queue.removeFirstType(time_type);
                            }
                            else
                            {
                                queue.removeFirstCommand(cmd);
                            }
                            mSendInterval = mSendOKInterval;
                            DebugCond.WriteLine("Responded command " + cmd + " from MAC: " + mCurrentWorkingMac, DebugCond.VerbosityType.Info);
                            mSendingCmd = false;

                            // As in the other manager, an empty queue is dropped, and the early
                            // return skips sendPendingMessages.
                            if (queue.Messages.Count == 0 || queue.RetryCount <= 0)
                            {
                                if (queue.Messages.Count == 0)
                                {
                                    DebugCond.WriteLine("sendPendingMsgFromCfgFrame: Removed MAC: " + queue.Mac.ToString("X4") + " from queue. RetryCount: " + queue.RetryCount, DebugCond.VerbosityType.Debug);
                                    mPendingCmds.Remove(queue.Mac);
                                    mCurrentWorkingMac = 0;
                                }
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DebugCond.WriteLine(ex.ToString(), DebugCond.VerbosityType.Debug);
                }
                finally
                {
                    mPendingMutex.ReleaseMutex();
                }

                sendPendingMessages(serial);
            }
        }

        public override byte[] frameFromHashtable(Hashtable obj)
        {
            if (obj != null)
            {
                byte[] frame = new byte[16];
                int ticks = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                frame[0] = (byte)((ticks >> 24) & 0xff);
                frame[1] = (byte)((ticks >> 16) & 0xff);
                frame[2] = (byte)((ticks >> 8) & 0xff);
                frame[3] = (byte)((ticks >> 0) & 0xff);

                uint serial = (uint)obj["serial"];
                frame[4] = (byte)((serial >> 24) & 0xff);
                frame[5] = (byte)((serial >> 16) & 0xff);
                frame[6] = (byte)((serial >> 8 ) & 0xff);
                frame[7] = (byte)((serial >> 0 ) & 0xff);

                ushort code = (ushort)obj["code"];
                // code is split with bits 4-11 in byte 8 and bits 0-3 in byte 9, so 0x123 gives
                // 0x12 and 0x03. Bits above 11 are lost.
                frame[8] = (byte)((code >> 4) & 0xff);
                frame[9] = (byte)(code & 0x0f);

                frame[10] = (byte)obj["msg_type"];
                // The high nibble of byte 11 is fixed at 2 and the low nibble carries cmd bits
                // 8-11. Only 12 command bits fit, so 0x1234 is sent as 0x234.
                frame[11] = (byte)(0x20u | ((((short)obj["cmd"]) >> 8) & 0x0f));

                frame[12] = (byte)(((short)obj["cmd"]) & 0xff);

                frame[13] = (byte)obj["val"];
                frame[14] = (byte)obj["msg_type_val"];
                // Byte 15 holds the constant high nibble 4 and the low four bits of checksum.
                frame[15] = (byte)(0x40u | ((byte)obj["checksum"] & 0x0f));

                return frame;
            }
            return new byte[] { };
        }

        /// <summary>
        /// Keeps byte 15's high nibble only if it is 0 or 4; otherwise it clears that nibble and
        /// keeps the low one, so 0x2A becomes 0x0A while 0x4A stays. Frames of 15 bytes or fewer
        /// are returned unchanged. The array is changed in place and the same reference is
        /// returned.
        /// </summary>
        public byte[] frameFix(byte[] _rawframe)
        {
            if (_rawframe.Length > 15)
            {
                int ack = (_rawframe[15] >> 4);

                if (ack != 0x00 && ack != 0x04)
                {
                    _rawframe[15] = (byte)(0x00u | (_rawframe[15] & 0x0f));
                }
            }
            return _rawframe;
        }
    }
}
