/*
 * Builds a plugin from the single archive named after its id in the configured plugins folder.
 * Each known zip entry is read into the protected fields of the Plugin base class or into its
 * static caches. Each entry has its own try block, so one unreadable entry only logs a warning and
 * the rest still load. Only a failure to open the archive itself is logged as an error.
 * Translation and icon data go into the shared CTranslate and CIconVector stores at most once per
 * URL. The raw translation bytes are kept so Plugin.RestoreTranslationData can replay them later.
 */
using hs_client_framework;
using ENetClient.Logging;
using ENetClient.Settings;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace ENetClient.Plugins
{
    /// <summary>
    /// All loading happens in the constructor; any field that a missing or broken entry would have
    /// set stays null or 0.
    /// </summary>
    public class HSPPlugin : Plugin
    {
        private static Logger LOG = LoggerFactory.GetLogger("plugin.hsp");

        /// <summary>
        /// Selects the archive folder design_2/ from which the design file and the icon archive are
        /// read.
        /// </summary>
        private const int DESIGN = 2;

        internal HSPPlugin(String url, String id) : base(url, id)
        {
            // A search pattern with a three-character extension also matches longer extensions
            // such as ".hspx", so the EndsWith filter keeps only names that really end in ".hsp".
            String[] paths = Directory.GetFiles(Configuration.GetInstance().GetPluginsPath(), id + "_*.hsp").Where(item => item.EndsWith(".hsp")).ToArray();
            // Zero or several matching archives leave the plugin with only its URL set, and
            // nothing is logged.
            if (paths.Length != 1)
                return;
            String path = paths[0];
            LOG.LogInfo("Loading plug-in data from path: " + path);
            try
            {
                using (ZipFile file = new ZipFile(path))
                {
                    ZipEntry entry = file.GetEntry("interface.xml");
                    if (entry != null)
                    {
                        LOG.LogDebug("Loading plug-in file: " + entry.Name);
                        try
                        {
                            // The entry is first read fully into memory, and the XML reader parses
                            // that copy.
                            XElement xml = XElement.Load(System.Xml.XmlReader.Create(new MemoryStream(CommonUtils.ReadAllBytes(file.GetInputStream(entry)))));
                            // Only the first class element counts: its nsclient attribute names
                            // the main class and its max_instance_count attribute gives the
                            // instance limit.
                            var mainClassNames = from e in xml.Elements("class") select (String)e.Attribute("nsclient");
                            this.m_mainClassName = mainClassNames.FirstOrDefault();
                            var maxInstanceCounts = from e in xml.Elements("class") select (String)e.Attribute("max_instance_count");
                            // A missing attribute gives 0; an unparsable one makes Parse throw, which
                            // also skips the master id below, because all three share one try block.
                            this.m_maxInstances = Int32.Parse(maxInstanceCounts.FirstOrDefault() ?? "0");
                            // The master id lets GetAssembly borrow another plugin's assembly when
                            // this archive has no DLL of its own.
                            var masterIDs = from e in xml.Elements("master") select (String)e.Attribute("id");
                            this.m_masterPluginID = masterIDs.FirstOrDefault();
                        }
                        catch (Exception e)
                        {
                            LOG.LogWarning("Error while extracting '" + entry.Name + "' from: " + path + ", error: " + e);
                        }
                    }

                    entry = file.GetEntry(id + "_client.dll");
                    if (entry != null)
                    {
                        LOG.LogDebug("Loading plug-in file: " + entry.Name);
                        try
                        {
                            // The DLL is loaded straight from its bytes, so no file is extracted
                            // to disk.
                            this.m_assembly = Assembly.Load(CommonUtils.ReadAllBytes(file.GetInputStream(entry)));
                        }
                        catch (Exception e)
                        {
                            LOG.LogWarning("Error while extracting '" + entry.Name + "' from: " + path + ", error: " + e);
                        }
                    }

                    entry = file.GetEntry(id + "_lang.xml");
                    // The static cache is keyed by URL, so a second plugin with the same URL skips
                    // this entry. The bytes are cached only after readTransData succeeds, so after
                    // a failed parse the next plugin with that URL tries again.
                    if (entry != null && !Plugin.m_translations.ContainsKey(this.m_url))
                    {
                        LOG.LogDebug("Loading plug-in file: " + entry.Name);
                        try
                        {
                            var data = CommonUtils.ReadAllBytes(file.GetInputStream(entry));
                            CTranslate.readTransData(new MemoryStream(data));
                            Plugin.m_translations[this.m_url] = data;
                        }
                        catch (Exception e)
                        {
                            LOG.LogWarning("Error while extracting '" + entry.Name + "' from: " + path + ", error: " + e);
                        }
                    }

                    entry = file.GetEntry("config_lang.xml");
                    // Follows the same once-per-URL rule as the block above, using the separate
                    // cache for configuration translations.
                    if (entry != null && !Plugin.m_configTranslations.ContainsKey(this.m_url))
                    {
                        LOG.LogDebug("Loading plug-in file: " + entry.Name);
                        try
                        {
                            var data = CommonUtils.ReadAllBytes(file.GetInputStream(entry));
                            CTranslate.readTransData(new MemoryStream(data));
                            Plugin.m_configTranslations[this.m_url] = data;
                        }
                        catch (Exception e)
                        {
                            LOG.LogWarning("Error while extracting '" + entry.Name + "' from: " + path + ", error: " + e);
                        }
                    }

                    entry = file.GetEntry("version.xml");
                    if (entry != null)
                    {
                        LOG.LogDebug("Loading plug-in file: " + entry.Name);
                        try
                        {
                            XElement xml = XElement.Load(System.Xml.XmlReader.Create(new MemoryStream(CommonUtils.ReadAllBytes(file.GetInputStream(entry)))));
                            // The id and name come from the first header element. If that element
                            // lacks an id child, Value throws, the warning is logged, and both
                            // fields stay null because the id is read first.
                            var headerValues = from e in xml.Elements("header") select e.Element("id").Value;
                            this.m_id = headerValues.FirstOrDefault();
                            headerValues = from e in xml.Elements("header") select e.Element("name").Value;
                            this.m_name = headerValues.FirstOrDefault();
                        }
                        catch (Exception e)
                        {
                            LOG.LogWarning("Error while extracting '" + entry.Name + "' from: " + path + ", error: " + e);
                        }
                    }

                    // The design bytes are kept on this plugin object, unlike the translation and
                    // icon data, which go into shared caches.
                    entry = file.GetEntry("design_" + DESIGN + "/" + id + "_design.xml");
                    if (entry != null)
                    {
                        LOG.LogDebug("Loading plug-in file: " + entry.Name);
                        try
                        {
                            this.m_designData = CommonUtils.ReadAllBytes(file.GetInputStream(entry));
                        }
                        catch (Exception e)
                        {
                            LOG.LogWarning("Error while extracting '" + entry.Name + "' from: " + path + ", error: " + e);
                        }
                    }

                    entry = file.GetEntry("design_" + DESIGN + "/" + id + "_icons.zip");
                    // m_icons records which URLs have already fed their icon archive to
                    // CIconVector, so each URL adds its icons only once.
                    if (entry != null && !Plugin.m_icons.Contains(this.m_url))
                    {
                        LOG.LogDebug("Loading plug-in file: " + entry.Name);
                        try
                        {
                            CIconVector.addArchiv(new MemoryStream(CommonUtils.ReadAllBytes(file.GetInputStream(entry))));
                            Plugin.m_icons.Add(this.m_url);
                        }
                        catch (Exception e)
                        {
                            LOG.LogWarning("Error while extracting '" + entry.Name + "' from: " + path + ", error: " + e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when the archive cannot be opened or read as a zip; any fields set
                // before the failure keep their values.
                LOG.LogError("Loading plug-in data failed, error: " + e);
            }
        }
    }
}
