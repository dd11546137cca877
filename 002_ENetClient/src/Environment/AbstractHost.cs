using System;
using System.Net;
using System.Net.NetworkInformation;

namespace ENetClient.Environment
{
    /// <summary>
    /// Platform adapter. IsCurrentHost tells whether the running machine matches this host;
    /// Initialize then applies its settings.
    /// </summary>
    public abstract class AbstractHost
    {

        public abstract string GetName();

        public abstract bool IsCurrentHost();

        /// <summary>
        /// Returns false when setup failed.
        /// </summary>
        public abstract bool Initialize();

        /// <summary>
        /// Hide/Show mouse pointer.
        /// </summary>
        public abstract void SetMousePointerVisible(bool visible);
        
        /// <summary>
        /// Enable/disable task manager or other parts depending on host
        /// </summary>
        public abstract void SetSystemAccess(bool enabled);

        /// <summary>
        /// Register program element in Autoboot for the next reboot (depending on host operating system)
        /// </summary>
        public abstract void ApplyAutoBoot(bool allowRestart, bool showDialog);

        /// <summary>
        /// Check if ENetClient will be loaded after the next boot.
        /// </summary>
        public abstract bool IsAutoBoot();

        /// <summary>
        /// Remove program element from autoboot (depending on host operating system)
        /// </summary>
        public abstract bool RemoveAutoBoot(bool allowRestart);
        
        /// <summary>
        /// Remove this client from autoboot and closes it (and if necessary also reboot the system)
        /// </summary>
        public abstract void ReturnToDesktop();
        
        /// <summary>
        /// Remove this client from autoboot and closes it (and if reboot allowed also reboot the system)
        /// </summary>
        public abstract void ReturnToDesktop(bool forceReboot);

        public abstract void RestartClient();

        /// <summary>
        /// Reboot system
        /// </summary>
        public abstract void RestartSystem(bool forced);

        /// <summary>
        /// Power off system
        /// </summary>
        public abstract void PowerOffSystem(bool forced);
        
        /// <summary>
        /// Enumerate connected storages
        /// </summary>
        /// <returns>Removable drive names</returns>
        public abstract string[] GetRemovableDrives();
        
        /// <summary>
        /// The IDs returned here are the networkInterfaceID values accepted by the methods below.
        /// </summary>
        public abstract string[] GetNetworkInterfaces();

        public abstract IPAddress GetIPAddress(string networkInterfaceID);
        public abstract PhysicalAddress GetMAC(string networkInterfaceID);
        public abstract IPAddress GetSubnetMask(string networkInterfaceID);
        public abstract IPAddress GetGateway(string networkInterfaceID);
        public abstract IPAddress GetDNSServer(string networkInterfaceID);
        public abstract bool IsDHCPEnabled(string networkInterfaceID);
        /// <summary>
        /// Returns whether the configuration was applied.
        /// </summary>
        public abstract bool SetNetConfiguration(string networkInterfaceID, IPAddress ipAddress, IPAddress subnetMask, IPAddress gateway, IPAddress dns);
    }
}
