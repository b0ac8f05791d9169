using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneNia.Core;

namespace DorneNia.Services
{
    /// <summary>이 PC 에 설치된 프린터. ByName 은 프린터 이름, ByAddress 는 포트 주소 → 그 주소를 쓰는 프린터 이름.</summary>
    internal sealed class InstalledSnapshot
    {
        public InstalledSnapshot()
        {
            ByName = new Dictionary<string, InstalledPrinterInfo>(StringComparer.OrdinalIgnoreCase);
            ByAddress = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public bool Success { get; set; }
        public Dictionary<string, InstalledPrinterInfo> ByName { get; private set; }
        public Dictionary<string, string> ByAddress { get; private set; }
    }

    /// <summary>설치된 프린터를 PowerShell 한 번으로 읽는다 (이름·드라이버·포트 주소).</summary>
    internal static class InstalledPrinterService
    {
        // 한 줄에 "이름<TAB>드라이버<TAB>주소". 주소는 TCP/IP 포트의 호스트 주소, 없으면 포트 이름.
        private const string QueryScript =
            "$ports = @{}; Get-PrinterPort | ForEach-Object { $ports[$_.Name] = $_.PrinterHostAddress }; " +
            "Get-Printer | ForEach-Object { $a = $ports[$_.PortName]; if (-not $a) { $a = $_.PortName }; " +
            "Write-Output ('P=' + $_.Name + \"`t\" + $_.DriverName + \"`t\" + $a) }";

        public static async Task<InstalledSnapshot> QueryAsync()
        {
            ScanResult scan = await Task.Run(() => Query());
            return ToSnapshot(scan);
        }

        internal static ScanResult Query()
        {
            ProcessResult ps = PowerShellRunner.Run(QueryScript, 60000);
            ScanResult r = Parse(ps.Output);
            if (!ps.Success)
            {
                r.Success = false;
                r.ErrorMessage = ps.TimedOut ? "설치된 프린터 조회가 시간 안에 끝나지 않았습니다."
                               : (string.IsNullOrEmpty(ps.Error) ? "PowerShell 을 실행하지 못했습니다." : ps.Error);
                Logger.Warn("설치된 프린터 조회 실패: " + r.ErrorMessage);
            }
            return r;
        }

        internal static ScanResult Parse(string output)
        {
            var r = new ScanResult();
            foreach (string raw in (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim('\uFEFF');
                if (!line.StartsWith("P=", StringComparison.Ordinal)) continue;
                string[] f = line.Substring(2).Split('\t');
                if (f.Length < 3 || f[0].Trim().Length == 0) continue;
                r.Printers.Add(new InstalledPrinterInfo { Name = f[0].Trim(), Driver = f[1].Trim(), Address = f[2].Trim() });
            }
            return r;
        }

        /// <summary>조회에 실패하면 Success 가 false 이고 두 사전은 비어 있다.</summary>
        internal static InstalledSnapshot ToSnapshot(ScanResult scan)
        {
            var s = new InstalledSnapshot { Success = scan.Success };
            if (!scan.Success) return s;
            foreach (InstalledPrinterInfo p in scan.Printers)
            {
                s.ByName[p.Name] = p;
                if (!string.IsNullOrEmpty(p.Address) && !s.ByAddress.ContainsKey(p.Address)) s.ByAddress[p.Address] = p.Name;
            }
            return s;
        }
    }
}
