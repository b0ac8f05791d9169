/*
 * Geometry and animation helpers for moving between windows. Rectangles are measured in physical
 * pixels: GetWindowRect gives the full frame including the invisible border, and DWM extended
 * frame bounds give the visible edge. FrameInsets subtracts the two, Deflate and Inflate convert
 * between frame and visible rectangles, and CenteredIn places a size inside a work area.
 * ApplyBounds divides by the scale from Scale to turn pixels back into WPF units. FadeAsync and
 * WaitRenderedAsync let callers await an opacity change and the first render, and like the window
 * calls they need the window's dispatcher thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DorneNia.Ui
{
    internal static class WindowMorph
    {
        public const int MorphMs = 320;
        public const int FadeOutMs = 120;
        public const int FadeInMs = 200;

        /// <summary>
        /// DWM attribute that reports the visible frame bounds, without the invisible resize
        /// border.
        /// </summary>
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

        /// <summary>
        /// Sequential layout of four ints matches the Win32 RECT, so its 16 bytes marshal directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>
        /// EnsureHandle creates the HWND if needed, so a window that was never shown can still be
        /// measured.
        /// </summary>
        public static IntPtr Handle(Window w) { return new System.Windows.Interop.WindowInteropHelper(w).EnsureHandle(); }

        /// <summary>
        /// M11 is the horizontal DIP-to-pixel factor, for example 1.5 at 144 DPI, and is used for
        /// both axes. It is 1.0 when the window has no presentation source yet or anything throws.
        /// </summary>
        public static double Scale(Window w)
        {
            try
            {
                var src = PresentationSource.FromVisual(w);
                if (src != null && src.CompositionTarget != null)
                {
                    Matrix m = src.CompositionTarget.TransformToDevice;
                    return m.M11;
                }
            }
            catch { }
            return 1.0;
        }

        /// <summary>창 프레임(보이지 않는 그림자 여백 포함), 픽셀 단위.</summary>
        public static Rect PixelRect(Window w)
        {
            RECT r;
            if (GetWindowRect(Handle(w), out r))
            {
                // Width and height are kept at least 1.
                return new Rect(r.Left, r.Top, Math.Max(1, r.Right - r.Left), Math.Max(1, r.Bottom - r.Top));
            }
            // Fallback converts WPF units to pixels, for example Left 100 at scale 1.5 becomes
            // 150.
            double s = Scale(w);
            return new Rect(w.Left * s, w.Top * s, w.ActualWidth * s, w.ActualHeight * s);
        }

        /// <summary>보이는 가장자리, 픽셀 단위.</summary>
        public static Rect VisibleRect(Window w)
        {
            RECT r;
            int sz = Marshal.SizeOf(typeof(RECT));
            // 0 means success, and an empty rectangle is rejected too. The fallback is the frame
            // rectangle, so FrameInsets then yields all zeros.
            if (DwmGetWindowAttribute(Handle(w), DWMWA_EXTENDED_FRAME_BOUNDS, out r, sz) == 0 && r.Right > r.Left && r.Bottom > r.Top)
            {
                return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            }
            return PixelRect(w);
        }

        /// <summary>창 프레임과 보이는 가장자리 사이의 여백(픽셀 단위).</summary>
        public static Thickness FrameInsets(Window w)
        {
            Rect px = PixelRect(w);
            Rect vis = VisibleRect(w);
            // Frame (100,100,500x800) with visible (107,100,486x793) gives insets 7,0,7,7, and a
            // negative difference is clamped to 0.
            return new Thickness(
                Math.Max(0, vis.Left - px.Left), Math.Max(0, vis.Top - px.Top),
                Math.Max(0, px.Right - vis.Right), Math.Max(0, px.Bottom - vis.Bottom));
        }

        /// <summary>프레임 사각형을 보이는 가장자리 사각형으로 축소한다(뷰포트용).</summary>
        public static Rect Deflate(Rect r, Thickness t)
        {
            // Deflate clamps to at least 1, while Inflate below adds the insets back without
            // clamping.
            return new Rect(r.X + t.Left, r.Y + t.Top, Math.Max(1, r.Width - t.Left - t.Right), Math.Max(1, r.Height - t.Top - t.Bottom));
        }

        /// <summary>보이는 가장자리 사각형을 창 프레임 사각형으로 확장한다(창 크기 계산용).</summary>
        public static Rect Inflate(Rect r, Thickness t)
        {
            return new Rect(r.X - t.Left, r.Y - t.Top, r.Width + t.Left + t.Right, r.Height + t.Top + t.Bottom);
        }

        /// <summary>가장 가까운 화면의 작업 영역, 픽셀 단위.</summary>
        public static Rect WorkArea(Window w)
        {
            // Screen.FromHandle picks the monitor holding the largest part of the window, and
            // WorkingArea excludes the taskbar.
            System.Drawing.Rectangle wa = System.Windows.Forms.Screen.FromHandle(Handle(w)).WorkingArea;
            return new Rect(wa.X, wa.Y, wa.Width, wa.Height);
        }

        public static Point Center(Rect r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        /// <summary>주어진 중심에 맞춘 사각형. 전체가 작업 영역 안에 들어가도록 보정한다.</summary>
        public static Rect CenteredIn(Point center, Size size, Rect work)
        {
            // The size is first shrunk to fit the work area, so the clamps below can never cross.
            // For center (960,540), size 800x600 and work (0,0,1920x1040), the result is x 560, y
            // 240, and a center x of 100 pushes x from -300 to 0.
            double w = Math.Min(size.Width, work.Width), h = Math.Min(size.Height, work.Height);
            double x = center.X - w / 2, y = center.Y - h / 2;
            x = Math.Max(work.Left, Math.Min(x, work.Right - w));
            y = Math.Max(work.Top, Math.Min(y, work.Bottom - h));
            return new Rect(Math.Round(x), Math.Round(y), Math.Round(w), Math.Round(h));
        }

        /// <summary>창을 픽셀 사각형으로 놓는다(픽셀 사각형을 DIP로 변환).</summary>
        public static void ApplyBounds(Window w, Rect px, double scale)
        {
            // Manual placement keeps WPF from repositioning the window on Show, and at scale 1.5 a
            // 300-pixel width becomes 200.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = px.X / scale;
            w.Top = px.Y / scale;
            w.Width = px.Width / scale;
            w.Height = px.Height / scale;
        }

        public static Task FadeAsync(UIElement el, double to, int ms)
        {
            var tcs = new TaskCompletionSource<bool>();
            // A null element completes at once, so callers can pass a missing content root.
            if (el == null) { tcs.SetResult(true); return tcs.Task; }
            var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Clearing the animation removes its held value, and setting Opacity then leaves the
            // final value as a plain local value that later direct sets can change.
            a.Completed += (_, __) => { el.BeginAnimation(UIElement.OpacityProperty, null); el.Opacity = to; tcs.TrySetResult(true); };
            // With no From value the fade starts at the element's current opacity.
            el.BeginAnimation(UIElement.OpacityProperty, a);
            return tcs.Task;
        }

        /// <summary>새로 표시한 창의 첫 레이아웃 패스가 끝나도록 기다린다.</summary>
        public static async Task WaitRenderedAsync(Window w)
        {
            // Empty callbacks at Loaded and then ContextIdle priority return only after queued
            // higher-priority layout and render work has run, and the 16 ms delay adds about one
            // frame at 60 Hz.
            await w.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            await w.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
            await Task.Delay(16);
        }

        /// <summary>
        /// t 0.25 gives 0.0625, t 0.5 gives 0.5 and t 0.75 gives 0.9375, a curve symmetric around
        /// the midpoint.
        /// </summary>
        internal static double EaseInOutCubic(double t) { return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2; }
    }

}
