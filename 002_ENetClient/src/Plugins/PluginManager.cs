using ENetClient.Logging;
using ENetClient.Plugins.Hardcoded;
using ENetClient.Settings;
using ENetClient.Visualisation;
using hs_client_framework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WebBrowser = ENetClient.Visualisation.WebBrowser;

namespace ENetClient.Plugins
{
    /// <summary>
    /// Holds the plug-ins, keyed by their URL (the page loads the URL's template and the request
    /// handler finds the plug-in by URL prefix), and their instances, keyed by the page's uuid. No
    /// field names a WPF type, so registration and the plug-in list also work where WPF is missing.
    /// </summary>
    public static class PluginManager
    {
        private static Logger LOG = LoggerFactory.GetLogger("plugin.manager");
        private static Logger LOG_FRAMEWORK = LoggerFactory.GetLogger("plugin.framework");

        /// <summary>
        /// The plug-in user of this client: Parameters_1_6 writes its logins for this user.
        /// </summary>
        private const String CURRENT_USER = "ENetClient";

        /// <summary>
        /// K-object values and archives from the page go to the plug-ins as broadcasts whose key
        /// starts with this prefix and whose value is '|'-separated: "enet.value" ("kobject|value")
        /// and "enet.archive" ("archive|JSON").
        /// </summary>
        private const String ENET_KEY_PREFIX = "enet.";

        private static IDictionary<String, Plugin> m_plugins = new Dictionary<String, Plugin>();
        // No script-only plug-in is known to this client, so the list stays empty.
        private static IList<String> m_jsPlugins = new List<String>().AsReadOnly();
        private static IDictionary<String, PluginInstance> m_instances = new Dictionary<String, PluginInstance>();
        private static int m_lastInstanceID;
        private static bool m_configurationModeEnabled;

        // K-object number n and archive number n stand for entry n - 1 (numbers start at 1).
        private static List<String> m_kObjects = new List<String>();
        private static List<KeyValuePair<String, int>> m_archives = new List<KeyValuePair<String, int>>();

        public static void Initialize()
        {
            CLog.infoHandler = LOG_FRAMEWORK.LogInfo;
            CLog.errorHandler = LOG_FRAMEWORK.LogError;
            CTranslate.language = Configuration.GetInstance().GetLanguage();
            CQuadEnvironment environment = CQuadEnvironment._item;
            environment.currentUser = CURRENT_USER;
            environment.broadcastHandler = OnPluginBroadcast;
            environment.uploadUserDefHandler = OnUploadUserDef;
            environment.topAndClearPopupsHandler = OnTopAndClearPopups;
            environment.resetTouchTimeoutHandler = () => WebBrowser.GetInstance().NotifyUserAction();

            Register(new BrowserPlugin());
            Register(new MicroMaticPlugin());
            String path = Configuration.GetInstance().GetPluginsPath();
            if (!Directory.Exists(path))
            {
                LOG.LogWarning("Plug-ins path not found: " + path);
                return;
            }
            List<String> ids = new List<String>();
            foreach (String file in Directory.GetFiles(path, "*_*.hsp"))
            {
                // A package is named <id>_<version>.hsp; HSPPlugin finds it again by its id.
                String name = Path.GetFileName(file);
                String id = name.Substring(0, name.IndexOf('_'));
                if (ids.Contains(id))
                    continue;
                ids.Add(id);
                Register(new HSPPlugin("http" + (Configuration.GetInstance().IsHTTPSEnabled() ? "s" : "") + "://127.0.0.1/hsp/" + id + "/", id));
            }
        }

        private static void Register(Plugin plugin)
        {
            lock (m_plugins)
            {
                m_plugins[plugin.GetURL()] = plugin;
            }
            LOG.LogInfo("Plug-in registered: " + plugin.GetID() + ", URL: " + plugin.GetURL());
        }

        public static IDictionary<String, Plugin> GetPlugins()
        {
            return m_plugins;
        }

        public static IList<String> GetJsPlugins()
        {
            return m_jsPlugins;
        }

        public static Plugin GetPluginByID(String id)
        {
            lock (m_plugins)
            {
                foreach (Plugin plugin in m_plugins.Values)
                {
                    if (id.Equals(plugin.GetID()))
                        return plugin;
                }
            }
            return null;
        }

        public static void CreatePluginInstance(String url, String uuid)
        {
            Plugin plugin;
            lock (m_plugins)
            {
                m_plugins.TryGetValue(url, out plugin);
            }
            if (plugin == null)
            {
                LOG.LogWarning("No plug-in for URL: " + url + ", UUID: " + uuid);
                return;
            }
            // Another plug-in's package may have replaced shared translation ids meanwhile.
            plugin.RestoreTranslationData();
            PluginInstance instance = plugin.CreateInstance(uuid, System.Threading.Interlocked.Increment(ref m_lastInstanceID));
            lock (m_instances)
            {
                m_instances[uuid] = instance;
            }
        }

        private static PluginInstance FindInstance(String uuid)
        {
            PluginInstance instance;
            lock (m_instances)
            {
                m_instances.TryGetValue(uuid, out instance);
            }
            if (instance == null)
                LOG.LogWarning("No plug-in instance with UUID: " + uuid);
            return instance;
        }

        /// <summary>
        /// A copy, so that no lock is held while an instance waits for the main form's thread.
        /// </summary>
        private static List<PluginInstance> GetInstances()
        {
            lock (m_instances)
            {
                return new List<PluginInstance>(m_instances.Values);
            }
        }

        public static void ShowPluginInstance(String uuid, int x, int y, int width, int height)
        {
            PluginInstance instance = FindInstance(uuid);
            if (instance == null)
                return;
            // All instances share the plug-in hosts: a hide still pending must not hide them
            // after this instance has been shown.
            foreach (PluginInstance other in GetInstances())
            {
                if (other != instance)
                    other.HideIfHidding();
            }
            instance.Show(x, y, width, height);
        }

        public static void HidePluginInstance(String uuid)
        {
            PluginInstance instance = FindInstance(uuid);
            if (instance != null)
                instance.HideDelayed();
        }

        public static void DisposePluginInstance(String uuid)
        {
            PluginInstance instance = FindInstance(uuid);
            if (instance == null)
                return;
            lock (m_instances)
            {
                m_instances.Remove(uuid);
            }
            instance.Dispose();
        }

        public static void DisposePluginInstances()
        {
            List<PluginInstance> instances = GetInstances();
            lock (m_instances)
            {
                m_instances.Clear();
            }
            foreach (PluginInstance instance in instances)
                instance.Dispose();
        }

        /// <summary>
        /// A broadcast from the page to the instance with that uuid.
        /// </summary>
        public static void ReceiveBroadcast(String uuid, String key, String value)
        {
            PluginInstance instance = FindInstance(uuid);
            if (instance != null)
                instance.ReceiveBroadcast(key, value);
        }

        /// <summary>
        /// The page's configuration of an instance; an entry "position" is the position the
        /// instance's object is shown at.
        /// </summary>
        public static void SetPluginInstanceConfiguration(String uuid, IDictionary<String, Object> configuration)
        {
            PluginInstance instance = FindInstance(uuid);
            if (instance == null)
                return;
            Object position;
            if (configuration.TryGetValue("position", out position) && position != null)
                instance.SetPosition(Convert.ToInt32(position, CultureInfo.InvariantCulture));
            instance.SetConfiguration(configuration);
        }

        public static bool IsConfigurationModeEnabled()
        {
            return m_configurationModeEnabled;
        }

        public static void SetConfigurationModeEnabled(bool enabled)
        {
            m_configurationModeEnabled = enabled;
            // Only instances take the mode (where WPF is missing there are none, and their code
            // cannot load there).
            if (m_instances.Count == 0)
                return;
            foreach (Plugin plugin in GetPluginList())
                plugin.SetConfigurationModeEnabled(enabled);
        }

        private static List<Plugin> GetPluginList()
        {
            lock (m_plugins)
            {
                return new List<Plugin>(m_plugins.Values);
            }
        }

        /// <summary>
        /// A null language falls back to the configured one (the UI culture when none is set).
        /// </summary>
        public static void SetLanguage(String language)
        {
            CTranslate.language = language ?? Configuration.GetInstance().GetLanguage();
            // As for the configuration mode: instances only exist where WPF does.
            if (m_instances.Count > 0)
                UpdateInstanceTitles();
        }

        private static void UpdateInstanceTitles()
        {
            foreach (PluginInstance instance in GetInstances())
            {
                instance.GetPlugin().RestoreTranslationData();
                instance.OnLanguageChanged();
            }
        }

        /// <summary>
        /// The K-object number that stands for the page's mapping uuid in project data.
        /// </summary>
        public static int GetKObject(String mappingUUID)
        {
            lock (m_kObjects)
            {
                int index = m_kObjects.IndexOf(mappingUUID);
                if (index < 0)
                {
                    m_kObjects.Add(mappingUUID);
                    index = m_kObjects.Count - 1;
                }
                return index + 1;
            }
        }

        /// <summary>
        /// The archive number of the page's mapping uuid (the finest level, 0).
        /// </summary>
        public static int GetArchive(String mappingUUID)
        {
            return GetArchive(new KeyValuePair<String, int>(mappingUUID, 0));
        }

        /// <summary>
        /// The archive number of the same mapping as the given archive, at the given level.
        /// </summary>
        public static int GetArchive(int archive, int level)
        {
            lock (m_archives)
            {
                return GetArchive(new KeyValuePair<String, int>(m_archives[archive - 1].Key, level));
            }
        }

        private static int GetArchive(KeyValuePair<String, int> mappingAndLevel)
        {
            lock (m_archives)
            {
                int index = m_archives.IndexOf(mappingAndLevel);
                if (index < 0)
                {
                    m_archives.Add(mappingAndLevel);
                    index = m_archives.Count - 1;
                }
                return index + 1;
            }
        }

        /// <summary>
        /// A value from the page goes to every instance; the plug-in that holds the K-object takes
        /// it.
        /// </summary>
        public static void OnKObjectValueSet(String mappingUUID, double value)
        {
            int index;
            lock (m_kObjects)
            {
                index = m_kObjects.IndexOf(mappingUUID);
            }
            if (index < 0)
                return;
            SendToInstances(ENET_KEY_PREFIX + "value", (index + 1) + "|" + value.ToString(CultureInfo.InvariantCulture));
        }

        public static void OnArchiveSet(String mappingUUID, IDictionary<String, Object> archive)
        {
            int index;
            lock (m_archives)
            {
                index = m_archives.IndexOf(new KeyValuePair<String, int>(mappingUUID, 0));
            }
            if (index < 0)
                return;
            SendToInstances(ENET_KEY_PREFIX + "archive", (index + 1) + "|" + fastJSON.JSON.Instance.ToJSON(archive));
        }

        private static void SendToInstances(String key, String value)
        {
            foreach (PluginInstance instance in GetInstances())
                instance.ReceiveBroadcast(key, value);
        }

        /// <summary>
        /// A plug-in's broadcast goes to the page and to every instance, its sender included: the
        /// sender's parameters act on it (e.g. Parameters_1_6 on "tksc.visible").
        /// </summary>
        private static void OnPluginBroadcast(String key, String value)
        {
            WebBrowser.GetInstance().SendBroadcastMessage(key, value);
            SendToInstances(key, value);
        }

        /// <summary>
        /// New user data of an instance (e.g. an account set up in the plug-in) becomes its
        /// configuration, so the page learns it.
        /// </summary>
        private static void OnUploadUserDef(int id, byte[] data)
        {
            foreach (PluginInstance instance in GetInstances())
            {
                if (instance.GetID() == id)
                    instance.SetConfiguration(data);
            }
        }

        /// <summary>
        /// A plug-in object asks to be brought to the front: the page shows its instance.
        /// </summary>
        private static void OnTopAndClearPopups(Object quad)
        {
            foreach (PluginInstance instance in GetInstances())
            {
                if (quad is IQuadContent && instance.Contains((IQuadContent)quad))
                    WebBrowser.GetInstance().GetJSPluginManager().setPluginInstanceVisibility(instance.GetUUID(), true);
            }
        }
    }
}
