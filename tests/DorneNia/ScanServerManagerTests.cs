using System;
using System.IO;
using DorneNia.Services;
using DorneNia.Settings;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // 스캔 서버 설치 (ScanServiceManager): 서비스 실행 줄과 예전 받는 폴더 옮기기.
    [Collection("Device_Lib")]   // 받는 폴더 옮기기가 Device_Lib 아래 로그를 쓴다
    public sealed class ScanServerManagerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pakit-scan-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void Service_command_line_names_every_option_of_LormeLio()
        {
            var s = new AppSettings { ScanFolder = @"D:\스캔 받은 파일", ScanServerPort = 2121, ScanPassivePorts = "51000-51010" };
            Assert.Equal("\"C:\\ProgramData\\DorneNia\\ScanServer\\LormeLio.exe\" --root \"D:\\스캔 받은 파일\" --port 2121 --pasv 51000-51010 --log \""
                         + Path.Combine(s.ScanServerFolder, "logs") + "\"",
                         ScanServiceManager.BuildBinPath(s, @"C:\ProgramData\DorneNia\ScanServer\LormeLio.exe"));

            // LormeLio 가 이 줄을 그대로 읽는다.
            var o = LormeLio.ServerOptions.Parse(new[] { "--root", "/tmp/scan", "--port", s.ScanServerPort.ToString(), "--pasv", s.ScanPassivePorts });
            Assert.Equal(2121, o.Port);
            Assert.Equal(51000, o.PassiveMin);
        }

        [Fact]
        public void Old_scan_folder_moves_with_new_names_on_a_clash()
        {
            string oldDir = Path.Combine(_dir, "School_Scan"), newDir = Path.Combine(_dir, "Scan");
            Directory.CreateDirectory(Path.Combine(oldDir, "2024"));
            Directory.CreateDirectory(Path.Combine(newDir, "2024"));
            File.WriteAllText(Path.Combine(oldDir, "a.pdf"), "old");
            File.WriteAllText(Path.Combine(oldDir, "b.pdf"), "b");
            File.WriteAllText(Path.Combine(oldDir, "2024", "c.pdf"), "c");
            File.WriteAllText(Path.Combine(newDir, "a.pdf"), "new");

            string error;
            Assert.Equal(3, ScanServiceManager.MoveScanFolder(oldDir, newDir, out error));
            Assert.Null(error);
            Assert.False(Directory.Exists(oldDir));
            Assert.Equal("new", File.ReadAllText(Path.Combine(newDir, "a.pdf")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(newDir, "a (2).pdf")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(newDir, "b.pdf")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(newDir, "2024 (2)", "c.pdf")));
        }
    }
}
