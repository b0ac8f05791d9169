/*
 * Draws a morph effect in a transparent, non-activating topmost window that holds a single rounded
 * card. Prepare must run first: it fixes the window bounds over both rectangles, stores their
 * pixel origin in _originPx, and places the card at the start rectangle. AnimateAsync then moves,
 * resizes and recolors the card on every render frame, using WindowMorph.EaseInOutCubic for the
 * progress. Its task completes once the elapsed time reaches the given duration. Rectangles arrive
 * in physical pixels and are divided by _scale to get WPF units.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneNia.Ui
{
   // A borderless topmost window holding one card that is animated from one rect to another,
   // changing its color along the way.
   internal sealed class MorphOverlay : Window
   {
      private readonly Border _card;
      private readonly Canvas _canvas = new Canvas();
      /// <summary>
      /// One brush is shared with the card. Its Color is changed in place, so the card repaints
      /// without a new brush being assigned.
      /// </summary>
      private readonly SolidColorBrush _cardBrush = new SolidColorBrush(Colors.White);
      /// <summary>
      /// Window top-left in physical pixels, set by Prepare. Place subtracts it to turn screen
      /// pixels into canvas coordinates.
      /// </summary>
      private Rect _originPx;
      private double _scale = 1.0;

      public MorphOverlay()
      {
         WindowStyle = WindowStyle.None;
         AllowsTransparency = true;
         Background = Brushes.Transparent;
         ResizeMode = ResizeMode.NoResize;
         ShowInTaskbar = false;
         // Not activating or taking focus keeps keyboard focus in whatever window was active while
         // the overlay is shown.
         ShowActivated = false;
         Focusable = false;
         Topmost = true;
         WindowStartupLocation = WindowStartupLocation.Manual;
         UseLayoutRounding = true;

         _card = new Border
         {
            Background = _cardBrush,
            BorderBrush = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            SnapsToDevicePixels = true
         };
         _canvas.Children.Add(_card);
         Content = _canvas;
      }

      // Sizes the window to the union of both rects plus a 4px margin.
      public void Prepare(Rect fromPx, Rect toPx, Color color, double scale)
      {
         // A non-positive scale falls back to 1, which avoids dividing by zero. Example at scale
         // 1.5 with from (100,100,300×200) and to (50,80,600×400): the bounds are left 46, top 76,
         // right 654, bottom 484. That gives Left 30.67, Top 50.67, Width 405.33 and Height 272.
         _scale = scale <= 0.0 ? 1.0 : scale;
         double left = Math.Min(fromPx.Left, toPx.Left) - 4;
         double top = Math.Min(fromPx.Top, toPx.Top) - 4;
         double right = Math.Max(fromPx.Right, toPx.Right) + 4;
         double bottom = Math.Max(fromPx.Bottom, toPx.Bottom) + 4;
         _originPx = new Rect(left, top, right - left, bottom - top);

         Left = left / _scale;
         Top = top / _scale;
         Width = _originPx.Width / _scale;
         Height = _originPx.Height / _scale;

         _cardBrush.Color = color;
         Place(fromPx);
      }

      // px is in physical pixels.
      private void Place(Rect px)
      {
         Canvas.SetLeft(_card, (px.X - _originPx.X) / _scale);
         Canvas.SetTop(_card, (px.Y - _originPx.Y) / _scale);
         // The card is kept at least 1 unit in each dimension, even for an empty rectangle.
         _card.Width = Math.Max(1, px.Width / _scale);
         _card.Height = Math.Max(1, px.Height / _scale);
      }

      public Task AnimateAsync(Rect fromPx, Rect toPx, Color fromColor, Color toColor, int ms)
      {
         // Completed only from the tick handler, when t reaches 1.
         TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
         Stopwatch watch = Stopwatch.StartNew();

         EventHandler tick = null;
         // The handler is assigned after being declared so the lambda can refer to itself when it
         // unsubscribes.
         tick = (s, e) =>
         {
            // t is the linear fraction of the duration, capped at 1. The eased k drives both
            // position and color.
            double t = Math.Min(1.0, watch.Elapsed.TotalMilliseconds / ms);
            double k = WindowMorph.EaseInOutCubic(t);
            Place(new Rect(
               fromPx.X + (toPx.X - fromPx.X) * k,
               fromPx.Y + (toPx.Y - fromPx.Y) * k,
               fromPx.Width + (toPx.Width - fromPx.Width) * k,
               fromPx.Height + (toPx.Height - fromPx.Height) * k));
            _cardBrush.Color = Color.FromRgb(
               Mix(fromColor.R, toColor.R, k),
               Mix(fromColor.G, toColor.G, k),
               Mix(fromColor.B, toColor.B, k));

            if (t >= 1.0)
            {
               // Unsubscribing here stops the per-frame work. Rendering is a static event, so the
               // handler would otherwise keep running and keep this overlay alive.
               CompositionTarget.Rendering -= tick;
               tcs.TrySetResult(true);
            }
         };
         CompositionTarget.Rendering += tick;
         return tcs.Task;
      }

      /// <summary>
      /// Linear blend per channel. Math.Round uses round-half-to-even, so blending 0 to 255 at k
      /// 0.5 gives 127.5, which rounds to 128.
      /// </summary>
      private static byte Mix(byte from, byte to, double k)
      {
         return (byte)Math.Round(from + (to - from) * k);
      }
   }
}
