using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ENetClient.Settings;
using ENetClient.Update;
using Xunit;

namespace ENetClient.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void IsNewerVersionComparesNumberByNumberUpToTheShorterVersion()
        {
            Assert.True(Updater.IsNewerVersion("3.0.0.0", "3.1.0"));
            Assert.True(Updater.IsNewerVersion("3.0.0.9", "3.0.1"));
            Assert.True(Updater.IsNewerVersion("9.0", "10.0"));
            Assert.False(Updater.IsNewerVersion("3.10.0", "3.9.0"));
            Assert.False(Updater.IsNewerVersion("3.0.0.0", "3.0.0.0"));
            Assert.False(Updater.IsNewerVersion("3.0.0.0", "3.0.0"));
            Assert.False(Updater.IsNewerVersion("3.0", "3.0.0.1"));
        }

        private static readonly string STAND_IN = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/update-server"));

        /// <summary>
        /// Serves the folder as the update server stand-in does, on a free port; ready when it answers.
        /// </summary>
        private static Process StartUpdateServer(string folder, out string url)
        {
            // Port 0 lets the system choose a free port. The listener is stopped again so the
            // server can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            url = "http://127.0.0.1:" + port;
            Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + folder + "\"") { UseShellExecute = false });
            // The server counts as ready once the setup config downloads. The filter catches
            // failures only while i is below 40, so the 41st failure, after about 10 seconds of
            // 250 ms waits, escapes to the test.
            for (int i = 0; ; ++i)
            {
                try { new WebClient().DownloadString(url + "/enet-client_setup3.config"); return server; }
                catch (WebException) when (i < 40) { Thread.Sleep(250); }
            }
        }

        [Fact]
        public void CheckAgainstTheUpdateServerStandIn()
        {
            string url;
            Process server = StartUpdateServer(STAND_IN, out url);
            Updater.UpdateState state = Updater.UpdateState.NO_UPDATE;
            // A pending update version still newer than this client's means that the update failed.
            using (new ConfigurationFolder("<entry key=\"update.url\" value=\"" + url + "\" /><entry key=\"update.version\" value=\"3.1.0\" />"))
            {
                try
                {
                    // The stored update version 3.1.0 is reported as UPDATE_FAILED, and the check
                    // clears it from the configuration.
                    Updater.HasUpdate(s => state = s);
                    Assert.Equal(Updater.UpdateState.UPDATE_FAILED, state);
                    Assert.Null(Configuration.GetInstance().GetUpdateVersion());

                    Assert.Equal("3.1.0", Updater.GetUpdateVersion());
                    Updater.HasUpdate(s => state = s);
                    Assert.Equal(Updater.UpdateState.UPDATE_FOUND, state);
                }
                finally
                {
                    server.Kill();
                    server.WaitForExit();
                }
                // With the server gone, the check reports NO_UPDATE, not a failure.
                Updater.HasUpdate(s => state = s);
                Assert.Equal(Updater.UpdateState.NO_UPDATE, state);
            }
        }

        /// <summary>
        /// The page's performAutoUpdate in the running client: the setup file lands in the data path and the
        /// install starts (7); where the server has no setup file, the download fails (6); with the server
        /// stopped, no update is found (3).
        /// </summary>
        [Fact]
        public void PerformAutoUpdateDownloadsTheSetupFileIntoTheDataPath()
        {
            // A server folder that holds only the setup config and no setup file.
            string noSetup = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "update-server-no-setup")).FullName;
            File.Copy(Path.Combine(STAND_IN, "enet-client_setup3.config"), Path.Combine(noSetup, "enet-client_setup3.config"), true);
            foreach (Tuple<string, int> folderAndResult in new[] { Tuple.Create(STAND_IN, 7), Tuple.Create(noSetup, 6), Tuple.Create((string)null, 3) })
            {
                // Port 1 is the URL for the case without a server.
                string url = "http://127.0.0.1:1", result = null;
                Process server = folderAndResult.Item1 == null ? null : StartUpdateServer(folderAndResult.Item1, out url);
                try
                {
                    string clientFolder = BridgeTests.StartClient("update-test", "<entry key=\"update.url\" value=\"" + url + "\" />", call =>
                    {
                        Assert.Equal("null", call("c9c.performAutoUpdate()"));
                        // The loop keeps reading the page's output until it holds an
                        // onAutoUpdateResult call whose result is not 5.
                        do result = call(null); while (!result.Contains("onAutoUpdateResult(") || result.Contains("onAutoUpdateResult(5)"));
                    });
                    Assert.Contains("onAutoUpdateResult(" + folderAndResult.Item2 + ")", result);
                    if (folderAndResult.Item2 == 7)
                    {
                        string[] setup = Directory.GetFiles(Path.Combine(clientFolder, "appdata"), "update.msi", SearchOption.AllDirectories);
                        Assert.Equal(File.ReadAllBytes(Path.Combine(STAND_IN, "enet-client_setup_3.1.0.msi")), File.ReadAllBytes(setup[0]));
                    }
                }
                finally
                {
                    // The case without a server has nothing to stop.
                    if (server != null)
                    {
                        server.Kill();
                        server.WaitForExit();
                    }
                }
            }
        }
    }
}
