using System;
using System.IO;
using System.Text;

namespace DorneNia.Core
{
    /// <summary>
    /// 파일 로그(텍스트). 설정 폴더의 logs\log_yyyyMMdd.txt 로 쌓는다.
    /// 기록은 절대 작업을 방해하지 않도록 모든 실패를 삼킨다(Fail-soft).
    /// 날짜별 파일에 용량 상한 분할을 쓴다.
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// The limit is 200 × 1024 = 204800 bytes. Size is checked before writing, so one file can
        /// end slightly over it.
        /// </summary>
        public const long MaxFileBytes = 200 * 1024;
        private static readonly object Gate = new object();

        public static void Info(string message) { Write("INFO ", message); }
        public static void Warn(string message) { Write("WARN ", message); }
        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", ex == null ? message : (message + Environment.NewLine + ex));
        }

        private static void Write(string level, string message)
        {
            try
            {
                // This lock serializes writers within this process only.
                lock (Gate)
                {
                    Directory.CreateDirectory(AppPaths.LogDir);
                    string file = CurrentFile();
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine;
                    File.AppendAllText(file, line, new UTF8Encoding(true));
                }
            }
            catch { /* 로그 실패로 본 작업을 막지 않는다 */ }
        }

        /// <summary>오늘자 파일이 용량 상한을 넘으면 _2, _3 … 으로 분할한다.</summary>
        private static string CurrentFile()
        {
            string stamp = "log_" + DateTime.Now.ToString("yyyyMMdd");
            string file = Path.Combine(AppPaths.LogDir, stamp + ".txt");
            // The order is log_yyyyMMdd.txt, then _2 up to _999. If all are full, _999 is returned
            // unchecked and keeps growing.
            for (int n = 2; n < 1000; n++)
            {
                var fi = new FileInfo(file);
                if (!fi.Exists || fi.Length < MaxFileBytes) return file;
                file = Path.Combine(AppPaths.LogDir, stamp + "_" + n + ".txt");
            }
            return file;
        }

        /// <summary>마지막 기록이 keepDays일보다 오래된 로그를 지운다.</summary>
        public static void PurgeOld(int keepDays)
        {
            try
            {
                if (!Directory.Exists(AppPaths.LogDir)) return;
                // Age is judged by last write time, not by the date in the name. keepDays 0
                // deletes every file not written this instant.
                var cutoff = DateTime.Now.AddDays(-keepDays);
                // *.log 파일과 log_*.txt 파일을 모두 정리한다.
                var files = new System.Collections.Generic.List<string>(Directory.GetFiles(AppPaths.LogDir, "*.log"));
                // Legacy logs moved in by AppPaths use the .log extension, so both patterns are
                // collected.
                files.AddRange(Directory.GetFiles(AppPaths.LogDir, "log_*.txt"));
                foreach (var f in files)
                {
                    // Each file has its own try, so a locked file does not stop the rest.
                    try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); }
                    catch { /* 삭제 실패해도 무시 */ }
                }
            }
            catch { }
        }
    }
}
