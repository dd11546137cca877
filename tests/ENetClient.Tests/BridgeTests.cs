using System;
using System.Diagnostics;
using System.IO;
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
        [Fact]
        public void PageCallReachesJsC9cAndItsResultComesBackOverThePipe()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bridge-test")).FullName;
            File.WriteAllText(Path.Combine(folder, "config.xml"), "<config><entry key=\"log.path\" value=\"logs\" /></config>");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ENetClient.exe") + "\"")
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process client = Process.Start(start))
            {
                try
                {
                    string line;
                    // Until the page has its objects.
                    do
                    {
                        Thread.Sleep(200);
                        client.StandardInput.WriteLine("c9c.combinePaths(\"a\", \"b\")");
                        Task<string> read = client.StandardOutput.ReadLineAsync();
                        Assert.True(read.Wait(60000));
                        line = read.Result;
                    } while (line != null && line.StartsWith("Uncaught ReferenceError"));
                    Assert.Equal("\"a/b\"", line);
                }
                finally
                {
                    client.Kill();
                }
            }
        }
    }
}
