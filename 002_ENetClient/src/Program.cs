using ENetClient.Environment;
using ENetClient.Logging;
using ENetClient.Logging.Consumer;
using ENetClient.Monitor;
using ENetClient.Plugins;
using ENetClient.Plugins.Parameters;
using ENetClient.Settings;
using ENetClient.Update;
using ENetClient.Visualisation;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;
using WebBrowser = ENetClient.Visualisation.WebBrowser;
using Xilium.CefGlue;

namespace ENetClient
{
    /// <summary>
    /// Start of the client. The same executable also runs as the browser's renderer sub-process
    /// and, with "-monitor", as the monitor that watches the client; "-taskkill &lt;pid&gt;", which the
    /// update scripts run, ends a process and waits for its end.
    /// </summary>
    public static class Program
    {
        private const String MONITOR_ARGUMENT = "-monitor";
        private const String TASKKILL_ARGUMENT = "-taskkill";
        private const String MONITOR_LOGGER_THREAD_NAME = "Monitor Logger";

        private static Logger LOG = LoggerFactory.GetLogger("client");

        private static FileMessageConsumer m_fileMessageConsumer;
        private static TimeSpan m_timeOffset = TimeSpan.Zero;

        [STAThread]
        public static void Main(string[] args)
        {
            // A renderer sub-process of the browser runtime ends here.
            int exitCode = CefRuntime.ExecuteProcess(new CefMainArgs(args), new App(), IntPtr.Zero);
            if (exitCode >= 0)
            {
                System.Environment.Exit(exitCode);
            }

            Configuration configuration = Configuration.GetInstance();
            Logger baseLogger = LoggerFactory.GetBaseLogger();
            baseLogger.SetCanLogDebug(configuration.CanLogDebug());
            baseLogger.SetCanLogInfo(configuration.CanLogInfo());
            baseLogger.SetCanLogWarning(configuration.CanLogWarning());
            baseLogger.SetCanLogError(configuration.CanLogError());
            baseLogger.AddMessageConsumer(new NETConsole());

            if (Array.IndexOf(args, MONITOR_ARGUMENT) >= 0)
            {
                MonitorProcess.StartMonitoringClient();
                return;
            }

            int taskkillIndex = Array.IndexOf(args, TASKKILL_ARGUMENT);
            if (taskkillIndex >= 0)
            {
                KillProcess(args[taskkillIndex + 1]);
                return;
            }

            // The configured maximum is given in kB; 0 means no log files.
            long logMaxMemory = configuration.GetLogMaxMemory();
            if (logMaxMemory > 0)
            {
                m_fileMessageConsumer = new FileMessageConsumer(logMaxMemory * 1024, null, true);
                baseLogger.AddMessageConsumer(m_fileMessageConsumer);
            }
            LOG.LogInfo("Starting client, version: " + typeof(Program).Assembly.GetName().Version);

            HostManager.RegisterHosts();
            try
            {
                AbstractHost host = HostManager.GetHost();
                host.Initialize();
                host.SetMousePointerVisible(configuration.IsMousePointerEnabled());
                host.SetSystemAccess(false);
            }
            catch (NotSupportedException)
            {
                LOG.LogError("Host system not supported: " + System.Environment.OSVersion);
            }

            // The host set-up decides whether this client is monitored.
            if (configuration.CanMonitor())
            {
                StartMonitorLogger();
                MonitorProcess.StartMonitoringMonitor();
            }

            Updater.CheckComplexUpdateSteps();

            Application.EnableVisualStyles();
            MainForm mainForm = MainForm.GetInstance();
            try
            {
                PluginManager.Initialize();
                mainForm.CreatePluginHosts();
                ParametersManager.RegisterParameters();
            }
            catch (Exception e)
            {
                LOG.LogError("Plug-in support not available: " + e);
            }

            WebBrowser.GetInstance();
            Application.Run(mainForm);
            LOG.LogInfo("Client stopped");
        }

        /// <summary>
        /// The monitor's log lines reach the client's log through a pipe: this serves the pipe that
        /// the monitor's NamedPipeMessageConsumer writes to; each line is an already formatted log line.
        /// </summary>
        private static void StartMonitorLogger()
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (NamedPipeServerStream pipe = new NamedPipeServerStream(MonitorProcess.MONITOR_LOGGER_PIPE_NAME))
                        {
                            pipe.WaitForConnection();
                            using (StreamReader reader = new StreamReader(pipe))
                            {
                                String line;
                                while ((line = reader.ReadLine()) != null)
                                {
                                    if (m_fileMessageConsumer != null)
                                    {
                                        lock (m_fileMessageConsumer)
                                        {
                                            m_fileMessageConsumer.Log(line);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                    }
                }
            })
            {
                Name = MONITOR_LOGGER_THREAD_NAME,
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Ends the process with the given id and waits for its end; an id of no running process
        /// is passed over, as the update script goes on either way.
        /// </summary>
        private static void KillProcess(string processId)
        {
            try
            {
                Process process = Process.GetProcessById(int.Parse(processId));
                process.Kill();
                process.WaitForExit();
            }
            catch (ArgumentException)
            {
            }
        }

        public static void FreeLogFile(string path)
        {
            if (m_fileMessageConsumer != null)
            {
                m_fileMessageConsumer.FreeLogFile(path);
            }
        }

        public static TimeSpan GetTimeOffset()
        {
            return m_timeOffset;
        }

        public static void SetTimeOffset(TimeSpan timeOffset)
        {
            m_timeOffset = timeOffset;
        }
    }
}
