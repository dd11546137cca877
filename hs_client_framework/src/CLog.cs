using System;

namespace hs_client_framework
{
    /// <summary>
    /// Log of the plug-ins. Each call makes one line and hands it to the client's handler. Uses no
    /// WPF type, so it also works where WPF is missing.
    /// </summary>
    public static class CLog
    {
        public static Action<string> infoHandler;
        public static Action<string> errorHandler;

        public static void logError(string _message) { write(true, null, _message, null); }
        public static void logError(int _visuId, string _tag, Exception _ex) { write(true, _visuId + "|" + _tag, null, _ex); }
        public static void logError(int _visuId, string _tag, string _message, Exception _ex) { write(true, _visuId + "|" + _tag, _message, _ex); }
        public static void logError(string _tag, string _message, Exception _ex) { write(true, _tag, _message, _ex); }
        public static void logInfo(string _message) { write(false, null, _message, null); }
        public static void logInfo(int _visuId, string _tag, string _message) { write(false, _visuId + "|" + _tag, _message, null); }
        public static void logInfo(string _tag, string _message) { write(false, _tag, _message, null); }

        private static void write(bool _error, string _tag, string _message, Exception _ex)
        {
            string line = (_tag == null ? "" : "[" + _tag + "] ") + _message
                + (_ex == null ? "" : (_message == null ? "" : " ") + _ex);
            Action<string> handler = _error ? errorHandler : infoHandler;
            if (handler != null)
                handler(line);
        }
    }
}
