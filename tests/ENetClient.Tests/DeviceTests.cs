using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using ENetClient.Communication;
using ENetClient.Visualisation;
using Xunit;

namespace ENetClient.Tests
{
    /// <summary>
    /// Starts the device stand-ins in network namespace A (addresses from tests/netns.sh); the tests
    /// run in namespace B. Only tests/run.sh sets DEVICES_NETNS; without it the device tests fail.
    /// </summary>
    public class StandIns : IDisposable
    {
        public static readonly string NETNS = System.Environment.GetEnvironmentVariable("DEVICES_NETNS");
        public const string BOX = "169.254.77.1", TKS = "169.254.77.3", MSW4 = "169.254.77.4", NOTHING = "169.254.77.2";
        public const string SERIAL = "1234567890";

        private Process[] m_processes = new Process[0];

        public StandIns()
        {
            if (NETNS == null) throw new InvalidOperationException("The device tests need the network namespaces: run them with bash tests/run.sh");
            string web = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/Devices/web"));
            m_processes = new[]
            {
                Start("enetbox " + BOX + " \"eNet Server\" SELSATIA " + SERIAL + " \"" + web + "\""),
                Start("tksipgateway " + TKS),
                Start("micromaticgateway " + MSW4 + " \"Linux UPnP/1.0 MSW4/1.0\""),
            };
            // Ready when their web servers answer.
            foreach (string url in new[] { "http://" + BOX + ":4004/gen-desc.xml", "http://" + TKS + "/images/login/laden.png", "http://" + MSW4 + "/" })
            {
                for (int i = 0; ; ++i)
                {
                    try { new WebClient().DownloadData(url); break; }
                    catch (WebException) when (i < 40) { Thread.Sleep(250); }
                }
            }
        }

        private static Process Start(string arguments)
        {
            return Process.Start(new ProcessStartInfo("ip", "netns exec " + NETNS + " mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Devices.exe") + " " + arguments) { UseShellExecute = false });
        }

        public void Dispose()
        {
            foreach (Process process in m_processes) process.Kill();
        }
    }

    public class DeviceTests : IClassFixture<StandIns>
    {
        private static T Wait<T>(Action<Action<T>> start)
        {
            T result = default(T);
            ManualResetEvent done = new ManualResetEvent(false);
            start(value => { result = value; done.Set(); });
            Assert.True(done.WaitOne(15000));
            return result;
        }

        [Fact]
        public void BoxSearchFindsTheBoxWithItsSerialNumber()
        {
            IPAddress found = Wait<IPAddress>(onFound => ENetBoxManagerMDns.StartSearch(ip => onFound(ip)));
            ENetBoxManagerMDns.StopSearch();
            Assert.Equal(StandIns.BOX, found.ToString());
            Assert.Equal(StandIns.SERIAL, new JsENetBoxManager(null).readSerialNumber(StandIns.BOX));
        }

        [Fact]
        public void BoxCheckReadsTheDescription()
        {
            Assert.True(Wait<bool>(onChecked => ENetBoxManagerMDns.CheckENetBoxIP(StandIns.BOX, valid => onChecked(valid))));
            Assert.False(Wait<bool>(onChecked => ENetBoxManagerMDns.CheckENetBoxIP(StandIns.NOTHING, valid => onChecked(valid))));
            Assert.Equal(StandIns.SERIAL, new JsENetBoxManager(null).readMacNumber(StandIns.BOX));
        }

        [Fact]
        public void TKSIPGatewaySearchFindsTheGateway()
        {
            IPAddress found = Wait<IPAddress>(onFound => TKSIPGatwayManager.StartSearch(ip => onFound(ip)));
            TKSIPGatwayManager.StopSearch();
            Assert.Equal(StandIns.TKS, found.ToString());
        }

        [Fact]
        public void TKSIPGatewaySearchWithoutANetworkLeavesTheClientRunning()
        {
            // Namespace C has no network: the search's broadcast cannot be sent.
            BridgeTests.StartClient("nonetwork-test", "", call =>
            {
                Assert.Equal("null", call("c9c.startDiscoveringData(\"tksipgateway\")"));
                Thread.Sleep(2000);
                Assert.Equal("\"a/b\"", call("c9c.combinePaths(\"a\", \"b\")"));
            }, "C");
        }

        [Fact]
        public void TKSIPGatewayCheckLoadsTheImage()
        {
            Assert.True(Wait<bool>(onChecked => TKSIPGatwayManager.CheckTKSIPGatewayIP(StandIns.TKS, valid => onChecked(valid))));
            Assert.False(Wait<bool>(onChecked => TKSIPGatwayManager.CheckTKSIPGatewayIP(StandIns.NOTHING, valid => onChecked(valid))));
        }

        [Fact]
        public void MSW4GatewaySearchFindsTheGateway()
        {
            IPAddress found = Wait<IPAddress>(onFound => MSW4Manager.StartSearch(ip => onFound(ip)));
            MSW4Manager.StopSearch();
            Assert.Equal(StandIns.MSW4, found.ToString());
        }

        [Fact]
        public void MSW4GatewayCheckWantsItsServerName()
        {
            Assert.True(Wait<bool>(onChecked => MSW4Manager.CheckMSW4GatewayIP(StandIns.MSW4, valid => onChecked(valid))));
            // The box's web server answers its page, but not as the gateway.
            Assert.False(Wait<bool>(onChecked => MSW4Manager.CheckMSW4GatewayIP(StandIns.BOX, valid => onChecked(valid))));
            Assert.False(Wait<bool>(onChecked => MSW4Manager.CheckMSW4GatewayIP(StandIns.NOTHING, valid => onChecked(valid))));
        }
    }
}
