/*
 * Forms a tree of named loggers. A message is formatted once, by the first logger on the way up
 * that has consumers, and is then passed up as the finished string to every ancestor. A logger
 * with no consumers hands the raw id and message to its parent, so the time stamp is taken by the
 * nearest logger that writes, and the id is that of the originating logger. Every logger on the
 * path applies its own level switch, so a level switched off on a parent stops the message there
 * and at all loggers above it.
 */
using ENetClient.Logging.Consumer;
using System;
using System.Collections.Generic;

namespace ENetClient.Logging
{
    public sealed class Logger
    {
        /// <summary>
        /// ConstructLogString fills these placeholders by plain string replacement, giving the time
        /// in FORMAT_TIME, then the level and the dotted id in brackets, then the message.
        /// </summary>
        private const String FORMAT_MESSAGE = "%time% [%level%][%id%] %message%";
        private const String FORMAT_TIME = "yyyy.MM.dd HH:mm:ss.fff";

        /// <summary>
        /// Every level label is padded to nine characters, so the bracketed level column lines up
        /// whatever the level.
        /// </summary>
        private const String LEVEL_DEBUG = "  debug  ";
        private const String LEVEL_INFO = "  info   ";
        private const String LEVEL_WARNING = " warning ";
        private const String LEVEL_ERROR = "  error  ";

        /// <summary>
        /// Null for the root logger; otherwise every message handled here is forwarded to this
        /// logger afterwards.
        /// </summary>
        private Logger m_parentLogger;
        /// <summary>
        /// Full dotted path, fixed at construction from the parent's ID.
        /// </summary>
        private String m_id;

        /// <summary>
        /// All levels start enabled. Each switch is checked only by this logger, both for messages
        /// created here and for messages forwarded from child loggers.
        /// </summary>
        private bool m_canLogDebug = true;
        private bool m_canLogInfo = true;
        private bool m_canLogWarning = true;
        private bool m_canLogError = true;

        /// <summary>
        /// The list also serves as the lock object when consumers are added, removed, reset or
        /// written to.
        /// </summary>
        private List<IMessageConsumer> m_messageConsumers = new List<IMessageConsumer>();

        internal Logger(Logger parentLogger, String id)
        {
            m_parentLogger = parentLogger;
            if (m_parentLogger != null)
            {
                // Example: parent ID 'base.client' and id 'net' give 'base.client.net'.
                m_id = m_parentLogger.GetID() + "." + id;
            }
            else
            {
                m_id = id;
            }
        }

        public void SetCanLogDebug(bool canLogDebug)
        {
            m_canLogDebug = canLogDebug;
        }

        public bool CanLogDebug()
        {
            return m_canLogDebug;
        }

        public void SetCanLogInfo(bool canLogInfo)
        {
            m_canLogInfo = canLogInfo;
        }

        public bool CanLogInfo()
        {
            return m_canLogInfo;
        }

        public void SetCanLogWarning(bool canLogWarning)
        {
            m_canLogWarning = canLogWarning;
        }

        public bool CanLogWarning()
        {
            return m_canLogWarning;
        }

        public void SetCanLogError(bool canLogError)
        {
            m_canLogError = canLogError;
        }

        public bool CanLogError()
        {
            return m_canLogError;
        }

        internal String GetID()
        {
            return m_id;
        }

        /// <summary>
        /// Formats the line here only when this logger has consumers. Otherwise the unformatted id
        /// and message travel up until some ancestor with consumers formats them. Nothing happens
        /// if debug logging is off on this logger.
        /// </summary>
        public void LogDebug(String message)
        {
            if (CanLogDebug())
            {
                if (m_messageConsumers.Count > 0)
                {
                    String logString = ConstructLogString(LEVEL_DEBUG, m_id, message);
                    Log(logString);
                    if (m_parentLogger != null)
                    {
                        // From here on only the finished string moves up, so every ancestor writes
                        // the same time stamp and id.
                        m_parentLogger.LogDebugString(logString);
                    }
                }
                else if (m_parentLogger != null)
                {
                    // Passes this logger's id, not the parent's, so the line still names the
                    // logger where it started.
                    m_parentLogger.LogDebugString(m_id, message);
                }
            }
        }

        /// <summary>
        /// Second stage: the line is already formatted. Each ancestor writes it if its own debug
        /// switch is on, then keeps forwarding it.
        /// </summary>
        private void LogDebugString(String logString)
        {
            if (CanLogDebug())
            {
                Log(logString);
                if (m_parentLogger != null)
                {
                    m_parentLogger.LogDebugString(logString);
                }
            }
        }

        /// <summary>
        /// First stage for a message that is still unformatted. It works like LogDebug, but the id
        /// comes from the originating child logger.
        /// </summary>
        private void LogDebugString(String id, String message)
        {
            if (CanLogDebug())
            {
                if (m_messageConsumers.Count > 0)
                {
                    String logString = ConstructLogString(LEVEL_DEBUG, id, message);
                    Log(logString);
                    if (m_parentLogger != null)
                    {
                        m_parentLogger.LogDebugString(logString);
                    }
                }
                else if (m_parentLogger != null)
                {
                    m_parentLogger.LogDebugString(id, message);
                }
            }
        }

        /// <summary>
        /// Same two-stage forwarding as LogDebug, gated on the info switch at every level.
        /// </summary>
        public void LogInfo(String message)
        {
            if (CanLogInfo())
            {
                if (m_messageConsumers.Count > 0)
                {
                    String logString = ConstructLogString(LEVEL_INFO, m_id, message);
                    Log(logString);
                    if (m_parentLogger != null)
                    {
                        m_parentLogger.LogInfoString(logString);
                    }
                }
                else if (m_parentLogger != null)
                {
                    m_parentLogger.LogInfoString(m_id, message);
                }
            }
        }

        private void LogInfoString(String logString)
        {
            if (CanLogInfo())
            {
                Log(logString);
                if (m_parentLogger != null)
                {
                    m_parentLogger.LogInfoString(logString);
                }
            }
        }

        private void LogInfoString(String id, String message)
        {
            if (CanLogInfo())
            {
                if (m_messageConsumers.Count > 0)
                {
                    String logString = ConstructLogString(LEVEL_INFO, id, message);
                    Log(logString);
                    if (m_parentLogger != null)
                    {
                        m_parentLogger.LogInfoString(logString);
                    }
                }
                else if (m_parentLogger != null)
                {
                    m_parentLogger.LogInfoString(id, message);
                }
            }
        }

        /// <summary>
        /// Same two-stage forwarding as LogDebug, gated on the warning switch at every level.
        /// </summary>
        public void LogWarning(String message)
        {
            if (CanLogWarning())
            {
                if (m_messageConsumers.Count > 0)
                {
                    String logString = ConstructLogString(LEVEL_WARNING, m_id, message);
                    Log(logString);
                    if (m_parentLogger != null)
                    {
                        m_parentLogger.LogWarningString(logString);
                    }
                }
                else if (m_parentLogger != null)
                {
                    m_parentLogger.LogWarningString(m_id, message);
                }
            }
        }

        private void LogWarningString(String logString)
        {
            if (CanLogWarning())
            {
                Log(logString);
                if (m_parentLogger != null)
                {
                    m_parentLogger.LogWarningString(logString);
                }
            }
        }

        private void LogWarningString(String id, String message)
        {
            if (CanLogWarning())
            {
                if (m_messageConsumers.Count > 0)
                {
                    String logString = ConstructLogString(LEVEL_WARNING, id, message);
                    Log(logString);
                    if (m_parentLogger != null)
                    {
                        m_parentLogger.LogWarningString(logString);
                    }
                }
                else if (m_parentLogger != null)
                {
                    m_parentLogger.LogWarningString(id, message);
                }
            }
        }

        /// <summary>
        /// Same two-stage forwarding as LogDebug, gated on the error switch at every level.
        /// </summary>
        public void LogError(String message)
        {
            if (CanLogError())
            {
                if (m_messageConsumers.Count > 0)
                {
                    String logString = ConstructLogString(LEVEL_ERROR, m_id, message);
                    Log(logString);
                    if (m_parentLogger != null)
                    {
                        m_parentLogger.LogErrorString(logString);
                    }
                }
                else if (m_parentLogger != null)
                {
                    m_parentLogger.LogErrorString(m_id, message);
                }
            }
        }

        private void LogErrorString(String logString)
        {
            if (CanLogError())
            {
                Log(logString);
                if (m_parentLogger != null)
                {
                    m_parentLogger.LogErrorString(logString);
                }
            }
        }

        private void LogErrorString(String id, String message)
        {
            if (CanLogError())
            {
                if (m_messageConsumers.Count > 0)
                {
                    String logString = ConstructLogString(LEVEL_ERROR, id, message);
                    Log(logString);
                    if (m_parentLogger != null)
                    {
                        m_parentLogger.LogErrorString(logString);
                    }
                }
                else if (m_parentLogger != null)
                {
                    m_parentLogger.LogErrorString(id, message);
                }
            }
        }

        /// <summary>
        /// The time is read here, so it records when the first logger with consumers handled the
        /// message. The message is substituted last, so placeholder text inside the message itself
        /// stays as written.
        /// </summary>
        private String ConstructLogString(String level, String id, String message)
        {
            String logString = FORMAT_MESSAGE;
            logString = logString.Replace("%time%", DateTime.Now.ToString(FORMAT_TIME));
            logString = logString.Replace("%level%", level);
            logString = logString.Replace("%id%", id);
            logString = logString.Replace("%message%", message);
            return logString;
        }

        private void Log(String message)
        {
            // Holding the list lock during the writes keeps the add and remove methods from
            // changing the list mid-iteration. Each consumer is locked as well, so a consumer
            // shared by several loggers writes one line at a time.
            lock (m_messageConsumers)
            {
                foreach (IMessageConsumer messageConsumer in m_messageConsumers)
                {
                    lock (messageConsumer)
                    {
                        messageConsumer.Log(message);
                    }
                }
            }
        }

        public void AddMessageConsumer(IMessageConsumer messageConsumer)
        {
            lock (m_messageConsumers)
            {
                // Adding the same consumer twice to one logger is ignored. A consumer attached
                // both to a logger and to one of its ancestors still receives each line from both.
                if (!m_messageConsumers.Contains(messageConsumer))
                {
                    m_messageConsumers.Add(messageConsumer);
                }
            }
        }

        public bool RemoveMessageConsumer(IMessageConsumer messageConsumer)
        {
            lock (m_messageConsumers)
            {
                // Returns false when the consumer was not attached to this logger.
                return m_messageConsumers.Remove(messageConsumer);
            }
        }

        public void RemoveMessageConsumers()
        {
            lock (m_messageConsumers)
            {
                m_messageConsumers.Clear();
            }
        }

        /// <summary>
        /// Affects only this logger's own consumers; LoggerFactory.Reset calls this for every
        /// registered logger.
        /// </summary>
        public void Reset()
        {
            lock (m_messageConsumers)
            {
                foreach (IMessageConsumer messageConsumer in m_messageConsumers)
                {
                    messageConsumer.Reset();
                }
            }
        }
    }
}
