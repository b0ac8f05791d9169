/*
 * Edits the name, address, driver and tag of one printer entry, for either a ZIP file or a folder
 * source. Folder entries with driver candidates get a button that opens a menu of those names.
 * Save builds an EditRequest from the entry's original values plus the boxes and runs
 * InfoEditService.Save on a worker thread. On success it exposes SavedName and Warning and closes
 * with true. On failure it shows the error and re-enables Save.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneNia.Models;
using DorneNia.Services;
namespace DorneNia.Ui
{
    public partial class EditInfoDialog : Window
    {
        private readonly PrinterEntry _entry;
        private readonly List<string> _candidates;
        public string SavedName { get; private set; }
        public string Warning { get; private set; }
        public EditInfoDialog(PrinterEntry entry, List<string> driverCandidates)
        {
            InitializeComponent();
            _entry = entry; _candidates = driverCandidates ?? new List<string>();
            SourceText.Text = "원본: " + entry.Name + (entry.Kind == SourceKind.Zip ? "  (ZIP 파일)" : "  (폴더)");
            NameBox.Text = entry.CleanName;
            IpBox.Text = entry.Address;
            TagBox.Text = entry.Tag;
            if (entry.Kind == SourceKind.Folder && _candidates.Count > 0)
            {
                // A driver that is set and not UnknownDriver is kept. Otherwise the first
                // candidate is pre-filled.
                bool hasD = !string.IsNullOrEmpty(entry.Driver) && entry.Driver != PrinterInstallService.UnknownDriver;
                DriverBox.Text = hasD ? entry.Driver : _candidates[0];
                CandidateButton.Visibility = Visibility.Visible;
            }
            else DriverBox.Text = entry.Driver;
            Hangul.ApplyTo(this);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) { NameBox.Focus(); NameBox.SelectAll(); }
        private void CandidateButton_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = new ContextMenu { PlacementTarget = CandidateButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MaxHeight = 360, MinWidth = 320, MaxWidth = 620 };
            // The menu is rebuilt on each click from the same candidate list.
            foreach (string c in _candidates)
            {
                // Each handler writes its own candidate name.
                string chosen = c;
                MenuItem it = new MenuItem { Header = c };
                it.Click += (s, args) =>
                {
                    DriverBox.Text = chosen;
                    DriverBox.Focus(); DriverBox.CaretIndex = DriverBox.Text.Length;
                };
                menu.Items.Add(it);
            }
            menu.IsOpen = true;
        }
        private async void SaveButton_Click(object sender, RoutedEventArgs e)   // async void: 이벤트 처리기에서만 허용
        {
            // While Save is disabled, Cancel and Escape are ignored too (see their handlers), so
            // the dialog cannot close during a write.
            SaveButton.IsEnabled = false; SaveButton.Content = "저장 중";
            EditRequest req = new EditRequest
            {
                SourcePath = _entry.SourcePath,
                IsZip = _entry.Kind == SourceKind.Zip,
                OriginalName = _entry.Name,
                CleanName = _entry.CleanName,
                HadExtractedMark = (_entry.Note ?? "").IndexOf(FileOps.ExtractedMark, System.StringComparison.Ordinal) >= 0,
                NewName = NameBox.Text,
                Ip = IpBox.Text,
                Driver = DriverBox.Text,
                Tag = TagBox.Text,
                Settings = Settings.SettingsService.Current
            };
            EditResult res;
            // Save runs off the UI thread, and the continuation after await resumes on the
            // dispatcher, so the controls and DialogResult below can be touched directly.
            try { res = await System.Threading.Tasks.Task.Run(() => InfoEditService.Save(req)); }   // 쓰기는 화면 밖 스레드
            catch (System.Exception ex) { Core.Logger.Error("프린터 정보 저장 중 예외", ex); res = EditResult.Fail("오류", "저장 중 오류가 발생했습니다.\n\n" + ex.Message); }
            if (res.Success)
            {
                SavedName = res.NewName; Warning = res.Warning;
                DialogResult = true;
            }
            else
            {
                // The error dialog is owned by this window, so it stays on top of the edit card.
                Dialogs.Error(res.Title, res.Message, this);
                SaveButton.IsEnabled = true; SaveButton.Content = "저장";
            }
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e) { if (SaveButton.IsEnabled) DialogResult = false; }
        private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape && SaveButton.IsEnabled) DialogResult = false; }
        private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { try { DragMove(); } catch (System.InvalidOperationException) { } }
    }
}
