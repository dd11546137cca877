using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using ENetClient.Communication.Ssdp;
using ENetClient.Logging;

namespace ENetClient.Communication
{
    /// <summary>
    /// Discovers MicroMatic (MSW4) gateways using SSDP.
    /// </summary>
    public static class MSW4Manager
    {
        private static Logger LOG = LoggerFactory.GetLogger("msw4.manager");

        public delegate void OnChecked(bool valid);
        public delegate void OnFound(IPAddress ipAddress);

        // The gateway names itself in the SERVER header of its SSDP answers and in the Server
        // header of its web server.
        private const string SERVER_PROPERTY = "SERVER";
        private const string MSW4_NAME = "MSW4";

        private static SSDPServer m_ssdpServer;

        // List of all MicroMatic gateways found so far.
        private static List<IPAddress> m_ipAddresses = new List<IPAddress>();

        private const string TRIGGER_THREAD_NAME = "Trigger";

        private static Thread m_triggerThread;

        /// <summary>
        /// Starts discovering all available MicroMatic gateways.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void StartSearch(OnFound foundListener)
        {
            if (m_ssdpServer != null)
            {
                // Search already running...
                return;
            }
            LOG.LogInfo("Start discovering MicroMatic gateways.");

            SSDPServer ssdpServer = new SSDPServer();
            m_ssdpServer = ssdpServer;
            ssdpServer.Start(TargetType.SSDP_ALL, (ipAddress, properties) =>
            {
                String server;
                if (properties.TryGetValue(SERVER_PROPERTY, out server) && server.Contains(MSW4_NAME))
                {
                    lock (m_ipAddresses)
                    {
                        if (m_ipAddresses.Contains(ipAddress))
                        {
                            return;
                        }
                        m_ipAddresses.Add(ipAddress);
                    }
                    LOG.LogInfo("MicroMatic gateway found at: " + ipAddress);
                    if (foundListener != null)
                    {
                        foundListener(ipAddress);
                    }
                }
            });

            // Repeat the search so gateways switched on later are found too
            m_triggerThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Thread.Sleep(5000);
                        ssdpServer.TriggerSearch(TargetType.SSDP_ALL);
                    }
                }
                catch (ThreadInterruptedException e)
                {
                    // ignore: search stopped
                    return;
                }
            });
            m_triggerThread.Name = TRIGGER_THREAD_NAME;
            m_triggerThread.IsBackground = true;
            m_triggerThread.Start();
        }

        /// <summary>
        /// Stops discovering all available MicroMatic gateways.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void StopSearch()
        {
            if (m_ssdpServer == null)
            {
                // Search not running...
                return;
            }
            LOG.LogInfo("Stop discovering MicroMatic gateways.");

            m_triggerThread.Interrupt();
            m_triggerThread = null;

            m_ssdpServer.Stop();
            m_ssdpServer = null;
        }

        /// <summary>
        /// Returns the list of all found MicroMatic gateways.
        /// </summary>
        public static List<IPAddress> GetIPAddresses()
        {
            return m_ipAddresses;
        }

        /// <summary>
        /// Checks whether the given IP address is a real MicroMatic gateway: its web server at
        /// "http://" + ipAddress + "/" must answer with a Server header naming MSW4.
        /// </summary>
        public static void CheckMSW4GatewayIP(string ipAddress, OnChecked checkedListener)
        {
            WebClient webClient = new WebClient();
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler((sender, e) =>
            {
                string server = (e.Error != null || e.Cancelled) ? null : webClient.ResponseHeaders[HttpResponseHeader.Server];
                checkedListener(server != null && server.Contains(MSW4_NAME));
            });
            // This returns at once. The listener runs later, when the download completes.
            webClient.DownloadStringAsync(new Uri("http://" + ipAddress + "/", UriKind.Absolute));
        }
    }
}
