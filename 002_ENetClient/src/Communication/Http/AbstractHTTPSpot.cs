/*
 * Holds the state and sending path shared by the HTTP client and server. That state is a table
 * from each open connection to its stream, a connection timeout, and the abstract callbacks that
 * connection readers report to. SendHTTPDocument serializes a document and writes it to the stream
 * registered for the given connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using ENetClient.Communication.Http.Element;

namespace ENetClient.Communication.Http
{
    public abstract class AbstractHTTPSpot
    {
        public const long DEFAULT_CONNECTION_TIMEOUT = 10000L;
        protected const string STR_CONNECTION_CLOSED = "Connection closed!";
        protected const int INFINITE_TIMEOUT = 0;
        /// <summary>
        /// Filled when a connection opens and emptied when it closes; every access locks this
        /// dictionary itself.
        /// </summary>
        protected IDictionary<TcpClient, Stream> m_streams = new Dictionary<TcpClient, Stream>();
        /// <summary>
        /// Milliseconds of read inactivity the reader threads tolerate before treating a connection
        /// as timed out.
        /// </summary>
        private long m_connectionTimeout = DEFAULT_CONNECTION_TIMEOUT;

        public abstract void OnConnectionEstablished(AbstractHTTPSpot spot, TcpClient tcpClient);

        public abstract void OnConnectionClosed(AbstractHTTPSpot spot, TcpClient tcpClient);

        public abstract void OnHTTPDocumentReceived(AbstractHTTPSpot spot,
                                                    TcpClient tcpClient,
                                                    HTTPHeader header,
                                                    IDictionary<string, HTTPPart> data);

        public abstract void OnConnectionTimeout(AbstractHTTPSpot spot, TcpClient tcpClient);

        public abstract void OnThrowable(AbstractHTTPSpot spot,
                                         TcpClient tcpClient,
                                         Exception throwable);

        public void SetConnectionTimeout(long connectionTimeout)
        {
            // Zero or a negative value restores the 10000 default rather than disabling the
            // timeout.
            if (connectionTimeout <= 0)
            {
                m_connectionTimeout = DEFAULT_CONNECTION_TIMEOUT;
            }
            else
            {
                m_connectionTimeout = connectionTimeout;
            }
        }

        public long GetConnectionTimeout()
        {
            return m_connectionTimeout;
        }

        public void SendHTTPDocument(TcpClient tcpClient,
                                     HTTPHeader header,
                                     AttachmentType attachmentType,
                                     ConnectionType connectionType,
                                     IDictionary<string, HTTPPart> data)
        {
            // Serialized before the lock is taken, so only the write itself holds up other senders
            // and close handlers.
            byte[] bytes = HTTPWriter.ToBytes(tcpClient, header, attachmentType, connectionType, data);
            lock (m_streams)
            {
                Stream stream;
                // A missing entry means the connection's close handler has already removed it.
                if (!m_streams.TryGetValue(tcpClient, out stream))
                {
                    throw new IOException(STR_CONNECTION_CLOSED);
                }
                try
                {
                    // Writing under the table lock keeps documents sent from different threads
                    // from interleaving on one stream.
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
                catch (SocketException)
                {
                }
            }
        }
    }
}
