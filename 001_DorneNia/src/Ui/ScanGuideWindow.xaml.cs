/*
 * Dialog that shows this PC's address with a copy button and one tab per maker, filled from
 * ScanGuideData. The close button or Esc closes it, and dragging the card moves the window.
 */
using System.Windows;
using System.Windows.Input;

namespace DorneNia.Ui
{
   public partial class ScanGuideWindow : Window
   {
      private readonly string _ip;

      public ScanGuideWindow(string ip, int port)
      {
         InitializeComponent();
         _ip = ip;
         IpText.Text = ip;
         CopyButton.IsEnabled = ip != null && ip.Contains(".");
         VendorTabs.ItemsSource = ScanGuideData.Build(ip, port);
         VendorTabs.SelectedIndex = 0;
         // Runs after the tabs are bound, so it rewrites only literal TextBlock texts in the
         // logical tree.
         Hangul.ApplyTo(this);
      }

      private void CopyButton_Click(object sender, RoutedEventArgs e)
      {
         // Clipboard.SetText can throw while another process holds the clipboard. The button label
         // shows which outcome happened.
         try { Clipboard.SetText(_ip); CopyButton.Content = "복사됨"; }
         catch { CopyButton.Content = "복사 실패"; }
      }

      private void CloseButton_Click(object sender, RoutedEventArgs e)
      {
         Close();
      }

      private void Window_KeyDown(object sender, KeyEventArgs e)
      {
         if (e.Key == Key.Escape)
         {
            Close();
         }
      }

      private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         // DragMove throws InvalidOperationException when the left button is no longer pressed,
         // and that case is ignored.
         try { DragMove(); } catch (System.InvalidOperationException) { }
      }
   }
}
