using System;
using System.Net.Sockets;
using System.Threading;

using UpdateLib;

namespace MelletraRequest
{
    public enum MelletraRequestStatus
    {
        Status_Ok,
        Faulted_Connection
    }

    // Whether the Melletra server takes connections, checked in the background: getStatus never blocks
    public class NetworkStatus
    {
        private const int CHECK_INTERVAL_MS = 10000;
        private const int CONNECT_TIMEOUT_MS = 5000;

        private string m_Host;
        private int m_Port;
        /// <summary>
        /// Written by the checker thread and read by getStatus on other threads. It starts false,
        /// so getStatus reports Faulted_Connection until the first connect succeeds.
        /// </summary>
        private volatile bool m_Reachable = false;

        // hostname as the settings hold it: "host" or "host:port"; without a port, the one of the protocol
        public NetworkStatus(string hostname)
        {
            string[] parts = hostname.Split(':');
            m_Host = parts[0];
            // A port that is not a number makes int.Parse throw here, before the checker thread
            // starts.
            m_Port = parts.Length > 1 ? int.Parse(parts[1]) : (ULSettings.getSetting("soft_melletra_config>receiver>protocol", "http") == "https" ? 443 : 80);

            Thread checker = new Thread(checkLoop);
            checker.IsBackground = true;
            checker.Start();
        }

        public MelletraRequestStatus getStatus()
        {
            return m_Reachable ? MelletraRequestStatus.Status_Ok : MelletraRequestStatus.Faulted_Connection;
        }

        private void checkLoop()
        {
            while (true)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        // Wait returns false if the connect has not finished within
                        // CONNECT_TIMEOUT_MS. A refused or failed connect throws from Wait and
                        // ends in the catch below.
                        m_Reachable = client.ConnectAsync(m_Host, m_Port).Wait(CONNECT_TIMEOUT_MS) && client.Connected;
                    }
                }
                catch (Exception)
                {
                    m_Reachable = false;
                }
                // Each round takes up to 5 s to connect and then sleeps 10 s, so the status can be
                // up to about 15 s old.
                Thread.Sleep(CHECK_INTERVAL_MS);
            }
        }
    }
}
