/*
 * Lets the page's eNetBoxManager object find boxes and query them, delegating discovery, the
 * address list, serial lookup, web GUI URL and IP check to ENetBoxManagerMDns. Results that arrive
 * later through callbacks are pushed back by running script in the browser's main frame. Each
 * script is guarded, so a missing page handler only logs to the console. startDiscovery empties
 * the shared address list before a new search begins.
 */
using ENetClient.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xilium.CefGlue;
using static ENetClient.Communication.ENetBoxManagerMDns;

namespace ENetClient.Visualisation
{

    public class JsENetBoxManager : AbstractWebGUIInterface
    {

        private static Logging.Logger LOG = Logging.LoggerFactory.GetLogger("js.enet.box.manager");

        /// <summary>
        /// Browser whose main frame receives discovery and IP-check results; set once by the
        /// constructor.
        /// </summary>
        private Xilium.CefGlue.CefBrowser m_webBrowser;

        public JsENetBoxManager(CefBrowser webBrowser) : base()
        {
            m_webBrowser = webBrowser;
        }

        private const string DEVICE_ENTRY_NAME = "device";
        private const string SERIAL_NUMBER_ENTRY_NAME = "serialNumber";

        public void startDiscovery()
        {
            // The list is shared with ENetBoxManagerMDns, so it is cleared under its own lock, the
            // same one getIPAddresses takes.
            List<IPAddress> ipAddresses = ENetBoxManagerMDns.GetIPAddresses();
            lock (ipAddresses)
            {
                ipAddresses.Clear();
            }

            // Runs once per reported box; IPAddress text holds no quotes, so it can sit inside the
            // double-quoted JS string unescaped.
            ENetBoxManagerMDns.StartSearch((ipAddress) =>
            {
                LOG.LogDebug(string.Format("Found eNetBox with ip {0}.", ipAddress.ToString()));
                m_webBrowser.GetMainFrame().ExecuteJavaScript(string.Format("if (typeof eNetBoxManager.onENetBoxFound !== 'undefined') {{ console.error('eNetBoxManager.onENetBoxFound');eNetBoxManager.onENetBoxFound(\"{0}\");}} else {{console.error('eNetBoxManager.onENetBoxFound is undefined.');}}", ipAddress.ToString()), "JsENetBoxManager.startDiscovery*", 0);

            });
        }

        public void stopDiscovery()
        {
            ENetBoxManagerMDns.StopSearch();
        }

        /// <summary>
        /// Copies the shared list while holding its lock, so the page gets a snapshot later
        /// discovery cannot change; an empty list gives an empty array.
        /// </summary>
        public string[] getIPAddresses()
        {
            List<IPAddress> ipAddresses = ENetBoxManagerMDns.GetIPAddresses();
            lock (ipAddresses)
            {
                int n = ipAddresses.Count;
                string[] ret = new string[n];
                for (int i = 0; i < n; i++)
                {
                    ret[i] = ipAddresses[i].ToString();
                }
                return ret;
            }

        }

        public string readSerialNumber(string ipAddress)
        {
            return ENetBoxManagerMDns.GetSerialNumber(ipAddress);
        }

        /// <summary>
        /// Downloads the box's descriptor XML from port 4004 and returns the text of the first
        /// serialNumber element inside the first device element. Any download or parse failure, or
        /// a missing element, yields null.
        /// </summary>
        public string readMacNumber(string ipAddress)
        {
            try {
                string deviceDescriptorXMLString;
                using (WebClient webClient = new WebClient())
                {
                    deviceDescriptorXMLString = webClient.DownloadString("http://" + ipAddress + ":4004/gen-desc.xml");
                }

                XDocument deviceDescriptor = XDocument.Parse(deviceDescriptorXMLString);
                // Element names must carry the root's default namespace, or Descendants would find
                // nothing in a descriptor that declares one.
                string ns = deviceDescriptor.Root.GetDefaultNamespace().NamespaceName;

                XElement deviceElement = deviceDescriptor.Descendants(XName.Get(DEVICE_ENTRY_NAME, ns)).FirstOrDefault();

                if(deviceElement != null)
                {
                    XElement serialNumberElement = deviceElement.Descendants(XName.Get(SERIAL_NUMBER_ENTRY_NAME, ns)).FirstOrDefault();

                    if(serialNumberElement != null)
                    {
                        return serialNumberElement.Value;
                    }
                }
            }catch(Exception)
            {
                //swallow
            }

            return null;
        }

        public string getRealWebGUIRootURL(string ipAddress)
        {
            return ENetBoxManagerMDns.GetRealWebGUIRootURL(ipAddress);
        }

        public void checkENetBoxIP(string ipAddress)
        {
            ENetBoxManagerMDns.CheckENetBoxIP(ipAddress, (valid) =>
            {
                // Written as a lowercase literal because C# bool text would be True or False,
                // which JS does not accept.
                m_webBrowser.GetMainFrame().ExecuteJavaScript(string.Format("if (typeof eNetBoxManager.onENetBoxIPAddressChecked !== 'undefined') {{eNetBoxManager.onENetBoxIPAddressChecked({0});}} else {{console.warn('eNetBoxManager.onENetBoxIPAddressChecked is undefined.');}}", valid ? "true" : "false"), "JsENetBoxManager.checkENetBoxIP", 0);
            });
        }
    }

}
