/*
 * Reads and changes Windows network and computer-name settings for this PC's wired adapters.
 * GetWiredAdapters builds AdapterInfo snapshots from the .NET interface list. ReadConfig combines
 * a snapshot with the adapter's Tcpip registry key into a NetConfig, and ApplyConfig or ApplyDhcp
 * writes such a config back through netsh, skipping some steps whose current state already
 * matches. ApplyStaticIp writes user-entered values, and IsLocalAddress and SomeoneAnswers report
 * whether an address is held by this PC or answers a ping. The Apply methods and RenamePc return
 * null on success and a Korean message otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using DorneNia.Services;

namespace DorneNia.Connect.Services
{
    /// <summary>
    /// Holds no state apart from the VirtualWords table, so every call queries the system again.
    /// </summary>
    public static class NetworkService
    {
        // 블루투스·WireGuard 같은 건 Ethernet 타입이라도 제외한다.
        private static readonly string[] VirtualWords = {
            "virtual","hyper-v","vmware","virtualbox","vbox","bluetooth","tap-","tap ","wan miniport",
            "loopback","vpn","wireguard","tailscale","zerotier","npcap","teredo"
        };

        /// <summary>
        /// Returns one AdapterInfo per wired, non-virtual interface, ordered for display; an
        /// adapter whose IP properties cannot be read is still listed with its address fields left
        /// at their defaults.
        /// </summary>
        public static List<AdapterInfo> GetWiredAdapters()
        {
            var result = new List<AdapterInfo>();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only these five Ethernet interface types pass; Wi-Fi, loopback, tunnel and all
                // other types are skipped here.
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                    && ni.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet
                    && ni.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT
                    && ni.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx
                    && ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet3Megabit) continue;

                // Name and description are joined so that a marker in either one matches.
                var lowerName = (ni.Name + " " + ni.Description).ToLowerInvariant();
                // vEthernet 같은 가상 어댑터를 한 번 더 걸러낸다.
                if (VirtualWords.Any(w => lowerName.Contains(w)) || ni.Name.StartsWith("vEthernet", StringComparison.OrdinalIgnoreCase)) continue;

                var a = new AdapterInfo
                {
                    Name = ni.Name,
                    Description = ni.Description,
                    Id = ni.Id ?? "",
                    Mac = FormatMac(ni),
                    IsUp = ni.OperationalStatus == OperationalStatus.Up,
                };

                // If reading IP properties throws, the adapter stays in the list with whatever
                // fields were filled before the exception.
                try
                {
                    var props = ni.GetIPProperties();
                    // Only the first IPv4 unicast address is kept; further addresses and IPv6
                    // entries are ignored.
                    var uni = props.UnicastAddresses
                        .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (uni != null)
                    {
                        a.IPv4 = uni.Address.ToString();
                        // IPv4Mask can be null, so the mask falls back to an empty string.
                        a.Mask = uni.IPv4Mask != null ? uni.IPv4Mask.ToString() : "";
                    }
                    var gw = props.GatewayAddresses
                        .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (gw != null) a.Gateway = gw.Address.ToString();
                    // DNS servers are joined with ", "; ReadConfig later splits on both comma and
                    // space to get the list back.
                    a.Dns = string.Join(", ", props.DnsAddresses
                        .Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                        .Select(d => d.ToString()));
                    // A separate try keeps the addresses already read if the DHCP flag cannot be
                    // read; IsDhcp then stays false.
                    try { a.IsDhcp = props.GetIPv4Properties().IsDhcpEnabled; }
                    catch { }
                }
                catch { }

                result.Add(a);
            }
            // Sorting puts connected adapters first, then names starting with 이더넷 or Ethernet,
            // then alphabetical order. For example, a disconnected "Ethernet" sorts after a
            // connected adapter named "LAN 1".
            return result
                .OrderByDescending(a => a.IsUp)                                // 케이블이 꽂힌 선을 먼저.
                .ThenByDescending(a => a.Name.StartsWith("이더넷") || a.Name.StartsWith("Ethernet", StringComparison.OrdinalIgnoreCase))  // 빈 "이더넷 2" 같은 것으로 밀리지 않게.
                .ThenBy(a => a.Name)
                .ToList();
        }

        /// <summary>
        /// Formats the hardware address as hyphen-separated uppercase hex pairs, so six bytes give
        /// "00-1A-2B-3C-4D-5E"; an empty or unreadable address gives "".
        /// </summary>
        private static string FormatMac(NetworkInterface ni)
        {
            try
            {
                var bytes = ni.GetPhysicalAddress().GetAddressBytes();
                return bytes.Length == 0 ? "" : string.Join("-", bytes.Select(x => x.ToString("X2")));
            }
            catch { return ""; }
        }

        public static bool IsValidIPv4(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            var p = s.Trim().Split('.');
            if (p.Length != 4) return false;
            foreach (var x in p)
            {
                if (x.Length == 0 || x.Length > 3) return false;
                if (!int.TryParse(x, out int v) || v < 0 || v > 255) return false;
            }
            return true;
        }

        /// <summary>
        /// 이 PC가 이미 그 주소를 갖고 있는지 본다.
        /// </summary>
        public static bool IsLocalAddress(string ip)
        {
            // Compares the text against every unicast address of every interface, including
            // virtual and IPv6 ones, using the form IPAddress.ToString prints; any error counts as
            // not local.
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Any(a => a.Address.ToString() == ip);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true if either of up to two echoes succeeds. Each echo waits 700 ms, so a silent
        /// address takes about 1.4 seconds, and a ping exception yields false.
        /// </summary>
        public static bool SomeoneAnswers(string ip)
        {
            try
            {
                using (var ping = new Ping())
                {
                    // 확실히 확인하려고 한 번만이 아니라 짧게 두 번 보내고,
                    // 하나라도 받으면 충돌로 본다.
                    for (int i = 0; i < 2; i++)
                    {
                        if (ping.Send(ip, 700).Status == IPStatus.Success) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // 고정 IP를 적용한다. 게이트웨이가 비어 있으면 none으로 보낸다.
        // 실패하면 이유 문구를 돌려준다.
        public static string ApplyStaticIp(string adapter, string ip, string mask,
            string gateway, string dns1, string dns2)
        {
            string gw = string.IsNullOrWhiteSpace(gateway) ? "none" : gateway.Trim();
            // Validation runs before any netsh call, so a bad IP, mask or gateway leaves the
            // adapter unchanged.
            if (!IsValidIPv4(ip) || !IsValidIPv4(mask)) return "IP 주소 정보가 올바르지 않습니다: " + ip + " / " + mask;
            if (gw != "none" && !IsValidIPv4(gw)) return "게이트웨이 주소가 올바르지 않습니다: " + gw;
            // The steps run in order: address, primary DNS, secondary DNS, each with a 60-second
            // limit. The first failure returns a message naming what was already applied, and
            // earlier steps stay in place.
            var r = ProcessRunner.Run("netsh.exe",
                "interface ipv4 set address name=" + ProcessRunner.Quote(adapter) +
                " source=static address=" + ip.Trim() + " mask=" + mask.Trim() + " gateway=" + gw, 60000);
            if (!r.Success) return "IP 주소를 적용하지 못했습니다.\n" + r.Output;

            // A blank primary DNS skips both DNS steps, so the adapter's current DNS servers stay
            // untouched and dns2 is ignored.
            if (!string.IsNullOrWhiteSpace(dns1))
            {
                if (!IsValidIPv4(dns1)) return "IP 주소는 적용했지만 기본 DNS 주소가 올바르지 않습니다: " + dns1;
                // "set" replaces the static DNS list with this single server; the secondary is
                // then appended at index 2.
                r = ProcessRunner.Run("netsh.exe",
                    "interface ipv4 set dnsservers name=" + ProcessRunner.Quote(adapter) +
                    " source=static address=" + dns1.Trim() + " register=primary validate=no", 60000);
                if (!r.Success) return "IP 주소는 적용했지만 기본 DNS를 적용하지 못했습니다.\n" + r.Output;
                if (!string.IsNullOrWhiteSpace(dns2))
                {
                    if (!IsValidIPv4(dns2)) return "IP 주소와 기본 DNS는 적용했지만 보조 DNS 주소가 올바르지 않습니다: " + dns2;
                    r = ProcessRunner.Run("netsh.exe",
                        "interface ipv4 add dnsservers name=" + ProcessRunner.Quote(adapter) +
                        " address=" + dns2.Trim() + " index=2 validate=no", 60000);
                    if (!r.Success) return "IP 주소와 기본 DNS는 적용했지만 보조 DNS를 적용하지 못했습니다.\n" + r.Output;
                }
            }
            return null;
        }

        /// <summary>
        /// Switches both address and DNS to automatic. The current config is read first so
        /// SetAddressDhcp and SetDns can skip parts that are already automatic.
        /// </summary>
        public static string ApplyDhcp(AdapterInfo adapter)
        {
            var now = ReadConfig(adapter);
            string e = SetAddressDhcp(adapter.Name, now);
            if (e != null) return e;
            return SetDns(adapter.Name, now, true, null);
        }

        /// <summary>
        /// 저장해 둔 설정으로 되돌린다. 이미 같은 상태인 것은 다시 쓰지 않는다.
        /// </summary>
        public static string ApplyConfig(AdapterInfo adapter, NetConfig cfg)
        {
            // The current state is read before anything is written. IP is restored before DNS, and
            // a failed IP step returns before DNS is touched.
            var now = ReadConfig(adapter);

            // 1) IP 주소.
            if (cfg.IpDhcp)
            {
                string e = SetAddressDhcp(adapter.Name, now);
                if (e != null) return e;
            }
            else
            {
                // Stored values are checked before any netsh call, so a bad saved address changes
                // nothing.
                if (!IsValidIPv4(cfg.Ip) || !IsValidIPv4(cfg.Mask))
                    return "저장된 IP 주소 정보가 올바르지 않습니다: " + cfg.Ip + " / " + cfg.Mask;
                // 비어 있으면 게이트웨이 없음.
                string gw = string.IsNullOrWhiteSpace(cfg.Gateway) ? "none" : cfg.Gateway.Trim();
                if (gw != "none" && !IsValidIPv4(gw))
                    return "저장된 게이트웨이 주소가 올바르지 않습니다: " + gw;
                var r = ProcessRunner.Run("netsh.exe",
                    "interface ipv4 set address name=" + ProcessRunner.Quote(adapter.Name) +
                    " source=static address=" + cfg.Ip + " mask=" + cfg.Mask + " gateway=" + gw, 60000);
                if (!r.Success) return "IP 주소를 되돌리지 못했습니다.\n" + r.Output;
            }

            // 2) DNS.
            return SetDns(adapter.Name, now, cfg.DnsDhcp, cfg.DnsList);
        }

        private static string SetAddressDhcp(string adapter, NetConfig now)
        {
            // The null check means that when no current config is passed, the DHCP command always
            // runs.
            if (now != null && now.IpDhcp) return null;  // 이미 자동이면 그대로 둔다.
            var r = ProcessRunner.Run("netsh.exe",
                "interface ipv4 set address name=" + ProcessRunner.Quote(adapter) + " source=dhcp", 60000);
            if (!r.Success) return "IP 주소를 자동으로 바꾸지 못했습니다.\n" + r.Output;
            return null;
        }

        /// <summary>
        /// Writes DNS for one adapter. It sets automatic DNS when dhcp is true; otherwise it writes
        /// the valid entries of list in order, or clears all servers when none remain.
        /// </summary>
        private static string SetDns(string adapter, NetConfig now, bool dhcp, List<string> list)
        {
            string q = ProcessRunner.Quote(adapter);

            if (dhcp)
            {
                // Skipped only when both DNS and the address were already automatic.
                if (now != null && now.DnsDhcp && now.IpDhcp) return null;
                var r = ProcessRunner.Run("netsh.exe", "interface ipv4 set dnsservers name=" + q + " source=dhcp", 60000);
                if (!r.Success) return "IP 주소는 바꿨지만 DNS를 자동으로 바꾸지 못했습니다.\n" + r.Output;
                return null;
            }

            // Entries that fail IsValidIPv4 are silently dropped, and a null list behaves like an
            // empty one.
            var servers = (list ?? new List<string>()).Where(IsValidIPv4).ToList();
            if (servers.Count == 0)
            {
                // 원래 DNS가 없던 상태로 되돌린다.
                var r0 = ProcessRunner.Run("netsh.exe",
                    "interface ipv4 set dnsservers name=" + q + " source=static address=none validate=no", 60000);
                if (!r0.Success) return "IP 주소는 바꿨지만 DNS를 되돌리지 못했습니다.\n" + r0.Output;
                return null;
            }

            // The first server replaces the list as primary, and each later one is added at
            // position i+1. For example, servers A, B, C give set A, add B index=2, add C index=3.
            var r1 = ProcessRunner.Run("netsh.exe",
                "interface ipv4 set dnsservers name=" + q + " source=static address=" + servers[0] +
                " register=primary validate=no", 60000);
            if (!r1.Success) return "IP 주소는 바꿨지만 DNS를 되돌리지 못했습니다.\n" + r1.Output;
            for (int i = 1; i < servers.Count; i++)
            {
                var ri = ProcessRunner.Run("netsh.exe",
                    "interface ipv4 add dnsservers name=" + q + " address=" + servers[i] +
                    " index=" + (i + 1) + " validate=no", 60000);
                if (!ri.Success) return "IP 주소와 기본 DNS는 바꿨지만 보조 DNS를 되돌리지 못했습니다.\n" + ri.Output;
            }
            return null;
        }

        // 현재 설정을 읽는다. 되돌릴 때 같은 값을 다시 쓰기 위해서다.
        public static NetConfig ReadConfig(AdapterInfo a)
        {
            // Starts from the adapter snapshot so the result is usable even when the registry key
            // is absent or unreadable.
            var cfg = new NetConfig
            {
                Adapter = a.Name,
                IpDhcp = a.IsDhcp,
                Ip = a.IPv4,
                Mask = a.Mask,
                Gateway = a.Gateway,
            };
            // Splits the ", "-joined DNS text back into entries; an empty string yields an empty
            // list.
            cfg.DnsList = a.Dns.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            cfg.DnsDhcp = a.IsDhcp; // DNS는 IP 설정을 따라가는 것이 보통이다.

            // Without an Id there is no registry key to look up, so the snapshot values are
            // returned as they are.
            if (string.IsNullOrEmpty(a.Id)) return cfg;

            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + a.Id))
                {
                    if (key == null) return cfg;

                    object dhcp = key.GetValue("EnableDHCP");
                    // EnableDHCP is used only when stored as an int; any other type keeps the
                    // snapshot's flag.
                    if (dhcp is int) cfg.IpDhcp = (int)dhcp != 0;

                    if (!cfg.IpDhcp)
                    {
                        // For static setups the first real registry entry wins. IP and mask fall
                        // back to the snapshot, but the gateway falls back to "", which
                        // ApplyConfig turns into gateway=none.
                        cfg.Ip = FirstReal(key.GetValue("IPAddress")) ?? cfg.Ip;
                        cfg.Mask = FirstReal(key.GetValue("SubnetMask")) ?? cfg.Mask;
                        cfg.Gateway = FirstReal(key.GetValue("DefaultGateway")) ?? "";
                    }

                    var ns = (key.GetValue("NameServer") as string ?? "")
                        .Trim().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(IsValidIPv4).ToList();
                    // A registry list means static DNS. Otherwise a DHCP address implies DHCP DNS,
                    // and a static address with no list gives an empty static list, which SetDns
                    // restores as address=none.
                    if (ns.Count > 0)
                    {
                        cfg.DnsDhcp = false;
                        cfg.DnsList = ns;
                    }
                    else if (cfg.IpDhcp)
                    {
                        cfg.DnsDhcp = true;
                        cfg.DnsList = new List<string>();
                    }
                    else
                    {
                        // 정적 IP인데 DNS는 비어 있다 — 원본에 DNS가 아예 없는 상태.
                        cfg.DnsDhcp = false;
                        cfg.DnsList = new List<string>();
                    }
                }
            }
            catch { }
            // A registry exception keeps whatever was filled in before it was thrown.
            return cfg;
        }

        // REG_MULTI_SZ 값을 배열로 받는다. 0.0.0.0은 실제 값이 아니라 비워 둔 뜻이다.
        private static string FirstReal(object multi)
        {
            // A value that is not a string array, including a missing one, returns null so the
            // caller keeps its fallback.
            var arr = multi as string[];
            if (arr == null) return null;
            return arr.FirstOrDefault(x => IsValidIPv4(x) && x != "0.0.0.0");
        }

        // ---------------- 컴퓨터 이름 ----------------

        public static string ValidatePcName(string name)
        {
            // Returns null when valid, otherwise the message of the first failing rule, checked in
            // this order: empty, over 15 characters, a character outside letters, digits and
            // hyphen, digits only, leading or trailing hyphen. For example, "PC-01" passes, while
            // "12345" and "-PC" fail.
            if (string.IsNullOrWhiteSpace(name)) return "PC 이름이 비어 있습니다.";
            if (name.Length > 15) return "PC 이름은 15자 이하여야 합니다. (지금 " + name.Length + "자)";
            if (!Regex.IsMatch(name, @"^[A-Za-z0-9-]+$")) return "PC 이름에는 영문, 숫자, 하이픈(-)만 쓸 수 있습니다.";
            if (Regex.IsMatch(name, @"^[0-9]+$")) return "PC 이름을 숫자만으로 만들 수는 없습니다.";
            if (name.StartsWith("-") || name.EndsWith("-")) return "PC 이름은 하이픈(-)으로 시작하거나 끝날 수 없습니다.";
            return null;
        }

        /// <summary>현재 Windows가 부르는 PC 이름(MachineName).</summary>
        public static string CurrentPcName { get { return Environment.MachineName; } }

        /// <summary>다음 부팅 때의 이름. 없으면 null.
        /// 방금 바꿨다면 이 값이 CurrentPcName과 다르다(HKLM\..\ComputerName\ComputerName).</summary>
        public static string PendingPcName()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName"))
                {
                    // Returns the stored name only when it is non-empty and differs from
                    // MachineName ignoring case; a matching name, a missing key or an error gives
                    // null.
                    string v = k?.GetValue("ComputerName") as string;
                    if (!string.IsNullOrEmpty(v) && !string.Equals(v, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        return v;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// PC의 이름을 바꾼다.
        /// 다시 시작 전까지는 적용되지 않는다.
        /// </summary>
        public static string RenamePc(string newName)
        {
            try
            {
                // Queries Win32_ComputerSystem through WMI and calls Rename on the first instance;
                // the return inside the loop means later instances are never reached.
                using (var cs = new ManagementClass("root\\cimv2", "Win32_ComputerSystem", null))
                using (var all = cs.GetInstances())
                {
                    foreach (ManagementObject o in all)
                    using (o)
                    {
                        var p = o.GetMethodParameters("Rename");
                        p["Name"] = newName;
                        var r = o.InvokeMethod("Rename", p, null);
                        uint code = Convert.ToUInt32(r["ReturnValue"]);
                        // A ReturnValue of 0 means success; any other code is shown together with
                        // RenameCodeText's explanation.
                        if (code == 0) return null;
                        // 코드별로 원인을 알려 준다.
                        return "PC 이름을 바꾸지 못했습니다. (코드 " + code + ")\n" + RenameCodeText(code);
                    }
                }
                // Reached only when the query returns no instances.
                return "PC 정보를 찾지 못했습니다.";
            }
            catch (Exception ex)
            {
                return "PC 이름을 바꾸지 못했습니다.\n" + ex.Message;
            }
        }

        /// <summary>
        /// Maps known Rename return codes to Korean explanations; any other code gets a pointer to
        /// the Windows settings page.
        /// </summary>
        private static string RenameCodeText(uint code)
        {
            switch (code)
            {
                case 5:  return "권한이 없습니다. 관리자 권한으로 실행했는지 확인해 주세요.";
                case 87: return "이름 형식이 올바르지 않습니다.";
                case 1326: return "도메인 계정 인증이 필요합니다. (도메인 가입 PC)";
                case 2224: return "같은 이름의 계정이 이미 있습니다.";
                case 2691: return "이미 이 이름입니다.";
                default: return "Windows 설정 > 시스템 > 정보 > 'PC 이름 바꾸기'에서 직접 바꿔 주세요.";
            }
        }

        /// <summary>
        /// Forces an immediate restart (/r restart, /f close running apps, /t 0 no delay), and the
        /// runner's result is discarded.
        /// </summary>
        public static void Reboot() { ProcessRunner.Run("shutdown.exe", "/r /f /t 0", 10000); }
    }
}
