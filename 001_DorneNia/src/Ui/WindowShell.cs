using System;
using System.Windows;
using System.Windows.Media.Animation;
using DorneNia.Connect;

namespace DorneNia.Ui
{
    internal static class WindowShell
    {
        public const int MorphMs = 340;

        private static MorphOverlay _overlay;
        // 보이지 않는 그림자 여백(픽셀 단위, 네 방향). _insetsKnown 이 꺼져 있으면 측정하지 않은 값이다.
        private static Thickness _insets;
        private static bool _insetsKnown;
        // 프린터 창이 최대화 상태로 떠났으면 다시 돌아올 때 최대화로 켠다.
        private static bool _printerWasMaximized;

        public static ConnectWindow Connect { get; private set; }
        public static MainWindow Printer { get; private set; }
        public static bool IsSwitching { get; private set; }
        public static bool IsExiting { get; private set; }

        /// <summary>연결 창의 마지막 크기(DIP). 프린터 관리에서 돌아올 때 쓴다.</summary>
        private static Size _connectSize = new Size(480, 800);

        private static System.Windows.Media.Color ConnectBg
        {
            get
            {
                var b = Connect?.TryFindResource("BgBrush") as System.Windows.Media.SolidColorBrush;
                return b != null ? b.Color : System.Windows.Media.Color.FromRgb(0xF4, 0xF5, 0xF7);
            }
        }

        private static System.Windows.Media.Color PrinterBg
        {
            get
            {
                var b = Application.Current.TryFindResource("BackgroundBrush") as System.Windows.Media.SolidColorBrush;
                return b != null ? b.Color : System.Windows.Media.Color.FromRgb(0xF0, 0xF0, 0xF2);
            }
        }

        public static void Start()
        {
            Connect = new ConnectWindow();
            Connect.Closed += OnAnyClosed;
            Application.Current.MainWindow = Connect;
            Connect.Show();
        }

        /// <summary>세션 종료(재시작/로그오프/전원꺼짐) 시 — 확인창 없이 바로 나간다.</summary>
        public static void PrepareSessionEnd()
        {
            IsExiting = true;
            if (Printer != null) { Printer.SkipCloseConfirm(); }
        }

        public static bool ConfirmExit(Window owner, string busyName)
        {
            if (busyName != null)
            {
                return Dialogs.ConfirmDanger("작업 중 종료", "[" + busyName + "] 작업이 진행 중입니다.\n지금 종료하면 작업이 중간에 멈춰 설정이 덜 끝난 상태로 남을 수 있습니다.\n\n그래도 종료하시겠습니까?", "종료", "취소", owner);
            }
            return Dialogs.Confirm("종료",
                "프로그램을 종료하시겠습니까?", "종료", "취소", owner);
        }

        public static void ShowBusyNotice(Window owner, string busyName, string target)
        {
            Dialogs.Info("작업 진행 중", "[" + busyName + "] 작업이 진행 중입니다.\n작업이 끝난 뒤 " + target + " 화면으로 바꿔 주세요.", owner);
        }

        /// <summary>
        /// PC 세팅 → 프린터 관리. 연결 창 내용을 흐리게 한 뒤 오버레이가 두 창 사이를 이어 주고,
        /// 프린터 창이 자리를 잡으면 내용이 부드럽게 나타난다.
        /// </summary>
        public static async System.Threading.Tasks.Task ToPrinterAsync()
        {
            // 전환 중, 종료 중, 이미 전환된 뒤에는 받지 않는다.
            if (IsSwitching || IsExiting || Connect == null) { return; }
            IsSwitching = true;
            var connect = Connect;
            try
            {
                if (connect.WindowState != WindowState.Normal) { connect.WindowState = WindowState.Normal; }
                if (Printer == null) { Printer = new MainWindow(); Printer.Closed += OnAnyClosed; }
                var p = Printer;
                double scale = WindowMorph.Scale(connect);
                var work = WindowMorph.WorkArea(connect);
                var connectFrame = WindowMorph.PixelRect(connect);
                // 연결 창의 보이지 않는 그림자 여백을 측정해 둔다.
                _insets = WindowMorph.FrameInsets(connect);
                _insetsKnown = true;
                // 돌아올 때 쓰도록 연결 창의 현재 크기를 저장한다.
                _connectSize = new Size(connect.ActualWidth, connect.ActualHeight);

                // 창(프레임) 사각형은 보이는 모양에 보이지 않는 그림자 여백이 붙은 것이다. 보이는 가장자리를
                // 이동·확대의 기준으로 삼는다.
                Rect toFull, toVisible;
                if (_printerWasMaximized) { toVisible = work; toFull = WindowMorph.Inflate(work, _insets); }
                else
                {
                    double fw = p.IsLoaded ? p.ActualWidth : p.Width, fh = p.IsLoaded ? p.ActualHeight : p.Height;
                    toFull = WindowMorph.CenteredIn(WindowMorph.Center(connectFrame),
                        new Size(fw * scale, fh * scale), WindowMorph.Inflate(work, _insets));
                    toVisible = WindowMorph.Deflate(toFull, _insets);
                }
                var fromVisible = WindowMorph.VisibleRect(connect);

                // ① 연결 창 내용 페이드아웃 → ② 오버레이 표시 + 렌더 대기 → ③ 연결 창 숨김 → ④ 오버레이 확대/이동 →
                //   ⑤ 프린터 창 표시 + 렌더 대기 → ⑥ 오버레이 숨김 → ⑦ 프린터 창 내용 페이드인
                await WindowMorph.FadeAsync(connect.Root, 0, WindowMorph.FadeOutMs);
                var ov = Overlay();
                ov.Prepare(fromVisible, toVisible, ConnectBg, scale);
                ov.Show();
                await WindowMorph.WaitRenderedAsync(ov);
                connect.Hide();
                await ov.AnimateAsync(fromVisible, toVisible, ConnectBg, PrinterBg, MorphMs);

                var pRoot = p.Content as UIElement;
                if (pRoot != null) { pRoot.Opacity = 0; }
                // 먼저 Normal 상태로 위치·크기를 잡은 뒤, 필요하면 최대화한다.
                p.WindowState = WindowState.Normal;
                WindowMorph.ApplyBounds(p, toFull, scale);
                p.Show();
                if (_printerWasMaximized) { p.WindowState = WindowState.Maximized; }
                p.Activate();
                await WindowMorph.WaitRenderedAsync(p);
                ov.Hide();
                Application.Current.MainWindow = p;
                // 숨긴 연결 창 내용은 투명한 채로 둔다.
                connect.Root.Opacity = 0;
                await WindowMorph.FadeAsync(pRoot, 1, WindowMorph.FadeInMs);
                Core.Logger.Info("화면 전환: PC 세팅 → 프린터 관리");
            }
            catch (Exception ex)
            {
                Core.Logger.Error("화면 전환 실패 (PC 세팅 → 프린터 관리)", ex);
                Recover();
                Dialogs.Error("화면 전환 실패", "프린터 관리 화면으로 바꾸지 못했습니다.\n\n" + ex.Message + "\n\n자세한 내용은 로그 폴더에 기록되었습니다:\n" + Core.AppPaths.LogDir, null);
            }
            finally { IsSwitching = false; }
        }

        /// <summary>프린터 관리 → PC 세팅. 전환 시작 시 최대화 여부와 창 여백을 저장했다가 반대 방향에 쓴다.</summary>
        public static async System.Threading.Tasks.Task ToConnectAsync()
        {
            if (IsSwitching || IsExiting || Printer == null || Connect == null) { return; }
            IsSwitching = true;
            var p = Printer;
            var connect = Connect;
            try
            {
                double scale = WindowMorph.Scale(p);
                var work = WindowMorph.WorkArea(p);
                _printerWasMaximized = p.WindowState == WindowState.Maximized;
                if (!_insetsKnown && !_printerWasMaximized) { _insets = WindowMorph.FrameInsets(p); _insetsKnown = true; }
                var fromVisible = _printerWasMaximized ? work : WindowMorph.VisibleRect(p);
                var fromFrame = WindowMorph.Inflate(fromVisible, _insets);

                // 연결 창은 저장해 둔 크기로, 프린터 창의 중심에 맞춰 놓는다.
                var toFull = WindowMorph.CenteredIn(WindowMorph.Center(fromFrame),
                    new Size(_connectSize.Width * scale, _connectSize.Height * scale), WindowMorph.Inflate(work, _insets));
                var toVisible = WindowMorph.Deflate(toFull, _insets);

                // 프린터 창 내용 페이드아웃 → 오버레이 표시 → 프린터 창 숨김 → 오버레이 확대/이동 →
                //   연결 창 표시 + 렌더 대기 → 오버레이 숨김 → 연결 창 내용 페이드인
                var pRoot = p.Content as UIElement;
                await WindowMorph.FadeAsync(pRoot, 0, WindowMorph.FadeOutMs);
                var ov = Overlay();
                ov.Prepare(fromVisible, toVisible, PrinterBg, scale);
                ov.Show();
                await WindowMorph.WaitRenderedAsync(ov);
                p.Hide();
                if (pRoot != null) { pRoot.Opacity = 1; }
                await ov.AnimateAsync(fromVisible, toVisible, PrinterBg, ConnectBg, MorphMs);

                connect.Root.Opacity = 0;
                connect.WindowState = WindowState.Normal;
                WindowMorph.ApplyBounds(connect, toFull, scale);
                connect.Show();
                connect.Activate();
                await WindowMorph.WaitRenderedAsync(connect);
                ov.Hide();
                Application.Current.MainWindow = connect;
                await WindowMorph.FadeAsync(connect.Root, 1, WindowMorph.FadeInMs);
                Core.Logger.Info("화면 전환: 프린터 관리 → PC 세팅");
            }
            catch (Exception ex)
            {
                Core.Logger.Error("화면 전환 실패 (프린터 관리 → PC 세팅)", ex);
                Recover();
                Dialogs.Error("화면 전환 실패", "PC 세팅 화면으로 바꾸지 못했습니다.\n\n" + ex.Message + "\n\n자세한 내용은 로그 폴더에 기록되었습니다:\n" + Core.AppPaths.LogDir, null);
            }
            finally { IsSwitching = false; }
        }

        private static MorphOverlay Overlay()
        {
            if (_overlay == null) { _overlay = new MorphOverlay(); }
            return _overlay;
        }

/// <summary>전환 실패 시 두 창 중 보이는 화면이 없으면 연결 창을 다시 표시한다(프로세스 종료 방지).</summary>
        private static void Recover()
        {
            try
            {
                if (_overlay != null) { _overlay.Hide(); }
                // 진행 중이던 페이드 애니메이션을 풀고 내용을 다시 보이게 한다.
                if (Connect != null) { Connect.Root.BeginAnimation(UIElement.OpacityProperty, null); Connect.Root.Opacity = 1; }
                if (Printer != null) { var pr = Printer.Content as UIElement; if (pr != null) { pr.BeginAnimation(UIElement.OpacityProperty, null); pr.Opacity = 1; } }
                bool printer = Printer != null && Printer.IsVisible, connect = Connect != null && Connect.IsVisible;
                // 둘 다 안 보이면 연결 창을 보이고, 둘 다 보이면 연결 창을 숨긴다.
                if (!printer && !connect && Connect != null) { Connect.Show(); }
                if (printer && connect) { Connect.Hide(); }
            }
            catch { }
        }

        /// <summary>어느 창이 닫히면 나머지도 닫고 프로그램을 종료한다.</summary>
        private static void OnAnyClosed(object sender, EventArgs e)
        {
            bool exiting = IsExiting;
            IsExiting = true;
            try
            {
                if (sender == Connect && Printer != null && !exiting)
                {
                    Printer.SkipCloseConfirm();
                    Printer.Close();
                }
                else if (sender == Printer && Connect != null && !exiting)
                {
                    Connect.Close();
                }
                if (_overlay != null) { _overlay.Close(); }
            }
            catch { }
            if (!exiting) { Application.Current.Shutdown(); }
        }
    }
}
