/*
 * Copies dropped or chosen driver folders and ZIP files into the device library directory so that
 * LibraryScanner can list them. Register sends each incoming path to RegisterZip or
 * RegisterFolder, and both add to one shared RegisterResult tally. ImportFolder handles a single
 * folder and returns an ImportOutcome instead. Folders get a fresh info.txt after their contents
 * are copied, while ZIPs get one only when they lack it. ManagedName adds a prefix from settings
 * to folder names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorneNia.Core;
using DorneNia.Settings;

namespace DorneNia.Services
{
    /// <summary>드래그앤드롭 등록 결과 집계.</summary>
    internal sealed class RegisterResult
    {
        /// <summary>
        /// Only RegisterZip and RegisterFolder change these counters. Paths that are neither a .zip
        /// file nor a directory are not counted anywhere.
        /// </summary>
        public int Folders { get; set; }       // 폴더째 복사
        public int Zips { get; set; }          // ZIP째 복사
        public int Fails { get; set; }         // 복사 실패
        public int Duplicates { get; set; }    // 이미 목록에 있음

        /// <summary>
        /// True when at least one path reached a copy attempt or a duplicate check. A drop in which
        /// every path was skipped gives false.
        /// </summary>
        public bool Any
        {
            get { return Folders + Zips + Fails + Duplicates > 0; }
        }
    }

    internal static class LibraryRegistrar
    {
        /// <summary>info.txt 에 들어가는 기본 값 (IP, 드라이버, 태그).</summary>
        public const string DropInfo = "0.0.0.0" + "\r\n" + "알 수 없음" + "\r\n" + "네트워크 프린터";
        public const string ImportInfo = "0.0.0.0" + "\r\n" + "알 수 없음" + "\r\n" + "수동 추가";

        /// <summary>
        /// 경로 목록을 라이브러리 폴더 아래에 등록한다.
        /// 폴더면 내용을 복사하고 info.txt 를 넣는다. ZIP 이면 info.txt 가 없으면 넣어 준다.
        /// </summary>
        public static RegisterResult Register(IEnumerable<string> paths, AppSettings settings)
        {
            var result = new RegisterResult();
            // CreateDirectory does nothing when the folder already exists, so this step can run on
            // every drop.
            string baseDir = AppPaths.DeviceLibDir;
            Directory.CreateDirectory(baseDir);

            foreach (string raw in paths)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Trailing separators are stripped so that GetFileName returns the last folder
                // name. For example, "D:\drivers\hp\" becomes "D:\drivers\hp" with the name "hp".
                string path = raw.TrimEnd('\\', '/');
                string name = Path.GetFileName(path);
                if (string.IsNullOrEmpty(name)) continue;    // 드라이브 루트는 폴더로 치지 않는다

                // ZIP 을 먼저 판정한다 — 폴더 이름에 점이 들어 있어도 (예: dev.tool) 잘못 폴더로 보지 않는다.
                if (File.Exists(path) && string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    RegisterZip(path, name, baseDir, result);
                }
                else if (Directory.Exists(path))
                {
                    RegisterFolder(path, name, baseDir, settings, result);
                }
            }

            // The summary is logged once per call, even when every path was skipped and all counts
            // are 0.
            Logger.Info(string.Format(
                "드라이버 등록: 폴더 {0}, ZIP {1}, 중복 {2}, 실패 {3}",
                result.Folders, result.Zips, result.Duplicates, result.Fails));
            return result;
        }

        /// <summary>
        /// ZIPs keep their own file name, and no prefix is applied, unlike folders.
        /// </summary>
        private static void RegisterZip(string path, string name, string baseDir, RegisterResult result)
        {
            string dest = Path.Combine(baseDir, name);
            if (FileOps.PathExists(dest)) { result.Duplicates++; return; }
            try
            {
                // The overwrite flag only matters if the target appears between the existence
                // check and the copy.
                File.Copy(path, dest, true);
                // Clears attributes carried over from the source, such as read-only, so that
                // writing info.txt into the archive in place is not refused.
                File.SetAttributes(dest, FileAttributes.Normal);
            }
            catch (Exception ex)
            {
                Logger.Warn("ZIP 복사 실패: " + path + " / " + ex.Message);
                // Removes any partial copy so that a failed ZIP does not show up in a later scan.
                FileOps.SafeDeleteFile(dest);
                result.Fails++;
                return;
            }
            // info.txt 가 없으면 정보가 하나도 표시되지 않으니 넣어 준다. 있으면 건드리지 않는다 (값을 조용히 바꾸지 않음).
            try
            {
                // A failure here is only logged. The ZIP stays in the library and still counts
                // toward Zips, and ScanZips skips it while it has no readable info.txt.
                if (!FileOps.ZipHasInfo(dest))
                    FileOps.UpdateZipInfo(dest, DropInfo, false);
            }
            catch (Exception ex)
            {
                Logger.Warn("ZIP 에 info.txt 를 넣지 못함: " + dest + " / " + ex.Message);
            }
            result.Zips++;
        }

        /// <summary>
        /// The duplicate check uses the prefixed name. The same source registered once with the
        /// prefix setting on and once with it off therefore ends up as two library folders.
        /// </summary>
        private static void RegisterFolder(string path, string name, string baseDir, AppSettings settings, RegisterResult result)
        {
            string dest = Path.Combine(baseDir, ManagedName(settings, name));
            if (Directory.Exists(dest)) { result.Duplicates++; return; }
            try
            {
                Directory.CreateDirectory(dest);
                FileOps.CopyDirectory(path, dest);
                // DropInfo is written after the copy step. Any exception in these three steps goes
                // to the catch, which removes the partly copied folder so that it is neither
                // counted nor scanned.
                FileOps.WriteTextUtf8Bom(Path.Combine(dest, FileOps.InfoFileName), DropInfo);
                result.Folders++;
            }
            catch (Exception ex)
            {
                Logger.Warn("폴더 복사 실패: " + path + " / " + ex.Message);
                FileOps.SafeDeleteDir(dest);
                result.Fails++;
            }
        }

        /// <summary>고른 폴더 1개를 라이브러리에 추가한다 (동기).</summary>
        public static ImportOutcome ImportFolder(string source, AppSettings settings)
        {
            // A null source becomes an empty string, which gives an empty name and InvalidSource
            // rather than an exception.
            string src = (source ?? "").TrimEnd('\\', '/');
            string name = Path.GetFileName(src);
            if (string.IsNullOrEmpty(name) || !Directory.Exists(src)) return ImportOutcome.InvalidSource;

            string baseDir = AppPaths.DeviceLibDir;
            Directory.CreateDirectory(baseDir);
            // This uses the same prefix rule as RegisterFolder, so a folder already added by a
            // drop under the same managed name returns Duplicate.
            string dest = Path.Combine(baseDir, ManagedName(settings, name));
            if (Directory.Exists(dest)) return ImportOutcome.Duplicate;

            try
            {
                Directory.CreateDirectory(dest);
                FileOps.CopyDirectory(src, dest);
                // This differs from RegisterFolder only in the info text, whose tag line marks a
                // manual add. On an exception the partial folder is deleted and CopyFailed is
                // returned.
                FileOps.WriteTextUtf8Bom(Path.Combine(dest, FileOps.InfoFileName), ImportInfo);
                Logger.Info("드라이버 폴더 추가: " + src + " → " + dest);
                return ImportOutcome.Added;
            }
            catch (Exception ex)
            {
                Logger.Warn("폴더 복사 실패: " + src + " / " + ex.Message);
                FileOps.SafeDeleteDir(dest);
                return ImportOutcome.CopyFailed;
            }
        }

        /// <summary>설정에 따라 폴더 이름 앞에 접두어를 붙인다.</summary>
        private static string ManagedName(AppSettings settings, string name)
        {
            // No prefix is added when the setting is off or the prefix is empty. Otherwise the
            // prefix and name are joined with one space, so prefix "A" and name "hp" give "A hp".
            if (!settings.RegisterWithPrefix || string.IsNullOrEmpty(settings.PrefixIncoming)) return name;
            return settings.PrefixIncoming + " " + name;
        }
    }
}
