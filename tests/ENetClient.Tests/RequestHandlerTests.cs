/*
 * Tests which URLs the client's browser request handler answers itself and with what. Load gets
 * the handler from the CefWebBrowser in MainForm and runs OnBeforeResourceLoad and
 * GetResourceHandler through reflection. When a resource handler comes back, Load reads its
 * response. Each test writes a configuration with a ConfigurationFolder and fills the configured
 * folders before asking for URLs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ENetClient.Plugins;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
using Xunit;
using WebBrowser = ENetClient.Visualisation.WebBrowser;

namespace ENetClient.Tests
{
    /// <summary>
    /// Asks the client's request handler for documents as the browser stand-in does (its members
    /// are the browser's own, so reflection stands in for it). Needs an X display (xvfb-run).
    /// </summary>
    public class RequestHandlerTests
    {
        /// <summary>
        /// Finds an instance method by name, public or not, and invokes it. GetMethod throws
        /// AmbiguousMatchException if the name is overloaded, and a missing method ends in a
        /// NullReferenceException.
        /// </summary>
        private static object Call(object target, string method, params object[] arguments)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, arguments);
        }

        /// <summary>
        /// The MIME type and text of the answer, or null when the handler leaves the URL to the network.
        /// </summary>
        private static string[] Load(string url)
        {
            // Called only for its effect before the browser control is looked up. Single throws
            // unless MainForm holds exactly one CefWebBrowser.
            WebBrowser.GetInstance();
            CefWebBrowser browser = MainForm.GetInstance().Controls.OfType<CefWebBrowser>().Single();
            object handler = Call(browser.GetType().GetProperty("Client", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(browser), "GetRequestHandler");
            // CefRequest is built through its non-public constructor that takes the URL.
            CefRequest request = (CefRequest)Activator.CreateInstance(typeof(CefRequest), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { url }, null);
            // Every URL, answered locally or not, must let loading continue.
            Assert.Equal(CefReturnValue.Continue, Call(handler, "OnBeforeResourceLoad", browser.Browser, browser.Browser.GetMainFrame(), request, null));
            object resourceHandler = Call(handler, "GetResourceHandler", browser.Browser, browser.Browser.GetMainFrame(), request);
            if (resourceHandler == null)
            {
                return null;
            }
            CefResponse response = new CefResponse();
            // Read fills the response's MIME type and returns the whole body. The files are
            // written with WriteAllText, so decoding them as UTF-8 restores the text.
            byte[] body = (byte[])Call(resourceHandler, "Read", request, response, null);
            return new[] { response.MimeType, Encoding.UTF8.GetString(body) };
        }

        [Fact]
        public void LocalURLsAreAnsweredFromTheHTMLPathAndVisuclientFromTheDebugPath()
        {
            using (ConfigurationFolder folder = new ConfigurationFolder("<entry key=\"html.path\" value=\"html\" /><entry key=\"html.path.debug\" value=\"debug\" />"
                + "<entry key=\"https.enabled\" value=\"false\" /><entry key=\"browser.cookie.path\" value=\"cookies\" /><entry key=\"browser.cache.path\" value=\"cache\" />"))
            {
                // Each file contains its own relative path, so the answer's text shows which file
                // served the request.
                foreach (string file in new[] { "html/index.html", "html/sub/index.html", "html/style.css", "html/visuclient/only.js", "debug/index.html", "debug/app.js" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder.Path, file)));
                    File.WriteAllText(Path.Combine(folder.Path, file), file);
                }

                Assert.Equal(new[] { "text/html", "html/index.html" }, Load("http://127.0.0.1"));
                // The port, query and fragment do not affect the lookup: /sub/ is served from
                // sub/index.html.
                Assert.Equal(new[] { "text/html", "html/sub/index.html" }, Load("http://127.0.0.1:8080/sub/?a=1#b"));
                Assert.Equal(new[] { "text/css", "html/style.css" }, Load("http://127.0.0.1/style.css"));
                // Under /visuclient/ the debug path is tried first.
                Assert.Equal(new[] { "text/html", "debug/index.html" }, Load("http://127.0.0.1/visuclient/"));
                Assert.Equal(new[] { "application/javascript", "debug/app.js" }, Load("http://127.0.0.1/visuclient/app.js"));
                // Not in the debug path: the HTML path still answers.
                Assert.Equal(new[] { "application/javascript", "html/visuclient/only.js" }, Load("http://127.0.0.1/visuclient/only.js"));
                // A file that exists in neither path yields no resource handler.
                Assert.Null(Load("http://127.0.0.1/missing.html"));
                // Neither this machine's address nor the box's: left to the network.
                Assert.Null(Load("http://localhost/style.css"));
            }
        }

        [Fact]
        public void APluginURLIsAnsweredWithItsTemplateFilledIn()
        {
            using (ConfigurationFolder folder = new ConfigurationFolder("<entry key=\"plugins.path\" value=\"plugins\" /><entry key=\"https.enabled\" value=\"false\" />"))
            {
                Directory.CreateDirectory(Path.Combine(folder.Path, "plugins/templates"));
                // The template holds one placeholder for each plug-in property checked below.
                File.WriteAllText(Path.Combine(folder.Path, "plugins/templates/index.html"), "{plugin.id}|{plugin.name}|{plugin.maxInstances}|{plugin.hasBuiltInConfiguration}|{plugin.parameterInfo}");
                // Initialize registers the hardcoded plug-ins, among them the browser plug-in.
                PluginManager.Initialize();

                // The browser plug-in is filled in as id hc-browser, name Browser, 0 instances, no
                // built-in configuration and null parameter info.
                Assert.Equal(new[] { "text/html", "hc-browser|Browser|0|false|null" }, Load("http://127.0.0.1/hc/browserPlugin/"));
            }
        }
    }
}
