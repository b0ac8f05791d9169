/*
 * Installs a printer from a driver package held either as a ZIP file or as a folder, and reports
 * success or a reason. Install resolves the INF folder and builds one PowerShell script from
 * BuildInstallScript, which combines the variables from AppendTargetVariables with the fixed body
 * from BuildInstallBody. It then runs the script and hands the output to ParseResult. The script
 * writes a STEP= line at each stage named in StepKeys, which Install turns into indices for the
 * onStep callback, and ends with RESULT= and LOG= lines that decide the outcome. MissingInfoReason
 * screens entries beforehand for a usable address and driver model.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using DorneNia.Core;
using DorneNia.Models;
using DorneNia.Settings;

namespace DorneNia.Services
{
    /// <summary>설치 결과.</summary>
    internal sealed class InstallResult
    {
        /// <summary>
        /// Message is empty on success and holds the user-facing failure reason otherwise.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }

        public static InstallResult Ok()
        {
            return new InstallResult { Success = true, Message = "" };
        }

        public static InstallResult Fail(string message)
        {
            return new InstallResult { Success = false, Message = message };
        }
    }

    /// <summary>
    /// 드라이버와 포트와 프린터를 별도 단계로 설치하고 검증한다.
    /// </summary>
    static class PrinterInstallService
    {
        /// <summary>드라이버 모델을 읽지 못한 목록 항목의 표시값(드라이버 기본 이름과 구분된다).</summary>
        public const string UnknownDriver = "알 수 없음";

        /// <summary>
        /// 설치에 필요한 정보가 빠진 항목은 설치에 들어가기 전에 막는다.
        /// null 이면 설치 가능.
        /// </summary>
        public static string MissingInfoReason(PrinterEntry entry)
        {
            string ip = (entry.Address ?? "").Trim();
            if (ip == "" || ip == "0.0.0.0")
            {
                return "IP 주소가 없습니다. (프린터 정보 수정에서 입력)";
            }

            string driver = (entry.Driver ?? "").Trim();
            // UnknownDriver is the placeholder shown when the model could not be read, so it is
            // treated the same as a blank value.
            if (driver == "" || driver == UnknownDriver)
            {
                return "드라이버 모델 정보가 없습니다. (프린터 정보 수정에서 입력)";
            }

            return null;
        }

        public static bool HasUsableInfo(PrinterEntry entry)
        {
            return MissingInfoReason(entry) == null;
        }

        /// <summary>
        /// 진행 단계. 스크립트가 각 단계 시작마다 STEP= 를 찍는다.
        /// StepIndex 로 순번을 찾는다.
        /// </summary>
        public static readonly string[] StepKeys =
        {
            "pnputil", "port", "driver", "cleanup", "printer", "duplex", "verify"
        };

        /// <summary>
        /// Indexed in parallel with StepKeys, so both arrays must keep the same order and length.
        /// An index from StepIndex selects the label here.
        /// </summary>
        public static readonly string[] StepLabels =
        {
            "드라이버 등록 중 (보통 10~60초)",
            "네트워크 포트 설정 중",
            "프린터 드라이버 추가 중",
            "기존 프린터 정리 중",
            "프린터 추가 중",
            "단면 인쇄 기본값 설정 중",
            "설치 결과 확인 중"
        };

        /// <summary>단계 키의 순번. 모르는 키면 -1.</summary>
        public static int StepIndex(string key)
        {
            // Matching is ordinal and case-sensitive: "port" gives 1, while "PORT" gives -1.
            return Array.IndexOf(StepKeys, key);
        }

        /// <summary>
        /// 프린터를 설치하고 결과를 돌려준다. 실패하면 사유가 담긴다.
        /// </summary>
        public static InstallResult Install(PrinterEntry entry, AppSettings settings, bool printTestPage,
                                            Action<int> onStep = null)
        {
            string name = entry.CleanName;
            string tempDir = null;

            // Every exception inside is caught and turned into a failed result, so Install itself
            // does not throw for extraction, I/O or script errors.
            try
            {
                string infDir;

                if (entry.Kind == SourceKind.Zip)
                {
                    // 겹치지 않게 고유한 Guid 경로를 쓴다.
                    tempDir = Path.Combine(Path.GetTempPath(),
                        "SmartPrint_Install_" + Guid.NewGuid().ToString("N"));
                    // If the Expand-Archive fallback fails quietly, ExtractZip can leave the
                    // folder partly filled or empty; the info.txt check below catches that case.
                    ExtractZip(entry.SourcePath, tempDir);

                    // info.txt 가 없으면 실패로 판정한다.
                    if (!File.Exists(Path.Combine(tempDir, FileOps.InfoFileName)))
                    {
                        return InstallResult.Fail("ZIP 압축 해제에 실패했거나 info.txt가 없습니다.");
                    }
                    infDir = tempDir;
                }
                else
                {
                    // A folder source is used in place; nothing is copied or deleted.
                    infDir = entry.SourcePath;
                    if (!Directory.Exists(infDir))
                    {
                        return InstallResult.Fail("드라이버 폴더를 찾을 수 없습니다.");
                    }
                }

                // An empty infFile means no INF was found. The script still runs, and only the
                // rundll32 fallbacks that need an INF are skipped.
                string infFile = FindFirstInf(infDir) ?? "";

                // Address and Driver are trimmed without null checks, so a null throws and comes
                // back as a failure through the catch below. MissingInfoReason screens both
                // fields.
                string script = BuildInstallScript(name, entry.Address.Trim(), entry.Driver.Trim(),
                                                   infDir, infFile, settings.ForceSimplex);

                // 스크립트의 STEP= 줄을 StepKeys 의 순번으로 바꿔 알린다.
                Action<string> dispatch = null;
                if (onStep != null)
                {
                    // Lines that are not STEP= markers, or that carry an unknown key, are ignored,
                    // so RESULT= and LOG= lines never reach onStep.
                    dispatch = (string line) =>
                    {
                        string t = (line ?? "").Trim('\uFEFF', ' ');
                        if (t.StartsWith("STEP=", StringComparison.Ordinal))
                        {
                            int i = StepIndex(t.Substring(5));
                            if (i >= 0) onStep(i);
                        }
                    };
                }
                // 600000 ms is ten minutes, matching the timeout message in ParseResult.
                ProcessResult ps = PowerShellRunner.Run(script, 600000, dispatch);
                InstallResult result = ParseResult(ps);

                // The test print uses the cleaned name, the same one the script registered the
                // printer under.
                if (result.Success && printTestPage)
                {
                    // 테스트 인쇄 실패는 설치 성공을 해치지 않는다.
                    ProcessRunner.Run("rundll32.exe",
                        "printui.dll,PrintUIEntry /k /n " + Arg(name), 60000);
                }

                Logger.Info("프린터 설치 [" + name + "] " + (result.Success ? "성공" : "실패: " + result.Message));
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("프린터 설치 중 오류 [" + name + "]", ex);
                return InstallResult.Fail(ex.Message);
            }
            finally
            {
                // The finally block runs on every return path, including the early info.txt
                // failure, so the extracted copy is always removed. tempDir stays null for folder
                // sources, so their files are untouched.
                if (tempDir != null)
                {
                    FileOps.SafeDeleteDir(tempDir);
                }
            }
        }

        // ------------------------------------------------------- 내부

        internal static string ResolvePort(string ip, out bool isNetwork)
        {
            ip = ip ?? "";
            isNetwork = ip.IndexOf('.') >= 0 && ip != "0.0.0.0";
            return isNetwork ? "IP_" + ip : ((ip == "" || ip == "0.0.0.0") ? "LPT1:" : ip);
        }

        /// <summary>
        /// 설치 스크립트 전체.
        /// - 드라이버: pnputil(드라이버 스토어) → Add-PrinterDriver → 실패 시 rundll32.
        /// - 포트: Add-PrinterPort.
        /// - 프린터: 같은 포트/이름의 기존 프린터를 지운 뒤 Add-Printer, 실패 시 rundll32.
        /// - 단면 인쇄: Set-PrintConfiguration → Win32_PrinterConfiguration.Put.
        /// </summary>
        internal static string BuildInstallScript(string name, string ip, string driver,
                                                  string infDir, string infFile, bool forceSimplex)
        {
            var sb = new StringBuilder();
            // Each value goes through PowerShellRunner.Quote, so paths and names become PowerShell
            // string literals in the script header.
            sb.Append("$infDir = ").Append(PowerShellRunner.Quote(infDir)).Append("\n");
            sb.Append("$infFile = ").Append(PowerShellRunner.Quote(infFile)).Append("\n");
            // $onStep prints a STEP= line that Install's dispatch turns into a step index; the
            // body checks that $onStep exists before each call.
            sb.Append("$onStep = { param($k) Write-Output ('STEP=' + $k) }\n");

            // The body reads $infDir, $infFile, $onStep and the target variables, so all of them
            // must be defined before it is appended.
            AppendTargetVariables(sb, name, ip, driver, forceSimplex);
            sb.Append(BuildInstallBody());

            return sb.ToString();
        }

        /// <summary>
        /// 프린터 대상 변수($name/$driver/$port/$isNetwork/$forceSimplex) 정의.
        /// </summary>
        internal static void AppendTargetVariables(StringBuilder sb, string name, string ip, string driver,
                                                   bool forceSimplex)
        {
            bool isNetwork;
            // The port name and the network flag both come from ResolvePort, so the port step and
            // the cleanup by port use the same name.
            string port = ResolvePort(ip, out isNetwork);
            sb.Append("$name = ").Append(PowerShellRunner.Quote(name)).Append("\n");
            sb.Append("$driver = ").Append(PowerShellRunner.Quote(driver)).Append("\n");
            sb.Append("$ip = ").Append(PowerShellRunner.Quote(ip)).Append("\n");
            sb.Append("$port = ").Append(PowerShellRunner.Quote(port)).Append("\n");
            sb.Append("$isNetwork = ").Append(isNetwork ? "$true" : "$false").Append("\n");
            // Booleans are written as the literals $true and $false, not as quoted strings.
            sb.Append("$forceSimplex = ").Append(forceSimplex ? "$true" : "$false").Append("\n");
        }

        /// <summary>
        /// 프린터 설치 본문. $infDir/$infFile 과 대상 변수는 앞에서 정의돼 있다.
        /// 큰따옴표는 $qq 변수로 넣는다.
        /// </summary>
        internal static string BuildInstallBody()
        {
            var sb = new StringBuilder();
            // rundll32 인자 문자열(큰따옴표 포함).
            sb.Append("$qq = [string][char]34\n");
            // As with Arg on the C# side, quotes are removed from each value before it is wrapped
            // in quotes for the rundll32 command lines.
            sb.Append("$aName = $qq + $name.Replace($qq, '') + $qq\n");
            sb.Append("$aDriver = $qq + $driver.Replace($qq, '') + $qq\n");
            sb.Append("$aPort = $qq + $port.Replace($qq, '') + $qq\n");
            sb.Append("$aInf = $qq + $infFile.Replace($qq, '') + $qq\n");
            // $argDriver is used only when Add-PrinterDriver fails and $infFile is set.
            sb.Append("$argDriver = 'printui.dll,PrintUIEntry /ia /m ' + $aDriver + ' /f ' + $aInf\n");
            // The /f argument is added only when an INF path exists; otherwise printui gets just
            // the name, port and model.
            sb.Append("if ($infFile) { $argPrinter = 'printui.dll,PrintUIEntry /if /b ' + $aName + ' /f ' + $aInf + ' /r ' + $aPort + ' /m ' + $aDriver }\n");
            sb.Append("else { $argPrinter = 'printui.dll,PrintUIEntry /if /b ' + $aName + ' /r ' + $aPort + ' /m ' + $aDriver }\n");

            // pnputil 은 하위 폴더 INF 까지 드라이버 스토어에 올린다. 1초 간격으로 끝났는지 확인한다.
            sb.Append("$log = New-Object System.Collections.ArrayList\n");
            sb.Append("if ($onStep) { & $onStep 'pnputil' }\n");
            sb.Append("try {\n");
            // pnputil receives a quoted wildcard path covering every INF in $infDir. Its exit code
            // is never read, so a failed driver-store import is logged only if Start-Process
            // itself throws.
            sb.Append("  $pp = Start-Process -FilePath 'pnputil.exe' -ArgumentList @('/add-driver', ($qq + $infDir + '\\*.inf' + $qq), '/subdirs', '/install') -WindowStyle Hidden -PassThru\n");
            sb.Append("  while (-not $pp.WaitForExit(1000)) { if ($onTick) { & $onTick } }\n");
            sb.Append("} catch { [void]$log.Add('pnputil: ' + $_.Exception.Message) }\n");

            sb.Append("if ($onStep) { & $onStep 'port' }\n");
            sb.Append("if ($isNetwork) {\n");
            // An existing port with the same name is reused as is, without checking its host
            // address.
            sb.Append("  if (-not (Get-PrinterPort -Name $port -ErrorAction SilentlyContinue)) {\n");
            sb.Append("    try { Add-PrinterPort -Name $port -PrinterHostAddress $ip -ErrorAction Stop } catch { [void]$log.Add('port: ' + $_.Exception.Message) }\n");
            sb.Append("  }\n");
            sb.Append("}\n");

            sb.Append("if ($onStep) { & $onStep 'driver' }\n");
            // 드라이버를 추가하고, 실패하면 INF 로 rundll32 설치를 시도한다.
            sb.Append("try { Add-PrinterDriver -Name $driver -ErrorAction Stop } catch {\n");
            sb.Append("  [void]$log.Add('driver: ' + $_.Exception.Message)\n");
            // -Wait makes the script continue only after printui finishes, so the printer step
            // runs after the driver install.
            sb.Append("  if ($infFile) { Start-Process -FilePath 'rundll32.exe' -ArgumentList $argDriver -Wait -WindowStyle Hidden }\n");
            sb.Append("}\n");

            // 같은 포트를 쓰는 기존 프린터와 같은 이름의 프린터를 지운다.
            sb.Append("if ($onStep) { & $onStep 'cleanup' }\n");
            sb.Append("if ($isNetwork) {\n");
            // Every printer already on this IP port is removed, whatever its name, so the new
            // printer replaces it rather than sitting beside it. For non-network ports, only the
            // same-name check below applies.
            sb.Append("  Get-Printer -ErrorAction SilentlyContinue | Where-Object { $_.PortName -eq $port } | ForEach-Object { Remove-Printer -Name $_.Name -ErrorAction SilentlyContinue }\n");
            sb.Append("}\n");
            // Removing a printer with the same name first lets Add-Printer run without clashing
            // with a duplicate name.
            sb.Append("if (Get-Printer -Name $name -ErrorAction SilentlyContinue) { Remove-Printer -Name $name -ErrorAction SilentlyContinue }\n");
            sb.Append("if ($onStep) { & $onStep 'printer' }\n");
            // Add-Printer 가 실패하면 printui /if 로 다시 시도한다.
            sb.Append("try { Add-Printer -Name $name -DriverName $driver -PortName $port -ErrorAction Stop } catch {\n");
            sb.Append("  [void]$log.Add('printer: ' + $_.Exception.Message)\n");
            // Errors from either attempt are logged, but the outcome is decided only by the verify
            // step.
            sb.Append("  Start-Process -FilePath 'rundll32.exe' -ArgumentList $argPrinter -Wait -WindowStyle Hidden\n");
            sb.Append("}\n");

            sb.Append("if ($onStep) { & $onStep 'duplex' }\n");
            sb.Append("Start-Sleep -Milliseconds 1500\n");

            // 단면 인쇄 기본값은 $forceSimplex 일 때만 적용한다.
            sb.Append("if ($forceSimplex) {\n");
            sb.Append("  try { Set-PrintConfiguration -PrinterName $name -DuplexingMode OneSided -ErrorAction SilentlyContinue } catch {}\n");
            // The name is embedded in a WQL filter, so single quotes are doubled. The
            // configuration is written back with Put only if a matching object is found, and both
            // steps swallow their errors.
            sb.Append("  try { $wmi = Get-WmiObject -Class Win32_PrinterConfiguration -Filter (\"Name='\" + $name.Replace(\"'\", \"''\") + \"'\"); if ($wmi) { $wmi.Duplex = 1; $wmi.Put() | Out-Null } } catch {}\n");
            sb.Append("}\n");

            sb.Append("if ($onStep) { & $onStep 'verify' }\n");
            // Success is judged only by whether a printer named $name exists at the end. Errors
            // collected in $log are printed after the RESULT line either way.
            sb.Append("if (Get-Printer -Name $name -ErrorAction SilentlyContinue) { Write-Output 'RESULT=OK' } else { Write-Output 'RESULT=FAIL' }\n");
            sb.Append("foreach ($l in $log) { Write-Output ('LOG=' + $l) }\n");
            return sb.ToString();
        }

        internal static InstallResult ParseResult(ProcessResult ps)
        {
            // ExitCode is not consulted; the outcome comes from the markers in the output.
            if (!ps.Started)
            {
                return InstallResult.Fail("PowerShell 을 실행하지 못했습니다. " + ps.Error);
            }
            if (ps.TimedOut)
            {
                return InstallResult.Fail("설치가 10분 안에 끝나지 않았습니다.");
            }

            bool ok = false;
            bool sawResult = false;
            StringBuilder log = new StringBuilder();

            foreach (string raw in (ps.Output ?? "")
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each line loses a byte-order mark and spaces and is then matched exactly, so any
                // other text around a marker stops it from matching.
                string line = raw.Trim('\uFEFF', ' ');
                if (line == "RESULT=OK")
                {
                    // RESULT=OK wins even when LOG lines were printed; those are dropped on
                    // success.
                    ok = true;
                    sawResult = true;
                }
                else if (line == "RESULT=FAIL")
                {
                    sawResult = true;
                }
                else if (line.StartsWith("LOG=", StringComparison.Ordinal))
                {
                    if (log.Length > 0) log.Append("\n");
                    log.Append(line.Substring(4));
                }
            }

            if (ok)
            {
                return InstallResult.Ok();
            }

            string message;
            // Message precedence is: the LOG lines joined by newlines, then the process error
            // text, then a generic "not registered" message.
            if (log.Length > 0)
            {
                message = log.ToString();
            }
            else if (!string.IsNullOrEmpty(ps.Error))
            {
                message = ps.Error;
            }
            else
            {
                message = "프린터가 등록되지 않았습니다.";
            }

            // With no RESULT marker, no error text and no log, the output gave no verdict, so the
            // generic message is replaced. For example, RESULT=FAIL alone keeps "not registered",
            // while empty output gives "could not confirm".
            if (!sawResult && string.IsNullOrEmpty(ps.Error) && log.Length == 0)
            {
                message = "설치 결과를 확인하지 못했습니다.";
            }

            return InstallResult.Fail(message);
        }

        internal static void ExtractZip(string zipPath, string destination)
        {
            // The destination is created first, so both the .NET extractor and Expand-Archive
            // write into an existing folder.
            Directory.CreateDirectory(destination);

            try
            {
                ZipFile.ExtractToDirectory(zipPath, destination);
            }
            catch (Exception ex)
            {
                Logger.Warn("ZIP 압축 해제 1차 실패, Expand-Archive 로 재시도: " + ex.Message);

                ProcessResult r = PowerShellRunner.Run(
                    "Expand-Archive -LiteralPath " + PowerShellRunner.Quote(zipPath) +
                    " -DestinationPath " + PowerShellRunner.Quote(destination) + " -Force",
                    300000);
                // Only a launch failure or a timeout rethrows the original exception. If
                // Expand-Archive runs but fails, the method returns normally, and Install's
                // info.txt check reports the problem.
                if (!r.Started || r.TimedOut)
                {
                    throw;
                }
            }
        }

        internal static string FindFirstInf(string dir)
        {
            try
            {
                // On Windows, a pattern with a three-letter extension such as *.inf also matches
                // longer extensions that start with it, so each name is checked again with
                // EndsWith.
                string[] files = Directory.GetFiles(dir, "*.inf");
                // Sorting ordinally while ignoring case makes the pick deterministic. The first
                // INF by name in this folder wins before any subfolder is searched.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string f in files)
                {
                    if (f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                    {
                        return f;
                    }
                }

                string[] subdirs = Directory.GetDirectories(dir);
                Array.Sort(subdirs, StringComparer.OrdinalIgnoreCase);
                foreach (string d in subdirs)
                {
                    // Subfolders are searched depth-first in sorted order, and the first hit is
                    // returned.
                    string found = FindFirstInf(d);
                    if (found != null) return found;
                }
            }
            catch
            {
                // 읽지 못한 폴더는 건너뜀.
            }
            // null means no INF was found under dir, including when dir itself could not be read.
            return null;
        }

        private static string Arg(string value)
        {
            // Same quoting rule as PrinterActionService.Arg; here it is used only for the
            // post-install test print.
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }
    }
}
