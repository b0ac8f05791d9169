/*
 * Lets the user choose which printer targets go into generated install files, and whether they are
 * combined into one batch file. The constructor checks every target that can be included and
 * subscribes to each target's PropertyChanged, so checkbox changes update the summary line and OK
 * button live. OK, Cancel and Escape call Detach before closing, which removes those handlers from
 * the target objects. Results are read from SelectedTargets and MakeBatch after ShowDialog returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DorneNia.Models;
namespace DorneNia.Ui
{
    public partial class CmdConfirmDialog : Window
    {
        private readonly List<CmdTarget> _targets;
        public List<CmdTarget> SelectedTargets { get; private set; }
        public bool MakeBatch { get; private set; }
        public CmdConfirmDialog(List<CmdTarget> targets)
        {
            InitializeComponent();
            _targets = targets;
            foreach (var t in _targets)
            {
                t.IsChecked = t.CanInclude;          // 기본: 넣을 수 있는 것만 체크 / 못 넣는 것은 해제
                t.PropertyChanged += Target_PropertyChanged;
            }
            TargetList.ItemsSource = _targets;
            var wa = SystemParameters.WorkArea;
            // Clamps the list height to 200..380 from the work area. For example, a 900 px work
            // area gives 480, capped to 380, and a 560 px one gives 140, raised to 200.
            ListScroller.MaxHeight = Math.Max(200, Math.Min(380, wa.Height - 420));   // 목록은 안에서만 스크롤
            UpdateSummary();
            Hangul.ApplyTo(this);
        }
        private void Target_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked") UpdateSummary();
        }
        /// <summary>
        /// Radio buttons can raise this during InitializeComponent, before _targets and the
        /// controls are assigned, so it does nothing until all three exist.
        /// </summary>
        private void Mode_Changed(object s, RoutedEventArgs e) { if (_targets != null && SummaryText != null && OkButton != null) UpdateSummary(); }
        private void UpdateSummary()
        {
            if (_targets == null) return;
            int include = _targets.Count(t => t.IsChecked);
            int missing = _targets.Count(t => !t.CanInclude);
            // Targets that cannot be included are counted only under missing, never under
            // unchecked.
            int uncheckedCount = _targets.Count(t => t.CanInclude && !t.IsChecked);
            // Backup is counted only among checked targets.
            int needBackup = _targets.Count(t => t.IsChecked && t.NeedsBackup);
            string txt = "포함 " + include + "대";
            if (uncheckedCount > 0) txt += " · 체크 해제 " + uncheckedCount + "대";
            if (missing > 0) txt += " · 정보 부족으로 제외 " + missing + "대";
            if (needBackup > 0) txt += " · 자동 백업 " + needBackup + "대";
            SummaryText.Text = txt;
            // Batch wording applies only with more than one target. With one target checked, batch
            // mode still reads "설치 파일 1개 만들기".
            bool batch = BatchRadio.IsChecked == true;
            OkButton.IsEnabled = include > 0;
            if (include == 0) OkButton.Content = "만들 프린터 없음";
            else if (batch && include > 1) OkButton.Content = "일괄 설치 파일 만들기 (" + include + "대)";
            else OkButton.Content = "설치 파일 " + include + "개 만들기";
        }
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedTargets = _targets.Where(t => t.IsChecked).ToList();
            // Guard only: OK is already disabled when nothing is checked, and returning here keeps
            // the dialog open.
            if (SelectedTargets.Count == 0) return;
            // A batch with a single target would be pointless, so MakeBatch is false unless at
            // least two are selected, whatever the radio says.
            MakeBatch = (BatchRadio.IsChecked == true) && SelectedTargets.Count > 1;
            Detach(); DialogResult = true;
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e) { Detach(); DialogResult = false; }
        private void Detach() { foreach (var t in _targets) t.PropertyChanged -= Target_PropertyChanged; }
        private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { Detach(); DialogResult = false; } }
        private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { try { DragMove(); } catch (InvalidOperationException) { } }
    }
}
