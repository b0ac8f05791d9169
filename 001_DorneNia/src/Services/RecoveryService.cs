/*
 * Repairs Windows printing through the Spooler service and reports the outcome in a
 * RecoveryResult. Both public routines stop the spooler, try to delete every file under
 * system32\spool\PRINTERS while counting deleted and undeletable files, then start the spooler
 * again. Success reflects whether the spooler is running at the end. ResetPrintSystem also deletes
 * printer registry keys, except those that DriverBackupService.IsVirtual matches. On any exception
 * a routine still tries to restart the spooler and records the message.
 */
using System;
using System.IO;
using System.ServiceProcess;
using DorneNia.Core;
using DorneNia.Settings;

namespace DorneNia.Services
{
    /// <summary>
    /// CleanSpoolFolder and the registry loop fill the counters, and Success is set only once the
    /// spooler's final state is known.
    /// </summary>
    internal sealed class RecoveryResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int DeletedFiles { get; set; }
        public int LockedFiles { get; set; }
        public int RemovedPrinters { get; set; }
        public bool SpoolerRunning { get; set; }
    }

    /// <summary>
    /// 출력 대기열을 다시 만들고(인쇄 대기열 복구), 프린터 시스템을 전부 초기화한다.
    /// </summary>
    internal static class RecoveryService
    {
        private static string SpoolDir
        {
            // SpecialFolder.System resolves to the System32 folder, so this is
            // System32\spool\PRINTERS.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS"); }
        }

        /// <summary>
        /// 인쇄 대기열 재생성 — 스풀러를 멈추고 SPOOL\PRINTERS 안의 대기 작업(.SPL/.SHD)을
        /// 비운 뒤 스풀러를 다시 시작한다. 프린터·드라이버 설정은 건드리지 않아 유실이 없다.
        /// </summary>
        public static RecoveryResult RepairQueue()
        {
            var r = new RecoveryResult();
            try
            {
                // The spooler is stopped first because while it runs it holds queued job files
                // open.
                StopSpooler();
                CleanSpoolFolder(r);
                StartSpooler();
                r.SpoolerRunning = IsSpoolerRunning();
                // Locked files don't fail the repair. Only a spooler that isn't running does.
                r.Success = r.SpoolerRunning;
                r.Message = r.SpoolerRunning ? "" : "스풀러를 다시 시작하지 못했습니다.";
            }
            catch (Exception ex)
            {
                Logger.Error("인쇄 대기열 복구 실패", ex);
                // This restart attempt keeps a failure partway through from leaving printing
                // stopped, and TryStartSpooler itself never throws.
                TryStartSpooler();
                r.SpoolerRunning = IsSpoolerRunning();
                r.Success = false;
                r.Message = ex.Message;
            }
            Logger.Info("인쇄 대기열 복구: 삭제 " + r.DeletedFiles + "개, 잠긴 파일 " + r.LockedFiles
                        + "개, 스풀러 " + (r.SpoolerRunning ? "실행 중" : "멈춤"));
            return r;
        }

        /// <summary>스풀러 중지 → 대기 작업 삭제 → 프린터 레지스트리 정리 → 스풀러 재시작.</summary>
        public static RecoveryResult ResetPrintSystem(AppSettings settings)
        {
            var r = new RecoveryResult();
            try
            {
                StopSpooler();
                CleanSpoolFolder(r);

                // 프린터 레지스트리 정리 (가상 프린터 제외)
                using (var printers = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Print\Printers", true))
                {
                    // A missing Printers key gives null, and the registry step is then skipped.
                    if (printers != null)
                    {
                        foreach (string name in printers.GetSubKeyNames())
                        {
                            if (DriverBackupService.IsVirtual(name, settings)) continue;
                            // The false argument means an already missing key is not an error. A
                            // failure on one printer is logged and the loop moves on, so
                            // RemovedPrinters counts only successful deletions.
                            try { printers.DeleteSubKeyTree(name, false); r.RemovedPrinters++; }
                            catch (Exception ex) { Logger.Warn("프린터 레지스트리 삭제 실패: " + name + " / " + ex.Message); }
                        }
                    }
                }

                // The spooler starts only after both the files and the registry are cleaned.
                StartSpooler();
                r.SpoolerRunning = IsSpoolerRunning();
                r.Success = r.SpoolerRunning;
                r.Message = r.SpoolerRunning ? "" : "스풀러를 다시 시작하지 못했습니다. PC를 다시 시작해 주세요.";
            }
            catch (Exception ex)
            {
                Logger.Error("인쇄 시스템 초기화 실패", ex);
                TryStartSpooler();
                r.SpoolerRunning = IsSpoolerRunning();
                r.Success = false;
                r.Message = ex.Message;
            }
            Logger.Info("인쇄 시스템 초기화: 프린터 " + r.RemovedPrinters + "개 삭제, 대기 파일 "
                        + r.DeletedFiles + "개 삭제, 스풀러 " + (r.SpoolerRunning ? "실행 중" : "멈춤"));
            return r;
        }

        private static void StopSpooler()
        {
            using (var sc = new ServiceController("Spooler"))
            {
                sc.Refresh();
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    // If a stop is already pending, Stop is not issued again and the code just
                    // waits. WaitForStatus throws after 30 seconds, which sends the caller to its
                    // catch block.
                    if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }
        }

        private static void StartSpooler()
        {
            using (var sc = new ServiceController("Spooler"))
            {
                sc.Refresh();
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    // This mirrors StopSpooler: a pending start is only waited for, with the same
                    // 30 second limit.
                    if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
        }

        private static void TryStartSpooler()
        {
            try { StartSpooler(); }
            catch (Exception ex) { Logger.Warn("스풀러 재시작 실패: " + ex.Message); }
        }

        private static bool IsSpoolerRunning()
        {
            try
            {
                using (var sc = new ServiceController("Spooler"))
                {
                    sc.Refresh();
                    // Any error querying the service counts as not running.
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch { return false; }
        }

        private static void CleanSpoolFolder(RecoveryResult r)
        {
            string dir = SpoolDir;
            // A missing spool folder leaves both counters at zero.
            if (!Directory.Exists(dir)) return;
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Attributes are reset first so a read-only file can be deleted. Any failure, not
                // only a lock, is counted in LockedFiles.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); r.DeletedFiles++; }
                catch { r.LockedFiles++; }
            }
        }
    }
}
