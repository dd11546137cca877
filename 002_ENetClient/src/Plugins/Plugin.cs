/*
 * Holds the metadata that one plugin archive provides, plus a per-plugin table of live instances
 * keyed by uuid. Creating, removing, iterating and fetching instances all lock that table, so
 * these calls can come from different threads. Three static collections, shared by all plugins,
 * cache translation bytes and record loaded icon archives per URL. Subclasses fill them while
 * loading, and RestoreTranslationData replays the cached translations.
 */
using hs_client_framework;
using ENetClient.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ENetClient.Plugins
{
    public class Plugin
    {
        private static Logger LOG = LoggerFactory.GetLogger("plugin");

        /// <summary>
        /// Serves as the key for all three static caches and is the only field this base
        /// constructor sets.
        /// </summary>
        protected String m_url;
        protected String m_masterPluginID;
        protected Assembly m_assembly;
        protected String m_mainClassName;
        protected String m_id;
        protected String m_name;
        protected int m_maxInstances;
        protected byte[] m_designData;

        protected static Dictionary<String, byte[]> m_translations = new Dictionary<String, byte[]>();
        protected static Dictionary<String, byte[]> m_configTranslations = new Dictionary<String, byte[]>();
        /// <summary>
        /// Only records that a URL's icons were added; the icon data itself lives in CIconVector.
        /// </summary>
        protected static List<String> m_icons = new List<String>();

        private IDictionary<String, PluginInstance> m_pluginInstances = new Dictionary<String, PluginInstance>();

        internal Plugin(String url, String id)
        {
            LOG.LogInfo("Loading plug-in: " + id + " (" + url + ")");
            this.m_url = url;
        }

        /// <summary>
        /// Returns the existing instance when the uuid is already known, so a repeated call with a
        /// different id keeps the first id.
        /// </summary>
        internal PluginInstance CreateInstance(String uuid, int id)
        {
            lock (this.m_pluginInstances)
            {
                if (!this.m_pluginInstances.ContainsKey(uuid))
                    this.m_pluginInstances[uuid] = new PluginInstance(this, uuid, id);
                return this.m_pluginInstances[uuid];
            }
        }

        internal void RemoveInstance(String uuid)
        {
            lock (this.m_pluginInstances)
            {
                this.m_pluginInstances.Remove(uuid);
            }
        }
        
        /// <summary>
        /// Feeds the cached plugin translations, then the configuration translations, back into
        /// CTranslate; a URL whose archive lacked either file is skipped for that file.
        /// </summary>
        internal void RestoreTranslationData()
        {
            if (m_translations.ContainsKey(this.m_url))
                CTranslate.readTransData(new MemoryStream(m_translations[this.m_url]));
            if (m_configTranslations.ContainsKey(this.m_url))
                CTranslate.readTransData(new MemoryStream(m_configTranslations[this.m_url]));
        }

        public void SetConfigurationModeEnabled(bool enabled)
        {
            lock (this.m_pluginInstances)
            {
                foreach (PluginInstance instance in m_pluginInstances.Values)
                    instance.SetConfigurationModeEnabled(enabled);
            }
        }

        public String GetURL()
        {
            return this.m_url;
        }

        /// <summary>
        /// Follows master ids through PluginManager until it finds a plugin with its own DLL.
        /// Returns null when a plugin has neither a DLL nor a master id, or when its master cannot
        /// be found.
        /// </summary>
        public Assembly GetAssembly()
        {
            if (m_assembly != null)
                return m_assembly;
            if (m_masterPluginID == null)
                return m_assembly;
            Plugin plugin = PluginManager.GetPluginByID(m_masterPluginID);
            if (plugin == null)
                return null;
            return plugin.GetAssembly();
        }

        public String GetMainClassName()
        {
            return this.m_mainClassName;
        }

        public String GetID()
        {
            return this.m_id;
        }

        /// <summary>
        /// Translates on every call, so the result follows whatever translation data is currently
        /// loaded.
        /// </summary>
        public String GetName()
        {
            return CTranslate.translate(this.m_name);
        }

        public int GetMaxInstances()
        {
            if (this.m_id.Equals("1-6")) // virtual keys
                return 1;
            return this.m_maxInstances;
        }
        
        /// <summary>
        /// Returns whichever instance the dictionary enumerates first, which need not be the
        /// oldest; returns null when there are none.
        /// </summary>
        public PluginInstance GetFirstInstance()
        {
            lock (this.m_pluginInstances)
            {
                IEnumerator<PluginInstance> enumerator = this.m_pluginInstances.Values.GetEnumerator();
                if (enumerator.MoveNext())
                    return enumerator.Current;
            }

            return null;
        }

        public byte[] GetDesignData()
        {
            return m_designData;
        }
    }
}
