using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelroRio.Util
{
    /// <summary>
    /// What the update server is told about this machine.
    /// </summary>
    internal static class SystemInfo
    {
        /// <summary>
        /// The CPU id; where CpuSerial is not supported (every 64-bit process), the MAC address.
        /// </summary>
        public static string GetUniqueID()
        {
            try
            {
                using (CpuSerial cpu = new CpuSerial())
                {
                    byte[] id = new byte[4];
                    cpu.GetCpuId(id);
                    return BitConverter.ToUInt32(id, 0).ToString("X8");
                }
            }
            catch (NotSupportedException)
            {
                foreach (NetworkInterface nic in GetUpInterfaces())
                {
                    string mac = nic.GetPhysicalAddress().ToString();
                    if (mac.Length != 0)
                    {
                        return mac;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The first IPv4 address of an interface that is up, other than loopback.
        /// </summary>
        public static string GetIP()
        {
            foreach (NetworkInterface nic in GetUpInterfaces())
            {
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (AddressFamily.InterNetwork == address.Address.AddressFamily)
                    {
                        return address.Address.ToString();
                    }
                }
            }
            return string.Empty;
        }

        private static System.Collections.Generic.IEnumerable<NetworkInterface> GetUpInterfaces()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (OperationalStatus.Up == nic.OperationalStatus && NetworkInterfaceType.Loopback != nic.NetworkInterfaceType)
                {
                    yield return nic;
                }
            }
        }
    }
}
