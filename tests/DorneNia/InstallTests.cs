using DorneNia.Models;
using DorneNia.Services;
using Xunit;

namespace PaKit.Tests.DorneNia
{
    // 설치 (PrinterInstallService): 설치 전에 막는 항목과 PowerShell 결과 읽기.
    public sealed class InstallTests
    {
        private static PrinterEntry Entry(string ip, string driver)
        {
            return new PrinterEntry("p", ip, driver, "", "", SourceKind.Folder, "/x", "p", InstallState.NotInstalled);
        }

        [Fact]
        public void Missing_address_or_driver_stops_the_install()
        {
            Assert.Null(PrinterInstallService.MissingInfoReason(Entry(" 10.0.0.1 ", "HP")));
            Assert.Contains("IP 주소", PrinterInstallService.MissingInfoReason(Entry("0.0.0.0", "HP")));
            Assert.Contains("IP 주소", PrinterInstallService.MissingInfoReason(Entry(null, "HP")));
            Assert.Contains("드라이버", PrinterInstallService.MissingInfoReason(Entry("10.0.0.1", "알 수 없음")));
            Assert.Contains("드라이버", PrinterInstallService.MissingInfoReason(Entry("10.0.0.1", " ")));
        }

        [Fact]
        public void Install_output_is_read_into_a_result()
        {
            var ok = PrinterInstallService.ParseResult(new ProcessResult { Started = true, ExitCode = 0, Output = "STEP=port\r\nLOG=x\r\n\uFEFFRESULT=OK" });
            Assert.True(ok.Success);

            var fail = PrinterInstallService.ParseResult(new ProcessResult { Started = true, ExitCode = 0, Output = "LOG=드라이버 없음\nLOG=포트 실패\nRESULT=FAIL", Error = "무시" });
            Assert.False(fail.Success);
            Assert.Equal("드라이버 없음\n포트 실패", fail.Message);

            Assert.Equal("stderr", PrinterInstallService.ParseResult(new ProcessResult { Started = true, Output = "RESULT=FAIL", Error = "stderr" }).Message);
            Assert.Equal("설치 결과를 확인하지 못했습니다.", PrinterInstallService.ParseResult(new ProcessResult { Started = true, Output = "" }).Message);
            Assert.StartsWith("PowerShell 을 실행하지 못했습니다.", PrinterInstallService.ParseResult(new ProcessResult { Started = false, Error = "없음" }).Message);
            Assert.Equal("설치가 10분 안에 끝나지 않았습니다.", PrinterInstallService.ParseResult(new ProcessResult { Started = true, TimedOut = true, Output = "RESULT=OK" }).Message);
        }
    }
}
