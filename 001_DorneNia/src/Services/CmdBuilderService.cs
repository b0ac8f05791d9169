/*
 * Packs one or more printer sources into a single .cmd installer that needs no other files.
 * BuildCore rejects sources with no address or driver, with characters code page 949 cannot
 * encode, or with a name already used. It then loads or zips each driver and stores each distinct
 * driver only once, keyed by a hash of its unpacked files. The file is written to a .tmp path and
 * then moved onto the target. When run, the batch launcher gets admin rights, PowerShell rereads
 * the file and runs the joined ::PS lines, and that script rebuilds driver bytes from the ::Z
 * lines by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DorneNia.Core;
using DorneNia.Settings;

namespace DorneNia.Services
{
    /// <summary>
    /// Outcome of one build. Each Failures entry is the printer name, a newline, then the reason,
    /// and Build depends on that layout.
    /// </summary>
    internal sealed class CmdBuildResult
    {
        /// <summary>
        /// Message starts empty, not null, because Build uses string.IsNullOrEmpty to decide
        /// whether to fill it from the single failure.
        /// </summary>
        public CmdBuildResult()
        {
            Failures = new List<string>();
            Message = "";
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public string CmdPath { get; set; }
        public int Included { get; set; }
        public int DriverCount { get; set; }
        public long SizeBytes { get; set; }
        public List<string> Failures { get; private set; }

        public static CmdBuildResult Fail(string message)
        {
            return new CmdBuildResult { Success = false, Message = message };
        }
    }

    // 더블클릭 한 번으로 설치하는 CMD 파일을 만듭니다.
    //
    //   - 설치 스크립트는 ::PS 줄에, 드라이버 ZIP 은 Base64 로 ::Z 줄에 넣어
    //     CMD 파일 하나만 나누어 줘도 설치가 가능합니다.
    //   - CMD 는 관리자 권한을 확인한 뒤 PowerShell 로 자기 자신을 CP949 로 읽어
    //     ::PS 줄을 모아 실행합니다.
    internal static class CmdBuilderService
    {
        // ::Z 한 줄에 실을 Base64 글자 수.
        private const int B64LineLength = 120;

        /// <summary>
        /// PowerShell block placed before the install script. It gathers, in file order, every line
        /// of $L (the lines Bootstrap read) that starts with ::Z, the id and a space, then decodes
        /// them. The leading comma returns the array as one object instead of a stream of bytes.
        /// Because a space follows the id, the prefix '::Z1 ' never matches a '::Z12 ' line.
        /// </summary>
        internal const string CmdDriverReader =
            "$GetDriverZip = {\n" +
            "  param($id)\n" +
            "  $p = '::Z' + $id + ' '\n" +
            "  $b = New-Object System.Text.StringBuilder\n" +
            "  foreach ($x in $L) { if ($x.StartsWith($p)) { [void]$b.Append($x.Substring($p.Length)) } }\n" +
            "  if ($b.Length -eq 0) { throw '드라이버 데이터가 없습니다. 파일이 손상되었을 수 있습니다.' }\n" +
            "  ,[Convert]::FromBase64String($b.ToString())\n" +
            "}\n";
        /// <summary>
        /// Reads the whole file through SELF in code page 949 and keeps the text after '::PS '
        /// (five characters). A bare '::PS' becomes an empty line, and the result is joined with LF
        /// and run as one script block, so $L stays visible to CmdDriverReader.
        /// </summary>
        internal const string Bootstrap =
            "powershell -NoProfile -ExecutionPolicy Bypass -Command \"$L=[IO.File]::ReadAllLines($env:SELF,[Text.Encoding]::GetEncoding(949));$c=foreach($x in $L){if($x.StartsWith('::PS ')){$x.Substring(5)}elseif($x -eq '::PS'){''}};& ([scriptblock]::Create(($c -join [char]10)))\"";

        /// <summary>
        /// The same strict encoding checks names in EncodingProblem and writes the file in
        /// WriteCmd, so anything that passes the check can be written.
        /// </summary>
        private static Encoding Cp949Strict()
        {
            // 이름에 만들 수 없는 문자가 있을 때는 물음표로 바꾸지 않고 오류를 냅니다.
            return Encoding.GetEncoding(949,
                System.Text.EncoderFallback.ExceptionFallback,
                System.Text.DecoderFallback.ExceptionFallback);
        }

        // ── 파일 이름

        public static string CmdFileName(string printerName)
            => DriverBackupService.BackupBaseName(printerName) + "_설치.cmd";

        /// <summary>
        /// Uses the accepted item count and a timestamp to the minute. Two batches with the same
        /// count built in the same minute get the same name, and BuildCore replaces the earlier
        /// file.
        /// </summary>
        public static string BatchFileName(int count, DateTime when)
            => "일괄설치_" + count + "대_" + when.ToString("yyyyMMdd_HHmm") + ".cmd";

        /// <summary>
        /// A blank or whitespace setting falls back to the default folder name. The folder always
        /// sits under AppPaths.DeviceLibDir and is created by BuildCore.
        /// </summary>
        public static string OutputDir(AppSettings settings)
        {
            string f = string.IsNullOrWhiteSpace(settings.OutputFolderName)
                ? "[단독설치]" : FileOps.Sanitize(settings.OutputFolderName);
            return Path.Combine(AppPaths.DeviceLibDir, f);
        }

        // ── 만들 수 있는지 판단

        // IP 주소나 드라이버 모델 정보가 없는 항목은 만들 수 없습니다.
        internal static string MissingReason(string ip, string driver)
        {
            // Returns the first reason found, or null when the entry can be built. An address
            // counts as missing when it is empty after trimming or is 0.0.0.0.
            string addr = (ip ?? "").Trim();
            if (addr == "" || addr == "0.0.0.0")
                return "IP 주소가 없습니다. (프린터 정보 수정에서 입력)";

            string drv = (driver ?? "").Trim();
            // The install service's unknown-driver placeholder counts as missing, the same as an
            // empty value.
            if (drv == "" || drv == PrinterInstallService.UnknownDriver)
                return "드라이버 모델 정보가 없습니다. (프린터 정보 수정에서 입력)";
            return null;
        }

        // 만들면 오류가 나는 값은 앞에서 막아 손상된 파일이 생기지 않게 합니다.
        // 이름·드라이버·주소에 이모지처럼 CP949 로 쓸 수 없는 문자가 있으면 제외합니다.
        internal static string EncodingProblem(string name, string driver, string ip)
        {
            // All three values are checked in one encode call, and null parts join as empty text.
            // Only encoding failures are turned into a message.
            try { Cp949Strict().GetBytes(name + driver + ip); return null; }
            catch (EncoderFallbackException)
            { return "이름에 CMD 파일에 쓸 수 없는 문자(이모지 등)가 있습니다. 프린터 정보 수정에서 이름을 바꿔 주세요."; }
        }

        // ── 만들기

        public static CmdBuildResult Build(PackageSource source, AppSettings settings)
        {
            // A single printer uses its own file name. Non-batch packages are built with no
            // install confirmation.
            CmdBuildResult r = BuildCore(new List<PackageSource> { source }, settings,
                fileName: CmdFileName(source.Name), batch: false);

            // 한 대만 만들 때는 왜 안 되는지 말해 줘야 하므로 건너뛴 사유를 메시지로 씁니다.
            if (!r.Success && r.Failures.Count == 1 && string.IsNullOrEmpty(r.Message))
            {
                // Turns a failure such as name + newline + reason into just the trimmed reason. An
                // entry with no newline is used whole.
                string f = r.Failures[0];
                int idx = f.IndexOf("\n", StringComparison.Ordinal);
                r.Message = idx >= 0 ? f.Substring(idx + 1).Trim() : f;
            }
            return r;
        }

        // 여러 대를 하나의 CMD 로 만듭니다. 일괄 설치 파일은 설치 전에 확인을 받습니다.
        public static CmdBuildResult BuildBatch(List<PackageSource> sources, AppSettings settings)
            => BuildCore(sources, settings, fileName: null, batch: true);

        /// <summary>
        /// Builds as many sources as it can. Success with a non-empty Failures list means some
        /// printers were left out of the file.
        /// </summary>
        private static CmdBuildResult BuildCore(List<PackageSource> sources, AppSettings settings,
                                                string fileName, bool batch)
        {
            CmdBuildResult r = new CmdBuildResult();

            InstallPackage package = new InstallPackage
            {
                ConfirmBeforeInstall = batch,
                ForceSimplex = settings.ForceSimplex
            };

            // 같은 드라이버(내용이 같은 ZIP)는 한 벌만 넣습니다.
            // 키는 ZIP 의 바이트가 아니라 압축을 푼 파일들의 SHA-256 입니다.
            Dictionary<string, int> driverIds = new Dictionary<string, int>(StringComparer.Ordinal);
            // The comparison ignores case, so "Office" and "office" collide and the first accepted
            // one wins.
            HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (PackageSource s in sources)
                {
                    // The checks run in order and the first reason wins. A name is recorded only
                    // once its source is fully accepted, so a rejected earlier source never blocks
                    // a later one with the same name.
                    string skip = MissingReason(s.Address, s.Driver)
                                  ?? EncodingProblem(s.Name, s.Driver, s.Address)
                                  ?? (usedNames.Contains(s.Name) ? "같은 이름의 프린터가 이미 포함되어 있어 제외했습니다." : null);
                    if (skip != null)
                    {
                        r.Failures.Add(s.Name + "\n" + skip);
                        continue;
                    }

                    byte[] zip;
                    // A driver that cannot be read skips only that printer instead of stopping the
                    // whole build.
                    string loadError = LoadZip(s, out zip);
                    if (loadError != null)
                    {
                        r.Failures.Add(s.Name + "\n" + loadError);
                        continue;
                    }

                    string key = DriverKey(zip);
                    int id;
                    // Ids are 1, 2, 3… in order of first appearance. With sources A, B and C where
                    // A and C have the same driver contents, the ids are A=1, B=2, C=1, and two
                    // drivers are embedded.
                    if (!driverIds.TryGetValue(key, out id))
                    {
                        id = package.Drivers.Count + 1;
                        driverIds[key] = id;
                        package.Drivers.Add(new PackageDriver { Id = id, ZipBytes = zip });
                    }

                    usedNames.Add(s.Name);
                    package.Items.Add(new PackageItem
                    {
                        Name = s.Name,
                        Address = s.Address.Trim(),
                        Driver = s.Driver.Trim(),
                        DriverId = id
                    });
                }

                // Message stays empty here. Build fills it for a single printer, while batch
                // callers must read Failures.
                if (package.Items.Count == 0)
                {
                    r.Success = false;
                    return r;
                }

                string outDir = OutputDir(settings);
                Directory.CreateDirectory(outDir);
                // A batch file name counts only the accepted items, not every source passed in.
                string outPath = Path.Combine(outDir, fileName ?? BatchFileName(package.Items.Count, DateTime.Now));

                // The new file is written to a temp path first, so a failed write leaves any
                // existing installer in place.
                string tmp = outPath + ".tmp";
                string script = PackageScriptBuilder.Build(package);
                WriteCmd(tmp, script, package);

                if (File.Exists(outPath))
                {
                    // Attributes are reset first because File.Delete throws on a read-only file.
                    File.SetAttributes(outPath, FileAttributes.Normal);
                    File.Delete(outPath);
                }
                File.Move(tmp, outPath);

                r.Success = true;
                r.CmdPath = outPath;
                r.Included = package.Items.Count;
                r.DriverCount = package.Drivers.Count;
                r.SizeBytes = new FileInfo(outPath).Length;
                Logger.Info("설치 CMD 생성 → " + outPath + " (프린터 " + r.Included + "대, 드라이버 " + r.DriverCount
                            + "종, " + (r.SizeBytes / 1024) + " KB, 제외 " + r.Failures.Count + "대)");
                return r;
            }
            catch (Exception ex)
            {
                // Failures collected before the exception stay in the result.
                Logger.Error("설치 CMD 생성 실패", ex);
                r.Success = false;
                r.Message = ex.Message;
                return r;
            }
        }

        /// <summary>
        /// Returns null with the ZIP bytes set, or an error message with the bytes left null. A
        /// folder is zipped to a uniquely named temp file without its base folder name. The finally
        /// block deletes that temp file on every path, including the early returns.
        /// </summary>
        private static string LoadZip(PackageSource s, out byte[] bytes)
        {
            bytes = null;
            string tempZip = null;
            try
            {
                string zipPath;
                if (s.SourceIsZip)
                {
                    if (!File.Exists(s.Source)) return "드라이버 ZIP 파일을 찾을 수 없습니다.";
                    zipPath = s.Source;
                }
                else
                {
                    if (!Directory.Exists(s.Source)) return "드라이버 폴더를 찾을 수 없습니다.";
                    tempZip = Path.Combine(Path.GetTempPath(), "SmartPrint_Cmd_" + Guid.NewGuid().ToString("N") + ".zip");
                    ZipFile.CreateFromDirectory(s.Source, tempZip, CompressionLevel.Optimal, false);
                    zipPath = tempZip;
                }

                // A ZIP with no INF cannot install, so it is rejected before its bytes are read.
                if (!ZipHasInf(zipPath))
                    return "드라이버 ZIP 안에 .inf 파일이 없습니다. 설치할 수 없는 드라이버입니다.";

                bytes = File.ReadAllBytes(zipPath);
                return null;
            }
            catch (Exception ex)
            {
                return "드라이버 파일을 읽지 못했습니다. " + ex.Message;
            }
            finally
            {
                if (tempZip != null) FileOps.SafeDeleteFile(tempZip);
            }
        }

        /// <summary>
        /// Any entry in any subfolder counts, and the extension check ignores case.
        /// </summary>
        internal static bool ZipHasInf(string zipPath)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                    if (e.FullName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // 압축 결과의 바이트는 매번 같지 않을 수 있으므로, 폴더 항목과 info.txt 를 뺀
        // 파일들을 이름 순으로 정렬해 이름·크기·내용으로 키를 만듭니다.
        internal static string DriverKey(byte[] zipBytes)
        {
            // Folder entries (names ending in '/') and the info file at the root are left out of
            // the key. Two ZIPs that differ only in their info text therefore share one embedded
            // driver.
            using (MemoryStream ms = new MemoryStream(zipBytes, false))
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read))
            using (SHA256 sha = SHA256.Create())
            {
                List<ZipArchiveEntry> files = new List<ZipArchiveEntry>();
                foreach (ZipArchiveEntry e in zip.Entries)
                    if (!e.FullName.EndsWith("/", StringComparison.Ordinal)
                        && !string.Equals(e.FullName, FileOps.InfoFileName, StringComparison.OrdinalIgnoreCase))
                        files.Add(e);
                // Sorting by lowercased name makes the key independent of the entry order inside
                // the ZIP.
                files.Sort(delegate(ZipArchiveEntry a, ZipArchiveEntry b)
                {
                    return string.CompareOrdinal(a.FullName.ToLowerInvariant(), b.FullName.ToLowerInvariant());
                });

                byte[] buffer = new byte[81920];
                foreach (ZipArchiveEntry e in files)
                {
                    // Each file contributes its lowercased name, its uncompressed length, then its
                    // content, with '|' separators. Renaming a file or moving bytes between files
                    // changes the key.
                    byte[] name = Encoding.UTF8.GetBytes(e.FullName.ToLowerInvariant() + "|" + e.Length + "|");
                    sha.TransformBlock(name, 0, name.Length, null, 0);
                    using (Stream s = e.Open())
                    {
                        int n;
                        while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                            sha.TransformBlock(buffer, 0, n, null, 0);
                    }
                }
                // The hash is only available after the empty final block. Its Base64 form is used
                // as the dictionary key.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Convert.ToBase64String(sha.Hash);
            }
        }

        // ── 파일에 쓰기

        // 관리자 권한을 확인해(아니면 관리자로 다시 실행) ::PS 줄을 실행하고 그 결과 코드로 끝내는 부분.
        // PC 세팅 백업의 복원 CMD 도 같은 방식으로 쓴다.
        internal static void WriteLauncher(TextWriter w, string title)
        {
            // 이미 관리자로 다시 실행된 경우에는 아무 요청 없이 바로 진행합니다.
            w.Write("set \"SELF=%~f0\"\r\n");
            // net session fails without admin rights. The non-admin copy then starts itself
            // elevated and exits, and the elevated copy runs from the top again.
            w.Write("net session >nul 2>&1\r\n");
            w.Write("if errorlevel 1 (\r\n");
            w.Write("    echo  관리자 권한으로 다시 실행합니다...\r\n");
            // SELF holds the full path from %~f0, so the elevated copy opens the same file.
            w.Write("    powershell -NoProfile -Command \"Start-Process -FilePath $env:SELF -Verb RunAs\"\r\n");
            w.Write("    exit /b\r\n");
            w.Write(")\r\n");
            w.Write("\r\n");
            w.Write("title " + title + "\r\n");

            // Runs only in the elevated copy and executes the embedded script.
            w.Write(Bootstrap + "\r\n");
            // The PowerShell exit code is saved right away, so the final exit returns it after the
            // pause.
            w.Write("set \"RC=%errorlevel%\"\r\n");
            w.Write("echo.\r\n");

            w.Write("pause\r\n");
            w.Write("exit /b %RC%\r\n");
            // cmd never reaches the ::PS and ::Z lines that follow, because exit /b comes first
            // and those lines begin with ::.
            w.Write("\r\n");
        }

        // 스크립트를 한 줄씩 ::PS 뒤에 씁니다 (빈 줄은 ::PS 만).
        internal static void WriteScriptLines(TextWriter w, string script)
        {
            // CRLF is normalized to LF before splitting, and an empty line becomes a bare ::PS.
            // For example, "a\r\n\r\nb" is written as ::PS a, ::PS and ::PS b.
            foreach (string line in script.Replace("\r\n", "\n").Split('\n'))
                w.Write(line.Length == 0 ? "::PS\r\n" : "::PS " + line + "\r\n");
        }

        private static void WriteCmd(string path, string script, InstallPackage package)
        {
            // The strict encoding makes any unencodable character in the script throw. BuildCore
            // catches that as a build failure.
            using (StreamWriter w = new StreamWriter(path, false, Cp949Strict()))
            {
                w.NewLine = "\r\n";
                w.Write("@echo off\r\n");
                // 한글 메시지가 깨지지 않도록 코드 페이지를 949로 맞춥니다.
                w.Write("chcp 949 >nul\r\n");
                w.Write("setlocal\r\n");
                // The header text depends on the item count, not on the batch flag.
                if (package.Items.Count > 1)
                    w.Write(":: PA-Kit - 일괄 설치 파일 (" + package.Items.Count + "대)\r\n");
                else
                    w.Write(":: PA-Kit - 단독 설치 파일\r\n");
                w.Write(":: 더블클릭해서 실행하면 관리자 권한을 요청한 뒤 프린터를 설치합니다.\r\n");
                w.Write(":: 아래쪽 ::PS 줄은 설치 스크립트, ::Z 줄은 드라이버 압축 파일입니다.\r\n");
                w.Write("\r\n");

                WriteLauncher(w, "프린터 설치");

                // ── 설치 스크립트: 한 줄씩 ::PS 뒤에 씁니다.
                WriteScriptLines(w, CmdDriverReader + script);

                // ── 드라이버 ZIP: Base64 로 바꿔 ::Z 줄에 120글자씩 나누어 씁니다.
                foreach (PackageDriver d in package.Drivers)
                {
                    // Driver ids are written in the same "::Z" + id + space form that
                    // CmdDriverReader searches for.
                    string prefix = "::Z" + d.Id + " ";
                    string b64 = Convert.ToBase64String(d.ZipBytes);
                    // Splits the text into 120-character pieces, so 300 characters become lines of
                    // 120, 120 and 60. CmdDriverReader joins them back in file order.
                    for (int i = 0; i < b64.Length; i += B64LineLength)
                    {
                        w.Write(prefix);
                        w.Write(b64.Substring(i, Math.Min(B64LineLength, b64.Length - i)));
                        w.Write("\r\n");
                    }
                }
            }
        }
    }
}
