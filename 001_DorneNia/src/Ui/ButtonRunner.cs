using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace DorneNia.Ui
{
    /// <summary>
    /// 길이 있는 버튼 작업의 공용 실행 헬퍼 — 비동기 핸들러 표준 골격.
    /// </summary>
    internal static class ButtonRunner
    {
        /// <summary>
        /// 버튼을 잠그고 "진행 중" 표시 → 작업이 끝나면 "완료"/"오류" 를 1.8 초 보여 준 뒤 원래 글씨로 복귀.
        /// 예외는 항상 로그로 남기고, <c>onError</c> 가 있으면 그것도 호출한다.
        /// </summary>
        public static async Task RunAsync(Button button, string idleText, Func<Task> work, Action<Exception> onError = null)
        {
            object first = button.Content;
            // The button's current non-empty text wins over idleText unless it is still the busy
            // label. It is restored at the end, so an overlapping run cannot leave "진행 중" behind.
            if (first is string fs && !string.IsNullOrEmpty(fs) && fs != "진행 중") { idleText = fs; }

            button.IsEnabled = false;
            button.Content = "진행 중";
            bool ok = false;
            try
            {
                await work();
                ok = true;
            }
            catch (Exception ex)
            {
                Core.Logger.Error("버튼 작업 오류 (" + idleText + ")", ex);
                if (onError != null) { try { onError(ex); } catch { /* 표시 자체가 실패해도 무시 */ } }
            }
            // Exceptions never escape because the catch swallows them. The result label stays for
            // 1.8 s, and the button is then always re-enabled with its idle text.
            button.Content = ok ? "완료" : "오류";
            await Task.Delay(1800);
            button.Content = idleText;
            button.IsEnabled = true;
        }
    }
}
