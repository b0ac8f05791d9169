using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using DorneNia.Services;

namespace DorneNia.Connect.Services
{
    /// <summary>유선 랜카드 하나 (CboAdapter 에 이름으로 보인다).</summary>
    public sealed class AdapterInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Id { get; set; } = "";
        public string Mac { get; set; } = "";
        public bool IsUp { get; set; }
        public string IPv4 { get; set; } = "";
        public string Mask { get; set; } = "";
        public string Gateway { get; set; } = "";
        public string Dns { get; set; } = "";
        public bool IsDhcp { get; set; }

        public override string ToString() { return Name; }
    }

    /// <summary>랜카드 하나의 IP·DNS 설정. 되돌리기와 PC 세팅 백업이 쓴다.</summary>
    [DataContract]
    public sealed class NetConfig
    {
        [DataMember] public string Adapter { get; set; } = "";
        [DataMember] public bool IpDhcp { get; set; }
        [DataMember] public string Ip { get; set; } = "";
        [DataMember] public string Mask { get; set; } = "";
        [DataMember] public string Gateway { get; set; } = "";
        [DataMember] public bool DnsDhcp { get; set; }
        [DataMember] public List<string> DnsList { get; set; } = new List<string>();
        [DataMember] public DateTime SavedAt { get; set; }

        private static string V(string s) { return (s ?? "").Trim(); }

        private List<string> Servers { get { return (DnsList ?? new List<string>()).Select(V).Where(s => s.Length > 0).ToList(); } }

        /// <summary>대화 상자에 보여 줄 여러 줄.</summary>
        public string Describe()
        {
            var lines = new List<string>();
            if (IpDhcp) lines.Add("· IP 주소:  자동으로 받기 (DHCP)");
            else
            {
                lines.Add("· IP 주소:  " + V(Ip) + "  (서브넷 " + V(Mask) + ")");
                lines.Add("· 게이트웨이:  " + (V(Gateway).Length > 0 ? V(Gateway) : "없음"));
            }
            lines.Add("· DNS:  " + DnsText());
            return string.Join("\n", lines);
        }

        /// <summary>기록에 남길 한 줄.</summary>
        public string Short()
        {
            return (IpDhcp ? "자동 IP" : V(Ip) + "/" + V(Mask) + (V(Gateway).Length > 0 ? " 게이트웨이 " + V(Gateway) : ""))
                   + ", DNS " + DnsText();
        }

        private string DnsText()
        {
            if (DnsDhcp) return "자동";
            return Servers.Count > 0 ? string.Join(", ", Servers) : "없음";
        }

        /// <summary>적용했을 때 같은 상태가 되는가 (보관 시각은 보지 않는다).</summary>
        public bool SameAs(NetConfig other)
        {
            if (other == null || IpDhcp != other.IpDhcp || DnsDhcp != other.DnsDhcp) return false;
            if (!IpDhcp && (V(Ip) != V(other.Ip) || V(Mask) != V(other.Mask) || V(Gateway) != V(other.Gateway))) return false;
            return DnsDhcp || Servers.SequenceEqual(other.Servers);
        }
    }

    /// <summary>
    /// 랜카드마다 IP 를 바꾸기 바로 전 설정을 이 PC 에 보관한다 (USB 가 아니라 PC 의 ProgramData).
    /// </summary>
    internal static class NetBackupStore
    {
        internal static string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorneNia", "NetBackup");

        private static string FileOf(string adapter) { return Path.Combine(Folder, FileOps.Sanitize(adapter) + ".json"); }

        public static void Save(NetConfig cfg)
        {
            cfg.SavedAt = DateTime.Now;
            Directory.CreateDirectory(Folder);
            using (var fs = File.Create(FileOf(cfg.Adapter)))
                new DataContractJsonSerializer(typeof(NetConfig)).WriteObject(fs, cfg);
        }

        /// <summary>보관된 설정. 없거나 읽을 수 없으면 null.</summary>
        public static NetConfig Load(string adapterName)
        {
            try
            {
                string path = FileOf(adapterName);
                if (!File.Exists(path)) return null;
                using (var fs = File.OpenRead(path))
                    return new DataContractJsonSerializer(typeof(NetConfig)).ReadObject(fs) as NetConfig;
            }
            catch (Exception ex)
            {
                Core.Logger.Warn("PC 세팅: 보관된 설정 읽기 실패 [" + adapterName + "] " + ex.Message);
                return null;
            }
        }
    }
}
