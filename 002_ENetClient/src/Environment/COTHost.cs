/*
 * Recognises Charge Office Terminal hardware from Ethernet MAC addresses, on top of the Control 9
 * detection it inherits. IsCurrentHost succeeds only if the Control 9 check passes first and then
 * some Ethernet interface has a MAC whose every byte lies within the bounds below. All other
 * behaviour comes from Control9Host.
 */
using System.Net.NetworkInformation;
using ENetClient.Logging;

namespace ENetClient.Environment
{
    /// <summary>
    /// Host support for SELSATIA Charge Office Terminal.
    /// </summary>
    public class COTHost : Control9Host
    {
        private static byte[] MAC_FROM = new byte[] { 0x00, 0x0A, 0xB3, 0x30, 0x00, 0x00 };
        private static byte[] MAC_TO = new byte[] { 0x00, 0x0A, 0xB3, 0x30, 0x2F, 0xFF };
        private static Logger LOG = LoggerFactory.GetLogger("host.cot");

        public override string GetName()
        {
            return "SELSATIA Charge Office Terminal";
        }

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
                    // Each byte is checked against its own bounds, not the address as one number.
                    // 00-0A-B3-30-2F-FF passes, while 00-0A-B3-30-30-00 fails at byte 4.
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
    }
}
