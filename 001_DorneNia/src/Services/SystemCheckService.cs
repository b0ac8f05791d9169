/*
 * Builds the system-check list shown to the user. RunAsync collects administrator rights, the base
 * folder, the driver library contents, the settings file, the print spooler and a PowerShell probe
 * into CheckItem rows, in that order. The spooler is read on a worker thread. The PowerShell probe
 * prints KEY=value lines, which InterpretPowerShell turns into one to three more rows. Each row
 * carries a level that picks its dot color.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using DorneNia.Core;
using DorneNia.Settings;
using DorneNia.Ui;

// 4. 시스템 점검. 관리자 권한·실행 폴더·PowerShell·스풀러 상태를 확인한다.
namespace DorneNia.Services
{
    /// <summary>점검 항목 한 줄.</summary>
    public sealed class CheckItem
    {
        public CheckItem(string label, string value, CheckLevel level)
        {
            Label = label;
            Value = value;
            Level = level;
        }

        public string Label { get; private set; }

        public string Value { get; private set; }

        /// <summary>표시용 값. 설명 문장에서만 줄바꿈을 허용해 단어 중간에서 끊기지 않게 한다.</summary>
        public string DisplayValue
        {
            get { return Hangul.KeepAll(Value); }
        }

        public CheckLevel Level { get; private set; }

        /// <summary>항목 앞 점 색. 상태색을 그대로 쓴다.</summary>
        public System.Windows.Media.Brush DotBrush
        {
            get
            {
                // Only Ok and Warn get their own colors; any other level, including Error, is
                // shown in the error color.
                switch (Level)
                {
                    case CheckLevel.Ok: return UiColors.Success;
                    case CheckLevel.Warn: return UiColors.Warn;
                    default: return UiColors.Error;
                }
            }
        }
    }

    /// <summary>스풀러 서비스 상태.</summary>
    public sealed class SpoolerState
    {
        public SpoolerState(bool running, string text)
        {
            Running = running;
            Text = text;
        }

        public bool Running { get; private set; }

        public string Text { get; private set; }
    }

    internal static class SystemCheckService
    {
        public static bool IsAdministrator()
        {
            // Any failure while reading the current identity is reported as not an administrator
            // instead of being thrown.
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal p = new WindowsPrincipal(id);
                    return p.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>인쇄 스풀러(Spooler) 서비스 상태를 읽는다. 스풀러가 멈추면 어떤 프린터도 인쇄되지 않으므로 점검마다 확인한다.</summary>
        public static SpoolerState GetSpoolerState()
        {
            try
            {
                using (ServiceController sc = new ServiceController("Spooler"))
                {
                    // Refresh makes Status re-read the service instead of returning a cached
                    // value.
                    sc.Refresh();
                    ServiceControllerStatus st = sc.Status;
                    if (st == ServiceControllerStatus.Running)
                    {
                        return new SpoolerState(true, "스풀러 정상 작동 중");
                    }
                    // The status enum name is appended, so a stopped service ends with
                    // "(Stopped)".
                    return new SpoolerState(false, "스풀러 오류 발생 - 긴급 복구 필요 (" + st + ")");
                }
            }
            catch (Exception e)
            {
                // Any exception yields a not-running state, for example the service not existing.
                // RunAsync then marks that row as Error just like a stopped spooler.
                Logger.Warn("스풀러 상태 확인 실패: " + e.Message);
                return new SpoolerState(false, "스풀러 상태를 확인할 수 없습니다");
            }
        }

        public static async Task<List<CheckItem>> RunAsync()
        {
            List<CheckItem> items = new List<CheckItem>();

            bool admin = IsAdministrator();
            // A non-administrator is reported as Error, not Warn, because install and removal
            // features may not work without the right.
            items.Add(new CheckItem("관리자 권한", admin ? "예" : "아니오 - 설치/삭제 기능이 동작하지 않을 수 있습니다", admin ? CheckLevel.Ok : CheckLevel.Error));

            items.Add(new CheckItem("실행 폴더", AppPaths.BaseDir, CheckLevel.Ok));

            // 드라이버 보관함의 폴더/ZIP 수를 센다.
            items.Add(DescribeDeviceLib());

            // A missing settings file is only a warning, and the row also appends whatever load
            // message SettingsService last recorded.
            bool hasSettings = System.IO.File.Exists(AppPaths.SettingsFile);
            items.Add(new CheckItem("설정 파일", AppPaths.SettingsFile + "  /  " + SettingsService.LastLoadMessage, hasSettings ? CheckLevel.Ok : CheckLevel.Warn));

            // 인쇄 스풀러(Spooler) 서비스가 멈추면 설치한 프린터로 인쇄되지 않는다.
            SpoolerState spooler = await Task.Run(() => GetSpoolerState());
            items.Add(new CheckItem("인쇄 스풀러", spooler.Text, spooler.Running ? CheckLevel.Ok : CheckLevel.Error));

            // The script writes one marker line per fact: the PowerShell version, then either the
            // Get-Printer count or its error message, then a fixed Korean string echoed back to
            // test encoding. The try/catch keeps a printer failure from stopping the script before
            // the KOREAN line. The run is limited to 60000 ms, the 60 seconds named in the timeout
            // message.
            ProcessResult ps = await PowerShellRunner.RunAsync("Write-Output ('PSVER=' + $PSVersionTable.PSVersion.ToString()); try { $c = @(Get-Printer -ErrorAction Stop).Count; Write-Output ('PRINTERS=' + $c) } catch { Write-Output ('PRINTERS_ERR=' + $_.Exception.Message) }; Write-Output ('KOREAN=' + '한글테스트')", 60000);
            items.AddRange(InterpretPowerShell(ps));

            Logger.Info("시스템 점검 완료: " + items.Count + "개 항목");
            return items;
        }

        /// <summary>
        /// Counts only the top-level subfolders and .zip files of the driver library. A missing
        /// folder is Warn, and a read failure is Error with the exception message. Otherwise the
        /// row is Ok with both counts, such as 3 folders and 5 ZIPs.
        /// </summary>
        private static CheckItem DescribeDeviceLib()
        {
            string dir = AppPaths.DeviceLibDir;
            if (!System.IO.Directory.Exists(dir))
            {
                return new CheckItem("드라이버 보관함", dir + "  /  폴더가 없습니다", CheckLevel.Warn);
            }
            int sub = 0;
            int zips = 0;
            try
            {
                sub = System.IO.Directory.GetDirectories(dir).Length;
                zips = System.IO.Directory.GetFiles(dir, "*.zip").Length;
            }
            catch (Exception e)
            {
                Logger.Warn("Device_Lib 읽기 실패: " + e.Message);
                return new CheckItem("드라이버 보관함", dir + "  /  읽지 못했습니다: " + e.Message, CheckLevel.Error);
            }
            return new CheckItem("드라이버 보관함", dir + "  /  폴더 " + sub + "개, ZIP " + zips + "개", CheckLevel.Ok);
        }

        /// <summary>
        /// PowerShell 출력에서 버전·프린터 수·한글 입출력 결과를 읽는다.
        /// </summary>
        private static IEnumerable<CheckItem> InterpretPowerShell(ProcessResult ps)
        {
            List<CheckItem> items = new List<CheckItem>();
            // A process that never started or that timed out yields a single Error row, and its
            // output is not parsed.
            if (!ps.Started)
            {
                items.Add(new CheckItem("PowerShell", "실행하지 못했습니다: " + Shorten(ps.Error), CheckLevel.Error));
                return items;
            }
            if (ps.TimedOut)
            {
                items.Add(new CheckItem("PowerShell", "60초 안에 응답하지 않았습니다", CheckLevel.Error));
                return items;
            }

            string version = null;
            string printerCount = null;
            string printerErr = null;
            string korean = null;

            // Null output is treated as empty. Splitting on both CR and LF with empty entries
            // removed handles CRLF line endings.
            string[] lines = (ps.Output ?? "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int i;
            for (i = 0; i < lines.Length; i++)
            {
                // A leading byte-order mark or spaces would make the prefix tests fail, so both
                // are trimmed first.
                string line = lines[i].Trim(new char[] { '\uFEFF', ' ' });
                if (line.StartsWith("PSVER="))
                {
                    // Each Substring length equals its prefix length: 6 for PSVER=, 13 for
                    // PRINTERS_ERR=, 9 for PRINTERS= and 7 for KOREAN=.
                    version = line.Substring(6);
                }
                else if (line.StartsWith("PRINTERS_ERR="))
                {
                    printerErr = line.Substring(13);
                }
                else if (line.StartsWith("PRINTERS="))
                {
                    printerCount = line.Substring(9);
                }
                else if (line.StartsWith("KOREAN="))
                {
                    korean = line.Substring(7);
                }
            }

            // Without a version line the output counts as unreadable. The row shows stderr if
            // there is any, otherwise stdout, and no printer or Korean rows are added.
            if (version == null)
            {
                string shown = !string.IsNullOrEmpty(ps.Error) ? ps.Error : ps.Output;
                items.Add(new CheckItem("PowerShell", "결과를 읽지 못했습니다 (종료 코드 " + ps.ExitCode + "): " + Shorten(shown), CheckLevel.Error));
                return items;
            }

            items.Add(new CheckItem("PowerShell", "Windows PowerShell " + version, CheckLevel.Ok));

            if (printerCount != null)
            {
                items.Add(new CheckItem("설치된 프린터", printerCount + "대 (Get-Printer)", CheckLevel.Ok));
            }
            else
            {
                // When neither printer marker appears, printerErr is null and Shorten turns it
                // into the no-content text.
                items.Add(new CheckItem("설치된 프린터", "조회 실패: " + Shorten(printerErr), CheckLevel.Error));
            }

            // The echoed text must match exactly. A mangled encoding, or a missing KOREAN line
            // shown as empty brackets, gives only a warning.
            if (korean == "한글테스트")
            {
                items.Add(new CheckItem("한글 입출력", "정상", CheckLevel.Ok));
            }
            else
            {
                items.Add(new CheckItem("한글 입출력", "문자가 다르게 전달되었습니다: [" + korean + "]", CheckLevel.Warn));
            }
            return items;
        }

        private static string Shorten(string s)
        {
            // Blank or null input becomes a fixed placeholder. Other text is trimmed and its line
            // breaks become spaces, and anything over 300 characters is cut, so 450 characters
            // come back as the first 300 plus "...".
            if (string.IsNullOrWhiteSpace(s)) { return "(내용 없음)"; }
            s = s.Trim().Replace("\r", " ").Replace("\n", " ");
            if (s.Length <= 300) { return s; }
            return s.Substring(0, 300) + "...";
        }
    }
}
