/*
 * Builds the list of library entries from the device library directory without changing any file.
 * Scan first collects subfolders that hold an info.txt, then ZIP files that contain one. Each
 * group is sorted by name ignoring case, and folders come before ZIPs. Both scans split the info
 * text into address, driver and tag lines and pass them to MakeItem, which moves an extracted
 * marker out of the tag into Note. Unreadable entries are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using DorneNia.Core;
using DorneNia.Models;
using DorneNia.Settings;

namespace DorneNia.Services
{
    /// <summary>드라이버 라이브러리 목록 한 줄.</summary>
    internal sealed class LibraryItem
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Driver { get; set; }
        public string Tag { get; set; }
        public string Note { get; set; }       // 화면에 붙이는 표시 (예: 추출됨)
        /// <summary>
        /// Folder or Zip, set by whichever scan produced the item.
        /// </summary>
        public SourceKind Kind { get; set; }
        public string Path { get; set; }       // 폴더 절대경로 또는 ZIP 절대경로
    }

    internal static class LibraryScanner
    {
        /// <summary>
        /// MakeItem looks for this marker text in the tag line, removes it from Tag and shows it in
        /// Note instead.
        /// </summary>
        private const string ExtractedMark = "추출됨";

        /// <summary>라이브러리 폴더를 훑어 목록을 만든다 (파일을 바꾸지 않는다).</summary>
        public static List<LibraryItem> Scan(string baseDir)
        {
            var items = new List<LibraryItem>();
            // A null, empty or missing directory gives an empty list rather than an error.
            if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir)) return items;
            ScanFolders(baseDir, items);
            ScanZips(baseDir, items);
            return items;
        }

        private static void ScanFolders(string baseDir, List<LibraryItem> items)
        {
            string[] folders;
            // If listing fails, no folder entries are added, but ZIP scanning still runs.
            try { folders = Directory.GetDirectories(baseDir); }
            catch (Exception ex) { Logger.Warn("폴더 목록 읽기 실패: " + ex.Message); return; }
            Array.Sort(folders, StringComparer.OrdinalIgnoreCase);

            foreach (string folder in folders)
            {
                string info = Path.Combine(folder, FileOps.InfoFileName);
                if (!File.Exists(info)) continue;          // info.txt 가 없으면 등록 대상이 아님

                string[] lines;
                // ReadAllText still detects and strips a UTF-8 BOM, such as the one written at
                // registration. Carriage returns are removed so that CRLF and LF files split into
                // the same lines.
                try { lines = File.ReadAllText(info, new UTF8Encoding(false)).Replace("\r", "").Split('\n'); }
                catch (Exception ex) { Logger.Warn("info.txt 읽기 실패: " + info + " / " + ex.Message); continue; }
                // Folder entries need at least an address line and a driver line, so a one-line
                // info.txt leaves the folder out of the list.
                if (lines.Length < 2) continue;

                string ip = Trim(lines[0]), driver = Trim(lines[1]);
                // The tag line is optional, and any lines after the third are ignored.
                string tag = lines.Length >= 3 ? Trim(lines[2]) : "";
                items.Add(MakeItem(Path.GetFileName(folder), ip, driver, tag, SourceKind.Folder, folder));
            }
        }

        private static void ScanZips(string baseDir, List<LibraryItem> items)
        {
            string[] zips;
            try { zips = Directory.GetFiles(baseDir, "*.zip"); }
            catch (Exception ex) { Logger.Warn("ZIP 목록 읽기 실패: " + ex.Message); return; }
            Array.Sort(zips, StringComparer.OrdinalIgnoreCase);

            foreach (string zip in zips)
            {
                // On Windows, a three-letter extension in the search pattern also matches longer
                // extensions such as .zipx. This check keeps only names that really end in .zip.
                if (!zip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                string text;
                if (!TryReadZipInfo(zip, out text)) continue;   // 읽기 실패 시 목록에서 건너뜀

                // Unlike a folder, a ZIP whose info.txt has just one line is still listed, with
                // PrinterInstallService.UnknownDriver as its driver.
                string[] lines = Regex.Split(text, "\r?\n");
                string ip = lines.Length >= 1 ? Trim(lines[0]) : "0.0.0.0";
                string driver = lines.Length >= 2 ? Trim(lines[1]) : PrinterInstallService.UnknownDriver;
                string tag = lines.Length >= 3 ? Trim(lines[2]) : "";
                items.Add(MakeItem(Path.GetFileName(zip), ip, driver, tag, SourceKind.Zip, zip));
            }
        }

        /// <summary>
        /// Returns true with the whole text only when the archive has an entry named exactly
        /// info.txt at its root. A missing entry returns false without logging, while an unreadable
        /// or corrupt archive is logged and also returns false.
        /// </summary>
        internal static bool TryReadZipInfo(string zipPath, out string text)
        {
            text = null;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveEntry entry = archive.GetEntry(FileOps.InfoFileName);
                    if (entry == null) return false;
                    // The reader honours a BOM if one is present, so text written with or without
                    // one reads the same.
                    using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                        text = reader.ReadToEnd();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("ZIP 읽기 실패(건너뜀): " + zipPath + " / " + ex.Message);
                return false;
            }
        }

        private static LibraryItem MakeItem(string name, string ip, string driver, string tag, SourceKind kind, string path)
        {
            string note = "";
            // For example, the tag "수동 추가 추출됨" becomes Tag "수동 추가" with Note "추출됨". The match is
            // ordinal, and every occurrence of the marker is removed.
            if (tag.IndexOf(ExtractedMark, StringComparison.Ordinal) >= 0)
            {
                note = ExtractedMark;
                tag = Trim(tag.Replace(ExtractedMark, ""));
            }
            return new LibraryItem { Name = name, Address = ip, Driver = driver, Tag = tag, Note = note, Kind = kind, Path = path };
        }

        private static string Trim(string s)
        {
            // Only spaces and tabs are trimmed, and null becomes an empty string.
            return (s ?? "").Trim(' ', '\t');
        }
    }
}
