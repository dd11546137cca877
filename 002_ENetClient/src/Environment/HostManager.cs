using System;
using System.Collections.Generic;
using ENetClient.Logging;

namespace ENetClient.Environment
{
	/// <summary>
	/// Manages the available host support and sets up the one for the current host.
	/// </summary>
	public static class HostManager
    {
        private static List<AbstractHost> m_hosts = new List<AbstractHost>();
        private static AbstractHost m_host;
        private static Logger LOG = LoggerFactory.GetLogger("host.manager");

        /// <summary>
        /// This method registers all host support classes.
        /// </summary>
        public static void RegisterHosts()
        {
            // Hosts are tried in this order and the first match wins, so each specific host must
            // come before the more general ones it extends, and DefaultHost last.
            AbstractHost host = new COTHost();
            m_hosts.Add(host);
            LOG.LogInfo("Host support registered: " + host.GetName());
            host = new Control92Host();
            m_hosts.Add(host);
            LOG.LogInfo("Host support registered: " + host.GetName());
            host = new Control9Host();
            m_hosts.Add(host);
            LOG.LogInfo("Host support registered: " + host.GetName());
            host = new DefaultHost();
            m_hosts.Add(host);
            LOG.LogInfo("Host support registered: " + host.GetName());
        }

        /// <summary>
        /// This method returns the host support for the host that runs the client.
        /// </summary>
        /// <returns>The host support for the current host.</returns>
        /// <exception cref="NotSupportedException">Is thrown when the host support for the current host isn't available.</exception>
        public static AbstractHost GetHost()
        {
            // The detected host is cached; after the first success detection never runs again.
            if (null != m_host) return m_host;
            foreach (AbstractHost host in m_hosts)
            {
                try
                {
                    if (!host.IsCurrentHost()) continue;
                    LOG.LogInfo("Enabling support for: " + host.GetName());
                    m_host = host;
                    return host;
                }
                catch (Exception) { }
            }
            // Thrown when no host matches, for instance on a system that fails the Windows version
            // check.
            throw new NotSupportedException();
        }
    }
}
