/*
 * Finds the local IPv4 address to report and checks whether a host answers a ping.
 * GetBestPrimaryIp walks the IP-enabled adapter configurations from WMI, reads each one through
 * FirstAddress, and returns the NoIp text rather than throwing when nothing fits or the query
 * fails.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using DorneNia.Core;

namespace DorneNia.Services
{
    internal static class NetworkService
    {
        /// <summary>
        /// Returned in place of an address, so callers compare against this text rather than
        /// against null.
        /// </summary>
        public const string NoIp = "IP 확인 불가";

        /// <summary>가장 적절한 로컬 IPv4. 가상/블루투스 어댑터와 169.x 주소는 빼고, 유선 어댑터를 먼저 고른다.</summary>
        public static string GetBestPrimaryIp()
        {
            string wired = "";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=TRUE"))
                using (var configs = searcher.Get())
                {
                    foreach (ManagementBaseObject cfg in configs)
                    {
                        // Matching uses the lowercased adapter description. Lowercasing does not
                        // affect the Korean wireless wording.
                        string desc = (cfg["Description"] as string ?? "").ToLowerInvariant();
                        if (desc.Contains("virtual") || desc.Contains("vmware") || desc.Contains("bluetooth")) continue;
                        string ip = FirstAddress(cfg);
                        // Skips addresses starting with "169." (link-local) and any address
                        // containing a colon (IPv6).
                        if (string.IsNullOrEmpty(ip) || ip.StartsWith("169.") || ip.Contains(":")) continue;
                        if (!(desc.Contains("wi-fi") || desc.Contains("wireless") || desc.Contains("무선"))) { wired = ip; break; }
                        if (wired == "") wired = ip;
                    }
                    // This fallback pass revisits every configuration, including the virtual and
                    // Bluetooth ones excluded above.
                    if (wired == "")
                    {
                        // 2차: 그래도 없으면 처음 찾은 IPv4
                        foreach (ManagementBaseObject cfg in configs)
                        {
                            string ip = FirstAddress(cfg);
                            if (!string.IsNullOrEmpty(ip) && !ip.StartsWith("169.") && ip.Contains(".") && !ip.Contains(":"))
                            { wired = ip; break; }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Warn("IP 확인 실패: " + ex.Message); }
            return wired == "" ? NoIp : wired;
        }

        /// <summary>
        /// Only the first entry of the IPAddress array is considered. A missing array or any read
        /// error gives null.
        /// </summary>
        private static string FirstAddress(ManagementBaseObject adapter)
        {
            try
            {
                var addresses = adapter["IPAddress"] as string[];
                if (addresses != null && addresses.Length > 0) return addresses[0];
            }
            catch { }
            return null;
        }

        /// <summary>대상에 ping 을 보내 응답이 있으면 true 를 돌려준다.</summary>
        public static async Task<bool> PingAsync(string host, int timeoutMs)
        {
            try
            {
                using (var ping = new Ping())
                {
                    // Any exception, such as an unresolvable host name, and any status other than
                    // Success give false. The timeout is in milliseconds.
                    PingReply reply = await ping.SendPingAsync(host, timeoutMs);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch { return false; }
        }
    }
}
