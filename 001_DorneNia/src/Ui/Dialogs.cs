/*
 * Static helpers around CardDialog for simple messages. Info and Error pass a null cancel text, so
 * they show only OK. Error also writes a warning to the log. Confirm and ConfirmDanger return true
 * only when OK is clicked.
 */
using System.Windows;
namespace DorneNia.Ui
{
    internal static class Dialogs
    {
        public static void Info(string title, string message, Window owner = null) { Show(owner, title, message, "확인", null, false); }

        public static void Error(string title, string message, Window owner = null)
        {
            Core.Logger.Warn("오류 대화 상자: " + title + " / " + message);
            Show(owner, title, message, "확인", null, false);
        }

        public static bool Confirm(string title, string message, string okText = "확인", string cancelText = "취소", Window owner = null)
        {
            return Show(owner, title, message, okText, cancelText, false);
        }

        public static bool ConfirmDanger(string title, string message, string okText = "실행", string cancelText = "취소", Window owner = null)
        {
            return Show(owner, title, message, okText, cancelText, true);
        }

        private static bool Show(Window owner, string title, string message, string okText, string cancelText, bool danger)
        {
            CardDialog dlg = new CardDialog(title, message, okText, cancelText, danger);
            // Without an explicit owner, the application's main window is used when one exists.
            Window o = owner ?? (Application.Current != null ? Application.Current.MainWindow : null);
            // A hidden owner, or the dialog itself, is not set as Owner, so the dialog is centred
            // on screen.
            if (o != null && o.IsVisible && o != dlg) dlg.Owner = o;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;   // 부모가 숨어 있으면 화면 중앙에 띄운다
            // ShowDialog returns bool?, and null or false both count as false.
            return dlg.ShowDialog() == true;
        }
    }
}
