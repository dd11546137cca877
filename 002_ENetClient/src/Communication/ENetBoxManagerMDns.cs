/*
 * Finds eNet servers with mDNS queries for the secure web service instance, in the same way as the
 * SSDP variant. StartSearch creates an MDnsClient and registers a callback for responses. The
 * callback takes the host name from a matching SRV answer and a serial number from a matching TXT
 * answer. It then looks for address answers with that host name, records each new address in the
 * shared list and serial dictionary, and reports it to the caller's listener. A background thread
 * repeats the query once a minute until StopSearch interrupts it and stops the query.
 * CheckENetBoxIP confirms a candidate address separately by reading its device description over
 * HTTP.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using ENetClient.Communication.MDns;
using ENetClient.Logging;
using ENetClient.Settings;
using Makaretu.Dns;

namespace ENetClient.Communication
{
    /// <summary>
    /// Discovers eNetBox using MDns.
    /// </summary>
    public static class ENetBoxManagerMDns
    {
        private static Logger LOG = LoggerFactory.GetLogger("enetbox.manager.mdns");

        /// <summary>
        /// Both names share the "_enet" service type; StartSearch queries only the secure one.
        /// </summary>
        public static ServiceInstanceName ENET_WEB_SERVICE_NAME = new ServiceInstanceName("enet-server web service", "_enet", true);
        public static ServiceInstanceName ENET_SECURE_WEB_SERVICE_NAME = new ServiceInstanceName("enet-server secure web service", "_enet", true);

        public delegate void OnChecked(bool valid);

        public delegate void OnFound(IPAddress ipAddress);

        private static MDnsClient m_mDnsClient;
        /// <summary>
        /// Read by the response callback and by the trigger thread, so both match and re-query the
        /// same instance name.
        /// </summary>
        private static ServiceInstanceName m_requestedServiceInstanceName;

        // List of all ENetBox found so far
        private static List<IPAddress> m_ipAddresses = new List<IPAddress>();
        /// <summary>
        /// Written from the mDNS callback while GetSerialNumber may read it from other threads.
        /// TryAdd keeps the first serial stored for an address.
        /// </summary>
        private static ConcurrentDictionary<IPAddress, string> m_serialNumbers = new ConcurrentDictionary<IPAddress, string>();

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
            // A non-null client means a search is running, and StartSearch and StopSearch are
            // synchronized on this class, so a second call starts nothing.
            if (m_mDnsClient != null)
            {
                // Search already running...
                return;
            }
            LOG.LogInfo("Start discovering eNetBoxes...");

            // Lets create our service
            m_mDnsClient = new MDnsClient();
            m_requestedServiceInstanceName = ENET_SECURE_WEB_SERVICE_NAME;
            m_mDnsClient.StartServiceQuery(m_requestedServiceInstanceName, eventArgs =>
            {
                // If several SRV answers match the query string, the last one's target wins. If
                // none match, the host name stays empty.
                SRVRecord[] serviceRecords = eventArgs.Message.Answers.OfType<SRVRecord>().ToArray();
                string serviceHostName = "";
                foreach (SRVRecord serviceRecord in serviceRecords)
                {
                    if (serviceRecord.CanonicalName.EndsWith(m_requestedServiceInstanceName.GetQueryString()))
                    {
                        serviceHostName = serviceRecord.Target.ToString();
                    }
                    // Logs every SRV answer, matching or not.
                    LOG.LogWarning(string.Format("Host found '{0}' for '{1}'", serviceRecord.Target, serviceRecord.Name));
                }

                TXTRecord[] textRecords = eventArgs.Message.Answers.OfType<TXTRecord>().ToArray();
                String serialNumber = "";
                foreach (TXTRecord textRecord in textRecords)
                {
                    // TXT answers are matched by containment, not by suffix as SRV answers are.
                    if (textRecord.CanonicalName.Contains(m_requestedServiceInstanceName.GetQueryString()))
                    {
                        foreach (var str in textRecord.Strings)
                        {
                            if (str.StartsWith("deviceSerialNumber="))
                            {
                                // The prefix is 19 characters long, so "deviceSerialNumber=ABC123"
                                // yields "ABC123". If several strings carry the prefix, the last
                                // one wins.
                                serialNumber = str.Substring("deviceSerialNumber=".Count());

                                LOG.LogWarning(string.Format("Serial number: {0}", str.Substring("deviceSerialNumber=".Count())));
                            }

                        }
                    }
                }

                var addressRecords = eventArgs.Message.Answers.OfType<AddressRecord>().ToArray();
                foreach (AddressRecord addressRecord in addressRecords)
                {
                    // Only address answers for the host named by the SRV target count, so
                    // addresses of unrelated hosts in the same message are ignored.
                    if (addressRecord.Name.Equals(serviceHostName))
                    {
                        IPAddress ipAddress = addressRecord.Address;
                        // Checked again under the lock, so each address is added and reported once.
                        if (!m_ipAddresses.Contains(ipAddress))
                        {
                            LOG.LogWarning(string.Format("eNetBox found at: {0}", ipAddress));
                            // The serial is stored before the address joins the list. A listener
                            // reacting to the address can already read it through GetSerialNumber.
                            if (serialNumber.Length > 0)
                            {
                                m_serialNumbers.TryAdd(ipAddress, serialNumber);
                            }
                            lock (m_ipAddresses)
                            {
                                if (m_ipAddresses.Contains(ipAddress))
                                {
                                    // Skips only this address record; the loop goes on with the
                                    // remaining answers.
                                    continue;
                                }
                                m_ipAddresses.Add(ipAddress);
                            }
                            // Called outside the lock on the callback's thread, so a slow listener
                            // does not block other threads adding addresses.
                            if (foundListener != null)
                            {
                                foundListener(ipAddress);
                            }
                        }

                    }
                }
            });

            // Trigger search so nobody has to wait for M-SEARCH
            m_triggerThread = new Thread(() =>
            {
                try
                {
                    // wait short time before first M-SEARCH to give listener thread enough but not to much time to initialize...
                    Thread.Sleep(1000);
                    while (true)
                    {
                        // query for the service again
                        m_mDnsClient.QueryService(m_requestedServiceInstanceName);
                        // The first query goes out after 1 s, and later ones follow every 60 s
                        // until StopSearch interrupts the sleep.
                        Thread.Sleep(60000);
                    }
                }
                catch (ThreadInterruptedException e)
                {
                    // ignore: application is exiting
                    return;
                }
            });
            m_triggerThread.Name = TRIGGER_THREAD_NAME;
            // A background thread does not keep the process alive when the application exits
            // without calling StopSearch.
            m_triggerThread.IsBackground = true;
            m_triggerThread.Start();
        }

        /// <summary>
        /// Stops discovering all available eNetBoxes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void StopSearch()
        {
            if (m_mDnsClient == null)
            {
                // Search not running...
                return;
            }
            LOG.LogInfo("Stop discovering eNetBoxes.");

            // The trigger thread is stopped before the client it queries through is stopped and
            // cleared.
            m_triggerThread.Interrupt();
            m_triggerThread = null;

            m_mDnsClient.StopServiceQuery();
            m_mDnsClient = null;
        }

        /// <summary>
        /// Returns the list of all found eNetBox.
        /// </summary>
        /// <returns></returns>
        public static List<IPAddress> GetIPAddresses()
        {
            // This is the live list, not a copy, so callers see addresses that the callback adds
            // later.
            return m_ipAddresses;
        }

        /// <summary>
        /// Returns the SerialNumber for the specific IPAddress.
        /// Updated in real time.
        /// </summary>
        /// <returns></returns>
        public static String GetSerialNumber(IPAddress ipAddress)
        {
            string serialNumber = null;
            // TryGetValue leaves the value null for an unknown address, so null means no serial
            // was seen.
            m_serialNumbers.TryGetValue(ipAddress, out serialNumber);
            return serialNumber;
        }

        public static String GetSerialNumber(String ipAddress)
        {
            // IPAddress.Parse throws on a null or malformed string instead of returning null.
            return GetSerialNumber(IPAddress.Parse(ipAddress));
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
            // Stays false on every failure path, including unreachable hosts and unparsable XML.
            bool valid = false;
            try
            {
                XDocument root;
                using (System.Net.WebClient webClient = new System.Net.WebClient())
                {
                    // The description is always fetched over plain HTTP on port 4004, whatever the
                    // HTTPS setting.
                    root = XDocument.Parse(webClient.DownloadString("http://" + ipAddress + ":4004/gen-desc.xml"));
                }
                // Element names are looked up in the document's default namespace; without it, no
                // namespaced element would match.
                string ns = root.Root.GetDefaultNamespace().NamespaceName;
                XElement device = root.Descendants(XName.Get(DEVICE_ENTRY_NAME, ns)).FirstOrDefault();
                if (device != null)
                {
                    XElement name = device.Descendants(XName.Get(FRIENDLY_NAME_ENTRY_NAME, ns)).FirstOrDefault();
                    if (name != null)
                    {
                        // The friendly name must equal one of the two names exactly; a prefix
                        // match is not enough here.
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
                // ignore: not existing or not reachable...
            }
            // Every path calls the listener exactly once, outside the try.
            checkedListener(valid);
        }
    }
}
