/*
 * Discovers network services over multicast DNS with the Makaretu.Dns library and describes the
 * names it searches for. StartServiceQuery builds a MulticastService whose handlers send a query
 * whenever network interfaces are found. Each answer that mentions the wanted service is passed to
 * a caller-supplied delegate. ServiceInstanceName builds the name strings used both to send the
 * query and to match the answers.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

using Makaretu.Dns;
using ENetClient.Logging;

namespace ENetClient.Communication.MDns
{
    /// <summary>
    /// Wraps one MulticastService; StartServiceQuery creates it, repeated starts return early
    /// until StopServiceQuery stops and clears it.
    /// </summary>
    class MDnsClient
    {
        private static Logger LOG = LoggerFactory.GetLogger("mDns.client");

        public const int DEFAULT_M_DNS_PORT = 5353;
        public const string IP4_MULTICAST_ADDRESS = "224.0.0.251";

        // MulticastService that listens on all network interfaces supporting mulicast.
        private MulticastService m_mdns;

        public delegate void OnDiscover(MessageEventArgs messageEventArgs);

        /// <summary>
        /// Needs the service created by StartServiceQuery; before that call, or after
        /// StopServiceQuery, the field is null. The query asks for records of any type.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void QueryService(ServiceInstanceName serviceInstanceName)
        {
            m_mdns.SendQuery(serviceInstanceName.GetQueryString(), type: DnsType.ANY);
        }

        // Query all hosts running a service instance.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StartServiceQuery(ServiceInstanceName serviceInstanceName, OnDiscover onDiscover)
        {
            if (m_mdns != null)
            {
                return;
            }

            m_mdns = new MulticastService();


            // Queries again whenever the library reports newly found interfaces, so the first
            // query goes out once interfaces are discovered after Start.
            m_mdns.NetworkInterfaceDiscovered += (object s, NetworkInterfaceEventArgs eventArgs) =>
            {
                foreach (NetworkInterface network in eventArgs.NetworkInterfaces)
                {
                    LOG.LogDebug($"Network interface found: '{network.Name}'");
                }

                QueryService(serviceInstanceName);
            };

            m_mdns.AnswerReceived += (object s, MessageEventArgs eventArgs) =>
            {
                bool foundService = false;
                // Holds the target of the last matching SRV record. Address records are compared
                // against it, so they count only when an SRV record in the same message named that
                // host.
                string foundHost = "";

                foreach (SRVRecord srvRecord in eventArgs.Message.Answers.OfType<SRVRecord>())
                {
                    // An SRV match needs the service name at the end of the record name, while a
                    // TXT match only needs it somewhere in the name.
                    if (srvRecord.CanonicalName.EndsWith(serviceInstanceName.GetQueryString()))
                    {
                        foundService = true;
                        foundHost = srvRecord.Target.ToString();
                    }                    
                }

                foreach (TXTRecord txtRecord in eventArgs.Message.Answers.OfType<TXTRecord>())
                {
                    if (txtRecord.CanonicalName.Contains(serviceInstanceName.GetQueryString()))
                    {
                        foundService = true;
                    }
                }

                foreach (AddressRecord adrRecord in eventArgs.Message.Answers.OfType<AddressRecord>())
                {
                    if (adrRecord.Name.Equals(foundHost))
                    {
                        foundService = true;
                    }
                }

                if (foundService)
                {
                    // The whole message is passed on, not only the matching records.
                    onDiscover(eventArgs);
                }
            };

            try
            {
                m_mdns.Start();
            }
            catch (Exception)
            {
                // A failed start is only logged. The service stays assigned, so later
                // StartServiceQuery calls return early until StopServiceQuery clears it.
                LOG.LogError("Exception on mDNS query start.");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StopServiceQuery()
        {
            if (m_mdns != null)
            {
                m_mdns.Stop();
                m_mdns = null;
            }
        }
    }

    // <Instance> . <Service> . <Domain>
    public class ServiceInstanceName
    {
        public static String DEFAULT_LOCAL_DOMAIN = "local";

        // my-room._Selsatia HomeServer_Unit._tcp.local
        private string m_name;
        private string m_service;
        private bool m_isTcp;
        private string m_domain;

        public ServiceInstanceName(string name, string service, bool isTcp, string domain)
        {
            m_name = name;
            m_service = service;
            m_isTcp = isTcp;
            m_domain = domain;
        }

        public ServiceInstanceName(string name, string service, bool tcp) : this(name, service, tcp, DEFAULT_LOCAL_DOMAIN)
        {
        }


        /// <summary>
        /// Joins service, protocol label and domain without the instance; for example, service
        /// "_http" with TCP and the default domain gives "_http._tcp.local".
        /// </summary>
        public string GetQueryString()
        {
            if (m_isTcp)
            {
                return m_service + ("._tcp." + m_domain);
            }
            return m_service + ("._udp." + m_domain);
        }

        /// <summary>
        /// The same string with the instance name in front, for example "kitchen._http._tcp.local".
        /// </summary>
        public string GetQueryStringWithInstance()
        {
            if (m_isTcp)
            {
                return $"{m_name}.{m_service}._tcp.{m_domain}";
            }
            return $"{m_name}.{m_service}._udp.{m_domain}";
        }
    }
}
