/*
 * Generates the text of a standalone PowerShell installer for a package of printers. Build embeds
 * each item as an object with its port resolved in advance by PrinterInstallService.ResolvePort,
 * then writes a banner and an optional confirmation countdown. The script unpacks each distinct
 * driver ZIP once into a temporary folder and runs the body from
 * PrinterInstallService.BuildInstallBody for every printer. The $onStep, $onTick and $closeStep
 * blocks share the $stepState table to draw per-step progress. The script exits with 0 when every
 * printer installs, 1 when any fail and 2 when the user cancels.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Text;
using DorneNia.Core;
using DorneNia.Models;

namespace DorneNia.Services
{
    /// <summary>
    /// 프린터 설치 패키지(PowerShell 스크립트)를 만든다.
    /// </summary>
    internal static class PackageScriptBuilder
    {
        public static string Build(InstallPackage package)
        {
            var sb = new StringBuilder();
            // With Continue, non-terminating errors do not stop the script, and the try blocks
            // below handle terminating ones. Hiding progress keeps cmdlets such as Expand-Archive
            // from drawing their own bars over this output.
            sb.Append("$ErrorActionPreference = 'Continue'\n");
            sb.Append("$ProgressPreference = 'SilentlyContinue'\n");
            // Both flags become PowerShell booleans. $forceSimplex is not read in the text built
            // here, but it sits at script scope where the install body, run with &, can see it.
            sb.Append("$forceSimplex = ").Append(package.ForceSimplex ? "$true" : "$false").Append("\n");
            sb.Append("$confirmFirst = ").Append(package.ConfirmBeforeInstall ? "$true" : "$false").Append("\n");
            sb.Append("$items = @(\n");
            // Each item becomes one pscustomobject. Values go through PowerShellRunner.Quote so
            // that quotes inside names cannot end a string literal early.
            for (int i = 0; i < package.Items.Count; i++)
            {
                PackageItem it = package.Items[i];
                bool net;
                // The port is resolved here in C#, so the script receives a fixed port name, with
                // the net flag as IsNetwork.
                string port = PrinterInstallService.ResolvePort(it.Address, out net);
                sb.Append("  [pscustomobject]@{ ");
                sb.Append("Name = ").Append(PowerShellRunner.Quote(it.Name)).Append("; ");
                sb.Append("Ip = ").Append(PowerShellRunner.Quote(it.Address)).Append("; ");
                sb.Append("Driver = ").Append(PowerShellRunner.Quote(it.Driver)).Append("; ");
                sb.Append("Port = ").Append(PowerShellRunner.Quote(port)).Append("; ");
                sb.Append("IsNetwork = ").Append(net ? "$true" : "$false").Append("; ");
                // DriverId is inserted as raw text, not quoted. The script uses it as the key of
                // $drv and $drvErr and in the d<id> folder and zip names.
                sb.Append("DriverId = ").Append(it.DriverId).Append(" }");
                // Only the last element has no trailing comma, which keeps the array literal
                // valid.
                sb.Append(i < package.Items.Count - 1 ? ",\n" : "\n");
            }
            sb.Append(")\n");

            // 사용자에게는 어떤 프린터를 설치하는지 먼저 보여 준다.
            sb.Append("$total = $items.Count\n");
            sb.Append("Write-Host ''\n");
            sb.Append("Write-Host '  ================================================'\n");
            // With a single printer the banner shows its name. With more than one it shows a
            // count, followed by a numbered list below.
            sb.Append("if ($total -eq 1) { Write-Host ('   ' + $items[0].Name); Write-Host '   프린터 설치 프로그램' }\n");
            sb.Append("else { Write-Host ('   프린터 일괄 설치 (' + $total + '대)') }\n");
            sb.Append("Write-Host '  ================================================'\n");
            sb.Append("if ($total -eq 1) {\n");
            sb.Append("  Write-Host ('   IP 주소 : ' + $items[0].Ip)\n");
            sb.Append("  Write-Host ('   드라이버  : ' + $items[0].Driver)\n");
            sb.Append("} else {\n");
            sb.Append("  $n = 0\n");
            sb.Append("  foreach ($it in $items) { $n++; Write-Host ('   ' + $n + '. ' + $it.Name + '   (' + $it.Ip + ' / ' + $it.Driver + ')') }\n");
            sb.Append("}\n");
            sb.Append("Write-Host ''\n");

            // Enter 는 카운트다운 중에도 바로 시작하고, 응답이 없으면 5초 뒤 자동 시작한다.
            // Esc 는 설치 전체를 취소하고 exit 2 로 끝낸다.
            sb.Append("if ($confirmFirst) {\n");
            // When $confirmFirst is false this whole block is skipped and installation starts
            // immediately.
            sb.Append("  Write-Host '  위 프린터를 이 PC에 설치합니다. 같은 이름이나 같은 주소의 기존 프린터는 다시 설치됩니다.'\n");
            sb.Append("  Write-Host '  [Enter] 또는 [Y] 바로 시작     [Esc] 또는 [N] 취소'\n");
            sb.Append("  $go = $null\n");
            sb.Append("  $canKey = $true\n");
            // KeyAvailable cannot be used when input is redirected, so key reading is turned off
            // and the countdown simply runs out.
            sb.Append("  try { if ([Console]::IsInputRedirected) { $canKey = $false } } catch { $canKey = $false }\n");
            // Runs up to five one-second rounds and stops early once $go is set. Each round polls
            // the keyboard every 100 ms.
            sb.Append("  for ($sec = 5; $sec -ge 1 -and $null -eq $go; $sec--) {\n");
            sb.Append("    Write-Host -NoNewline (\"`r  \" + $sec + '초 후 자동으로 설치를 시작합니다...   ')\n");
            sb.Append("    $until = (Get-Date).AddSeconds(1)\n");
            sb.Append("    while ((Get-Date) -lt $until -and $null -eq $go) {\n");
            sb.Append("      if ($canKey) {\n");
            sb.Append("        try {\n");
            sb.Append("          if ([Console]::KeyAvailable) {\n");
            sb.Append("            $k = [Console]::ReadKey($true)\n");
            // Enter, Y or the compared KeyChar start the install at once. The next line cancels on
            // Escape, N or its own KeyChar.
            sb.Append("            if ($k.Key -eq 'Enter' -or $k.Key -eq 'Y' -or $k.KeyChar -eq [char]0x315B) { $go = $true }\n");
            sb.Append("            elseif ($k.Key -eq 'Escape' -or $k.Key -eq 'N' -or $k.KeyChar -eq [char]0x315C) { $go = $false }\n");
            sb.Append("          }\n");
            // Any error while reading keys turns key reading off for the rest of the countdown
            // instead of stopping the script.
            sb.Append("        } catch { $canKey = $false }\n");
            sb.Append("      }\n");
            sb.Append("      Start-Sleep -Milliseconds 100\n");
            sb.Append("    }\n");
            sb.Append("  }\n");
            sb.Append("  Write-Host ''\n");
            // Only an explicit cancel exits, with code 2, before anything is installed. A timeout
            // leaves $go null and falls through to the install.
            sb.Append("  if ($go -eq $false) { Write-Host ''; Write-Host '  설치를 취소했습니다. 아무것도 바뀌지 않았습니다.'; exit 2 }\n");
            sb.Append("  Write-Host ''\n");
            sb.Append("}\n");

            // 진행률: 프린터 순번과 단계 위치로 퍼센트를 계산하고, 단계가 끝나면 걸린 시간을 찍는다.
            string[] keys = PrinterInstallService.StepKeys;
            string[] labels = PrinterInstallService.StepLabels;
            // Keys and labels are quoted like the item fields. $stepLabels is indexed by a key's
            // position in $stepKeys, so the two arrays must line up.
            var q = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++) q[i] = PowerShellRunner.Quote(keys[i]);
            var ql = new string[labels.Length];
            for (int i = 0; i < labels.Length; i++) ql[i] = PowerShellRunner.Quote(labels[i]);
            sb.Append("$stepKeys = @(").Append(string.Join(", ", q)).Append(")\n");
            sb.Append("$stepLabels = @(").Append(string.Join(", ", ql)).Append(")\n");
            // Index holds the zero-based printer number, Open records whether a step line still
            // awaits its completion text, and Start holds that step's start time.
            sb.Append("$stepState = @{ Open = $false; Start = (Get-Date); Index = 0 }\n");
            // Finishes the open step line with its elapsed seconds. It prints nothing when no step
            // is open, so it can be called after every printer.
            sb.Append("$closeStep = { if ($stepState.Open) { Write-Host (' 완료 (' + [int]((Get-Date) - $stepState.Start).TotalSeconds + '초)'); $stepState.Open = $false } }\n");
            sb.Append("$onStep = {\n");
            sb.Append("  param($key)\n");
            sb.Append("  & $closeStep\n");
            // After the previous step is closed, an unknown key is ignored and no new line starts.
            sb.Append("  $i = [Array]::IndexOf($stepKeys, $key)\n");
            sb.Append("  if ($i -lt 0) { return }\n");
            // Percent = (printer index + step position / step count) * 100 / printer count. With 2
            // printers and 4 keys, the third key (i = 2) on the second printer gives (1 + 0.5) *
            // 100 / 2 = 75. $fill is then 7, so the bar shows seven filled boxes and three empty
            // ones.
            sb.Append("  $pct = [int]((($stepState.Index) + ($i / $stepKeys.Count)) * 100 / $total)\n");
            sb.Append("  $fill = [int][Math]::Floor($pct / 10)\n");
            sb.Append("  $bar = ('■' * $fill) + ('□' * (10 - $fill))\n");
            sb.Append("  Write-Host -NoNewline ('        [' + $bar + '] ' + $pct.ToString().PadLeft(3) + '%  ' + $stepLabels[$i] + ' ')\n");
            sb.Append("  $stepState.Open = $true\n");
            sb.Append("  $stepState.Start = Get-Date\n");
            sb.Append("}\n");
            // Prints one dot per call, so a long step shows it is still running.
            sb.Append("$onTick = { Write-Host -NoNewline '.' }\n");

            // A new GUID folder under TEMP for each run, so separate runs never share extracted
            // drivers. The finally block removes it.
            sb.Append("$td = Join-Path $env:TEMP ('SmartPrint_' + [guid]::NewGuid().ToString('N'))\n");
            // $ok collects the names of printers that succeeded, and $failed collects "name :
            // reason" texts listed at the end.
            sb.Append("$ok = New-Object System.Collections.ArrayList\n");
            sb.Append("$failed = New-Object System.Collections.ArrayList\n");
            sb.Append("try {\n");
            sb.Append("  New-Item -ItemType Directory -Path $td -Force | Out-Null\n");
            // 1) 드라이버 파일을 임시 폴더에 푼다. 같은 드라이버는 한 번만 푼다.
            sb.Append("  Write-Host '  [1/3] 드라이버 파일을 준비하는 중입니다...'\n");
            // $drv maps a driver id to its chosen .inf path, and $drvErr maps it to the error
            // message when preparation failed. Each prepared id ends up in one of the two.
            sb.Append("  $drv = @{}\n");
            sb.Append("  $drvErr = @{}\n");
            // Loads the assembly behind ZipFile. If this fails, extraction below falls back to
            // Expand-Archive.
            sb.Append("  try { Add-Type -AssemblyName System.IO.Compression.FileSystem } catch {}\n");
            // Duplicate driver ids are collapsed, so printers that share a driver unpack it only
            // once.
            sb.Append("  $ids = @($items | ForEach-Object { $_.DriverId } | Sort-Object -Unique)\n");
            sb.Append("  $dn = 0\n");
            sb.Append("  foreach ($id in $ids) {\n");
            sb.Append("    $dn++\n");
            sb.Append("    $t0 = Get-Date\n");
            sb.Append("    Write-Host -NoNewline ('        (' + $dn + '/' + $ids.Count + ') 드라이버 압축 풀기 ')\n");
            sb.Append("    try {\n");
            sb.Append("      $dir = Join-Path $td ('d' + $id)\n");
            sb.Append("      New-Item -ItemType Directory -Path $dir -Force | Out-Null\n");
            sb.Append("      $zip = Join-Path $td ('d' + $id + '.zip')\n");
            // Calls a $GetDriverZip scriptblock with the id, which must already exist in the
            // session when this text runs. Its result is written out as the bytes of the zip.
            sb.Append("      [IO.File]::WriteAllBytes($zip, (& $GetDriverZip $id))\n");
            sb.Append("      try { [IO.Compression.ZipFile]::ExtractToDirectory($zip, $dir) } catch { Expand-Archive -LiteralPath $zip -DestinationPath $dir -Force }\n");
            sb.Append("      Remove-Item -LiteralPath $zip -Force -ErrorAction SilentlyContinue\n");
            // Prefers the first .inf by name in the top folder. Only when there is none is the
            // whole tree searched, taking the first match by full path.
            sb.Append("      $f = Get-ChildItem -LiteralPath $dir -Filter '*.inf' -File -ErrorAction SilentlyContinue | Sort-Object Name | Select-Object -First 1\n");
            sb.Append("      if (-not $f) { $f = Get-ChildItem -LiteralPath $dir -Filter '*.inf' -File -Recurse -ErrorAction SilentlyContinue | Sort-Object FullName | Select-Object -First 1 }\n");
            sb.Append("      if (-not $f) { throw '압축 안에서 드라이버(.inf) 파일을 찾지 못했습니다.' }\n");
            sb.Append("      $drv[$id] = $f.FullName\n");
            sb.Append("      Write-Host ('완료 (' + [int]((Get-Date) - $t0).TotalSeconds + '초)')\n");
            // A driver failure is recorded rather than rethrown, so the loop moves on to the next
            // driver. Printers using the failed driver are skipped later.
            sb.Append("    } catch { $drvErr[$id] = $_.Exception.Message; Write-Host '실패' -ForegroundColor Red }\n");
            sb.Append("  }\n");
            // 2) 프린터마다 설치 본문을 실행한다.
            sb.Append("  Write-Host '  [2/3] 프린터를 설치하는 중입니다... (한 대에 1~2분 걸릴 수 있습니다)'\n");
            sb.Append("  $install = {\n");
            // The BuildInstallBody text is placed inside a scriptblock. Run with &, it gets a
            // child scope that can read the variables set in the loop just before the call.
            sb.Append(PrinterInstallService.BuildInstallBody());
            sb.Append("  }\n");
            sb.Append("  $n = 0\n");
            sb.Append("  foreach ($it in $items) {\n");
            sb.Append("    $n++\n");
            sb.Append("    Write-Host ''\n");
            sb.Append("    Write-Host ('      (' + $n + '/' + $total + ') ' + $it.Name + '   ' + $it.Ip)\n");
            // Tells $onStep which printer is running, so it can compute this printer's share of
            // the bar.
            sb.Append("    $stepState.Index = $n - 1\n");
            // Comparing $ok.Count with this snapshot after the attempt shows whether this printer
            // succeeded, for the status line below.
            sb.Append("    $okBefore = $ok.Count\n");
            // A printer whose driver failed is recorded as failed with the driver's error and
            // skipped without calling the install body.
            sb.Append("    if ($drvErr.ContainsKey($it.DriverId)) { [void]$failed.Add($it.Name + ' : ' + $drvErr[$it.DriverId]); Write-Host '        → 드라이버 준비 실패로 건너뜀' -ForegroundColor Yellow; continue }\n");
            // These variables, together with $infFile and $infDir below, are set just before the
            // install body runs.
            sb.Append("    $name = $it.Name; $driver = $it.Driver; $ip = $it.Ip; $port = $it.Port; $isNetwork = $it.IsNetwork\n");
            sb.Append("    $infFile = $drv[$it.DriverId]\n");
            // This driver's extraction folder. It is the parent of $infFile only when the .inf was
            // found at the top level.
            sb.Append("    $infDir = Join-Path $td ('d' + $it.DriverId)\n");
            sb.Append("    try {\n");
            // @() makes the output an array even for a single line, so -contains and Where-Object
            // behave the same either way.
            sb.Append("      $res = @(& $install)\n");
            // Closes any step line the body left open before the status output is printed.
            sb.Append("      & $closeStep\n");
            // Success depends only on a 'RESULT=OK' line in the body's output. Otherwise the
            // 'LOG=' lines, with their prefix cut off, are joined with " / " to form the reason.
            sb.Append("      if ($res -contains 'RESULT=OK') { [void]$ok.Add($name) }\n");
            sb.Append("      else {\n");
            sb.Append("        $why = @($res | Where-Object { ([string]$_).StartsWith('LOG=') } | ForEach-Object { ([string]$_).Substring(4) }) -join ' / '\n");
            // Used when the body failed without writing any LOG= line.
            sb.Append("        if (-not $why) { $why = '프린터가 등록되지 않았습니다.' }\n");
            sb.Append("        [void]$failed.Add($name + ' : ' + $why)\n");
            sb.Append("      }\n");
            // A terminating error inside the body is recorded as this printer's failure, and the
            // loop continues with the next printer.
            sb.Append("    } catch { & $closeStep; [void]$failed.Add($name + ' : ' + $_.Exception.Message) }\n");
            sb.Append("    if ($ok.Count -gt $okBefore) { Write-Host '        → 설치됨' -ForegroundColor Green }\n");
            sb.Append("    else { Write-Host '        → 실패 (마지막에 이유를 표시합니다)' -ForegroundColor Yellow }\n");
            sb.Append("  }\n");
            // Errors outside the per-printer handling, such as failing to create the temp folder,
            // become one failure entry, so the summary still reports a failure.
            sb.Append("} catch {\n");
            sb.Append("  [void]$failed.Add('설치 준비 중 오류 : ' + $_.Exception.Message)\n");
            sb.Append("} finally {\n");
            sb.Append("  Write-Host ''\n");
            sb.Append("  Write-Host '  [3/3] 임시 파일을 정리하는 중입니다...'\n");
            // Runs after errors too. Files that cannot be deleted are ignored.
            sb.Append("  Remove-Item -LiteralPath $td -Recurse -Force -ErrorAction SilentlyContinue\n");
            sb.Append("}\n");
            // 모두 성공하면 exit 0, 실패가 있으면 이유를 보여 주고 exit 1.
            sb.Append("Write-Host ''\n");
            sb.Append("Write-Host '  ================================================'\n");
            // Success requires no failure entries at all, including driver and preparation errors.
            sb.Append("if ($failed.Count -eq 0) {\n");
            sb.Append("  if ($total -eq 1) { Write-Host '   설치 완료! 프린터를 바로 사용할 수 있습니다.' }\n");
            sb.Append("  else { Write-Host ('   설치 완료! ' + $ok.Count + '대 모두 설치되었습니다.') }\n");
            sb.Append("  Write-Host '  ================================================'\n");
            sb.Append("  exit 0\n");
            sb.Append("}\n");
            // Errors from driver and preparation steps each add their own entry, so the failure
            // count is the number of entries, not always the number of printers.
            sb.Append("Write-Host ('   설치 결과 : 성공 ' + $ok.Count + '대 / 실패 ' + $failed.Count + '대') -ForegroundColor Yellow\n");
            sb.Append("Write-Host '  ================================================'\n");
            sb.Append("foreach ($f in $failed) { Write-Host ('   [실패] ' + $f) -ForegroundColor Red }\n");
            sb.Append("exit 1\n");
            // Only returns the text. Saving or running it is the caller's job.
            return sb.ToString();
        }
    }
}
