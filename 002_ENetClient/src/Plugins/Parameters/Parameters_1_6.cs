using ENetClient;
using ENetClient.Environment.Utils;
using ENetClient.Logging;
using ENetClient.Plugins;
using ENetClient.Visualisation;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Threading;
using System.Xml.Linq;

namespace ENetClient.Plugins.Parameters
{
    /// <summary>
    /// Parameter information for plugin 1_6
    /// </summary>
    public class Parameters_1_6 : AbstractParameters
    {

        private const String PLUGIN_ID = "1-6";

        private const string TKS_C_REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\TKS-Communicator.exe";

        private const string AUDIO_ASSISTENT_FILE_NAME = "TKS-Communicator-Audioassistent.exe";

        private const string SET_PLUGIN_INVISIBILITY_THREAD_NAME = "Hidding TKS-C";

        /// <summary>
        /// After a call ends, the instance is hidden once this 30 s delay runs out.
        /// </summary>
        private const int HIDE_DELAY = 30000; // 30 sec. for call release

        /// <summary>
        /// After a resize the view stays hidden for this long before being shown again.
        /// </summary>
        private const int RESIZING_DELAY = 1000; // 1,0 sec. for resizing

        /// <summary>
        /// Both UDP ports are searched in the range 55554 to 65535.
        /// </summary>
        private const int START_UDP_PORT_RANGE = 55554;

        private const int END_UDP_PORT_RANGE = 65535;

        /// <summary>
        /// One PluginInstance should wait for the second one (extra invited)
        /// </summary>
        private Boolean m_extraInvited = false;

        /// <summary>
        /// Hidding thread to control audio / video sitatuations.
        /// The thread is replaced if a new session is accepted.
        /// </summary>
        private Thread m_byeThread = null;

        /// <summary>
        /// The first UDP port at or above 55554 that had no active listener when constructed.
        /// </summary>
        private int m_receivePort;

        /// <summary>
        /// The first free port above m_receivePort, so it always differs from it.
        /// </summary>
        private int m_sendPort;

        [DllImport("shell32.dll", SetLastError = true)]
        public static extern int SHGetSpecialFolderPath(
            int hwndOwner,               // handle to owner window
            StringBuilder lpszPath,      // path buffer
            UInt32 nFolder,              // folder ID
            int fCreate);                // create flag

        [DllImport("iphlpapi.dll")]
        public static extern int SendARP(int DestIP, int SrcIP, [Out] byte[] pMacAddr, ref Int32 PhyAddrLen);

        private static string GetCommonDocumentsFolder()
        {
            StringBuilder path = new StringBuilder(1024);

            // The result is only read from the buffer. The return value is not checked, so a
            // failure yields whatever the buffer holds.
            SHGetSpecialFolderPath(0, path, 0x002e, 0);

            return path.ToString();
        }

        /// <summary>
        /// Parameter information
        /// </summary>
        IList<IDictionary<String, Object>> m_parameterInfo = new List<IDictionary<String, Object>>();

        /// <summary>
        /// Hidding timeout timers for resizing
        /// </summary>
        IDictionary<PluginInstance, System.Timers.Timer> m_timers = new Dictionary<PluginInstance, System.Timers.Timer>();
		
		private static Logger LOG = LoggerFactory.GetLogger("plugin.instance.1_6");

        /// <summary>
        /// Initializes a new instance of the <see cref="ENetClient.Plugins.Parameters.Parameters_1_6"/> class.
        /// </summary>
        public Parameters_1_6()
        {
            IDictionary<string, object> gatewayIP = new Dictionary<string, object>();
            gatewayIP.Add("key", "ipaddress");
            gatewayIP.Add("name", "tksip.gateway.ip");
            gatewayIP.Add("type", DISCOVERY_PARAMETER_TYPE);
            // The gateway is found by discovery under this search name, and its address must match
            // IP_REGEX.
            gatewayIP.Add("search", "tksipgateway");
            gatewayIP.Add("regex", IP_REGEX);
            m_parameterInfo.Add(gatewayIP);

            IDictionary<string, object> username = new Dictionary<string, object>();
            username.Add("key", "username");
            username.Add("name", "tksip.gateway.username");
            username.Add("type", INLINE_TEXT_PARAMETER_TYPE);
            username.Add("min", 1);
            username.Add("max", 255);
            m_parameterInfo.Add(username);

            IDictionary<string, object> password = new Dictionary<string, object>();
            password.Add("key", "password");
            password.Add("name", "tksip.gateway.password");
            password.Add("type", INLINE_PASSWORD_PARAMETER_TYPE);
            password.Add("min", 1);
            password.Add("max", 255);
            m_parameterInfo.Add(password);

            IDictionary<string, object> sendMute = new Dictionary<string, object>();
            sendMute.Add("key", "send_mute");
            sendMute.Add("name", "tksip.gateway.mute");
            sendMute.Add("type", CHECK_PARAMETER_TYPE);
            sendMute.Add("text", "tksip.gateway.mute.text");
            m_parameterInfo.Add(sendMute);

            IDictionary<string, object> install = new Dictionary<string, object>();
            install.Add("key", "install");
            // The install button is tied to the gateway address and receives it as data.
            install.Add("option", "ipaddress");
            install.Add("data", "ipaddress");
            install.Add("id", "tkscinstall");
            install.Add("name", "tksip.gateway.install");
            install.Add("type", BUTTON_PARAMETER_TYPE);
            install.Add("text", "tksip.gateway.install.text");
            install.Add("text.valid", "tksip.gateway.install.text.valid");
            m_parameterInfo.Add(install);


            // See http://en.wikipedia.org/wiki/Ephemeral_port for ephemeral ports
            IPEndPoint[] ipEndPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();
            // If every port up to 65534 is busy, the loop stops at 65535 without checking it.
            for (m_receivePort = START_UDP_PORT_RANGE; m_receivePort < END_UDP_PORT_RANGE; m_receivePort++) {
                var found = false;
                foreach (IPEndPoint ipEndPoint in ipEndPoints) {
                    if (ipEndPoint.Port == m_receivePort) {
                        found = true;
                        break;
                    }
                }

                if (!found) {
                    break;
                }
            }

            // Starts one above the receive port, so the pair never collides.
            for (m_sendPort = m_receivePort + 1; m_sendPort <= END_UDP_PORT_RANGE; m_sendPort++) {
                var found = false;
                foreach (IPEndPoint ipEndPoint in ipEndPoints) {
                    if (ipEndPoint.Port == m_sendPort) {
                        found = true;
                        break;
                    }
                }

                if (!found) {
                    break;
                }
            }
        }

        public override string GetPluginID() {
            return PLUGIN_ID;
        }

        /// <summary>
        /// Gets the parameter information
        /// </summary>
        /// <returns>The parameter information</returns>
        public override IList<IDictionary<string, object>> GetParameterInfo() {
            return m_parameterInfo;
        }

        /// <summary>
        /// Creates the project data
        /// </summary>
        /// <returns>The project data</returns>
        /// <param name="configuration">The configuration</param>
        public override byte[] CreateProjectData(IDictionary<String, Object> configuration) {
            XElement project = new XElement("project");

            // Throws KeyNotFoundException if "ipaddress" is missing. Ports come from the
            // constructor's search.
            project.Add(new XElement("login",
                                          new XAttribute("ipaddress", configuration["ipaddress"]),
                                          new XAttribute("receive_port", m_receivePort),
                                          new XAttribute("send_port", m_sendPort)
                                          ));
            return System.Text.Encoding.UTF8.GetBytes(project.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Creates the user data
        /// </summary>
        /// <returns>The user data</returns>
        /// <param name="configuration">The configuration</param>
        public override byte[] CreateUserData(IDictionary<String, Object> configuration) {
            XElement userdef = new XElement("userdef");
            XElement logins = new XElement("logins");
            // Uses the first address of the local host. That address is also the ARP target, so
            // the MAC belongs to that interface.
            var ip = IPAddress.Parse(Dns.GetHostByName(Dns.GetHostName()).AddressList[0].ToString());
            var macAddr = new byte[6];
            Int32 addrLen = macAddr.Length;
            // addrLen is updated to the bytes actually returned. The result is ignored, so a
            // failure can leave the six bytes at zero.
            SendARP((int)ip.Address, 0, macAddr, ref addrLen);
            // Formats as dash-separated hex, for example "00-11-22-33-44-55".
            String macId = BitConverter.ToString(macAddr, 0, addrLen);



            // Username, password and send_mute must all be present, or the indexer throws.
            logins.Add(new XElement("login",
                                   new XAttribute("username", configuration["username"]),
                                   new XAttribute("password", configuration["password"]),
                                   new XAttribute("send_mute", configuration["send_mute"]),
                                   new XAttribute("mac", macId),
                                   new XAttribute("qcuser", "ENetClient"),
                                   new XAttribute("is_mainstation", true)
                              ));
            userdef.Add(logins);
            return System.Text.Encoding.UTF8.GetBytes(userdef.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Sets the canvas position and size.
        /// The plugin canvas is a transparent canvas on top of the plugin's host frame which
        /// receive all mouse events.
        /// </summary>
        /// <param name="canvas">The plugin's canvas</param>
        /// <param name="x">The x position</param>
        /// <param name="y">The y position</param>
        /// <param name="width">The width</param>
        /// <param name="height">The height</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void SetCanvasPositionAndSize(PluginInstance pluginInstance, Canvas canvas, int x, int y, int width, int height) {
            var mainForm = MainForm.GetInstance();
            var parentCanvas = mainForm.GetPluginParentCanvas();
            var pluginHost = mainForm.GetPluginHost();

            pluginHost.Left = x;
            pluginHost.Top = y;
            pluginHost.Width = (int)(parentCanvas.Width + 0.5);
            pluginHost.Height = (int)(parentCanvas.Height + 0.5);

            // The y position is set to -40 to hide the element for a short time to prevent
            // structure loss if the plugin browser height is bigger as the frame. The
            // plugin has a fixed actual height.
            Canvas.SetTop(canvas, -40);
            canvas.Width = width;
            canvas.Height = height + 40;

            pluginHost.Update();
            // While showing, each resize hides the view and shows it again only after 1 s without
            // further resizes.
            if (pluginInstance.IsShowing()) {
                // Wait for proper positioning to restore window visibility
                lock (m_timers) {
                    if (m_timers.ContainsKey(pluginInstance)) {
                        // Switching off and on restarts the interval, which debounces repeated
                        // resizes.
                        m_timers[pluginInstance].Enabled = false; // stop waiting
                        m_timers[pluginInstance].Enabled = true; // resume waiting
                    } else {
                        m_timers[pluginInstance] = new System.Timers.Timer();
                        m_timers[pluginInstance].Elapsed += (sender, e) => {
                            // The instance may have been hidden during the wait, so it is only
                            // shown if it still shows.
                            if (pluginInstance.IsShowing()) {
                                mainForm.Invoke(
                                    (MainForm.ShowHideReal)(() =>
                                        pluginInstance.ShowReal()));
                            }
                            // The timer removes itself so the next resize starts a new hide/show
                            // cycle (a dispose may have removed it already).
                            lock (m_timers) {
                                ((System.Timers.Timer)sender).Enabled = false; // stop waiting
                                m_timers.Remove(pluginInstance);
                            }
                        };
                        m_timers[pluginInstance].Interval = RESIZING_DELAY;
                        m_timers[pluginInstance].Enabled = true;
                        // Hide only on the first resize of a cycle. Later resizes just restart the
                        // timer.
                        mainForm.Invoke((MainForm.ShowHideReal)(() =>
                            pluginInstance.HideReal()));
                    }
                }
            }
        }

        /// <summary>
        /// Received a broadcast
        /// Visibility and call commands of the TKS-Communicator show the plugin instance
        /// on an incoming call and hide it again after the call has been released.
        /// </summary>
        /// <param name="pluginInstance">The plugin instance that the broadcast was send to</param>
        /// <param name="key">The data key</param>
        /// <param name="value">The data value</param>
        public override bool ReceiveBroadcast(PluginInstance pluginInstance, String key, String value) {
            if (key.Equals("tksc.visible")) {
                LOG.LogInfo("TKS-C visible received: " + value);
                // Ignored while a resize timer is pending, because that timer will show the
                // instance itself.
                bool resizing;
                lock (m_timers) {
                    resizing = m_timers.ContainsKey(pluginInstance);
                }
                if (!resizing) {
                    // Throws FormatException unless the value is "true" or "false".
                    if (!Boolean.Parse(value) && pluginInstance.IsShowing()) {
                        MainForm.GetInstance().Invoke((MainForm.ShowHideReal)(() => pluginInstance.ShowReal()));
                        return true;
                    }
                }
            }
			
            if (key.Equals("tksc.command")) {
                if (value.Equals("ACK")) {
                    // The ACK clears the pending extra invitation only while the instance is
                    // hidden.
                    if (m_extraInvited && !pluginInstance.IsShowing()) {
						/*
						 * Suppressing potential recall in case the call release message was
						 * received by the TKS-Communicator and the plugin instance is shown
						 * by the extra invitation while the call is established by a third party;
						 * in this case one or the other of the two parties are hidden and show
						 * upon this extra invitation
						 */
                        m_extraInvited = false; // no Recall
                    }
                } else {
                    LOG.LogInfo("TKS-C command received: " + value);
                }
				
                if (value.Equals("INVITE")) {
                    // The flag is only raised here, and is cleared by ACK or by the instance
                    // hiding.
                    m_extraInvited |= !pluginInstance.IsShowing();
					
                    if (!pluginInstance.IsShowing()) {
                        // Shown for a call, not for configuration.
                        pluginInstance.SuppressConfigMode();
                        ENetClient.Visualisation.WebBrowser
                           .GetInstance()
                           .GetJSPluginManager()
                           .setPluginInstanceVisibility(pluginInstance.GetUUID(), true);
                    }
                    // Clearing the reference cancels any pending hide, because that thread checks
                    // it is still current.
                    m_byeThread = null;
                } else if (value.Equals("BYE") && pluginInstance.IsShowing() && m_extraInvited) {
                    LOG.LogInfo("TKS-C hidding timeout set");
                    Thread thread = null;
                    // thread is captured by the lambda and compared after the sleep, so only the
                    // latest BYE can hide the view. INVITE, visibility changes or dispose that
                    // replace or clear m_byeThread cancel it.
                    thread = new Thread(() => {
                        Thread.Sleep(HIDE_DELAY);
                        if (thread == m_byeThread) {
                            LOG.LogInfo("TKS-C hidding timeout hit");
                            ENetClient.Visualisation.WebBrowser
                               .GetInstance()
                               .GetJSPluginManager()
                               .setPluginInstanceVisibility(pluginInstance.GetUUID(), false);
                        }
                    });
                    m_byeThread = thread;

					m_byeThread.Name = SET_PLUGIN_INVISIBILITY_THREAD_NAME;
                    m_byeThread.IsBackground = true;
					m_byeThread.Start();
				}
            }
            
            return true;
        }

        public override bool CanConfigure() {
            return true;
        }
		
		public override bool PrepareConfiguration(PluginInstance pluginInstance) {
            // Without the registry entry, its path value or the assistant executable next to it,
            // nothing is done and false is returned.
            var tkComKey = Registry.LocalMachine.OpenSubKey(TKS_C_REGISTRY_KEY, false);
			
            if (tkComKey == null) {
                return false;
            }
			
            var tkComPath = (String) tkComKey.GetValue("");
            tkComKey.Close();
			
            if (tkComPath == null) {
                return false;
            }
			
            tkComPath = Path.Combine(Path.GetDirectoryName(tkComPath), AUDIO_ASSISTENT_FILE_NAME);
			
            if (!File.Exists(tkComPath)) {
                return false;
            }
			
            LOG.LogInfo("Hidding eNet client...");			
			var mainForm = MainForm.GetInstance();
			// The client is hidden while the external assistant runs, and this thread blocks until
			// it exits.
			mainForm.Invoke((MainForm.ShowHideReal)(() => mainForm.Hide()));
			
			
			// stop RTP sending by pausing the plugin instance
			pluginInstance.ReceiveBroadcast(PLUGIN_ID, "EXIT");
			LOG.LogInfo("Starting audio assistent: " + tkComPath);
		
			// starting audio assistant
			var tkComAudioAssistent = Process.Start(tkComPath);
			
			// wait until audio assistant has been finished
			tkComAudioAssistent.WaitForExit();
			tkComAudioAssistent.Close();
			// Persists the config file through the write filter before restarting the instance.
			CommitECtxt();
            LOG.LogInfo("Audio assistent exited, showing eNet client...");
			mainForm.Invoke((MainForm.ShowHideReal)(() => mainForm.Show()));
			// The instance is restarted only if the assistant produced the config file.
			if (File.Exists(GetCommonDocumentsFolder() + @"\GIRA\TKS-Communicator\EC.txt")) {
                // start the plugin instance again
				pluginInstance.ReceiveBroadcast(PLUGIN_ID, "START");
            }
			
			// Always false, including after the assistant ran.
			return false;
		}
		
		private void CommitECtxt() {
			// A file written under an active write filter would be lost unless committed.
			if (FileBasedWriteFilter.IsCurrentlyEnabled()) {
				var commonPath = GetCommonDocumentsFolder() + @"\GIRA\TKS-Communicator\EC.txt";
				if (File.Exists(commonPath)) {
					FileBasedWriteFilter.Commit(commonPath);
				}
			}
		}
		
		/// <summary>
        /// Starts the configuration if the file EC.txt doesn't exist yet
        /// and shows the plugin instance once the file has been created.
        /// </summary>
        /// <param name="pluginInstance">The plugin instance which visibility has changed</param>
        /// <param name="visible">If set to <c>true</c> shown otherwise hidden</param>
		public override void OnPluginInstanceVisible(PluginInstance pluginInstance, Boolean visible) {
            // Any visibility change cancels a pending hide after a call.
            m_byeThread = null;
		
			if (visible) {
				var commonPath = GetCommonDocumentsFolder() + @"\GIRA\TKS-Communicator\EC.txt";
				if (!File.Exists(commonPath)) {
					// plugin showing is intended due to external event in case 
					// the configuration doesn't exist
					this.PrepareConfiguration(pluginInstance);
				
					if (File.Exists(commonPath)) {
						// for plugin instance starting the plugin instance must be shown after 
						// because the main Form wasn't shown for mainForm.Hide()
						MainForm.GetInstance().Invoke((MainForm.ShowHideReal)(() => pluginInstance.ShowReal()));
						return;
					}
				}
			} else {
                // Hiding ends the extra invitation, so the next ACK or BYE sees a fresh state.
                m_extraInvited = false;
            }
		}

        public override void OnPluginInstanceDisposed(PluginInstance pluginInstance) {
            // The timer is stopped and removed so its Elapsed handler cannot act on a disposed
            // instance.
            lock (m_timers) {
                if (m_timers.ContainsKey(pluginInstance)) {
                    m_timers[pluginInstance].Enabled = false; 
                    m_timers.Remove(pluginInstance);
                }
            }
            m_byeThread = null;
            // The same stop command used before starting the audio assistant.
            pluginInstance.ReceiveBroadcast(PLUGIN_ID, "EXIT");
		}
    }
}
