/*
 * Derives a machine identifier from the network adapters and keeps no state. GetUUID drops
 * loopback and tunnel adapters and keeps only 6-byte physical addresses that are not all zero. It
 * puts adapters that are up first and breaks ties by ordinal text order, so the same set of
 * adapters gives the same answer on every run. It returns an empty string when no adapter
 * qualifies or the adapter list cannot be read.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Miravik.Model
{
    /// <summary>
    /// 本机标识（作为 Mac 随登录、找回密码一同发送），同一台机器每次运行结果相同。
    /// </summary>
    public static class UUIDHelper
    {
        /// <summary>
        /// 取本机非回环网卡的物理地址（已连接的网卡优先，其次按地址排序取第一块），
        /// 格式如 00-FC-FF-FE-00-01；没有网卡时返回空字符串。
        /// </summary>
        public static string GetUUID()
        {
            try
            {
                // OrderByDescending on a bool puts true first. Fixed-width upper-case X2 bytes
                // joined by hyphens make ordinal text order match byte order, and FirstOrDefault
                // gives null when nothing passes the filters.
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => new { Up = n.OperationalStatus == OperationalStatus.Up, Bytes = n.GetPhysicalAddress().GetAddressBytes() })
                    .Where(n => n.Bytes.Length == 6 && n.Bytes.Any(x => x != 0))
                    .Select(n => new { n.Up, Text = string.Join("-", n.Bytes.Select(x => x.ToString("X2"))) })
                    .OrderByDescending(n => n.Up)
                    .ThenBy(n => n.Text, StringComparer.Ordinal)
                    .Select(n => n.Text)
                    .FirstOrDefault();
                return address ?? string.Empty;
            }
            catch (NetworkInformationException)
            {
                return string.Empty;
            }
        }
    }
}
