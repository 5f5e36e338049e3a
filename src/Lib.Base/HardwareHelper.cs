using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Lib.Base {
    public static class HardwareHelper {
        /// <summary>
        /// This machine's MAC (of the first interface that is up and not loopback), its name, and a
        /// code hashed from both.
        /// </summary>
        public static (string code, string mac, string computerName) GetHardwareInformation() {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            var mac = nic?.GetPhysicalAddress().ToString() ?? "";
            var computerName = Environment.MachineName;
            var code = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mac + "|" + computerName)));

            return (code, mac, computerName);
        }
    }
}
