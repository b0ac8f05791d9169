using System;
using System.Diagnostics;
using System.Windows;

namespace DorneNia.Ui
{
    /// <summary>
    /// 외부 주소 열기의 **단일 담당 클래스**.
    ///
    /// <para>http/https 주소만 허용한다. 1차로 <c>explorer.exe "&lt;url&gt;"</c> 로 열고, 실패하면 주소를 그대로
    /// 셸 실행으로 한 번 더 시도한다. 최종 실패는 사용자가 보는 오류창으로 알린다.</para>
    /// </summary>
    internal static class Links
    {
        /// <summary>공식 홈페이지를 연다.</summary>
        public static void OpenHomepage(Window owner)
        {
            Open("https://dornenia-home.example/", owner);
        }

        /// <summary>주소를 기본 브라우저로 연다. 실패·비허용 주소는 사용자가 보는 오류창으로 알린다.</summary>
        public static void Open(string url, Window owner)
        {
            // Only http and https prefixes pass, compared case-insensitively. Null, blank or any
            // other scheme shows the error dialog and starts no process.
            if (string.IsNullOrWhiteSpace(url) || !(url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                Dialogs.Error("열 수 없는 주소",
                    "http:// 또는 https:// 로 시작하는 주소만 열 수 있습니다.\n" + url,
                    owner);
                return;
            }

            // 1) 가장 먼저: explorer.exe 에 인용 인수로 넘긴다. 주소 안의 따옴표는 인코딩해 인수를 벗어나지 않게 한다.
            //    실패는 로그만 남기고 아래 2) 로 넘어간다.
            try
            {
                var psi = new ProcessStartInfo("explorer.exe", "\"" + url.Replace("\"", "%22") + "\"") { UseShellExecute = true };
                Process.Start(psi);
                // A successful start returns at once, so step 2 runs only when launching explorer
                // throws.
                return;
            }
            catch (Exception ex)
            {
                Core.Logger.Warn("explorer 로 링크 열기 실패, 바로 엽니다: " + url + " / " + ex.Message);
            }

            // 2) 주소를 그대로 셸 실행 — 1)이 실패한 환경에서도 열리도록.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // This is the last attempt. The failure is logged and shown to the user, and it is
                // never rethrown to the caller.
                Core.Logger.Warn("링크 열기 실패: " + url + " / " + ex.Message);
                Dialogs.Error("링크 열기 실패",
                    "기본 브라우저로 열지 못했습니다.\n\n" + url + "\n\n" + ex.Message, owner);
            }
        }
    }
}
