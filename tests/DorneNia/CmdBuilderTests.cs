using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DorneNia.Services;
using DorneNia.Settings;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // 설치 CMD 만들기 (CmdBuilderService): 파일 하나에 설치 스크립트(::PS)와 드라이버 ZIP(::Z)을 싣는다.
    [Collection("Device_Lib")]
    public sealed class CmdBuilderTests : DeviceLibTest
    {
        private const string Inf = "[Version]\r\nSignature=\"$Windows NT$\"\r\n";

        private static PackageSource Source(string name, string ip, string driver, string path, bool zip)
        {
            return new PackageSource { Name = name, Address = ip, Driver = driver, Source = path, SourceIsZip = zip };
        }

        private static string[] Lines(string cmdPath)
        {
            return File.ReadAllText(cmdPath, Encoding.GetEncoding(949)).Split(new[] { "\r\n" }, StringSplitOptions.None);
        }

        /// <summary>CMD 가 실행될 때처럼 ::PS 줄을 모은다.</summary>
        private static string Script(string[] lines)
        {
            return string.Join("\n", lines.Where(l => l.StartsWith("::PS ") || l == "::PS").Select(l => l.Length > 4 ? l.Substring(5) : ""));
        }

        private static byte[] Driver(string[] lines, int id)
        {
            string p = "::Z" + id + " ";
            return Convert.FromBase64String(string.Concat(lines.Where(l => l.StartsWith(p)).Select(l => l.Substring(p.Length))));
        }

        [Fact]
        public void Single_printer_cmd_carries_its_script_and_driver()
        {
            string folder = MakeFolder(Outside, "drv", "info.txt", "x", "hp.inf", Inf, "sub/hp.dll", "dll");
            var settings = new AppSettings();
            CmdBuildResult r = CmdBuilderService.Build(Source("교무실 HP", " 10.0.0.7 ", "HP Universal", folder, false), settings);

            Assert.True(r.Success, r.Message);
            Assert.Equal(Path.Combine(Lib, "[단독설치]", "교무실 HP_설치.cmd"), r.CmdPath);
            Assert.Equal(1, r.Included);
            Assert.Equal(1, r.DriverCount);

            string[] lines = Lines(r.CmdPath);
            Assert.Equal("@echo off", lines[0]);
            Assert.Contains(":: PA-Kit - 단독 설치 파일", lines);
            Assert.Contains(CmdBuilderService.Bootstrap, lines);

            var package = new InstallPackage { ConfirmBeforeInstall = false, ForceSimplex = settings.ForceSimplex };
            package.Items.Add(new PackageItem { Name = "교무실 HP", Address = "10.0.0.7", Driver = "HP Universal", DriverId = 1 });
            Assert.Equal((CmdBuilderService.CmdDriverReader + PackageScriptBuilder.Build(package)).TrimEnd('\n'), Script(lines).TrimEnd('\n'));

            using (var zip = new ZipArchive(new MemoryStream(Driver(lines, 1))))
            {
                Assert.NotNull(zip.GetEntry("hp.inf"));
                Assert.Equal(new[] { "hp.inf", "info.txt", "sub/hp.dll" }, zip.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n).ToArray());
            }
        }

        [Fact]
        public void Batch_cmd_stores_one_driver_once_and_skips_what_cannot_be_built()
        {
            string folder = MakeFolder(Outside, "drv", "info.txt", "a", "hp.inf", Inf);
            string sameZip = MakeZip(Outside, "same.zip", "info.txt", "b", "hp.inf", Inf);   // 같은 드라이버 (info.txt 는 보지 않는다)
            string otherZip = MakeZip(Outside, "other.zip", "canon.inf", Inf + ";canon");
            string noInf = MakeZip(Outside, "noinf.zip", "readme.txt", "x");

            var sources = new List<PackageSource>
            {
                Source("1층", "10.0.0.1", "HP", folder, false),
                Source("2층", "10.0.0.2", "HP", sameZip, true),
                Source("3층", "10.0.0.3", "Canon", otherZip, true),
                Source("IP 없음", "0.0.0.0", "HP", folder, false),
                Source("모델 없음", "10.0.0.5", "알 수 없음", folder, false),
                Source("웃음😀", "10.0.0.6", "HP", folder, false),
                Source("INF 없음", "10.0.0.7", "HP", noInf, true),
                Source("1층", "10.0.0.8", "HP", folder, false),
                Source("사라짐", "10.0.0.9", "HP", Path.Combine(Outside, "gone.zip"), true),
            };
            CmdBuildResult r = CmdBuilderService.BuildBatch(sources, new AppSettings { OutputFolderName = "배포:용" });

            Assert.True(r.Success, r.Message);
            Assert.Equal(3, r.Included);
            Assert.Equal(2, r.DriverCount);
            Assert.StartsWith(Path.Combine(Lib, "배포_용", "일괄설치_3대_"), r.CmdPath);
            Assert.Equal(new[] { "IP 없음", "모델 없음", "웃음😀", "INF 없음", "1층", "사라짐" }, r.Failures.Select(f => f.Split('\n')[0]).ToArray());
            Assert.Contains("IP 주소가 없습니다", r.Failures[0]);
            Assert.Contains("드라이버 모델 정보가 없습니다", r.Failures[1]);
            Assert.Contains("이모지", r.Failures[2]);
            Assert.Contains(".inf 파일이 없습니다", r.Failures[3]);

            string[] lines = Lines(r.CmdPath);
            Assert.Contains(":: PA-Kit - 일괄 설치 파일 (3대)", lines);
            string script = Script(lines);
            Assert.Contains("$confirmFirst = $true", script);
            Assert.Contains("Name = '2층'; Ip = '10.0.0.2'; Driver = 'HP'; Port = 'IP_10.0.0.2'; IsNetwork = $true; DriverId = 1 }", script);
            Assert.Contains("Name = '3층'; Ip = '10.0.0.3'; Driver = 'Canon'; Port = 'IP_10.0.0.3'; IsNetwork = $true; DriverId = 2 }", script);
            Assert.Empty(Driver(lines, 3));
            using (var zip = new ZipArchive(new MemoryStream(Driver(lines, 2))))
                Assert.NotNull(zip.GetEntry("canon.inf"));

            // 한 대짜리가 안 되면 그 이유가 메시지가 된다.
            CmdBuildResult one = CmdBuilderService.Build(sources[3], new AppSettings());
            Assert.False(one.Success);
            Assert.Equal("IP 주소가 없습니다. (프린터 정보 수정에서 입력)", one.Message);
        }
    }
}
