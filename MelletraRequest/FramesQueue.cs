using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;

namespace MelletraRequest
{
    // Frames waiting for the Melletra server, kept in melletra.db (one table a queue) until the server took them.
    // Every interval the pending frames are posted as data=<enc of the JSON array of hex frames>&signature=<...>;
    // an answer {"ack": "OK"} takes them out of the queue, anything else leaves them for the next post.
    public class FramesQueue : MelletraProtocol
    {
        public delegate void ResponseCallback(JObject response);
        public delegate void AttachFrameCb(ref byte[] frame);

        /// <summary>
        /// Frames beyond this many wait for a later post.
        /// </summary>
        private const int FRAMES_PER_POST = 50;

        private string m_ApiKey;
        private string m_Url;
        private int m_IntervalMs;
        private string m_Table;
        private ResponseCallback m_ResponseCb;
        private AttachFrameCb m_AttachFrameCb;
        private bool m_HasLargeResponses;

        private Stopwatch m_LastPost = new Stopwatch();
        private string m_LastResult = "nothing posted yet";

        public FramesQueue(string apiKey, string url, int intervalMs, string saveFile, ResponseCallback responseCb, AttachFrameCb attachFrameCb, bool hasLargeResponses)
        {
            m_ApiKey = apiKey;
            m_Url = url;
            m_IntervalMs = intervalMs;
            // Every queue shares melletra.db and uses the file name without its extension as its
            // table: "q/frames.dat" uses table "frames".
            m_Table = Path.GetFileNameWithoutExtension(saveFile);
            m_ResponseCb = responseCb;
            m_AttachFrameCb = attachFrameCb;
            m_HasLargeResponses = hasLargeResponses;
        }

        /// <summary>
        /// The callback may replace the frame before it is stored. insertFrame rethrows errors to
        /// the caller.
        /// </summary>
        public void attachFrame(byte[] frame)
        {
            if (m_AttachFrameCb != null)
            {
                m_AttachFrameCb(ref frame);
            }

            lock (DatabaseManager.instance)
            {
                DatabaseManager.instance.insertFrame(m_Table, frame);
            }
        }

        public void update()
        {
            // The stopwatch is not running before the first call, so the first post goes at once.
            // After that, posts go at most once per m_IntervalMs, counted from the start of the
            // previous post.
            if (m_LastPost.IsRunning && m_LastPost.ElapsedMilliseconds < m_IntervalMs)
            {
                return;
            }
            m_LastPost.Restart();

            List<DbFrame> frames;
            lock (DatabaseManager.instance)
            {
                frames = DatabaseManager.instance.getFramesToSend(m_Table, FRAMES_PER_POST);
                // Marked Sending under the same lock as the select. Until the answer arrives,
                // these frames are skipped by getFramesToSend and left out of getQueueSize.
                DatabaseManager.instance.updateFramesStatus(m_Table, frames, DatabaseManager.FrameState.Sending);
            }

            // a queue that waits for answers asks the server even with nothing to send
            if (frames.Count == 0 && m_ResponseCb == null)
            {
                return;
            }

            JArray hexFrames = new JArray();
            foreach (DbFrame frame in frames)
            {
                hexFrames.Add(BitConverter.ToString(frame.frame).Replace("-", ""));
            }
            string enc = toEncString(hexFrames);
            string response = HttpRequest.downloadData(m_Url,
                                                       Uri.EscapeDataString(enc) + "&signature=" + Uri.EscapeDataString(sign(m_ApiKey, enc)),
                                                       m_HasLargeResponses ? 60000 : 30000);

            // An empty or unparsable response leaves answer null. The frames then go back to
            // NotSent and the callback is not called.
            JObject answer = null;
            try
            {
                answer = JObject.Parse(response);
            }
            catch (Exception)
            {
            }

            // Only an exact "OK" in ack removes the frames.
            bool taken = answer != null && (string)answer["ack"] == "OK";
            lock (DatabaseManager.instance)
            {
                if (taken)
                {
                    DatabaseManager.instance.deleteFrames(m_Table, frames);
                }
                else
                {
                    DatabaseManager.instance.updateFramesStatus(m_Table, frames, DatabaseManager.FrameState.NotSent);
                }
            }
            m_LastResult = DateTime.Now + (taken ? " sent " + frames.Count : " failed, kept " + frames.Count);

            if (answer != null && m_ResponseCb != null)
            {
                m_ResponseCb(answer);
            }
        }

        // Frames left in "sending" by a stop go again
        public void loadQueue()
        {
            lock (DatabaseManager.instance)
            {
                DatabaseManager.instance.createFrameTable(m_Table);
                DatabaseManager.instance.resetFrameStatus(m_Table);
            }
        }

        /// <summary>
        /// Logs the failure instead of throwing, so the caller carries on without a loaded queue.
        /// </summary>
        public void tryLoadQueue()
        {
            try
            {
                loadQueue();
            }
            catch (Exception e)
            {
                MelletraLog.LogError("Couldn't load queue " + m_Table + ": " + e.Message);
            }
        }

        // The queue is on disk already: what was being posted is sent again after a restart
        public void trySaveQueue()
        {
            try
            {
                lock (DatabaseManager.instance)
                {
                    DatabaseManager.instance.resetFrameStatus(m_Table);
                }
            }
            catch (Exception e)
            {
                MelletraLog.LogError("Couldn't save queue " + m_Table + ": " + e.Message);
            }
        }

        public int getQueueSize()
        {
            lock (DatabaseManager.instance)
            {
                return (int)DatabaseManager.instance.framesInQueue(m_Table);
            }
        }

        public string getStatusDebugInfo()
        {
            return "queue " + m_Table + ": " + getQueueSize() + " pending, last post " + m_LastResult;
        }
    }
}
