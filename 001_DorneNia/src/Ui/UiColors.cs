/*
 * Fixed brushes for UI states, built once from hex strings and frozen. ForState maps a UiState to
 * its brush and returns Ready for any value it does not list.
 */
using System.Windows.Media;

namespace DorneNia.Ui
{
    /// <summary>
    /// 상태별 색(고정 팔레트).
    /// </summary>
    public static class UiColors
    {
        public static Brush ForState(UiState state)
        {
            switch (state)
            {
                case UiState.Working: return Working;
                case UiState.Success: return Success;
                case UiState.Warn: return Warn;
                case UiState.Error: return Error;
                default: return Ready;
            }
        }

        /// <summary>
        /// The string must parse as a colour or ColorConverter throws during class initialization,
        /// and freezing makes the brush read-only and shareable.
        /// </summary>
        private static Brush Make(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        public static readonly Brush Ready = Make("#475467");   // 중립 회색
        public static readonly Brush Working = Make("#B54708"); // 진행 중
        public static readonly Brush Success = Make("#067647"); // 성공
        public static readonly Brush Warn = Make("#B54708");    // 경고
        public static readonly Brush Error = Make("#B42318");   // 오류
        /// <summary>
        /// Neutral and Caution are not returned by ForState and are read directly by name.
        /// </summary>
        public static readonly Brush Neutral = Make("#98A2B3");

        /// <summary>
        /// 참고·주의 표시용 색.
        /// </summary>
        public static readonly Brush Caution = Make("#CA8A04");
    }
}
