/*
 * Adds or edits one network preset. The constructor fills the text boxes from an existing preset,
 * if one is given, and remembers its name. The save handler trims and checks each field in a fixed
 * order. On the first failure it warns, focuses the offending box and returns, so the window stays
 * open with the input intact. If every check passes, it builds a Preset and passes it to the store
 * together with the old name. A store exception is shown with the file path and also leaves the
 * window open. Only a successful save sets SavedName and DialogResult.
 */
using System.Windows;

using DorneNia.Ui;
using DorneNia.Connect.Services;

namespace DorneNia.Connect
{
    /// <summary>네트워크 프리셋 추가·수정. 저장에 성공하면 SavedName에 최종 이름을
    /// 담아 DialogResult=true로 닫는다. 실패하면 창을 열어 둔 채 이유를 알린다 —
    /// 입력한 값을 다시 쓰지 않게 하려는 것이다.</summary>
    public partial class ConnectPresetWindow : Window
    {
        private readonly PresetStore _store;
        /// <summary>
        /// Null when creating a new preset; it lets the duplicate check accept the preset's own
        /// name and is passed to Save.
        /// </summary>
        private readonly string _oldName;

        /// <summary>저장된 프리셋 이름(대화 상자가 true를 돌려준 뒤에만 쓸모가 있다).</summary>
        public string SavedName { get; private set; }

        public ConnectPresetWindow(PresetStore store, Preset existing)
        {
            InitializeComponent();
            Hangul.ApplyTo(this);
            _store = store;
            if (existing != null)
            {
                _oldName = existing.Name;
                Title = "네트워크 프리셋 수정";
                TxtTitle.Text = "프리셋 수정";
                TxtName.Text = existing.Name;
                // BaseIP is kept with a trailing dot, so "192.168.0." is shown as "192.168.0"; the
                // save handler appends the dot again.
                TxtBase.Text = existing.BaseIP.TrimEnd('.');
                TxtSub.Text = existing.Subnet;
                TxtGw.Text = existing.Gateway;
                TxtD1.Text = existing.Dns;
                TxtD2.Text = existing.Dns2;
            }
            else
            {
                Title = "새 네트워크 프리셋";
            }
            // Selecting the whole name lets the user overwrite it by typing as soon as the window
            // appears.
            Loaded += delegate { TxtName.Focus(); TxtName.SelectAll(); };
        }

        private void Warn(string msg)
        {
            Dialogs.Info("입력 확인", msg, this);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtName.Text.Trim();
            string baseIp = TxtBase.Text.Trim().TrimEnd('.');
            string subnet = TxtSub.Text.Trim();
            string gw = TxtGw.Text.Trim();
            string dns = TxtD1.Text.Trim();
            string dns2 = TxtD2.Text.Trim();

            // "WiFi" is rejected in any letter case, while the other two reserved names are
            // rejected only on an exact match.
            if (name.Length == 0 || name.IndexOfAny(new[] { '[', ']', '=' }) >= 0
                || string.Equals(name, "WiFi", System.StringComparison.OrdinalIgnoreCase)
                || name == "선택 안함" || name == "자동 IP (DHCP)")
            { Warn("프리셋 이름이 비어 있거나 쓸 수 없는 이름입니다.\n( [ ] = 문자와 'WiFi', '선택 안함', '자동 IP (DHCP)'는 쓸 수 없습니다)"); TxtName.Focus(); return; }
            // 이름 비교는 대소문자를 무시한다
            if (!string.Equals(name, _oldName, System.StringComparison.OrdinalIgnoreCase) && _store.Exists(name))
            { Warn("같은 이름의 프리셋이 이미 있습니다."); TxtName.Focus(); return; }
            if (!NetworkService.IsValidIPv4(baseIp + ".1")) { Warn("IP 앞자리는 '192.168.0'처럼 숫자 세 개를 점으로 이어 입력해 주세요."); TxtBase.Focus(); return; }
            if (!NetworkService.IsValidIPv4(subnet)) { Warn("서브넷 마스크 형식이 올바르지 않습니다."); TxtSub.Focus(); return; }
            // Gateway and both DNS fields are optional; empty values skip the format check.
            if (gw.Length > 0 && !NetworkService.IsValidIPv4(gw)) { Warn("게이트웨이 형식이 올바르지 않습니다."); TxtGw.Focus(); return; }
            if (dns.Length > 0 && !NetworkService.IsValidIPv4(dns)) { Warn("기본 DNS 형식이 올바르지 않습니다."); TxtD1.Focus(); return; }
            if (dns2.Length > 0 && !NetworkService.IsValidIPv4(dns2)) { Warn("보조 DNS 형식이 올바르지 않습니다."); TxtD2.Focus(); return; }
            // This runs after the format checks, so a malformed secondary DNS is reported before a
            // missing primary.
            if (dns2.Length > 0 && dns.Length == 0) { Warn("보조 DNS만 입력할 수는 없습니다. 기본 DNS를 먼저 입력해 주세요."); TxtD1.Focus(); return; }

            var p = new Preset { Name = name, BaseIP = baseIp + ".", Subnet = subnet, Gateway = gw, Dns = dns, Dns2 = dns2 };
            // For a new preset _oldName is null.
            try { _store.Save(p, _oldName); }
            catch (System.Exception ex)
            {
                // 예외가 밖으로 새지 않게 막고, 창은 열어 둔다.
                Dialogs.Error("저장하지 못했습니다", _store.FilePath + "\n\n" + ex.Message + "\n\nUSB가 쓰기 금지 상태인지 확인해 주세요.", this);
                return;
            }
            SavedName = name;
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }
    }
}
