/*
 * Checks a server for a newer release and replaces the running executable with it.
 * FetchLatestAsync downloads the version JSON and parses it into LatestInfo, and IsNewer compares
 * it with the running version. AutoCheckAsync (at startup) or ManualCheckAsync (from the version
 * chip) then decide whether to prompt. OfferUpdate asks the user and starts RunUpdateAsync, which
 * downloads, verifies size and SHA-256, swaps files by renaming and restarts with --updated. The
 * static _running flag stops a manual check or a second update from starting while an update runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DorneNia.Core;
using DorneNia.Settings;
using DorneNia.Ui;

namespace DorneNia.Services
{
    /// <summary>
    /// 최신 버전 정보(latest.json). 버전·파일 이름·크기·SHA-256·배포일.
    /// </summary>
    [DataContract]
    internal sealed class LatestInfo
    {
        /// <summary>
        /// Each property maps to a lowercase JSON key. A Size of 0 or an empty Sha256 makes
        /// RunUpdateAsync skip that check.
        /// </summary>
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "file")] public string File { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "date")] public string Date { get; set; }
    }

    internal static class UpdateService
    {
        public const string LatestUrl = "https://update-server.example/latest.json";
        /// <summary>새 실행 파일 위치. 내려받을 때 버전 매개변수를 붙여 캐시를 비켜 간다.</summary>
        public const string DownloadUrl = "https://update-server.example/DorneNia.exe";
        public const string HomeUrl = "https://homepage.example/";

        /// <summary>
        /// Command-line argument that RunUpdateAsync passes to the restarted executable.
        /// </summary>
        public const string UpdatedArg = "--updated";

        /// <summary>
        /// Set for the whole of RunUpdateAsync and cleared in its finally block. While it is set,
        /// ManualCheckAsync and another RunUpdateAsync return at once.
        /// </summary>
        private static bool _running;

        /// <summary>
        /// 프로그램을 켤 때의 자동 확인. 전부 조용히 끝나고, 새 버전이 있을 때만 안내한다.
        /// 서버에 붙지 못해도 조용히 끝난다 — 수업을 막지 않음.
        /// </summary>
        public static async Task AutoCheckAsync(Window owner)
        {
            AppSettings s = SettingsService.Current;
            if (!s.AutoUpdateCheck)
            {
                return;
            }

            string today = DateTime.Now.ToString("yyyy-MM-dd");
            LatestInfo latest = await FetchLatestAsync(8000);
            if (latest == null)
            {
                return;
            }
            // LastUpdateCheck is saved only after a successful fetch; a failed fetch returns above
            // without touching settings.
            s.LastUpdateCheck = today;
            SettingsService.Save();

            if (!IsNewer(latest.Version))
            {
                return;
            }
            // [나중에] 한 날은 같은 버전을 다시 띄우지 않는다(버전 칩으로는 언제든 볼 수 있다). 다음 버전이 나오면 다시 안내한다.
            if (s.DeclinedVersion == latest.Version && s.DeclinedDate == today)
            {
                Logger.Info("새 버전 " + latest.Version + " 있음 — 오늘 [나중에]를 눌러 안내 생략");
                return;
            }
            // 설치·삭제 중에는 프로그램을 닫는 안내를 띄우지 않는다. 버전 칩으로는 같은 안내를 띄울 수 있다.
            if (IsAnyBusy())
            {
                Logger.Info("새 버전 " + latest.Version + " 있음 — 작업 중이라 안내 생략");
                return;
            }
            // OfferUpdate returns true only when the user chose to update. In that case the update
            // is already running and no decline is recorded.
            bool updating = OfferUpdate(owner, latest);
            // 자동 확인 때 [나중에]를 누르면 그날은 다시 띄우지 않는다.
            if (!updating)
            {
                // Both the version and the date are stored, so the prompt returns the next day or
                // as soon as a different version appears. For example, declining 1.4.0 today still
                // allows a prompt for 1.4.1.
                s.DeclinedVersion = latest.Version;
                s.DeclinedDate = today;
                SettingsService.Save();
            }
        }

        /// <summary>프린터 관리 화면의 버전 칩을 누른 확인. 결과를 반드시 알려 준다.</summary>
        public static async Task ManualCheckAsync(Window owner)
        {
            // During an update the click is ignored without any message.
            if (_running)
            {
                return;
            }
            // The wait cursor is reset in finally, so it is restored on every exit from the fetch.
            Mouse.OverrideCursor = Cursors.Wait;
            LatestInfo latest;
            try
            {
                latest = await FetchLatestAsync(10000);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            AppSettings s = SettingsService.Current;
            // On failure the user may open the homepage, and LastUpdateCheck is left unchanged.
            if (latest == null)
            {
                if (Dialogs.Confirm("새 버전을 확인하지 못했습니다",
                        "업데이트 서버(update-server.example)에 연결하지 못했습니다.\n"
                        + "인터넷 연결이나 기관 네트워크 차단 여부를 확인해 주세요.\n\n"
                        + "새 버전은 홈페이지에서 직접 받을 수도 있습니다.\n" + HomeUrl,
                        "홈페이지 열기", "닫기", owner))
                {
                    OpenUrl(HomeUrl);
                }
                return;
            }

            s.LastUpdateCheck = DateTime.Now.ToString("yyyy-MM-dd");
            SettingsService.Save();

            if (IsNewer(latest.Version))
            {
                // While work is running only an information box is shown, and unlike the automatic
                // check no decline is recorded.
                if (IsAnyBusy())
                {
                    Dialogs.Info("새 버전이 있습니다", "새 버전 " + latest.Version + IGa(latest.Version) + " 있습니다.\n"
                        + "지금은 작업이 진행 중이라 업데이트할 수 없습니다. 작업이 끝난 뒤 버전 칩을 다시 눌러 주세요.", owner);
                    return;
                }
                OfferUpdate(owner, latest);
                return;
            }

            string state = s.AutoUpdateCheck ? "켜짐 (프로그램을 켤 때마다 확인)" : "꺼짐";
            if (Dialogs.Confirm("최신 버전입니다",
                    "지금 버전 " + AppInfo.Version + IGa(AppInfo.Version) + " 최신입니다."
                    + (string.IsNullOrEmpty(latest.Date) ? "" : "\n(최근 배포일 " + latest.Date + ")")
                    + "\n\n자동 업데이트 확인: " + state,
                    s.AutoUpdateCheck ? "자동 확인 끄기" : "자동 확인 켜기", "닫기", owner))
            {
                // The confirm button flips AutoUpdateCheck, saves it and then reports the new
                // state.
                s.AutoUpdateCheck = !s.AutoUpdateCheck;
                SettingsService.Save();
                Logger.Info("자동 업데이트 확인: " + (s.AutoUpdateCheck ? "켬" : "끔"));
                Dialogs.Info("자동 업데이트 확인", s.AutoUpdateCheck
                    ? "자동 확인을 켰습니다.\n프로그램을 켤 때마다 새 버전을 확인합니다."
                    : "자동 확인을 껐습니다.\n새 버전은 프린터 관리 화면의 버전 칩을 눌러 직접 확인할 수 있습니다.", owner);
            }
        }

        /// <summary>--updated 로 다시 켜진 뒤의 안내.</summary>
        public static void ShowUpdatedNotice(Window owner)
        {
            Logger.Info("업데이트 완료 → v" + AppInfo.Version);
            Dialogs.Info("업데이트했습니다", "PA-Kit을 " + AppInfo.Version + EuroRo(AppInfo.Version) + " 업데이트했습니다.\n\n"
                + "예전 파일은 " + OldExeName() + "로 남겨 두었습니다. 새 버전에 문제가 있으면 그 파일을 실행하면 됩니다. 필요 없으면 지워도 됩니다.", owner);
        }

        /// <summary>
        /// 새 버전 안내와 업데이트 실행. 자동 확인과 버전 칩 클릭 양쪽에서 쓴다.
        /// </summary>
        private static bool OfferUpdate(Window owner, LatestInfo latest)
        {
            Logger.Info("새 버전 안내: " + AppInfo.Version + " → " + latest.Version);
            bool yes = Dialogs.Confirm("새 버전이 있습니다",
                    "지금 " + AppInfo.Version + "  →  새 버전 " + latest.Version + (string.IsNullOrEmpty(latest.Date) ? "" : "  (" + latest.Date + ")") + "\n\n"
                    + "[지금 업데이트]를 누르면 새 파일을 받아 바꾼 뒤 프로그램을 다시 시작합니다. 설정·드라이버 보관함(Device_Lib)은 그대로입니다.\n\n"
                    + "예전 파일은 " + OldExeName() + "로 남겨 둡니다.\n"
                    + "※ 자동 확인은 프린터 관리 화면 제목 옆 버전 칩을 눌러 끌 수 있습니다.",
                    "지금 업데이트", "나중에", owner);
            if (yes)
            {
                RunUpdateAsync(owner, latest); // await 하지 않는다 — 성공하면 프로그램이 닫힌다
            }
            // The return value tells AutoCheckAsync whether to record a decline; ManualCheckAsync
            // ignores it.
            return yes;
        }

        /// <summary>내려받기 → 확인 → 실행 중인 exe 를 .old 로 옮기고 새 파일로 바꾼 뒤 다시 시작. 설정은 건드리지 않는다.</summary>
        private static async Task RunUpdateAsync(Window owner, LatestInfo latest)
        {
            // A second call while one is running returns immediately.
            if (_running)
            {
                return;
            }
            _running = true;

            string exe = CurrentExePath();
            string dir = Path.GetDirectoryName(exe);
            // For Kit.exe the download goes to Kit.new.exe in the same folder, and the previous
            // executable is moved to Kit.old.exe.
            string newFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".new.exe");
            string oldFile = Path.Combine(dir, OldExeName());
            // Records whether the download passed both checks; the catch block uses it to decide
            // whether the new file is deleted or kept.
            bool verified = false;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                Logger.Info("업데이트 내려받기 시작: " + DownloadUrl + " → " + newFile);
                // Any existing .new.exe is removed before downloading to that name.
                TryDelete(newFile);
                using (WebClient wc = new WebClient())
                {
                    // The version is escaped into the query string so each release has a different
                    // URL; a null version becomes an empty value.
                    Task download = wc.DownloadFileTaskAsync(new Uri(DownloadUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? "")), newFile);
                    Task timeout = Task.Delay(120000);
                    // The download races a two-minute delay. If the delay wins, the download is
                    // cancelled and the TimeoutException goes to the catch below, which deletes
                    // the partial file.
                    if (await Task.WhenAny(download, timeout) != download)
                    {
                        wc.CancelAsync();
                        throw new TimeoutException("2분 안에 내려받지 못했습니다.");
                    }
                    // Awaiting the finished task rethrows any download error.
                    await download;
                }

                FileInfo fi = new FileInfo(newFile);
                // A nonzero expected size must match exactly; 2,345,984 expected against 2,300,000
                // received fails.
                if (latest.Size > 0 && fi.Length != latest.Size)
                {
                    throw new InvalidDataException("받은 파일 크기가 다릅니다. (받음 " + fi.Length + " / 정상 " + latest.Size + ")");
                }
                // Sha256Of returns lowercase hex, so the comparison ignores case to accept an
                // uppercase value from the JSON.
                if (!string.IsNullOrEmpty(latest.Sha256) && !string.Equals(Sha256Of(newFile), latest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("받은 파일의 확인값(SHA-256)이 맞지 않습니다. 파일이 깨졌을 수 있습니다.");
                }
                verified = true;

                // 실행 중인 exe 자신은 지울 수 없지만 이름은 바꿀 수 있다 — 예전 파일로 비켜 두고 새 파일을 그 자리에 놓는다.
                TryDelete(oldFile);
                // If this move fails nothing has been renamed yet, and the original stays in
                // place.
                File.Move(exe, oldFile);
                try
                {
                    // If placing the new file fails, the old executable is moved back before
                    // rethrowing so the original name again holds the old program. A failure of
                    // that restore is ignored.
                    File.Move(newFile, exe);
                }
                catch
                {
                    try { File.Move(oldFile, exe); } catch { }
                    throw;
                }
                Logger.Info("업데이트 파일 교체 완료 → 다시 시작");

                // The new process starts from the same path with --updated before this one shuts
                // down.
                Process.Start(new ProcessStartInfo(exe, UpdatedArg) { UseShellExecute = true, WorkingDirectory = dir });
                Mouse.OverrideCursor = null;
                WindowShell.PrepareSessionEnd(); // 켜진 화면(장치 확인창 포함)을 닫으며 프로세스가 완전히 끝나게 한다 — 안 그러면 숨은 창을 다시 실행해도 새 버전이 뜨지 않는다
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                Logger.Error("업데이트 실패", ex);
                // 크기·확인값을 통과하지 못한(덜 받았거나 깨진) 파일은 남기지 않는다.
                if (!verified)
                {
                    TryDelete(newFile);
                }
                // keptNew is true only when the failure came after verification, such as during
                // the renames, so the user can swap the file by hand.
                bool keptNew = verified && File.Exists(newFile);
                if (Dialogs.Confirm("업데이트하지 못했습니다",
                        "원인: " + ex.Message + "\n\n지금 쓰던 버전은 그대로입니다."
                        + (keptNew ? "\n받아 둔 새 파일: " + Path.GetFileName(newFile) + " (프로그램을 닫고 원래 파일과 바꿔도 됩니다)" : "")
                        + "\n\n홈페이지에서 직접 받을 수도 있습니다.\n" + HomeUrl,
                        "홈페이지 열기", "닫기", owner))
                {
                    OpenUrl(HomeUrl);
                }
            }
            finally
            {
                // Cleared on every path, including after Shutdown has been requested.
                _running = false;
            }
        }

        /// <summary>
        /// 최신 버전 정보를 읽는다. 시간 안에 받지 못하거나 읽지 못하면 null.
        /// </summary>
        private static async Task<LatestInfo> FetchLatestAsync(int timeoutMs)
        {
            try
            {
                // The OR adds TLS 1.2 to the enabled protocols without removing any that are
                // already set.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // The no-cache header and the tick-count query both keep a cached copy from
                    // being returned.
                    Task<byte[]> download = wc.DownloadDataTaskAsync(new Uri(LatestUrl + "?t=" + DateTime.UtcNow.Ticks));
                    Task timeout = Task.Delay(timeoutMs);
                    // A timeout, unparsable JSON, a missing or empty version, or any exception all
                    // return null, which callers treat as no information.
                    if (await Task.WhenAny(download, timeout) != download)
                    {
                        wc.CancelAsync();
                        Logger.Warn("업데이트 확인 시간 초과");
                        return null;
                    }
                    byte[] body = await download;
                    using (MemoryStream ms = new MemoryStream(body))
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(LatestInfo));
                        LatestInfo latest = ser.ReadObject(ms) as LatestInfo;
                        if (latest == null || string.IsNullOrEmpty(latest.Version))
                        {
                            return null;
                        }
                        Logger.Info("업데이트 확인: 최신 " + latest.Version + " / 지금 " + AppInfo.Version);
                        return latest;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("업데이트 확인 실패: " + e.Message);
                return null;
            }
        }

        /// <summary>latest(서버 버전)가 지금 버전보다 높을 때만 참. 읽지 못하면 false.</summary>
        public static bool IsNewer(string latest)
        {
            Version l;
            Version c;
            // A null or unparsable version on either side returns false, so a bad server value
            // never prompts. The comparison is numeric per component, so 1.10.0 is newer than
            // 1.9.0, where a string comparison would say otherwise.
            if (!Version.TryParse(latest ?? "", out l) || !Version.TryParse(AppInfo.Version, out c))
            {
                return false;
            }
            return l > c;
        }

        private static bool IsAnyBusy()
        {
            // A null window counts as not busy for that window. A window switch in progress also
            // counts as busy.
            return (WindowShell.Connect != null && WindowShell.Connect.IsBusy)
                || (WindowShell.Printer != null && WindowShell.Printer.IsBusy)
                || WindowShell.IsSwitching;
        }

        private static string CurrentExePath()
        {
            // The path of the running executable is both the replacement target and the base for
            // the .new and .old names.
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        private static string OldExeName()
        {
            return Path.GetFileNameWithoutExtension(CurrentExePath()) + ".old.exe";
        }

        private static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (byte b in hash)
                {
                    // Each byte becomes two lowercase hex digits, giving a 64-character string.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static string IGa(string v)
        {
            char c = Last(v);
            // Chooses the Korean subject particle from how the last digit is read. The digits 0,
            // 1, 3, 6, 7 and 8 end in a final consonant and take 이, and the others take 가, so
            // "1.2.3" takes 이 and "1.2.4" takes 가.
            return "013678".IndexOf(c) < 0 ? "가" : "이";
        }

        private static string EuroRo(string v)
        {
            char c = Last(v);
            // Chooses between 으로 and 로. Only 0, 3 and 6 end in a final consonant other than ㄹ and
            // take 으로, so "2.0.6" takes 으로 and "2.0.7" takes 로.
            return "036".IndexOf(c) < 0 ? "로" : "으로";
        }

        private static char Last(string v)
        {
            // An empty or null version is treated as ending in 0.
            return string.IsNullOrEmpty(v) ? '0' : v[v.Length - 1];
        }

        private static void TryDelete(string path)
        {
            // A missing file or any deletion error is ignored, so cleanup never interrupts the
            // caller.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // The URL is quoted and handed to explorer.exe. If that fails, the URL itself is
                // opened through the shell, and a second failure is only logged.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Logger.Warn("explorer 로 주소 열기 실패: " + e.Message);
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception e2) { Logger.Warn("주소 열기 실패: " + e2.Message); }
            }
        }
    }
}
