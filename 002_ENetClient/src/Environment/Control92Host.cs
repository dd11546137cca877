/*
 * Adapts the client to one specific Windows device model. IsCurrentHost recognises the device by
 * an OEM model string in the registry and an Ethernet MAC address range, Initialize sets the
 * configuration capability flags, and the other overrides act through the registry, user32 and
 * WMI. Auto boot replaces the Winlogon Shell value with the running executable and is undone by
 * writing explorer.exe back; each such change is flushed, then the SOFTWARE hive file is passed to
 * FileBasedWriteFilter.Commit. ReturnToDesktop undoes the lockdown in order: pointer, task
 * manager, shell, then reboot or closing the main form. Network settings go through a WMI adapter
 * configuration object and are polled for up to 30 seconds until the adapter reports them.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ENetClient.Logging;
using ENetClient.Settings;
using ENetClient.Environment.Utils;
using System.Threading;

namespace ENetClient.Environment
{
    public class Control92Host : DefaultHost
    {

        const string GC_CONFIG_XML_PATH_SUFFIX = "/Selsatia/SelsatiaControl/gc_config.xml";

        const string SYSTEM_ELEMENT_NAME = "system";
        const string MASTER_ATTRIBUTE_NAME = "master";

        const string CONTROL9_MASTER = "control9";

        /// <summary>
        /// Inclusive per-byte bounds for the Ethernet MAC check in IsCurrentHost: byte i of an
        /// address must lie between MAC_FROM[i] and MAC_TO[i].
        /// </summary>
        private static byte[] MAC_FROM = { 0x00, 0x0A, 0xB3, 0x00, 0x00, 0x00 };
        private static byte[] MAC_TO = { 0x00, 0x0A, 0xB3, 0xFF, 0xFF, 0xFF };

        private static readonly Logger LOG = LoggerFactory.GetLogger("host.control9.2");

        /// <summary>
        /// Winlogon key whose Shell value ApplyAutoBoot, IsAutoBoot and RemoveAutoBoot read and
        /// write.
        /// </summary>
        const string REG_KEY_WIN_LOGON = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon";

        /// <summary>
        /// user32 import used only by SetMousePointerVisible, to make Windows reload the cursor
        /// scheme after the registry edits.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, uint pvParam, uint fWinIni);


        // =============================================================
        // METHODS
        // =============================================================

        #region Platform specific methods

        public override string GetName()
        {
            return "Selsatia Control 9.2";
        }

        /// <summary>
        /// Requires three things in order: the base check, the exact model string in the
        /// OEMInformation key, and at least one Ethernet interface whose MAC passes the range
        /// check. Failing any of them returns false.
        /// </summary>
        public override bool IsCurrentHost()
        {
            if (!base.IsCurrentHost())
                return false;

            #region check OEM

            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\OEMInformation", false);
            if (key == null)
            {
                LOG.LogWarning("Registry key HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\OEMInformation not found.");
                return false;
            }
            object model = key.GetValue("Model");
            // The Model value must be a string equal to the expected text. A missing value, or a
            // value of another registry type, rejects the host.
            if (!(model is string && ((string) model).Equals("Selsatia Control 9.2")))
                return false;

            #endregion

            #region check MAC address

            NetworkInterface[] netInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nInterface in netInterfaces)
            {
                // Only Ethernet adapters are considered, so a matching address on a wireless or
                // other adapter does not count.
                if (nInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
                    continue;

                byte[] macAddress = nInterface.GetPhysicalAddress().GetAddressBytes();
                for (int i = 0; i < 6; i++)
                {
                    byte value = macAddress[i];
                    if (value < MAC_FROM[i] || value > MAC_TO[i])
                    {
                        // Setting macAddress to null marks a byte out of range and stops the loop.
                        // A non-null array after the loop means all six bytes passed and the host
                        // matches.
                        macAddress = null;
                        break;
                    }
                }
                if (macAddress != null)
                {
                    return true;
                }
            }
            return false;

            #endregion
        }

        /// <summary>
        /// When base initialisation fails, this returns false without touching the configuration.
        /// Otherwise it sets this device's fixed capabilities and UI defaults, such as no closing,
        /// no file access and a hidden mouse pointer.
        /// </summary>
        public override bool Initialize()
        {
            if (!base.Initialize())
            {
                return false;
            }

            Configuration config = Configuration.GetInstance();
            config.SetCanClose(false);
            config.SetCanMonitor(true);
            config.SetCanAutoBoot(true);
            config.SetCanEnableFBWF(true);
            config.SetCanConfigureNetwork(true);
            config.SetCanAccessFiles(false);

            config.SetMousePointerEnabled(false);
            config.SetKeyboardEnabled(true);
            config.SetFullScreenEnabled(true);
            config.SetNavigationPanelEnabled(true);

            return true;
        }

        /// <summary>
        /// Hides the pointer by pointing every listed cursor role at blank.cur in the current
        /// directory. Showing resets those roles to empty strings. A missing Cursors key makes the
        /// call a no-op.
        /// </summary>
        public override void SetMousePointerVisible(bool visible)
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey("Control Panel\\Cursors", true);
            if (key == null)
            {
                return;
            }

            // The path depends on the current directory, so hiding and showing must run with the
            // same working directory for the restore check below to match.
            string blank = Path.Combine(Directory.GetCurrentDirectory(), "blank.cur");

            if (visible)
            {
                object value = key.GetValue("Arrow");
                // Restoring happens only while Arrow still holds the blank cursor path, so a
                // cursor scheme set by something else is left alone.
                if (value != null && value.Equals(blank))
                {
                    LOG.LogInfo("Restoring mouse pointer");
                    key.SetValue("AppStarting", "");
                    key.SetValue("Arrow", "");
                    key.SetValue("CrossHair", "");
                    key.SetValue("Hand", "");
                    key.SetValue("Help", "");
                    key.SetValue("IBeam", "");
                    key.SetValue("No", "");
                    key.SetValue("NWPen", "");
                    key.SetValue("SizeAll", "");
                    key.SetValue("SizeNESW", "");
                    key.SetValue("SizeNS", "");
                    key.SetValue("SizeNWSE", "");
                    key.SetValue("SizeWE", "");
                    key.SetValue("UpArrow", "");
                    key.SetValue("Wait", "");
                }
            }
            else
            {
                LOG.LogInfo("Hidding mouse pointer");
                key.SetValue("AppStarting", blank);
                key.SetValue("Arrow", blank);
                key.SetValue("CrossHair", blank);
                key.SetValue("Hand", blank);
                key.SetValue("Help", blank);
                key.SetValue("IBeam", blank);
                key.SetValue("No", blank);
                key.SetValue("NWPen", blank);
                key.SetValue("SizeAll", blank);
                key.SetValue("SizeNESW", blank);
                key.SetValue("SizeNS", blank);
                key.SetValue("SizeNWSE", blank);
                key.SetValue("SizeWE", blank);
                key.SetValue("UpArrow", blank);
                key.SetValue("Wait", blank);
            }
            const uint SPI_SETCURSORS = 0x0057;
            const uint SPIF_UPDATEINIFILE = 0x1;
            const uint SPIF_SENDCHANGE = 0x2;
            // SPI_SETCURSORS makes Windows reload the cursors from the registry. The flags write
            // the change to the user profile and broadcast it.
            SystemParametersInfo(SPI_SETCURSORS, 0, 0, (SPIF_UPDATEINIFILE | SPIF_SENDCHANGE));
        }

        /// <summary>
        /// Toggles the per-user DisableTaskMgr policy: 1 when access is disabled, 0 when enabled.
        /// </summary>
        public override void SetSystemAccess(bool enabled)
        {
            const string KEY_ACCESS = "Software\\Microsoft\\Windows\\CurrentVersion\\Policies";
            const string KEY_SYSTEM = "System";
            const string KEY_DISABLE_TASK_MANAGER = "DisableTaskMgr";

            using RegistryKey key = Registry.CurrentUser.OpenSubKey(KEY_ACCESS, true);
            if (key == null)
            {
                return;
            }

            RegistryKey subKeySystem = key.OpenSubKey(KEY_SYSTEM, true);
            if (subKeySystem == null)
            {
                // Without a System subkey the policy is absent, which already leaves the task
                // manager enabled, so the subkey is only created when disabling.
                if (enabled)
                {
                    return;
                }
                subKeySystem = key.CreateSubKey(KEY_SYSTEM);
            }

            object value = subKeySystem.GetValue(KEY_DISABLE_TASK_MANAGER);
            // Writes only when the value is missing, is not a DWORD, or disagrees. For example,
            // enabled false with a stored 0 gives false != true, so 1 is written; enabled true
            // with 0 stored skips the write.
            if (!(value is int) || enabled != ((int)value == 0))
            {
                subKeySystem.SetValue(KEY_DISABLE_TASK_MANAGER, enabled ? 0 : 1);
            }
            // The subkey is not covered by the using declaration, so it is closed explicitly.
            subKeySystem.Close();
        }

        /// <summary>
        /// Makes the running executable the Winlogon shell, so it starts in place of Explorer. UAC
        /// is switched off first, even when the checks below return early.
        /// </summary>
        public override void ApplyAutoBoot(bool allowRestart, bool showDialog)
        {
            setUacState(false);

            using RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY_WIN_LOGON, true);
            if (key == null)
            {
                return;
            }

            string entryAssembly = Assembly.GetEntryAssembly().Location;
            // Gives up when the entry assembly does not live under the current directory.
            if (!entryAssembly.StartsWith(Directory.GetCurrentDirectory()))
            {
                return;
            }

            object value = key.GetValue("Shell");
            // When Shell already names this executable, nothing below happens, including any
            // restart.
            if (!(value is string) || !((string)value).Equals(entryAssembly))
            {
                key.SetValue("Shell", entryAssembly);
                key.Flush();
                LOG.LogInfo("Auto boot set " + entryAssembly);

                FileBasedWriteFilter.Commit(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\config\\SOFTWARE");

                if (allowRestart)
                {
                    // When the configuration does not allow an immediate restart, the pending
                    // restart is only recorded through SetRestartAfterApplyingAutoBoot(true).
                    if (Configuration.GetInstance().CanRestartAfterApplyingAutoBoot())
                    {
                        // If the configuration allows it, FileBasedWriteFilter.SetEnabled(true) is
                        // called before the reboot.
                        if (Configuration.GetInstance().CanEnableFBWF())
                        {
                            FileBasedWriteFilter.SetEnabled(true);
                        }
                        if (showDialog)
                        {
                            // The notice is in German when the configured language begins with
                            // "de" in any letter case, otherwise in English. It blocks until OK is
                            // pressed, and RestartSystem(true) follows.
                            if (Configuration.GetInstance().GetLanguage().ToLower().StartsWith("de"))
                            {
                                MessageBox.Show(Application.ProductName + " wird jetzt das System neu starten. Drücken Sie OK zum Fortfahren.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly, false);
                            }
                            else
                            {
                                MessageBox.Show(Application.ProductName + " will reboot the system now. Press OK to continue.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly, false);

                            }
                        }
                        RestartSystem(true);
                    }
                    else
                    {
                        Configuration.GetInstance().SetRestartAfterApplyingAutoBoot(true);
                    }
                }
            }
        }
        
        /// <summary>
        /// True only when the executable sits under the current directory and the Shell value
        /// equals its full path.
        /// </summary>
        public override bool IsAutoBoot()
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY_WIN_LOGON, false);
            if (key == null)
            {
                return false;
            }
            string entryAssembly = Assembly.GetEntryAssembly().Location;
            if (entryAssembly.StartsWith(Directory.GetCurrentDirectory()) && key.GetValue("Shell").Equals(entryAssembly))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Puts explorer.exe back as the shell. Returns true only when the value had to change;
        /// returns false when the key is missing or the value was already explorer.exe. With
        /// allowRestart, RestartSystem(true) is called before returning.
        /// </summary>
        public override bool RemoveAutoBoot(bool allowRestart)
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY_WIN_LOGON, true);
            if (key == null)
            {
                return false;
            }
            
            object value = key.GetValue("Shell");
            if (!(value is string) || !((string)value).Equals("explorer.exe"))
            {
                key.SetValue("Shell", "explorer.exe");
                key.Flush();

                FileBasedWriteFilter.Commit(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\config\\SOFTWARE");

                LOG.LogInfo("Auto boot restored to default");

                if (allowRestart)
                {
                    RestartSystem(true);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// When enabling, sets EnableLUA to 1 and ConsentPromptBehaviorAdmin to 5; when disabling,
        /// sets both to 0. Each value is only overwritten if it already exists.
        /// </summary>
        public void setUacState(bool enable)
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", true);
            if (key == null)
            {
                LOG.LogWarning("Registry key HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System not found.");
                return;
            }
            object enableLuaValue = key.GetValue("EnableLUA");
            if (enableLuaValue == null)
            {
                LOG.LogWarning("Registry value HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\\EnableLUA not found.");
                return;
            }
            if (enable)
                key.SetValue("EnableLUA", 1);
            else
                key.SetValue("EnableLUA", 0);

            // If this value is missing, the method returns after EnableLUA has been written but
            // before the flush, commit and log below.
            object consentPromptBehaviorAdminValue = key.GetValue("ConsentPromptBehaviorAdmin");
            if (consentPromptBehaviorAdminValue == null)
            {
                LOG.LogWarning("Registry value HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\\ConsentPromptBehaviorAdmin not found.");
                return;
            }
            if (enable)
                key.SetValue("ConsentPromptBehaviorAdmin", 5);
            else
                key.SetValue("ConsentPromptBehaviorAdmin", 0);

            key.Flush();
            FileBasedWriteFilter.Commit(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\config\\SOFTWARE");
            LOG.LogInfo("setUacState to " + enable);
        }

        /// <summary>
        /// Restores the pointer and the task manager first, because a successful
        /// RemoveAutoBoot(true) reboots right away. Otherwise it reboots when forced, or closes the
        /// main form.
        /// </summary>
        public override void ReturnToDesktop(bool forceReboot)
        {
            SetMousePointerVisible(true);
            SetSystemAccess(true);

            if (RemoveAutoBoot(true))
            {
                // will close client and reboot (see RemoveAutoBoot())
            }
            else if (forceReboot)
            {
                RestartSystem(true);
            }
            else
            {
                MainForm main = MainForm.GetInstance();
                // DisableCloseInterceptor is called before Close is marshalled to the form's
                // thread with Invoke. The call is skipped when the form is already closing or
                // closed.
                main.DisableCloseInterceptor();

                LOG.LogInfo("Closing main form");
                if (!main.IsClosingOrClosed())
                {
                    main.Invoke(new MainForm.CloseCallBack(main.Close));
                }
            }
        }

        /// <summary>
        /// A null ipAddress selects DHCP. Otherwise subnetMask, gateway and dns must be non-null as
        /// well; a null one throws inside the try, is logged and yields false. Returns true only
        /// when polling sees the new settings within 30 seconds, and returns false at once when no
        /// WMI configuration object is found.
        /// </summary>
        public override bool SetNetConfiguration(string networkInterfaceID, IPAddress ipAddress, IPAddress subnetMask, IPAddress gateway, IPAddress dns)
        {
            ManagementObject adapterConfiguration = GetManagementObject(networkInterfaceID);
            if (adapterConfiguration == null)
            {
                return false;
            }

            try
            {
                if (ipAddress == null)
                { //DHCP

                    LOG.LogInfo("Enabling DHCP");
                    adapterConfiguration.InvokeMethod("EnableDHCP", null, null);

                    LOG.LogInfo("Setting auto DNS server");
                    ManagementBaseObject newDNS = adapterConfiguration.GetMethodParameters("SetDNSServerSearchOrder");
                    newDNS["DNSServerSearchOrder"] = null;
                    adapterConfiguration.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);

                    // Polls once per second for up to 30 seconds, and any address reported for the
                    // interface counts as success. On timeout, control falls through to return
                    // false.
                    DateTime timeout = DateTime.Now + TimeSpan.FromSeconds(30);
                    while (timeout > DateTime.Now)
                    {
                        System.Threading.Thread.Sleep(1000);
                        if (GetIPAddress(networkInterfaceID) != null)
                        {
                            return true;
                        }
                    }

                }
                else
                {
                    bool wasDHCP = IsDHCPEnabled(networkInterfaceID);

                    LOG.LogInfo("Setting static IP address: " + ipAddress + ", subnet mask: " + subnetMask);
                    ManagementBaseObject newIP = adapterConfiguration.GetMethodParameters("EnableStatic");
                    newIP["IPAddress"] = new string[] { ipAddress.ToString() };
                    newIP["SubnetMask"] = new string[] { subnetMask.ToString() };
                    adapterConfiguration.InvokeMethod("EnableStatic", newIP, null);

                    LOG.LogInfo("Setting gateway: " + gateway);
                    ManagementBaseObject newGateway = adapterConfiguration.GetMethodParameters("SetGateways");
                    newGateway["DefaultIPGateway"] = new string[] { gateway.ToString() };
                    newGateway["GatewayCostMetric"] = new int[] { 1 };
                    adapterConfiguration.InvokeMethod("SetGateways", newGateway, null);

                    LOG.LogInfo("Setting DNS server: " + dns);
                    ManagementBaseObject newDNS = adapterConfiguration.GetMethodParameters("SetDNSServerSearchOrder");
                    newDNS["DNSServerSearchOrder"] = new string[] { dns.ToString() };
                    adapterConfiguration.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);

                    DateTime timeout = DateTime.Now + TimeSpan.FromSeconds(30);
                    while (timeout > DateTime.Now) 
                    {
                        System.Threading.Thread.Sleep(1000);
                        // All four values must read back equal; a partial match keeps polling.
                        if (ipAddress.Equals(GetIPAddress(networkInterfaceID))
                            && subnetMask.Equals(GetSubnetMask(networkInterfaceID))
                            && gateway.Equals(GetGateway(networkInterfaceID))
                            && dns.Equals(GetDNSServer(networkInterfaceID)))
                        {
                            return true;
                        }
                    }

                    LOG.LogWarning("Couldn't set network configuration");
                    // Rolls back to DHCP only when the adapter used DHCP before and no longer
                    // does. The wait below ends early once an address appears, but the method
                    // still returns false.
                    if (wasDHCP && !IsDHCPEnabled(networkInterfaceID))
                    {
                        LOG.LogInfo("Re-Enabling DHCP");
                        adapterConfiguration.InvokeMethod("EnableDHCP", null, null);

                        LOG.LogInfo("Setting auto DNS server");
                        newDNS = adapterConfiguration.GetMethodParameters("SetDNSServerSearchOrder");
                        newDNS["DNSServerSearchOrder"] = null;
                        adapterConfiguration.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);

                        timeout = DateTime.Now + TimeSpan.FromSeconds(30);
                        while (timeout > DateTime.Now)
                        {
                            System.Threading.Thread.Sleep(1000);
                            if (GetIPAddress(networkInterfaceID) != null)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LOG.LogError("Couldn't set network configuration: " + e);
            }
            return false;
        }

        #endregion

    }
}
