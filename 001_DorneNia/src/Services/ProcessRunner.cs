/*
 * Runs an external program hidden, with its standard output and error captured and decoded with
 * the console OEM code page unless another encoding is given. Run attaches line handlers that fill
 * two buffers from background reader threads, starts the process, closes its input and waits up to
 * a timeout, killing the process if the timeout passes. The buffers are read into a ProcessResult
 * only after waiting is over. RunAsync moves the same blocking call onto the thread pool, and
 * Quote builds one argument string to place inside the arguments text.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using DorneNia.Core;

namespace DorneNia.Services
{
    /// <summary>
    /// 외부 명령 실행 (reg / spoolsv / pnputil 등). 표준출력·오류를 캡처하고
    /// 타임아웃을 건다. UI 스레드를 막지 않도록 비동기 버전을 제공한다.
    /// </summary>
    internal static class ProcessRunner
    {
        /// <summary>시스템 OEM 코드페이지 (예: cp949). reg.exe / spoolsv.exe 한글 출력 디코딩용.</summary>
        public static Encoding OemEncoding
        {
            get
            {
                // The OEM code page of the current culture is what console tools such as reg.exe
                // write in. If that page can't be resolved as an Encoding, the catch falls back to
                // Encoding.Default rather than failing the run.
                try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
                catch { return Encoding.Default; }
            }
        }

        /// <summary>지정 명령을 실행하고 종료 코드와 출력을 반환 (UI 스레드 블로킹).</summary>
        public static ProcessResult Run(string fileName, string arguments,
                                        int timeoutMs = 60000, Encoding outputEncoding = null,
                                        Action<string> onOutputLine = null)
        {
            var result = new ProcessResult();
            // A null outputEncoding means OEM decoding, which is right for most console programs.
            var enc = outputEncoding ?? OemEncoding;
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments ?? "",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = enc,
                StandardErrorEncoding = enc,
            };

            var sbOut = new StringBuilder();
            var sbErr = new StringBuilder();
            try
            {
                using (var p = new Process { StartInfo = psi })
                {
                    // These handlers run on reader threads, which is why every access to the
                    // buffers is locked. A null Data marks the end of the stream, and any
                    // exception from the caller's callback is swallowed so it can't stop the
                    // reading.
                    p.OutputDataReceived += (s, e) =>
                    {
                        if (e.Data == null) return;
                        lock (sbOut) { sbOut.AppendLine(e.Data); }
                        if (onOutputLine != null)
                        {
                            try { onOutputLine(e.Data); } catch { }
                        }
                    };
                    p.ErrorDataReceived += (s, e) =>
                    {
                        if (e.Data != null) { lock (sbErr) { sbErr.AppendLine(e.Data); } }
                    };

                    // Both handlers must be attached before BeginOutputReadLine and
                    // BeginErrorReadLine are called.
                    p.Start();
                    result.Started = true;
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    try { p.StandardInput.Close(); } catch { }

                    if (p.WaitForExit(timeoutMs))
                    {
                        // 비동기 리드가 끝날 여유를 준 뒤 종료 코드 확보
                        p.WaitForExit();
                        result.ExitCode = p.ExitCode;
                    }
                    else
                    {
                        // On timeout ExitCode keeps its default and Output holds only the lines
                        // read before the kill.
                        result.TimedOut = true;
                        try { p.Kill(); } catch { }
                        try { p.WaitForExit(3000); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed start, such as a missing program, lands here with Started still false,
                // and the message is added to Error.
                Logger.Error("프로세스 실행 실패: " + fileName, ex);
                lock (sbErr) { sbErr.AppendLine(ex.Message); }
            }

            // AppendLine leaves a trailing newline, which TrimEnd removes, and an empty buffer
            // gives an empty string.
            lock (sbOut) { result.Output = sbOut.ToString().TrimEnd(); }
            lock (sbErr) { result.Error = sbErr.ToString().TrimEnd(); }
            return result;
        }

        /// <summary>비동기 실행 (UI 응답성 유지).</summary>
        public static Task<ProcessResult> RunAsync(string fileName, string arguments,
                                                   int timeoutMs = 60000,
                                                   Encoding outputEncoding = null)
        {
            // No line callback is passed, so callers of the async form get output only in the
            // final result.
            return Task.Run(() => Run(fileName, arguments, timeoutMs, outputEncoding));
        }

        /// <summary>명령줄 인자 따옴표 + 내부 백슬래시 이스케이프 (CommandLineToArgvW 규칙).</summary>
        public static string Quote(string s)
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            // Backslashes are counted rather than written at once, because how many to write
            // depends on the next character.
            foreach (char c in s)
            {
                if (c == '\\') { backslashes++; continue; }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled, plus one more to escape the quote:
                    // a\"b becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                    continue;
                }
                // Backslashes followed by any other character stay literal.
                if (backslashes > 0) { sb.Append('\\', backslashes); backslashes = 0; }
                sb.Append(c);
            }
            // Trailing backslashes are doubled because the closing quote follows: C:\dir\ becomes
            // "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
