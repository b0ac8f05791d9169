/*
 * Runs printer actions by launching external tools. It uses printui through rundll32 to set the
 * default printer and print a test page. It uses PowerShell scripts to clear the queue, verify the
 * default, uninstall fully and remove duplicates, and the shell to open a colour test page. Most
 * methods return null on success or a user-facing message on failure; CleanUninstall returns an
 * UninstallResult, and CleanGhostPrintersAsync throws instead. Each script reports back through
 * marker lines such as DEFAULT=, PRINTER=, DRIVER= and DEL=, which the C# side splits, trims and
 * matches. Printer names reach PowerShell through PowerShellRunner.Quote and reach rundll32
 * through Arg.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using DorneNia.Core;

namespace DorneNia.Services
{
    /// <summary>
    /// 프린터 선택 액션들.
    /// 에러 문자열만 돌려준다. UI 피드백은 페이지가 한다.
    /// </summary>
    static class PrinterActionService
    {
        // ------------------------------------------------------- 기본 프린터

        /// <summary>기본 프린터로 지정. 실패하면 사유를 돌려준다.</summary>
        public static string SetDefaultPrinter(string name)
        {
            // 지정 전에 LegacyDefaultPrinterMode(HKCU)를 켠다.
            try
            {
                // A failure to write this registry value is only logged. The printui call below
                // still runs, and the CIM check after it decides whether the change took effect.
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows",
                    "LegacyDefaultPrinterMode", 1, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                Logger.Warn("LegacyDefaultPrinterMode 설정 실패: " + ex.Message);
            }

            // /y sets the default printer and /n names it. The exit code is not inspected; only
            // whether the process started and finished within 60 seconds.
            ProcessResult r = ProcessRunner.Run(
                "rundll32.exe",
                "printui.dll,PrintUIEntry /y /n " + Arg(name),
                60000);

            if (!r.Started)
            {
                return "기본 프린터 지정 명령을 실행하지 못했습니다.";
            }
            if (r.TimedOut)
            {
                return "기본 프린터 지정이 60초 안에 끝나지 않았습니다.";
            }

            // 지정 뒤 실제 기본 프린터 상태를 확인한다.
            ProcessResult chk = PowerShellRunner.Run(
                "$n = " + PowerShellRunner.Quote(name) + "\n" +
                "$p = Get-CimInstance -ClassName Win32_Printer -ErrorAction SilentlyContinue | Where-Object { $_.Name -eq $n }\n" +
                "if ($p -and $p.Default) { Write-Output 'DEFAULT=True' } elseif ($p) { Write-Output 'DEFAULT=False' } else { Write-Output 'DEFAULT=Unknown' }",
                30000);
            // Only an explicit DEFAULT=False counts as failure. If PowerShell fails to start,
            // times out, or finds no printer of that name (DEFAULT=Unknown), the method still
            // returns null, so a missing printer is not reported here.
            if (chk.Started && !chk.TimedOut && (chk.Output ?? "").Contains("DEFAULT=False"))
            {
                return "기본 프린터로 지정되지 않았습니다.\n"
                     + "Windows 설정에서 '내 기본 프린터를 Windows에서 관리' 옵션이 켜져 있는지 확인해 주세요.";
            }
            // null means success for every string-returning method in this class.
            return null;
        }

        // ------------------------------------------------------- 테스트 인쇄

        public static string PrintTestPage(string name)
        {
            // /k prints the printer's test page. As in SetDefaultPrinter, the exit code is
            // ignored, and only a launch failure or a 60-second timeout produces a message.
            ProcessResult r = ProcessRunner.Run(
                "rundll32.exe",
                "printui.dll,PrintUIEntry /k /n " + Arg(name),
                60000);

            if (!r.Started)
            {
                return "테스트 인쇄 명령을 실행하지 못했습니다.";
            }
            if (r.TimedOut)
            {
                return "테스트 인쇄가 60초 안에 끝나지 않았습니다.";
            }
            return null;
        }

        /// <summary>
        /// 컬러 인쇄 테스트 페이지. CMYK 4색 테스트 페이지를 브라우저로 연다.
        /// </summary>
        public static string OpenColorChart()
        {
            // Charts go in a DorneNia folder under the user's temp path; CreateDirectory does
            // nothing if the folder already exists.
            string dir = Path.Combine(Path.GetTempPath(), "DorneNia");
            Directory.CreateDirectory(dir);
            // Cleanup runs before the new file is written, so the chart created by this call is
            // never a deletion candidate.
            DeleteOldColorCharts(dir);

            // A fresh GUID name on each call means a chart still open in a browser is neither
            // overwritten nor blocks the write.
            string path = Path.Combine(dir, "color_test_" + Guid.NewGuid().ToString("N") + ".html");
            // UTF8Encoding(true) writes a byte-order mark. The HTML declares no charset, so the
            // mark is what lets the browser read the Korean heading as UTF-8.
            File.WriteAllText(path, ColorChartHtml, new UTF8Encoding(true));

            // 1차: UseShellExecute 로 연결 프로그램.
            Exception last = null;
            try
            {
                // Each attempt returns as soon as Process.Start does not throw. None of them waits
                // for the browser or checks that the page actually appeared.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return null;
            }
            catch (Exception ex1)
            {
                last = ex1;
                Logger.Warn("컬러 테스트 열기 1차 실패(연결 프로그램): " + ex1.Message);
            }

            // 2차: cmd start.
            try
            {
                // The empty "" after start is the window-title argument. Without it, cmd would
                // take the quoted path as the title and open nothing.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c start \"\" " + ProcessRunner.Quote(path))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return null;
            }
            catch (Exception ex2)
            {
                last = ex2;
                Logger.Warn("컬러 테스트 열기 2차 실패(cmd start): " + ex2.Message);
            }

            // 3차: Edge 직접.
            try
            {
                // Runs only if the first two launches threw, and depends on msedge.exe being
                // resolvable through the shell.
                Process.Start(new ProcessStartInfo("msedge.exe", ProcessRunner.Quote(path))
                {
                    UseShellExecute = true
                });
                return null;
            }
            catch (Exception ex3)
            {
                last = ex3;
                Logger.Warn("컬러 테스트 열기 3차 실패(msedge): " + ex3.Message);
            }

            // 4차: explorer 로 경로 열기(브라우저가 파일을 연다).
            try
            {
                // Explorer opens the file through its associated program.
                Process.Start("explorer.exe", ProcessRunner.Quote(path));
                return null;
            }
            catch (Exception ex4)
            {
                last = ex4;
                Logger.Warn("컬러 테스트 열기 4차 실패(explorer): " + ex4.Message);
            }

            // Reached only after all four attempts threw, so last holds the final exception. The
            // message gives the file path so the user can open it by hand.
            return "기본 브라우저로 열지 못했습니다.\n\n" +
                   "파일 위치:\n" + path + "\n\n" +
                   "탐색기에서 이 파일을 직접 열어 주세요.\n" +
                   "(" + (last == null ? "" : last.Message) + ")";
        }

        /// <summary>
        /// Errors while listing the folder or deleting a single file are swallowed, so opening a
        /// new chart never fails because of old ones.
        /// </summary>
        private static void DeleteOldColorCharts(string dir)
        {
            try
            {
                foreach (string f in Directory.GetFiles(dir, "color_test_*.html"))
                {
                    try
                    {
                        // 하루보다 오래된 것만 지운다.
                        if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-1))
                        {
                            // A file held open by a browser throws here and is left for a later
                            // call.
                            File.Delete(f);
                        }
                    }
                    catch
                    {
                        // 브라우저가 잡고 있으면 건너뜀.
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A static page with four 150-pixel squares; the Black square sets white text so its label
        /// stays readable.
        /// </summary>
        private const string ColorChartHtml =
            "<html><body style='text-align:center;'>" +
            "<h1 style='color:black;'>컬러 인쇄 테스트</h1>" +
            "<div style='background:cyan;width:150px;height:150px;display:inline-block;margin:10px;'>Cyan</div>" +
            "<div style='background:magenta;width:150px;height:150px;display:inline-block;margin:10px;'>Magenta</div>" +
            "<div style='background:yellow;width:150px;height:150px;display:inline-block;margin:10px;'>Yellow</div>" +
            "<div style='background:black;width:150px;height:150px;display:inline-block;margin:10px;color:white;'>Black</div>" +
            "</body></html>";

        // ------------------------------------------------------- 대기열 정리

        /// <summary>인쇄 대기열 비우기. 실패하면 사유를 돌려준다.</summary>
        public static string ClearQueue(string name)
        {
            // Both Get-PrintJob and Remove-PrintJob silence their errors, so an unknown printer
            // name or a job that cannot be removed still ends in DONE and a null return. Only a
            // launch failure or a 60-second timeout is reported.
            ProcessResult r = PowerShellRunner.Run(
                "$n = " + PowerShellRunner.Quote(name) + "\n" +
                "Get-PrintJob -PrinterName $n -ErrorAction SilentlyContinue | Remove-PrintJob -ErrorAction SilentlyContinue\n" +
                "Write-Output 'DONE'",
                60000);
            if (!r.Started)
            {
                return "PowerShell 을 실행하지 못했습니다.";
            }
            if (r.TimedOut)
            {
                return "대기열 정리가 60초 안에 끝나지 않았습니다.";
            }
            return null;
        }

        // ------------------------------------------------------- 클린 삭제

        /// <summary>
        /// 프린터와 전용 드라이버까지 완전 삭제한다.
        /// 다른 프린터가 같은 드라이버를 쓰면 드라이버는 남는다.
        /// </summary>
        public static UninstallResult CleanUninstall(string name, string driver)
        {
            // The driver is skipped when it is empty, whitespace or the list's UnknownDriver
            // placeholder. $d is then an empty string and the script prints DRIVER=SKIPPED.
            bool hasDriver = !string.IsNullOrWhiteSpace(driver) && driver.Trim() != PrinterInstallService.UnknownDriver;

            // 삭제 대기 상태가 되면 드라이버 삭제가 실패한다.
            StringBuilder script = new StringBuilder();
            // Name and driver pass through PowerShellRunner.Quote, so they are embedded as string
            // literals rather than as script text.
            script.Append("$n = ").Append(PowerShellRunner.Quote(name)).Append("\n");
            script.Append("$d = ").Append(PowerShellRunner.Quote(hasDriver ? driver.Trim() : "")).Append("\n");
            script.Append("$hasDriver = ").Append(hasDriver ? "$true" : "$false").Append("\n");
            // 프린터 먼저 지운다(결과 보고용).
            script.Append("Remove-Printer -Name $n -ErrorAction SilentlyContinue\n");
            // 스풀러를 내려놓고 드라이버를 지운다. 대상 드라이버를 쓰는 프린터가 없으면 여기서 삭제됨.
            script.Append("& net.exe stop spooler 2>&1 | Out-Null\n");
            // The pauses after stopping and after starting the spooler give the service time to
            // change state before the next command.
            script.Append("Start-Sleep -Seconds 2\n");
            script.Append("if ($hasDriver) {\n");
            // The C# escapes become the PowerShell regex (oem\d+\.inf). For an InfPath such as
            // C:\Windows\INF\oem12.inf, it captures oem12.inf for pnputil /delete-driver. Any
            // error, including a driver that does not exist, is swallowed.
            script.Append("  try { $inf = (Get-PrinterDriver -Name $d -ErrorAction Stop).InfPath; if ($inf -match '(oem\\d+\\.inf)') { & pnputil.exe /delete-driver $Matches[1] /force 2>&1 | Out-Null } } catch {}\n");
            // A plain Remove-PrinterDriver is tried first. Only if it throws is the
            // -RemoveFromDriverStore variant tried, with its errors silenced.
            script.Append("  try { Remove-PrinterDriver -Name $d -ErrorAction Stop } catch { Remove-PrinterDriver -Name $d -RemoveFromDriverStore -ErrorAction SilentlyContinue }\n");
            script.Append("}\n");
            // 스풀러를 되살린다.
            script.Append("& net.exe start spooler 2>&1 | Out-Null\n");
            script.Append("Start-Sleep -Seconds 2\n");
            // 스풀러가 재시작되며 드라이버를 다시 잡으면 한 번 더 시도한다.
            script.Append("if ($hasDriver -and (Get-PrinterDriver -Name $d -ErrorAction SilentlyContinue)) {\n");
            // The same two-stage removal as before the restart. It runs only if the driver is
            // still registered after the spooler comes back.
            script.Append("  try { Remove-PrinterDriver -Name $d -ErrorAction Stop } catch { Remove-PrinterDriver -Name $d -RemoveFromDriverStore -ErrorAction SilentlyContinue }\n");
            script.Append("}\n");
            // The closing lines print exactly one PRINTER= marker and one DRIVER= marker for the
            // parser below.
            script.Append("if (Get-Printer -Name $n -ErrorAction SilentlyContinue) { Write-Output 'PRINTER=REMAINS' } else { Write-Output 'PRINTER=REMOVED' }\n");
            script.Append("if (-not $hasDriver) { Write-Output 'DRIVER=SKIPPED' } ");
            script.Append("elseif (Get-PrinterDriver -Name $d -ErrorAction SilentlyContinue) { Write-Output 'DRIVER=REMAINS' } else { Write-Output 'DRIVER=REMOVED' }\n");

            // 180000 ms is three minutes, matching the timeout message.
            ProcessResult r = PowerShellRunner.Run(script.ToString(), 180000);
            // DriverState stays UNKNOWN if no DRIVER= line comes back. PrinterRemoved stays false
            // unless an exact PRINTER=REMOVED line appears.
            UninstallResult ur = new UninstallResult { DriverState = "UNKNOWN" };

            if (!r.Started)
            {
                ur.Error = "PowerShell 을 실행하지 못했습니다. " + r.Error;
                return ur;
            }
            if (r.TimedOut)
            {
                ur.Error = "삭제가 3분 안에 끝나지 않았습니다.";
                return ur;
            }

            // Output is split on CR and LF with empty lines dropped. Each line loses a leading
            // byte-order mark and spaces before exact matching.
            foreach (string raw in (r.Output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim('\uFEFF', ' ');
                if (line == "PRINTER=REMOVED")
                {
                    ur.PrinterRemoved = true;
                }
                else if (line.StartsWith("DRIVER=", StringComparison.Ordinal))
                {
                    // Substring(7) drops "DRIVER=", leaving SKIPPED, REMAINS or REMOVED.
                    ur.DriverState = line.Substring(7);
                }
            }

            Logger.Info("클린 삭제 [" + name + "] 프린터 "
                + (ur.PrinterRemoved ? "삭제됨" : "남음") + " / 드라이버 " + ur.DriverState);
            return ur;
        }

        /// <summary>이름 끝 '(Copy N)'/'(복사 N)' 중복 프린터를 정리한다.</summary>
        public static async System.Threading.Tasks.Task<System.Collections.Generic.List<string>> CleanGhostPrintersAsync()
        {
            // The pattern matches names ending in "(copy N)" in any letter case, or the Korean
            // equivalent. For example, "Office (Copy 2)" matches, while "Office Copy 2" and
            // "Office (Copy 2) A" do not. A removal that throws is skipped silently, so only
            // successful removals print DEL=.
            ProcessResult r = await PowerShellRunner.RunAsync(
                "$g = @(Get-Printer -ErrorAction SilentlyContinue | Where-Object { $_.Name -match '(?i)\\(copy \\d+\\)$|\\(복사 \\d+\\)$' })\n" +
                "foreach ($p in $g) { try { Remove-Printer -Name $p.Name -ErrorAction Stop; Write-Output ('DEL=' + $p.Name) } catch { } }\n" +
                "Write-Output 'DONE'",
                120000);
            // Unlike the other actions, failures here are thrown rather than returned as a
            // message, so callers must catch InvalidOperationException and TimeoutException.
            if (!r.Started) throw new System.InvalidOperationException("PowerShell 을 실행하지 못했습니다. " + r.Error);
            if (r.TimedOut) throw new System.TimeoutException("정리가 2분 안에 끝나지 않았습니다.");
            var removed = new System.Collections.Generic.List<string>();
            foreach (string raw in (r.Output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim('\uFEFF', ' ');
                // Substring(4) strips "DEL=", leaving the removed printer's name.
                if (line.StartsWith("DEL=", StringComparison.Ordinal)) removed.Add(line.Substring(4));
            }
            Logger.Info("중복 프린터 정리: " + removed.Count + "대");
            return removed;
        }

        // ------------------------------------------------------- 공통

        private static string Arg(string value)
        {
            // Double quotes are removed before wrapping, so a value cannot close the quoted
            // argument early. For example, A"B becomes "AB", and null becomes "".
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }
    }
}
