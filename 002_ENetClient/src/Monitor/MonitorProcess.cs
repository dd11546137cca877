/*
 * Runs a watchdog pair between the normal instance of this executable (the host) and a copy
 * started with a trailing '-monitor' argument. In the host, StartMonitoringMonitor serves a pipe
 * whose 'ping' lines push a deadline forward, and it spawns the monitor or kills it once pings
 * stop. In the monitor, StartMonitoringClient pings the host every second and respawns it when it
 * hangs, holds a core too long or uses too much memory. The monitor can also restart the machine
 * when the rest of the system stays at full CPU.
 */
using ENetClient.Environment;
using ENetClient.Logging;
using ENetClient.Logging.Consumer;
using ENetClient.Settings;
using Microsoft.VisualBasic.Devices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace ENetClient.Monitor
{
    public static class MonitorProcess
    {
        /// <summary>
        /// The monitor passes this name to NamedPipeMessageConsumer and adds that consumer to the
        /// base logger, so its log lines go to the host.
        /// </summary>
        public const String MONITOR_LOGGER_PIPE_NAME = "ENetClientMonitorLoggerPipe";

        private const String MONITORING_MONITOR_THREAD_NAME = "Monitoring Monitor";

        private const String MONITOR_PIPE_NAME = "ENetClientMonitorPipe";
        private const String MONITOR_PIPE_THREAD_NAME = "MonitorPipe";
        private const String MONITOR_PIPE_MESSAGE_PING = "ping";

        /// <summary>
        /// Milliseconds the monitor waits for the host's pipe server before treating this round as
        /// failed.
        /// </summary>
        private const int CONNECTION_TIMEOUT = 10000;

        /// <summary>
        /// The host kills the monitor when no ping arrives for this long; the monitor pings about
        /// once a second.
        /// </summary>
        private static readonly TimeSpan PING_TIMEOUT = TimeSpan.FromSeconds(60);

        private static readonly TimeSpan HOST_CHECK_INTERVAL = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan WAIT_AFTER_HOST_START = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan CPU_LOAD_INTERVAL = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan ONE_SECOND = TimeSpan.FromSeconds(1);

        private static Logger LOG_CLIENT = LoggerFactory.GetLogger("client");
        private static Logger LOG_MONITOR = LoggerFactory.GetLogger("monitor");

        private static NamedPipeMessageConsumer m_messageConsumer;

        /// <summary>
        /// Each ping moves this deadline 60 s ahead, and a dropped pipe sets it to now so the
        /// waiting loop ends at once.
        /// </summary>
        private static DateTime m_pingTimeout;
        /// <summary>
        /// Set by StopMonitoring. The monitoring thread reads it only when no monitor process is
        /// found, and then exits.
        /// </summary>
        private static bool m_monitorDisabled;

        public static void StartMonitoringMonitor()
        {
            LOG_CLIENT.LogInfo("Installing pipe for monitor");
            // Serves one monitor connection at a time. When a connection ends, or on any error
            // after a one-second pause, a new server pipe is created.
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (NamedPipeServerStream pipe = new NamedPipeServerStream(MONITOR_PIPE_NAME))
                        {
                            pipe.WaitForConnection();
                            LOG_CLIENT.LogInfo("Monitor pipe connection established");

                            using (StreamReader reader = new StreamReader(pipe))
                            {
                                String message;
                                while ((message = reader.ReadLine()) != null)
                                {
                                    try
                                    {
                                        // Any line other than the ping is ignored.
                                        if (message == MONITOR_PIPE_MESSAGE_PING)
                                        {
                                            m_pingTimeout = DateTime.Now + PING_TIMEOUT;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        LOG_CLIENT.LogWarning("Can't parse monitor pipe message: " + message + ": " + e);
                                    }
                                }
                            }
                            LOG_CLIENT.LogInfo("Monitor pipe connection lost");
                            // Expiring the deadline at once makes the other thread stop waiting
                            // and kill the monitor, which is then respawned.
                            m_pingTimeout = DateTime.Now;
                        }
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                    }
                }
            })
            {
                Name = MONITOR_PIPE_THREAD_NAME,
                IsBackground = true
            }.Start();

            // Each pass either finds a monitor, waits out its ping deadline and kills it, or,
            // finding none, spawns one.
            new Thread(() =>
            {
                while (true)
                {
                    int? monitorProcessId = null;

                    // The monitor is recognised as a process with this executable's module name
                    // whose command line ends with ' -monitor', the argument passed to
                    // Process.Start below.
                    String processName = Process.GetCurrentProcess().MainModule.ModuleName;
                    // These using declarations dispose the WMI objects at the end of each loop
                    // pass.
                    using var searcher = new ManagementClass("Win32_Process");
                    using var instances = searcher.GetInstances();
                    foreach (ManagementObject win32Process in instances)
                    {
                        if (win32Process["Name"].Equals(processName))
                        {
                            var cmdLine = win32Process["CommandLine"];
                            if (cmdLine != null && cmdLine.ToString().EndsWith(" -monitor"))
                            {
                                monitorProcessId = int.Parse(win32Process["ProcessID"].ToString());
                                break;
                            }
                        }
                    }

                    if (monitorProcessId != null)
                    {
                        LOG_CLIENT.LogInfo("Monitor process found, PID: " + monitorProcessId);

                        // Gives a freshly found monitor a full minute to connect and start
                        // pinging.
                        m_pingTimeout = DateTime.Now + PING_TIMEOUT;

                        while (m_pingTimeout >= DateTime.Now)
                        {
                            Thread.Sleep(HOST_CHECK_INTERVAL);
                        }

                        try
                        {
                            LOG_CLIENT.LogInfo("Killing running monitor process, PID: " + monitorProcessId);

                            Process process = Process.GetProcessById((int)monitorProcessId);
                            process.Kill();
                            process.WaitForExit();
                            process.Close();

                            LOG_CLIENT.LogInfo("Monitor process killed, PID: " + monitorProcessId);

                            // After the kill the search runs again and, unless monitoring is
                            // disabled, spawns a replacement.
                            continue;
                        }
                        catch (Exception)
                        {
                            // Kill failures, for example when the process has already exited, are
                            // ignored and the search repeats.
                            continue;
                        }
                    }
                    else
                    {
                        if (m_monitorDisabled)
                        {
                            break;
                        }
                        else
                        {
                            LOG_CLIENT.LogInfo("Spawning new monitor process...");
                            // The next pass searches again straight away, without a pause.
                            Process.Start(Application.ExecutablePath, "-monitor");
                        }
                    }
                }
            })
            {
                Name = MONITORING_MONITOR_THREAD_NAME,
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Sets the flag before the kill, so the monitoring thread exits instead of spawning a
        /// replacement. Kill errors are ignored.
        /// </summary>
        public static void StopMonitoring()
        {
            m_monitorDisabled = true;

            int? monitorProcessId = null;

            String processName = Process.GetCurrentProcess().MainModule.ModuleName;
            using var searcher = new ManagementClass("Win32_Process");
            using var instances = searcher.GetInstances();
            foreach (ManagementObject win32Process in instances)
            {
                if (win32Process["Name"].Equals(processName))
                {
                    var cmdLine = win32Process["CommandLine"];
                    if (cmdLine != null && cmdLine.ToString().EndsWith(" -monitor"))
                    {
                        monitorProcessId = int.Parse(win32Process["ProcessID"].ToString());
                        break;
                    }
                }
            }

            if (monitorProcessId != null)
            {
                LOG_CLIENT.LogInfo("Stopping monitor process");
                try
                {
                    Process process = Process.GetProcessById((int)monitorProcessId);
                    process.Kill();
                    process.WaitForExit();
                    process.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Loops forever on the calling thread.
        /// </summary>
        public static void StartMonitoringClient()
        {
            // High priority keeps the watchdog's checks running while the machine is busy.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;

            // Total CPU of all cores, as 0 to 100. The first NextValue reading of a new counter is
            // 0, so the first sample counts as idle.
            var systemCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            var systemTimeoutSeconds = TimeSpan.FromSeconds(Configuration.GetInstance().GetMaxCPU100Time());
            // Window length in one-second samples. For example, a configured 30 gives a queue of
            // 30 zeros, and the alarm needs the average of all 30 samples to reach about 1.
            var systemQueueLength = systemTimeoutSeconds.TotalSeconds;
            var systemQueue = new Queue<double>();
            for (var i = 0; i < systemQueueLength; ++i)
            {
                systemQueue.Enqueue(0);
            }
            var systemSum = 0d;

            var processTimeoutSeconds = TimeSpan.FromSeconds(Configuration.GetInstance().GetMaxCPU100ClientTime());
            var processQueueLength = processTimeoutSeconds.TotalSeconds;

            // A value up to 100 MiB (104857600) is read as a share of physical RAM in units of
            // 1/104857600. For example, 52428800 on a machine with 16 GiB gives 8 GiB. Larger
            // values are an absolute byte limit, and 0 turns the check off.
            var maxMem = Configuration.GetInstance().GetMaxMemory();

            ulong physicalMem = (new ComputerInfo()).TotalPhysicalMemory;
            if (maxMem <= 100 * 1024 * 1024)
            {
                maxMem = maxMem * physicalMem / (100 * 1024 * 1024);
            }

            while (true)
            {
                // Once per outer pass, attaches the monitor's log output to the host and drops a
                // consumer whose pipe has closed. If the host's log pipe is unavailable, this pass
                // runs without it and the next pass retries.
                if (m_messageConsumer == null || !m_messageConsumer.IsConnected())
                {
                    if (m_messageConsumer != null)
                    {
                        LoggerFactory.GetBaseLogger().RemoveMessageConsumer(m_messageConsumer);
                        m_messageConsumer = null;
                    }

                    m_messageConsumer = new NamedPipeMessageConsumer(MONITOR_LOGGER_PIPE_NAME);
                    if (!m_messageConsumer.IsConnected())
                    {
                        m_messageConsumer = null;
                    }
                    else
                    {
                        LoggerFactory.GetBaseLogger().AddMessageConsumer(m_messageConsumer);
                        LOG_MONITOR.LogInfo("Monitor connected to host logger");
                    }
                }

                // Each outer pass opens a fresh client pipe; leaving the inner loop disposes it
                // and starts over.
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(MONITOR_PIPE_NAME))
                {
                    StreamWriter pipeWriter = null;

                    try
                    {
                        LOG_MONITOR.LogInfo("Connecting to host monitor pipe...");
                        pipe.Connect(CONNECTION_TIMEOUT);

                        pipeWriter = new StreamWriter(pipe);
                        pipeWriter.AutoFlush = true;

                        LOG_MONITOR.LogInfo("Connected to host monitor pipe");
                    }
                    catch (TimeoutException)
                    {
                        // pipeWriter stays null, which marks the host as not responding below: the
                        // host is killed and respawned, then the inner loop breaks so the
                        // connection is retried.
                        LOG_MONITOR.LogError("Can't connect to host monitor pipe!");
                    }

                    // Per-connection CPU state: the host's baseline processor time and wall time,
                    // and the window of per-second core usage.
                    TimeSpan lastProcessTime = TimeSpan.Zero;
                    DateTime nextSampleTime = DateTime.Now + CPU_LOAD_INTERVAL;
                    DateTime lastTime = DateTime.Now;
                    Process hostProcess = null;

                    Queue<double> workingCoresQueue = new Queue<double>();
                    for (int i = 0; i < processQueueLength; ++i)
                    {
                        workingCoresQueue.Enqueue(0);
                    }
                    double workingCoresSum = 0d;

                    while (true)
                    {
                        // Locates the host when none is known or it has exited. The host has the
                        // same module name and a command line not ending in ' -monitor', and the
                        // PID that just exited is skipped.
                        if (hostProcess == null || hostProcess.HasExited)
                        {
                            int killedHostProcessId = -1;

                            if (hostProcess != null)
                            {
                                killedHostProcessId = hostProcess.Id;
                                hostProcess = null;
                            }

                            String processName = Process.GetCurrentProcess().MainModule.ModuleName;
                            using var searcher = new ManagementClass("Win32_Process");
                            using var instances = searcher.GetInstances();
                            foreach (ManagementObject win32Process in instances)
                            {
                                if (win32Process["Name"].Equals(processName))
                                {
                                    var cmdLine = win32Process["CommandLine"];
                                    if (cmdLine == null || !cmdLine.ToString().EndsWith(" -monitor"))
                                    {
                                        try
                                        {
                                            hostProcess = Process.GetProcessById(int.Parse(win32Process["ProcessID"].ToString()));
                                            if (hostProcess.Id != killedHostProcessId)
                                            {
                                                // The first CPU sample is measured from here.
                                                lastProcessTime = hostProcess.TotalProcessorTime;
                                                lastTime = DateTime.Now;
                                                break;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }
                        }

                        // Refresh drops cached process data, so HasExited, Responding and
                        // WorkingSet64 give current values.
                        if (hostProcess != null)
                        {
                            hostProcess.Refresh();
                        }

                        // Responding reports whether the host's main window answers messages. A
                        // host that was not found, or a round without a pipe, counts as not
                        // responding.
                        bool hostProcessResponding = hostProcess != null && pipeWriter != null && hostProcess.Responding;

                        if (hostProcessResponding)
                        {
                            var now = DateTime.Now;

                            // Samples at most once per CPU_LOAD_INTERVAL. nextSampleTime advances
                            // only in the process branch, so with the process check off, every
                            // pass samples.
                            if (now >= nextSampleTime)
                            {
                                double workingCores;

                                // The host CPU check is active only when the configured time is
                                // above one second.
                                if (processTimeoutSeconds > ONE_SECOND)
                                {
                                    var currentProcessTotalTimeSpan = hostProcess.TotalProcessorTime;
                                    // Core usage is CPU time gained divided by wall time elapsed;
                                    // for example, 950 ms over 1000 ms gives 0.95. It is clamped
                                    // to 0..1, so a multi-threaded host counts as at most one full
                                    // core. A drop in processor time, as when a respawned host is
                                    // compared with the old baseline, counts as idle.
                                    workingCores = (currentProcessTotalTimeSpan - lastProcessTime).TotalMilliseconds
                                        / (now - lastTime).TotalMilliseconds;
                                    if (workingCores < 0)
                                    {
                                        workingCores = 0;
                                    }
                                    else if (workingCores > 1)
                                    {
                                        workingCores = 1;
                                    }
                                    lastProcessTime = currentProcessTotalTimeSpan;
                                    lastTime = now;
                                    nextSampleTime = now + CPU_LOAD_INTERVAL;

                                    // Sliding window: drops the oldest sample and adds the newest,
                                    // keeping workingCoresSum equal to the queue's total.
                                    workingCoresSum -= workingCoresQueue.Dequeue();
                                    workingCoresSum += workingCores;
                                    workingCoresQueue.Enqueue(workingCores);

                                    // Fires only when almost every sample in the window is a full
                                    // core, for example 30 consecutive seconds at 1.0 for a
                                    // 30-second window. The window is then zeroed, so the next
                                    // alarm needs a full window again.
                                    if (workingCoresSum / processQueueLength >= 0.999999)
                                    {
                                        workingCoresQueue.Clear();
                                        for (var i = 0; i < processQueueLength; ++i)
                                        {
                                            workingCoresQueue.Enqueue(0);
                                        }
                                        workingCoresSum = 0;
                                        LOG_MONITOR.LogError("Host process has reached maximal time using 100% CPU");
                                        // Falls through to the restart block below.
                                        hostProcessResponding = false;
                                        Thread.Sleep(HOST_CHECK_INTERVAL);
                                    }
                                }
                                else
                                {
                                    // With the process check off, nothing is subtracted from the
                                    // system load.
                                    workingCores = 0;
                                }

                                if (systemTimeoutSeconds > ONE_SECOND)
                                {
                                    // System load without the host's share. For example, 100%
                                    // total on 4 cores with the host at 1 core gives 1 - 0.25 =
                                    // 0.75, so a host saturating one core cannot fill this window
                                    // by itself on a multi-core machine.
                                    var systemLoad = systemCounter.NextValue() / 100d - workingCores / System.Environment.ProcessorCount;
                                    if (systemLoad < 0)
                                    {
                                        systemLoad = 0;
                                    }

                                    systemSum -= systemQueue.Dequeue();
                                    systemSum += systemLoad;
                                    systemQueue.Enqueue(systemLoad);

                                    // Same full-window rule as the host check. It forces a system
                                    // restart through HostManager after the hosts are registered.
                                    if (systemSum / systemQueueLength >= 0.999999)
                                    {
                                        systemQueue.Clear();
                                        for (var i = 0; i < systemQueueLength; ++i)
                                        {
                                            systemQueue.Enqueue(0);
                                        }
                                        systemSum = 0;
                                        LOG_MONITOR.LogError("System has reached maximal time using 100% CPU");
                                        Thread.Sleep(HOST_CHECK_INTERVAL);
                                        try
                                        {
                                            HostManager.RegisterHosts();
                                            HostManager.GetHost().RestartSystem(true);
                                        }
                                        catch (NotSupportedException)
                                        {
                                            // On an unsupported platform the failure is only
                                            // logged, and monitoring continues.
                                            LOG_MONITOR.LogError("Restarting system failed, host system not supported: " + System.Environment.OSVersion);
                                        }
                                    }
                                }

                                // Compares the working set in bytes against the limit computed at
                                // start; a limit of 0 skips the check.
                                if (maxMem > 0 && (ulong)hostProcess.WorkingSet64 > maxMem)
                                {
                                    LOG_MONITOR.LogError("Host process has reached maximal memory usage of: "
                                        + hostProcess.WorkingSet64 + " bytes, maximal allowed: " + maxMem + " bytes");
                                    hostProcessResponding = false;
                                    Thread.Sleep(HOST_CHECK_INTERVAL);
                                }
                            }
                        }

                        // Restart path. Kill errors, including those for a host that was never
                        // found, are ignored. The new process becomes hostProcess and gets 5 s to
                        // start before the next checks.
                        if (!hostProcessResponding)
                        {
                            LOG_MONITOR.LogWarning("Restarting host process...");
                            try
                            {
                                LOG_MONITOR.LogInfo("Killing host process, PID: " + hostProcess.Id);
                                hostProcess.Kill();
                                hostProcess.WaitForExit();
                                LOG_MONITOR.LogInfo("Host process killed, PID: " + hostProcess.Id);
                                hostProcess.Close();
                            }
                            catch (Exception)
                            {
                            }
                            Thread.Sleep(HOST_CHECK_INTERVAL);
                            LOG_MONITOR.LogInfo("Spawning new host process...");
                            // Started without arguments, so the command-line test treats it as the
                            // host, not the monitor.
                            hostProcess = Process.Start(Application.ExecutablePath);
                            LOG_MONITOR.LogInfo("Spawned new host process, PID: " + hostProcess.Id);
                            Thread.Sleep(WAIT_AFTER_HOST_START);
                        }

                        // Without a pipe to the host, leaves the inner loop and reconnects in a
                        // new outer pass.
                        if (pipeWriter == null)
                        {
                            break;
                        }

                        try
                        {
                            // Each ping pushes the host's kill deadline for this monitor another
                            // 60 s ahead.
                            pipeWriter.WriteLine(MONITOR_PIPE_MESSAGE_PING);
                        }
                        catch (Exception)
                        {
                            // A write failure ends this connection: the pipe is closed and the
                            // outer loop tries a new one.
                            if (pipe != null)
                            {
                                pipe.Close();
                                pipeWriter = null;
                            }
                            break;
                        }

                        // One pass per second, which also paces the CPU samples.
                        Thread.Sleep(HOST_CHECK_INTERVAL);
                    }
                }
            }
        }
    }
}
