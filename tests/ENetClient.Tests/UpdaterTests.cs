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

        [Fact]
        public void CheckAgainstTheUpdateServerStandIn()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string url = "http://127.0.0.1:" + port;
            string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/update-server"));
            Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + folder + "\"") { UseShellExecute = false });
            Updater.UpdateState state = Updater.UpdateState.NO_UPDATE;
            // A pending update version still newer than this client's means that the update failed.
            using (new ConfigurationFolder("<entry key=\"update.url\" value=\"" + url + "\" /><entry key=\"update.version\" value=\"3.1.0\" />"))
            {
                try
                {
                    for (int i = 0; ; ++i)
                    {
                        try { new WebClient().DownloadString(url + "/enet-client_setup3.config"); break; }
                        catch (WebException) when (i < 40) { Thread.Sleep(250); }
                    }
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
                Updater.HasUpdate(s => state = s);
                Assert.Equal(Updater.UpdateState.NO_UPDATE, state);
            }
        }
    }
}
