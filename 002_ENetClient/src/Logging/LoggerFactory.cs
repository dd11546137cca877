/*
 * Keeps a process-wide registry of loggers keyed by full dotted ID, all rooted at one 'base'
 * logger. Missing ancestors are built on request, so loggers with a common prefix share the same
 * parent chain. Every lookup and creation runs under a lock on the registry.
 */
using System;
using System.Collections.Generic;

namespace ENetClient.Logging
{
    public static class LoggerFactory
    {
        internal const String BASE_PREFIX = "base";

        private const String WRONG_ID = "Wrong ID: ";

        /// <summary>
        /// Keys are full IDs such as 'base.client'. Each entry's parent is the entry whose key is
        /// this key with its last segment removed.
        /// </summary>
        private static Dictionary<String, Logger> m_loggers = new Dictionary<String, Logger>();

        private static Object m_nativeLoggingSynchronizer = new Object();

        public static Logger GetBaseLogger()
        {
            lock (m_loggers)
            {
                try
                {
                    // A missing root is created and registered on first request.
                    return m_loggers[BASE_PREFIX];
                }
                catch (KeyNotFoundException)
                {
                    var baseLogger = new Logger(null, BASE_PREFIX);
                    m_loggers[BASE_PREFIX] = baseLogger;
                    return baseLogger;
                }
            }
        }

        public static Logger GetLogger(String id)
        {
            // Rejects IDs that would produce an empty segment, such as 'a..b', '.a' or 'a.'.
            if (id == null
                || id.Length == 0
                || id.IndexOf("..") > -1
                || id.EndsWith(".")
                || id.StartsWith("."))
            {
                throw new ArgumentException(WRONG_ID + ":" + id);
            }

            id = BASE_PREFIX + "." + id;

            Logger logger = null;
            List<String> names = new List<String>();

            lock (m_loggers)
            {
                // Walks up from the full ID, collecting the missing trailing segments, until an
                // existing logger or the bare root is reached. Example: for 'a.b' with only 'base'
                // registered, names becomes b then a, and logger is the root.
                while (true)
                {
                    try
                    {
                        logger = m_loggers[id];
                        break;
                    }
                    catch (KeyNotFoundException)
                    {
                        int pos = id.LastIndexOf('.');
                        if (pos > 0)
                        {
                            names.Add(id.Substring(pos + 1));
                            id = id.Substring(0, pos);
                        }
                        else
                        {
                            // Reached 'base' itself with no root registered yet; it is created
                            // below with a null parent.
                            names.Add(id);
                            break;
                        }
                    }
                }

                // Creates the missing loggers from the top down, so each one gets the previous one
                // as its parent: base.a, then base.a.b.
                names.Reverse();
                foreach (String name in names)
                {
                    logger = new Logger(logger, name);
                    m_loggers[logger.GetID()] = logger;
                }
            }

            return logger;
        }

        public static void Reset()
        {
            lock (m_loggers)
            {
                foreach (var logger in m_loggers.Values)
                {
                    logger.Reset();
                }
            }
        }
    }
}
