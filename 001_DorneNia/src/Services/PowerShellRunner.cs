/*
 * Runs PowerShell script text in a child process and normalizes what comes back. Run puts Prelude
 * in front of every script so that output arrives as BOM-less UTF-8. It passes the script on the
 * command line through QuoteArg when short enough, and through a temporary .ps1 file otherwise.
 * Afterwards it trims the output and turns CLIXML error text into plain messages with CleanError.
 * Quote builds single-quoted literals for values placed inside generated scripts, as
 * PackageScriptBuilder uses it.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DorneNia.Core;

namespace DorneNia.Services
{
    internal static class PowerShellRunner
    {
        /// <summary>사용 가능한 PowerShell 실행 파일.</summary>
        private static readonly string PsExe = ResolvePsExe();

        /// <summary>
        /// Prefers Windows PowerShell under the system folder. The path is computed once, when the
        /// class is first used, and any failure falls back to the bare name.
        /// </summary>
        private static string ResolvePsExe()
        {
            try
            {
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                                     "WindowsPowerShell", "v1.0", "powershell.exe");
                if (System.IO.File.Exists(path)) return path;
            }
            catch { }
            return "powershell.exe";    // PATH 에서 찾음.
        }

        /// <summary>
        /// Sets both console and pipeline output to UTF-8 without a BOM, matching the Utf8NoBom
        /// decoder given to ProcessRunner, so Korean and other non-ASCII text comes back intact.
        /// </summary>
        private const string Prelude = "$ErrorActionPreference='Continue'; $ProgressPreference='SilentlyContinue'; "
                                     + "try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false) } catch {}; "
                                     + "$OutputEncoding = New-Object System.Text.UTF8Encoding($false); ";

        /// <summary>
        /// RemoteSigned lets the temporary local .ps1 run, and -NonInteractive stops the script
        /// from waiting on prompts.
        /// </summary>
        private const string CommonArgs = "-NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -OutputFormat Text";

        private const int MaxCommandLength = 28000;   // CreateProcess 의 명령줄 한도(32,767)에 비해 넉넉하게 잡은 기준

        /// <summary>
        /// 짧은 PowerShell 호출을 백그라운드 스레드에서 실행한다.
        /// </summary>
        public static Task<ProcessResult> RunAsync(string script, int timeoutMs = 60000)
        {
            // Runs Run on the thread pool without an output-line callback.
            return Task.Run(() => Run(script, timeoutMs));
        }

        public static ProcessResult Run(string script, int timeoutMs = 60000, Action<string> onOutputLine = null)
        {
            string full = Prelude + script;
            // 스크립트를 명령줄에 직접 넘긴다.
            // 명령줄이 기준보다 길면 임시 스크립트 파일로 돌린다.
            string commandLine = QuoteArg(full);
            ProcessResult r;
            // The length is measured after QuoteArg, because escaping adds backslashes to quotes
            // and can push a script near the limit over it.
            if (commandLine.Length <= MaxCommandLength)
            {
                r = ProcessRunner.Run(PsExe,
                    CommonArgs + " -Command " + commandLine,
                    timeoutMs, Utf8NoBom, onOutputLine);
            }
            else
            {
                // The finally below deletes the temp file whether the run succeeds, throws or
                // times out. Deletion errors are ignored.
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DorneNia");
                string tempPath = System.IO.Path.Combine(dir, "ps_" + Guid.NewGuid().ToString("N") + ".ps1");
                try
                {
                    System.IO.Directory.CreateDirectory(dir);
                    // Written with a BOM so that Windows PowerShell reads non-ASCII characters as
                    // UTF-8 rather than in the system code page.
                    System.IO.File.WriteAllText(tempPath, full, new System.Text.UTF8Encoding(true));
                    r = ProcessRunner.Run(PsExe,
                        CommonArgs + " -File "
                        + ProcessRunner.Quote(tempPath), timeoutMs, Utf8NoBom, onOutputLine);
                }
                finally { try { System.IO.File.Delete(tempPath); } catch { } }
            }
            // Strips a leading BOM and surrounding spaces and line breaks, so callers can compare
            // the output directly.
            r.Output = (r.Output ?? "").Trim('\uFEFF', ' ', '\r', '\n');
            r.Error = CleanError(r.Error);
            return r;
        }

        /// <summary>
        /// 값을 PowerShell 작은따옴표 문자열 리터럴로 만든다.
        /// </summary>
        public static string Quote(string value)
        {
            // null gives the empty literal ''. For example, O'Neil becomes 'O''Neil'.
            if (value == null) return "''";
            var sb = new System.Text.StringBuilder("'");
            foreach (char c in value)
            {
                // PowerShell also treats these typographic single quotes as quote characters, so
                // each is doubled as well, keeping its own form.
                if (c == '\'' || c == '’' || c == '‘' || c == '‚' || c == '‛') sb.Append(c);   // 작은따옴표는 두 개로 이스케이프
                sb.Append(c);
            }
            sb.Append('\'');
            return sb.ToString();
        }

        // .NET(CommandLineToArgvW) 인자 규칙 — 묶을 때는 이 규칙대로만 이스케이프해야 powershell.exe 가 원본 줄을 돌려받는다.
        internal static string QuoteArg(string s)
        {
            // Backslashes are counted and written only once the next character is known. For
            // example, a\"b becomes "a\\\"b": one backslash before a quote becomes three, then the
            // escaped quote. C:\dir\ becomes "C:\dir\\" so the final backslash cannot escape the
            // closing quote.
            var sb = new System.Text.StringBuilder("\"");
            int pending = 0;
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '\\') { pending++; continue; }
                if (c == '"') sb.Append('\\', pending * 2 + 1).Append('"');
                else sb.Append('\\', pending).Append(c);
                pending = 0;
            }
            sb.Append('\\', pending * 2).Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// The decoder passed to ProcessRunner on both paths, matching the output encoding set in
        /// Prelude.
        /// </summary>
        private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

        /// <summary>CLIXML 형식의 오류 출력에서 Error 문자열만 남긴다.</summary>
        private static string CleanError(string err)
        {
            // Null or empty gives "". Error text without the CLIXML header is only trimmed.
            if (string.IsNullOrEmpty(err)) return "";
            if (err.IndexOf("#< CLIXML", StringComparison.Ordinal) < 0) return err.Trim();

            var sb = new System.Text.StringBuilder();
            // Each lazy match takes one Error-stream string, and Singleline lets a match span
            // lines. Entities are decoded, the CR LF escape becomes a newline, and a lone CR
            // escape is dropped.
            foreach (Match m in Regex.Matches(err, "<S S=\"Error\">(.*?)</S>", RegexOptions.Singleline))
            {
                string text = System.Net.WebUtility.HtmlDecode(m.Groups[1].Value)
                    .Replace("_x000D__x000A_", Environment.NewLine)
                    .Replace("_x000D_", "").Replace("_x000A_", Environment.NewLine);
                sb.Append(text);
            }
            string result = sb.ToString().Trim();
            // If the CLIXML held no Error strings, the raw text is returned trimmed, so the
            // message is never lost.
            return result.Length > 0 ? result : err.Trim();
        }
    }
}
