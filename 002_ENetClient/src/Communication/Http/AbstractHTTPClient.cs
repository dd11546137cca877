/*
 * Opens an outgoing TCP connection and runs it through the HTTP reading machinery shared with the
 * server. Connect registers the connection's stream in the base class's stream table and starts a
 * reader thread. It then waits until that thread has begun before reporting the connection as
 * established. The nested processor forwards each reader event to the client's abstract callbacks,
 * and on close it removes and closes the stream and the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

using ENetClient.Communication.Http.Element;

namespace ENetClient.Communication.Http
{

    public abstract class AbstractHTTPClient : AbstractHTTPSpot
    {
        /// <summary>
        /// Set by Connect and cleared from the reader thread, so it is volatile; Connect spins
        /// until it turns false. One flag serves every connection made by this client.
        /// </summary>
        private volatile bool m_starting;

        /// <summary>
        /// Binds one connection's reader thread to this client and passes the client itself as the
        /// spot argument of each callback.
        /// </summary>
        private class InputProcessor : AbstractInputProcessor
        {
            private AbstractHTTPClient m_client;
            private TcpClient m_tcpClient;

            public InputProcessor(AbstractHTTPClient client, TcpClient tcpClient, Stream stream) : base(tcpClient, stream)
            {
                m_client = client;
                m_tcpClient = tcpClient;
            }

            public override void OnHTTPDocumentReceived(TcpClient tcpClient, HTTPHeader header, IDictionary<string, HTTPPart> data)
            {
                m_client.OnHTTPDocumentReceived(m_client, tcpClient, header, data);
            }

            public override void OnConnectionTimeout()
            {
                m_client.OnConnectionTimeout(m_client, m_tcpClient);
            }

            public override void OnThrowable(Exception throwable)
            {
                m_client.OnThrowable(m_client, m_tcpClient, throwable);
            }

            /// <summary>
            /// Clearing the start flag here means a connection that closes before its first poll
            /// still releases Connect. The stream entry is removed under the table lock, so a
            /// concurrent SendHTTPDocument then sees the connection as closed.
            /// </summary>
            public override void OnConnectionClosed()
            {
                m_client.m_starting = false;
                m_client.OnConnectionClosed(m_client, m_tcpClient);
                IDictionary<TcpClient, Stream> streams = m_client.GetStreams();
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
            }

            public override bool IsConnectionOpen()
            {
                // The reader thread calls this at the top of its loop, so its first call is what
                // ends Connect's wait.
                m_client.m_starting = false;
                return m_tcpClient.Connected;
            }

            public override long GetConnectionTimeout()
            {
                return m_client.GetConnectionTimeout();
            }
        }


        public TcpClient Connect(string hostName, int port)
        {
            // The constructor connects at once, and a failure here reaches the caller directly
            // rather than going through OnThrowable.
            TcpClient tcpClient = new TcpClient(hostName, port);
            m_starting = true;
            try
            {
                Stream stream = tcpClient.GetStream();
                lock (m_streams)
                {
                    m_streams[tcpClient] = stream;
                }
                InputProcessor inputProcessor = new InputProcessor(this, tcpClient, stream);
                inputProcessor.Start();
            }
            catch (Exception throwable)
            {
                // Setup failures after the socket connects are reported through the callback and
                // make Connect return null.
                OnThrowable(this, tcpClient, throwable);
                return null;
            }
            try
            {
                while (m_starting)
                {
                    System.Threading.Thread.Sleep(1);
                }
            }
            catch (System.Threading.ThreadInterruptedException)
            {
            }
            OnConnectionEstablished(this, tcpClient);
            return tcpClient;
        }

        private IDictionary<TcpClient, Stream> GetStreams()
        {
            return m_streams;
        }
    }
}
