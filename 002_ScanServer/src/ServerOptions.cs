/*
 * Turns command-line arguments into server settings, starting from the field defaults and
 * overriding one as each recognized flag appears; unknown arguments are ignored and invalid values
 * leave the default in place. Afterwards the root becomes an absolute path, and an empty log
 * folder falls back to a logs folder beside the executable.
 */
using System;
using System.Globalization;
using System.IO;

namespace LormeLio
{
    // 실행 옵션. 콘솔로 띄울 때는 명령줄로 바로 준다:
    //   LormeLio.exe --root D:\Scan --port 21 --console
    internal sealed class ServerOptions
    {
        public string Root = @"C:\Scan";      // PC 의 로컬 경로(데이터 폴더)
        public int Port = 21;
        public int PassiveMin = 50000;        // 패시브(수동) 데이터 포트 범위
        public int PassiveMax = 50099;
        public string LogDir;                 // 비우면 실행 파일 옆 logs 폴더로 잡는다
        public bool Console;                  // --console 옵션으로 명시할 때 켜진다

        public static ServerOptions Parse(string[] args)
        {
            var o = new ServerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                // Flags match case-insensitively, while their values are kept as given.
                var a = args[i].ToLowerInvariant();
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (a)
                {
                    case "--root":
                        // A trailing flag with no value keeps the default.
                        if (next == null) break;
                        o.Root = next; i++; break;
                    case "--port":
                        int port;
                        if (next != null && int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out port)
                            && port > 0 && port < 65536) o.Port = port;
                        // The value is skipped even when rejected, so in --port abc the abc is
                        // never read as a flag.
                        i++; break;
                    case "--pasv":
                        if (next == null) break;
                        var parts = next.Split('-');
                        int a1, a2;
                        // For example 50000-50099 sets both bounds, while 50100-50000 fails a2 >=
                        // a1 and keeps the defaults.
                        if (parts.Length == 2 && int.TryParse(parts[0], out a1) && int.TryParse(parts[1], out a2)
                            && a1 > 0 && a2 >= a1 && a2 < 65536) { o.PassiveMin = a1; o.PassiveMax = a2; }
                        i++; break;
                    case "--log":
                        if (next == null) break;
                        o.LogDir = next; i++; break;
                    case "--console":
                        o.Console = true; break;
                }
            }
            // A relative root resolves against the current working directory.
            o.Root = Path.GetFullPath(o.Root);
            if (string.IsNullOrEmpty(o.LogDir))
                o.LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            return o;
        }
    }
}
