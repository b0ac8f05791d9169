/*
 * Runs the PC setup window. From it the user can set a wired adapter to a static IP built from a
 * preset plus a typed last octet, or to DHCP, rename the PC, join a Wi-Fi network, write a restore
 * backup file, undo the last adapter change, and delete disconnected devices. Each action handler
 * reads the controls, validates them, asks for confirmation, then runs the service call on a
 * worker task between SetBusy(true) and SetBusy(false). That busy flag disables the action
 * buttons, and the close and navigation paths read it too. OnLoaded must create the preset store
 * before presets and Wi-Fi fields are filled, and the adapter's current settings are saved before
 * any IP change so it can be undone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneNia.Core;
using DorneNia.Ui;
using DorneNia.Connect.Services;

namespace DorneNia.Connect
{
    public partial class ConnectWindow : Window
    {
        /// <summary>
        /// Null when the PresetStore constructor throws in OnLoaded; preset editing and Wi-Fi
        /// saving then check for null and either report an error or skip storing.
        /// </summary>
        private PresetStore _store;
        /// <summary>
        /// Result of the last device scan, empty until one succeeds; it decides the remove button's
        /// label and is the set removed when nothing is selected in the list.
        /// </summary>
        private List<GhostDevice> _devices = new List<GhostDevice>();
        /// <summary>
        /// True from SetBusy(true) until SetBusy(false); the Closing handler and BtnToPrinter_Click
        /// read it, together with _busyName, to warn about the task in progress.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set only after FindGhosts returns without throwing, so a failed scan is retried the next
        /// time the cleanup tab is checked.
        /// </summary>
        private bool _devicesScanned;
        /// <summary>
        /// Only overwritten when SetBusy receives a name, so after SetBusy(false) it still holds
        /// the last task name; it is only shown while _busy is true.
        /// </summary>
        private string _busyName = "PC 세팅";

        public ConnectWindow()
        {
            InitializeComponent();
            Title = "PA-Kit  v" + AppInfo.Version + "  ·  PC 세팅";
            // Caps the window height at the work area minus 20 px, e.g. a 900 px design height on
            // an 860 px work area becomes 840 px; a shorter window is left as is.
            Height = System.Math.Min(Height, System.Windows.SystemParameters.WorkArea.Height - 20);
            Hangul.ApplyTo(this);   // 한글 낱말이 줄 끝에서 갈라지지 않게
            Loaded += OnLoaded;
            // The handler checks program exit first, then screen switching, and only then asks the
            // user. Cancel keeps the window open, and the quit is logged only when closing
            // actually goes ahead.
            Closing += (s, e) =>
            {
                // 프로그램 전체를 끄는 중이면 그대로 닫음(그때는 저장·재렌더 없이 조용히 종료)
                if (WindowShell.IsExiting) return;
                if (WindowShell.IsSwitching) { e.Cancel = true; return; }   // 다른 화면으로 가는 중 — 이어서 닫음
                if (!WindowShell.ConfirmExit(this, _busy ? _busyName : null))
                {
                    e.Cancel = true;
                    return;
                }
                Logger.Info("사용자 종료 (PC 세팅 화면)" + (_busy ? " (진행 중이던 작업: " + _busyName + ")" : ""));
            };
        }

        /// <summary>
        /// Read-only view of _busy for code outside this window.
        /// </summary>
        public bool IsBusy { get { return _busy; } }

        /// <summary>예상 못 한 오류 뒤 화면을 이어 쓸 수 있게 “진행 중” 상태를 되돌림</summary>
        public void RecoverAfterUnexpectedError()
        {
            // Exceptions are swallowed so that recovering from one error cannot raise another.
            try { SetBusy(false); } catch { }
        }

        // ===================================================== 프린터 관리로 이동
        private async void BtnToPrinter_Click(object sender, RoutedEventArgs e)
        {
            // Navigation is refused while a task runs; the notice names both the running task and
            // the target screen.
            if (_busy) { WindowShell.ShowBusyNotice(this, _busyName, "프린터 관리"); return; }
            await WindowShell.ToPrinterAsync();
        }

        // ===================================================== loading / status

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A store that cannot be read is reported with its path and left null, so the rest of
            // the window (adapters, Wi-Fi scan) still loads.
            try
            {
                _store = new PresetStore();
            }
            catch (System.Exception err)
            {
                Logger.Error("PC 세팅: 설정 파일 읽기 실패", err);
                Error("설정 파일(PC_Settings.ini)을 읽지 못했습니다.\n" + AppPaths.ConnectSettingsFile + "\n\n" + err.Message);
                _store = null;
            }
            // With a null store this lists only the two fixed entries and selects the "none"
            // entry.
            ReloadPresets(null);
            CboWifi.Text = (_store != null ? _store.WifiSsid : "") ?? "";
            PwWifi.Password = (_store != null ? _store.WifiPassword : "") ?? "";
            ChkRememberPw.IsChecked = _store != null ? _store.RememberWifiPassword : false;
            // The hint appears only when the file loaded and holds no preset names.
            if (_store != null && _store.Names().Count == 0)
                Status("저장된 프리셋이 없습니다. 프리셋 옆 ＋ 버튼으로 새로 만들어 주세요.");
            // The adapter read and the Wi-Fi scan run one after the other; the scan passes false
            // so it does not overwrite the status line.
            await RefreshAdaptersAsync();
            await ScanWifiAsync(false);
            // 장치 목록은 '장치 정리' 탭을 열 때 스캔
        }

        private void Status(string s) { TxtStatus.Text = s; }

        private void Info(string msg, string title = "알림") { Dialogs.Info(title, msg, this); }
        private void Error(string msg, string title = "확인해 주세요") { Dialogs.Error(title, msg, this); }
        /// <summary>
        /// True only when the user picks the OK button; the cancel label is fixed.
        /// </summary>
        private bool Ask(string msg, string title = "확인", string ok = "확인") { return Dialogs.Confirm(title, msg, ok, "취소", this); }
        private bool AskDanger(string msg, string title, string ok) { return Dialogs.ConfirmDanger(title, msg, ok, "취소", this); }

        // ---- 홈페이지 / 사용설명서 ------------------------------------
        private void BtnHome_Click(object sender, RoutedEventArgs e) { Links.OpenHomepage(this); }

        private void BtnManual_Click(object sender, RoutedEventArgs e)
        {
            // Shown modeless but owned by this window, so it stays above it without blocking it.
            var w = DorneNia.Ui.GuideTexts.ManualWindow();
            w.Owner = this; w.Show();
        }

        // ---- PC 세팅 백업 --------------------
        private async void BtnBackup_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) { WindowShell.ShowBusyNotice(this, _busyName, "PC 세팅 백업"); return; }

            // 1) 무엇이 저장될지 먼저 읽어 사용자에게 보여 줌
            SetBusy(true, "백업할 내용을 읽는 중입니다.", "PC 세팅 백업");
            // The preview is read on a worker thread so the window keeps repainting while it runs.
            var preview = await Task.Run(() => PcBackupService.Preview());
            // Passing an empty string, not null, clears the status line; null would leave the busy
            // text in place.
            SetBusy(false, "");

            // Builds the confirmation text line by line: PC name, one line per wired adapter or a
            // "none" line, and the Wi-Fi names joined by commas.
            var lines = new List<string> { "지금 PC 세팅을 복원 CMD 파일로 저장합니다.",
                                           "나중에 그 파일을 이 PC에서 더블클릭하면 아래 내용으로 되돌립니다. (실행할 때 한 번 더 확인)",
                                           "", "· PC 이름:  " + preview.PcName };
            if (preview.Adapters.Count == 0) lines.Add("· 유선 랜카드:  없음");
            foreach (var a in preview.Adapters) lines.Add("· 유선 " + a);
            lines.Add("· Wi-Fi:  " + (preview.Wifi.Count == 0 ? "저장된 것 없음" : string.Join(", ", preview.Wifi)));
            lines.Add("");
            lines.Add("저장 위치:  Device_Lib\\[PC 세팅 백업]");
            // The password warning is added only when at least one Wi-Fi profile will be written
            // into the file.
            if (preview.Wifi.Count > 0) lines.Add("※ Wi-Fi 비밀번호가 그대로 들어갑니다. 파일을 아무에게나 주지 마세요.");

            if (!Ask(string.Join("\n", lines), "PC 세팅 백업", "백업 파일 만들기")) return;

            // 2) 파일 생성
            SetBusy(true, "백업 파일을 만드는 중입니다.", "PC 세팅 백업");
            // The result carries Success, Message, FilePath and the adapter and Wi-Fi lists used
            // for the counts shown below.
            var result = await Task.Run(() => PcBackupService.Create());
            SetBusy(false);

            if (!result.Success)
            {
                Status("백업 파일을 만들지 못했습니다.");
                Error("백업 파일을 만들지 못했습니다.\n" + result.Message, "백업 실패");
                return;
            }
            Status("백업 파일을 만들었습니다: " + System.IO.Path.GetFileName(result.FilePath));
            // The OK button here is labelled as opening the folder; Explorer's /select argument
            // highlights the new file, and a failure to start it is ignored.
            if (Ask("백업 파일을 만들었습니다.\n\n" + System.IO.Path.GetFileName(result.FilePath) +
                    "\n(랜카드 " + result.Adapters.Count + "개, Wi-Fi " + result.Wifi.Count + "개)" +
                    "\n\n되돌릴 때는 이 파일을 더블클릭하세요.", "백업 완료", "폴더 열기"))
            {
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + result.FilePath + "\""); }
                catch { }
            }
        }

        /// <summary>
        /// A null status leaves the status text unchanged, and a null name keeps the previous
        /// _busyName. The remove and undo buttons go through their own update methods because their
        /// enabled state also depends on devices and saved backups. The cursor override applies to
        /// the whole application until cleared.
        /// </summary>
        private void SetBusy(bool busy, string status = null, string name = null)
        {
            _busy = busy;
            if (name != null) _busyName = name;
            BtnApply.IsEnabled = !busy;            // 이름·IP를 함께 적용
            BtnReboot.IsEnabled = !busy;
            BtnWifi.IsEnabled = !busy;
            BtnScanWifi.IsEnabled = !busy;
            BtnScanDevices.IsEnabled = !busy;
            BtnBackup.IsEnabled = !busy;
            UpdateRemoveButton();
            UpdateUndoButton();
            Mouse.OverrideCursor = busy ? Cursors.AppStarting : null;
            if (status != null) Status(status);
        }

        // ===================================================== tabs / PC 이름

        private void Segment_Checked(object sender, RoutedEventArgs e)
        {
            // Checked fires while InitializeComponent is still building the tree, before every
            // panel field is assigned.
            if (PanelNet == null || PanelWifi == null || PanelClean == null) return;   // 초기화 중
            PanelNet.Visibility = SegNet.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            PanelWifi.Visibility = SegWifi.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            PanelClean.Visibility = SegClean.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
            // 장치 정리를 처음 열 때만 스캔(확장 프린터가 깔리면 장치가 훨씬 많음 — 매번 스캔하지 않음)
            if (SegClean.IsChecked.GetValueOrDefault() && !_devicesScanned && !_busy)
                ScanDevicesAsync();
        }

        /// <summary>
        /// The PC chip shows a pending name as "current → pending". The network chip has three
        /// states: no adapter, cable unplugged, or the address with auto or fixed mode, using "no
        /// address" when IPv4 is empty.
        /// </summary>
        private void UpdateHeader()
        {
            string cur = NetworkService.CurrentPcName;
            string pending = NetworkService.PendingPcName();
            TxtPcChip.Text = pending != null ? cur + "  →  " + pending + " (재부팅 후 적용)" : cur;
            var a = CboAdapter.SelectedItem as AdapterInfo;
            if (a == null) TxtNetChip.Text = "유선 랜카드 없음";
            else if (!a.IsUp) TxtNetChip.Text = a.Name + "  ·  케이블 연결 안 됨";
            else TxtNetChip.Text = (a.IPv4.Length > 0 ? a.IPv4 : "주소 없음") + "  ·  " + (a.IsDhcp ? "자동 IP" : "고정 IP");
        }

        private void DigitsOnly(object sender, TextCompositionEventArgs e)
        {
            // Any typed composition containing a non-digit is rejected whole, e.g. "7a" inserts
            // nothing.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void DigitsOnlyPaste(object sender, DataObjectPastingEventArgs e)
        {
            // A paste is cancelled when the clipboard holds no string or any non-digit character;
            // an empty string passes All and is allowed.
            string text = e.DataObject.GetData(typeof(string)) as string;
            if (text == null || !text.All(char.IsDigit)) e.CancelCommand();
        }

        // ===================================================== presets

        private void ReloadPresets(string select)
        {
            // The two fixed entries always come first and the preset names follow. An unknown or
            // null select value falls back to the "none" entry.
            CboPreset.Items.Clear();
            CboPreset.Items.Add("선택 안함");
            CboPreset.Items.Add("자동 IP (DHCP)");
            if (_store != null)
                foreach (string n in _store.Names()) CboPreset.Items.Add(n);
            CboPreset.SelectedItem = select != null && CboPreset.Items.Contains(select) ? select : "선택 안함";
        }

        /// <summary>선택된 프리셋 이름. DHCP 항목이거나 없으면 null.</summary>
        private string SelectedPresetName
        {
            get
            {
                string sel = CboPreset.SelectedItem as string;
                // The fixed entries are recognised by their display text, so both of them map to
                // null here.
                return sel != null && sel != "선택 안함" && sel != "자동 IP (DHCP)" ? sel : null;
            }
        }

        private bool DhcpSelected { get { return (CboPreset.SelectedItem as string) == "자동 IP (DHCP)"; } }

        private void CboPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // p is null for either fixed entry and when the store failed to load.
            var p = SelectedPresetName != null ? _store?.Get(SelectedPresetName) : null;
            BtnEditPreset.IsEnabled = p != null;                       // ＋ 버튼은 항상 새로 만들기
            BtnDelPreset.IsEnabled = p != null;

            bool dhcp = DhcpSelected;
            // An empty base IP is the signal BtnApply_Click uses to mean no preset is chosen.
            TxtBaseIp.Text = (p != null ? p.BaseIP : null) ?? "";
            TxtBaseIpHint.Text = dhcp ? "자동으로 받기 (DHCP)" : "프리셋을 먼저 고르세요";
            // The hint is visible for both fixed entries and hidden only once a real preset is
            // loaded.
            TxtBaseIpHint.Visibility = p == null ? Visibility.Visible : Visibility.Collapsed;
            // With DHCP the last octet cannot be typed, so BtnApply_Click sees it empty.
            TxtLastIp.IsEnabled = !dhcp;
            TxtSubnet.Text = !dhcp ? (p != null ? p.Subnet : null) ?? "—" : "자동";
            TxtGateway.Text = dhcp ? "자동" : (p != null && p.Gateway.Length > 0 ? p.Gateway : "—");
            TxtDns1.Text = dhcp ? "자동" : (p != null && p.Dns.Length > 0 ? p.Dns : "—");
            TxtDns2.Text = dhcp ? "자동" : (p != null && p.Dns2.Length > 0 ? p.Dns2 : "—");
            // The octet is cleared on every change so an old value is never joined to a new
            // preset's base.
            TxtLastIp.Text = "";
            if (p != null) TxtLastIp.Focus();
        }

        /// <summary>
        /// Turns the "—" placeholder back into an empty string, so a missing gateway or DNS reaches
        /// BtnApply_Click as "" and is shown as "none" or "unchanged".
        /// </summary>
        private static string Val(TextBlock t) { return t.Text == "—" ? "" : t.Text.Trim(); }

        private void BtnNewPreset_Click(object sender, RoutedEventArgs e) { OpenPresetEditor(null); }

        private void BtnEditPreset_Click(object sender, RoutedEventArgs e)
        {
            // Edit is only reachable when BtnEditPreset is enabled, which requires a loaded
            // preset.
            if (SelectedPresetName != null) OpenPresetEditor(_store.Get(SelectedPresetName));
        }

        private void OpenPresetEditor(Preset existing)
        {
            if (_store == null) { Error("설정 파일을 사용할 수 없습니다."); return; }
            // The editor receives the store and saves through it; after OK the list is reloaded
            // and the saved name is reselected.
            var w = new ConnectPresetWindow(_store, existing) { Owner = this };
            if (w.ShowDialog() == true)
            {
                ReloadPresets(w.SavedName);
                Status("[" + w.SavedName + "] 프리셋을 저장했습니다.  (USB의 Device_Lib\\[설정·기록]\\PC_Settings.ini)");
            }
        }

        private void BtnDelPreset_Click(object sender, RoutedEventArgs e)
        {
            string name = SelectedPresetName;
            if (name == null) return;
            if (!AskDanger("[" + name + "] 프리셋을 삭제하시겠습니까?", "프리셋 삭제", "삭제")) return;
            try
            {
                // A delete that throws leaves the list untouched; on success the selection falls
                // back to "none".
                _store.Delete(name);
                ReloadPresets(null);
                Status("[" + name + "] 프리셋을 삭제했습니다.");
            }
            catch (System.Exception err)
            {
                Error("삭제하지 못했습니다.\n" + err.Message);
            }
        }

        // ===================================================== network

        private async Task RefreshAdaptersAsync()
        {
            // Only the adapter name is kept, because the refreshed list holds new objects and the
            // old one is matched back by Name.
            string keep = (CboAdapter.SelectedItem as AdapterInfo) != null ? ((AdapterInfo)CboAdapter.SelectedItem).Name : null;
            List<AdapterInfo> list;
            // A failed read is treated like having no wired adapters.
            try { list = await Task.Run(() => NetworkService.GetWiredAdapters()); }
            catch { list = new List<AdapterInfo>(); }

            CboAdapter.Items.Clear();
            foreach (var a in list) CboAdapter.Items.Add(a);
            var sel = list.FirstOrDefault(a => a.Name == keep) ?? list.FirstOrDefault();
            // If the kept name is gone, the first adapter is chosen; an empty list gives null, and
            // UpdateHeader then reports no adapter.
            CboAdapter.SelectedItem = sel;
            UpdateHeader();
        }

        private void CboAdapter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateHeader();
            UpdateUndoButton();     // 선택한 랜카드에 따라 되돌리기 가능 여부가 달라짐
        }

        private void UpdateUndoButton()
        {
            // The button may not exist yet while the window is being initialised.
            if (BtnUndoNet == null) return;
            var a = CboAdapter.SelectedItem as AdapterInfo;
            // Backups are looked up per adapter name, so undo is offered only for an adapter this
            // window has already changed.
            var saved = a != null ? NetBackupStore.Load(a.Name) : null;
            BtnUndoNet.IsEnabled = !_busy && saved != null;
            BtnUndoNet.ToolTip = saved != null
                ? "이전 설정으로 되돌리기  (" + saved.SavedAt.ToString("M월 d일 HH:mm") + "에 바꾸기 전)\n" + saved.Describe()
                : "이전 설정으로 되돌리기\n이 랜카드는 아직 이 프로그램으로 IP를 바꾼 적이 없어 되돌릴 설정이 없습니다.";
        }

        /// <summary>
        /// A failure is only logged; the change that follows still goes ahead, just without a way
        /// back.
        /// </summary>
        private void BackupBeforeChange(AdapterInfo a)
        {
            try
            {
                var before = NetworkService.ReadConfig(a);
                NetBackupStore.Save(before);
                Logger.Info("PC 세팅: 바꾸기 전 설정 보관 [" + a.Name + "] " + before.Short());
            }
            catch (System.Exception e) { Logger.Warn("PC 세팅: 바꾸기 전 설정 보관 실패: " + e.Message); }
        }

        private async void BtnUndoNet_Click(object sender, RoutedEventArgs e)
        {
            var adapter = CboAdapter.SelectedItem as AdapterInfo;
            if (adapter == null) return;
            // The backup is read again here rather than trusted from the button state.
            var saved = NetBackupStore.Load(adapter.Name);
            if (saved == null)
            {
                Info("되돌릴 이전 설정이 없습니다.");
                UpdateUndoButton();
                return;
            }
            // When the current settings already equal the backup, nothing is applied.
            var now = NetworkService.ReadConfig(adapter);
            if (now.SameAs(saved))
            {
                Info("지금 설정이 이전 설정과 같습니다. 되돌릴 내용이 없습니다.\n\n" + saved.Describe(), "이전 설정으로 되돌리기");
                return;
            }
            if (!Ask("[" + adapter.Name + "] 랜카드를 이전 설정으로 되돌리시겠습니까?\n(" + saved.SavedAt.ToString("M월 d일 HH:mm") + "에 바꾸기 전 설정)"
                     + "\n\n지금\n" + now.Describe() + "\n\n되돌릴 설정\n" + saved.Describe(), "이전 설정으로 되돌리기", "되돌리기")) return;

            // 되돌린 뒤에도 다시 되돌릴 수 있도록 지금 설정을 보관
            BackupBeforeChange(adapter);
            // The current settings were stored just above, so the configuration being replaced can
            // itself be restored by a second undo.
            SetBusy(true, "이전 설정으로 되돌리는 중입니다.", "이전 설정으로 되돌리기");
            // ApplyConfig returns null on success and an error text otherwise; the log replaces
            // line breaks so the entry stays on one line.
            string err = await Task.Run(() => NetworkService.ApplyConfig(adapter, saved));
            SetBusy(false);
            Logger.Info("PC 세팅: 이전 설정으로 되돌리기 [" + adapter.Name + "] " + saved.Short() + " → "
                      + (err == null ? "완료" : "실패 " + err.Replace("\n", " ")));

            // DHCP waits 2.5 s and a static address 0.8 s before the adapters are reread, so the
            // header shows the new address.
            await Task.Delay(saved.IpDhcp ? 2500 : 800);   // 주소를 받을 때까지 잠시
            await RefreshAdaptersAsync();

            if (err != null) { Status("이전 설정으로 되돌리지 못했습니다."); Error(err, "되돌리기 실패"); }
            else { Status("이전 설정으로 되돌렸습니다."); Info("이전 설정으로 되돌렸습니다.\n\n" + saved.Describe(), "되돌리기 완료"); }
        }

        private async void BtnRefreshAdapters_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAdaptersAsync();
            Status("랜카드 정보를 새로 읽었습니다.");
        }

        private async Task ScanWifiAsync(bool announce)
        {
            // The button stays off during the scan and is re-enabled only if no other task has set
            // the busy state meanwhile.
            BtnScanWifi.IsEnabled = false;
            string typed = CboWifi.Text;
            List<string> found;
            // A failed scan is treated as finding no networks.
            try { found = await Task.Run(() => WifiService.Scan()); }
            catch { found = new List<string>(); }
            CboWifi.Items.Clear();
            foreach (string s in found) CboWifi.Items.Add(s);
            CboWifi.Text = typed;               // 받아 적으신 이름 유지
            BtnScanWifi.IsEnabled = !_busy;
            if (announce) Status(found.Count > 0
                ? "주변 Wi-Fi " + found.Count + "개를 찾았습니다."
                : "주변 Wi-Fi를 찾지 못했습니다. 무선 랜카드가 켜져 있는지 확인해 주세요.");
        }

        private async void BtnScanWifi_Click(object sender, RoutedEventArgs e)
        {
            Status("주변 Wi-Fi를 찾는 중입니다.");
            await ScanWifiAsync(true);
        }

        /// <summary>비밀번호 저장(선택) → 저장·연결 요청.</summary>
        private async void BtnWifi_Click(object sender, RoutedEventArgs e)
        {
            // The network name is trimmed, but the password is used exactly as typed.
            string ssid = (CboWifi.Text ?? "").Trim();
            string pw = PwWifi.Password;
            if (ssid.Length == 0) { Error("Wi-Fi 이름을 고르거나 입력해 주세요.", "입력 누락"); return; }
            // Returns an error message, or null when the password is acceptable.
            string bad = WifiService.ValidatePassword(pw);
            if (bad != null) { Error(bad, "입력 확인"); return; }
            // An empty password is only allowed after confirming that the network is an open one.
            if (pw.Length == 0 && !Ask("암호가 비어 있습니다.\n암호 없는(개방형) Wi-Fi로 연결하시겠습니까?", "암호 없음", "연결")) return;

            // A failure to store the Wi-Fi details is reported, but the connection is still
            // attempted.
            try { if (_store != null) _store.SaveWifi(ssid, pw, ChkRememberPw.IsChecked == true); }
            catch (System.Exception w) { Error("Wi-Fi 정보를 저장하지 못했습니다: " + w.Message, "저장 실패"); }

            SetBusy(true, "[" + ssid + "]에 연결하는 중입니다.", "Wi-Fi 연결");
            // Returns null on success; the success message only says the request was made.
            string err = await Task.Run(() => WifiService.SaveAndConnect(ssid, pw));
            SetBusy(false);

            if (err != null)
            {
                Logger.Warn("PC 세팅: Wi-Fi 연결 실패: " + ssid + " / " + err);
                Status("Wi-Fi에 연결하지 못했습니다.");
                Error(err, "Wi-Fi 연결 실패");
            }
            else
            {
                Logger.Info("PC 세팅: Wi-Fi 저장·연결 요청: " + ssid);
                Status("[" + ssid + "] 연결을 요청했습니다. 다음부터는 자동으로 연결됩니다.");
            }
        }

        // ===================================================== ghost device cleanup

        private async void ScanDevicesAsync()
        {
            // This is async void, so callers cannot await it, and the busy state blocks other
            // actions until it finishes. The old list is removed first so stale devices are not
            // shown during the scan.
            SetBusy(true, "연결 안 된 장치를 찾는 중입니다.", "장치 검색");
            LstDevices.ItemsSource = null;
            TxtDeviceEmpty.Text = "찾는 중입니다…";
            TxtDeviceEmpty.Visibility = Visibility.Visible;
            TxtDeviceHead.Text = "연결 안 된 장치";
            try
            {
                var list = await Task.Run(() => DeviceCleanupService.FindGhosts());
                _devices = list;
                _devicesScanned = true;
            }
            catch (System.Exception e)
            {
                Logger.Error("PC 세팅: 장치 목록 읽기 실패", e);
                _devices = new List<GhostDevice>();
                TxtDeviceEmpty.Text = "장치 목록을 읽지 못했습니다.\n" + e.Message;
                // On failure _devicesScanned keeps its old value and the empty-list message shows
                // the error text.
                SetBusy(false, "장치 목록을 읽지 못했습니다.");
                return;
            }
            // The list is replaced, not changed in place, by assigning a new ItemsSource.
            LstDevices.ItemsSource = _devices;
            TxtDeviceHead.Text = "연결 안 된 장치 " + _devices.Count + "개";
            if (_devices.Count == 0) TxtDeviceEmpty.Text = "정리할 장치가 없습니다.";
            else TxtDeviceEmpty.Visibility = Visibility.Collapsed;
            SetBusy(false, "연결 안 된 장치 " + _devices.Count + "개를 찾았습니다."
                + (DeviceCleanupService.CanRemove ? "" : "  (32비트로 실행 중이라 삭제할 수 없습니다)"));
        }

        private void BtnScanDevices_Click(object sender, RoutedEventArgs e) { ScanDevicesAsync(); }

        private void LstDevices_SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateRemoveButton(); }

        private void UpdateRemoveButton()
        {
            if (BtnRemoveDevices == null) return;
            // The label follows the selection, e.g. two selected gives "delete selected (2)", and
            // none selected gives "delete all" with the full count.
            int selected = LstDevices.SelectedItems.Count;
            BtnRemoveDevices.Content = selected > 0 ? "선택 장치 삭제 (" + selected + "개)"
                : (_devices.Count > 0 ? "모두 삭제 (" + _devices.Count + "개)" : "삭제할 장치 없음");
            // Whether the button is enabled does not depend on the selection: it needs not busy,
            // at least one device, and a process that is allowed to remove devices.
            BtnRemoveDevices.IsEnabled = !_busy && _devices.Count > 0 && DeviceCleanupService.CanRemove;
        }

        private async void BtnRemoveDevices_Click(object sender, RoutedEventArgs e)
        {
            // A snapshot is taken so that a later rescan replacing _devices does not change the
            // set being removed.
            var selected = LstDevices.SelectedItems.Count > 0
                ? LstDevices.SelectedItems.Cast<GhostDevice>().ToList()
                : _devices.ToList();
            if (selected.Count == 0) return;
            if (!AskDanger("연결 안 된 장치 " + selected.Count + "개를 삭제하시겠습니까?\n"
                         + "장치를 다시 연결하면 새 장치로 자동 설치됩니다.", "장치 삭제", "삭제")) return;

            int total = selected.Count;
            SetBusy(true, "장치를 삭제하는 중입니다.  0 / " + total, "장치 삭제");
            System.Tuple<int, List<string>> result;
            try
            {
                // Progress is reported from the worker thread and marshalled to the UI thread with
                // BeginInvoke, e.g. "3 / 5". The result pairs the number removed with a list of
                // failure messages.
                result = await Task.Run(() => DeviceCleanupService.Remove(selected, done =>
                    Dispatcher.BeginInvoke(new System.Action(() => Status("장치를 삭제하는 중입니다.  " + done + " / " + total)))));
            }
            catch (System.Exception er)
            {
                // An exception counts as nothing removed, with one failure message.
                result = System.Tuple.Create(0, new List<string> { er.Message });
            }
            SetBusy(false);
            // The log keeps at most 10 failures. The dialog shows at most 15, then "..." when more
            // remain, e.g. 20 failures show 15 lines and "...".
            Logger.Info("PC 세팅: 장치 정리: " + result.Item1 + "개 삭제, 실패 " + result.Item2.Count + "개"
                      + (result.Item2.Count > 0 ? " / " + string.Join(" | ", result.Item2.Take(10)) : ""));

            string done2 = "장치 " + result.Item1 + "개를 삭제했습니다.";
            if (result.Item2.Count > 0)
            {
                done2 += "\n\n삭제하지 못한 장치 " + result.Item2.Count + "개:\n"
                       + string.Join("\n", result.Item2.Take(15)) + (result.Item2.Count > 15 ? "\n..." : "");
                Error(done2, "장치 정리 결과");
            }
            else Info(done2, "장치 정리 결과");

            // The rescan is not awaited; the adapter list is read again at the same time because
            // removing devices may change which adapters appear.
            ScanDevicesAsync();
            await RefreshAdaptersAsync();   // 랜카드가 다시 잡혔을 수 있으니
        }

        // ===================================================== 적용 (IP + PC 이름을 함께)

        private async void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // The base IP, subnet, gateway and DNS come from the read-only fields filled by
            // CboPreset_SelectionChanged. ip stays null unless a static address is validated.
            var adapter = CboAdapter.SelectedItem as AdapterInfo;
            string baseIp = TxtBaseIp.Text.Trim();
            string lastPart = TxtLastIp.Text.Trim();
            string pcName = TxtPcName.Text.Trim();
            string subnet = Val(TxtSubnet), gw = Val(TxtGateway), d1 = Val(TxtDns1), d2 = Val(TxtDns2);
            string ip = null;

            bool dhcp = DhcpSelected;

            // DHCP needs an adapter straight away; the static path checks for one only after its
            // own input checks.
            if (dhcp && adapter == null)
            {
                Error("유선 랜카드를 찾지 못했습니다.\n랜카드가 '사용 안 함' 상태인지 확인한 뒤 새로고침을 눌러 주세요.");
                return;
            }

            // --- 검증 (바꿀 내용이 하나라도 있으면 유효해야 한다) ---
            if (!dhcp && (baseIp.Length > 0 || lastPart.Length > 0))
            {
                // These checks run only for a non-DHCP entry with a base or an octet. With both
                // empty, only a rename can happen.
                if (baseIp.Length == 0) { Error("네트워크 프리셋을 먼저 골라 주세요.", "입력 누락"); return; }
                if (lastPart.Length == 0) { Error("IP 주소 끝자리를 입력해 주세요.", "입력 누락"); TxtLastIp.Focus(); return; }
                int last;
                // The octet must be 1 to 254, so "0" or "255" is rejected.
                if (!int.TryParse(lastPart, out last) || last < 1 || last > 254)
                { Error("IP 주소 끝자리는 1~254 사이의 숫자여야 합니다.", "입력 확인"); TxtLastIp.Focus(); return; }
                ip = baseIp + last;
                if (!NetworkService.IsValidIPv4(ip)) { Error("IP 주소 형식이 올바르지 않습니다: " + ip + "\n프리셋의 IP 앞자리를 확인해 주세요."); return; }
                if (!NetworkService.IsValidIPv4(subnet)) { Error("서브넷 마스크가 올바르지 않습니다. 프리셋을 수정해 주세요."); return; }
                if (adapter == null)
                { Error("유선 랜카드를 찾지 못했습니다.\n랜카드가 '사용 안 함' 상태인지 확인한 뒤 새로고침을 눌러 주세요."); return; }
            }

            // A rename needs a non-empty name that differs, ignoring case, from both the current
            // and the pending name; e.g. current "LAB-01" and typed "lab-01" gives no rename.
            bool rename = pcName.Length > 0
                       && !string.Equals(pcName, NetworkService.CurrentPcName, System.StringComparison.OrdinalIgnoreCase)
                       && !string.Equals(pcName, NetworkService.PendingPcName(), System.StringComparison.OrdinalIgnoreCase);
            // The name is validated even when it matches the current name and no rename will
            // happen.
            if (pcName.Length > 0)
            {
                string why = NetworkService.ValidatePcName(pcName);
                if (why != null) { Error(why, "PC 이름 확인"); TxtPcName.Focus(); return; }
            }

            // If IP and DNS are both already automatic, DHCP is dropped; the run then continues as
            // a rename only, or stops when no rename is needed.
            if (dhcp)
            {
                var now = NetworkService.ReadConfig(adapter);
                if (now.IpDhcp && now.DnsDhcp)
                {
                    if (!rename) { Info("[" + adapter.Name + "] 랜카드는 이미 자동 IP(DHCP)입니다. 바꿀 내용이 없습니다."); return; }
                    dhcp = false;   // PC 이름만 바꾸면 됨
                }
            }

            // Reached when there is no static IP, no DHCP and no rename; the message depends on
            // whether a name was typed.
            if (ip == null && !dhcp && !rename)
            {
                Info(pcName.Length > 0
                    ? "PC 이름이 이미 [" + pcName + "]입니다. 바꿀 내용이 없습니다."
                    : "바꿀 내용이 없습니다.\n네트워크 프리셋과 IP 끝자리, 또는 PC 이름을 입력해 주세요.");
                return;
            }

            // --- 확인 ---
            var lines = new List<string> { "다음 내용으로 적용하시겠습니까?\n" };
            if (dhcp)
            {
                lines.Add("· 랜카드:  " + adapter.Name);
                lines.Add("· IP 주소:  자동으로 받기 (DHCP)");
                lines.Add("· DNS:  자동으로 받기");
            }
            // ip is set only when dhcp was false, so at most one of these two adapter blocks is
            // added.
            if (ip != null)
            {
                lines.Add("· 랜카드:  " + adapter.Name);
                lines.Add("· IP 주소:  " + ip + "  (서브넷 " + subnet + ")");
                lines.Add("· 게이트웨이:  " + (gw.Length > 0 ? gw : "없음"));
                lines.Add("· DNS:  " + (d1.Length > 0 ? d1 : "바꾸지 않음") + (d2.Length > 0 ? ",  " + d2 : ""));
            }
            if (rename)
                lines.Add("· PC 이름:  " + NetworkService.CurrentPcName + "  →  " + pcName + "  (재부팅 후 적용)");
            if (!Ask(string.Join("\n", lines), "IP · PC 이름 적용", "적용")) return;

            // --- 실행 ---
            var results = new List<string>();
            bool anyFail = false;

            // The duplicate check is skipped when the address already belongs to this PC, which
            // would otherwise answer itself.
            if (ip != null && !NetworkService.IsLocalAddress(ip))
            {
                SetBusy(true, ip + " 주소를 다른 장치가 쓰고 있는지 확인하는 중입니다.", "IP 주소 중복 확인");
                bool clash = await Task.Run(() => NetworkService.SomeoneAnswers(ip));
                SetBusy(false);
                if (clash && !AskDanger(ip + " 주소에 이미 응답하는 장치가 있습니다.\n"
                                      + "IP 주소가 겹치면 두 장치 모두 인터넷이 끊길 수 있습니다.\n\n그래도 적용하시겠습니까?",
                                       "IP 주소 중복 의심", "그래도 적용"))
                { Status("적용을 취소했습니다."); return; }
            }

            // 되돌릴 수 있도록, 바꾸기 전 설정을 먼저 보관
            if (ip != null || dhcp) BackupBeforeChange(adapter);

            SetBusy(true, "설정을 적용하는 중입니다.", "IP · PC 이름 적용");
            // The steps run in order (DHCP or static IP, then rename); a failure is recorded and
            // the later steps still run.
            if (dhcp)
            {
                string err = await Task.Run(() => NetworkService.ApplyDhcp(adapter));
                if (err == null) results.Add("✓ 자동 IP(DHCP)로 바꿈 — 주소를 받는 데 몇 초 걸릴 수 있습니다");
                else { results.Add("✕ " + err); anyFail = true; }
            }
            if (ip != null)
            {
                // The adapter name is copied into a local string for the worker lambda.
                string name = adapter.Name;
                string err = await Task.Run(() => NetworkService.ApplyStaticIp(name, ip, subnet, gw, d1, d2));
                if (err == null) results.Add("✓ IP 주소 " + ip + " 적용 완료");
                else { results.Add("✕ " + err); anyFail = true; }
            }
            if (rename)
            {
                string err = await Task.Run(() => NetworkService.RenamePc(pcName));
                if (err == null) results.Add("✓ PC 이름 " + pcName + " 적용 완료 (재부팅 후 바뀜)");
                else { results.Add("✕ " + err); anyFail = true; }
            }
            SetBusy(false);
            Logger.Info("PC 세팅: IP · PC 이름 적용: " + string.Join(" / ", results.Select(r => r.Replace("\n", " "))));

            // Only DHCP waits before the reread, since the new address has to be obtained.
            if (dhcp) await System.Threading.Tasks.Task.Delay(2500);  // 주소를 받을 때까지 잠시
            await RefreshAdaptersAsync();

            // After a successful rename the reboot offer replaces the result dialog; with any
            // failure the full results are shown instead.
            if (rename && !anyFail)
            {
                Status("적용을 마쳤습니다. PC 이름은 재부팅해야 바뀝니다.");
                string msg = string.Join("\n", results) + "\n\nPC 이름은 재부팅해야 바뀝니다. 지금 재부팅하시겠습니까?";
                if (Ask(msg, "적용 완료", "지금 재부팅")) RebootNow();
                return;
            }
            if (anyFail) { Status("일부 설정을 적용하지 못했습니다."); Error(string.Join("\n\n", results), "적용 결과"); }
            else { Status("적용을 마쳤습니다."); Info(string.Join("\n", results), "적용 완료"); }
        }

        // ===================================================== reboot

        private void BtnReboot_Click(object sender, RoutedEventArgs e)
        {
            if (AskDanger("지금 PC를 재부팅하시겠습니까?\n\n열려 있는 프로그램은 저장되지 않고 모두 닫힙니다.\n저장하지 않은 문서가 있으면 먼저 저장하세요.", "재부팅 경고", "재부팅"))
                RebootNow();
        }

        /// <summary>로그를 남기고 재부팅한다.</summary>
        private void RebootNow()
        {
            Logger.Info("PC 세팅: 재부팅 실행");
            // Logged before the call, so the entry is written even though the reboot closes the
            // program.
            NetworkService.Reboot();
        }
    }
}
