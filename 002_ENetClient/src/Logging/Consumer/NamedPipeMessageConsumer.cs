/*
 * Sends log messages as text lines to a named pipe server. The constructor tries once to connect,
 * waiting up to CONNECTION_TIMEOUT milliseconds; on timeout both stream and writer stay null, and
 * every Log call returns at once. After a connect, each line is flushed immediately. The first
 * write failure closes the pipe and nulls both fields, so later messages are dropped and no
 * reconnect is attempted.
 */
using System;
using System.IO;
using System.IO.Pipes;

namespace ENetClient.Logging.Consumer
{
    public class NamedPipeMessageConsumer : IMessageConsumer
    {
        
        // =============================================================
        // FIELDS
        // =============================================================

        const int CONNECTION_TIMEOUT = 5000;
        
        private NamedPipeClientStream m_stream = null;
        private StreamWriter m_writer = null;

        
        // =============================================================
        // CONSTRUCTORS
        // =============================================================
        
        public NamedPipeMessageConsumer(string pipeName)
        {
            // Given only a pipe name, the client connects to a pipe on the local machine.
            m_stream = new NamedPipeClientStream(pipeName);
            try
            {
                m_stream.Connect(CONNECTION_TIMEOUT);
            }
            catch (TimeoutException)
            {
                m_stream.Close();
                m_stream = null;
                return;
            }
            
            m_writer = new StreamWriter(m_stream);
            m_writer.AutoFlush = true;
        }

        
        // =============================================================
        // METHODS
        // =============================================================
        
        public bool IsConnected()
        {
            // False once the connection has timed out or a write has failed; otherwise the
            // stream's own connected state.
            if (m_stream == null)
            {
                return false;
            }
            return m_stream.IsConnected;
        }

        public void Log(string message)
        {
            if (m_writer == null)
            {
                return;
            }

            try
            {
                m_writer.WriteLine(message);
            }
            catch (Exception)
            {
                if (m_stream != null)
                {
                    m_stream.Close();
                    m_stream = null;
                    m_writer = null;
                }
            }
        }

        public void Reset()
        {
        }
    }
}
