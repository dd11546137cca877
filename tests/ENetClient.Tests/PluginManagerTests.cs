/*
 * Tests plug-in registration, the numbering of mappings and archive levels, and the order in which
 * value updates reach the page. The registration test writes an extra package into the configured
 * plug-ins path and runs PluginManager.Initialize. It then reads the plug-ins back through the
 * URLs of JsPluginManager and the lookups of PluginManager, and it checks that lines from the
 * framework's CLog arrive in the client's logger. The update test redirects Console.Out and polls
 * it for the scripts that setENetValue produces.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ENetClient.Logging;
using ENetClient.Plugins;
using ENetClient.Settings;
using ENetClient.Visualisation;
using hs_client_framework;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ENetClient.Tests
{
    // Initialize sets the translation language, which the translation test sets and reads.
    [Collection("Translations")]
    public class PluginManagerTests
    {
        /// <summary>
        /// The plug-ins path of the test output holds the built package of plug-in 1-6; the test adds
        /// a package whose plug-in borrows the assembly of its master 1-6.
        /// </summary>
        [Fact]
        public void RegistersTheHardcodedPluginsAndEachPackageOfThePluginsPath()
        {
            // The package name carries the id 7-7 and the version 1.0.
            string package = Path.Combine(Configuration.GetInstance().GetPluginsPath(), "7-7_1.0.hsp");
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(package)))
            {
                // interface.xml names the main class, allows 3 instances and names 1-6 as master.
                // version.xml gives the id and a name that is a translation key. The language file
                // translates that key to "Seven".
                foreach (string[] entry in new string[][] {
                    new string[] { "interface.xml", "<interface><class nsclient=\"hs_client_quad_vWS.CQuadVWS\" max_instance_count=\"3\" /><master id=\"1-6\" /></interface>" },
                    new string[] { "version.xml", "<version><header><id>7-7</id><name>#7-7.Name</name></header></version>" },
                    new string[] { "7-7_lang.xml", "<translations><language code=\"en\"><text id=\"7-7.Name\">Seven</text></language></translations>" } })
                {
                    zip.PutNextEntry(new ZipEntry(entry[0]));
                    byte[] data = Encoding.UTF8.GetBytes(entry[1]);
                    zip.Write(data, 0, data.Length);
                }
            }
            try
            {
                PluginManager.Initialize();
            }
            finally
            {
                // The package is deleted even if Initialize throws, so the plug-ins path again
                // holds only the built package.
                File.Delete(package);
            }

            // A manager with a null browser is used only to list URLs. The hardcoded plug-ins live
            // under /hc/ and the packages under /hsp/<id>/. The list is sorted so the comparison
            // does not depend on registration order.
            string[] urls = new ENetClient.Visualisation.JsPluginManager(null).getPluginURLs();
            System.Array.Sort(urls);
            Assert.Equal(new string[] { "http://127.0.0.1/hc/browserPlugin", "http://127.0.0.1/hc/microMaticPlugin", "http://127.0.0.1/hsp/1-6/", "http://127.0.0.1/hsp/7-7/" }, urls);
            Plugin quad = PluginManager.GetPluginByID("1-6");
            // GetPlugins is keyed by URL and holds the same Plugin object that the id lookup
            // returns.
            Assert.Same(quad, PluginManager.GetPlugins()["http://127.0.0.1/hsp/1-6/"]);
            Assert.Equal("TKS-Communicator", quad.GetName());
            Assert.Equal("hs_client_quad_vWS.CQuadVWS", quad.GetMainClassName());
            Assert.Equal("1-6_client", quad.GetAssembly().GetName().Name);
            // 1-6 allows 1 instance, from its built package. 7-7 allows 3, from the interface.xml
            // above.
            Assert.Equal(1, quad.GetMaxInstances());
            Assert.Contains("<popup_config>", Encoding.UTF8.GetString(quad.GetDesignData()));
            // The key resolves through 1-6's own language file, which Initialize has loaded.
            Assert.Equal("OK", CTranslate.translate("#1-6.Ok"));
            Assert.Null(quad.GetFirstInstance());

            Plugin seven = PluginManager.GetPluginByID("7-7");
            Assert.Equal("Seven", seven.GetName());
            Assert.Equal(3, seven.GetMaxInstances());
            // 7-7 ships no assembly of its own, so it receives the very assembly of its master
            // 1-6.
            Assert.Same(quad.GetAssembly(), seven.GetAssembly());

            // The framework's log lines go into the client's log.
            LoggerTests.Lines lines = new LoggerTests.Lines();
            LoggerFactory.GetLogger("plugin.framework").AddMessageConsumer(lines);
            // An error with code 6 and tag TAG from the framework comes out of plugin.framework as
            // "[6|TAG] framework line", with the error level padded inside its brackets.
            CLog.logError(6, "TAG", "framework line", null);
            Assert.EndsWith("[  error  ][base.plugin.framework] [6|TAG] framework line", Assert.Single(lines));
        }

        [Fact]
        public void MappingsKeepTheirNumbersAndArchiveLevelsBelongToTheirMapping()
        {
            // GetKObject gives the same number for a name each time and a different number for
            // another name.
            int value = PluginManager.GetKObject("mapping-a");
            Assert.Equal(value, PluginManager.GetKObject("mapping-a"));
            Assert.NotEqual(value, PluginManager.GetKObject("mapping-b"));

            // GetArchive(name) gives the archive at level 0. GetArchive(id, level) moves to
            // another level of the same mapping: from week, level 1 leads back to day and level 0
            // back to hour.
            int hour = PluginManager.GetArchive("archive-a");
            int day = PluginManager.GetArchive(hour, 1);
            int week = PluginManager.GetArchive(day, 2);
            Assert.Equal(hour, PluginManager.GetArchive("archive-a"));
            Assert.Equal(day, PluginManager.GetArchive(week, 1));
            Assert.Equal(hour, PluginManager.GetArchive(week, 0));
            // Level 1 of archive-b differs from level 1 of archive-a.
            Assert.NotEqual(day, PluginManager.GetArchive(PluginManager.GetArchive("archive-b"), 1));
        }

        [Fact]
        public void ValueUpdatesReachThePageInTheOrderTheyWereMade()
        {
            // setENetValue needs a real browser, so a CefWebBrowser supplies it.
            JsPluginManager manager = new JsPluginManager(new Xilium.CefGlue.WindowsForms.CefWebBrowser().Browser);
            // One guarded onENetValueSet call per value, 0 to 99, in that order.
            string[] expected = Enumerable.Range(0, 100).Select(i => "if (typeof pluginManager.onENetValueSet !== 'undefined') { pluginManager.onENetValueSet(\"mapping\", " + i + "); }").ToArray();
            TextWriter output = Console.Out;
            StringWriter scripts = new StringWriter();
            Console.SetOut(scripts);
            string[] lines = null;
            try
            {
                for (int i = 0; i < expected.Length; i++)
                    manager.setENetValue("mapping", i);
                // The scripts are polled every 100 ms, up to 100 times or about 10 seconds, until
                // all 100 lines are in.
                for (int wait = 0; wait < 100 && (lines == null || lines.Length < expected.Length); wait++)
                {
                    Thread.Sleep(100);
                    // The console writer locks itself while a script is written.
                    lock (Console.Out)
                        lines = scripts.ToString().Split('\n').Where(line => line.Contains("onENetValueSet")).Select(line => line.TrimEnd('\r')).ToArray();
                }
            }
            finally
            {
                // The console writer is restored in finally, so other tests write to the real
                // console again.
                Console.SetOut(output);
            }
            // Exact equality of the arrays checks the count, the values and their order.
            Assert.Equal(expected, lines);
        }
    }
}
