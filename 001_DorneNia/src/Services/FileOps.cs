using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using DorneNia.Core;

namespace DorneNia.Services
{
    /// <summary>보관함의 파일·폴더·ZIP 을 다루는 공용 작업. 지우기는 실패해도 예외를 내지 않는다.</summary>
    internal static class FileOps
    {
        public const string InfoFileName = "info.txt";
        public const string ExtractedMark = "추출됨";

        /// <summary>파일이나 폴더가 있는가.</summary>
        public static bool PathExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        public static void SafeDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch (Exception ex) { Logger.Warn("파일 삭제 실패: " + path + " / " + ex.Message); }
        }

        /// <summary>폴더를 통째로 지운다. 읽기 전용 파일도 지운다.</summary>
        public static void SafeDeleteDir(string path)
        {
            try
            {
                if (!Directory.Exists(path)) return;
                foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                Directory.Delete(path, true);
            }
            catch (Exception ex) { Logger.Warn("폴더 삭제 실패: " + path + " / " + ex.Message); }
        }

        public static bool ZipHasInfo(string zipPath)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                return zip.GetEntry(InfoFileName) != null;
        }

        /// <summary>
        /// ZIP 안의 info.txt 를 쓰거나 바꾼다. extracted 이면 셋째 줄(태그)에 추출됨 표시를 붙인다
        /// (설치된 PC 에서 뽑아 낸 드라이버라는 표시, 목록에 메모로 보인다).
        /// </summary>
        public static void UpdateZipInfo(string zipPath, string infoText, bool extracted)
        {
            string text = extracted ? WithExtractedMark(infoText) : infoText;
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Update))
            {
                ZipArchiveEntry old;
                while ((old = zip.GetEntry(InfoFileName)) != null) old.Delete();
                using (var w = new StreamWriter(zip.CreateEntry(InfoFileName).Open(), new UTF8Encoding(true)))
                    w.Write(text);
            }
        }

        /// <summary>info.txt 의 셋째 줄(태그)에 추출됨 표시가 없으면 붙인다.</summary>
        internal static string WithExtractedMark(string infoText)
        {
            string[] lines = (infoText ?? "").Replace("\r", "").Split('\n');
            if (lines.Length < 3) Array.Resize(ref lines, 3);
            string tag = (lines[2] ?? "").Trim();
            if (tag.IndexOf(ExtractedMark, StringComparison.Ordinal) < 0)
                lines[2] = (tag + " " + ExtractedMark).Trim();
            return string.Join("\r\n", lines);
        }

        /// <summary>폴더 내용을 하위 폴더까지 복사한다 (같은 이름은 덮어쓴다).</summary>
        public static void CopyDirectory(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (string f in Directory.GetFiles(src))
            {
                string target = Path.Combine(dest, Path.GetFileName(f));
                File.Copy(f, target, true);
                File.SetAttributes(target, FileAttributes.Normal);
            }
            foreach (string d in Directory.GetDirectories(src))
                CopyDirectory(d, Path.Combine(dest, Path.GetFileName(d)));
        }

        public static void WriteTextUtf8Bom(string path, string text)
        {
            File.WriteAllText(path, text ?? "", new UTF8Encoding(true));
        }

        /// <summary>파일·폴더 이름으로 쓸 수 없는 문자를 '_' 로 바꾼다. 끝의 점·공백은 뗀다.</summary>
        public static string Sanitize(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in (name ?? "").Trim())
                sb.Append(c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c);
            string s = sb.ToString().TrimEnd('.', ' ');
            return s.Length == 0 ? "_" : s;
        }
    }
}
