/*
 * Finds TKS IP gateways by UDP broadcast on a fixed port, using two background threads. A listener
 * thread binds a UdpClient to the port and reads an IPv4 address from bytes 14 to 17 of each
 * incoming datagram. It adds each new address to the shared list and passes it to the caller's
 * listener. A trigger thread broadcasts a 60-byte probe to the same port every 5 s. StopSearch
 * interrupts both threads and closes the UdpClient, which ends the listener's blocking receive.
 * CheckTKSIPGatewayIP confirms a gateway on its own, by downloading a fixed path from the device's
 * web server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using ENetClient.Logging;

namespace ENetClient.Communication
{
    /// <summary>
    /// Discovers TKSIPGatway devices.
    /// </summary>
    public static class TKSIPGatwayManager
    {
        /// <summary>
        /// This one port is both the listener's bind port and the broadcast target.
        /// </summary>
        private const int PORT = 31337;
        private const string MYNAME = "MYNAME";
        private static Logger LOG = LoggerFactory.GetLogger("tksipgateway.manager");

        public delegate void OnChecked(bool valid);
        public delegate void OnFound(IPAddress ipAddress);

        private const string ENETBOX_NAME = "eNet-Server";

        /// <summary>
        /// Created on the listener thread; closed either by that thread's finally or by StopSearch.
        /// </summary>
        private static UdpClient m_udpClient;

        private const string TRIGGER_THREAD_NAME = "Trigger";
        private const string LISTENER_THREAD_NAME = "Listener";

        /// <summary>
        /// Non-null means a search is running; StartSearch and StopSearch both test this field.
        /// </summary>
        private static Thread m_listenerThread;
        private static Thread m_triggerThread;

        // List of all TKS IP gateways found so far.
        private static List<IPAddress> m_ipAddresses = new List<IPAddress>();

        /// <summary>
        /// Starts discovering all available TKSIPGatways.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void StartSearch(OnFound foundListener)
        {
            if (m_listenerThread != null)
            {
                // Search already running...
                return;
            }
            LOG.LogInfo("Start discovering TKS IP gatways");

            // Start listener for server discoveries, for server response
            m_listenerThread = new Thread(() =>
            {
                try
                {
                    m_udpClient = new UdpClient(PORT);
                    // StopSearch clears the field, so a mismatch means this thread no longer
                    // belongs to the active search.
                    if (m_listenerThread != Thread.CurrentThread)
                    {
                        // stopped before the client was bound: the finally closes it
                        return;
                    }
                    m_udpClient.MulticastLoopback = false;
                    m_udpClient.EnableBroadcast = true;
                    // Receive overwrites this with the sender's endpoint. The reported address
                    // comes from the payload, not from the sender.
                    IPEndPoint fromEndpoint = new IPEndPoint(IPAddress.Any, PORT);
                    while (true)
                    {
                        byte[] recv_buffer = m_udpClient.Receive(ref fromEndpoint);
                        // Index 17 needs at least 18 bytes, so shorter datagrams are skipped.
                        if (recv_buffer == null || recv_buffer.Length < 18)
                        {
                            continue;
                        }
                        // Payload bytes 192, 168, 0, 20 at positions 14 to 17 give 192.168.0.20.
                        IPAddress ipAddress = new IPAddress(new byte[] { recv_buffer[14], recv_buffer[15], recv_buffer[16], recv_buffer[17] });
                        if (!m_ipAddresses.Contains(ipAddress))
                        {
                            if (!ipAddress.Equals(IPAddress.Any))
                            {
                                LOG.LogInfo("TKS IP gatway found at: " + ipAddress);
                                // Only this thread adds to the list, so the check above and this
                                // add cannot race with another adder.
                                lock (m_ipAddresses)
                                {
                                    m_ipAddresses.Add(ipAddress);
                                }
                                if (foundListener != null)
                                {
                                    foundListener(ipAddress);
                                }
                            }
                        }
                    }
                }
                catch (SocketException e)
                {
                    // ignore: application is exiting
                    return;
                }
                catch (ThreadInterruptedException e)
                {
                    // ignore: application is exiting
                    return;
                }
                finally
                {
                    // Runs on every exit, including the early return when the search was already
                    // stopped.
                    try
                    {
                        if (m_udpClient != null)
                        {
                            m_udpClient.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        // ignore
                    }
                }
            });
            m_listenerThread.Name = LISTENER_THREAD_NAME;
            m_listenerThread.IsBackground = true;
            m_listenerThread.Start();

            // Send broadcast for connection
            m_triggerThread = new Thread(() =>
            {
                // Created outside the try, so the finally can always close it.
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.MulticastLoopback = false;
                socket.EnableBroadcast = true;
                try
                {
                    // Only the first byte is set; the other 59 stay zero.
                    byte[] buffer = new byte[60];
                    buffer[0] = 1;
                    // Connecting a UDP socket fixes the broadcast destination, so Send needs no
                    // endpoint.
                    socket.Connect(IPAddress.Broadcast, PORT);
                    // wait short time before first M-SEARCH to give listener thread enough but not to much time to initialize...
                    Thread.Sleep(1000);
                    while (true)
                    {
                        // search
                        socket.Send(buffer);
                        // The first probe goes out after 1 s and later ones every 5 s, until an
                        // interrupt or a send failure.
                        Thread.Sleep(5000);
                    }
                }
                catch (ThreadInterruptedException e)
                {
                    // ignore: application is exiting
                    return;
                }
                catch (SocketException e)
                {
                    // no network to send to: the listener goes on, the search sends no more
                    LOG.LogWarning("Can't send TKS IP gatway search: " + e.Message);
                    return;
                }
                finally
                {
                    try
                    {
                        // Closes the socket on every exit path.
                        socket.Close();
                    }
                    catch (Exception e)
                    {
                        // ignore
                    }
                }
            });
            m_triggerThread.Name = TRIGGER_THREAD_NAME;
            m_triggerThread.IsBackground = true;
            m_triggerThread.Start();
        }

        /// <summary>
        /// Stops discovering all available TKSIPGatways.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void StopSearch()
        {
            if (m_listenerThread == null)
            {
                // Search not running...
                return;
            }
            LOG.LogInfo("Stop discovering TKS IP gatways");

            // Interrupt wakes only waiting or sleeping threads. Closing the client below is what
            // makes a blocked Receive throw and end the listener.
            m_listenerThread.Interrupt();
            m_listenerThread = null;
            try
            {
                // The client may still be null if the listener has not created it yet; the catch
                // absorbs that.
                m_udpClient.Close();
            }
            catch (Exception e)
            {
                // ignore
            }

            // Wakes the trigger thread from its sleep so it exits.
            m_triggerThread.Interrupt();
            m_triggerThread = null;
        }

        /// <summary>
        /// Returns the list of all found TKS IP gateways.
        /// </summary>
        /// <returns></returns>
        public static List<IPAddress> GetIPAddresses()
        {
            // Returns the live list, not a copy.
            return m_ipAddresses;
        }

        /// <summary>
        /// Checks whether the given IP address is a real TKS IP gateway.
        /// 
        /// Checks whether url "http:" + ipAddress + "/images/login/laden.png" can be loaded.
        /// </summary>
        public static void CheckTKSIPGatewayIP(string ipAddress, OnChecked checkedListener)
        {
            // The client is disposed inside the completion handler, after the result arrives.
            System.Net.WebClient webClient = new WebClient();
            if (checkedListener != null)
            {
                webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler((sender, e) =>
                {
                    webClient.Dispose();
                    // An error or a cancellation counts as not a gateway.
                    if (e.Error != null || e.Cancelled)
                    {
                        checkedListener(false);
                        return;
                    }
                    // Any successful download counts as a gateway; the body itself is not
                    // inspected.
                    checkedListener(e.Result != null);
                });
            }
            // The method returns at once; the listener is called later, when the download
            // completes.
            webClient.DownloadStringAsync(new Uri("http://" + ipAddress + "/images/login/laden.png", UriKind.Absolute));
        }
    }
}
