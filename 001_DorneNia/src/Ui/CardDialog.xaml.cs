/*
 * A small modal card window that shows a title, a message and an OK button, with an optional
 * cancel button, and reports the choice through DialogResult. Cancel and Escape give false. With
 * danger set, OK gets the DangerButton style and Enter goes to Cancel instead.
 */
using System.Windows;
using System.Windows.Input;
namespace DorneNia.Ui
{
    public partial class CardDialog : Window
    {
        public CardDialog(string title, string message, string okText, string cancelText, bool danger)
        {
            InitializeComponent();
            TitleText.Text = title ?? "";
            MessageText.Text = Hangul.KeepAll(message ?? "");
            OkButton.Content = string.IsNullOrEmpty(okText) ? "확인" : okText;
            // Empty or null cancel text hides the button and leaves a one-button notice.
            if (string.IsNullOrEmpty(cancelText)) CancelButton.Visibility = Visibility.Collapsed;
            else CancelButton.Content = cancelText;
            if (danger)
            {
                OkButton.Style = (Style)FindResource("DangerButton");
                OkButton.IsDefault = false; CancelButton.IsDefault = true;     // 위험 동작은 실수로 그러지 않게
            }
        }
        private void Ok_Click(object s, RoutedEventArgs e) { DialogResult = true; }
        private void Cancel_Click(object s, RoutedEventArgs e) { DialogResult = false; }
        private void Window_KeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Escape) DialogResult = false; }
        /// <summary>
        /// DragMove throws InvalidOperationException when the left button is no longer down, so
        /// that case is swallowed.
        /// </summary>
        private void Card_MouseLeftButtonDown(object s, MouseButtonEventArgs e) { try { DragMove(); } catch (System.InvalidOperationException) { } }  // 창을 끌어 옮길 수 있다
    }
}
