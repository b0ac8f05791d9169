/*
 * Installs, updates, checks and removes a Windows service that runs the bundled FTP scan-receiving
 * executable with arguments taken from AppSettings. Install runs a fixed sequence. It clears older
 * setups, stops the current service, moves a previous receive folder, copies the executable and
 * grants folder rights. It then checks the port, registers the service through advapi32, opens the
 * firewall, adjusts network and power settings, makes a desktop shortcut, and finally starts the
 * service and checks for an FTP greeting. Each outcome is recorded as a ScanStep. CheckUpdate
 * compares a SHA-256 of the embedded resource with the installed file, and the old receive folder
 * is found from the `--root` argument stored in the service's registered command line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using DorneNia.Core;
using DorneNia.Settings;

namespace DorneNia.Services
{
    internal static class ScanServiceManager
    {
        /// <summary>
        /// Serves three roles: the manifest resource name, the extracted file name in the temp
        /// folder, and the file name under BaseDir and the install folder.
        /// </summary>
        public const string ExeName = "LormeLio.exe";
        public const string DisplayName = "PA-Kit 스캔 서버";
        public const string Description = "복합기에서 스캔한 파일을 FTP로 받아 지정한 폴더에 저장합니다. (PA-Kit)";
        public const string ShortcutName = "스캔 받은 파일";
        /// <summary>
        /// Names of files, shortcuts and firewall rules left by an older FTP setup; CleanupBabyFtp
        /// and RemoveLegacyShortcuts delete them and tolerate any of them being absent.
        /// </summary>
        private const string LegacyFtpFolder = @"C:\ProgramData\Smart_Printer_FTP";
        private const string LegacyFtpExe = "BabyFTP.exe";
        private const string LegacyStartupShortcut = "BabyFTP_스캔서버";
        private const string LegacyFirewallPort = "BabyFTP_Port";
        private const string LegacyFirewallApp = "BabyFTP_App";
        private const string LegacyDesktopShortcut = "복사기_스캔함";
        /// <summary>이전 이름으로 설치된 스캔 서버 서비스와 그 프로그램 폴더.</summary>
        private static readonly string[][] LegacyServers =
        {
            new[] { "RalroDexScanServer", @"C:\ProgramData\RalroDexKit" },
            new[] { "SmartScanServer",    @"C:\ProgramData\SmartPrinterManager" },
        };

        // --- 내장 스캔 서버(해시/버전) ---
        private static string _embeddedHash;

        // --- sc.exe 대신 Win32 API로 서비스를 등록한다 (인자 분리·인코딩 문제가 없다) ---
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        /// <summary>
        /// Win32 values passed to the advapi32 calls below; the ERROR_ codes are compared against
        /// Marshal.GetLastWin32Error in RegisterService and DeleteService.
        /// </summary>
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const uint SERVICE_AUTO_START = 0x00000002;
        private const uint SERVICE_ERROR_NORMAL = 0x00000001;
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        private const uint SERVICE_CONFIG_DESCRIPTION = 0x00000001;
        private const int ERROR_SERVICE_EXISTS = 1073;
        private const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;

        /// <summary>
        /// SetLastError = true is what lets Marshal.GetLastWin32Error return the API's own error
        /// code; CharSet.Unicode selects the wide-character entry points so the Korean display name
        /// and paths pass through unchanged.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machine, string db, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

        /// <summary>
        /// Parameter order follows the Win32 CreateService signature; RegisterService passes null
        /// for group, dependencies, account and password, so the service runs under the LocalSystem
        /// account.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateService(IntPtr scm, string name, string display, uint access, uint type,
            uint start, uint error, string binPath, string group, IntPtr tag, string deps, string user, string password);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig(IntPtr svc, uint type, uint start, uint error,
            string binPath, string group, IntPtr tag, string deps, string user, string password, string display);

        /// <summary>
        /// Passes a pointer to a ServiceDescription so the description string can be set after the
        /// service exists.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig2(IntPtr svc, uint level, ref ServiceDescription info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr svc);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr h);

        /// <summary>
        /// Mirrors the Win32 SERVICE_DESCRIPTION layout, a single wide-string pointer, so it can be
        /// passed by ref to ChangeServiceConfig2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServiceDescription
        {
            public string Text;
        }

        /// <summary>
        /// Maps the controller status to four states; a service name that does not exist makes
        /// Refresh or Status throw InvalidOperationException, which is read as NotInstalled, while
        /// other exceptions propagate to the caller.
        /// </summary>
        public static ScanServerState GetState(AppSettings s)
        {
            try
            {
                using (var sc = new ServiceController(s.ScanServiceName))
                {
                    sc.Refresh();
                    switch (sc.Status)
                    {
                        case ServiceControllerStatus.Running: return ScanServerState.Running;
                        case ServiceControllerStatus.Stopped: return ScanServerState.Stopped;
                        // Covers every other status, including Paused, PausePending and
                        // ContinuePending, not only start and stop transitions.
                        default: return ScanServerState.Pending; // 시작 중·중지 중
                    }
                }
            }
            catch (InvalidOperationException)
            {
                return ScanServerState.NotInstalled;
            }
        }

        /// <summary>설치에 쓸 스캔 서버 실행 파일. 내장본을 우선하고, 없으면 BaseDir의 파일을 쓴다.</summary>
        public static string FindSourceExe()
        {
            // Prefers the copy embedded in this assembly, writing it to a DorneNia folder under
            // the temp path and overwriting any earlier extract; a missing resource or any
            // extraction error falls back to BaseDir, and null means neither source exists.
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ExeName))
                {
                    if (stream != null)
                    {
                        string dir = Path.Combine(Path.GetTempPath(), "DorneNia");
                        Directory.CreateDirectory(dir);
                        string path = Path.Combine(dir, ExeName);
                        // FileShare.None with FileMode.Create fails if an earlier extract is still
                        // open, which sends control to the BaseDir fallback.
                        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                            stream.CopyTo(fs);
                        return path;
                    }
                }
                Logger.Warn("프로그램 안에 스캔 서버가 들어 있지 않습니다.");
            }
            catch (Exception ex) { Logger.Warn("내장 스캔 서버 꺼내기 실패: " + ex.Message); }

            // Fallback path; returns null rather than a path to a missing file so Install callers
            // can detect that nothing is available.
            string exe = Path.Combine(AppPaths.BaseDir, ExeName);
            return File.Exists(exe) ? exe : null;
        }

        /// <summary>
        /// Both paths hang off ScanServerFolder; BuildBinPath hands LogFolder to the server and
        /// LastLogHint reads today's file from it.
        /// </summary>
        public static string InstalledExe(AppSettings s) => Path.Combine(s.ScanServerFolder, ExeName);
        public static string LogFolder(AppSettings s) => Path.Combine(s.ScanServerFolder, "logs");

        /// <summary>
        /// Confirmation text listing what Install will change; the folder-move line appears only
        /// when FindOldScanFolder finds a folder to migrate.
        /// </summary>
        public static string DescribeInstall(AppSettings s)
        {
            string oldLine = OldFolderLine(s);
            return
                "다음 항목을 이 PC에 설정합니다.\n\n" +
                "· 스캔 서버를 Windows 서비스로 등록 (PC를 켜면 자동 시작, 창 없음)\n" +
                "· 받는 폴더: " + s.ScanFolder + "  (이 PC 사용자가 파일을 지우고 옮길 수 있게 권한 부여)\n" +
                oldLine +
                "· 방화벽 허용: 스캔 서버 프로그램, 포트 " + s.ScanServerPort + " · " + s.ScanPassivePorts + "\n" +
                "· Windows 기본 FTP 서비스 사용 안 함, 예전 Baby FTP 설정 정리 (포트 충돌 방지)\n" +
                "· 네트워크 프로필 '개인', 전원 연결 시 절전 사용 안 함\n" +
                "· 모든 사용자 바탕화면에 받는 폴더 바로가기 '" + ShortcutName + "'\n\n" +
                "스캔 서버는 아이디·비밀번호를 확인하지 않습니다. 학교·사무실 내부망에서만 사용해 주세요.";
        }

        /// <summary>
        /// Text shown before Uninstall; it states that the receive folder and the power, network
        /// and FTP-service changes are left in place, matching what Uninstall actually touches.
        /// </summary>
        public static string DescribeUninstall(AppSettings s)
        {
            return "스캔 서버 서비스, 방화벽 규칙, 바탕화면 바로가기, 프로그램 폴더(" + s.ScanServerFolder + ")를 제거합니다.\n\n" +
                   "받는 폴더(" + s.ScanFolder + ")와 그 안의 스캔 파일은 지우지 않습니다.\n" +
                   "절전 설정, 네트워크 프로필, Windows FTP 서비스(사용 안 함)는 원래 값을 알 수 없어 되돌리지 않습니다.";
        }

        /// <summary>설치·갱신. 교실 PC에서 실행하므로 따옴표·인자 치환 문제가 없는 직접 실행·API 호출만 쓴다.</summary>
        public static ScanInstallResult Install(AppSettings s, string sourceExe, Action<string> onStep)
        {
            // Runs every step in order and returns a result whose Steps list records each outcome;
            // an early return or an exception leaves Success false with Error set.
            var result = new ScanInstallResult();
            // Wraps the callback so a null onStep is allowed.
            var step = new Action<string>(n => onStep?.Invoke(n));

            string dstExe = InstalledExe(s);
            try
            {
                // Must run before anything else because it reads the `--root` stored in the
                // current or legacy service's command line, and both RemoveLegacyServer and
                // RegisterService below replace that record.
                string oldDir = FindOldScanFolder(s);

                step("예전 FTP 설정 정리 중");
                CleanupBabyFtp();
                // Legacy services are only touched when at least one is actually registered, so a
                // clean PC gets no extra step entry.
                List<string> legacy = ExistingLegacyServices();
                if (legacy.Count > 0)
                {
                    string err = RemoveLegacyServer();
                    result.Steps.Add(new ScanStep("예전 이름(" + string.Join(", ", legacy) + ") 스캔 서버 정리", err == null, err));
                }
                // Stops and disables the built-in Windows FTP service so it cannot hold the FTP
                // port; the results are ignored, so the step is always recorded as done.
                ProcessRunner.Run("sc.exe", "stop ftpsvc", 30000);
                ProcessRunner.Run("sc.exe", "config ftpsvc start= disabled", 30000);
                result.Steps.Add(new ScanStep("예전 FTP 설정 정리", true, ""));

                step("기존 스캔 서버 중지 중");
                // Stops the running server so its executable is not locked during the copy; if the
                // service exists but will not stop, the exception ends Install through the outer
                // catch.
                StopService(s, 30);

                if (oldDir != null)
                {
                    step("예전 받는 폴더 옮기는 중");
                    // A partial move does not abort the install; the step is marked failed and the
                    // message says what was left in the old folder.
                    int moved = MoveScanFolder(oldDir, s.ScanFolder, out string move);
                    result.Steps.Add(new ScanStep("예전 받는 폴더 옮기기 (" + oldDir + " → " + s.ScanFolder + ", " + moved + "개)",
                        move == null, move));
                }

                step("스캔 서버 복사 중");
                // Creates the program folder before the copy, since CopyWithRetry does not create
                // directories.
                Directory.CreateDirectory(s.ScanServerFolder);
                CopyWithRetry(sourceExe, dstExe);
                result.Steps.Add(new ScanStep("스캔 서버 복사", true, ""));

                step("받는 폴더 준비 중");
                Directory.CreateDirectory(s.ScanFolder);
                // 이 PC 사용자가 받은 파일을 지우고 옮길 수 있도록 Users 그룹에 수정 권한을 준다.
                var icacls = ProcessRunner.Run("icacls.exe", ProcessRunner.Quote(s.ScanFolder) + " /grant *S-1-5-32-545:(OI)(CI)M", 60000);
                // The step fails with icacls' error text when the grant command does not succeed;
                // the install still continues.
                result.Steps.Add(new ScanStep("받는 폴더 권한", icacls.Success, icacls.Success ? "" : icacls.Error));

                step("포트 확인 중");
                string owner;
                // Checked after stopping our own service so it does not count as the occupant; on
                // conflict Install returns before registration, and the earlier steps remain
                // applied.
                if (!IsPortFree(s.ScanServerPort, out owner))
                {
                    result.Error = s.ScanServerPort + "번 포트를 다른 프로그램(" + owner + ")이 사용 중입니다.\n" +
                                   "그 프로그램을 끄거나 제거한 뒤 다시 시도해 주세요.";
                    result.Steps.Add(new ScanStep("포트 " + s.ScanServerPort + " 확인", false, owner));
                    return result;
                }

                step("Windows 서비스 등록 중");
                // The whole command line, arguments included, is stored as the service's image
                // path.
                string binPath = BuildBinPath(s, dstExe);
                // Creates the service or reconfigures an existing one with the same name; failures
                // throw Win32Exception and end Install.
                RegisterService(s.ScanServiceName, binPath);
                // 실패 시 자동으로 다시 시작하고, 하루 지나면 실패 횟수를 초기화한다.
                // 오류로 멈춰도 재부팅을 기다리지 않고 스스로 돌아온다.
                ProcessRunner.Run("sc.exe", "failure " + s.ScanServiceName + " reset= 86400 actions= restart/5000/restart/10000/restart/60000", 30000);
                result.Steps.Add(new ScanStep("Windows 서비스 등록", true, ""));

                // 같은 이름의 규칙이 겹치지 않도록 먼저 지운다.
                step("방화벽 설정 중");
                // Both rules below share one name, so this single delete removes both the program
                // rule and the port rule left by a previous run.
                string fwRule = ProcessRunner.Quote(s.ScanFirewallRuleName);
                ProcessRunner.Run("netsh.exe", "advfirewall firewall delete rule name=" + fwRule, 30000);
                var fw1 = ProcessRunner.Run("netsh.exe", "advfirewall firewall add rule name=" + fwRule +
                    " dir=in action=allow program=" + ProcessRunner.Quote(dstExe) + " enable=yes profile=any", 30000);
                // Opens the control port and the passive range together; for example port 21 with
                // passive ports "50000-50100" gives localport=21,50000-50100.
                var fw2 = ProcessRunner.Run("netsh.exe", "advfirewall firewall add rule name=" + fwRule +
                    " dir=in action=allow protocol=TCP localport=" + s.ScanServerPort + "," + s.ScanPassivePorts +
                    " enable=yes profile=any", 30000);
                result.Steps.Add(new ScanStep("방화벽 허용", fw1.Success && fw2.Success, fw1.Success && fw2.Success ? "" : "netsh 결과를 확인하지 못했습니다."));

                step("네트워크·전원 설정 중");
                // Moves any Public network profile to Private; the result is neither checked nor
                // recorded as a step.
                PowerShellRunner.Run("Get-NetConnectionProfile | Where-Object { $_.NetworkCategory -eq 'Public' } | Set-NetConnectionProfile -NetworkCategory Private -ErrorAction SilentlyContinue", 60000);
                // A timeout of 0 turns off sleep while the PC is on AC power.
                var sleep = ProcessRunner.Run("powercfg.exe", "/change standby-timeout-ac 0", 30000);
                result.Steps.Add(new ScanStep("절전 모드 사용 안 함", sleep.Success, sleep.Success ? "" : sleep.Error));

                step("바로가기 만드는 중");
                // Old shortcut names are removed before the new shortcut is made so users see a
                // single entry.
                RemoveLegacyShortcuts();
                bool shortcut = CreateDesktopShortcut(s);
                // On failure the step detail holds the intended shortcut path.
                result.Steps.Add(new ScanStep("바탕화면 바로가기", shortcut, shortcut ? "" : DesktopShortcut()));

                step("스캔 서버 시작 중");
                // Returns null only after the service is Running and answers on its port;
                // otherwise it returns the reason, with the last server log line appended.
                string started = StartAndVerify(s);
                if (started != null)
                {
                    result.Error = started;
                    result.Steps.Add(new ScanStep("스캔 서버 시작", false, started));
                    return result;
                }
                result.Steps.Add(new ScanStep("스캔 서버 시작", true, ""));
                result.Success = true;
            }
            catch (Exception ex)
            {
                // Any exception skips the remaining steps; result.Steps keeps whatever was
                // recorded before the exception.
                Logger.Error("스캔 서버 설치 실패", ex);
                result.Error = ex.Message;
            }
            finally
            {
                // Runs on the normal path, on both early returns and after an exception, so every
                // recorded step reaches the log.
                foreach (var st in result.Steps) Logger.Info("스캔 서버 설치 - " + st.Name + ": " + (st.Ok ? "완료" : "실패 " + st.Detail));
            }
            return result;
        }

        /// <summary>서비스 실행 경로. 따옴표와 인자를 사람이 확인할 수 있는 형태로 남긴다.</summary>
        internal static string BuildBinPath(AppSettings s, string exe) =>
            ProcessRunner.Quote(exe) +
            " --root " + ProcessRunner.Quote(s.ScanFolder) +
            " --port " + s.ScanServerPort +
            " --pasv " + s.ScanPassivePorts +
            " --log " + ProcessRunner.Quote(LogFolder(s));

        /// <summary>
        /// Path in the all-users desktop; Install creates it, Uninstall deletes it, and it is used
        /// as the failure detail.
        /// </summary>
        public static string DesktopShortcut() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), ShortcutName + ".lnk");

        /// <summary>
        /// Points the shortcut at the receive folder; a false return is logged and passed back for
        /// the step result.
        /// </summary>
        public static bool CreateDesktopShortcut(AppSettings s)
        {
            string path = DesktopShortcut();
            bool ok = ShellLink.Create(path, s.ScanFolder, "복합기에서 스캔한 파일 (PA-Kit 스캔 서버)");
            if (!ok) Logger.Warn("받는 폴더 바로가기를 만들지 못했습니다: " + path);
            return ok;
        }

        /// <summary>
        /// The old shortcut name is removed from both the current user's desktop and the all-users
        /// desktop, because either could hold it.
        /// </summary>
        private static void RemoveLegacyShortcuts()
        {
            string name = LegacyDesktopShortcut + ".lnk";
            FileOps.SafeDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name));
            FileOps.SafeDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), name));
        }

        /// <summary>
        /// Returns an empty string when nothing will be moved, so DescribeInstall can concatenate
        /// the result unconditionally.
        /// </summary>
        private static string OldFolderLine(AppSettings s)
        {
            string old = FindOldScanFolder(s);
            return old == null ? "" : "· 예전 받는 폴더(" + old + ")의 파일을 " + s.ScanFolder + " 로 옮기고 예전 폴더 삭제\n";
        }

        /// <summary>설치본이 실제로 받고 있는 폴더. 서비스 등록값이 기준이다.</summary>
        private static string RegisteredScanFolder(AppSettings s)
        {
            // The current service name is tried first; legacy services are queried in
            // LegacyServers order only while no root has been found, so the first match wins.
            string root = RegisteredRoot(s.ScanServiceName);
            foreach (var legacy in LegacyServers)
                if (root == null) root = RegisteredRoot(legacy[0]);
            return root;
        }

        /// <summary>
        /// Reads the service's registered ImagePath and extracts the quoted value after --root, for
        /// example ...exe" --root "D:\Scans" --port 21 gives D:\Scans; a missing key, missing
        /// value, unquoted root or any error gives null.
        /// </summary>
        private static string RegisteredRoot(string serviceName)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
                {
                    var img = key?.GetValue("ImagePath") as string;
                    if (string.IsNullOrEmpty(img)) return null;
                    var m = System.Text.RegularExpressions.Regex.Match(img, @"--root\s+""([^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    return m.Success ? m.Groups[1].Value : null;
                }
            }
            catch { return null; }
        }

        /// <summary>갱신 때 받는 폴더를 따라갈 예전 폴더. 최초 설치본이 쓰던 기본 경로도 후보에 둔다.</summary>
        public static string FindOldScanFolder(AppSettings s)
        {
            // Candidates are the registered root first and then AppSettings.LegacyScanFolder; the
            // first one that passes every filter below is returned, and null means no move.
            string target = Norm(s.ScanFolder);
            foreach (var cand in new[] { RegisteredScanFolder(s), AppSettings.LegacyScanFolder })
            {
                if (string.IsNullOrWhiteSpace(cand)) continue;
                string old = Norm(cand);
                if (old == null || target == null) continue;
                // After normalisation, the same folder as the target (case-insensitive) means
                // nothing needs moving.
                if (string.Equals(old, target, StringComparison.OrdinalIgnoreCase)) continue;
                if (!Directory.Exists(old)) continue;
                // Drive roots, nested paths and system or profile folders are rejected so their
                // contents are never moved.
                if (!SafeToMove(old, target)) continue;
                return old;
            }
            return null;
        }

        /// <summary>
        /// Full path without trailing separators, so "C:\Scan\" becomes "C:\Scan" and comparisons
        /// match; an invalid or null path makes GetFullPath throw, which gives null.
        /// </summary>
        private static string Norm(string p)
        {
            try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }
            catch { return null; }
        }

        /// <summary>받는 폴더와 겹치는 곳·시스템 폴더·사용자 프로필처럼 옮기면 안 되는 곳을 걸러낸다.</summary>
        private static bool SafeToMove(string old, string target)
        {
            // For "C:\Scan", root is "C:\"; the check below compares against the root length with
            // its separator trimmed.
            string root = Path.GetPathRoot(old) ?? "";
            // "C:\" normalises to "C:" (length 2), and 2 <= 2 + 1 rejects it; "C:\A" (length 4)
            // passes.
            if (old.Length <= root.TrimEnd(Path.DirectorySeparatorChar).Length + 1) return false; // 드라이브 최상위
            // Rejects nesting in either direction, e.g. old C:\Scan with target C:\Scan\New, since
            // moving one into the other would move a folder into itself.
            if (target.StartsWith(old + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                old.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            // Rejects an old folder that is one of these system folders or contains one, e.g.
            // "C:\Program Files" itself or any parent of it.
            foreach (var sf in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.UserProfile })
            {
                string p = Norm(Environment.GetFolderPath(sf));
                if (!string.IsNullOrEmpty(p) && (string.Equals(old, p, StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith(old + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return false;
            }
            // The Users folder on the same drive is also rejected by name, even when the profile
            // of the running account lives elsewhere.
            string users = Norm(Path.Combine(root, "Users"));
            if (string.Equals(old, users, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>old의 내용을 new로 옮긴다. 옮긴 개수를 돌려주고, 일부 실패하면 error에 이유를 담는다.</summary>
        internal static int MoveScanFolder(string oldDir, string newDir, out string error)
        {
            // Moves top-level files first and then subfolders, renaming on clashes; the old folder
            // is deleted only when nothing failed, and the delete is non-recursive, so anything
            // left behind keeps it.
            error = null;
            int moved = 0, failed = 0;
            string firstError = null;
            Directory.CreateDirectory(newDir);
            foreach (string f in Directory.GetFiles(oldDir))
            {
                // Each file gets a free name in the target, so an existing file there is never
                // overwritten; one failure is counted and the loop continues.
                try { File.Move(f, FreeName(Path.Combine(newDir, Path.GetFileName(f)), false)); moved++; }
                catch (Exception ex) { failed++; firstError = ex.Message; }
            }
            foreach (string d in Directory.GetDirectories(oldDir))
            {
                try
                {
                    string dst = FreeName(Path.Combine(newDir, Path.GetFileName(d)), true);
                    // Directory.Move cannot cross volumes, so folders on another drive are copied
                    // recursively and then deleted.
                    if (string.Equals(Path.GetPathRoot(d), Path.GetPathRoot(dst), StringComparison.OrdinalIgnoreCase)) Directory.Move(d, dst);
                    else { CopyDir(d, dst); Directory.Delete(d, true); }
                    moved++;
                }
                catch (Exception ex) { failed++; firstError = ex.Message; }
            }
            // error stays null only when every item moved and the old folder was removed.
            if (failed == 0)
            {
                try { Directory.Delete(oldDir, false); }
                catch (Exception ex) { error = "파일은 옮겼지만 예전 폴더를 지우지 못했습니다. " + ex.Message; }
            }
            else error = failed + "개를 옮기지 못했습니다 (열려 있는 파일일 수 있음). 예전 폴더에 남아 있습니다. " + firstError;
            Logger.Info("받는 폴더 옮기기: " + oldDir + " → " + newDir + ", " + moved + "개 옮김" + (error == null ? "" : " / " + error));
            // The return value counts moved top-level items, not the files inside moved
            // subfolders.
            return moved;
        }

        /// <summary>
        /// Returns the path unchanged if nothing exists there; otherwise tries "scan (2).pdf",
        /// "scan (3).pdf" and so on until a name is free; folders keep their whole name as the
        /// base, so "Scans.old" becomes "Scans.old (2)".
        /// </summary>
        private static string FreeName(string path, bool isDir)
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string baseName = isDir ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
            string ext = isDir ? "" : Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                string candidate = Path.Combine(dir, baseName + " (" + i + ")" + ext);
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Recursive copy without overwrite, used only for cross-volume moves into a destination
        /// FreeName has just chosen.
        /// </summary>
        private static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        /// <summary>
        /// Reading Status forces the query that throws for an unknown name; any exception counts as
        /// not existing.
        /// </summary>
        private static bool ServiceExists(string name)
        {
            try { using (var sc = new ServiceController(name)) { sc.Refresh(); _ = sc.Status; return true; } }
            catch { return false; }
        }

        /// <summary>지금 프로그램이 쓰는 이름이 아닌, 예전 이름으로 등록된 스캔 서버. 실제로 있는 것만 돌려준다.</summary>
        public static List<string> ExistingLegacyServices()
        {
            // Only names in LegacyServers that are currently registered are returned, in table
            // order.
            var found = new List<string>();
            foreach (var legacy in LegacyServers) if (ServiceExists(legacy[0])) found.Add(legacy[0]);
            return found;
        }

        /// <summary>
        /// Used by CheckUpdate and Uninstall to decide whether RemoveLegacyServer must run.
        /// </summary>
        public static bool LegacyServiceExists() => ExistingLegacyServices().Count > 0;

        /// <summary>예전 이름으로 등록된 스캔 서버를 멈추고 지운다. 받는 폴더는 옮겨 두었으니 그대로 둔다.</summary>
        internal static string RemoveLegacyServer()
        {
            // For each legacy entry, stops and deletes the service if present, then always deletes
            // a firewall rule named after it, its ScanServer subfolder and the root folder if it
            // is empty; null means no problems, otherwise the messages are joined with " / ".
            var problems = new List<string>();
            foreach (var legacy in LegacyServers)
            {
                string name = legacy[0];
                string root = legacy[1];
                if (ServiceExists(name))
                {
                    try
                    {
                        using (var sc = new ServiceController(name))
                        {
                            sc.Refresh();
                            if (sc.Status != ServiceControllerStatus.Stopped)
                            {
                                // A service already stopping is only waited on; a wait longer than
                                // 30 seconds throws and is recorded as a problem.
                                if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                            }
                        }
                    }
                    catch (Exception ex) { problems.Add("예전 스캔 서버(" + name + ")를 멈추지 못했습니다. " + ex.Message); }
                    // Deletion is attempted even if stopping failed; Windows then marks the
                    // service for deletion rather than removing it at once.
                    try { DeleteService(name); }
                    catch (Exception ex) { problems.Add("예전 서비스(" + name + ")를 지우지 못했습니다. " + ex.Message); }
                }
                ProcessRunner.Run("netsh.exe", "advfirewall firewall delete rule name=" + ProcessRunner.Quote(name), 30000);
                // A short pause before deleting the folder leaves a moment for the stopped process
                // to release its files.
                System.Threading.Thread.Sleep(300);
                FileOps.SafeDeleteDir(Path.Combine(root, "ScanServer"));
                // The root is removed only when empty, so any other content in it stays; errors
                // are ignored.
                try { if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root); } catch { }
            }
            string result = problems.Count == 0 ? null : string.Join(" / ", problems);
            Logger.Info("예전 이름 스캔 서버 정리: " + (result ?? "완료"));
            return result;
        }

        /// <summary>설치된 스캔 서버가 이 프로그램에 든 것과 다르면(갱신이 필요하면) 그 정보를 돌려준다. 파일은 건드리지 않는다.</summary>
        public static ScanUpdateInfo CheckUpdate(AppSettings s)
        {
            // Returns null when there is nothing to offer: no service and no legacy one, no
            // embedded copy, the same file with no folder to move, a newer installed version, or
            // an error.
            try
            {
                // With no current service, only an installed legacy service produces an offer,
                // flagged LegacyName.
                if (GetState(s) == ScanServerState.NotInstalled)
                    return LegacyServiceExists() ? new ScanUpdateInfo { LegacyName = true, InstalledVersion = "예전 이름", NewVersion = "", OldScanFolder = FindOldScanFolder(s) } : null;
                // The embedded hash is computed once per process and cached; if the resource is
                // missing, nothing is cached and every call returns null here.
                if (_embeddedHash == null)
                {
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ExeName))
                    {
                        if (stream == null) return null;
                        _embeddedHash = Hash(stream);
                    }
                }

                string dst = InstalledExe(s);
                // A registered service without its executable is reported so Install can restore
                // it.
                if (!File.Exists(dst)) return new ScanUpdateInfo { InstalledFileMissing = true, InstalledVersion = "(파일 없음)", NewVersion = "" };

                string oldDir = FindOldScanFolder(s);

                string installedHash;
                using (var fs = new FileStream(dst, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    installedHash = Hash(fs);
                // Identical bytes mean no update is needed; an offer is returned only to move the
                // old receive folder, with FolderOnly set.
                if (installedHash == _embeddedHash)
                    return oldDir == null ? null : new ScanUpdateInfo
                    {
                        InstalledVersion = FileVersion(dst)?.ToString(3) ?? "알 수 없음",
                        NewVersion = FileVersion(dst)?.ToString(3) ?? "알 수 없음",
                        OldScanFolder = oldDir,
                        FolderOnly = true,
                    };

                // FindSourceExe writes the embedded copy to the temp folder so its file version
                // can be read.
                string src = FindSourceExe();
                if (src == null) return null;
                var sv = FileVersion(src);
                var iv = FileVersion(dst);
                // Downgrade guard: embedded 1.2.0 with installed 1.3.0 returns null; if either
                // version cannot be read, the update is still offered.
                if (sv != null && iv != null && sv < iv)
                {
                    Logger.Info("스캔 서버: 설치된 버전(" + iv + ")이 이 프로그램에 든 버전(" + sv + ")보다 새로워 갱신하지 않습니다.");
                    return null;
                }
                return new ScanUpdateInfo
                {
                    InstalledVersion = iv == null ? "알 수 없음" : iv.ToString(3),
                    NewVersion = sv == null ? "알 수 없음" : sv.ToString(3),
                    OldScanFolder = oldDir,
                };
            }
            catch (Exception ex)
            {
                Logger.Warn("스캔 서버 갱신 확인 실패: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Hash as an uppercase, hyphen-separated hex string; both sides use the same format, so
        /// plain string equality compares them.
        /// </summary>
        private static string Hash(Stream st)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(st));
        }

        private static Version FileVersion(string path)
        {
            try { return Version.TryParse((FileVersionInfo.GetVersionInfo(path).FileVersion ?? "").Trim(), out var v) ? v : null; }
            catch { return null; }
        }

        /// <summary>서비스를 시작하고 실제로 접속되는지 확인한다. 실패하면 그 이유를 돌려준다.</summary>
        public static string StartAndVerify(AppSettings s)
        {
            // Returns null when the service runs and greets on its port, otherwise a message with
            // the last server log line.
            try
            {
                using (var sc = new ServiceController(s.ScanServiceName))
                {
                    sc.Refresh();
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        // Only a Stopped service is started; a pending state is just waited on,
                        // and a wait past 20 seconds throws and is reported below.
                        if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    }
                }
            }
            catch (Exception ex)
            {
                return "스캔 서버를 시작하지 못했습니다. " + ex.Message + LastLogHint(s);
            }

            // 서비스가 시작되어도 실제로 연결을 받기까지 잠시 걸릴 수 있다.
            for (int i = 0; i < 10; i++)
            {
                // Up to 10 probes, each allowing 3 seconds to connect plus a 500 ms pause, giving
                // the server time to begin listening after the service reports Running.
                if (Greets(s.ScanServerPort)) return null;
                System.Threading.Thread.Sleep(500);
            }
            // Running but not greeting usually points to the server's own failure, so the log hint
            // is added.
            return "스캔 서버는 실행 중이지만 접속 확인에 실패했습니다." + LastLogHint(s);
        }

        /// <summary>서비스를 멈춘다. 이미 멈춰 있으면 아무 일도 하지 않는다.</summary>
        public static string Stop(AppSettings s)
        {
            // Null means stopped or not installed; otherwise the stop failure message.
            try { StopService(s, 30); return null; }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>서비스·방화벽·폴더를 지운다. 받는 폴더와 스캔 파일은 지우지 않는다.</summary>
        public static List<string> Uninstall(AppSettings s)
        {
            // Continues through every removal even when one fails, collecting messages; an empty
            // list means everything was removed.
            var problems = new List<string>();
            try { StopService(s, 30); } catch (Exception ex) { Logger.Warn("스캔 서버 중지 실패: " + ex.Message); }

            // A service that does not exist is not an error here; DeleteService returns quietly.
            try { DeleteService(s.ScanServiceName); }
            catch (Exception ex) { problems.Add("Windows 서비스: " + ex.Message); }

            ProcessRunner.Run("netsh.exe", "advfirewall firewall delete rule name=" + ProcessRunner.Quote(s.ScanFirewallRuleName), 30000);
            // Legacy services are removed as well, so nothing older stays registered after
            // uninstall.
            if (LegacyServiceExists()) { string n = RemoveLegacyServer(); if (n != null) problems.Add(n); }

            FileOps.SafeDeleteFile(DesktopShortcut());
            RemoveLegacyShortcuts();

            // 실행 파일이 닫히도록 잠시 기다린 뒤 지운다.
            System.Threading.Thread.Sleep(500);
            FileOps.SafeDeleteDir(s.ScanServerFolder);
            CleanupBabyFtp();

            // A delete that only marked the service leaves it queryable; this note is added only
            // when nothing else was reported.
            if (GetState(s) != ScanServerState.NotInstalled && problems.Count == 0)
                problems.Add("Windows 서비스가 아직 남아 있습니다. PC를 다시 시작하면 지워집니다.");
            // A program folder that could not be deleted is reported by path.
            if (Directory.Exists(s.ScanServerFolder))
                problems.Add("프로그램 폴더: " + s.ScanServerFolder);

            Logger.Info("스캔 서버 제거: " + (problems.Count == 0 ? "모두 제거" : string.Join(" / ", problems)));
            return problems;
        }

        /// <summary>예전 Baby FTP 설정에서 남은 것을 지운다. 일부 항목은 PC에 없어도 정상이다.</summary>
        internal static void CleanupBabyFtp()
        {
            // Every command's result is ignored, so items that were never present cause no
            // failure.
            ProcessRunner.Run("taskkill.exe", "/f /im " + ProcessRunner.Quote(LegacyFtpExe), 30000);
            ProcessRunner.Run("netsh.exe", "advfirewall firewall delete rule name=" + ProcessRunner.Quote(LegacyFirewallPort), 30000);
            ProcessRunner.Run("netsh.exe", "advfirewall firewall delete rule name=" + ProcessRunner.Quote(LegacyFirewallApp), 30000);
            FileOps.SafeDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), LegacyStartupShortcut + ".lnk"));
            if (Directory.Exists(LegacyFtpFolder)) FileOps.SafeDeleteDir(LegacyFtpFolder);
        }

        /// <summary>서비스를 멈추고, 끝날 때까지 기다린다. 이미 멈춰 있으면 바로 돌아온다.</summary>
        private static void StopService(AppSettings s, int seconds)
        {
            // Only InvalidOperationException is handled: it is swallowed when the service is not
            // installed and rethrown with a message otherwise; a wait timeout is a different
            // exception type and passes through unchanged.
            try
            {
                using (var sc = new ServiceController(s.ScanServiceName))
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Stopped) return;
                    if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(seconds));
                }
            }
            catch (InvalidOperationException ex)
            {
                if (GetState(s) != ScanServerState.NotInstalled) throw new InvalidOperationException("스캔 서버를 중지하지 못했습니다. " + ex.Message);
            }
        }

        /// <summary>복사 도중 파일이 잠긴 순간이 있으면 잠시 뒤 다시 시도한다.</summary>
        private static void CopyWithRetry(string src, string dst)
        {
            // Up to 10 attempts 500 ms apart, about 5 seconds, for a file briefly held open; only
            // IO and access errors are retried, and any other exception propagates at once.
            Exception last = null;
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // Clears attributes such as read-only on an existing target, which would
                    // otherwise make the overwrite fail.
                    if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
                    File.Copy(src, dst, true);
                    return;
                }
                catch (IOException ex) { last = ex; }
                catch (UnauthorizedAccessException ex) { last = ex; }
                System.Threading.Thread.Sleep(500);
            }
            throw new IOException("스캔 서버 파일을 복사하지 못했습니다. " + (last == null ? "" : last.Message));
        }

        /// <summary>포트가 비어 있는지. 잡고 있는 프로그램이 있으면 그 이름을 돌려준다.</summary>
        private static bool IsPortFree(int port, out string owner)
        {
            // Binds briefly on all interfaces; a SocketException, such as the address already
            // being in use, means busy, and PowerShell is asked for the owner's name.
            owner = "";
            TcpListener l = null;
            try
            {
                l = new TcpListener(IPAddress.Any, port);
                l.Start();
                l.Stop();
                return true;
            }
            catch (SocketException)
            {
                // Name of the process behind the first listener on that port; blank output becomes
                // "알 수 없음".
                var r = PowerShellRunner.Run("$c = Get-NetTCPConnection -LocalPort " + port + " -State Listen -ErrorAction SilentlyContinue | Select-Object -First 1; if ($c) { (Get-Process -Id $c.OwningProcess -ErrorAction SilentlyContinue).ProcessName }", 30000);
                owner = string.IsNullOrWhiteSpace(r.Output) ? "알 수 없음" : r.Output.Trim();
                return false;
            }
        }

        /// <summary>실제로 연결해서 인사(220)가 오는지 본다.</summary>
        private static bool Greets(int port)
        {
            // Connects over loopback, reads one chunk of up to 256 bytes and checks for the FTP
            // 220 greeting; a timeout or any error gives false.
            try
            {
                using (var c = new TcpClient())
                {
                    // The connect is limited to 3 seconds; the read below has its own 3-second
                    // limit.
                    if (!c.ConnectAsync(IPAddress.Loopback, port).Wait(3000)) return false;
                    c.ReceiveTimeout = 3000;
                    var buf = new byte[256];
                    int n = c.GetStream().Read(buf, 0, buf.Length);
                    string banner = Encoding.ASCII.GetString(buf, 0, Math.Max(0, n));
                    try
                    {
                        // Sends QUIT so the server can close the session; write errors are ignored
                        // because the greeting has already been read.
                        var q = Encoding.ASCII.GetBytes("QUIT\r\n");
                        c.GetStream().Write(q, 0, q.Length);
                    }
                    catch { }
                    return banner.StartsWith("220", StringComparison.Ordinal);
                }
            }
            catch { return false; }
        }

        /// <summary>문제가 생겼을 때 스캔 서버의 오늘 기록 마지막 줄을 덧붙여 준다.</summary>
        private static string LastLogHint(AppSettings s)
        {
            // Looks for today's log, named by the date in yyyyMMdd form, and returns its last line
            // after a blank line; no file, an empty file or any error gives an empty string.
            try
            {
                string f = Path.Combine(LogFolder(s), DateTime.Now.ToString("yyyyMMdd") + ".log");
                if (!File.Exists(f)) return "";
                var lines = File.ReadAllLines(f, Encoding.UTF8);
                if (lines.Length == 0) return "";
                return "\n\n스캔 서버 기록: " + lines[lines.Length - 1];
            }
            catch { return ""; }
        }

        /// <summary>Win32 API로 서비스를 등록한다. binPath는 인자까지 통째로 넘어간다.</summary>
        private static void RegisterService(string name, string binPath)
        {
            // Creates the service, or on ERROR_SERVICE_EXISTS reconfigures it in place with the
            // new command line and display name; a service pending deletion gets its own message,
            // and both handles are closed on every path.
            IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "서비스 관리자를 열지 못했습니다.");
            try
            {
                IntPtr svc = CreateService(scm, name, DisplayName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS,
                    SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, binPath, null, IntPtr.Zero, null, null, null);
                if (svc == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == ERROR_SERVICE_MARKED_FOR_DELETE)
                        throw new Win32Exception(err, "이전 스캔 서버가 아직 삭제 중입니다. '서비스' 창을 닫거나 PC를 다시 시작한 뒤 다시 시도해 주세요.");
                    // Any other creation error is raised as is; from here on only the exists case
                    // continues.
                    if (err != ERROR_SERVICE_EXISTS) throw new Win32Exception(err, "Windows 서비스를 등록하지 못했습니다.");
                    svc = OpenService(scm, name, SERVICE_ALL_ACCESS);
                    if (svc == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "기존 서비스를 열지 못했습니다.");
                    // Keeps the same name while replacing type, start mode, command line and
                    // display name, so the update does not need a delete followed by a create.
                    if (!ChangeServiceConfig(svc, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
                        binPath, null, IntPtr.Zero, null, null, null, DisplayName))
                    {
                        int e = Marshal.GetLastWin32Error();
                        CloseServiceHandle(svc);
                        throw new Win32Exception(e, "기존 서비스 설정을 바꾸지 못했습니다.");
                    }
                }

                try
                {
                    var desc = new ServiceDescription { Text = Description };
                    // The description is set last and its result is not checked, so a failure here
                    // does not fail registration.
                    ChangeServiceConfig2(svc, SERVICE_CONFIG_DESCRIPTION, ref desc);
                }
                finally { CloseServiceHandle(svc); }
            }
            finally { CloseServiceHandle(scm); }
        }

        private static void DeleteService(string name)
        {
            // Overload taking a name; it calls the advapi32 DeleteService taking a handle, told
            // apart by parameter type. A missing service returns quietly, and a service already
            // marked for deletion counts as done.
            IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "서비스 관리자를 열지 못했습니다.");
            try
            {
                IntPtr svc = OpenService(scm, name, SERVICE_ALL_ACCESS);
                if (svc == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == ERROR_SERVICE_DOES_NOT_EXIST) return;
                    throw new Win32Exception(err, "서비스를 열지 못했습니다.");
                }
                try
                {
                    if (!DeleteService(svc))
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err != ERROR_SERVICE_MARKED_FOR_DELETE) throw new Win32Exception(err, "서비스를 삭제하지 못했습니다.");
                    }
                }
                finally { CloseServiceHandle(svc); }
            }
            finally { CloseServiceHandle(scm); }
        }
    }
}
