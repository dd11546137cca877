using System.Net.NetworkInformation;

namespace hs_client_framework
{
    public static class NetUtils
    {
        /// <summary>
        /// The MAC this client is known by: the system id the client set (from the page's
        /// current MAC), else the address of the first running network card that is not the
        /// loopback, as 12 uppercase hex digits ("001A2B3C4D5E"); "" when there is none.
        /// </summary>
        public static string RequestMACAddress()
        {
            if (!string.IsNullOrEmpty(CQuadEnvironment._item.systemId))
                return CQuadEnvironment._item.systemId;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && nic.GetPhysicalAddress().GetAddressBytes().Length == 6)
                    return nic.GetPhysicalAddress().ToString();
            }
            return "";
        }
    }
}
