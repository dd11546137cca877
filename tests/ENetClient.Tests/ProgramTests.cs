/*
 * Starts a sleep process, then runs the built ENetClient.exe under mono with -taskkill, first for
 * that process's id and then for the id 999999. Each client run must exit within 30 seconds, and
 * afterwards the sleep process must have ended within 5 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ENetClient.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void TaskkillEndsTheProcessAndReturnsWithoutAWindow()
        {
            using (Process sleep = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false }))
            {
                foreach (int processId in new[] { sleep.Id, 999999 })
                {
                    // The quoted path keeps spaces in the base directory intact. The process id is
                    // passed as the argument after -taskkill.
                    ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ENetClient.exe") + "\" -taskkill " + processId)
                    {
                        WorkingDirectory = Path.GetTempPath(), UseShellExecute = false
                    };
                    using (Process client = Process.Start(start))
                    {
                        // WaitForExit returns false if the client is still running after 30
                        // seconds, which fails the test.
                        Assert.True(client.WaitForExit(30000));
                    }
                }
                // Only the first run named this process, so its exit shows that -taskkill ended
                // it.
                Assert.True(sleep.WaitForExit(5000));
            }
        }
    }
}
