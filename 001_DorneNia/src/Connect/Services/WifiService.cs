using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using DorneNia.Services;

namespace DorneNia.Connect.Services
{
    /// <summary>Wi-Fi 찾기와 연결 (netsh wlan).</summary>
    internal static class WifiService
    {
        /// <summary>주변 Wi-Fi 이름 (netsh wlan show networks).</summary>
        public static List<string> Scan()
        {
            ProcessResult r = ProcessRunner.Run("netsh.exe", "wlan show networks", 20000);
            return r.Success ? ParseNetworks(r.Output) : new List<string>();
        }

        internal static List<string> ParseNetworks(string output)
        {
            return Regex.Matches(output ?? "", @"^\s*SSID\s+\d+\s*:\s*(.*?)\s*$", RegexOptions.Multiline)
                .Cast<Match>().Select(m => m.Groups[1].Value)
                .Where(s => s.Length > 0).Distinct().OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>WPA2 암호 규칙. 괜찮으면 null, 아니면 이유. 빈 암호는 개방형이라 호출한 쪽이 묻는다.</summary>
        public static string ValidatePassword(string pw)
        {
            if (string.IsNullOrEmpty(pw)) return null;
            if (pw.Length < 8) return "Wi-Fi 암호는 8자 이상이어야 합니다. (지금 " + pw.Length + "자)";
            if (pw.Length <= 63 || (pw.Length == 64 && IsHex(pw))) return null;
            return "Wi-Fi 암호는 63자 이하여야 합니다. (16진수 키라면 정확히 64자리)";
        }

        private static bool IsHex(string s) { return s.All(Uri.IsHexDigit); }

        /// <summary>모든 사용자용 프로필로 저장한 뒤 연결한다. 성공하면 null, 아니면 이유.</summary>
        public static string SaveAndConnect(string ssid, string pw)
        {
            string file = Path.Combine(Path.GetTempPath(), "DorneNia_wifi_" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                File.WriteAllText(file, ProfileXml(ssid, pw), new UTF8Encoding(false));
                ProcessResult r = ProcessRunner.Run("netsh.exe", "wlan add profile filename=" + ProcessRunner.Quote(file) + " user=all", 30000);
                if (!r.Success) return "Wi-Fi 정보를 저장하지 못했습니다.\n" + (r.Output + "\n" + r.Error).Trim();
                r = ProcessRunner.Run("netsh.exe", "wlan connect name=" + ProcessRunner.Quote(ssid) + " ssid=" + ProcessRunner.Quote(ssid), 30000);
                if (!r.Success) return "Wi-Fi 정보는 저장했지만 연결하지 못했습니다. 무선 랜카드가 켜져 있는지 확인해 주세요.\n" + (r.Output + "\n" + r.Error).Trim();
                return null;
            }
            catch (Exception ex) { return "Wi-Fi 정보를 저장하지 못했습니다.\n" + ex.Message; }
            finally { try { File.Delete(file); } catch { } }
        }

        /// <summary>자동 연결 WLAN 프로필. 암호가 없으면 개방형, 64자리 16진수면 키 그대로, 아니면 WPA2-개인.</summary>
        internal static string ProfileXml(string ssid, string pw)
        {
            string name = SecurityElement.Escape(ssid);
            string security = string.IsNullOrEmpty(pw)
                ? "<authEncryption><authentication>open</authentication><encryption>none</encryption><useOneX>false</useOneX></authEncryption>"
                : "<authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption>"
                  + "<sharedKey><keyType>" + (pw.Length == 64 && IsHex(pw) ? "networkKey" : "passPhrase") + "</keyType>"
                  + "<protected>false</protected><keyMaterial>" + SecurityElement.Escape(pw) + "</keyMaterial></sharedKey>";
            return "<?xml version=\"1.0\"?>\r\n"
                 + "<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">"
                 + "<name>" + name + "</name><SSIDConfig><SSID><name>" + name + "</name></SSID></SSIDConfig>"
                 + "<connectionType>ESS</connectionType><connectionMode>auto</connectionMode>"
                 + "<MSM><security>" + security + "</security></MSM></WLANProfile>";
        }
    }
}
