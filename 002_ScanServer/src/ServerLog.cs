using System;
using System.IO;
using System.Text;

namespace LormeLio
{
    // 서비스는 어디서나 실행되므로 로그는 파일로 남긴다(날짜별 1개, 30일 보관).
    // 콘솔 실행일 때는 같은 내용을 화면에도 찍는다. 로그가 실패해도 서버는 계속 돈다.
    internal static class ServerLog
    {
        public static bool Echo;   // 콘솔로 띄웠을 때만 화면에도 찍는다

        private static string _dir;
        private static readonly object Gate = new object();

        public static void Init(string dir)
        {
            _dir = dir;
            try
            {
                Directory.CreateDirectory(dir);
                // Each old file is deleted on its own, so one locked file does not stop the
                // others.
                foreach (var f in Directory.GetFiles(dir, "*.log"))
                    try { if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-30)) File.Delete(f); }
                    catch { /* 무시 */ }
            }
            catch { /* 무시 */ }
        }

        public static void Write(string message)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
            if (Echo) { try { Console.WriteLine(line); } catch { } }
            // Before Init is called, only the console echo happens.
            if (_dir == null) return;
            try
            {
                // The lock keeps appends from concurrent threads from interleaving in the same
                // file.
                lock (Gate)
                {
                    // The file name comes from the local date, so the log rolls over at midnight.
                    // The UTF-8 BOM is written only when the file is new.
                    File.AppendAllText(Path.Combine(_dir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                                       line + Environment.NewLine, new UTF8Encoding(true));
                }
            }
            catch { /* 로그 실패로 서버가 죽지 않게 한다 */ }
        }
    }
}
