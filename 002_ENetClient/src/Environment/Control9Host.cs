/*
 * Adapts the client to Control 9 hardware, which it recognises by Ethernet MAC range after the
 * generic Windows check. It locks the machine down through the registry: cursors are swapped for a
 * blank image, Task Manager is disabled, and the Winlogon shell is replaced by the client
 * executable so the client starts instead of Explorer. Changes to the machine hive are committed
 * through the file-based write filter. ReturnToDesktop undoes these steps, and SetNetConfiguration
 * reconfigures adapters through WMI and polls until the change shows.
 */
using System;
using System.IO;
using System.Reflection;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using ENetClient.Environment.Utils;
using ENetClient.Logging;
using ENetClient.Monitor;
using ENetClient.Plugins;
using ENetClient.Settings;
using System.Management;

namespace ENetClient.Environment
{
    /// <summary>
    /// Host support for SELSATIA Control 9.
    /// </summary>
    public class Control9Host : DefaultHost
    {
        private const string GC_CONFIG_XML_PATH_SUFFIX = "/Selsatia/SelsatiaControl/gc_config.xml";
        private const string SYSTEM_ELEMENT_NAME = "system";
        private const string MASTER_ATTRIBUTE_NAME = "master";
        private const string CONTROL9_MASTER = "control9";
        /// <summary>
        /// Inclusive bounds for each byte of a Control 9 MAC: byte i of an address is compared with
        /// position i of both arrays.
        /// </summary>
        private static byte[] MAC_FROM = new byte[] { 0x00, 0x0A, 0xB3, 0x0A, 0x50, 0x00 };
        private static byte[] MAC_TO = new byte[] { 0x00, 0x0A, 0xB3, 0x0A, 0x9F, 0xFF };
        private static Logger LOG = LoggerFactory.GetLogger("host.control9");

        /// <summary>
        /// Win32 call made after the cursor registry values have been written.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, uint pvParam, uint fWinIni);

        public override string GetName()
        {
            return "SELSATIA Control 9";
        }

        /// <summary>
        /// Requires the DefaultHost OS check first, then scans only Ethernet interfaces. For
        /// 00-0A-B3-0A-60-12 every byte fits (byte 4: 0x50 ≤ 0x60 ≤ 0x9F), so the method returns
        /// true. For 00-0A-B3-0A-A0-00 the check fails at byte 4 and the next interface is tried.
        /// </summary>
        public override bool IsCurrentHost()
        {
            if (!base.IsCurrentHost()) return false;
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet) continue;
                byte[] macAddress = networkInterface.GetPhysicalAddress().GetAddressBytes();
                for (int i = 0; i < 6; i++)
                {
                    byte macPart = macAddress[i];
                    if (macPart >= MAC_FROM[i] && macPart <= MAC_TO[i])
                    {
                        continue;
                    }
                    macAddress = null;
                    break;
                }
                if (macAddress != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Base Initialize returns false when auto-configuration is off, and then none of these
        /// settings are written. Otherwise the base's desktop defaults are applied first and the
        /// lines below overwrite them, so this call order matters.
        /// </summary>
        public override bool Initialize()
        {
            if (!base.Initialize()) return false;
            ENetClient.Settings.Configuration settings = ENetClient.Settings.Configuration.GetInstance();
            settings.SetCanClose(false);
            settings.SetCanMonitor(true);
            settings.SetCanAutoBoot(true);
            settings.SetCanEnableFBWF(true);
            settings.SetCanConfigureNetwork(true);
            settings.SetCanAccessFiles(false);
            settings.SetMousePointerEnabled(false);
            settings.SetKeyboardEnabled(true);
            settings.SetFullScreenEnabled(true);
            settings.SetNavigationPanelEnabled(true);
            return true;
        }

        /// <summary>
        /// Hiding always writes the blank cursor path into every listed cursor entry for the
        /// current user. Showing restores only when Arrow still equals that exact path, and
        /// restored entries become empty strings rather than their earlier values.
        /// </summary>
        public override void SetMousePointerVisible(bool visible)
        {
            using RegistryKey mouseCursorKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Control Panel\\Cursors", true);
            if(null == mouseCursorKey) return;
            // The path is built from the working directory at call time. A restore therefore only
            // matches if the working directory is the same as when the pointer was hidden.
            string curPath = Path.Combine(Directory.GetCurrentDirectory(), "blank.cur");
            if (visible)
            {
                object val = mouseCursorKey.GetValue("Arrow");
                if (null != val && val.Equals(curPath))
                {
                    LOG.LogInfo("Restoring mouse pointer");
                    mouseCursorKey.SetValue("AppStarting", "");
                    mouseCursorKey.SetValue("Arrow", "");
                    mouseCursorKey.SetValue("CrossHair", "");
                    mouseCursorKey.SetValue("Hand", "");
                    mouseCursorKey.SetValue("Help", "");
                    mouseCursorKey.SetValue("IBeam", "");
                    mouseCursorKey.SetValue("No", "");
                    mouseCursorKey.SetValue("NWPen", "");
                    mouseCursorKey.SetValue("SizeAll", "");
                    mouseCursorKey.SetValue("SizeNESW", "");
                    mouseCursorKey.SetValue("SizeNS", "");
                    mouseCursorKey.SetValue("SizeNWSE", "");
                    mouseCursorKey.SetValue("SizeWE", "");
                    mouseCursorKey.SetValue("UpArrow", "");
                    mouseCursorKey.SetValue("Wait", "");
                }
            }
            else
            {
                LOG.LogInfo("Hidding mouse pointer");
                mouseCursorKey.SetValue("AppStarting", curPath);
                mouseCursorKey.SetValue("Arrow", curPath);
                mouseCursorKey.SetValue("CrossHair", curPath);
                mouseCursorKey.SetValue("Hand", curPath);
                mouseCursorKey.SetValue("Help", curPath);
                mouseCursorKey.SetValue("IBeam", curPath);
                mouseCursorKey.SetValue("No", curPath);
                mouseCursorKey.SetValue("NWPen", curPath);
                mouseCursorKey.SetValue("SizeAll", curPath);
                mouseCursorKey.SetValue("SizeNESW", curPath);
                mouseCursorKey.SetValue("SizeNS", curPath);
                mouseCursorKey.SetValue("SizeNWSE", curPath);
                mouseCursorKey.SetValue("SizeWE", curPath);
                mouseCursorKey.SetValue("UpArrow", curPath);
                mouseCursorKey.SetValue("Wait", curPath);
            }
            // Runs on both branches, including a show request that changed nothing.
            SystemParametersInfo(0x0057, 0, 0, 0x03);
        }

        /// <summary>
        /// Maps enabled to the DisableTaskMgr value: true writes 0 and false writes 1. The System
        /// key is created only when disabling; enabling with no key present just returns. An
        /// existing integer that already matches, such as 0 when enabled is true, causes no write.
        /// </summary>
        public override void SetSystemAccess(bool enabled)
        {
            using RegistryKey policiesKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies", true);
            if (null == policiesKey) return;
            RegistryKey systemKey = policiesKey.OpenSubKey("System", true);
            if (systemKey == null)
            {
                if (enabled) return;
                systemKey = policiesKey.CreateSubKey("System");
            }
            using (systemKey)
            {
                object taskManagerDisabledValue = systemKey.GetValue("DisableTaskMgr");
                if (taskManagerDisabledValue is int && enabled == ((int)taskManagerDisabledValue == 0)) return;
                systemKey.SetValue("DisableTaskMgr", enabled ? 0 : 1);
            }
        }

        /// <summary>
        /// Makes the entry executable the Winlogon shell. It returns early, without committing or
        /// restarting, when the key can't be opened, when the executable isn't under the working
        /// directory, or when Shell already holds this path. With allowRestart, a call while
        /// CanRestartAfterApplyingAutoBoot is false only sets that flag and returns. A call with
        /// the flag already set enables the write filter if allowed, optionally shows a notice, and
        /// reboots.
        /// </summary>
        public override void ApplyAutoBoot(bool allowRestart, bool showDialog)
        {
            using RegistryKey winlogonKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", true);
            if(null == winlogonKey) return;
            string location = Assembly.GetEntryAssembly().Location;
            // A plain string-prefix test: the executable must sit in or below the current
            // directory.
            if (!location.StartsWith(Directory.GetCurrentDirectory())) return;
            object value = winlogonKey.GetValue("Shell");
            if (value is string && ((string)value).Equals(location)) return;
            winlogonKey.SetValue("Shell", location);
            winlogonKey.Flush();
            LOG.LogInfo("Auto boot set");
            // Flush writes the key out first; the commit then targets the SOFTWARE hive file under
            // the system folder.
            FileBasedWriteFilter.Commit(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\config\\SOFTWARE");
            if (!allowRestart) return;
            if (!Configuration.GetInstance().CanRestartAfterApplyingAutoBoot())
            {
                Configuration.GetInstance().SetRestartAfterApplyingAutoBoot(true);
                return;
            }
            // The filter is enabled after the commit and just before the reboot, and only when the
            // configuration allows it.
            if (Configuration.GetInstance().CanEnableFBWF())
            {
                FileBasedWriteFilter.SetEnabled(true);
            }
            if (showDialog)
            {
                // Any language code starting with "de", in any letter case, gets the German text,
                // and every other language gets English. Show blocks until OK is pressed.
                if (Configuration.GetInstance().GetLanguage().ToLower().StartsWith("de"))
                {
                    MessageBox.Show(
                        Application.ProductName + " wird jetzt das System neu starten. Drücken Sie OK zum Fortfahren.",
                        "Info",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.DefaultDesktopOnly,
                        false
                    );
                }
                else
                {
                    MessageBox.Show(
                        Application.ProductName + " will reboot the system now. Press OK to continue.",
                        "Info",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.DefaultDesktopOnly,
                        false
                    );
                }
            }
            // Forced restart. RestartSystem ends the process, so nothing after this runs.
            RestartSystem(true);
        }

        /// <summary>
        /// Read-only check that mirrors ApplyAutoBoot: it is true only when the executable is under
        /// the working directory and Shell equals its path.
        /// </summary>
        public override bool IsAutoBoot()
        {
            using RegistryKey winlogonKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", false);
            if(null == winlogonKey) return false;
            string location = Assembly.GetEntryAssembly().Location;
            if (!location.StartsWith(Directory.GetCurrentDirectory())) return false;
            return winlogonKey.GetValue("Shell").Equals(location);
        }

        /// <summary>
        /// Resets Shell to explorer.exe and commits it as ApplyAutoBoot does. It returns false,
        /// with no change, when the key can't be opened or Shell already holds explorer.exe. With
        /// allowRestart the process exits during the restart, before true is returned.
        /// </summary>
        public override bool RemoveAutoBoot(bool allowRestart)
        {
            using RegistryKey winlogonKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", true);
            if(null == winlogonKey) return false;
            object value = winlogonKey.GetValue("Shell");
            if (value is string && ((string)value).Equals("explorer.exe")) return false;
            winlogonKey.SetValue("Shell", "explorer.exe");
            winlogonKey.Flush();
            FileBasedWriteFilter.Commit(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\config\\SOFTWARE");
            LOG.LogInfo("Auto boot restored to default");
            if (allowRestart) RestartSystem(true);
            return true;
        }

        /// <summary>
        /// Undoes the lock-down in this order: cursors, then Task Manager, then the shell. If
        /// RemoveAutoBoot rewrote the shell, the system has already rebooted. Otherwise forceReboot
        /// restarts anyway; without it the main form is closed with Invoke, which waits for the UI
        /// thread, unlike DefaultHost's BeginInvoke.
        /// </summary>
        public override void ReturnToDesktop(bool forceReboot)
        {
            SetMousePointerVisible(true);
            SetSystemAccess(true);
            if (RemoveAutoBoot(true)) return;
            if (forceReboot)
            {
                RestartSystem(true);
                return;
            }
            MainForm mainForm = MainForm.GetInstance();
            mainForm.DisableCloseInterceptor();
            LOG.LogInfo("Closing main form");
            if (mainForm.IsClosingOrClosed()) return;
            mainForm.Invoke(new MainForm.CloseCallBack(mainForm.Close));
        }

        /// <summary>
        /// Applies settings through the adapter's WMI configuration object, then polls the live
        /// interface until it shows them. A null ipAddress means DHCP with automatic DNS; otherwise
        /// all four static values are set. It returns false when the adapter isn't found, when
        /// polling times out, or when a step throws. In the static branch, a null mask, gateway or
        /// DNS throws on ToString and ends up in the catch.
        /// </summary>
        public override bool SetNetConfiguration(string networkInterfaceID, IPAddress ipAddress, IPAddress subnetMask, IPAddress gateway, IPAddress dns)
        {
            ManagementObject adapterConfiguration = GetManagementObject(networkInterfaceID);
            if (adapterConfiguration == null) return false;
            try
            {
                if (ipAddress == null)
                {
                    LOG.LogInfo("Enabling DHCP");
                    adapterConfiguration.InvokeMethod("EnableDHCP", null, null);
                    LOG.LogInfo("Setting auto DNS server");
                    ManagementBaseObject setNameServer = adapterConfiguration.GetMethodParameters("SetDNSServerSearchOrder");
                    // A null search order clears static DNS servers so DHCP can supply them.
                    setNameServer["DNSServerSearchOrder"] = null;
                    adapterConfiguration.InvokeMethod("SetDNSServerSearchOrder", setNameServer, null);
                    DateTime timeout = DateTime.Now + TimeSpan.FromSeconds(30);
                    while (timeout > DateTime.Now)
                    {
                        Thread.Sleep(1000);
                        // Checks once a second for up to 30 seconds. GetIPAddress becomes non-null
                        // as soon as the interface has any IPv4 address.
                        if (GetIPAddress(networkInterfaceID) != null) return true;
                    }
                }
                else
                {
                    // Read before EnableStatic so that a failed attempt knows whether DHCP was on
                    // before.
                    bool dhcpEnabled = IsDHCPEnabled(networkInterfaceID);
                    LOG.LogInfo("Setting static IP address: " + ipAddress + ", subnet mask: " + subnetMask);
                    ManagementBaseObject setIP = adapterConfiguration.GetMethodParameters("EnableStatic");
                    setIP["IPAddress"] = new string[] { ipAddress.ToString() };
                    setIP["SubnetMask"] = new string[] { subnetMask.ToString() };
                    adapterConfiguration.InvokeMethod("EnableStatic", setIP, null);
                    LOG.LogInfo("Setting gateway: " + gateway);
                    ManagementBaseObject setGateway = adapterConfiguration.GetMethodParameters("SetGateways");
                    setGateway["DefaultIPGateway"] = new string[] { gateway.ToString() };
                    setGateway["GatewayCostMetric"] = new int[] { 1 };
                    adapterConfiguration.InvokeMethod("SetGateways", setGateway, null);
                    LOG.LogInfo("Setting DNS server: " + dns);
                    ManagementBaseObject setDNS = adapterConfiguration.GetMethodParameters("SetDNSServerSearchOrder");
                    setDNS["DNSServerSearchOrder"] = new string[] { dns.ToString() };
                    adapterConfiguration.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                    DateTime timeout = DateTime.Now + TimeSpan.FromSeconds(30);
                    while (timeout > DateTime.Now)
                    {
                        Thread.Sleep(1000);
                        // All four read-backs must equal the requested values in the same poll;
                        // any mismatch waits another second.
                        if (!ipAddress.Equals(GetIPAddress(networkInterfaceID))) continue;
                        if (!subnetMask.Equals(GetSubnetMask(networkInterfaceID))) continue;
                        if (!gateway.Equals(GetGateway(networkInterfaceID))) continue;
                        if (!dns.Equals(GetDNSServer(networkInterfaceID))) continue;
                        return true;
                    }
                    LOG.LogWarning("Couldn't set network configuration");
                    // Falls back to DHCP only when it was on before and is off now; otherwise the
                    // adapter keeps whatever state it ended in.
                    if(!dhcpEnabled || IsDHCPEnabled(networkInterfaceID)) return false;
                    LOG.LogInfo("Re-Enabling DHCP");
                    adapterConfiguration.InvokeMethod("EnableDHCP", null, null);
                    LOG.LogInfo("Setting auto DNS server");
                    setDNS = adapterConfiguration.GetMethodParameters("SetDNSServerSearchOrder");
                    setDNS["DNSServerSearchOrder"] = null;
                    adapterConfiguration.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                    timeout = DateTime.Now + TimeSpan.FromSeconds(30);
                    while (timeout > DateTime.Now)
                    {
                        Thread.Sleep(1000);
                        // Waits for an address, but the method still returns false because the
                        // static setup failed.
                        if (GetIPAddress(networkInterfaceID) != null) break;
                    }
                }
            }
            catch (Exception e) { LOG.LogError("Couldn't set network configuration: " + e); }
            // Also reached when the DHCP branch waited 30 seconds without getting an address.
            return false;
        }
    }
}
