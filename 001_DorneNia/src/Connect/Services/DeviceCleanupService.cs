using System;
using System.Collections.Generic;
using System.Linq;
using DorneNia.Services;

namespace DorneNia.Connect.Services
{
    /// <summary>연결 안 된 장치 하나 (LstDevices 의 한 줄, 화면이 바인딩하므로 public).</summary>
    public sealed class GhostDevice
    {
        public string Name { get; set; }
        public string Class { get; set; }
        public string InstanceId { get; set; }
    }

    /// <summary>PC 복제·랜카드 교체 뒤 남은, 지금 연결되어 있지 않은 장치를 찾아 지운다 (pnputil).</summary>
    internal static class DeviceCleanupService
    {
        /// <summary>64비트 Windows 에서 32비트로 돌면 pnputil 을 쓸 수 없다.</summary>
        public static bool CanRemove
        {
            get { return !(Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess); }
        }

        private const string FindScript =
            "Get-PnpDevice | Where-Object { -not $_.Present } | ForEach-Object { " +
            "Write-Output ('D=' + $_.FriendlyName + \"`t\" + $_.Class + \"`t\" + $_.InstanceId) }";

        public static List<GhostDevice> FindGhosts()
        {
            ProcessResult r = PowerShellRunner.Run(FindScript, 120000);
            if (!r.Success) throw new InvalidOperationException(r.TimedOut ? "장치 목록을 읽는 데 시간이 너무 오래 걸립니다." : r.Error);
            return ParseDevices(r.Output);
        }

        internal static List<GhostDevice> ParseDevices(string output)
        {
            var list = new List<GhostDevice>();
            foreach (string raw in (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!raw.StartsWith("D=", StringComparison.Ordinal)) continue;
                string[] f = raw.Substring(2).Split('\t');
                if (f.Length < 3 || f[2].Trim().Length == 0) continue;
                string id = f[2].Trim();
                list.Add(new GhostDevice { Name = f[0].Trim().Length > 0 ? f[0].Trim() : id, Class = f[1].Trim(), InstanceId = id });
            }
            return list.OrderBy(d => d.Class, StringComparer.CurrentCultureIgnoreCase)
                       .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>장치를 하나씩 지운다. (지운 수, 실패한 줄) — 하나 끝날 때마다 progress(끝난 수).</summary>
        public static Tuple<int, List<string>> Remove(List<GhostDevice> devices, Action<int> progress)
        {
            int removed = 0, done = 0;
            var failures = new List<string>();
            foreach (GhostDevice d in devices)
            {
                ProcessResult r = ProcessRunner.Run("pnputil.exe", "/remove-device " + ProcessRunner.Quote(d.InstanceId), 60000);
                if (r.Success) removed++;
                else failures.Add(d.Name + " : " + (r.TimedOut ? "시간 초과" : (r.Output + " " + r.Error).Trim()));
                if (progress != null) progress(++done);
            }
            return Tuple.Create(removed, failures);
        }
    }
}
