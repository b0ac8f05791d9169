using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DorneNia.Core;
using DorneNia.Services;

namespace DorneNia.Connect.Services
{
    /// <summary>
    /// PC 세팅 백업: 지금 PC 이름 · 유선 IP · 저장된 Wi-Fi 를 복원 CMD 하나로 만든다 (Device_Lib\[PC 세팅 백업]).
    /// CMD 는 설치 CMD 와 같은 방식이다 — CP949, 관리자 권한 확인, ::PS 줄의 스크립트를 Bootstrap 이 실행.
    /// </summary>
    internal static class PcBackupService
    {
        public const string FolderName = "[PC 세팅 백업]";

        private static string PcName { get { return NetworkService.PendingPcName() ?? NetworkService.CurrentPcName; } }

        public static PcBackupResult Preview()
        {
            var r = new PcBackupResult { Success = true, PcName = PcName };
            r.Adapters.AddRange(ReadAdapters().Select(Line));
            r.Wifi.AddRange(ReadWifi().Select(w => w.Key));
            return r;
        }

        public static PcBackupResult Create()
        {
            try
            {
                string pc = PcName;
                string path = Path.Combine(AppPaths.DeviceLibDir, FolderName,
                    FileOps.Sanitize(pc) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + "_복원.cmd");
                PcBackupResult r = Write(path, pc, ReadAdapters(), ReadWifi());
                Logger.Info("PC 세팅 백업 → " + path + " (랜카드 " + r.Adapters.Count + "개, Wi-Fi " + r.Wifi.Count + "개)");
                return r;
            }
            catch (Exception ex)
            {
                Logger.Error("PC 세팅 백업 실패", ex);
                return new PcBackupResult { Success = false, Message = ex.Message };
            }
        }

        private static string Line(NetConfig c) { return c.Adapter + ":  " + c.Short(); }

        private static List<NetConfig> ReadAdapters()
        {
            return NetworkService.GetWiredAdapters().Select(NetworkService.ReadConfig).ToList();
        }

        /// <summary>저장된 Wi-Fi 프로필 (이름, 키가 들어 있는 프로필 XML). netsh 로 임시 폴더에 내보내 읽는다.</summary>
        private static List<KeyValuePair<string, string>> ReadWifi()
        {
            var list = new List<KeyValuePair<string, string>>();
            string dir = Path.Combine(Path.GetTempPath(), "DorneNia_wifi_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(dir);
                ProcessRunner.Run("netsh.exe", "wlan export profile folder=" + ProcessRunner.Quote(dir) + " key=clear", 30000);
                foreach (string f in Directory.GetFiles(dir, "*.xml"))
                {
                    string xml = File.ReadAllText(f);
                    var doc = new XmlDocument();
                    doc.LoadXml(xml);
                    XmlNode name = doc.DocumentElement == null ? null : doc.DocumentElement["name"];
                    if (name != null && name.InnerText.Length > 0) list.Add(new KeyValuePair<string, string>(name.InnerText, xml));
                }
            }
            catch (Exception ex) { Logger.Warn("PC 세팅 백업: Wi-Fi 프로필 읽기 실패: " + ex.Message); }
            finally { FileOps.SafeDeleteDir(dir); }
            return list;
        }

        /// <summary>복원 CMD 를 쓴다. 읽은 값과 상관없이 주어진 값으로만 만든다.</summary>
        internal static PcBackupResult Write(string path, string pcName, List<NetConfig> adapters, List<KeyValuePair<string, string>> wifi)
        {
            var r = new PcBackupResult { PcName = pcName, FilePath = path };
            r.Adapters.AddRange(adapters.Select(Line));
            r.Wifi.AddRange(wifi.Select(w => w.Key));

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            using (var w = new StreamWriter(tmp, false, Encoding.GetEncoding(949)))
            {
                w.Write("@echo off\r\nchcp 949 >nul\r\nsetlocal\r\n");
                w.Write(":: PA-Kit - PC 세팅 복원 파일 (" + pcName + ")\r\n");
                w.Write(":: 더블클릭해서 실행하면 관리자 권한을 요청한 뒤, 백업 내용을 보여 주고 Y 를 누르면 되돌립니다.\r\n");
                w.Write(":: Wi-Fi 비밀번호가 들어 있습니다. 아무에게나 주지 마세요.\r\n\r\n");
                CmdBuilderService.WriteLauncher(w, "PC 세팅 복원");
                CmdBuilderService.WriteScriptLines(w, BuildScript(pcName, adapters, wifi));
            }
            FileOps.SafeDeleteFile(path);
            File.Move(tmp, path);
            r.Success = true;
            return r;
        }

        private static string Q(string s) { return PowerShellRunner.Quote(s ?? ""); }

        internal static string BuildScript(string pcName, List<NetConfig> adapters, List<KeyValuePair<string, string>> wifi)
        {
            var sb = new StringBuilder();
            sb.Append("$pcName = ").Append(Q(pcName)).Append("\n");
            sb.Append("$adapters = @(\n");
            foreach (NetConfig c in adapters)
            {
                var dns = (c.DnsList ?? new List<string>()).Where(NetworkService.IsValidIPv4).Select(Q);
                sb.Append("  [pscustomobject]@{ Name = ").Append(Q(c.Adapter)).Append("; Text = ").Append(Q(c.Short()))
                  .Append("; Dhcp = ").Append(c.IpDhcp ? "$true" : "$false").Append("; Ip = ").Append(Q(c.Ip))
                  .Append("; Mask = ").Append(Q(c.Mask)).Append("; Gateway = ").Append(Q(c.Gateway))
                  .Append("; DnsDhcp = ").Append(c.DnsDhcp ? "$true" : "$false")
                  .Append("; Dns = @(").Append(string.Join(", ", dns)).Append(") }\n");
            }
            sb.Append(")\n");
            sb.Append("$wifi = @(\n");
            foreach (KeyValuePair<string, string> p in wifi)
                sb.Append("  [pscustomobject]@{ Name = ").Append(Q(p.Key)).Append("; Xml = ")
                  .Append(Q(Convert.ToBase64String(Encoding.UTF8.GetBytes(p.Value)))).Append(" }\n");
            sb.Append(")\n");
            sb.Append(Body);
            return sb.ToString();
        }

        // 보여 주기 → Y 확인 → PC 이름(재부팅 후) → 랜카드마다 IP·DNS → Wi-Fi 프로필(키 포함). 실패는 모아서 마지막에 보여 준다.
        // 이미 자동 IP 인 랜카드는 netsh 가 실패로 답하므로 그대로 두고 DNS 로 넘어간다 (NetworkService.ApplyConfig 와 같음).
        private const string Body =
            "Write-Host ''\n" +
            "Write-Host '  ================================================'\n" +
            "Write-Host '   PC 세팅 복원'\n" +
            "Write-Host '  ================================================'\n" +
            "Write-Host ('   PC 이름 : ' + $pcName + '  (재부팅 후 적용)')\n" +
            "foreach ($a in $adapters) { Write-Host ('   유선 ' + $a.Name + ' : ' + $a.Text) }\n" +
            "if ($wifi.Count -eq 0) { Write-Host '   Wi-Fi : 없음' } else { Write-Host ('   Wi-Fi : ' + (($wifi | ForEach-Object { $_.Name }) -join ', ')) }\n" +
            "Write-Host ''\n" +
            "$k = Read-Host '  위 내용으로 되돌리려면 Y 를 입력하고 Enter 를 누르세요'\n" +
            "if ($k -ne 'Y' -and $k -ne 'y' -and $k -ne 'ㅛ') { Write-Host '  취소했습니다. 아무것도 바뀌지 않았습니다.'; exit 2 }\n" +
            "$failed = New-Object System.Collections.ArrayList\n" +
            "function Run-Netsh($what, [string[]]$arg) { $out = & netsh.exe @arg 2>&1; if ($LASTEXITCODE -ne 0) { [void]$failed.Add($what + ' : ' + ($out -join ' ')); return $false }; return $true }\n" +
            "if ($pcName -and $pcName -ne $env:COMPUTERNAME) {\n" +
            "  try { Rename-Computer -NewName $pcName -Force -ErrorAction Stop; Write-Host ('  PC 이름 ' + $pcName + ' : 재부팅 후 적용') }\n" +
            "  catch { [void]$failed.Add('PC 이름 : ' + $_.Exception.Message) }\n" +
            "}\n" +
            "foreach ($a in $adapters) {\n" +
            "  $n = 'name=' + $a.Name\n" +
            "  if ($a.Dhcp) {\n" +
            "    $now = Get-NetIPInterface -InterfaceAlias $a.Name -AddressFamily IPv4 -ErrorAction SilentlyContinue\n" +
            "    if ($now -and $now.Dhcp -eq 'Enabled') { $ok = $true }\n" +
            "    else { $ok = Run-Netsh $a.Name @('interface', 'ipv4', 'set', 'address', $n, 'source=dhcp') }\n" +
            "  }\n" +
            "  else {\n" +
            "    $gw = 'none'; if ($a.Gateway) { $gw = $a.Gateway }\n" +
            "    $ok = Run-Netsh $a.Name @('interface', 'ipv4', 'set', 'address', $n, 'source=static', ('address=' + $a.Ip), ('mask=' + $a.Mask), ('gateway=' + $gw))\n" +
            "  }\n" +
            "  if (-not $ok) { continue }\n" +
            "  if ($a.DnsDhcp) { $ok = Run-Netsh $a.Name @('interface', 'ipv4', 'set', 'dnsservers', $n, 'source=dhcp') }\n" +
            "  elseif ($a.Dns.Count -eq 0) { $ok = Run-Netsh $a.Name @('interface', 'ipv4', 'set', 'dnsservers', $n, 'source=static', 'address=none', 'validate=no') }\n" +
            "  else {\n" +
            "    $ok = Run-Netsh $a.Name @('interface', 'ipv4', 'set', 'dnsservers', $n, 'source=static', ('address=' + $a.Dns[0]), 'register=primary', 'validate=no')\n" +
            "    for ($i = 1; $ok -and $i -lt $a.Dns.Count; $i++) { $ok = Run-Netsh $a.Name @('interface', 'ipv4', 'add', 'dnsservers', $n, ('address=' + $a.Dns[$i]), ('index=' + ($i + 1)), 'validate=no') }\n" +
            "  }\n" +
            "  if ($ok) { Write-Host ('  유선 ' + $a.Name + ' : 되돌림') }\n" +
            "}\n" +
            "foreach ($w in $wifi) {\n" +
            "  $f = Join-Path $env:TEMP ('DorneNia_wifi_' + [guid]::NewGuid().ToString('N') + '.xml')\n" +
            "  [IO.File]::WriteAllBytes($f, [Convert]::FromBase64String($w.Xml))\n" +
            "  if (Run-Netsh ('Wi-Fi ' + $w.Name) @('wlan', 'add', 'profile', ('filename=' + $f), 'user=all')) { Write-Host ('  Wi-Fi ' + $w.Name + ' : 저장함') }\n" +
            "  Remove-Item -LiteralPath $f -Force -ErrorAction SilentlyContinue\n" +
            "}\n" +
            "Write-Host ''\n" +
            "if ($failed.Count -eq 0) { Write-Host '  복원을 마쳤습니다. PC 이름은 재부팅해야 바뀝니다.'; exit 0 }\n" +
            "foreach ($f in $failed) { Write-Host ('   [실패] ' + $f) -ForegroundColor Red }\n" +
            "exit 1\n";
    }
}
