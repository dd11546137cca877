/*
 * Supplies the generic Windows behaviour that hardware-specific hosts extend: OS version
 * detection, desktop-style settings and no-op lock-down methods. It also holds work shared by all
 * hosts, such as closing the main form, restarting the client or machine through WMI, listing
 * removable drives and network interfaces, and reading an interface's IPv4 settings. Every network
 * getter goes through GetNetworkInterface, so an interface without an IPv4 address reads as absent
 * everywhere, which the Control 9 polling relies on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using ENetClient.Logging;
using ENetClient.Monitor;
using ENetClient.Plugins;
using ENetClient.Settings;
using System.Management;

namespace ENetClient.Environment
{
    /// <summary>
    /// Generic host support for Windows.
    /// </summary>
    public class DefaultHost : AbstractHost
    {
        private const string STR_NO_IP4_PROPERTIES_AVAILABLE = "No IP4 properties available!";
        private static Logger LOG = LoggerFactory.GetLogger("host.windows");

        public override string GetName()
        {
            return "Windows (min. XP w. SP2)";
        }

        /// <summary>
        /// Accepts NT-family Windows from XP SP2 upward. Major version 6 or later is true, 5.2 is
        /// true, and 5.0 and earlier are false, while 5.1 depends on the service pack. For "Service
        /// Pack 3" the last word parses to 3, so the result is true. "Service Pack 1", an empty
        /// string, or a non-numeric last word all give false.
        /// </summary>
        public override bool IsCurrentHost()
        {
            OperatingSystem operatingSystem = System.Environment.OSVersion;
            if (operatingSystem.Platform != PlatformID.Win32NT) return false;
            if (operatingSystem.Version.Major < 5) return false;
            if (operatingSystem.Version.Major >= 6) return true;
            if (operatingSystem.Version.Minor < 1) return false;
            if (operatingSystem.Version.Minor >= 2) return true;
            string servicePack = operatingSystem.ServicePack;
            if (string.IsNullOrEmpty(servicePack)) return false;
            string[] servicePackWords = servicePack.Split(' ');
            try
            {
                return int.Parse(servicePackWords[servicePackWords.Length - 1]) >= 2;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false and changes nothing when auto-configuration is disabled, which also stops
        /// subclass overrides that check this result. Otherwise it applies desktop defaults: the
        /// window can close, files are reachable, there is no auto boot, write filter or full
        /// screen, and the navigation panel state is passed as null.
        /// </summary>
        public override bool Initialize()
        {
            ENetClient.Settings.Configuration settings = ENetClient.Settings.Configuration.GetInstance();
            if (!settings.IsAutoConfigureEnabled()) return false;
            settings.SetCanClose(true);
            settings.SetCanMonitor(false);
            settings.SetCanAutoBoot(false);
            settings.SetCanEnableFBWF(false);
            settings.SetCanAccessFiles(true);
            settings.SetMousePointerEnabled(true);
            settings.SetFullScreenEnabled(false);
            settings.SetNavigationPanelEnabled(null);
            return true;
        }

        /// <summary>
        /// Uses the WinForms cursor calls instead of the registry cursor settings.
        /// </summary>
        public override void SetMousePointerVisible(bool visible)
        {
          if (visible) Cursor.Show();
          else Cursor.Hide();
        }

        /// <summary>
        /// Generic Windows gets no lock-down and no auto boot: these methods do nothing, and auto
        /// boot is never reported as set or removed.
        /// </summary>
        public override void SetSystemAccess(bool enabled) {}

        public override void ApplyAutoBoot(bool allowRestart, bool showDialog) {}

        public override bool IsAutoBoot()
        {
            return false;
        }

        public override bool RemoveAutoBoot(bool allowRestart)
        {
            return false;
        }

        /// <summary>
        /// Calls the virtual overload, so a Control9Host instance runs its own
        /// ReturnToDesktop(bool) with forceReboot false.
        /// </summary>
        public override void ReturnToDesktop()
        {
            ReturnToDesktop(false);
        }

        /// <summary>
        /// Disables the close interceptor first so the close goes through. BeginInvoke queues Close
        /// on the UI thread and returns at once, and a form that is already closing is left alone.
        /// </summary>
        public override void ReturnToDesktop(bool forceReboot)
        {
            MainForm mainForm = MainForm.GetInstance();
            mainForm.DisableCloseInterceptor();
            LOG.LogInfo("Closing main form");
            if (mainForm.IsClosingOrClosed()) return;
            mainForm.BeginInvoke(new MainForm.CloseCallBack(mainForm.Close));
        }

        /// <summary>
        /// Disposes plugins and stops monitoring, then exits. The relaunch runs in a ProcessExit
        /// handler, which must be registered before Exit. The handler retries Application.Restart
        /// until it doesn't throw, then retries killing this process in the same way; neither loop
        /// has a limit.
        /// </summary>
        public override void RestartClient()
        {
            LOG.LogInfo("Restarting client...");
            PluginManager.DisposePluginInstances();
            MonitorProcess.StopMonitoring();
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                while (true)
                {
                    try
                    {
                        Application.Restart();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    break;
                }
                while (true)
                {
                    try
                    {
                        Process.GetCurrentProcess().Kill();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    break;
                }
            };
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Calls Win32Shutdown on each Win32_OperatingSystem instance through a WMI scope with
        /// privileges enabled; forced only picks one of two flag values. The process then disposes
        /// plugins, stops monitoring and exits with code 0 without waiting. A WMI exception skips
        /// that cleanup and propagates.
        /// </summary>
        public override void RestartSystem(bool forced)
        {
            LOG.LogInfo("Restarting system...");
            ManagementClass mgmtClass = new ManagementClass(new ManagementScope(ManagementPath.DefaultPath, new ConnectionOptions { EnablePrivileges = true }), new ManagementPath("Win32_OperatingSystem"), null);
            mgmtClass.Get();
            ManagementBaseObject inParams = mgmtClass.GetMethodParameters("Win32Shutdown");
            inParams["Flags"] = forced ? "6" : "2";
            inParams["Reserved"] = "0";
            foreach (ManagementObject operatingSystem in mgmtClass.GetInstances())
            {
                operatingSystem.InvokeMethod("Win32Shutdown", inParams, null);
            }
            PluginManager.DisposePluginInstances();
            MonitorProcess.StopMonitoring();
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Same sequence as RestartSystem, with different flag values.
        /// </summary>
        public override void PowerOffSystem(bool forced)
        {
            LOG.LogInfo("Powering off system...");
            ManagementClass mgmtClass = new ManagementClass(new ManagementScope(ManagementPath.DefaultPath, new ConnectionOptions { EnablePrivileges = true }), new ManagementPath("Win32_OperatingSystem"), null);
            mgmtClass.Get();
            ManagementBaseObject inParams = mgmtClass.GetMethodParameters("Win32Shutdown");
            inParams["Flags"] = forced ? "12" : "8";
            inParams["Reserved"] = "0";
            foreach (ManagementObject operatingSystem in mgmtClass.GetInstances())
            {
                operatingSystem.InvokeMethod("Win32Shutdown", inParams, null);
            }
            PluginManager.DisposePluginInstances();
            MonitorProcess.StopMonitoring();
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Walks each disk to its partitions and their logical disks through WMI associations. It
        /// keeps only disks whose interface type contains "usb" or whose media type contains
        /// "external", and USB wins when both match. The result is a flat list of label and path
        /// pairs with one counter per kind. For example, two USB sticks and one external disk give
        /// ["USB drive 0","E:/","USB drive 1","F:/","External drive 0","G:/"].
        /// </summary>
        public override string[] GetRemovableDrives()
        {
            List<string> retList = new List<string>();
            int usbDevNum = 0, extDevNum = 0;
            foreach (ManagementObject diskDrive in new ManagementObjectSearcher("select DeviceID, InterfaceType, MediaType from Win32_DiskDrive").Get())
            {
                foreach (ManagementObject partition in new ManagementObjectSearcher($"associators of {{Win32_DiskDrive.DeviceID='{diskDrive["DeviceID"]}'}} where AssocClass = Win32_DiskDriveToDiskPartition").Get())
                {
                    if (partition == null) continue;
                    foreach (ManagementObject logicalDrive in new ManagementObjectSearcher($"associators of {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} where AssocClass= Win32_LogicalDiskToPartition").Get())
                    {
                        if (logicalDrive == null) continue;
                        // Looks the logical disk up again by name and uses the first result's
                        // DeviceID as the path.
                        ManagementObjectCollection.ManagementObjectEnumerator driveEnumerator = new ManagementObjectSearcher($"select DeviceID from Win32_LogicalDisk where Name='{logicalDrive["Name"]}'").Get().GetEnumerator();
                        driveEnumerator.MoveNext();
                        ManagementObject iterableDrive = driveEnumerator.Current as ManagementObject;
                        bool usb = diskDrive["InterfaceType"].ToString().ToLowerInvariant().Contains("usb");
                        bool extDrive = diskDrive["MediaType"].ToString().ToLowerInvariant().Contains("external");
                        if (!usb && !extDrive) continue;
                        retList.Add(usb ? ("USB drive " + usbDevNum++) : ("External drive " + extDevNum++));
                        retList.Add(iterableDrive["DeviceID"] + "/");
                    }
                }
            }
            return retList.ToArray();
        }

        /// <summary>
        /// Gives a flat array of pairs: each Ethernet or Wi-Fi interface that is up and supports
        /// IPv4 adds its Id at an even index and its Description right after it.
        /// </summary>
        public override string[] GetNetworkInterfaces()
        {
            List<string> ifaces = new List<string>();
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet) continue;;
                if (networkInterface.OperationalStatus != OperationalStatus.Up || !networkInterface.Supports(NetworkInterfaceComponent.IPv4)) continue;
                ifaces.Add(networkInterface.Id);
                ifaces.Add(networkInterface.Description);
            }
            return ifaces.ToArray();
        }

        /// <summary>
        /// Matches the interface by Id and returns it together with its first IPv4 unicast address
        /// in the out parameter. An interface that has no IPv4 address yields null, so every getter
        /// below treats it as missing.
        /// </summary>
        protected NetworkInterface GetNetworkInterface(string networkInterfaceID, out UnicastIPAddressInformation ipAddressInformation)
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!networkInterface.Id.Equals(networkInterfaceID)) continue;
                foreach (UnicastIPAddressInformation ipInfo in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (ipInfo.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    ipAddressInformation = ipInfo;
                    return networkInterface;
                }
            }
            ipAddressInformation = null;
            return null;
        }

        protected ManagementObject GetManagementObject(string networkInterfaceID)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again and the ID stays a valid WQL literal. A null ID becomes
            // an empty string.
            string escapedID = (networkInterfaceID ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='" + escapedID + "'");
            ManagementObjectCollection objCol = searcher.Get();
            // No matching adapter gives null; if several match, the first one is used.
            if (objCol.Count == 0) return null;
            ManagementObjectCollection.ManagementObjectEnumerator enumerator = objCol.GetEnumerator();
            enumerator.MoveNext();
            return enumerator.Current as ManagementObject;
        }

        public override IPAddress GetIPAddress(string networkInterfaceID)
        {
            UnicastIPAddressInformation unicastIPAddressInformation;
            // Null when the interface is missing or has no IPv4 address.
            return null == GetNetworkInterface(networkInterfaceID, out unicastIPAddressInformation) ? null : unicastIPAddressInformation.Address;
        }

        public override PhysicalAddress GetMAC(string networkInterfaceID)
        {
            UnicastIPAddressInformation unicastIPAddressInformation;
            NetworkInterface networkInterface = GetNetworkInterface(networkInterfaceID, out unicastIPAddressInformation);
            return null == networkInterface ? null : networkInterface.GetPhysicalAddress();
        }

        public override IPAddress GetSubnetMask(string networkInterfaceID)
        {
            UnicastIPAddressInformation unicastIPAddressInformation;
            return null == GetNetworkInterface(networkInterfaceID, out unicastIPAddressInformation) ? null : unicastIPAddressInformation.IPv4Mask;
        }

        public override IPAddress GetGateway(string networkInterfaceID)
        {
            UnicastIPAddressInformation unicastIPAddressInformation;
            NetworkInterface networkInterface = GetNetworkInterface(networkInterfaceID, out unicastIPAddressInformation);
            if (null == networkInterface) return null;
            foreach (GatewayIPAddressInformation gateway in networkInterface.GetIPProperties().GatewayAddresses)
            {
                // Returns the first IPv4 gateway; IPv6 entries are skipped, and null means there
                // is none.
                if (gateway.Address.AddressFamily == AddressFamily.InterNetwork) return gateway.Address;
            }
            return null;
        }

        public override IPAddress GetDNSServer(string networkInterfaceID)
        {
            UnicastIPAddressInformation unicastIPAddressInformation;
            NetworkInterface networkInterface = GetNetworkInterface(networkInterfaceID, out unicastIPAddressInformation);
            if (null == networkInterface) return null;
            foreach (IPAddress dnsAddress in networkInterface.GetIPProperties().DnsAddresses)
            {
                // Same rule for DNS servers: the first IPv4 entry is returned.
                if (dnsAddress.AddressFamily == AddressFamily.InterNetwork) return dnsAddress;
            }
            return null;
        }

        /// <summary>
        /// False when the interface is missing or has no IPv4 address, so an absent interface can't
        /// be told apart from a static one.
        /// </summary>
        public override bool IsDHCPEnabled(string networkInterfaceID)
        {
            UnicastIPAddressInformation unicastIPAddressInformation;
            NetworkInterface networkInterface = GetNetworkInterface(networkInterfaceID, out unicastIPAddressInformation);
            if (null == networkInterface) return false;
            IPv4InterfaceProperties ipv4Properties = networkInterface.GetIPProperties().GetIPv4Properties();
            if (null == ipv4Properties)
            {
                LOG.LogError(STR_NO_IP4_PROPERTIES_AVAILABLE);
                return false;
            }
            return ipv4Properties.IsDhcpEnabled;
        }

        /// <summary>
        /// Reports success without touching the adapter. Control9Host overrides this method to
        /// apply the settings.
        /// </summary>
        public override bool SetNetConfiguration(string networkInterfaceID, IPAddress ipAddress, IPAddress subnetMask, IPAddress gateway, IPAddress dns)
        {
          return true;
        }
    }
}
