/*
 * Listens for incoming TCP connections on a background thread and hands each one to its own reader
 * thread, using the stream table and callbacks of the base class. Start validates the port,
 * creates the listener and launches the accept loop. Stop closes the listener, which ends that
 * loop, and lets Start be called again. A signed counter limits simultaneous connections: the
 * accept loop decrements it, each closed connection increments it, and when it reaches zero the
 * accept loop waits for the newest connection to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ENetClient.Communication.Http.Element;

namespace ENetClient.Communication.Http
{

    public abstract class AbstractHTTPServer : AbstractHTTPSpot
    {
        /// <summary>
        /// Connection reader for the server; besides forwarding callbacks, its close handler gives
        /// a slot back to the connection counter.
        /// </summary>
        private class InputProcessor : AbstractInputProcessor
        {
            private AbstractHTTPServer m_server;
            private TcpClient m_tcpClient;

            public InputProcessor(AbstractHTTPServer server, TcpClient tcpClient, Stream stream) :
                 base(tcpClient, stream)
            {
                m_server = server;
                m_tcpClient = tcpClient;
            }

            public override void OnHTTPDocumentReceived(TcpClient tcpClient,
                                                        HTTPHeader header, IDictionary<string, HTTPPart> data)
            {
                m_server.OnHTTPDocumentReceived(m_server, tcpClient, header, data);
            }

            public override void OnConnectionTimeout()
            {
                m_server.OnConnectionTimeout(m_server, m_tcpClient);
            }

            public override void OnThrowable(Exception throwable)
            {
                m_server.OnThrowable(m_server, m_tcpClient, throwable);
            }

            public override void OnConnectionClosed()
            {
                m_server.OnConnectionClosed(m_server, m_tcpClient);
                IDictionary<TcpClient, Stream> streams = m_server.GetStreams();
                lock (streams)
                {
                    Stream stream = streams[m_tcpClient];
                    streams.Remove(m_tcpClient);
                    try
                    {
                        stream.Close();
                    }
                    catch (IOException)
                    {
                    }
                }
                try
                {
                    m_tcpClient.Close();
                }
                catch (IOException)
                {
                }
                // Runs last, after the stream and socket are released, and returns the slot taken
                // in OnTCPConnected. With a limit of 2 the counter goes 2 → 1 → 0 on two accepts
                // and back to 1 when one of them closes.
                System.Threading.Interlocked.Increment(ref m_server.m_connectionCounter);
            }

            public override bool IsConnectionOpen()
            {
                return m_tcpClient.Connected;
            }

            public override long GetConnectionTimeout()
            {
                return m_server.GetConnectionTimeout();
            }
        }

        public const int DEFAULT_SERVER_PORT = 80;
        private const string LISTENER_THREAD_NAME = "HTTP Listener";
        private const string STR_PORT_OUT_OF_RANGE = "Port out of range 0..65535: ";
        private const string STR_SERVER_ALREADY_RUNNING = "Server already running!";
        private const string STR_SERVER_NOT_RUNNING = "Server is not running!";
        private const int DEFAULT_SERVER_TIMEOUT = 0;
        /// <summary>
        /// Zero or less means no limit on simultaneous connections.
        /// </summary>
        private const int DEFAULT_MAXIMAL_SIMULTANEOUS_CONNECTIONS = 0;
        /// <summary>
        /// True binds to every local address; false binds only to the loopback address.
        /// </summary>
        private bool m_bindAll;
        private TcpListener m_tcpListener;
        private System.Threading.Thread m_listenerThread;
        /// <summary>
        /// Remaining connection slots, or negative when unlimited. Starting from -1, decrements
        /// give -2, -3 and so on, so the zero check never triggers.
        /// </summary>
        private int m_connectionCounter;

        public AbstractHTTPServer() : this(true)
        {
        }

        public AbstractHTTPServer(bool bindAll) : base()
        {
            m_bindAll = bindAll;
        }

        /// <summary>
        /// Each Start overload locks the instance, and the nested calls re-enter the same lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start()
        {
            Start(DEFAULT_SERVER_PORT);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start(int port)
        {
            Start(port, DEFAULT_MAXIMAL_SIMULTANEOUS_CONNECTIONS);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start(int port, int maxSimultaneousConnections)
        {
            if (m_tcpListener != null)
            {
                throw new IOException(STR_SERVER_ALREADY_RUNNING);
            }
            if ((port < 0) || (port > 65535))
            {
                throw new ArgumentException(STR_PORT_OUT_OF_RANGE + port);
            }
            // A non-positive maximum becomes -1 (unlimited); any other maximum is stored as the
            // number of free slots.
            m_connectionCounter = (maxSimultaneousConnections <= 0) ? -1 : maxSimultaneousConnections;
            m_tcpListener = new TcpListener(m_bindAll ? IPAddress.Any : IPAddress.Loopback, port);
            // The maximum also becomes the listener's backlog of pending connections. Without a
            // limit, the platform's MaxConnections option value is passed instead.
            m_tcpListener.Start((maxSimultaneousConnections <= 0) ? (int)SocketOptionName.MaxConnections : maxSimultaneousConnections);
            // Captured locally so the accept loop keeps using this listener even after Stop clears
            // the field or a later Start replaces it.
            TcpListener tcpListener = m_tcpListener;
            m_listenerThread = new System.Threading.Thread(new System.Threading.ThreadStart(delegate ()
            {
                // Ends when Stop stops this listener: a blocked accept then throws a
                // SocketException, a later one an InvalidOperationException.
                try
                {
                    while (m_listenerThread != null)
                    {
                        OnTCPConnected(tcpListener.AcceptTcpClient());
                    }
                    tcpListener.Stop();
                }
                catch (SocketException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
            ));
            m_listenerThread.Name = LISTENER_THREAD_NAME;
            m_listenerThread.IsBackground = true;
            m_listenerThread.Start();
        }

        private void OnTCPConnected(TcpClient tcpClient)
        {
            // Decremented on the listener thread and incremented on the reader threads, so both go
            // through Interlocked.
            int remainingConnections = System.Threading.Interlocked.Decrement(ref m_connectionCounter);
            AbstractInputProcessor inputProcessor = null;
            try
            {
                Stream stream = tcpClient.GetStream();
                lock (m_streams)
                {
                    m_streams[tcpClient] = stream;
                }
                inputProcessor = new InputProcessor(this, tcpClient, stream);
                inputProcessor.Start();
                OnConnectionEstablished(this, tcpClient);
            }
            catch (Exception throwable)
            {
                OnThrowable(this, tcpClient, throwable);
            }
            finally
            {
                try
                {
                    // Zero means every slot is taken, so the listener thread blocks on the new
                    // connection's reader and accepts nothing until that connection ends. If setup
                    // failed, there is no reader to wait for.
                    if (remainingConnections == 0)
                    {
                        if (inputProcessor != null)
                        {
                            inputProcessor.Join();
                        }
                    }
                }
                catch (System.Threading.ThreadInterruptedException)
                { }
            }
        }

        public TcpListener GetTCPListener()
        {
            return m_tcpListener;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            // Throws when the server was never started, so each Stop must follow a successful
            // Start.
            if (m_tcpListener == null)
            {
                throw new IOException(STR_SERVER_NOT_RUNNING);
            }
            try
            {
                m_tcpListener.Stop();
            }
            catch (IOException)
            {
            }
            // Clearing the field is what lets Start run again; the old accept thread ends through
            // the exception its stopped listener throws.
            m_tcpListener = null;
        }

        private IDictionary<TcpClient, Stream> GetStreams()
        {
            return m_streams;
        }
    }
}
