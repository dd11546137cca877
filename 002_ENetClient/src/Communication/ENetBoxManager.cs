using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using ENetClient.Communication.Ssdp;
using ENetClient.Logging;
using ENetClient.Settings;

namespace ENetClient.Communication
{
    /// <summary>
    /// Discovers eNetBox using SSDP.
    /// </summary>
    public static class ENetBoxManager
    {
        private static Logger LOG = LoggerFactory.GetLogger("enetbox.manager");

        public delegate void OnChecked(bool valid);
        public delegate void OnFound(IPAddress ipAddress);

        private static SSDPServer m_ssdpServer;

        // List of all ENetBox found so far
        private static List<IPAddress> m_ipAddresses = new List<IPAddress>();

        private const string MYNAME = "MYNAME";

        private const string MANUFACTURER_NAME = "SELSATIA";
        private const string ENETBOX_NAME = "eNet-Server";
        private const string NEW_ENETBOX_NAME = "eNet Server";

        private const string TRIGGER_THREAD_NAME = "Trigger";

        private static Thread m_triggerThread;

        const string DEVICE_ENTRY_NAME = "device";
        const string FRIENDLY_NAME_ENTRY_NAME = "friendlyName";
        const string MANUFACTURER_ENTRY_NAME = "manufacturer";

        /// <summary>
        /// Starts discovering all available eNetBoxes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void StartSearch(OnFound foundListener)
        {
            if (m_ssdpServer != null)
            {
                // Search already running...
                return;
            }
            LOG.LogInfo("Start discovering eNetBoxes.");

            // Start listener for server discoveries
            m_ssdpServer = new SSDPServer();
            // Every SSDP response with a MYNAME property is checked. Responses without it are
            // ignored.
            m_ssdpServer.Start(TargetType.SSDP_ALL, (ipAddress, properties) =>
            {
                String myname;
                if (properties.TryGetValue(MYNAME, out myname))
                {
                    if (myname != null)
                    {
                        // This is a prefix match, so names with a suffix still count.
                        // CheckENetBoxIP, by contrast, requires an exact friendly name.
                        if (myname.StartsWith(NEW_ENETBOX_NAME) || myname.StartsWith(ENETBOX_NAME))
                        {
                            // Checked again under the lock, so each address is added and reported once.
                            if (!m_ipAddresses.Contains(ipAddress))
                            {
                                LOG.LogInfo("eNetBox found at: " + ipAddress);
                                lock (m_ipAddresses)
                                {
                                    if (m_ipAddresses.Contains(ipAddress))
                                    {
                                        return;
                                    }
                                    m_ipAddresses.Add(ipAddress);
                                }
                                if(foundListener != null)
                                {
                                    foundListener(ipAddress);
                                }
                            }
                        }
                    }
                }
            });

            // Trigger search so nobody has to wait for M-SEARCH; the thread keeps its own server, as
            // StopSearch clears the field
            SSDPServer ssdpServer = m_ssdpServer;
            m_triggerThread = new Thread(() =>
            {
                try
                {
                    // wait short time before first M-SEARCH to give listener thread enough but not to much time to initialize...
                    Thread.Sleep(1000);
                    while (true)
                    {
                        // search again
                        ssdpServer.TriggerSearch(TargetType.SSDP_ALL);
                        // The search is repeated every 5 seconds until the thread is interrupted.
                        Thread.Sleep(5000);
                    }
                }
                catch (ThreadInterruptedException e)
                {
                    // ignore: application is exiting
                    return;
                }
            });
            m_triggerThread.Name = TRIGGER_THREAD_NAME;
            m_triggerThread.IsBackground = true;
            m_triggerThread.Start();
        }

        /// <summary>
        /// Stops discovering all available eNetBoxes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void StopSearch()
        {
            if (m_ssdpServer == null)
            {
                // Search not running...
                return;
            }
            LOG.LogInfo("Stop discovering eNetBoxes");

            // The SSDP server is stopped before the trigger thread is interrupted.
            m_ssdpServer.Stop();
            m_ssdpServer = null;

            m_triggerThread.Interrupt();
            m_triggerThread = null;
        }

        /// <summary>
        /// Returns the list of all found eNetBox.
        /// </summary>
        /// <returns></returns>
        public static List<IPAddress> GetIPAddresses()
        {
            // This returns the live list that the listener keeps appending to, not a copy.
            return m_ipAddresses;
        }

        /// <summary>
        /// Returns the URL for an eNetBox address.
        /// </summary>
        public static string GetRealWebGUIRootURL(string ipAddress)
        {
            if (ipAddress == null)
            {
                return null;
            }
            return "http" + (Configuration.GetInstance().IsHTTPSEnabled() ? "s" : "") + "://" + ipAddress;
        }

        /// <summary>
        /// Checks whether the given IP address is a real eNetBox server.
        /// 
        /// Retrieves http://"+ipAddress+":4004/gen-desc.xml and checks whether it is a SELSATIA manufactured "eNet-Server".
        /// </summary>
        public static void CheckENetBoxIP(string ipAddress, OnChecked checkedListener)
        {
            bool valid = false;
            try
            {
                // Port 4004 over plain HTTP is fixed. Any failure ends in the catch and reports
                // false.
                XDocument root;
                using (System.Net.WebClient webClient = new System.Net.WebClient())
                {
                    root = XDocument.Parse(webClient.DownloadString("http://" + ipAddress + ":4004/gen-desc.xml"));
                }
                string ns = root.Root.GetDefaultNamespace().NamespaceName;
                XElement device = root.Descendants(XName.Get(DEVICE_ENTRY_NAME, ns)).FirstOrDefault();
                if (device != null)
                {
                    XElement name = device.Descendants(XName.Get(FRIENDLY_NAME_ENTRY_NAME, ns)).FirstOrDefault();
                    if (name != null)
                    {
                        if (NEW_ENETBOX_NAME.Equals(name.Value) || ENETBOX_NAME.Equals(name.Value))
                        {
                            XElement manufacturer = device.Descendants(XName.Get(MANUFACTURER_ENTRY_NAME, ns)).FirstOrDefault();
                            valid = (manufacturer != null) && MANUFACTURER_NAME.Equals(manufacturer.Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // ignore: not existing or not reachble...
            }
            // Every path calls the listener exactly once, outside the try.
            checkedListener(valid);
        }
    }
}
