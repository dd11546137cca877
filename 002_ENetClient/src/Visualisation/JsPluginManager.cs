/*
 * Calls named on… arrive from the page and go straight to Plugins.PluginManager, with JSON
 * payloads parsed by fastJSON first. The other public methods build a script that calls a
 * pluginManager callback in the main frame, only if that callback is defined. Strings enter
 * scripts through ToJsString, and doubles are printed with the invariant culture, so the decimal
 * separator is always a point. Set and toggle share m_valueThread, which chains their threads into
 * one ordered sequence.
 */
using ENetClient.Communication;
using fastJSON;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ENetClient.Visualisation
{
    /// <summary>
    /// Bridge between the web interface and native plugins. Calls toward plugins go straight to the
    /// plugin manager; calls toward the page run script on a new background thread each, so the
    /// caller never waits and the threads do not keep the process alive; value updates wait for
    /// each other, so they keep their order.
    /// </summary>
    public class JsPluginManager : AbstractWebGUIInterface
    {

        /// <summary>
        /// Names label the worker threads, e.g. in a debugger's thread list; they have no other
        /// effect.
        /// </summary>
        private const string SET_PLUGIN_CONFIGURATION_THREAD_NAME = "Setting Plugin Configuration";

        private const string CLOSE_PLUGIN_CONFIGURATION_THREAD_NAME = "Closing Plugin Configuration";

        private const string SET_PLUGIN_VISIBILITY_THREAD_NAME = "Set Plugin Visibility";

        private const string SET_PLUGIN_KEYBOARD_VISIBILITY_THREAD_NAME = "Set Plugin Keyboard Visibility";

        private const string SET_ENET_VALUE_THREAD_NAME = "Set e-Net Value";

        private const string TOGGLE_ENET_VALUE_THREAD_NAME = "Toggle e-Net Value";

        private const string REGISTER_ENET_EVENT_THREAD_NAME = "Register e-Net Event";

        private const string UNREGISTER_ENET_EVENT_THREAD_NAME = "Unregister e-Net Event";

        private const string REQUEST_ENET_ARCHIVE_THREAD_NAME = "Request e-Net Archive";

        /// <summary>
        /// Every outgoing script runs in this browser's main frame; it is set once by the
        /// constructor.
        /// </summary>
        private Xilium.CefGlue.CefBrowser m_webBrowser;

        /// <summary>
        /// The thread of the last value update (set or toggle): the next one waits for it, so the
        /// page gets the updates in the order they were made.
        /// </summary>
        private System.Threading.Thread m_valueThread;

        public JsPluginManager(Xilium.CefGlue.CefBrowser webBrowser) : base()
        {
            m_webBrowser = webBrowser;
        }

        public string[] getPluginURLs()
        {
            IList<string> uiModuleURLs = Plugins.PluginManager.GetJsPlugins();
            IDictionary<string, Plugins.Plugin> plugins = Plugins.PluginManager.GetPlugins();
            // Only the plugin dictionary is locked; the array size is taken inside the lock so
            // the second loop cannot overrun it if plugins are added concurrently.
            lock (plugins)
            {
                // Module URLs fill the front of the array and plugin URLs the rest, e.g. 2 module
                // URLs and 3 plugins give 5 entries with plugin URLs at indices 2 to 4.
                string[] retVal = new string[uiModuleURLs.Count + plugins.Count];
                int i = 0;
                foreach (string url in uiModuleURLs)
                {
                    retVal[i++] = url;
                }
                // Plugin URLs are the dictionary keys, in the dictionary's enumeration order.
                foreach (string pluginURL in plugins.Keys)
                {
                    retVal[i++] = pluginURL;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Page-side lifecycle events for a plugin instance, forwarded by uuid with no checks here.
        /// </summary>
        public void onNewPluginInstance(string url, string uuid)
        {
            Plugins.PluginManager.CreatePluginInstance(url, uuid);
        }

        public void onShowPluginInstance(string uuid, int x, int y, int width, int height)
        {
            Plugins.PluginManager.ShowPluginInstance(uuid, x, y, width, height);
        }

        public void onHidePluginInstance(string uuid)
        {
            Plugins.PluginManager.HidePluginInstance(uuid);
        }

        public void onPluginInstanceDisposed(string uuid)
        {
            Plugins.PluginManager.DisposePluginInstance(uuid);
        }

        /// <summary>
        /// The uuid is escaped by ToJsString so a quote in it cannot end the string literal.
        /// </summary>
        public void setPluginInstanceVisibility(string uuid, bool isVisible)
        {
            new System.Threading.Thread(() => {
                m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof pluginManager.onVisibilitySet !== 'undefined') { pluginManager.onVisibilitySet(" + ToJsString(uuid) + ", " + (isVisible ? "true" : "false") + "); }", "JsPluginManager.setPluginInstanceVisibility", 0);
            })
            { Name = SET_PLUGIN_VISIBILITY_THREAD_NAME, IsBackground = true }.Start();
        }

        /// <summary>
        /// Booleans are written as lowercase JS literals, as C# would print True or False.
        /// </summary>
        public void setPluginKeyboardVisibility(bool visible)
        {
            new System.Threading.Thread(() => {
                m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof pluginManager.onKeyboardVisibilitySet !== 'undefined') { pluginManager.onKeyboardVisibilitySet(" + (visible ? "true" : "false") + "); }", "JsPluginManager.setPluginKeyboardVisibility", 0);
            })
            { Name = SET_PLUGIN_KEYBOARD_VISIBILITY_THREAD_NAME, IsBackground = true }.Start();
        }

        public void onBroadcastMessage(string uuid, string key, string value)
        {
            Plugins.PluginManager.ReceiveBroadcast(uuid, key, value);
        }

        public void onConfigurationMessage(string uuid, string configurationJSON)
        {
            // The parsed value is cast to a dictionary, so the JSON must be a top-level object;
            // anything else makes the cast throw.
            Plugins.PluginManager.SetPluginInstanceConfiguration(uuid, (IDictionary<string, object>)JSON.Instance.Parse(configurationJSON));
        }

        public void onConfigurationModeEnabled(bool enabled)
        {
            Plugins.PluginManager.SetConfigurationModeEnabled(enabled);
        }

        /// <summary>
        /// The configuration is handed to the page as a JS string, not as an object literal, so the
        /// page receives the text itself.
        /// </summary>
        public void setConfiguration(string uuid, string configuration)
        {
            new System.Threading.Thread(() => {
                m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof pluginManager.onConfigurationSet !== 'undefined') { pluginManager.onConfigurationSet(" + ToJsString(uuid) + ", " + ToJsString(configuration) + "); }", "JsPluginManager.setConfiguration", 0);
            })
            { Name = SET_PLUGIN_CONFIGURATION_THREAD_NAME, IsBackground = true }.Start();
        }

        public void closeConfiguration(string uuid)
        {
            new System.Threading.Thread(() => {
                m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof pluginManager.onConfigurationClosed !== 'undefined') { pluginManager.onConfigurationClosed(" + ToJsString(uuid) + "); }", "JsPluginManager.closeConfiguration", 0);
            })
            { Name = CLOSE_PLUGIN_CONFIGURATION_THREAD_NAME, IsBackground = true }.Start();
        }

        /// <summary>
        /// Calls A, B and C give B previous = A and C previous = B, so each waits for the one
        /// before; the first call or an already finished predecessor does not block.
        /// </summary>
        public void setENetValue(string mappingUUID, double value)
        {
            System.Threading.Thread previous = null;
            System.Threading.Thread thread = new System.Threading.Thread(() => {
                if (previous != null) previous.Join();
                previous = null; // so that finished updates are not held in a chain
                m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof pluginManager.onENetValueSet !== 'undefined') { pluginManager.onENetValueSet(" + ToJsString(mappingUUID) + ", " + value.ToString(CultureInfo.InvariantCulture) + "); }", "JsPluginManager.setENetValue", 0);
            })
            { Name = SET_ENET_VALUE_THREAD_NAME, IsBackground = true };
            // The swap is atomic, so two concurrent callers cannot both get the same predecessor.
            // previous is assigned before Start, so the new thread already sees it.
            previous = System.Threading.Interlocked.Exchange(ref m_valueThread, thread);
            thread.Start();
        }

        /// <summary>
        /// Uses the same m_valueThread as setENetValue, so sets and toggles stay ordered relative
        /// to each other too.
        /// </summary>
        public void toggleENetValue(string mappingUUID, double value)
        {
            System.Threading.Thread previous = null;
            System.Threading.Thread thread = new System.Threading.Thread(() => {
                if (previous != null) previous.Join();
                previous = null;
                m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof pluginManager.onENetValueToggle !== 'undefined') { pluginManager.onENetValueToggle(" + ToJsString(mappingUUID) + ", " + value.ToString(CultureInfo.InvariantCulture) + "); }", "JsPluginManager.toggleENetValue", 0);
            })
            { Name = TOGGLE_ENET_VALUE_THREAD_NAME, IsBackground = true };
            previous = System.Threading.Interlocked.Exchange(ref m_valueThread, thread);
            thread.Start();
        }

        /// <summary>
        /// Not chained like value updates, so register and unregister scripts can run in any order
        /// relative to each other.
        /// </summary>
        public void registerENetEvent(string mappingUUID)
        {
            new System.Threading.Thread(() => {
                m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof pluginManager.onENetEventRegister !== 'undefined') { pluginManager.onENetEventRegister(" + ToJsString(mappingUUID) + "); }", "JsPluginManager.registerENetEvent", 0);
            })
            { Name = REGISTER_ENET_EVENT_THREAD_NAME, IsBackground = true }.Start();
        }

        public void unregisterENetEvent(string mappingUUID)
        {
            new System.Threading.Thread(() => {
                m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof pluginManager.onENetEventUnregister !== 'undefined') { pluginManager.onENetEventUnregister(" + ToJsString(mappingUUID) + "); }", "JsPluginManager.unregisterENetEvent", 0);
            })
            { Name = UNREGISTER_ENET_EVENT_THREAD_NAME, IsBackground = true }.Start();
        }

        /// <summary>
        /// Dates become milliseconds since 1970-01-01 minus Program.GetTimeOffset(). With a
        /// one-hour offset, a startDate of 1970-01-01 01:00 gives 3600000 − 3600000 = 0. The times
        /// are computed on the caller's thread before the worker starts.
        /// </summary>
        public void requestENetArchive(int requestID, string mappingUUID, int count, DateTime startDate, DateTime endDate)
        {
            DateTime epoch = new DateTime(1970, 1, 1);
            TimeSpan timeOffset = Program.GetTimeOffset();
            double startTime = ((startDate - epoch) - timeOffset).TotalMilliseconds;
            double endTime = ((endDate - epoch) - timeOffset).TotalMilliseconds;
            new System.Threading.Thread(() => {
                m_webBrowser.GetMainFrame().ExecuteJavaScript("if (typeof pluginManager.onENetArchiveRequest !== 'undefined') { pluginManager.onENetArchiveRequest(" + requestID + ", " + ToJsString(mappingUUID) + ", " + count + ", " + startTime.ToString(CultureInfo.InvariantCulture) + ", " + endTime.ToString(CultureInfo.InvariantCulture) + "); }", "JsPluginManager.requestENetArchive", 0);
            })
            { Name = REQUEST_ENET_ARCHIVE_THREAD_NAME, IsBackground = true }.Start();
        }

        /// <summary>
        /// Page-to-plugin direction: a value or archive for a mapping is passed on to
        /// Plugins.PluginManager.
        /// </summary>
        public void onENetValue(string mappingUUID, double value)
        {
            Plugins.PluginManager.OnKObjectValueSet(mappingUUID, value);
        }

        public void onENetArchive(string mappingUUID, string archive)
        {
            // As with configuration messages, the archive JSON must be a top-level object for the
            // dictionary cast to succeed.
            Plugins.PluginManager.OnArchiveSet(mappingUUID, (IDictionary<string, object>)JSON.Instance.Parse(archive));
        }

        private static string ToJsString(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in value ?? string.Empty)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < 0x20 || c == '\u2028' || c == '\u2029')
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else
                    sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

    }

}
