using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ENetClient.Tests
{
    /// <summary>
    /// The page bridge as the program joins it: a page call (typed on the client's standard input) goes from the
    /// renderer (App) as a process message to WebBrowser.Client, reaches JsC9c, and its result comes back on the
    /// renderer pipe and out on standard output. Needs an X display (xvfb-run).
    /// </summary>
    public class BridgeTests
    {
        /// <summary>
        /// Starts the client in a new folder with these config entries and its data path under the folder; calls
        /// gets a function that types a page call (none for null) and reads the next output line. Gives the folder.
        /// With netns, the client runs in that network namespace.
        /// </summary>
        internal static string StartClient(string folderName, string configEntries, Action<Func<string, string>> calls, string netns = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), folderName);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "config.xml"), "<config><entry key=\"log.path\" value=\"logs\" />" + configEntries + "</config>");
            string mono = "mono \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ENetClient.exe") + "\"";
            ProcessStartInfo start = new ProcessStartInfo(netns == null ? "mono" : "ip", netns == null ? mono.Substring(5) : "netns exec " + netns + " " + mono)
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(folder, "appdata");
            using (Process client = Process.Start(start))
            {
                try
                {
                    Func<string, string> call = pageCall =>
                    {
                        if (pageCall != null) client.StandardInput.WriteLine(pageCall);
                        Task<string> read = client.StandardOutput.ReadLineAsync();
                        Assert.True(read.Wait(60000));
                        return read.Result;
                    };
                    // Until the page has its objects.
                    while (call("c9c.combinePaths(\"a\", \"b\")").StartsWith("Uncaught ReferenceError"))
                    {
                        Thread.Sleep(200);
                    }
                    calls(call);
                }
                finally
                {
                    client.Kill();
                }
            }
            return folder;
        }

        [Fact]
        public void PageCallReachesJsC9cAndItsResultComesBackOverThePipe()
        {
            StartClient("bridge-test", "", call => Assert.Equal("\"a/b\"", call("c9c.combinePaths(\"a\", \"b\")")));
        }

        [Fact]
        public void PageListsAndReadsTheClientsLogFilesOnly()
        {
            string names = null, contents = null, outside = null;
            string folder = StartClient("logs-test", "", call =>
            {
                names = call("c9c.getLogFileNames()");
                string name = names.Trim('[', ']', '"');
                contents = call("c9c.getLogFileContents(\"" + name + "\")");
                outside = call("c9c.getLogFileContents(\"../config.xml\")");
            });
            // Reading frees the log file; the client's next lines go to a new one.
            string[] files = Directory.GetFiles(Path.Combine(folder, "logs"));
            Array.Sort(files);
            Assert.Equal("[\"" + Path.GetFileName(files[0]) + "\"]", names);
            Assert.EndsWith("_client.log", files[0]);
            string read = Encoding.UTF8.GetString(Convert.FromBase64String(contents.Trim('"')));
            Assert.NotEmpty(read);
            Assert.Equal(File.ReadAllText(files[0]), read);
            Assert.Equal("null", outside);
        }

        [Fact]
        public void APageOfAnotherAddressCannotCallTheClient()
        {
            using (HttpListener remote = new HttpListener())
            {
                remote.Prefixes.Add("http://127.0.0.2:8097/");
                remote.Start();
                StartClient("remote-test", "", call =>
                {
                    Assert.Equal("null", call("c9c.gotoURL(\"http://127.0.0.2:8097/\", false)"));
                    Task<HttpListenerContext> request = remote.GetContextAsync();
                    Assert.True(request.Wait(30000));
                    HttpListenerContext context = request.Result;
                    byte[] page = Encoding.UTF8.GetBytes("<html><head><title>Remote</title></head><body>remote</body></html>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                    Thread.Sleep(1000);
                    // The browser side gives no result: the renderer's call runs out of time.
                    Assert.StartsWith("Uncaught Error: No result", call("c9c.combinePaths(\"a\", \"b\")"));
                });
            }
        }

        [Fact]
        public void ANetConfigurationThatCannotBeSetIsReportedAndTheClientGoesOn()
        {
            StartClient("netconfig-test", "", call =>
            {
                string[] lines = { call("c9c.setNetConfiguration(\"eth0\", \"no address\", \"\", \"\", \"\")"), call(null) };
                Assert.Contains("null", lines);
                Assert.Contains("if (typeof c9c.onNetConfigurationSet !== 'undefined') { c9c.onNetConfigurationSet(false); }", lines);
                Assert.Equal("\"a/b\"", call("c9c.combinePaths(\"a\", \"b\")"));
            });
        }
    }
}
