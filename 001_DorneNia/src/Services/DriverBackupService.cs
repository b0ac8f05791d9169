/*
 * Lists installed printers, labels each one's backup state in the library folder, and backs up a
 * printer's installed driver package as a ZIP. ScanAsync runs the printer query on a worker
 * thread. BuildEntries checks the sanitized printer name against the exclude keywords, then an
 * existing ZIP, then a folder. ExtractToZip gets the driver's INF path from PowerShell, then zips
 * the INF's folder through PackFolder together with an info text holding the address, driver and
 * previous tag. The new ZIP replaces the old one only after it is complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading.Tasks;
using DorneNia.Core;
using DorneNia.Models;
using DorneNia.Settings;

namespace DorneNia.Services
{
    internal sealed class InstalledPrinterInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Driver { get; set; }
    }

    internal sealed class ScanResult
    {
        /// <summary>
        /// Success starts true, so only a failed query has to set it.
        /// </summary>
        public ScanResult() { Printers = new List<InstalledPrinterInfo>(); Success = true; ErrorMessage = ""; }
        public List<InstalledPrinterInfo> Printers { get; private set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    internal sealed class BackupResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ZipPath { get; set; }
        public int SkippedFiles { get; set; }
    }

    /// <summary>설치된 프린터의 드라이버를 보관함(Device_Lib)에 ZIP 으로 백업한다.</summary>
    internal static class DriverBackupService
    {
        /// <summary>
        /// Task.Run keeps the printer query off the calling thread.
        /// </summary>
        public static Task<ScanResult> ScanAsync()
        {
            return Task.Run(() => InstalledPrinterService.Query());
        }

        /// <summary>프린터마다 보관 상태를 붙인다: 가상 프린터, 보관된 ZIP, 보관된 폴더, 대기.</summary>
        public static List<DriverEntry> BuildEntries(List<InstalledPrinterInfo> printers, string lib, AppSettings settings)
        {
            var list = new List<DriverEntry>();
            foreach (InstalledPrinterInfo p in printers)
            {
                // The path has no extension yet. A ZIP takes precedence over a folder of the same
                // name, and a keyword match takes precedence over both.
                string path = Path.Combine(lib, BackupBaseName(p.Name));
                BackupState state = IsVirtual(p.Name, settings) ? BackupState.Virtual
                                  : File.Exists(path + ".zip") ? BackupState.Zip
                                  : Directory.Exists(path) ? BackupState.Folder
                                  : BackupState.Waiting;
                list.Add(new DriverEntry(p.Name, p.Address, p.Driver, state));
            }
            return list;
        }

        /// <summary>백업 ZIP·폴더·CMD 파일 이름의 바탕 (프린터 이름에서 쓸 수 없는 문자를 뺀 것).</summary>
        public static string BackupBaseName(string printerName)
        {
            return FileOps.Sanitize(printerName);
        }

        /// <summary>PDF·팩스·OneNote·XPS 처럼 드라이버를 백업할 필요가 없는 가상 프린터인가.</summary>
        public static bool IsVirtual(string name, AppSettings settings)
        {
            // A null keyword list counts as empty and blank keywords are skipped. Matching is a
            // case-insensitive substring test, so a name like "Office PDF" matches "pdf".
            foreach (string k in settings.ExcludeKeywords ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(k) && (name ?? "").IndexOf(k.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// 설치된 드라이버의 패키지 폴더(드라이버 스토어의 INF 가 있는 폴더)를 ZIP 으로 묶고 info.txt 를 넣는다.
        /// 기존 ZIP 의 태그(부서/태그는 유지)는 이어 받는다. 읽을 수 없는 파일은 건너뛰고 센다.
        /// </summary>
        public static BackupResult ExtractToZip(string name, string address, string driver, string zipPath)
        {
            try
            {
                // The driver name is quoted for PowerShell and the call may take up to 60 seconds.
                ProcessResult ps = PowerShellRunner.Run("Get-PrinterDriver -Name " + PowerShellRunner.Quote(driver)
                                                        + " | ForEach-Object { Write-Output ('INF=' + $_.InfPath) }", 60000);
                string inf = null;
                foreach (string line in (ps.Output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    if (inf == null && line.StartsWith("INF=", StringComparison.Ordinal) && line.Length > 4) inf = line.Substring(4).Trim();
                if (inf == null || !File.Exists(inf))
                    return new BackupResult { Success = false, Message = "설치된 드라이버 [" + driver + "] 의 INF 파일을 찾지 못했습니다. " + ps.Error };

                // Line order is address, driver, tag, which is the order ExistingTag reads back as
                // line index 2.
                string info = (address ?? "") + "\r\n" + (driver ?? "") + "\r\n" + ExistingTag(zipPath);
                int skipped = PackFolder(Path.GetDirectoryName(inf), zipPath, info);
                Logger.Info("드라이버 백업 [" + name + "] → " + zipPath + (skipped > 0 ? " (읽지 못한 파일 " + skipped + "개 건너뜀)" : ""));
                return new BackupResult { Success = true, Message = "", ZipPath = zipPath, SkippedFiles = skipped };
            }
            catch (Exception ex)
            {
                Logger.Error("드라이버 백업 실패 [" + name + "]", ex);
                return new BackupResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>기존 ZIP 의 태그(추출됨 표시는 뺀다). 없으면 빈 문자열.</summary>
        internal static string ExistingTag(string zipPath)
        {
            string text;
            if (!File.Exists(zipPath) || !LibraryScanner.TryReadZipInfo(zipPath, out text)) return "";
            string[] lines = text.Replace("\r", "").Split('\n');
            // A file with fewer than three lines yields an empty tag. The extracted mark is
            // removed so it is not copied into the new info text.
            return lines.Length >= 3 ? lines[2].Replace(FileOps.ExtractedMark, "").Trim() : "";
        }

        /// <summary>폴더를 ZIP 으로 묶고 info.txt(추출됨 표시)를 넣는다. 다 만든 뒤에 기존 ZIP 을 바꾼다. 건너뛴 파일 수를 돌려준다.</summary>
        internal static int PackFolder(string folder, string zipPath, string info)
        {
            // Any leftover temp archive from an earlier run is deleted before a new one is
            // created.
            string tmp = zipPath + ".tmp";
            FileOps.SafeDeleteFile(tmp);
            int skipped = 0;
            using (ZipArchive zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    // The path is made relative with '/' separators. For example, folder C:\D and
                    // file C:\D\x64\a.dll give "x64/a.dll".
                    string rel = f.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                    // A root info file in the folder is skipped because UpdateZipInfo adds its
                    // own.
                    if (string.Equals(rel, FileOps.InfoFileName, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        using (FileStream src = File.OpenRead(f))
                        using (Stream dst = zip.CreateEntry(rel, CompressionLevel.Optimal).Open())
                            src.CopyTo(dst);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read is counted and logged, and packing goes on
                        // with the next file.
                        skipped++;
                        Logger.Warn("백업에서 건너뛴 파일: " + f + " / " + ex.Message);
                    }
                }
            }
            // The info text is added only after the archive has been closed.
            FileOps.UpdateZipInfo(tmp, info, true);
            // The old ZIP is removed only after the new one is complete, then the temp file takes
            // its name.
            FileOps.SafeDeleteFile(zipPath);
            File.Move(tmp, zipPath);
            return skipped;
        }
    }
}
