using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DorneNia.Connect.Services;
using DorneNia.Core;
using CmdBuilderService = DorneNia.Services.CmdBuilderService;
using ProcessRunner = DorneNia.Services.ProcessRunner;
using UpdateService = DorneNia.Services.UpdateService;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // PC 세팅 (ConnectWindow 가 부르는 서비스): 프리셋, 입력 규칙, 되돌리기, Wi-Fi 암호, PC 세팅 백업.
    [Collection("Device_Lib")]
    public sealed class ConnectTests : DeviceLibTest
    {
        private static Preset MakePreset(string name, string baseIp)
        {
            return new Preset { Name = name, BaseIP = baseIp, Subnet = "255.255.255.0", Gateway = baseIp + "1", Dns = "8.8.8.8", Dns2 = "" };
        }

        [Fact]
        public void Presets_and_wifi_are_kept_in_the_ini_file()
        {
            var store = new PresetStore();
            Assert.Empty(store.Names());
            Assert.Equal(AppPaths.ConnectSettingsFile, store.FilePath);

            store.Save(MakePreset("교무실", "192.168.0."), null);
            store.Save(MakePreset("행정실", "10.0.1."), null);
            store.Save(MakePreset("과학실", "172.16.0."), null);
            store.Save(MakePreset("교무실 2층", "192.168.2."), "교무실");     // 이름 바꾸기: 자리는 그대로
            store.Delete("과학실");
            store.SaveWifi("School-WiFi", "secret123", false);

            var again = new PresetStore();
            Assert.Equal(new[] { "교무실 2층", "행정실" }, again.Names());
            Assert.True(again.Exists("교무실 2층".ToUpperInvariant()));
            Assert.False(again.Exists("교무실"));
            Preset p = again.Get("행정실");
            Assert.Equal("10.0.1.", p.BaseIP);
            Assert.Equal("10.0.1.1", p.Gateway);
            Assert.Equal("", p.Dns2);
            Assert.Equal("School-WiFi", again.WifiSsid);
            Assert.Equal("", again.WifiPassword);                  // 기억하지 않으면 암호는 남기지 않는다
            Assert.False(again.RememberWifiPassword);

            again.SaveWifi("School-WiFi", "secret123", true);
            var third = new PresetStore();
            Assert.Equal("secret123", third.WifiPassword);
            Assert.True(third.RememberWifiPassword);
            Assert.Equal(2, third.Names().Count);                  // [WiFi] 는 프리셋이 아니다
        }

        [Fact]
        public void Input_rules_refuse_bad_values_before_any_netsh_call()
        {
            Assert.True(NetworkService.IsValidIPv4(" 192.168.0.1 "));
            Assert.False(NetworkService.IsValidIPv4("192.168.0"));
            Assert.False(NetworkService.IsValidIPv4("192.168.0.256"));
            Assert.False(NetworkService.IsValidIPv4("192.168..1"));
            Assert.False(NetworkService.IsValidIPv4("a.b.c.d"));

            Assert.Null(NetworkService.ValidatePcName("PC-101"));
            Assert.Contains("비어", NetworkService.ValidatePcName(" "));
            Assert.Contains("15자", NetworkService.ValidatePcName("ABCDEFGHIJKLMNOP"));
            Assert.Contains("영문", NetworkService.ValidatePcName("교무실PC"));
            Assert.Contains("숫자만", NetworkService.ValidatePcName("2024"));
            Assert.Contains("하이픈", NetworkService.ValidatePcName("-PC"));

            Assert.StartsWith("IP 주소 정보가 올바르지 않습니다", NetworkService.ApplyStaticIp("이더넷", "192.168.0.300", "255.255.255.0", "", "", ""));
            Assert.StartsWith("IP 주소 정보가 올바르지 않습니다", NetworkService.ApplyStaticIp("이더넷", "192.168.0.3", "255.255.0", "", "", ""));
            Assert.StartsWith("게이트웨이 주소가 올바르지 않습니다", NetworkService.ApplyStaticIp("이더넷", "192.168.0.3", "255.255.255.0", "192.168.1", "", ""));
        }

        [Fact]
        public void A_static_ip_goes_to_netsh_as_checked_without_outer_spaces()
        {
            // netsh.exe 자리에 받은 인자를 적는 스크립트를 둔다.
            Directory.CreateDirectory(Outside);
            string netsh = Path.Combine(Outside, "netsh.exe"), args = Path.Combine(Outside, "args.txt");
            File.WriteAllText(netsh, "#!/bin/sh\necho \"$@\" > '" + args + "'\n");
            ProcessRunner.Run("chmod", "+x " + netsh);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Outside + Path.PathSeparator + path);
            try { Assert.Null(NetworkService.ApplyStaticIp("이더넷", " 192.168.0.3", "255.255.255.0 ", "", "", "")); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Equal("interface ipv4 set address name=이더넷 source=static address=192.168.0.3 mask=255.255.255.0 gateway=none",
                         File.ReadAllText(args).TrimEnd());
        }

        [Fact]
        public void The_setting_before_a_change_is_kept_per_adapter_for_undo()
        {
            string old = NetBackupStore.Folder;
            NetBackupStore.Folder = Path.Combine(Outside, "NetBackup");
            try
            {
                var fixedIp = new NetConfig { Adapter = "이더넷", Ip = "192.168.0.10", Mask = "255.255.255.0", Gateway = "192.168.0.1", DnsList = new List<string> { "8.8.8.8", "1.1.1.1" } };
                var dhcp = new NetConfig { Adapter = "이더넷 2", IpDhcp = true, DnsDhcp = true, Ip = "10.0.0.5" };
                NetBackupStore.Save(fixedIp);
                NetBackupStore.Save(dhcp);
                NetBackupStore.Save(new NetConfig { Adapter = "이더넷", Ip = "192.168.0.20", Mask = "255.255.255.0" });   // 같은 랜카드는 바로 전 것만

                NetConfig back = NetBackupStore.Load("이더넷");
                Assert.Equal("192.168.0.20", back.Ip);
                Assert.True((DateTime.Now - back.SavedAt).TotalMinutes < 1);
                Assert.True(NetBackupStore.Load("이더넷 2").SameAs(new NetConfig { Adapter = "이더넷 2", IpDhcp = true, DnsDhcp = true, Ip = "10.0.0.99" }));
                Assert.Null(NetBackupStore.Load("Wi-Fi"));

                // 같은 상태인지: 주소·게이트웨이·DNS 순서, 자동 여부
                var same = new NetConfig { Ip = " 192.168.0.10", Mask = "255.255.255.0", Gateway = "192.168.0.1", DnsList = new List<string> { "8.8.8.8", "1.1.1.1" } };
                Assert.True(fixedIp.SameAs(same));
                same.DnsList.Reverse();
                Assert.False(fixedIp.SameAs(same));
                Assert.False(fixedIp.SameAs(dhcp));
                Assert.False(fixedIp.SameAs(new NetConfig { Ip = "192.168.0.10", Mask = "255.255.255.0", DnsList = fixedIp.DnsList }));

                Assert.Equal("· IP 주소:  192.168.0.10  (서브넷 255.255.255.0)\n· 게이트웨이:  192.168.0.1\n· DNS:  8.8.8.8, 1.1.1.1", fixedIp.Describe());
                Assert.Equal("· IP 주소:  자동으로 받기 (DHCP)\n· DNS:  자동", dhcp.Describe());
                Assert.Equal("192.168.0.10/255.255.255.0 게이트웨이 192.168.0.1, DNS 8.8.8.8, 1.1.1.1", fixedIp.Short());
            }
            finally { NetBackupStore.Folder = old; }
        }

        [Fact]
        public void Wifi_password_rules()
        {
            Assert.Null(WifiService.ValidatePassword(""));                        // 개방형: 창이 한 번 더 묻는다
            Assert.Contains("8자 이상", WifiService.ValidatePassword("1234567"));
            Assert.Null(WifiService.ValidatePassword("12345678"));
            Assert.Null(WifiService.ValidatePassword(new string('a', 63)));
            Assert.Null(WifiService.ValidatePassword(new string('F', 64)));        // 16진수 키
            Assert.Contains("63자", WifiService.ValidatePassword(new string('g', 64)));
            Assert.Contains("63자", WifiService.ValidatePassword(new string('a', 65)));
        }

        [Fact]
        public void Pc_backup_writes_a_restore_cmd_for_the_given_setting()
        {
            string path = Path.Combine(Lib, PcBackupService.FolderName, "PC-101_복원.cmd");
            var adapters = new List<NetConfig>
            {
                new NetConfig { Adapter = "이더넷", Ip = "192.168.0.10", Mask = "255.255.255.0", Gateway = "192.168.0.1", DnsList = new List<string> { "8.8.8.8", "1.1.1.1" } },
                new NetConfig { Adapter = "이더넷 2", IpDhcp = true, DnsDhcp = true },
            };
            string profile = WifiService.ProfileXml("교무실's WiFi", "pass<word>1");
            var wifi = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("교무실's WiFi", profile) };

            PcBackupResult r = PcBackupService.Write(path, "PC-101", adapters, wifi);
            Assert.True(r.Success);
            Assert.Equal(path, r.FilePath);
            Assert.Equal(new[] { "이더넷:  192.168.0.10/255.255.255.0 게이트웨이 192.168.0.1, DNS 8.8.8.8, 1.1.1.1", "이더넷 2:  자동 IP, DNS 자동" }, r.Adapters);
            Assert.Equal(new[] { "교무실's WiFi" }, r.Wifi);

            string[] lines = File.ReadAllText(path, Encoding.GetEncoding(949)).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Contains("net session >nul 2>&1", lines);                      // 관리자 권한 확인
            Assert.Contains(CmdBuilderService.Bootstrap, lines);
            string script = string.Join("\n", lines.Where(l => l.StartsWith("::PS")).Select(l => l.Length > 4 ? l.Substring(5) : ""));
            Assert.Equal(PcBackupService.BuildScript("PC-101", adapters, wifi), script);
            Assert.Contains("$pcName = 'PC-101'", script);
            Assert.Contains("[pscustomobject]@{ Name = '이더넷'; Text = ", script);
            Assert.Contains("Dhcp = $false; Ip = '192.168.0.10'; Mask = '255.255.255.0'; Gateway = '192.168.0.1'; DnsDhcp = $false; Dns = @('8.8.8.8', '1.1.1.1') }", script);
            Assert.Contains("Dhcp = $true; Ip = ''; Mask = ''; Gateway = ''; DnsDhcp = $true; Dns = @() }", script);
            Assert.Contains("Read-Host", script);
            Assert.Contains("Rename-Computer -NewName $pcName", script);

            string b64 = System.Text.RegularExpressions.Regex.Match(script, @"Name = '교무실''s WiFi'; Xml = '([^']+)'").Groups[1].Value;
            string xml = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            Assert.Equal(profile, xml);
            Assert.Contains("<keyMaterial>pass&lt;word&gt;1</keyMaterial>", xml);
            Assert.Contains("<keyType>passPhrase</keyType>", xml);
            Assert.Contains("<authentication>open</authentication>", WifiService.ProfileXml("Guest", ""));
        }

        [Fact]
        public void Only_a_higher_version_is_an_update()
        {
            Assert.True(UpdateService.IsNewer("0.16.7"));
            Assert.True(UpdateService.IsNewer("1.0"));
            Assert.False(UpdateService.IsNewer("0.16.6"));
            Assert.False(UpdateService.IsNewer("0.16.5"));
            Assert.False(UpdateService.IsNewer("v0.17"));
            Assert.False(UpdateService.IsNewer(null));
        }
    }
}
