using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DorneNia.Core;

namespace DorneNia.Connect.Services
{
    /// <summary>네트워크 프리셋. BaseIP 는 점으로 끝나는 앞자리 (예: "192.168.0.").</summary>
    public sealed class Preset
    {
        public string Name { get; set; } = "";
        public string BaseIP { get; set; } = "";
        public string Subnet { get; set; } = "";
        public string Gateway { get; set; } = "";
        public string Dns { get; set; } = "";
        public string Dns2 { get; set; } = "";
    }

    /// <summary>
    /// PC_Settings.ini (Device_Lib\[설정·기록]). 프리셋마다 [이름] 섹션 하나, Wi-Fi 값은 [WiFi] 섹션.
    /// 그래서 프리셋 이름에 [ ] = 와 'WiFi' 는 쓸 수 없다.
    /// </summary>
    public sealed class PresetStore
    {
        private const string WifiSection = "WiFi";
        private readonly List<Preset> _presets = new List<Preset>();

        /// <summary>파일을 읽는다. 없으면 빈 목록, 읽을 수 없으면 예외.</summary>
        public PresetStore()
        {
            FilePath = AppPaths.ConnectSettingsFile;
            if (!File.Exists(FilePath)) return;

            string section = null;
            var values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    if (!values.ContainsKey(section)) { values[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); order.Add(section); }
                    continue;
                }
                int eq = line.IndexOf('=');
                if (section == null || eq <= 0) continue;
                values[section][line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            foreach (string name in order)
            {
                Dictionary<string, string> v = values[name];
                if (string.Equals(name, WifiSection, StringComparison.OrdinalIgnoreCase))
                {
                    WifiSsid = Get(v, "SSID");
                    WifiPassword = Get(v, "Password");
                    RememberWifiPassword = Get(v, "RememberPassword") == "1";
                    continue;
                }
                _presets.Add(new Preset
                {
                    Name = name, BaseIP = Get(v, "BaseIP"), Subnet = Get(v, "Subnet"),
                    Gateway = Get(v, "Gateway"), Dns = Get(v, "DNS"), Dns2 = Get(v, "DNS2")
                });
            }
        }

        private static string Get(Dictionary<string, string> v, string key)
        {
            string s;
            return v.TryGetValue(key, out s) ? s : "";
        }

        public string FilePath { get; private set; }
        public string WifiSsid { get; private set; } = "";
        public string WifiPassword { get; private set; } = "";
        public bool RememberWifiPassword { get; private set; }

        public List<string> Names() { return _presets.Select(p => p.Name).ToList(); }

        public Preset Get(string name)
        {
            return _presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool Exists(string name) { return Get(name) != null; }

        /// <summary>추가하거나 바꾼다. oldName 이 있으면 그 자리의 프리셋을 새 이름으로 바꾼다.</summary>
        public void Save(Preset preset, string oldName)
        {
            Preset old = Get(oldName ?? preset.Name) ?? Get(preset.Name);
            int at = old != null ? _presets.IndexOf(old) : _presets.Count;
            if (old != null) _presets.Remove(old);
            _presets.Insert(at, preset);
            Write();
        }

        public void Delete(string name)
        {
            _presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            Write();
        }

        /// <summary>Wi-Fi 이름을 저장한다. 암호는 기억하기로 했을 때만 남긴다.</summary>
        public void SaveWifi(string ssid, string password, bool remember)
        {
            WifiSsid = ssid ?? "";
            WifiPassword = remember ? password ?? "" : "";
            RememberWifiPassword = remember;
            Write();
        }

        private void Write()
        {
            var sb = new StringBuilder();
            sb.Append("; PA-Kit PC 세팅 (네트워크 프리셋과 Wi-Fi)\r\n");
            sb.Append("[").Append(WifiSection).Append("]\r\n");
            sb.Append("SSID=").Append(WifiSsid).Append("\r\n");
            sb.Append("Password=").Append(WifiPassword).Append("\r\n");
            sb.Append("RememberPassword=").Append(RememberWifiPassword ? "1" : "0").Append("\r\n");
            foreach (Preset p in _presets)
            {
                sb.Append("\r\n[").Append(p.Name).Append("]\r\n");
                sb.Append("BaseIP=").Append(p.BaseIP).Append("\r\n");
                sb.Append("Subnet=").Append(p.Subnet).Append("\r\n");
                sb.Append("Gateway=").Append(p.Gateway).Append("\r\n");
                sb.Append("DNS=").Append(p.Dns).Append("\r\n");
                sb.Append("DNS2=").Append(p.Dns2).Append("\r\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(true));
        }
    }
}
