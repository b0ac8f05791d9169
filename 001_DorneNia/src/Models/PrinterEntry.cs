/*
 * One row of the printer list. The constructor sets the descriptive and install-state properties,
 * and nothing in the class changes them afterwards. Only IsChecked and Comm are writable, and they
 * raise PropertyChanged so bound cells refresh. Display text and brushes are computed on each read
 * by switching on State or Comm. Any value without its own case falls back to a default label and
 * the neutral brush.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using DorneNia.Ui;

namespace DorneNia.Models
{
    /// <summary>프린터 목록판의 한 줄 — 체크 상태·설치 상태·통신 상태를 그대로 품는다.</summary>
    public sealed class PrinterEntry : INotifyPropertyChanged
    {
        public PrinterEntry(string name, string address, string driver, string tag, string note,
                            SourceKind kind, string sourcePath, string cleanName,
                            InstallState state, string conflictWith = "")
        {
            Name = name; Address = address; Driver = driver; Tag = tag; Note = note;
            Kind = kind; SourcePath = sourcePath; CleanName = cleanName;
            // A null ConflictWith is stored as an empty string; all other arguments are stored as
            // given.
            State = state; ConflictWith = conflictWith ?? "";
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
        public string Driver { get; private set; }
        public string Tag { get; private set; }
        public string Note { get; private set; }
        public SourceKind Kind { get; private set; }
        public string SourcePath { get; private set; }
        public string CleanName { get; private set; }
        public InstallState State { get; private set; }
        public string ConflictWith { get; private set; }

        private bool _isChecked;
        /// <summary>
        /// Notifies only on a real change, so setting the same value raises nothing.
        /// </summary>
        public bool IsChecked { get { return _isChecked; } set { if (_isChecked != value) { _isChecked = value; Raise("IsChecked"); } } }

        private CommState _comm = CommState.Unknown;
        /// <summary>
        /// CommText and CommBrush are computed from Comm and have no setter of their own, so they
        /// are raised here too; a new property derived from Comm must also be raised here.
        /// </summary>
        public CommState Comm { get { return _comm; } set { if (_comm != value) { _comm = value; Raise("Comm"); Raise("CommText"); Raise("CommBrush"); } } }

        /// <summary>"출력 방식" 칸: 원본이 폴더인지 ZIP 인지.</summary>
        public string KindText { get { return Kind == SourceKind.Zip ? "ZIP" : "폴더"; } }

        /// <summary>
        /// State is fixed after construction, so StateText and StateBrush never raise change
        /// notifications.
        /// </summary>
        public string StateText
        {
            get
            {
                switch (State)
                {
                    case InstallState.Installed: return "설치됨";
                    case InstallState.AddressConflict: return "주소 중복";
                    default: return "미설치";
                }
            }
        }
        public Brush StateBrush
        {
            get
            {
                switch (State)
                {
                    case InstallState.Installed: return UiColors.Success;
                    case InstallState.AddressConflict: return UiColors.Error;
                    default: return UiColors.Neutral;
                }
            }
        }
        public string CommText
        {
            get
            {
                switch (Comm)
                {
                    case CommState.Local: return "로컬";
                    case CommState.Online: return "온라인";
                    case CommState.Offline: return "오프라인";
                    default: return "확인 전";
                }
            }
        }
        public Brush CommBrush
        {
            get
            {
                switch (Comm)
                {
                    // Local is shown in the caution colour, unlike Online (success) and Offline
                    // (error).
                    case CommState.Local: return UiColors.Caution;
                    case CommState.Online: return UiColors.Success;
                    case CommState.Offline: return UiColors.Error;
                    default: return UiColors.Neutral;
                }
            }
        }
        /// <summary>
        /// Hides the note cell when Note is null or empty.
        /// </summary>
        public Visibility NoteVisibility { get { return string.IsNullOrEmpty(Note) ? Visibility.Collapsed : Visibility.Visible; } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local so that the null check and the call use the same
        /// delegate.
        /// </summary>
        private void Raise(string name) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(name)); }
    }
}
