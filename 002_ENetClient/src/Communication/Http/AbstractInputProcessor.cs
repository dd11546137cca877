/*
 * Runs one connection's receive loop on a background thread, turning incoming bytes into HTTP
 * documents and detecting inactivity. Each read is fed to an HTTPReader created per document, and
 * a finished reader's leftover bytes start the next document at once. Owners supply the callbacks
 * and the timeout through the abstract members. Start launches the thread and Join waits for it.
 * The loop's normal end and each caught exception lead to OnConnectionClosed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

using ENetClient.Communication.Http.Element;

namespace ENetClient.Communication.Http
{
    public abstract class AbstractInputProcessor : IHTTPDocumentReceiver
    {
        private const string THREAD_NAME = "Connection Processor";
        private const int BUFFER_SIZE = 65536;
        private System.Threading.Thread m_thread;
        private TcpClient m_tcpClient;
        private Stream m_stream;
        private HTTPReader m_reader;
        /// <summary>
        /// Milliseconds accumulated across reads that return no bytes; any received data resets it
        /// to zero.
        /// </summary>
        private long m_currentTimeout;
        /// <summary>
        /// Millisecond timestamp of the previous check, used to measure each idle step.
        /// </summary>
        private long m_lastTime;

        public AbstractInputProcessor(TcpClient tcpClient, Stream stream)
        {
            m_tcpClient = tcpClient;
            m_stream = stream;
            // A background thread, so an open connection does not keep the process alive; Start
            // may be called only once.
            m_thread = new System.Threading.Thread(Run);
            m_thread.Name = THREAD_NAME;
            m_thread.IsBackground = true;
        }

        public abstract void OnHTTPDocumentReceived(TcpClient tcpClient,
                                                    HTTPHeader header, IDictionary<string, HTTPPart> data);

        public abstract bool IsConnectionOpen();

        public abstract long GetConnectionTimeout();

        public abstract void OnConnectionTimeout();
        public abstract void OnThrowable(Exception throwable);
        public abstract void OnConnectionClosed();

        public void Start()
        {
            m_thread.Start();
        }
        
        public void Join()
        {
            m_thread.Join();
        }

        private void Run()
        {
            try
            {
                m_currentTimeout = 0;
                m_lastTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                byte[] bytes = new byte[BUFFER_SIZE];
                int len;
                while (IsConnectionOpen())
                {
                    if ((len = m_stream.Read(bytes, 0, bytes.Length)) > 0)
                    {
                        bool processRemaining = true;
                        while (processRemaining)
                        {
                            // A new reader is made for each document, whether for the first bytes
                            // or after the previous document finished.
                            if (m_reader == null)
                            {
                                m_reader = new HTTPReader(m_tcpClient, this);
                            }
                            m_reader.ProcessBytes(bytes, len);
                            processRemaining = false;
                            if (m_reader.IsReady())
                            {
                                // These are the bytes past the end of the finished document. For
                                // example, a 100-byte read holding a 60-byte document leaves 40,
                                // which are moved to the buffer start and fed to a fresh reader in
                                // the next pass.
                                byte[] remainingBytes = m_reader.GetRemainingBytes();
                                if ((len = remainingBytes.Length) > 0)
                                {
                                    Array.Copy(remainingBytes, 0, bytes, 0, len);
                                    processRemaining = true;
                                }
                                m_reader = null;
                            }
                        }
                        m_currentTimeout = 0;
                        m_lastTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    }
                    else
                    {
                        long currTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        long delta = currTime - m_lastTime;
                        m_lastTime = currTime;
                        // A zero delta adds nothing, so the idle total grows only as the clock
                        // moves.
                        if (delta > 0)
                        {
                            m_currentTimeout += delta;
                            if (m_currentTimeout > GetConnectionTimeout())
                            {
                                // If a reader is in the middle of a body, the idle time ends that
                                // body and the connection stays open. Otherwise the idle time is
                                // reported as a timeout and the loop stops.
                                if ((m_reader != null) && (m_reader.IsProcessingBody()))
                                {
                                    m_reader.EndProcessingBytes();
                                    m_reader = null;
                                }
                                else
                                {
                                    OnConnectionTimeout();
                                    break;
                                }
                            }
                        }
                    }
                    try
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    { }
                }
                // Finishes a partially read document once the connection stops being open.
                if (m_reader != null)
                {
                    m_reader.EndProcessingBytes();
                }
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
                // The reader is finished first, ignoring any error from that, and then the close
                // handler runs. Unlike the general case below, this exception is not reported
                // through OnThrowable.
                if (m_reader != null)
                {
                    try
                    {
                        m_reader.EndProcessingBytes();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception throwable)
            {
                if (m_reader != null)
                {
                    try
                    {
                        m_reader.EndProcessingBytes();
                    }
                    catch (Exception)
                    {
                    }
                }
                OnThrowable(throwable);
            }
            OnConnectionClosed();
        }
    }
}
