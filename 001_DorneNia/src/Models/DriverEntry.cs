/*
 * Holds one driver row for a selectable list. The constructor fixes the name, address, driver and
 * backup state, and only the check box stays mutable, raising PropertyChanged so a bound view
 * follows it. StateText and StateBrush map the same BackupState to a label and a color.
 */
using System.ComponentModel;
using System.Windows.Media;
using DorneNia.Ui;

namespace DorneNia.Models
{
    /// <summary>
    /// 설치할 드라이버 한 줄. 체크(IsChecked)만 교육생이 누르므로 보기에 바인딩할 때 바뀜을 알린다.
    /// </summary>
    public sealed class DriverEntry : INotifyPropertyChanged
    {
        private bool _isChecked;

        /// <summary>
        /// All four values are set once here, and their setters are private, so changing any of
        /// them needs a new entry.
        /// </summary>
        public DriverEntry(string name, string address, string driver, BackupState state)
        {
            Name = name;
            Address = address;
            Driver = driver;
            State = state;
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
        public string Driver { get; private set; }
        public BackupState State { get; private set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Assigning the current value does nothing, so no event fires for it.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChangedEventHandler h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }

        /// <summary>보관함에 원본(ZIP 또는 폴더)이 있는가.</summary>
        public bool IsStored
        {
            // Virtual and every other state count as not stored.
            get { return State == BackupState.Zip || State == BackupState.Folder; }
        }

        public string StateText
        {
            get
            {
                switch (State)
                {
                    case BackupState.Zip: return "보관됨";
                    case BackupState.Folder: return "보관됨 (폴더)";
                    case BackupState.Virtual: return "가상 프린터";
                    default: return "대기";
                }
            }
        }

        /// <summary>상태별 글자색.</summary>
        public Brush StateBrush
        {
            get
            {
                switch (State)
                {
                    // Zip and Folder share the success color. Any state not listed falls to the
                    // caution color, matching the default text.
                    case BackupState.Zip:
                    case BackupState.Folder: return UiColors.Success;
                    case BackupState.Virtual: return UiColors.Neutral;
                    default: return UiColors.Caution;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
