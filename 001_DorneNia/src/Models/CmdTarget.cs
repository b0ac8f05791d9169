using System.ComponentModel;
using System.Windows.Media;
using DorneNia.Ui;

namespace DorneNia.Models
{
    /// <summary>
    /// CMD 갱신/삭제 대상. 체크(IsChecked)만 교육생이 누르므로 보기에 바인딩할 때 바뀜을 알린다.
    /// Problem 이 있으면 그 프린터는 넘어가고, 아니면 “어떻게 처리할지”를 적는다.
    /// </summary>
    public sealed class CmdTarget : INotifyPropertyChanged
    {
        private bool _isChecked;

        public string Name { get; set; }
        public string Address { get; set; }
        public string Driver { get; set; }
        /// <summary>ZIP 또는 폴더가 가리키는 실제 위치(표시용).</summary>
        public string Source { get; set; }
        /// <summary>원본이 ZIP 인지 여부.</summary>
        public bool SourceIsZip { get; set; }
        public bool NeedsBackup { get; set; }
        /// <summary>비어 있으면 갱신/삭제 대상. 채워져 있으면 왜 넘어가는지.</summary>
        public string Problem { get; set; }

        public bool CanInclude
        {
            get { return string.IsNullOrEmpty(Problem); }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // A row with a Problem can never become checked, because a true request turns into
                // false. Setting Problem later does not clear an existing check.
                bool v = value && CanInclude;
                // No event is raised when the value is unchanged, including when true is refused
                // on an excluded row.
                if (_isChecked == v)
                {
                    return;
                }
                _isChecked = v;
                PropertyChangedEventHandler h = PropertyChanged;
                if (h != null)
                {
                    h(this, new PropertyChangedEventArgs("IsChecked"));
                }
            }
        }

        /// <summary>
        /// This raises no change event, so a bound view keeps the text it read first.
        /// </summary>
        public string Note
        {
            get { return Hangul.KeepAll(NoteRaw); }
        }

        private string NoteRaw
        {
            get
            {
                // The order matters. Exclusion outranks the backup note, and the backup note
                // outranks the source kind.
                if (!CanInclude)
                {
                    return "제외: " + Problem;
                }
                if (NeedsBackup)
                {
                    return "ZIP 백업이 없어 만들기 전에 자동으로 백업합니다";
                }
                return SourceIsZip ? "보관된 ZIP 사용" : "보관된 폴더 사용";
            }
        }

        /// <summary>제외된 줄은 Error 색, 나머지는 Ready 색.</summary>
        public Brush NoteBrush
        {
            get { return CanInclude ? UiColors.Ready : UiColors.Error; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
