/*
 * Keeps client settings as a flat XML document of entry elements with key and value attributes,
 * held by one lazily created instance. Getters read a string through GetValue and parse it with
 * TryParse, so a missing or unparsable value falls back to a default. Setters go through SetValue,
 * which changes the in-memory XML and then saves it. The document comes from config.xml in the
 * working directory if that loads, otherwise from the application data folder. m_fallBack records
 * which file was used, and saves go only to that same file and only if it already exists.
 */
using ENetClient.Environment;
using ENetClient.Environment.Utils;
using ENetClient.Logging;
using ENetClient.Plugins;
using ENetClient.Visualisation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace ENetClient.Settings
{
    public class Configuration : AbstractWebGUIInterface
    {
        private static Logger LOG = LoggerFactory.GetLogger("configuration");

        /// <summary>
        /// Its UTF-8 bytes serve as the DPAPI entropy for the encrypted auto-login password.
        /// </summary>
        private const string STRING_SECURE_CONTAINER_NAME = "ENetClientContainer";
        public const string CONFIG_XML_FILE_NAME = "config.xml";
        private const string DATA_PATH_SUFFIX = @"\Gira\SELSATIA eNet Client\";
        private const string HTML_PATH = "html";
        private const string PLUGINS_PATH = "plugins";
        private const string LOG_PATH_SUFFIX = "logs";
        private const string CACHE_PATH_SUFFIX = "cache";
        private const string COOKIES_PATH_SUFFIX = "cookies";
        private const string CONFIG_ELEMENT_NAME = "config";
        private const string ENTRY_ELEMENT_NAME = "entry";
        private const string KEY_ATTRIBUTE_NAME = "key";
        private const string VALUE_ATTRIBUTE_NAME = "value";
        private const long DEFAULT_LOG_MAX_MEMORY = 10 * 1024; // kB
        private const string DEFAULT_UPDATE_URL = "http://www.selsatia.de/data2"; // deprecated
        private const string DEFAULT_MIN_WEBGUI_VERSION = // compatible with initial version of ENetClient
            "0.7.1";
        
        private static Configuration m_instance = null;
        /// <summary>
        /// Relies on the constructor storing itself in m_instance, which is why the new object is
        /// not assigned here.
        /// </summary>
        public static Configuration GetInstance()
        {
            if (m_instance == null)
                new Configuration();
            return m_instance;
        }

        /// <summary>
        /// Root config element; Reset and ImportFromJSONString replace it as a whole.
        /// </summary>
        private XElement m_xml;
        /// <summary>
        /// True when the working-directory file was loaded; it decides where SetValue saves and
        /// which path GetConfigurationFilePath reports.
        /// </summary>
        private bool m_fallBack;

        private Configuration()
        {
            m_instance = this;
            // try via the app folder (in case of an installation this is a read only location)
            try
            {
                // The file name is relative, so it resolves against the current working directory.
                m_xml = XElement.Load(CONFIG_XML_FILE_NAME);
                m_fallBack = true;
            }
            // fallback to APPDATA folder (in case of an installation this is the regular folder)
            catch (Exception)
            {
                try
                {
                    // GetDataPath ends with a separator, so the file name is appended directly.
                    m_xml = XElement.Load(GetDataPath() + CONFIG_XML_FILE_NAME);
                }
                catch (Exception)
                {
                    LOG.LogInfo("Generating a new configuration file");
                    // Reset reads the kept keys from an empty root and builds a new one; nothing is
                    // saved yet because SetValue only writes when a file already exists, so a
                    // missing file is never created here.
                    m_xml = new XElement(CONFIG_ELEMENT_NAME);
                    Reset();
                }
            }
        }

        public string GetDataPath()
        {
            // This is the roaming application data folder followed by DATA_PATH_SUFFIX, which ends
            // with a backslash. The log, cache and cookie getters therefore append their folder
            // names directly.
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + DATA_PATH_SUFFIX;
        }

        public string GetBackupDataPath()
        {
            // Unlike GetDataPath, this returns the bare application data folder, with no suffix
            // and no trailing separator.
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        }

        private string GetValue(string key)
        {
            // Returns the value of the first entry whose key matches exactly, using an ordinal,
            // case-sensitive comparison. Returns null when no entry matches or the matching entry
            // has no value attribute.
            return (from e in this.m_xml.Elements(ENTRY_ELEMENT_NAME)
                    where ((string)e.Attribute(KEY_ATTRIBUTE_NAME)).Equals(key)
                    select (string)e.Attribute(VALUE_ATTRIBUTE_NAME))
                    .FirstOrDefault();
        }

        private void SetValue(string key, string value)
        {
            // The query is lazy, so each First or Count below runs it again over the current XML.
            IEnumerable<XAttribute> valueAttributes =
                from e in this.m_xml.Elements(ENTRY_ELEMENT_NAME)
                where ((string)e.Attribute(KEY_ATTRIBUTE_NAME)).Equals(key)
                select e.Attribute(VALUE_ATTRIBUTE_NAME);

            // A null value deletes the first matching entry; when there is none, First throws and
            // the method returns without saving.
            if (value == null)
            {
                try
                {
                    valueAttributes.First().Parent.Remove();
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
            else
            {
                try
                {
                    valueAttributes.Count(); // force exception if element does not exist
                    // With no match, First throws InvalidOperationException and the catch appends
                    // the entry. A matching entry without a value attribute yields null here, so a
                    // new entry is appended after it.
                    XAttribute valueAttribute = valueAttributes.First();
                    if (valueAttribute != null)
                    {
                        // Returning here also skips the save at the end of the method.
                        if (value.Equals(valueAttribute.Value)) // no change
                            return;
                        else
                            valueAttributes.First().SetValue(value);
                    }
                    else
                        m_xml.Add(new XElement(ENTRY_ELEMENT_NAME, new XAttribute(KEY_ATTRIBUTE_NAME, key), new XAttribute(VALUE_ATTRIBUTE_NAME, value)));
                }
                catch (InvalidOperationException)
                {
                    m_xml.Add(new XElement(ENTRY_ELEMENT_NAME, new XAttribute(KEY_ATTRIBUTE_NAME, key), new XAttribute(VALUE_ATTRIBUTE_NAME, value)));
                }
            }
            // Saves only to the file that was loaded, and only while it still exists, so a
            // configuration built in memory is never written to a new file; the other location is
            // never written.
            if (m_fallBack)
            {
                if (File.Exists(CONFIG_XML_FILE_NAME))
                {
                    m_xml.Save(CONFIG_XML_FILE_NAME);
                    FileBasedWriteFilter.Commit(CONFIG_XML_FILE_NAME);
                }
            }
            else if (File.Exists(GetDataPath() + CONFIG_XML_FILE_NAME))
                m_xml.Save(GetDataPath() + CONFIG_XML_FILE_NAME);
        }

        public string GetConfigurationFilePath()
        {
            // Names the same file that SetValue writes to.
            return m_fallBack ? CONFIG_XML_FILE_NAME : GetDataPath() + CONFIG_XML_FILE_NAME; 
        }

        public string GetLogPath()
        {
            // An entry for log.path replaces the whole path; without one, the logs folder under
            // GetDataPath is used.
            String path = GetValue("log.path");
            return path == null ? GetDataPath() + LOG_PATH_SUFFIX : path;
        }

        public long GetLogMaxMemory()
        {
            long result;
            // An entry of "2048" gives 2048, while "abc" or no entry gives 10240.
            return long.TryParse(GetValue("log.max.memory"), out result) ? result : DEFAULT_LOG_MAX_MEMORY;
        }

        public string GetHTMLPath()
        {
            String path = GetValue("html.path");
            return path == null ? HTML_PATH : path;
        }

        public string GetPluginsPath()
        {
            String path = GetValue("plugins.path");
            // The default is relative, so a caller such as HSPPlugin's Directory.GetFiles resolves
            // it against the working directory.
            return path == null ? PLUGINS_PATH : path;
        }

        public string GetHTMLDebugPath()
        {
            return GetValue("html.path.debug");
        }

        public bool IsHTMLDebugPathOverrideEnabled()
        {
            bool result;
            // bool.TryParse accepts "true" or "false" in any letter case; anything else yields the
            // default, which is false here.
            return bool.TryParse(GetValue("html.path.debug.override"), out result) ? result : false;
        }

        public bool IsResetOnErrorsEnabled()
        {
            bool result;
            // A missing or unparsable value gives true.
            return bool.TryParse(GetValue("reset.on.errors"), out result) ? result : true;
        }

        public bool AreDebugKeysEnabled()
        {
            bool result;
            return bool.TryParse(GetValue("debug.keys.enabled"), out result) ? result : false;
        }

        public String GetENetBoxIP()
        {
            return GetValue("ip.enetbox");
        }

        public void SetENetBoxIP(string ipAddress)
        {
            SetValue("ip.enetbox", ipAddress);
        }

        public String GetENetBoxSerialNumber()
        {
            return GetValue("sn.enetbox");
        }

        public void SetENetBoxSerialNumber(String serialNumber)
        {
            SetValue("sn.enetbox", serialNumber);
        }

        public int GetDiscoveryTimeout()
        {
            int result;
            return int.TryParse(GetValue("discovery.timeout"), out result) ? result : 30; // by default discovery is done for 30 seconds
        }

        public bool IsHTTPSEnabled()
        {
            bool result;
            // by default https is enabled
            return bool.TryParse(GetValue("https.enabled"), out result) ? result : true;
        }

        public bool IsAutoConfigureEnabled()
        {
            bool result;
            // by default auto configure is enabled
            return bool.TryParse(GetValue("auto.configure"), out result) ? result : true;
        }

        public string GetBrowserCachePath()
        {
            String path = GetValue("browser.cache.path");
            return path == null ? GetDataPath() + CACHE_PATH_SUFFIX : path;
        }

        public string GetBrowserCookiePath()
        {
            String path = GetValue("browser.cookie.path");
            return path == null ? GetDataPath() + COOKIES_PATH_SUFFIX : path;
        }

        public bool CanClose()
        {
            bool result;
            return bool.TryParse(GetValue("can.close"), out result) ? result : true;
        }

        public void SetCanClose(bool canClose)
        {
            // Writes bool.TrueString or bool.FalseString, which the getter's TryParse reads back.
            SetValue("can.close", canClose ? bool.TrueString : bool.FalseString);
        }

        public bool CanMonitor()
        {
            bool result;
            return bool.TryParse(GetValue("can.monitor"), out result) ? result : false;
        }

        public void SetCanMonitor(bool canMonitor)
        {
            SetValue("can.monitor", canMonitor ? bool.TrueString : bool.FalseString);
        }

        public bool CanAutoBoot()
        {
            bool result;
            return bool.TryParse(GetValue("can.autoboot"), out result) ? result : false;
        }

        public void SetCanAutoBoot(bool canAutoBoot)
        {
            SetValue("can.autoboot", canAutoBoot ? bool.TrueString : bool.FalseString);
        }

        public bool CanEnableFBWF()
        {
            bool result;
            return bool.TryParse(GetValue("can.enable.fbwf"), out result) ? result : true;
        }

        public void SetCanEnableFBWF(bool canEnableFBWF)
        {
            SetValue("can.enable.fbwf", canEnableFBWF ? bool.TrueString : bool.FalseString);
        }

        public bool CanRestartAfterApplyingAutoBoot()
        {
            bool result;
            return bool.TryParse(GetValue("can.restart.after.applying.autoboot"), out result) ? result : true;
        }

        public void SetRestartAfterApplyingAutoBoot(bool canRestart)
        {
            // True removes the entry instead of storing "True", so the getter falls back to its
            // default of true; only false is ever stored.
            SetValue("can.restart.after.applying.autoboot", canRestart ? null : bool.FalseString);
        }

        public bool CanConfigureNetwork()
        {
            bool result;
            return bool.TryParse(GetValue("can.configure.network"), out result) ? result : false;
        }

        public void SetCanConfigureNetwork(bool canConfigureNetwork)
        {
            SetValue("can.configure.network", canConfigureNetwork ? bool.TrueString : bool.FalseString);
        }

        public bool CanAccessFiles()
        {
            bool result;
            return bool.TryParse(GetValue("can.access.files"), out result) ? result : false;
        }

        public void SetCanAccessFiles(bool canAccessFiles)
        {
            SetValue("can.access.files", canAccessFiles ? bool.TrueString : bool.FalseString);
        }

        public bool IsKeyboardEnabled()
        {
            bool result;
            return bool.TryParse(GetValue("keyboard.enabled"), out result) ? result : false;
        }

        public void SetKeyboardEnabled(bool keyboradEnabled)
        {
            SetValue("keyboard.enabled", keyboradEnabled ? bool.TrueString : bool.FalseString);
        }

        public bool IsMousePointerEnabled()
        {
            bool result;
            return bool.TryParse(GetValue("show.mousepointer"), out result) ? result : true;
        }

        public void SetMousePointerEnabled(bool mousePointerEnabled)
        {
            SetValue("show.mousepointer", mousePointerEnabled ? bool.TrueString : bool.FalseString);
        }

        public bool IsFullScreenEnabled()
        {
            bool result;
            return bool.TryParse(GetValue("show.fullscreen"), out result) ? result : false;
        }

        public void SetFullScreenEnabled(bool fullScreenEnabled)
        {
            SetValue("show.fullscreen", fullScreenEnabled ? bool.TrueString : bool.FalseString);
        }

        public bool CanResize()
        {
            bool result;
            return bool.TryParse(GetValue("can.resize"), out result) ? result : false;
        }

        public int IsNavigationPanelEnabled()
        {
            bool result;
            // Tri-state result: 1 or 0 for a stored flag, -1 when the entry is missing or
            // unparsable.
            if (bool.TryParse(GetValue("navigation.enabled"), out result))
                return result ? 1 : 0;
            return -1; // refer to default
        }

        public void SetNavigationPanelEnabled(bool? navigationPanelEnabled)
        {
            // Null removes the entry, which makes IsNavigationPanelEnabled return -1.
            SetValue("navigation.enabled", navigationPanelEnabled == null ? null : ((bool)navigationPanelEnabled ?
                bool.TrueString : bool.FalseString));
        }
        
        public string GetLanguage()
        {
            String language = GetValue("language");
            // Without an entry, the current UI culture's IETF tag is used, for example "de-DE".
            return language == null ? CultureInfo.CurrentUICulture.IetfLanguageTag : language;
        }

        public void SetLanguage(String language)
        {
            // The value is persisted before PluginManager.SetLanguage receives it; a null argument
            // removes the entry and is still passed on.
            SetValue("language", language);
            PluginManager.SetLanguage(language);
        }
        
        public uint GetUpdateInterval()
        {
            uint result;
            // A missing or unparsable value gives 24; text for a negative number fails uint
            // parsing and also gives 24.
            return uint.TryParse(GetValue("update.interval"), out result) ? result : 24;
        }

        public string GetUpdateURL() // deprecated
        {
            String result = GetValue("update.url");
            return result == null ? DEFAULT_UPDATE_URL : result;
        }

        public string GetUpdateVersion()
        {
            return GetValue("update.version");
        }

        public bool CanLogInfo()
        {
            bool result;
            return bool.TryParse(GetValue("log.info"), out result) ? result : false;
        }

        public bool CanLogDebug()
        {
            bool result;
            return bool.TryParse(GetValue("log.debug"), out result) ? result : false;
        }

        public bool CanLogWarning()
        {
            bool result;
            return bool.TryParse(GetValue("log.warning"), out result) ? result : true;
        }

        public bool CanLogError()
        {
            bool result;
            return bool.TryParse(GetValue("log.error"), out result) ? result : true;
        }

        public void SetUpdateVersion(String version)
        {
            SetValue("update.version", version);
        }

        public string GetUpdateStep()
        {
            return GetValue("update.step");
        }

        public void SetUpdateStep(String step)
        {
            SetValue("update.step", step);
        }

        public string GetMinWebGUIVersion()
        {
            String result = GetValue("min.webgui.version");
            return result == null ? DEFAULT_MIN_WEBGUI_VERSION : result;
        }

        public uint GetMaxCPU100ClientTime()
        {
            uint result;
            if (uint.TryParse(GetValue("max.cpu100.client.time"), out result))
                return result < 3600 ? result : 3600; // max 60 min
            return 300; // by default 5 min
        }

        public uint GetMaxCPU100Time()
        {
            uint result;
            if (uint.TryParse(GetValue("max.cpu100.time"), out result))
                return result < 3600 ? result : 3600; // max 60 min
            // Uses the same cap as GetMaxCPU100ClientTime, but the default here is 360 instead of
            // 300.
            return 360;
        }

        public ulong GetMaxMemory()
        {
            ulong result;
            // The stored value is in megabytes and is returned in bytes: "64" gives 67108864, and
            // the 50 MB default gives 52428800.
            return ulong.TryParse(GetValue("max.memory"), out result) ? result * 1024 * 1024 : 50 * 1024 * 1024;
        }

        public int GetLogoutTimeout()
        {
            int result;
            // Unlike the CPU limits, this value is not capped.
            return int.TryParse(GetValue("logout.timeout"), out result) ? result : 300; // by default logout timeout is 5 min
        }

        public string GetAutoLoginName()
        {
            return GetValue("auto.login.name");
        }

        public string GetAutoLoginPassword()
        {
            // A plain-text password entry takes precedence over the encrypted one.
            var pw = GetValue("auto.login.password");
            if (pw != null)
                return pw;
            var encpw = GetValue("auto.login.password.crypted");
            if (encpw == null)
                return encpw;

            try
            {
                // Reverses SetAutoLoginData: Base64 decoding, then DPAPI unprotection in machine
                // scope with STRING_SECURE_CONTAINER_NAME as entropy, then UTF-8 decoding.
                return Encoding.UTF8.GetString((ProtectedData.Unprotect
                    (Convert.FromBase64String(encpw), Encoding.UTF8.GetBytes(STRING_SECURE_CONTAINER_NAME), DataProtectionScope.LocalMachine)));
            }
            catch (Exception e)
            {
                // Bad Base64 or a failed decryption clears all three auto-login entries, so later
                // calls return null without trying again.
                LOG.LogError("Can't decrypt auto login password, error: " + e);
                SetAutoLoginData(null, null);
            }
            return null;
        }

        public void SetAutoLoginData(String name, String password)
        {
            // A null name or a null password clears the name and both password entries.
            if (password == null || name == null)
            {
                SetValue("auto.login.name", null);
                SetValue("auto.login.password", null);
                SetValue("auto.login.password.crypted", null);
                return;
            }

            // The name is stored before encryption is attempted; if encryption then fails, the
            // recursive call removes it again.
            SetValue("auto.login.name", name);
            try
            {
                // Encrypts with the same entropy and scope that GetAutoLoginPassword uses to
                // decrypt, then stores the result as Base64.
                password = Convert.ToBase64String(ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(STRING_SECURE_CONTAINER_NAME), DataProtectionScope.LocalMachine));
            }
            catch (Exception e)
            {
                LOG.LogError("Can't encrypt auto login password: " + e);
                SetAutoLoginData(null, null);
                return;
            }
            SetValue("auto.login.password.crypted", password);
        }

        public string GetSuppressedVersionCheck()
        {
            return GetValue("suppressed.version.check");
        }

        public void SetSuppressedVersionCheck(String version)
        {
            SetValue("suppressed.version.check", version);
        }

        public void Reset()
        {
            // Only the six values read here survive a reset; every other entry is dropped.
            String minWebGUIVersion = GetValue("min.webgui.version"); // this entry is not allowed to reset
            String debugKeys = GetValue("debug.keys.enabled"); // this entry is not allowed to reset
            String updateURL = GetValue("update.url"); // deprecated
            String htmlDebugPath = GetValue("html.path.debug");
            String htmlPathOverride = GetValue("html.path.debug.override");
            String enableHTTPS = GetValue("https.enabled");
            // The new root reaches disk only through SetValue. A kept value of null removes
            // nothing and returns before saving, so if all six are null the file keeps its old
            // content until the next save.
            m_xml = new XElement(CONFIG_ELEMENT_NAME);

            SetValue("min.webgui.version", minWebGUIVersion); // this entry is not allowed to reset
            SetValue("debug.keys.enabled", debugKeys); // this entry is not allowed to reset
            SetValue("update.url", updateURL); // deprecated
            SetValue("html.path.debug", htmlDebugPath);
            SetValue("html.path.debug.override", htmlPathOverride);
            SetValue("https.enabled", enableHTTPS);
        }

        public string ExportToJSONString()
        {
            IDictionary<String, String> dict = new Dictionary<String, String>();
            // A key that occurs more than once ends up with the value of its last entry.
            foreach (XElement item in m_xml.Elements(ENTRY_ELEMENT_NAME))
            {
                String key = item.Attribute(KEY_ATTRIBUTE_NAME).Value;
                String value = item.Attribute(VALUE_ATTRIBUTE_NAME).Value;
                dict[key] = value;
            }
            // fastJSON serializes the dictionary as a flat JSON object of string values.
            return fastJSON.JSON.Instance.ToJSON(dict);
        }

        public void ImportFromJSONString(String data)
        {
            IDictionary<String, Object> dict = (IDictionary<String, Object>)fastJSON.JSON.Instance.Parse(data);
            // The document is replaced first, so keys missing from the imported JSON object are
            // dropped.
            m_xml = new XElement(CONFIG_ELEMENT_NAME);
            foreach (KeyValuePair<String, Object> item in dict)
                this.SetValue(item.Key, item.Value.ToString());
        }
    }
}
