/*
 * Shows the Windows Forms folder browser, with no new-folder button, and returns the chosen path,
 * or null when the user does not press OK. WPF windows do not implement IWin32Window, so the
 * owner's window handle is wrapped in a small adapter to make the browser modal to it.
 */
using System;
using System.Windows;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
namespace DorneNia.Ui
{
    internal static class FolderPicker
    {
        public static string Pick(Window owner, string description)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = description;
                dlg.ShowNewFolderButton = false;
                // WindowInteropHelper exposes the native handle behind the WPF window.
                IntPtr handle = owner != null ? new System.Windows.Interop.WindowInteropHelper(owner).Handle : IntPtr.Zero;
                System.Windows.Forms.DialogResult r = owner != null ? dlg.ShowDialog(new OwnerWindow(handle)) : dlg.ShowDialog();
                return r == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        /// <summary>
        /// Minimal IWin32Window that only carries a handle for ShowDialog.
        /// </summary>
        private sealed class OwnerWindow : System.Windows.Forms.IWin32Window
        {
            public OwnerWindow(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }
}
