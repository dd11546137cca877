/*
 * Checks the process-wide Configuration against a real config.xml. Each test runs inside a
 * ConfigurationFolder, changes values through setters, Reset or an import, then builds a fresh
 * Configuration from the file and asserts what it reads. A value therefore passes only if it was
 * written through to config.xml, not merely held in memory. Because the folder swaps the singleton
 * by reflection, a private field name ties these tests to Configuration's internals.
 */
using System;
using System.IO;
using System.Reflection;
using ENetClient.Settings;
using Xunit;

// Configuration is one per process and reads config.xml from the current directory: tests that
// change either must not run beside tests that read them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ENetClient.Tests
{
    /// <summary>
    /// A new folder with a config.xml of the given entries, the current directory while it lives,
    /// and the process's Configuration loaded from it; Dispose brings back the directory and the
    /// Configuration before it.
    /// </summary>
    public sealed class ConfigurationFolder : IDisposable
    {
        /// <summary>
        /// Reads the private static field that holds the singleton; if that field were renamed,
        /// GetField would give null and every ConfigurationFolder would fail as soon as
        /// m_oldInstance is initialized.
        /// </summary>
        private static readonly FieldInfo INSTANCE = typeof(Configuration).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Field initializers run before the constructor body, so the directory and instance saved
        /// here are those from before this folder took over.
        /// </summary>
        private readonly string m_oldDirectory = Directory.GetCurrentDirectory();
        private readonly object m_oldInstance = INSTANCE.GetValue(null);
        public readonly string Path = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName())).FullName;

        public ConfigurationFolder(string entries)
        {
            File.WriteAllText(System.IO.Path.Combine(Path, Configuration.CONFIG_XML_FILE_NAME), "<config>" + entries + "</config>");
            Directory.SetCurrentDirectory(Path);
            // Comes after SetCurrentDirectory so that the new Configuration finds this folder's
            // config.xml.
            Reload();
        }

        /// <summary>
        /// Loads config.xml again, as a new start of the client does.
        /// </summary>
        public Configuration Reload()
        {
            // The true argument allows the non-public constructor; the first test asserts that the
            // result is then what GetInstance returns, so each Reload replaces the singleton.
            return (Configuration)Activator.CreateInstance(typeof(Configuration), true);
        }

        public void Dispose()
        {
            // The old directory is restored before Path is deleted, because Windows refuses to
            // delete a folder that is a process's current directory.
            Directory.SetCurrentDirectory(m_oldDirectory);
            INSTANCE.SetValue(null, m_oldInstance);
            Directory.Delete(Path, true);
        }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void ValuesSurviveAReloadOfConfigXml()
        {
            using (ConfigurationFolder folder = new ConfigurationFolder("<entry key=\"navigation.enabled\" value=\"True\" />"))
            {
                Configuration configuration = Configuration.GetInstance();
                configuration.SetENetBoxIP("127.0.0.1");
                configuration.SetCanClose(false);
                // Null replaces the True written in config.xml, and after the reload
                // IsNavigationPanelEnabled gives -1 for it.
                configuration.SetNavigationPanelEnabled(null);

                configuration = folder.Reload();
                Assert.Same(configuration, Configuration.GetInstance());
                Assert.Equal("127.0.0.1", configuration.GetENetBoxIP());
                Assert.False(configuration.CanClose());
                Assert.Equal(-1, configuration.IsNavigationPanelEnabled());
            }
        }

        [Fact]
        public void ResetKeepsOnlyItsProtectedKeys()
        {
            using (ConfigurationFolder folder = new ConfigurationFolder("<entry key=\"min.webgui.version\" value=\"1.2.3\" />"
                + "<entry key=\"html.path.debug\" value=\"debug\" /><entry key=\"https.enabled\" value=\"false\" /><entry key=\"ip.enetbox\" value=\"127.0.0.1\" />"))
            {
                // Of the four entries, ip.enetbox is dropped, while min.webgui.version,
                // html.path.debug and https.enabled survive both the reset and the reload.
                Configuration.GetInstance().Reset();

                Configuration configuration = folder.Reload();
                Assert.Null(configuration.GetENetBoxIP());
                Assert.Equal("1.2.3", configuration.GetMinWebGUIVersion());
                Assert.Equal("debug", configuration.GetHTMLDebugPath());
                Assert.False(configuration.IsHTTPSEnabled());
            }
        }

        [Fact]
        public void ImportOfAnExportBringsBackExactlyTheExportedValues()
        {
            using (ConfigurationFolder folder = new ConfigurationFolder("<entry key=\"ip.enetbox\" value=\"127.0.0.1\" /><entry key=\"can.close\" value=\"False\" />"))
            {
                Configuration configuration = Configuration.GetInstance();
                string json = configuration.ExportToJSONString();
                configuration.SetENetBoxIP("127.0.0.2");
                configuration.SetKeyboardEnabled(true);

                configuration.ImportFromJSONString(json);
                configuration = folder.Reload();
                Assert.Equal("127.0.0.1", configuration.GetENetBoxIP());
                Assert.False(configuration.CanClose());
                // The keyboard key was in neither config.xml nor the export, yet the import undoes
                // the value set after the export, so an import does not keep values absent from
                // the export.
                Assert.False(configuration.IsKeyboardEnabled());
                Assert.Equal(json, configuration.ExportToJSONString());
            }
        }
    }
}
