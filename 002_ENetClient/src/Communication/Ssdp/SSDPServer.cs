using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ENetClient.Logging;

namespace ENetClient.Communication.Ssdp
{
    /// <summary>
    /// Sends SSDP M-SEARCH requests to 239.255.255.250:1900 and hands every answer to a listener:
    /// the sender's address and the answer's headers (LOCATION, USN, SERVER, ST, ...) by name.
    /// </summary>
    public class SSDPServer
    {
        private static Logger LOG = LoggerFactory.GetLogger("ssdp.server");

        private const int PORT = 1900;
        private static readonly IPEndPoint MULTICAST_ENDPOINT = new IPEndPoint(IPAddress.Parse("239.255.255.250"), PORT);

        private const string LISTENER_THREAD_NAME = "SSDPListener";

        public delegate void OnAnswer(IPAddress ipAddress, IDictionary<string, string> properties);

        private UdpClient m_udpClient;

        /// <summary>
        /// Starts listening for answers and sends the first search.
        /// </summary>
        public void Start(TargetType targetType, OnAnswer answerListener)
        {
            // Answers come back to the port the search was sent from.
            m_udpClient = new UdpClient(0);
            Thread listenerThread = new Thread(() =>
            {
                try
                {
                    IPEndPoint fromEndpoint = new IPEndPoint(IPAddress.Any, 0);
                    while (true)
                    {
                        string[] lines = Encoding.UTF8.GetString(m_udpClient.Receive(ref fromEndpoint)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        // The first line is the status line, the others are "NAME: value" headers.
                        IDictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 1; i < lines.Length; ++i)
                        {
                            int colon = lines[i].IndexOf(':');
                            if (colon > 0)
                            {
                                properties[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                            }
                        }
                        answerListener(fromEndpoint.Address, properties);
                    }
                }
                catch (SocketException e)
                {
                    // ignore: stopped
                }
                catch (ObjectDisposedException e)
                {
                    // ignore: stopped
                }
            });
            listenerThread.Name = LISTENER_THREAD_NAME;
            listenerThread.IsBackground = true;
            listenerThread.Start();
            TriggerSearch(targetType);
        }

        /// <summary>
        /// Sends an M-SEARCH request for the given target.
        /// </summary>
        public void TriggerSearch(TargetType targetType)
        {
            byte[] request = Encoding.UTF8.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: " + MULTICAST_ENDPOINT + "\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + targetType.GetTypeString() + "\r\n\r\n");
            try
            {
                m_udpClient.Send(request, request.Length, MULTICAST_ENDPOINT);
            }
            catch (Exception e)
            {
                LOG.LogWarning("SSDP search not sent: " + e.Message);
            }
        }

        /// <summary>
        /// Stops listening; closing the socket ends the listener thread.
        /// </summary>
        public void Stop()
        {
            m_udpClient.Close();
        }
    }
}
