/*
 * Drives the printer-management window: it lists printers from a local driver library, installs
 * them, backs up installed drivers to ZIPs, builds install CMD files, manages a scan server and
 * repairs or resets the spooler. Long actions share one busy slot, `_busyName`. `TryBegin` (or a
 * direct assignment) claims it, and `EndOperation` releases it and replays any search typed in the
 * meantime. Each list load is numbered through `_loadSeq`, so only the newest load fills the grid.
 * `SetStatus` drives the status bar; its Working state adds an elapsed-time suffix and a spinner.
 * Timers poll spooler and scan-server state every 8 seconds, debounce search by 250 ms and tick
 * the elapsed counter once a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using DorneNia.Core;
using DorneNia.Models;
using DorneNia.Services;
using DorneNia.Settings;
using DorneNia.Ui;

namespace DorneNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rows bound to PrinterGrid. ApplyList replaces them wholesale, and PrinterGrid_Sorting
        /// reorders them in place, because the grid's built-in sorting is cancelled there.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<PrinterEntry> _rows = new System.Collections.ObjectModel.ObservableCollection<PrinterEntry>();
        /// <summary>
        /// Rows bound to DriverGrid. Only ScanDriversAsync fills this list, so it stays empty until
        /// the first driver scan.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<DriverEntry> _drivers = new System.Collections.ObjectModel.ObservableCollection<DriverEntry>();
        /// <summary>
        /// Plain header text of each DriverGrid column, captured once in the constructor before any
        /// arrow is appended, so UpdateDriverSortGlyphs can rebuild headers without stacking
        /// arrows.
        /// </summary>
        private readonly Dictionary<DataGridColumn, string> _driverHeaderBase = new Dictionary<DataGridColumn, string>();
        /// <summary>
        /// Plain header text of each PrinterGrid column, captured in the constructor;
        /// UpdateSortGlyphs always rebuilds headers from these values plus at most one arrow.
        /// </summary>
        private readonly Dictionary<DataGridColumn, string> _headerBase = new Dictionary<DataGridColumn, string>();
        /// <summary>
        /// Column and direction of the last DriverGrid sort; null means unsorted. ScanDriversAsync
        /// clears both after every scan because new rows arrive in service order.
        /// </summary>
        private DataGridColumn _driverSortColumn;
        private bool _driverSortDesc;
        /// <summary>
        /// Stays false until the first driver scan finishes. UpdateDriverCount,
        /// BackupSelectButton_Click and DriverCmdButton_Click use it to ask for a scan first.
        /// </summary>
        private bool _driversScanned;
        /// <summary>
        /// Filter behind the rows on screen. UpdateCount uses it to choose between the "no
        /// printers" hint (empty filter) and the "no search results" text.
        /// </summary>
        private string _currentFilter = "";
        /// <summary>
        /// Eight-second poll that refreshes both the spooler indicator and the scan-server panel.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _spoolerTimer;
        /// <summary>
        /// Search debounce: every keystroke restarts it, and the tick stops it before searching, so
        /// one search runs 250 ms after typing pauses.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchTimer;
        /// <summary>
        /// Column and direction of the last PrinterGrid sort; ApplyList resets them through
        /// ResetSortState whenever the rows are replaced.
        /// </summary>
        private DataGridColumn _sortColumn;
        private bool _sortDesc;
        /// <summary>
        /// Raised while LocationButton_Click writes the search box itself, so SearchBox_TextChanged
        /// does not queue a second, debounced search for the same text.
        /// </summary>
        private bool _suppressSearch;
        /// <summary>
        /// Incremented by every LoadListAsync call; a load whose number is no longer the latest
        /// discards its result instead of overwriting newer rows.
        /// </summary>
        private int _loadSeq;
        /// <summary>
        /// False until the first list is applied, which keeps the empty-list hint hidden while the
        /// first load is still running.
        /// </summary>
        private bool _listLoaded;
        /// <summary>
        /// Status text without the elapsed-time suffix; SetStatus compares against it to decide
        /// whether the stopwatch restarts.
        /// </summary>
        private string _statusBase = "";
        private bool _statusWorking;
        /// <summary>
        /// Measures time since the current Working text was first shown; RenderStatus reads it once
        /// a second through _elapsedTimer.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _statusWatch = new System.Diagnostics.Stopwatch();
        private System.Windows.Threading.DispatcherTimer _elapsedTimer;
        /// <summary>
        /// Name of the running operation, or null when idle. IsBusy, TryBegin, search deferral, the
        /// scan-update prompt and the close confirmation all read it.
        /// </summary>
        private string _busyName;
        /// <summary>
        /// Set when a search is typed while another operation holds the busy slot; EndOperation
        /// consumes it and restarts the debounce timer.
        /// </summary>
        private bool _searchPending;
        /// <summary>
        /// Row the context-menu commands act on. A right-click sets it from the row under the
        /// pointer; a keyboard-opened menu sets it from the selected row.
        /// </summary>
        private PrinterEntry _menuEntry;
        /// <summary>
        /// This PC's address shown in the scan panel and the scan guide. RefreshScanState fills it
        /// lazily and ScanGuideButton_Click refreshes it.
        /// </summary>
        private string _scanIp = "";
        /// <summary>
        /// Pending scan-server update reported by ScanServiceManager.CheckUpdate, or null when
        /// there is nothing to offer. RefreshScanState reads it to annotate the panel, and
        /// uninstalling clears it.
        /// </summary>
        private ScanUpdateInfo _scanUpdate;
        /// <summary>
        /// Ensures the startup prompt to update the scan server is shown at most once per window.
        /// </summary>
        private bool _scanUpdateAsked;
        /// <summary>
        /// Once true, Window_Closing lets the close go through without asking. It is set after the
        /// user confirms exit or through SkipCloseConfirm.
        /// </summary>
        private bool _closeConfirmed;

        /// <summary>
        /// Wires the grids, the status bar, the timers and the startup sequence. The first printer
        /// query is deliberately left to the Loaded handler.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Runs first so the size from XAML is clamped to the screen before anything else lays
            // out.
            FitToScreen();
            VersionText.Text = "v" + AppInfo.Version;
            Title = "PA-Kit  v" + AppInfo.Version + "  ·  프린터 관리";
            PcText.Text = "이 컴퓨터: " + System.Environment.MachineName + (SystemCheckService.IsAdministrator() ? "  /  관리자 권한" : "  /  일반 권한 (기능 제한)");
            PrinterGrid.ItemsSource = _rows;
            // Records each header's plain text before any sort arrow is added; UpdateSortGlyphs
            // depends on this snapshot.
            foreach (DataGridColumn c in PrinterGrid.Columns)
            {
                _headerBase[c] = c.Header as string ?? "";
            }
            // Runs while _listLoaded is still false, so the count shows zero and the empty-list
            // hint stays hidden during the first load.
            UpdateCount();
            DriverGrid.ItemsSource = _drivers;
            foreach (DataGridColumn c in DriverGrid.Columns)
            {
                _driverHeaderBase[c] = c.Header as string ?? "";
            }
            // Builds the vendor-link and error-tip buttons from the current settings.
            BuildToolButtons();
            // Starts an async refresh of the scan-server panel right away, independent of the
            // printer-list load.
            RefreshScanState();
            Hangul.ApplyTo(this);
            SetStatus(UiState.Ready, "프로그램이 준비되었습니다.", "대기");
            // One-second tick that only re-renders while an operation is Working, which keeps the
            // elapsed seconds in the status line current.
            _elapsedTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _elapsedTimer.Tick += delegate
            {
                if (_statusWorking)
                {
                    RenderStatus();
                }
            };
            _elapsedTimer.Start();

            _spoolerTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            // Each poll waits for the spooler query, then starts a scan-state refresh without
            // awaiting it.
            _spoolerTimer.Tick += async delegate { await RefreshSpoolerAsync(); RefreshScanState(); };
            _searchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // Stopping first turns the repeating timer into a one-shot, so each pause in typing
            // triggers exactly one search.
            _searchTimer.Tick += async delegate
            {
                _searchTimer.Stop();
                await DoSearchAsync();
            };
            // 창이 완전히 뜬 뒤 첫 목록 조회를 실행한다 (초기화 중 Winspool 쿼리 금지)
            Loaded += async delegate
            {
                // Starts the spooler query without awaiting it, so it runs alongside the first
                // list load. It is awaited afterwards so it finishes before the update check.
                Task spooler = RefreshSpoolerAsync();
                _spoolerTimer.Start();
                await InitialLoadAsync();
                await spooler;
                // 이미 깔린 스캔 서버가 새 버전인지 확인은 맨 나중에 한다 (목록 조회와 겹치지 않게)
                await CheckScanUpdateAsync(true);
            };
            // Stops all three timers so no tick touches the window after it has closed.
            Closed += delegate
            {
                _spoolerTimer.Stop();
                _searchTimer.Stop();
                _elapsedTimer.Stop();
            };
        }

        /// <summary>
        /// Shrinks the window to fit the work area with 24 px to spare, and sets the height from
        /// the width at a 0.87 ratio. For example, a 1400-wide window on a 1366×728 work area
        /// becomes 1342 wide and min(1168, 704) = 704 high.
        /// </summary>
        private void FitToScreen()
        {
            Rect wa = SystemParameters.WorkArea;
            Width = Math.Min(Width, wa.Width - 24);
            Height = Math.Min(Math.Round(Width * 0.87), wa.Height - 24);
            // Lowers the minimum sizes to the new size; WPF gives MinWidth and MinHeight
            // precedence over Width and Height, so stale minimums would enlarge the window again.
            MinWidth = Math.Min(MinWidth, Width);
            MinHeight = Math.Min(MinHeight, Height);
        }

        /// <summary>
        /// Sets colour and text for the status line. An optional progress word is appended after a
        /// middle dot; for example, message "Loading" with progress "busy" shows as "Loading  ·
        /// busy".
        /// </summary>
        public void SetStatus(UiState state, string message, string progress = null)
        {
            StatusText.Foreground = UiColors.ForState(state);
            string next = string.IsNullOrEmpty(progress) ? message : message + "  ·  " + progress;
            bool working = state == UiState.Working;
            if (working)
            {
                // 문구가 바뀌면 경과 시간을 처음부터 센다.
                if (!_statusWorking || next != _statusBase)
                {
                    _statusWatch.Restart();
                }
            }
            // Any non-Working state freezes the stopwatch, and RenderStatus then shows the plain
            // text without a time suffix.
            if (!working)
            {
                _statusWatch.Stop();
            }
            _statusBase = next;
            _statusWorking = working;
            RenderStatus();
            // The spinner follows the Working flag; Start and Stop both return early when it is
            // already in the requested state.
            if (_statusWorking)
            {
                StartSpinner();
            }
            else
            {
                StopSpinner();
            }
        }

        /// <summary>
        /// While Working, appends the elapsed time: seconds only below 60, otherwise minutes and
        /// seconds. For example, 75 seconds renders as 1 minute 15 seconds.
        /// </summary>
        private void RenderStatus()
        {
            if (_statusWorking)
            {
                int sec = (int)_statusWatch.Elapsed.TotalSeconds;
                StatusText.Text = _statusBase + "  ·  " + (sec < 60 ? sec + "초" : (sec / 60) + "분 " + (sec % 60) + "초");
            }
            else
            {
                StatusText.Text = _statusBase;
            }
        }

        /// <summary>
        /// Shows the spinner and starts an endless 0-to-360 degree rotation every 0.9 s. The
        /// visibility check keeps repeated Working updates from restarting the animation.
        /// </summary>
        private void StartSpinner()
        {
            if (Spinner.Visibility == Visibility.Visible)
            {
                return;
            }
            Spinner.Visibility = Visibility.Visible;
            var spin = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.9)));
            spin.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            SpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spin);
        }

        private void StopSpinner()
        {
            if (Spinner.Visibility != Visibility.Visible)
            {
                return;
            }
            // Passing null removes the animation from AngleProperty, so the angle falls back to
            // its base value before the spinner is hidden.
            SpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            Spinner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reads spooler state off the UI thread and paints the text and dot. Failures are only
        /// logged, so the 8-second poll keeps trying.
        /// </summary>
        private async Task RefreshSpoolerAsync()
        {
            try
            {
                SpoolerState state = await Task.Run(delegate { return SystemCheckService.GetSpoolerState(); });
                SpoolerText.Text = state.Text;
                SpoolerDot.Fill = state.Running ? UiColors.Success : UiColors.Error;
            }
            catch (Exception ex)
            {
                Logger.Warn("스풀러 상태 갱신 실패: " + ex.Message);
            }
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://maker-home.example/");
        }

        /// <summary>
        /// Opens a non-modal guide window with fixed driver-selection text. Setting Owner keeps the
        /// window above this one and closes it together with its owner.
        /// </summary>
        private void RuleButton_Click(object sender, RoutedEventArgs e)
        {
            new TextViewWindow(
                "드라이버 선택 가이드",
                "# 기본 원칙\n" +
                "- 일반 사무용 프린터는 PCL6 또는 제조사 범용 드라이버를 우선 사용합니다. 여러 모델을 한 PC에서 쓸 때 호환성이 좋습니다.\n" +
                "- 스테이플, 부서 코드 같은 제조사 전용 기능이 필요하면 해당 모델의 공식 드라이버를 사용합니다.\n" +
                "\n" +
                "# 제조사별\n" +
                "- 캐논: UFR II를 우선 사용합니다. PCL 옵션이 설치된 장비인지 확인하지 않았다면 PCL 드라이버를 쓰지 않습니다.\n" +
                "- 삼성 · HP · 신도리코 · 쿄세라: PCL6 (범용 드라이버 가능)\n" +
                "- 후지제록스 · 제록스: ART EX 또는 해당 모델의 공식 드라이버\n" +
                "! 제조사 다운로드 페이지는 [스캔 · 도구] 탭의 '제조사 드라이버' 버튼으로 바로 열 수 있습니다.\n" +
                "\n" +
                "# 설치 전 확인\n" +
                "- Windows가 64비트인지와 드라이버가 해당 Windows 버전을 지원하는지 확인합니다.\n" +
                "- IP 주소와 프린터 모델이 실제 장비와 맞는지 확인합니다.\n" +
                "- 드라이버 모델명은 정보 수정 창의 [목록에서 선택]으로 INF 파일에 적힌 이름을 그대로 고르는 것이 가장 정확합니다.\n" +
                "\n" +
                "# 설치 후 인쇄가 안 될 때\n" +
                "- [통신 진단]으로 연결을 확인합니다.\n" +
                "- 드라이버 종류(PCL6 / UFR II 등)와 IP 주소를 다시 확인합니다.\n" +
                "- 그래도 안 되면 우클릭 → [프린터·드라이버 삭제] 후 올바른 드라이버로 다시 설치합니다.")
            { Owner = this }.Show();
        }

        /// <summary>
        /// Shows the manual window built by GuideTexts.ManualWindow, owned by this window.
        /// </summary>
        private void ManualButton_Click(object sender, RoutedEventArgs e)
        {
            var w = GuideTexts.ManualWindow();
            w.Owner = this;
            w.Show();
        }

        /// <summary>
        /// True while any operation holds the busy slot.
        /// </summary>
        public bool IsBusy
        {
            get { return _busyName != null; }
        }

        /// <summary>
        /// Runs the manual update check from UpdateService when the version chip is clicked.
        /// </summary>
        private async void VersionChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            await UpdateService.ManualCheckAsync(this);
        }

        // 한 번에 한 작업만 실행한다.
        private bool TryBegin(string operation)
        {
            // When the slot is taken, names the running operation to the user and returns false.
            // Callers must then return without calling EndOperation, because that would release
            // the other operation's slot.
            if (_busyName != null)
            {
                Dialogs.Info("작업 진행 중", "[" + _busyName + "] 작업이 진행 중입니다.\n작업이 끝난 뒤 다시 시도해 주세요.", this);
                return false;
            }
            _busyName = operation;
            return true;
        }

        /// <summary>
        /// Releases the busy slot. A search deferred while busy is replayed by restarting the
        /// debounce timer, so it runs 250 ms later with whatever the search box holds then.
        /// </summary>
        private void EndOperation()
        {
            _busyName = null;
            if (_searchPending)
            {
                _searchPending = false;
                _searchTimer.Stop();
                _searchTimer.Start();
            }
        }

        /// <summary>
        /// Brings the window back to an idle, usable state after an error escaped an operation. Any
        /// exception thrown while cleaning up is only logged.
        /// </summary>
        public void RecoverAfterUnexpectedError()
        {
            try
            {
                // Clears the deferred search first so that EndOperation does not start a search
                // right after the error.
                _searchPending = false;
                EndOperation();
                InstallProgress.Visibility = Visibility.Collapsed;
                InstallProgress.Value = 0;
                BackupProgress.Visibility = Visibility.Collapsed;
                BackupProgress.Value = 0;
                SetStatus(UiState.Error, "오류가 발생해 작업을 중단했습니다. 다시 시도할 수 있습니다.", "오류");
            }
            catch (Exception ex)
            {
                Logger.Warn("오류 후 상태 정리 실패: " + ex.Message);
            }
        }

        #region 목록

        // 첫 조회는 창이 완전히 뜬 뒤(Loaded) 실행한다.
        private async Task InitialLoadAsync()
        {
            // Claims the busy slot directly rather than through TryBegin, so no "operation
            // running" dialog can appear for this first load.
            _busyName = "프린터 목록 불러오기";
            try
            {
                SetStatus(UiState.Working, "프린터 목록을 불러오는 중입니다.", "불러오는 중");
                // Loads with an empty filter and passes true for refreshInstalled. A null result
                // means a newer load replaced it, so the status is left to that load.
                PrinterListResult result = await LoadListAsync("", true);
                if (result != null)
                {
                    ReportLoad(result, "프린터 목록이 준비되었습니다.", UiState.Ready, "대기");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("첫 목록 불러오기 실패", ex);
                SetStatus(UiState.Error, "프린터 목록을 불러오지 못했습니다.", "오류");
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Loads the list for a filter and applies it to the grid only if no newer load started in
        /// the meantime. Exceptions from PrinterListService propagate to the caller.
        /// </summary>
        private async Task<PrinterListResult> LoadListAsync(string filter, bool refreshInstalled)
        {
            int seq = ++_loadSeq;
            PrinterListResult result = await PrinterListService.LoadAsync(filter, refreshInstalled);
            // For example, a search starts as load 3 and a refresh as load 4. When load 3
            // completes, _loadSeq is 4, so it returns null and leaves the rows alone.
            if (seq != _loadSeq)
            {
                return null; // 더 최신 조회가 시작됨
            }
            ApplyList(result.Entries, filter);
            return result;
        }

        /// <summary>
        /// A failed read of the installed printers takes priority and turns the status into a
        /// warning, whatever success message the caller passed.
        /// </summary>
        private void ReportLoad(PrinterListResult result, string okMessage, UiState okState, string okProgress)
        {
            if (!result.Installed.Success)
            {
                SetStatus(UiState.Warn, "설치된 프린터 정보를 읽지 못해 '설치 상태'가 정확하지 않을 수 있습니다.", "확인 필요");
            }
            else
            {
                SetStatus(okState, okMessage, okProgress);
            }
        }

        /// <summary>
        /// Swaps in a new set of rows. Handlers are removed from the old rows first, so discarded
        /// entries no longer trigger UpdateCount.
        /// </summary>
        private void ApplyList(List<PrinterEntry> entries, string filter)
        {
            foreach (PrinterEntry row in _rows)
            {
                row.PropertyChanged -= Entry_PropertyChanged;
            }
            _rows.Clear();
            foreach (PrinterEntry e in entries)
            {
                e.PropertyChanged += Entry_PropertyChanged;
                _rows.Add(e);
            }
            _currentFilter = filter ?? "";
            _listLoaded = true;
            // New rows arrive in service order, so any previous sort arrow would be wrong; the
            // sort state is cleared.
            ResetSortState();
            UpdateCount();
        }

        /// <summary>
        /// Only check-box changes affect the "selected" count; other property changes are ignored.
        /// </summary>
        private void Entry_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked")
            {
                UpdateCount();
            }
        }

        /// <summary>
        /// Shows the row count and checked count. Once a list is loaded and empty, the hint depends
        /// on whether a filter is active.
        /// </summary>
        private void UpdateCount()
        {
            int shown = _rows.Count;
            int selected = _rows.Count(delegate(PrinterEntry r) { return r.IsChecked; });
            CountText.Text = "표시 " + shown + "대 · 선택 " + selected + "대";
            if (shown == 0 && _listLoaded)
            {
                EmptyText.Text = Hangul.KeepAll(string.IsNullOrEmpty(_currentFilter)
                    ? "표시할 프린터가 없습니다.\n[드라이버 보관] 탭에서 드라이버를 추가한 뒤 [새로고침]을 눌러 주세요."
                    : "검색 결과가 없습니다.");
                EmptyText.Visibility = Visibility.Visible;
            }
            else
            {
                EmptyText.Visibility = Visibility.Collapsed;
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 창이 만들어지기 전(InitializeComponent 중)에는 타이머가 없다.
            if (_suppressSearch || _searchTimer == null)
            {
                return;
            }
            // 다른 작업 중이면 끝난 뒤 EndOperation에서 다시 검색한다.
            if (_busyName != null)
            {
                _searchPending = true;
                return;
            }
            // 장비에 따라 1초 이상 걸릴 수 있으므로 검색어를 치는 동안 무엇을 기다리는지 보여 준다.
            SetStatus(UiState.Working, "검색 조건에 맞는 프린터를 찾는 중입니다.", "검색 중");
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        /// <summary>
        /// Runs the debounced search. The busy check is repeated because another operation may have
        /// started during the 250 ms wait.
        /// </summary>
        private async Task DoSearchAsync()
        {
            if (_busyName != null)
            {
                _searchPending = true;
                return; // 다른 작업이 끝난 뒤 EndOperation에서 다시 검색
            }
            _busyName = "검색";
            try
            {
                // Passes false for refreshInstalled, unlike the refresh and post-change loads,
                // which pass true.
                PrinterListResult result = await LoadListAsync(SearchBox.Text, false);
                if (result != null)
                {
                    ReportLoad(result, "검색 결과를 표시했습니다.", UiState.Ready, "대기");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("검색 실패", ex);
                SetStatus(UiState.Error, "검색 결과를 불러오지 못했습니다.", "오류");
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Filters the list to this PC's subnet by writing it into the search box and loading
        /// directly, instead of going through the debounce.
        /// </summary>
        private async void LocationButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("내 네트워크 주소 확인"))
            {
                return;
            }
            LocationButton.IsEnabled = false;
            try
            {
                string ip = await Task.Run(delegate { return NetworkService.GetBestPrimaryIp(); });
                // Results that are empty or equal to NetworkService.NoIp are treated as "no
                // address" and shown as an error dialog.
                if (!string.IsNullOrEmpty(ip) && ip != NetworkService.NoIp)
                {
                    string subnet = System.Text.RegularExpressions.Regex.Replace(ip, @"\.\d+$", "");
                    // Drops any pending debounced search so it cannot run after this load with
                    // older text.
                    _searchTimer.Stop();
                    _suppressSearch = true;
                    SearchBox.Text = subnet;
                    _suppressSearch = false;
                    SetStatus(UiState.Working, "내 네트워크 주소로 목록을 거르는 중입니다.", "검색 중");
                    PrinterListResult result = await LoadListAsync(subnet, true);
                    if (result != null)
                    {
                        ReportLoad(result, "내 네트워크 주소(" + subnet + ".*) 프린터를 표시했습니다.", UiState.Ready, "대기");
                    }
                }
                else
                {
                    Dialogs.Error("오류", "네트워크 확인 불가", this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("내 네트워크 보기 실패", ex);
                SetStatus(UiState.Error, "내 네트워크 주소 확인에 실패했습니다.", "오류");
            }
            finally
            {
                LocationButton.IsEnabled = true;
                EndOperation();
            }
        }

        /// <summary>
        /// Replaces the grid's built-in sort. Clicking the same column again flips the direction; a
        /// different column always starts ascending.
        /// </summary>
        private void PrinterGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;
            DataGridColumn column = e.Column;
            bool desc = _sortColumn == column ? !_sortDesc : false;
            Func<PrinterEntry, string> key = SortKey(column.SortMemberPath);
            // Compares keys culture-aware and case-insensitive. OrderBy is stable, so rows with
            // equal keys keep their current relative order.
            List<PrinterEntry> ordered = desc
                ? _rows.OrderByDescending(key, StringComparer.CurrentCultureIgnoreCase).ToList()
                : _rows.OrderBy(key, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Refills the bound collection in the new order instead of replacing it, so the grid's
            // ItemsSource stays the same object.
            _rows.Clear();
            foreach (PrinterEntry r in ordered)
            {
                _rows.Add(r);
            }
            _sortColumn = column;
            _sortDesc = desc;
            UpdateSortGlyphs();
        }

        /// <summary>
        /// Maps a column's SortMemberPath to a text key; any unknown path, Name included, sorts by
        /// Name. Null addresses, drivers, tags and notes become empty strings.
        /// </summary>
        private static Func<PrinterEntry, string> SortKey(string path)
        {
            switch (path)
            {
                case "Kind": return r => r.KindText;
                case "Address": return r => r.Address ?? "";
                case "Driver": return r => r.Driver ?? "";
                case "StateText": return r => r.StateText;
                case "CommText": return r => r.CommText;
                case "Tag": return r => r.Tag ?? "";
                case "Note": return r => r.Note ?? "";
                default: return r => r.Name ?? "";
            }
        }

        private void ResetSortState()
        {
            _sortColumn = null;
            _sortDesc = false;
            UpdateSortGlyphs();
        }

        /// <summary>
        /// Rebuilds every header from its plain text and adds an up or down arrow only to the
        /// current sort column.
        /// </summary>
        private void UpdateSortGlyphs()
        {
            foreach (KeyValuePair<DataGridColumn, string> kv in _headerBase)
            {
                string glyph = "";
                if (kv.Key == _sortColumn)
                {
                    glyph = _sortDesc ? "  ▼" : "  ▲";
                }
                kv.Key.Header = kv.Value + glyph;
            }
        }

        /// <summary>
        /// Toggles the check on rows that are not installed yet. If any such row is unchecked, all
        /// of them are checked; if all are already checked, they are unchecked.
        /// </summary>
        private void AutoSelectButton_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0)
            {
                return;
            }
            List<PrinterEntry> selectable = _rows.Where(delegate(PrinterEntry r) { return r.State != InstallState.Installed; }).ToList();
            if (selectable.Count == 0)
            {
                Dialogs.Info("알림", "모두 설치되어 있습니다.", this);
                return;
            }
            // Despite its name, this holds the value to apply. For example, with three uninstalled
            // rows of which two are checked, it is true and all three become checked.
            bool allChecked = !selectable.All(delegate(PrinterEntry r) { return r.IsChecked; });
            foreach (PrinterEntry r in selectable)
            {
                r.IsChecked = allChecked;
            }
            if (!allChecked)
            {
                // 선택 해제 시 설치된 항목은 항상 풀어 준다
                foreach (PrinterEntry r in _rows.Where(delegate(PrinterEntry r) { return r.State == InstallState.Installed; }))
                {
                    r.IsChecked = false;
                }
            }
            UpdateCount();
        }

        /// <summary>
        /// Reloads the list with the current search text and refreshes installed state. The work
        /// delegate releases the busy slot in its own finally block, and the second delegate
        /// reports any exception.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("목록 새로고침"))
            {
                return;
            }
            await ButtonRunner.RunAsync(RefreshButton, "새로고침", async delegate ()
            {
                try
                {
                    SetStatus(UiState.Working, "프린터 목록을 갱신하는 중입니다.", "갱신 중");
                    PrinterListResult result = await LoadListAsync(SearchBox.Text, true);
                    if (result != null)
                    {
                        ReportLoad(result, "프린터 목록 갱신이 완료되었습니다.", UiState.Success, "완료");
                    }
                }
                finally
                {
                    EndOperation();
                }
            }, delegate (Exception ex)
            {
                SetStatus(UiState.Error, "프린터 목록 갱신에 실패했습니다.", "오류");
                Dialogs.Error("갱신 실패", "프린터 목록을 갱신하지 못했습니다.\n\n" + ex.Message, this);
            });
        }

        /// <summary>
        /// Checks network reachability of every checked row. The row snapshot is taken before any
        /// await, so later check changes do not affect this run.
        /// </summary>
        private async void PingButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("통신 진단"))
            {
                return;
            }
            List<PrinterEntry> targets = _rows.Where(delegate(PrinterEntry r) { return r.IsChecked; }).ToList();
            // With nothing checked, the slot is released before the notice dialogs so the window
            // is not left busy.
            if (targets.Count == 0)
            {
                EndOperation();
                SetStatus(UiState.Warn, "진단할 프린터를 먼저 체크해 주세요.", "대기");
                Dialogs.Info("알림", "통신 상태를 확인할 프린터를 목록에서 체크해 주세요.", this);
                return;
            }
            await ButtonRunner.RunAsync(PingButton, "통신 진단", async delegate ()
            {
                try
                {
                    SetStatus(UiState.Working, "네트워크 통신 상태를 진단하는 중입니다.", "진단 중");
                    // Pings all targets at the same time; the step finishes only when every row
                    // has its result.
                    await Task.WhenAll(targets.Select(PingOneAsync));
                    SetStatus(UiState.Success, targets.Count + "대의 통신 상태 진단이 완료되었습니다.", "완료");
                }
                finally
                {
                    EndOperation();
                }
            }, delegate (Exception ex)
            {
                SetStatus(UiState.Error, "통신 상태 진단에 실패했습니다.", "오류");
                Dialogs.Error("진단 실패", "통신 상태를 확인하지 못했습니다.\n\n" + ex.Message, this);
            });
        }

        /// <summary>
        /// Classifies a row's address and writes the result to entry.Comm. Addresses without a dot,
        /// and the all-zero address, count as local and are not pinged.
        /// </summary>
        private static async Task PingOneAsync(PrinterEntry entry)
        {
            string ip = (entry.Address ?? "").Trim();
            if (!ip.Contains(".") || ip == "0.0.0.0")
            {
                entry.Comm = CommState.Local;
                return;
            }
            // Calls PingAsync with 300 as its second argument; the boolean result picks Online or
            // Offline.
            bool ok = await NetworkService.PingAsync(ip, 300);
            entry.Comm = ok ? CommState.Online : CommState.Offline;
        }

        #endregion

        #region 행 편집·메뉴

        /// <summary>
        /// Opens the editor for the double-clicked row. Double-clicks on a check box or a column
        /// header are ignored, so toggling or sorting quickly never opens the dialog.
        /// </summary>
        private async void PrinterGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            if (FindAncestor<CheckBox>(source) != null || FindAncestor<DataGridColumnHeader>(source) != null)
            {
                return;
            }
            DataGridRow row = FindAncestor<DataGridRow>(source);
            PrinterEntry entry = row == null ? null : row.Item as PrinterEntry;
            if (entry != null)
            {
                await EditEntryAsync(entry);
            }
        }

        private void PrinterGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Selects the row under the pointer and makes it the context-menu target. A click
            // outside any row clears the target, which lets ContextMenuOpening suppress the menu.
            DataGridRow row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row != null)
            {
                row.IsSelected = true;
                _menuEntry = row.Item as PrinterEntry;
            }
            else
            {
                _menuEntry = null;
            }
        }

        private void PrinterGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // 키보드(메뉴 키)로 열린 경우는 선택 행을 대상으로 삼는다
            if (e.CursorLeft < 0)
            {
                _menuEntry = PrinterGrid.SelectedItem as PrinterEntry;
            }
            // Handled = true stops the menu from opening when it has no row to act on.
            if (_menuEntry == null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Edits the current context-menu row; EditEntryAsync claims the busy slot itself.
        /// </summary>
        private async void MenuEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_menuEntry != null)
            {
                await EditEntryAsync(_menuEntry);
            }
        }

        /// <summary>
        /// Opens Explorer at the row's source. A ZIP source opens its folder with the file
        /// selected; a folder source opens only if the folder still exists, and otherwise nothing
        /// happens.
        /// </summary>
        private void MenuOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            PrinterEntry entry = _menuEntry;
            if (entry == null)
            {
                return;
            }
            try
            {
                if (entry.Kind == SourceKind.Zip)
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/select," + ProcessRunner.Quote(entry.SourcePath));
                }
                else if (System.IO.Directory.Exists(entry.SourcePath))
                {
                    System.Diagnostics.Process.Start("explorer.exe", ProcessRunner.Quote(entry.SourcePath));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("폴더 열기 실패: " + ex.Message);
                Dialogs.Error("폴더 열기 실패", ex.Message, this);
            }
        }

        /// <summary>
        /// Edits one row in a modal dialog, then reloads the list so the grid shows the saved
        /// values.
        /// </summary>
        private async Task EditEntryAsync(PrinterEntry entry)
        {
            if (!TryBegin("정보 수정"))
            {
                return;
            }
            try
            {
                List<string> modelChoices = new List<string>();
                // Driver model names are read from INF files only for folder sources that still
                // exist. ZIP sources get an empty choice list, and the reading runs off the UI
                // thread.
                if (entry.Kind == SourceKind.Folder && System.IO.Directory.Exists(entry.SourcePath))
                {
                    SetStatus(UiState.Working, "드라이버 모델 정보를 읽는 중입니다.", "읽는 중");
                    string folder = entry.SourcePath;
                    modelChoices = await Task.Run(delegate { return InfDriverNameExtractor.Extract(folder); });
                }
                SetStatus(UiState.Ready, "프린터 정보를 수정합니다.", "대기");
                var dialog = new EditInfoDialog(entry, modelChoices) { Owner = this };
                // Proceeds only when the dialog returns true; closing it any other way leaves the
                // list as it was.
                if (dialog.ShowDialog() == true)
                {
                    string name = dialog.SavedName;
                    string warning = dialog.Warning;
                    SetStatus(UiState.Working, "목록을 갱신하는 중입니다.", "갱신 중");
                    PrinterListResult result = await LoadListAsync(SearchBox.Text, true);
                    SetStatus(UiState.Success, "[" + name + "] 정보를 저장했습니다.", "완료");
                    string message = "정보가 저장되었습니다.";
                    if (!string.IsNullOrEmpty(warning))
                    {
                        message += "\n\n" + warning;
                    }
                    Dialogs.Info("저장 완료", message, this);
                    // Runs after the success dialog, so a failed read of installed printers still
                    // ends as a warning in the status line.
                    if (result != null && !result.Installed.Success)
                    {
                        ReportLoad(result, "", UiState.Ready, "");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("정보 수정 실패", ex);
                SetStatus(UiState.Error, "정보 수정 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Walks up from the start element, the start included, and returns the first element of
        /// type T, or null when the root is reached.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            DependencyObject current = start;
            while (current != null)
            {
                T typed = current as T;
                if (typed != null)
                {
                    return typed;
                }
                current = GetParentObject(current);
            }
            return null;
        }

        /// <summary>
        /// Finds a parent across both trees. ContentElements such as text runs are not Visuals, and
        /// VisualTreeHelper.GetParent throws for non-Visuals, so those go through ContentOperations
        /// and then the logical Parent.
        /// </summary>
        private static DependencyObject GetParentObject(DependencyObject child)
        {
            ContentElement ce = child as ContentElement;
            if (ce != null)
            {
                DependencyObject parent = ContentOperations.GetParent(ce);
                if (parent != null)
                {
                    return parent;
                }
                FrameworkContentElement fce = ce as FrameworkContentElement;
                return fce == null ? null : fce.Parent;
            }
            // Visuals and 3D visuals use the visual tree; any other DependencyObject falls back to
            // the logical tree.
            if (child is System.Windows.Media.Visual || child is System.Windows.Media.Media3D.Visual3D)
            {
                return System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return System.Windows.LogicalTreeHelper.GetParent(child);
        }

        #endregion

        #region 드라이버 추가

        // 드라이버가 들어 있는 폴더를 통째로 보관함에 복사한다.
        private async void ImportFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("드라이버 폴더 추가"))
            {
                return;
            }
            try
            {
                // A null path means the picker was cancelled. The finally block still releases the
                // busy slot.
                string source = FolderPicker.Pick(this, "원본 드라이버 폴더 선택");
                if (source == null)
                {
                    return;
                }
                SetStatus(UiState.Working, "드라이버 폴더를 복사하는 중입니다.", "복사 중");
                // Settings are read on the UI thread and passed into the background copy, instead
                // of being read from the worker.
                AppSettings settings = SettingsService.Current;
                ImportOutcome outcome = await Task.Run(delegate { return LibraryRegistrar.ImportFolder(source, settings); });
                // Only Added reloads the list and switches to the first tab; Duplicate,
                // InvalidSource and any other outcome only report.
                switch (outcome)
                {
                    case ImportOutcome.Added:
                        await LoadListAsync(SearchBox.Text, true);
                        MainTabs.SelectedIndex = 0;
                        SetStatus(UiState.Success, "드라이버 폴더를 추가했습니다.", "완료");
                        Dialogs.Info("추가 완료", "드라이버 폴더를 추가했습니다.", this);
                        break;
                    case ImportOutcome.Duplicate:
                        SetStatus(UiState.Warn, "이미 등록된 이름입니다.", "주의");
                        Dialogs.Error("중복 오류", "이미 존재하는 이름(폴더)입니다.", this);
                        break;
                    case ImportOutcome.InvalidSource:
                        SetStatus(UiState.Warn, "선택할 수 없는 폴더입니다.", "주의");
                        Dialogs.Error("선택할 수 없는 폴더", "드라이브 전체는 등록할 수 없습니다.\n드라이버가 들어 있는 폴더를 선택해 주세요.", this);
                        break;
                    default:
                        SetStatus(UiState.Error, "폴더 복사에 실패했습니다.", "오류");
                        Dialogs.Error("복사 실패", "폴더 복사에 실패했습니다. 원본 경로를 확인해 주세요.", this);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("드라이버 폴더 추가 실패", ex);
                SetStatus(UiState.Error, "드라이버 폴더 추가 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Lets the user pick one or more ZIP files and registers them. RegisterAsync reports its
        /// own errors, so this method only needs the finally that releases the slot.
        /// </summary>
        private async void AddZipButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("ZIP 파일 추가"))
            {
                return;
            }
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "추가할 ZIP 파일 선택",
                    Filter = "ZIP 파일 (*.zip)|*.zip",
                    Multiselect = true
                };
                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }
                await RegisterAsync(dialog.FileNames);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Copies the given paths into the library and reports how many folders and ZIPs were
        /// added, skipped as duplicates or failed. It does not touch the busy slot; the caller owns
        /// it.
        /// </summary>
        private async Task RegisterAsync(IEnumerable<string> paths)
        {
            try
            {
                SetStatus(UiState.Working, "드라이버를 등록하는 중입니다.", "복사 중");
                AppSettings settings = SettingsService.Current;
                // Turns the paths into a list on the UI thread, so the background task gets a
                // fixed snapshot instead of a lazy sequence.
                List<string> snapshot = paths.ToList();
                RegisterResult result = await Task.Run(delegate { return LibraryRegistrar.Register(snapshot, settings); });
                // When nothing was registered, a neutral message is shown and the list is not
                // reloaded.
                if (!result.Any)
                {
                    SetStatus(UiState.Ready, "등록할 ZIP 파일이 없습니다.", "대기");
                    return;
                }
                await LoadListAsync(SearchBox.Text, true);
                string message = "폴더 " + result.Folders + "개, 압축파일 " + result.Zips + "개를 추가했습니다.";
                if (result.Duplicates > 0)
                {
                    message += "\n이미 등록되어 있어 건너뛴 항목: " + result.Duplicates + "개";
                }
                if (result.Fails > 0)
                {
                    message += "\n복사에 실패한 항목: " + result.Fails + "개";
                }
                // Any failed copy turns the whole result into a warning with an error-style
                // dialog, even though other items were added.
                if (result.Fails > 0)
                {
                    SetStatus(UiState.Warn, "일부 항목을 추가하지 못했습니다.", "주의");
                    Dialogs.Error("일부 완료", message, this);
                }
                else
                {
                    SetStatus(UiState.Success, "드라이버 등록이 완료되었습니다.", "완료");
                    Dialogs.Info("추가 완료", message, this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("드라이버 등록 실패", ex);
                SetStatus(UiState.Error, "드라이버 등록 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
        }

        #endregion

        #region 설치

        /// <summary>
        /// Installs every checked row. The silent and auto-test options are read before any await,
        /// so changing them mid-run has no effect.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("프린터 설치"))
            {
                return;
            }
            List<PrinterEntry> targets = _rows.Where(delegate(PrinterEntry r) { return r.IsChecked; }).ToList();
            if (targets.Count == 0)
            {
                EndOperation();
                SetStatus(UiState.Warn, "설치할 프린터를 먼저 체크해 주세요.", "대기");
                Dialogs.Info("알림", "설치할 프린터를 목록에서 체크해 주세요.", this);
                return;
            }
            bool silent = ChkSilent.IsChecked == true;
            bool autoTest = ChkAutoTest.IsChecked == true;
            await ButtonRunner.RunAsync(InstallButton, "선택 프린터 설치", async delegate ()
            {
                try
                {
                    SetStatus(UiState.Working, "선택한 프린터를 설치하는 중입니다.", "설치 중");
                    await InstallBatchAsync(targets, silent, autoTest);
                }
                finally
                {
                    // Runs on success or failure, so the install progress bar never stays visible
                    // after the batch.
                    InstallProgress.Visibility = Visibility.Collapsed;
                    InstallProgress.Value = 0;
                    EndOperation();
                }
            }, delegate (Exception ex)
            {
                SetStatus(UiState.Error, "프린터 설치 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("설치 오류", "일괄 설치 중 오류가 발생했습니다.\n\n" + ex.Message, this);
            });
        }

        /// <summary>
        /// Installs targets one at a time. Rows the user skips, or that lack required information,
        /// still advance the progress bar, so it reaches 100 after the last row.
        /// </summary>
        private async Task InstallBatchAsync(List<PrinterEntry> targets, bool silent, bool autoTest)
        {
            AppSettings settings = SettingsService.Current;
            int installed = 0;
            List<string> failures = new List<string>();
            List<string> blocked = new List<string>();
            int declined = 0;
            InstallProgress.Value = 0;
            InstallProgress.Visibility = Visibility.Visible;
            for (int i = 0; i < targets.Count; i++)
            {
                PrinterEntry entry = targets[i];
                string name = entry.CleanName;
                Logger.Info("설치 대상 [" + name + "] 상태=" + entry.State + " 주소=" + entry.Address + (string.IsNullOrEmpty(entry.ConflictWith) ? "" : " 충돌=" + entry.ConflictWith) + " 무소음=" + silent);
                // An address conflict means installing removes the printer that already holds the
                // address, so the user must confirm for each such row.
                if (entry.State == InstallState.AddressConflict)
                {
                    string holder = string.IsNullOrEmpty(entry.ConflictWith) ? "다른 프린터" : entry.ConflictWith;
                    if (!Dialogs.Confirm("같은 주소의 프린터가 있습니다", "[" + name + "]\n같은 주소(" + entry.Address + ")에 이미 [" + holder + "] 프린터가 설치되어 있습니다.\n설치를 계속하면 [" + holder + "] 프린터는 삭제됩니다.\n\n계속하시겠습니까?", "설치", "건너뛰기", this))
                    {
                        declined++;
                        InstallProgress.Value = (i + 1) * 100.0 / targets.Count;
                        continue;
                    }
                }
                else if (entry.State == InstallState.Installed)
                {
                    if (!Dialogs.Confirm("중복 경고", "[" + name + "] 프린터는 이미 설치되어 있습니다.\n재설치하면 기존 프린터를 삭제한 뒤 다시 설치하므로, 잠시 사용할 수 없습니다.\n\n강제로 재설치하시겠습니까?", "재설치", "건너뛰기", this))
                    {
                        declined++;
                        InstallProgress.Value = (i + 1) * 100.0 / targets.Count;
                        continue;
                    }
                }
                // 설치 전에 모자란 항목부터 본다.
                string missing = PrinterInstallService.MissingInfoReason(entry);
                if (missing != null)
                {
                    blocked.Add(name + "\n    " + missing);
                    InstallProgress.Value = (i + 1) * 100.0 / targets.Count;
                    continue;
                }
                string head = "[" + name + "] 설치 중 (" + (i + 1) + "/" + targets.Count + ")";
                SetStatus(UiState.Working, head, "준비 중");
                // Copies the index and total into locals, so the step callback uses this row's
                // values whatever the loop variable does later.
                int index = i;
                int total = targets.Count;
                // Install runs inside Task.Run, so step reports may arrive off the UI thread;
                // BeginInvoke moves the progress and status update onto it.
                Action<int> onStep = delegate(int stepIndex)
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        int steps = PrinterInstallService.StepKeys.Length;
                        // Splits this row's share of the bar into StepKeys.Length + 1 parts. For
                        // example, with 2 targets and 4 step keys, row index 1 at step 1 gives (1
                        // + 2/5) × 100 / 2 = 70.
                        InstallProgress.Value = (index + (stepIndex + 1.0) / (steps + 1)) * 100.0 / total;
                        SetStatus(UiState.Working, head, PrinterInstallService.StepLabels[stepIndex]);
                    }));
                };
                InstallResult result = await Task.Run(delegate { return PrinterInstallService.Install(entry, settings, autoTest, onStep); });
                if (result.Success)
                {
                    installed++;
                }
                else
                {
                    failures.Add(name + (string.IsNullOrEmpty(result.Message) ? "" : "\n    " + result.Message.Replace("\n", "\n    ")));
                }
                InstallProgress.Value = (i + 1) * 100.0 / targets.Count;
            }
            InstallProgress.Visibility = Visibility.Collapsed;
            InstallProgress.Value = 0;
            PrinterListResult listResult = await LoadListAsync(SearchBox.Text, true);
            // Skipped rows count as neither failures nor blocked. A run where every row was
            // skipped ends with a neutral "skipped" status and no dialog.
            if (failures.Count + blocked.Count == 0)
            {
                if (installed > 0)
                {
                    SetStatus(UiState.Success, "선택한 프린터 설치가 완료되었습니다.", declined > 0 ? "건너뜀 " + declined + "대" : "완료");
                    // Silent mode suppresses only the success dialog; a result with any failure or
                    // blocked row always shows the summary.
                    if (!silent)
                    {
                        Dialogs.Info("완료", "프린터 설치 완료!", this);
                    }
                }
                else
                {
                    SetStatus(UiState.Ready, "설치를 건너뛰었습니다.", "대기");
                }
            }
            else
            {
                SetStatus(UiState.Warn, "설치 " + installed + "대 완료 / 실패 " + failures.Count + "대 / 설치 불가 " + blocked.Count + "대", "확인 필요");
                System.Text.StringBuilder msg = new System.Text.StringBuilder();
                msg.Append("설치 완료: ").Append(installed).Append("대");
                if (declined > 0)
                {
                    msg.Append("\n건너뜀: ").Append(declined).Append("대");
                }
                if (blocked.Count > 0)
                {
                    msg.Append("\n\n설치할 수 없는 프린터 (정보 부족, 프린터 정보 수정에서 입력):\n");
                    msg.Append(string.Join("\n", blocked));
                }
                if (failures.Count > 0)
                {
                    msg.Append("\n\n설치하지 못한 프린터:\n");
                    msg.Append(string.Join("\n", failures));
                }
                Dialogs.Error("설치 결과", msg.ToString(), this);
            }
            // A failed read of installed printers replaces the final status with a warning after
            // the summary.
            if (listResult != null && !listResult.Installed.Success)
            {
                ReportLoad(listResult, "", UiState.Ready, "");
            }
        }

        #endregion

        #region 중복 정리

        /// <summary>
        /// Asks for confirmation before running. Cancelling releases the slot right away.
        /// CleanGhostPrintersAsync returns the names it removed, and only their count is shown.
        /// </summary>
        private async void CleanButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("중복 프린터 정리"))
            {
                return;
            }
            if (!Dialogs.Confirm("중복 프린터 청소", "윈도우 시스템이 자동으로 생성한 중복 프린터(예: 복사 1, Copy 1)만 찾아 안전하게 삭제하시겠습니까?", "삭제", "취소", this))
            {
                EndOperation();
                SetStatus(UiState.Ready, "정리를 취소했습니다.", "대기");
                return;
            }
            await ButtonRunner.RunAsync(CleanButton, "중복 프린터 정리", async delegate ()
            {
                try
                {
                    SetStatus(UiState.Working, "중복 프린터를 정리하는 중입니다.", "정리 중");
                    List<string> removed = await PrinterActionService.CleanGhostPrintersAsync();
                    await LoadListAsync(SearchBox.Text, true);
                    SetStatus(UiState.Success, "찌꺼기 프린터 정리가 완료되었습니다.", "완료");
                    Dialogs.Info("완료", removed.Count == 0 ? "정리할 중복 프린터가 없습니다." : "중복 프린터 정리가 완료되었습니다.\n삭제: " + removed.Count + "대", this);
                }
                finally
                {
                    EndOperation();
                }
            }, delegate (Exception ex)
            {
                SetStatus(UiState.Error, "찌꺼기 프린터 정리에 실패했습니다.", "오류");
                Dialogs.Error("정리 실패", "정리 작업을 완료하지 못했습니다.\n\n" + ex.Message, this);
            });
        }

        /// <summary>
        /// True only for rows already installed; otherwise tells the user to install first and
        /// returns false.
        /// </summary>
        private bool RequireInstalled(PrinterEntry entry)
        {
            if (entry.State == InstallState.Installed)
            {
                return true;
            }
            Dialogs.Info("알림", "[" + entry.CleanName + "] 프린터는 아직 설치되지 않았습니다.\n먼저 설치해 주세요.", this);
            return false;
        }

        /// <summary>
        /// Sets the context-menu row as the default printer. The row is copied before any await, so
        /// a later right-click cannot change the target.
        /// </summary>
        private async void MenuSetDefault_Click(object sender, RoutedEventArgs e)
        {
            PrinterEntry entry = _menuEntry;
            if (entry == null)
            {
                return;
            }
            if (!TryBegin("기본 프린터 설정"))
            {
                return;
            }
            try
            {
                if (!RequireInstalled(entry))
                {
                    return;
                }
                string name = entry.CleanName;
                SetStatus(UiState.Working, "[" + name + "] 기본 프린터로 지정하는 중입니다.", "설정 중");
                string result = await Task.Run(delegate { return PrinterActionService.SetDefaultPrinter(name); });
                // A null return means success; any other string is the error text shown to the
                // user.
                if (result == null)
                {
                    SetStatus(UiState.Success, "[" + name + "] 기본 프린터로 지정했습니다.", "완료");
                    Dialogs.Info("설정 완료", "[" + name + "] 프린터가 기본 프린터로 지정되었습니다.", this);
                }
                else
                {
                    SetStatus(UiState.Warn, "기본 프린터로 지정하지 못했습니다.", "확인 필요");
                    Dialogs.Error("설정 실패", result, this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("기본 프린터 설정 실패", ex);
                SetStatus(UiState.Error, "기본 프린터 설정 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Prints a test page on the context-menu row, with the same capture, installed check and
        /// null-means-success handling as the default-printer command.
        /// </summary>
        private async void MenuTestPage_Click(object sender, RoutedEventArgs e)
        {
            PrinterEntry entry = _menuEntry;
            if (entry == null)
            {
                return;
            }
            if (!TryBegin("테스트 인쇄"))
            {
                return;
            }
            try
            {
                if (!RequireInstalled(entry))
                {
                    return;
                }
                string name = entry.CleanName;
                SetStatus(UiState.Working, "[" + name + "] 테스트 페이지를 인쇄하는 중입니다.", "인쇄 중");
                string result = await Task.Run(delegate { return PrinterActionService.PrintTestPage(name); });
                if (result == null)
                {
                    SetStatus(UiState.Success, "[" + name + "] 테스트 페이지를 인쇄했습니다.", "완료");
                }
                else
                {
                    SetStatus(UiState.Warn, "테스트 인쇄를 하지 못했습니다.", "확인 필요");
                    Dialogs.Error("테스트 인쇄 실패", result, this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("테스트 인쇄 실패", ex);
                SetStatus(UiState.Error, "테스트 인쇄 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Opens the colour test page without claiming the busy slot; a non-null return is shown as
        /// the error text.
        /// </summary>
        private void MenuColorChart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string error = PrinterActionService.OpenColorChart();
                if (error != null)
                {
                    Dialogs.Error("컬러 테스트 페이지를 열지 못했습니다", error, this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("컬러 테스트 페이지 열기 실패", ex);
                Dialogs.Error("열기 실패", ex.Message, this);
            }
        }

        /// <summary>
        /// Clears the print queue of the context-menu row. Unlike the test page, it does not
        /// require the row to be installed.
        /// </summary>
        private async void MenuClearQueue_Click(object sender, RoutedEventArgs e)
        {
            PrinterEntry entry = _menuEntry;
            if (entry == null)
            {
                return;
            }
            if (!TryBegin("대기열 비우기"))
            {
                return;
            }
            try
            {
                string name = entry.CleanName;
                SetStatus(UiState.Working, "[" + name + "] 대기열을 비우는 중입니다.", "정리 중");
                string result = await Task.Run(delegate { return PrinterActionService.ClearQueue(name); });
                if (result == null)
                {
                    SetStatus(UiState.Success, "[" + name + "] 대기열을 비웠습니다.", "완료");
                }
                else
                {
                    SetStatus(UiState.Warn, "대기열을 비우지 못했습니다.", "확인 필요");
                    Dialogs.Error("대기열 정리 실패", result, this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("대기열 비우기 실패", ex);
                SetStatus(UiState.Error, "대기열 정리 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Removes the printer and its driver. Confirmation is asked for inside the busy slot, and
        /// the list is reloaded before the result is judged.
        /// </summary>
        private async void MenuCleanUninstall_Click(object sender, RoutedEventArgs e)
        {
            PrinterEntry entry = _menuEntry;
            if (entry == null)
            {
                return;
            }
            if (!TryBegin("프린터 삭제"))
            {
                return;
            }
            try
            {
                string name = entry.CleanName;
                string driver = entry.Driver;
                // A blank driver or the UnknownDriver marker counts as unknown; ZIP sources are
                // refused then because uninstalling needs the driver model name.
                bool driverUnknown = string.IsNullOrWhiteSpace(driver) || driver.Trim() == PrinterInstallService.UnknownDriver;
                if (entry.Kind == SourceKind.Zip && driverUnknown)
                {
                    Dialogs.Error("삭제 불가", "드라이버 모델명 정보가 없습니다.\n프린터 정보 수정에서 드라이버 모델명을 먼저 입력해 주세요.", this);
                    return;
                }
                if (!Dialogs.ConfirmDanger("클린 삭제", "[ " + name + " ] 프린터와 드라이버를 완전히 삭제하시겠습니까?\n\n스풀러가 잠시 재시작됩니다. (약 5초 소요)", "삭제", "취소", this))
                {
                    return;
                }
                SetStatus(UiState.Working, "[" + name + "] 프린터와 드라이버를 삭제하는 중입니다.", "삭제 중");
                UninstallResult done = await Task.Run(delegate { return PrinterActionService.CleanUninstall(name, driver); });
                // The reload runs before any result check, so the grid shows whatever was actually
                // removed even when an error is reported.
                await LoadListAsync(SearchBox.Text, true);
                // Checked in order: an error text first, then a printer that is still present, and
                // only then success.
                if (!string.IsNullOrEmpty(done.Error))
                {
                    SetStatus(UiState.Error, "삭제 중 오류가 발생했습니다.", "오류");
                    Dialogs.Error("삭제 실패", done.Error, this);
                    return;
                }
                if (!done.PrinterRemoved)
                {
                    SetStatus(UiState.Warn, "[" + name + "] 프린터를 삭제하지 못했습니다.", "확인 필요");
                    Dialogs.Error("삭제 실패", "[ " + name + " ] 프린터가 아직 남아 있습니다.\n인쇄 중인 문서가 있는지 확인한 뒤 다시 시도해 주세요.", this);
                    return;
                }
                SetStatus(UiState.Success, "[" + name + "] 삭제가 완료되었습니다.", "완료");
                string message = "[ " + name + " ] 삭제가 완료되었습니다.";
                // A DriverState of "REMAINS" still counts as success, with a note that the driver
                // may still be in use by another printer.
                if (done.DriverState == "REMAINS")
                {
                    message += "\n\n드라이버는 다른 프린터가 사용 중이어서 남아 있을 수 있습니다.";
                }
                Dialogs.Info("완료", message, this);
            }
            catch (Exception ex)
            {
                Logger.Error("클린 삭제 실패", ex);
                SetStatus(UiState.Error, "삭제 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
            }
        }

        #endregion

        #region 드라이버 스캔

        /// <summary>
        /// Scans the drivers installed on this PC into the driver grid. ScanDriversAsync already
        /// shows the error dialog, so this method only sets the status.
        /// </summary>
        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("드라이버 스캔"))
            {
                return;
            }
            await ButtonRunner.RunAsync(ScanButton, "드라이버 스캔", async delegate ()
            {
                try
                {
                    SetStatus(UiState.Working, "이 PC에 설치된 드라이버를 검색하는 중입니다.", "검색 중");
                    ScanResult result = await ScanDriversAsync();
                    if (result.Success)
                    {
                        SetStatus(UiState.Success, "드라이버 검색이 완료되었습니다.", "완료");
                    }
                    else
                    {
                        SetStatus(UiState.Warn, "설치된 프린터 정보를 읽지 못했습니다.", "확인 필요");
                    }
                }
                finally
                {
                    EndOperation();
                }
            }, delegate (Exception ex)
            {
                SetStatus(UiState.Error, "드라이버 검색에 실패했습니다.", "오류");
                Dialogs.Error("검색 실패", "드라이버를 검색하지 못했습니다.\n\n" + ex.Message, this);
            });
        }

        // 스캔 결과를 표에 넣고 에러 표시까지 맡는다. 백업·cmd 후에 표를 다시 맞출 때도 쓴다.
        private async Task<ScanResult> ScanDriversAsync()
        {
            // The scan runs asynchronously, and the entries are built on a worker thread with the
            // library folder and current settings, so the UI thread does no file I/O.
            ScanResult result = await DriverBackupService.ScanAsync();
            AppSettings settings = SettingsService.Current;
            string lib = AppPaths.DeviceLibDir;
            List<DriverEntry> drivers = await Task.Run(delegate { return DriverBackupService.BuildEntries(result.Printers, lib, settings); });
            // Removes handlers from the old rows before replacing them, as ApplyList does for the
            // printer grid.
            foreach (DriverEntry d in _drivers)
            {
                d.PropertyChanged -= Driver_PropertyChanged;
            }
            _drivers.Clear();
            foreach (DriverEntry d in drivers)
            {
                d.PropertyChanged += Driver_PropertyChanged;
                _drivers.Add(d);
            }
            _driversScanned = true;
            _driverSortColumn = null;
            _driverSortDesc = false;
            UpdateDriverSortGlyphs();
            UpdateDriverCount();
            // Rows are replaced even when the scan failed, so the grid may show partial results
            // next to the error dialog.
            if (!result.Success)
            {
                Dialogs.Error("검색 오류", "설치된 프린터 정보를 읽지 못했습니다.\n\n" + result.ErrorMessage, this);
            }
            return result;
        }

        /// <summary>
        /// Only check-box changes affect the driver count line.
        /// </summary>
        private void Driver_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked")
            {
                UpdateDriverCount();
            }
        }

        /// <summary>
        /// Before the first scan, asks for one and keeps the empty hint visible. After a scan,
        /// shows totals for printers, stored, waiting for backup and checked.
        /// </summary>
        private void UpdateDriverCount()
        {
            if (!_driversScanned)
            {
                DriverCountText.Text = "[드라이버 스캔]을 눌러 주세요.";
                DriverEmptyText.Visibility = Visibility.Visible;
                return;
            }
            int printers = _drivers.Count;
            int stored = _drivers.Count(delegate(DriverEntry d) { return d.IsStored; });
            int waiting = _drivers.Count(delegate(DriverEntry d) { return d.State == BackupState.Waiting; });
            int selected = _drivers.Count(delegate(DriverEntry d) { return d.IsChecked; });
            DriverCountText.Text = "프린터 " + printers + "대 · 보관됨 " + stored + "대 · 백업 필요 " + waiting + "대 · 선택 " + selected + "대";
            DriverEmptyText.Text = Hangul.KeepAll("이 PC에 설치된 프린터가 없습니다.");
            DriverEmptyText.Visibility = printers == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Toggles the check on rows waiting for backup. If any of them is unchecked, all are
        /// checked; otherwise all driver rows are unchecked.
        /// </summary>
        private void BackupSelectButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_driversScanned)
            {
                Dialogs.Info("알림", "먼저 [드라이버 스캔]을 눌러 주세요.", this);
                return;
            }
            List<DriverEntry> selectable = _drivers.Where(delegate(DriverEntry d) { return d.State == BackupState.Waiting; }).ToList();
            if (selectable.Count == 0)
            {
                Dialogs.Info("알림", "목록에 있는 프린터들이 모두 백업되어 있습니다.", this);
                return;
            }
            bool allChecked = !selectable.All(delegate(DriverEntry d) { return d.IsChecked; });
            foreach (DriverEntry d in selectable)
            {
                d.IsChecked = allChecked;
            }
            if (!allChecked)
            {
                // Turning the checks off clears every driver row, not only the waiting ones.
                foreach (DriverEntry d in _drivers)
                {
                    d.IsChecked = false;
                }
            }
            UpdateDriverCount();
        }

        /// <summary>
        /// Same custom sort as PrinterGrid_Sorting, with address, driver and state keys. Every
        /// other column, including Name, sorts by Name.
        /// </summary>
        private void DriverGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;
            DataGridColumn column = e.Column;
            bool desc = _driverSortColumn == column ? !_driverSortDesc : false;
            Func<DriverEntry, string> key;
            switch (column.SortMemberPath)
            {
                case "Address": key = d => d.Address ?? ""; break;
                case "Driver": key = d => d.Driver ?? ""; break;
                case "StateText": key = d => d.StateText; break;
                default: key = d => d.Name ?? ""; break;
            }
            List<DriverEntry> ordered = desc
                ? _drivers.OrderByDescending(key, StringComparer.CurrentCultureIgnoreCase).ToList()
                : _drivers.OrderBy(key, StringComparer.CurrentCultureIgnoreCase).ToList();
            _drivers.Clear();
            foreach (DriverEntry d in ordered)
            {
                _drivers.Add(d);
            }
            _driverSortColumn = column;
            _driverSortDesc = desc;
            UpdateDriverSortGlyphs();
        }

        /// <summary>
        /// Rebuilds DriverGrid headers from their saved plain text and adds an arrow only to the
        /// current sort column.
        /// </summary>
        private void UpdateDriverSortGlyphs()
        {
            foreach (KeyValuePair<DataGridColumn, string> kv in _driverHeaderBase)
            {
                string glyph = "";
                if (kv.Key == _driverSortColumn)
                {
                    glyph = _driverSortDesc ? "  ▼" : "  ▲";
                }
                kv.Key.Header = kv.Value + glyph;
            }
        }

        #endregion

        #region ZIP 백업

        /// <summary>
        /// Backs up the checked drivers to ZIPs. Virtual printers are dropped, folder-stored rows
        /// are skipped, and rows already stored as ZIP are rebuilt only if the user agrees to
        /// overwrite.
        /// </summary>
        private async void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("드라이버 백업"))
            {
                return;
            }
            List<DriverEntry> selected = _drivers.Where(delegate(DriverEntry d) { return d.IsChecked; }).ToList();
            List<DriverEntry> targets = selected.Where(delegate(DriverEntry d) { return d.State != BackupState.Virtual; }).ToList();
            if (targets.Count == 0)
            {
                EndOperation();
                SetStatus(UiState.Warn, "백업할 프린터를 먼저 체크해 주세요.", "대기");
                Dialogs.Info("알림", "백업할 프린터가 없거나 PDF 등 가상 프린터만 선택되었습니다.", this);
                return;
            }
            // Rows already stored as folders are removed from the targets but kept in a list, so
            // the summary can report them as skipped.
            List<DriverEntry> folderStored = targets.Where(delegate(DriverEntry d) { return d.State == BackupState.Folder; }).ToList();
            targets = targets.Where(delegate(DriverEntry d) { return d.State != BackupState.Folder; }).ToList();
            List<DriverEntry> zipStored = targets.Where(delegate(DriverEntry d) { return d.State == BackupState.Zip; }).ToList();
            if (zipStored.Count > 0)
            {
                if (!Dialogs.Confirm("이미 백업된 프린터", "선택한 프린터 중 " + zipStored.Count + "대는 이미 ZIP으로 보관되어 있습니다.\n다시 백업하면 기존 ZIP을 새로 만든 ZIP으로 바꿉니다. (부서/태그는 유지)\n\n덮어쓰시겠습니까?", "덮어쓰기", "이미 백업된 프린터 제외", this))
                {
                    targets = targets.Where(delegate(DriverEntry d) { return d.State != BackupState.Zip; }).ToList();
                }
            }
            // This point is reached with nothing left when every target was folder-stored or the
            // user declined all overwrites; the slot is released without running anything.
            if (targets.Count == 0)
            {
                EndOperation();
                SetStatus(UiState.Ready, "새로 백업할 프린터가 없습니다.", "대기");
                if (folderStored.Count > 0)
                {
                    Dialogs.Info("알림", "선택한 프린터는 이미 같은 이름의 폴더로 보관되어 있습니다.", this);
                }
                return;
            }
            // For example, with 5 checked rows of which 1 is virtual, 1 folder-stored and 2
            // ZIP-stored but declined: 1 target remains, 1 folder row is reported and virtualCount
            // is 1.
            int virtualCount = selected.Count - selected.Count(delegate(DriverEntry d) { return d.State != BackupState.Virtual; });
            await ButtonRunner.RunAsync(BackupButton, "선택 드라이버 백업", async delegate ()
            {
                try
                {
                    await BackupBatchAsync(targets, folderStored, virtualCount);
                }
                finally
                {
                    BackupProgress.Visibility = Visibility.Collapsed;
                    BackupProgress.Value = 0;
                    EndOperation();
                }
            }, delegate (Exception ex)
            {
                SetStatus(UiState.Error, "드라이버 백업에 실패했습니다.", "오류");
                Dialogs.Error("백업 실패", "드라이버 백업 중 오류가 발생했습니다.\n\n" + ex.Message, this);
            });
        }

        /// <summary>
        /// Writes one ZIP per target into the library folder, creating the folder if needed, then
        /// rescans and reloads so stored states and the printer list include the new ZIPs.
        /// </summary>
        private async Task BackupBatchAsync(List<DriverEntry> targets, List<DriverEntry> folderStored, int virtualCount)
        {
            string lib = AppPaths.DeviceLibDir;
            System.IO.Directory.CreateDirectory(lib);
            int ok = 0, partial = 0;
            string lastZip = null;
            List<string> failures = new List<string>();
            BackupProgress.Value = 0;
            BackupProgress.Visibility = Visibility.Visible;
            for (int i = 0; i < targets.Count; i++)
            {
                DriverEntry d = targets[i];
                SetStatus(UiState.Working, "[" + d.Name + "] 드라이버를 백업하는 중입니다. (" + (i + 1) + "/" + targets.Count + ")", "백업 중");
                // The ZIP name comes from DriverBackupService.BackupBaseName plus ".zip", the same
                // path that DriverCmdButton_Click expects for ZIP-stored drivers.
                string zipPath = System.IO.Path.Combine(lib, DriverBackupService.BackupBaseName(d.Name) + ".zip");
                BackupResult r = await Task.Run(delegate { return DriverBackupService.ExtractToZip(d.Name, d.Address, d.Driver, zipPath); });
                if (r.Success)
                {
                    ok++;
                    lastZip = r.ZipPath;
                    // A backup that skipped unreadable files still counts as done and is also
                    // counted as partial in the summary.
                    if (r.SkippedFiles > 0)
                    {
                        partial++;
                    }
                }
                else
                {
                    failures.Add(d.Name + "\n    " + (r.Message ?? "").Replace("\n", "\n    "));
                }
                BackupProgress.Value = (i + 1) * 100.0 / targets.Count;
            }
            BackupProgress.Visibility = Visibility.Collapsed;
            await ScanDriversAsync();
            await LoadListAsync(SearchBox.Text, true);
            System.Text.StringBuilder msg = new System.Text.StringBuilder();
            msg.Append("백업 완료: ").Append(ok).Append("대");
            if (partial > 0)
            {
                msg.Append("\n(이 중 ").Append(partial).Append("대는 읽을 수 없는 파일 일부를 건너뛰었습니다. 자세한 내용은 로그 참고)");
            }
            if (folderStored.Count > 0)
            {
                msg.Append("\n같은 이름의 폴더가 이미 있어 건너뜀: ").Append(folderStored.Count).Append("대");
            }
            if (virtualCount > 0)
            {
                msg.Append("\n가상 프린터 제외: ").Append(virtualCount).Append("대");
            }
            if (failures.Count > 0)
            {
                msg.Append("\n\n백업하지 못한 프린터:\n");
                msg.Append(string.Join("\n", failures));
            }
            if (failures.Count == 0)
            {
                SetStatus(UiState.Success, "드라이버 ZIP 백업이 완료되었습니다.", "완료");
                Dialogs.Info("백업 완료", msg.ToString(), this);
            }
            else
            {
                SetStatus(UiState.Warn, "백업 " + ok + "대 완료 / 실패 " + failures.Count + "대", "확인 필요");
                Dialogs.Error("백업 결과", msg.ToString(), this);
            }
            // Selects the last ZIP written in Explorer; if Explorer fails to start, this is only
            // logged.
            if (lastZip != null)
            {
                try
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/select," + ProcessRunner.Quote(lastZip));
                }
                catch (Exception ex)
                {
                    Logger.Warn("탐색기 열기 실패: " + ex.Message);
                }
            }
        }

        #endregion

        #region 설치 CMD 만들기

        /// <summary>
        /// Uses the checked rows or, when none are checked, the selected row. The busy slot is
        /// claimed later, in StartCmdBuildAsync.
        /// </summary>
        private async void CmdButton_Click(object sender, RoutedEventArgs e)
        {
            List<PrinterEntry> checkedRows = _rows.Where(delegate(PrinterEntry r) { return r.IsChecked; }).ToList();
            if (checkedRows.Count == 0 && PrinterGrid.SelectedItem is PrinterEntry)
            {
                checkedRows.Add((PrinterEntry)PrinterGrid.SelectedItem);
            }
            if (checkedRows.Count == 0)
            {
                Dialogs.Info("CMD 만들기", "항목을 선택하거나 체크해 주세요.", this);
                return;
            }
            await StartCmdBuildAsync(CmdButton, "설치 CMD 만들기",
                checkedRows.Select(FromPrinterEntry).ToList(), InstallProgress);
        }

        /// <summary>
        /// Builds a CMD for the context-menu row. It uses the printer tab's button and progress
        /// bar, like CmdButton_Click.
        /// </summary>
        private async void MenuBuildCmd_Click(object sender, RoutedEventArgs e)
        {
            PrinterEntry entry = _menuEntry;
            if (entry == null)
            {
                return;
            }
            await StartCmdBuildAsync(CmdButton, "설치 CMD 만들기",
                new List<CmdTarget> { FromPrinterEntry(entry) }, InstallProgress);
        }

        /// <summary>
        /// Builds install CMDs from checked, non-virtual driver rows. Folder-stored drivers point
        /// at their library folder; the others point at their expected ZIP and are marked for
        /// backup when that ZIP does not exist.
        /// </summary>
        private async void DriverCmdButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_driversScanned)
            {
                Dialogs.Info("알림", "먼저 [드라이버 스캔]을 눌러 주세요.", this);
                return;
            }
            List<DriverEntry> chosen = _drivers.Where(delegate(DriverEntry d) { return d.IsChecked && d.State != BackupState.Virtual; }).ToList();
            if (chosen.Count == 0)
            {
                SetStatus(UiState.Warn, "CMD로 만들 프린터를 먼저 체크해 주세요.", "대기");
                Dialogs.Info("알림", "설치 파일로 만들 드라이버를 체크해 주세요.\n\n순서: 스캔 → 체크 → CMD 만들기\nZIP 백업이 없는 항목은 자동으로 백업한 뒤 만듭니다.", this);
                return;
            }
            string lib = AppPaths.DeviceLibDir;
            List<CmdTarget> targets = new List<CmdTarget>();
            foreach (DriverEntry d in chosen)
            {
                string baseName = DriverBackupService.BackupBaseName(d.Name);
                CmdTarget t = new CmdTarget { Name = d.Name, Address = d.Address, Driver = d.Driver };
                if (d.State == BackupState.Folder)
                {
                    t.Source = System.IO.Path.Combine(lib, baseName);
                    t.SourceIsZip = false;
                }
                else
                {
                    t.Source = System.IO.Path.Combine(lib, baseName + ".zip");
                    t.SourceIsZip = true;
                    t.NeedsBackup = !System.IO.File.Exists(t.Source);
                }
                // Takes the first non-null reason, either missing information or an encoding
                // problem, and uses "" when there is none.
                t.Problem = CmdBuilderService.MissingReason(t.Address, t.Driver) ?? CmdBuilderService.EncodingProblem(t.Name, t.Driver, t.Address) ?? "";
                targets.Add(t);
            }
            await StartCmdBuildAsync(DriverCmdButton, "설치 CMD 만들기", targets, BackupProgress);
        }

        /// <summary>
        /// Converts a printer row into a CMD target with the row's source path. The problem text is
        /// set by the same rule as for driver rows.
        /// </summary>
        private static CmdTarget FromPrinterEntry(PrinterEntry entry)
        {
            CmdTarget target = new CmdTarget
            {
                Name = entry.CleanName,
                Address = entry.Address,
                Driver = entry.Driver,
                Source = entry.SourcePath,
                SourceIsZip = entry.Kind == SourceKind.Zip
            };
            target.Problem = CmdBuilderService.MissingReason(target.Address, target.Driver) ?? CmdBuilderService.EncodingProblem(target.Name, target.Driver, target.Address) ?? "";
            return target;
        }

        /// <summary>
        /// Claims the busy slot, lets the user confirm or trim the targets, then runs the build.
        /// The outer finally releases the slot on every path, including a cancel.
        /// </summary>
        private async Task StartCmdBuildAsync(Button button, string idleText, List<CmdTarget> targets, ProgressBar progress)
        {
            if (!TryBegin("설치 CMD 만들기"))
            {
                return;
            }
            try
            {
                bool batch = false;
                List<CmdTarget> chosen = targets;
                if (targets.Count > 1)
                {
                    // Among includable targets, a name seen before (compared case-insensitively)
                    // marks the later target as a duplicate before the confirmation dialog shows
                    // the list.
                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (CmdTarget t in targets)
                    {
                        if (t.CanInclude && !names.Add(t.Name))
                        {
                            t.Problem = "같은 이름의 프린터가 이미 목록에 있습니다.";
                        }
                    }
                    var ask = new CmdConfirmDialog(targets) { Owner = this };
                    if (ask.ShowDialog() != true)
                    {
                        SetStatus(UiState.Ready, "설치 CMD 만들기를 취소했습니다.", "대기");
                        return;
                    }
                    // The dialog decides both which targets go ahead and whether they become one
                    // batch file or separate CMDs.
                    chosen = ask.SelectedTargets;
                    batch = ask.MakeBatch;
                }
                else if (!targets[0].CanInclude)
                {
                    SetStatus(UiState.Warn, "설치 CMD를 만들 수 없는 프린터입니다.", "확인 필요");
                    Dialogs.Error("만들 수 없음", "[" + targets[0].Name + "]\n" + targets[0].Problem, this);
                    return;
                }
                await ButtonRunner.RunAsync(button, idleText, async delegate ()
                {
                    try
                    {
                        await BuildCmdCoreAsync(chosen, batch, progress);
                    }
                    finally
                    {
                        progress.Visibility = Visibility.Collapsed;
                        progress.Value = 0;
                    }
                }, delegate (Exception ex)
                {
                    SetStatus(UiState.Error, "설치 CMD 생성에 실패했습니다.", "오류");
                    Dialogs.Error("생성 오류", "설치 CMD 생성 중 예기치 않은 오류가 발생했습니다.\n\n" + ex.Message, this);
                });
            }
            catch (Exception ex)
            {
                Logger.Error("설치 CMD 만들기 준비 중 오류", ex);
                SetStatus(UiState.Error, "설치 CMD 만들기 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// First makes missing ZIP backups, then builds either one batch file or one CMD per ready
        /// target, and finally reports and opens Explorer.
        /// </summary>
        private async Task BuildCmdCoreAsync(List<CmdTarget> targets, bool batch, ProgressBar progress)
        {
            AppSettings settings = SettingsService.Current;
            string outDir = CmdBuilderService.OutputDir(settings);
            List<string> failures = new List<string>();
            List<CmdTarget> ready = new List<CmdTarget>();
            bool backedUp = false;
            progress.Value = 0;
            progress.Visibility = Visibility.Visible;
            // The bar has one step per target, plus one in batch mode. Per-target steps are
            // counted only outside batch mode.
            int steps = targets.Count + (batch ? 1 : 0);
            int step = 0;
            foreach (CmdTarget t in targets)
            {
                // The file is checked again because an earlier step, or an earlier target with the
                // same ZIP path, may already have created it.
                if (t.NeedsBackup && !System.IO.File.Exists(t.Source))
                {
                    SetStatus(UiState.Working, "[" + t.Name + "] ZIP 백업이 없어 드라이버를 먼저 백업하는 중입니다.", "백업 중");
                    CmdTarget captured = t;
                    BackupResult backup = await Task.Run(delegate { return DriverBackupService.ExtractToZip(captured.Name, captured.Address, captured.Driver, captured.Source); });
                    if (!backup.Success)
                    {
                        failures.Add(t.Name + "\n    드라이버 자동 백업 실패: " + (backup.Message ?? "").Replace("\n", "\n    "));
                        // Outside batch mode, a failed backup still takes its progress step; for
                        // example, with 3 targets the bar moves 33.3, 66.7, 100 whether builds or
                        // backups finish each step.
                        if (!batch)
                        {
                            progress.Value = (++step) * 100.0 / steps;
                        }
                        continue;
                    }
                    backedUp = true;
                }
                ready.Add(t);
            }
            List<CmdBuildResult> made = new List<CmdBuildResult>();
            // Batch mode shows coarse progress, 30 while building and 100 afterwards, since
            // BuildBatch reports no steps.
            if (batch && ready.Count > 0)
            {
                SetStatus(UiState.Working, ready.Count + "대를 하나의 일괄 설치 파일로 만드는 중입니다.", "생성 중");
                progress.Value = 30;
                List<PackageSource> sources = ready.Select(ToSource).ToList();
                CmdBuildResult result = await Task.Run(delegate { return CmdBuilderService.BuildBatch(sources, settings); });
                failures.AddRange(result.Failures.Select(delegate(string f) { return f.Replace("\n", "\n    "); }));
                if (result.Success)
                {
                    made.Add(result);
                }
                else if (!string.IsNullOrEmpty(result.Message))
                {
                    failures.Add("일괄 설치 파일\n    " + result.Message);
                }
                progress.Value = 100;
            }
            else
            {
                for (int i = 0; i < ready.Count; i++)
                {
                    CmdTarget t = ready[i];
                    SetStatus(UiState.Working, "[" + t.Name + "] 설치 CMD 파일을 만드는 중입니다. (" + (i + 1) + "/" + ready.Count + ")", "생성 중");
                    PackageSource one = ToSource(t);
                    CmdBuildResult result = await Task.Run(delegate { return CmdBuilderService.Build(one, settings); });
                    if (result.Success)
                    {
                        made.Add(result);
                    }
                    else
                    {
                        failures.Add(t.Name + "\n    " + (result.Message ?? "").Replace("\n", "\n    "));
                    }
                    progress.Value = (++step) * 100.0 / steps;
                }
            }
            progress.Visibility = Visibility.Collapsed;
            // A new backup changes stored states, so the driver grid and printer list are
            // refreshed before the summary.
            if (backedUp)
            {
                await ScanDriversAsync();
                await LoadListAsync(SearchBox.Text, true);
            }
            System.Text.StringBuilder msg = new System.Text.StringBuilder();
            if (made.Count == 0)
            {
                msg.Append("설치 CMD 파일을 만들지 못했습니다.");
            }
            else if (batch)
            {
                CmdBuildResult one = made[0];
                msg.Append("일괄 설치 파일을 만들었습니다. (프린터 ")
                   .Append(one.Included).Append("대, 드라이버 ").Append(one.DriverCount)
                   .Append("종, ").Append(FormatSize(one.SizeBytes)).Append(")\n\n");
                msg.Append(System.IO.Path.GetFileName(one.CmdPath))
                   .Append("\n\n저장 위치:\n").Append(outDir);
                msg.Append("\n\n다른 PC에서 더블클릭 → 관리자 허용 → 프린터 목록 표시 → 5초 뒤 자동 시작 (Esc 취소) → 차례로 설치됩니다.");
            }
            else
            {
                msg.Append(made.Count).Append("개의 설치 CMD 파일을 만들었습니다.\n\n저장 위치:\n").Append(outDir);
                msg.Append("\n\n다른 Windows PC에서 더블클릭 → 관리자 권한 허용 → 자동 설치됩니다.");
            }
            if (failures.Count > 0)
            {
                msg.Append("\n\n파일에 넣지 못한 프린터:\n").Append(string.Join("\n", failures));
            }
            if (failures.Count == 0)
            {
                SetStatus(UiState.Success, batch ? "일괄 설치 파일을 만들었습니다." : "설치 CMD 파일 " + made.Count + "개를 만들었습니다.", "완료");
                Dialogs.Info("생성 완료", msg.ToString(), this);
            }
            else
            {
                // A partial result is a warning; when nothing was made it is an error.
                SetStatus(made.Count > 0 ? UiState.Warn : UiState.Error,
                    "CMD 생성 완료 " + made.Count + "개 / 넣지 못한 프린터 " + failures.Count + "대",
                    made.Count > 0 ? "확인 필요" : "오류");
                Dialogs.Error(made.Count > 0 ? "일부 완료" : "생성 실패", msg.ToString(), this);
            }
            if (made.Count > 0)
            {
                try
                {
                    // One file is selected in Explorer; several files open the output folder.
                    if (made.Count == 1)
                    {
                        System.Diagnostics.Process.Start("explorer.exe", "/select," + ProcessRunner.Quote(made[0].CmdPath));
                    }
                    else
                    {
                        System.Diagnostics.Process.Start("explorer.exe", ProcessRunner.Quote(outDir));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("탐색기 열기 실패: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Copies the five fields the CMD builder needs from a target.
        /// </summary>
        private static PackageSource ToSource(CmdTarget t)
        {
            return new PackageSource { Name = t.Name, Address = t.Address, Driver = t.Driver, Source = t.Source, SourceIsZip = t.SourceIsZip };
        }

        /// <summary>
        /// Sizes of 1 MiB or more show as MB with one decimal; smaller sizes show as whole KB, at
        /// least 1. For example, 1,572,864 → 1.5 MB, 10,240 → 10 KB, 500 → 1 KB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024)
            {
                return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            }
            return Math.Max(1, bytes / 1024) + " KB";
        }

        #endregion

        #region 스캔·도구

        /// <summary>
        /// Recreates the vendor-link and error-tip buttons from settings. Entries that are null or
        /// have no name or title are skipped, and an empty panel gets a hint naming the settings
        /// key.
        /// </summary>
        private void BuildToolButtons()
        {
            AppSettings s = SettingsService.Current;
            Style style = (Style)FindResource("SecondaryButton");
            VendorPanel.Children.Clear();
            if (s.VendorLinks != null)
            {
                foreach (VendorLink v in s.VendorLinks)
                {
                    if (v == null || string.IsNullOrWhiteSpace(v.Name))
                    {
                        continue;
                    }
                    // The URL is copied to a local inside the loop, so each button's click handler
                    // opens its own link.
                    string url = v.Url;
                    var b = new Button
                    {
                        Content = v.Name,
                        Style = style,
                        Margin = new Thickness(0, 0, 10, 10),
                        MinWidth = 170,
                        ToolTip = url
                    };
                    b.Click += delegate { OpenUrl(url); };
                    VendorPanel.Children.Add(b);
                }
            }
            if (VendorPanel.Children.Count == 0)
            {
                VendorPanel.Children.Add(new TextBlock { Text = "settings.json 의 VendorLinks 에 항목이 없습니다.", Style = (Style)FindResource("CardDesc") });
            }
            TipPanel.Children.Clear();
            if (s.ErrorTips != null)
            {
                foreach (TipItem t in s.ErrorTips)
                {
                    if (t == null || string.IsNullOrWhiteSpace(t.Title))
                    {
                        continue;
                    }
                    // Each button keeps its own tip and shows its body, or an empty text, in an
                    // info dialog.
                    TipItem captured = t;
                    var b = new Button
                    {
                        Content = t.Title,
                        Style = style,
                        Margin = new Thickness(0, 0, 10, 10),
                        MinWidth = 230
                    };
                    b.Click += delegate { Dialogs.Info(captured.Title, captured.Body ?? "", this); };
                    TipPanel.Children.Add(b);
                }
            }
            if (TipPanel.Children.Count == 0)
            {
                TipPanel.Children.Add(new TextBlock { Text = "settings.json 의 ErrorTips 에 항목이 없습니다.", Style = (Style)FindResource("CardDesc") });
            }
        }

        /// <summary>
        /// Opens a link through Links.Open, with this window as the owner of any message.
        /// </summary>
        private void OpenUrl(string url)
        {
            Links.Open(url, this);
        }

        /// <summary>
        /// Resolves this PC's address off the UI thread, keeps it for the scan panel and opens the
        /// address-book guide. The button is disabled meanwhile, so double clicks open one guide.
        /// </summary>
        private async void ScanGuideButton_Click(object sender, RoutedEventArgs e)
        {
            ScanGuideButton.IsEnabled = false;
            try
            {
                string ip = await Task.Run(delegate { return NetworkService.GetBestPrimaryIp(); });
                _scanIp = ip;
                new ScanGuideWindow(ip, SettingsService.Current.ScanServerPort) { Owner = this }.Show();
            }
            catch (Exception ex)
            {
                Logger.Error("주소록 안내 열기 실패", ex);
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                ScanGuideButton.IsEnabled = true;
            }
        }

        // 설치·실행 상태를 확인한다 (스풀러 점검과 같은 방식: 8초마다 + 버튼 조작 직후).
        private async void RefreshScanState()
        {
            try
            {
                AppSettings s = SettingsService.Current;
                // Reads the service state off the UI thread. The address is looked up only while
                // _scanIp is still empty, so later polls reuse it.
                ScanServerState state = await Task.Run(delegate { return ScanServiceManager.GetState(s); });
                if (string.IsNullOrEmpty(_scanIp))
                {
                    _scanIp = await Task.Run(delegate { return NetworkService.GetBestPrimaryIp(); });
                }
                switch (state)
                {
                    case ScanServerState.Running:
                        ScanStateText.Text = "실행 중";
                        ScanDot.Fill = UiColors.Success;
                        ScanToggleButton.Content = "중지";
                        break;
                    case ScanServerState.Stopped:
                        ScanStateText.Text = "중지됨";
                        ScanDot.Fill = UiColors.Caution;
                        ScanToggleButton.Content = "시작";
                        break;
                    // Pending leaves the toggle button's caption unchanged; the button is disabled
                    // for this state below.
                    case ScanServerState.Pending:
                        ScanStateText.Text = "전환 중";
                        ScanDot.Fill = UiColors.Caution;
                        break;
                    default:
                        ScanStateText.Text = "설치 안 됨";
                        ScanDot.Fill = UiColors.Neutral;
                        ScanToggleButton.Content = "시작";
                        break;
                }
                // A legacy install is reported as NotInstalled under the current name, so the
                // text, dot and install tooltip are overridden to ask for an update.
                if (_scanUpdate != null && _scanUpdate.LegacyName && state == ScanServerState.NotInstalled)
                {
                    // 설치는 됐는데 이름이 예전 것이라 이 버튼만으로는 실행되지 않는다
                    ScanStateText.Text = "예전 버전 설치됨 · 갱신 필요";
                    ScanDot.Fill = UiColors.Caution;
                    ScanInstallButton.ToolTip = "예전 버전(예전 이름)으로 설치되어 있습니다. 누르면 새 버전으로 바꿉니다. (받는 폴더의 파일은 옮겨짐)";
                }
                else if (_scanUpdate != null && state != ScanServerState.NotInstalled)
                {
                    // Appended to the state text chosen above; FolderOnly means only the receive
                    // folder needs moving.
                    ScanStateText.Text += _scanUpdate.FolderOnly ? "  ·  받는 폴더 옮기기 필요" : "  ·  새 버전 있음";
                    ScanInstallButton.ToolTip = "이 프로그램에 든 스캔 서버가 더 새롭습니다. 누르면 새 버전으로 바꿉니다. (받는 폴더·설정은 그대로)";
                }
                else
                {
                    ScanInstallButton.ToolTip = null;
                }
                // 전환 중에는 누를 수 없다
                ScanToggleButton.IsEnabled = state == ScanServerState.Running || state == ScanServerState.Stopped;
                // && binds tighter than ||, so remove is enabled when any install exists, or when
                // nothing is found under the current name but a legacy one is.
                ScanRemoveButton.IsEnabled = state != ScanServerState.NotInstalled || _scanUpdate != null && _scanUpdate.LegacyName;
                ScanInfoText.Text = Hangul.KeepAll("이 PC 주소 " + _scanIp + "   ·   포트 " + s.ScanServerPort + "   ·   받는 폴더 " + s.ScanFolder);
            }
            catch (Exception ex)
            {
                Logger.Warn("스캔 서버 상태 확인 실패: " + ex.Message);
            }
        }

        // 이미 깔린 스캔 서버가 이 프로그램에 든 버전보다 낮으면 바꿀지 묻는다.
        // 창이 뜬 직후에 한 번만 묻는다. 지금 하지 않아도 [스캔 서버 설치·시작]에 대기 중 표시가 남는다.
        private async Task CheckScanUpdateAsync(bool ask)
        {
            try
            {
                AppSettings s = SettingsService.Current;
                // CheckUpdate returns null when nothing needs updating. The result is stored and
                // the panel refreshed before deciding whether to prompt.
                ScanUpdateInfo info = await Task.Run(delegate { return ScanServiceManager.CheckUpdate(s); });
                _scanUpdate = info;
                RefreshScanState();
                // No prompt when there is nothing to offer, prompting is off, it already happened
                // once or another operation is running.
                if (info == null || !ask || _scanUpdateAsked || _busyName != null)
                {
                    return;
                }
                _scanUpdateAsked = true;
                // Waits 700 ms, then checks again that the window is idle and visible, because an
                // operation may have started or the window may have closed during the wait.
                await Task.Delay(700);
                if (_busyName != null || !IsVisible)
                {
                    return;
                }
                Logger.Info("스캔 서버 새 버전 발견: 설치됨 " + info.InstalledVersion + " → " + info.NewVersion);
                string folder = SettingsService.Current.ScanFolder;
                // A non-null OldScanFolder adds a paragraph about moving the receive folder, which
                // goes before the main question in the messages below.
                string moved = info.OldScanFolder == null ? "" : "받는 폴더가 바뀌었습니다:  " + info.OldScanFolder + "  →  " + folder + "\n예전 폴더의 스캔 파일을 새 폴더로 옮기고, 바탕화면 바로가기도 새 폴더로 바꿉니다.\n\n";
                string body;
                // The message depends on the first matching case: a legacy name, a missing program
                // file, a folder-only change, or otherwise a plain version upgrade.
                if (info.LegacyName)
                {
                    body = "이 PC에 예전 버전 스캔 서버가 설치되어 있습니다.\n새 버전으로 바꾸시겠습니까? (예전 버전은 지우고 새로 설치)\n\n" + moved + "바꾸는 동안 몇 초간 스캔을 받을 수 없습니다. 복합기 주소록은 고치지 않아도 됩니다.";
                }
                else if (info.InstalledFileMissing)
                {
                    body = "이 PC에 스캔 서버가 등록되어 있지만 프로그램 파일이 없습니다.\n지금 다시 설치하시겠습니까?";
                }
                else if (info.FolderOnly)
                {
                    body = moved + "지금 바꾸시겠습니까? 바꾸는 동안 몇 초간 스캔을 받을 수 없습니다.\n복합기 주소록은 고치지 않아도 됩니다.";
                }
                else
                {
                    body = "이 PC에 설치된 스캔 서버보다 새 버전이 있습니다.\n설치됨 " + info.InstalledVersion + "  →  새 버전 " + info.NewVersion + "\n\n" + moved + "지금 바꾸시겠습니까? 바꾸는 동안 몇 초간 스캔을 받을 수 없습니다.\n복합기 주소록은 고치지 않아도 됩니다.";
                }
                if (Dialogs.Confirm("스캔 서버 갱신", body, "지금 바꾸기", "나중에", this))
                {
                    await RunScanInstallAsync(true);
                }
                else
                {
                    // Declining keeps _scanUpdate, so the panel keeps showing the pending update
                    // until the user installs.
                    SetStatus(UiState.Ready, "스캔 서버 새 버전이 있습니다. [스캔 서버 설치·시작]을 누르면 바뀝니다.", "대기");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("스캔 서버 갱신 확인 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// A manual install always asks for confirmation first, unlike the update path.
        /// </summary>
        private async void ScanInstallButton_Click(object sender, RoutedEventArgs e)
        {
            await RunScanInstallAsync(false);
        }

        // 설치는 백그라운드에서 하고 끝난 뒤 상태판을 다시 읽는다.
        private async Task RunScanInstallAsync(bool update)
        {
            if (!TryBegin(update ? "스캔 서버 갱신" : "스캔 서버 설치"))
            {
                return;
            }
            try
            {
                AppSettings settings = SettingsService.Current;
                // Without a scan-server program available, nothing is installed; the user gets the
                // log hint instead.
                string source = ScanServiceManager.FindSourceExe();
                if (source == null)
                {
                    SetStatus(UiState.Warn, "스캔 서버 파일이 없습니다.", "확인 필요");
                    Dialogs.Error("스캔 서버 없음", "프로그램 안에서 스캔 서버를 꺼내지 못했습니다.\n\n솔루션 전체를 다시 빌드한 뒤 새로 만들어진 실행 파일을 써 주세요.\n자세한 내용은 기록(logs)에 남아 있습니다.", this);
                    return;
                }
                // Update mode skips this confirmation because the user already agreed in the
                // startup prompt.
                if (!update && !Dialogs.Confirm("스캔 서버 설치·시작", ScanServiceManager.DescribeInstall(settings), "설치·시작", "취소", this))
                {
                    SetStatus(UiState.Ready, "스캔 서버 설치를 취소했습니다.", "대기");
                    return;
                }
                string head = update ? "스캔 서버를 새 버전으로 바꾸는 중입니다." : "스캔 서버를 설치하는 중입니다.";
                SetStatus(UiState.Working, head, "준비 중");
                // Install reports step names from a worker, so each update is sent through the
                // dispatcher to the status line.
                Action<string> onStep = delegate(string name)
                {
                    Dispatcher.BeginInvoke(new Action(delegate { SetStatus(UiState.Working, head, name); }));
                };
                ScanInstallResult result = await Task.Run(delegate { return ScanServiceManager.Install(settings, source, onStep); });
                // Checks for updates again after installing so a completed update clears the
                // notice in the panel.
                _scanUpdate = await Task.Run(delegate { return ScanServiceManager.CheckUpdate(settings); });
                RefreshScanState();
                // Collects failed steps as "name (detail)", leaving out the parentheses when the
                // detail is empty.
                List<string> unset = result.Steps.Where(delegate(ScanStep x) { return !x.Ok; }).Select(delegate(ScanStep x) { return x.Name + (x.Detail == "" ? "" : " (" + x.Detail + ")"); }).ToList();
                if (!result.Success)
                {
                    SetStatus(UiState.Error, "스캔 서버를 설치하지 못했습니다.", "오류");
                    string msg = result.Error ?? "알 수 없는 오류";
                    if (unset.Count > 0)
                    {
                        msg += "\n\n실패한 단계:\n· " + string.Join("\n· ", unset);
                    }
                    Dialogs.Error("설치 실패", msg, this);
                    return;
                }
                // The install succeeded overall; any failed step lowers the status to a warning
                // and is listed in the message.
                SetStatus(unset.Count == 0 ? UiState.Success : UiState.Warn, "스캔 서버가 실행 중입니다.", unset.Count == 0 ? "완료" : "일부 항목 확인 필요");
                if (update)
                {
                    string message = "스캔 서버를 갱신하고 다시 시작했습니다.\n받는 폴더: " + settings.ScanFolder + "\n복합기 주소록은 그대로 쓰면 됩니다.";
                    if (unset.Count > 0)
                    {
                        message += "\n\n자동으로 설정하지 못한 항목:\n· " + string.Join("\n· ", unset);
                    }
                    Dialogs.Info("갱신 완료", message, this);
                }
                else
                {
                    string message = "스캔 서버를 설치하고 시작했습니다.\nPC를 다시 켜도 자동으로 실행됩니다.\n\n이제 복합기 주소록에 이 PC를 FTP 수신지로 등록해 주세요.\n서버 주소 " + _scanIp + "  ·  포트 " + settings.ScanServerPort + "  ·  경로 \\  ·  사용자 anonymous";
                    if (unset.Count > 0)
                    {
                        message += "\n\n자동으로 설정하지 못한 항목:\n· " + string.Join("\n· ", unset);
                    }
                    // After a first install, the user can open the address-book guide with this
                    // PC's address and port.
                    if (Dialogs.Confirm("설치 완료", message, "주소록 설정 방법 보기", "닫기", this))
                    {
                        new ScanGuideWindow(_scanIp, settings.ScanServerPort) { Owner = this }.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("스캔 서버 설치 실패", ex);
                SetStatus(UiState.Error, "스캔 서버 설치 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
                // Refreshes the panel again after releasing the slot, so the final service state
                // shows even on failure.
                RefreshScanState();
            }
        }

        /// <summary>
        /// Starts or stops the installed service according to its current state. Only stopping asks
        /// for confirmation, and it asks before claiming the busy slot.
        /// </summary>
        private async void ScanToggleButton_Click(object sender, RoutedEventArgs e)
        {
            AppSettings settings = SettingsService.Current;
            ScanServerState state = ScanServiceManager.GetState(settings);
            if (state == ScanServerState.NotInstalled)
            {
                Dialogs.Info("설치 필요", "스캔 서버가 설치되어 있지 않습니다.\n[스캔 서버 설치·시작]을 눌러 주세요.", this);
                return;
            }
            bool stop = state == ScanServerState.Running;
            if (stop && !Dialogs.Confirm("스캔 서버 중지", "스캔 서버를 중지하면 복합기에서 스캔을 받을 수 없습니다.\nPC를 다시 켜면 자동으로 다시 시작됩니다.\n\n중지하시겠습니까?", "중지", "취소", this))
            {
                return;
            }
            if (!TryBegin(stop ? "스캔 서버 중지" : "스캔 서버 시작"))
            {
                return;
            }
            try
            {
                SetStatus(UiState.Working, stop ? "스캔 서버를 중지하는 중입니다." : "스캔 서버를 시작하는 중입니다.", stop ? "중지 중" : "시작 중");
                // Both calls return null on success or an error text; starting also waits for the
                // service to be verified.
                string error = await Task.Run(delegate { return stop ? ScanServiceManager.Stop(settings) : ScanServiceManager.StartAndVerify(settings); });
                if (error == null)
                {
                    SetStatus(UiState.Success, stop ? "스캔 서버를 중지했습니다." : "스캔 서버가 실행 중입니다.", "완료");
                }
                else
                {
                    SetStatus(UiState.Error, stop ? "스캔 서버를 중지하지 못했습니다." : "스캔 서버를 시작하지 못했습니다.", "오류");
                    Dialogs.Error(stop ? "중지 실패" : "시작 실패", error, this);
                }
            }
            finally
            {
                EndOperation();
                RefreshScanState();
            }
        }

        /// <summary>
        /// Opens the receive folder in Explorer, or explains that installing will create it.
        /// </summary>
        private void ScanFolderButton_Click(object sender, RoutedEventArgs e)
        {
            string folder = SettingsService.Current.ScanFolder;
            try
            {
                if (!System.IO.Directory.Exists(folder))
                {
                    Dialogs.Info("폴더 없음", "받는 폴더가 아직 없습니다.\n[스캔 서버 설치·시작]을 누르면 만들어집니다.\n\n" + folder, this);
                    return;
                }
                System.Diagnostics.Process.Start("explorer.exe", ProcessRunner.Quote(folder));
            }
            catch (Exception ex)
            {
                Dialogs.Error("폴더 열기 실패", ex.Message, this);
            }
        }

        /// <summary>
        /// Claims the slot before the danger confirmation, so a cancel still goes through the
        /// finally block and refreshes the panel.
        /// </summary>
        private async void ScanRemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("스캔 서버 제거"))
            {
                return;
            }
            try
            {
                AppSettings settings = SettingsService.Current;
                if (!Dialogs.ConfirmDanger("스캔 서버 제거", ScanServiceManager.DescribeUninstall(settings), "제거", "취소", this))
                {
                    SetStatus(UiState.Ready, "스캔 서버 제거를 취소했습니다.", "대기");
                    return;
                }
                SetStatus(UiState.Working, "스캔 서버를 제거하는 중입니다.", "제거 중");
                // Uninstall returns the items it could not remove; an empty list means full
                // removal.
                List<string> remaining = await Task.Run(delegate { return ScanServiceManager.Uninstall(settings); });
                // Clears any pending update, so a legacy-install notice no longer enables the
                // remove button.
                _scanUpdate = null;
                if (remaining.Count == 0)
                {
                    SetStatus(UiState.Success, "스캔 서버를 제거했습니다.", "완료");
                    Dialogs.Info("제거 완료", "스캔 서버를 제거했습니다.\n받는 폴더(" + settings.ScanFolder + ")는 그대로 남아 있습니다.", this);
                }
                else
                {
                    SetStatus(UiState.Warn, "일부 항목을 제거하지 못했습니다.", "확인 필요");
                    Dialogs.Error("일부 남음", "다음 항목을 제거하지 못했습니다.\n· " + string.Join("\n· ", remaining), this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("스캔 서버 제거 실패", ex);
                SetStatus(UiState.Error, "스캔 서버 제거 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
                RefreshScanState();
            }
        }

        #endregion

        #region 점검·초기화

        /// <summary>
        /// Clears all waiting print jobs and restarts the spooler after a danger confirmation. The
        /// spooler indicator is refreshed whether the repair succeeded or not.
        /// </summary>
        private async void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("인쇄 대기열 복구"))
            {
                return;
            }
            try
            {
                if (!Dialogs.ConfirmDanger("인쇄 대기열 복구", "이 PC의 모든 인쇄 대기 문서를 삭제하고 인쇄 스풀러를 다시 시작합니다.\n\n설치된 프린터와 드라이버는 그대로 유지됩니다.", "복구 실행", "취소", this))
                {
                    SetStatus(UiState.Ready, "오류 복구를 취소했습니다.", "대기");
                    return;
                }
                SetStatus(UiState.Working, "인쇄 대기열을 비우고 스풀러를 다시 시작하는 중입니다.", "복구 중");
                RecoveryResult result = await Task.Run(delegate { return RecoveryService.RepairQueue(); });
                await RefreshSpoolerAsync();
                if (result.Success)
                {
                    SetStatus(UiState.Success, "인쇄 대기열 복구가 완료되었습니다.", "완료");
                    string msg = "복구가 완료되었습니다.\n삭제한 대기 파일: " + result.DeletedFiles + "개";
                    // Files that could not be deleted do not fail the repair; they are only
                    // counted in the message.
                    if (result.LockedFiles > 0)
                    {
                        msg += "\n지우지 못한 파일: " + result.LockedFiles + "개 (PC를 다시 시작하면 해결될 수 있습니다)";
                    }
                    Dialogs.Info("복구 완료", msg, this);
                }
                else
                {
                    SetStatus(UiState.Error, "오류 복구를 끝내지 못했습니다.", "오류");
                    // When the spooler is not running after a failed repair, a restart hint is
                    // appended.
                    Dialogs.Error("복구 실패", result.Message + (result.SpoolerRunning ? "" : "\n\n스풀러가 멈춰 있습니다. PC를 다시 시작해 주세요."), this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("인쇄 대기열 복구 실패", ex);
                SetStatus(UiState.Error, "오류 복구 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Deletes all installed printers after two separate danger confirmations, then refreshes
        /// the spooler and reloads the list so the grid shows what remains.
        /// </summary>
        private async void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("인쇄 시스템 초기화"))
            {
                return;
            }
            try
            {
                if (!Dialogs.ConfirmDanger("인쇄 시스템 초기화", "최후의 수단입니다. 이 PC에 설치된 프린터를 모두 삭제하고 인쇄 대기 문서도 지웁니다.\n\n· 남기는 것: PDF·XPS·OneNote·팩스 같은 Windows 기본 가상 프린터, 드라이버, 보관함(Device_Lib)\n· 끝난 뒤 PC를 다시 시작하고 프린터를 다시 설치해야 합니다.", "다음", "취소", this))
                {
                    SetStatus(UiState.Ready, "초기화를 취소했습니다.", "대기");
                    return;
                }
                if (!Dialogs.ConfirmDanger("마지막 확인", "정말로 모든 프린터를 삭제하시겠습니까?\n이 작업은 되돌릴 수 없습니다.", "초기화 실행", "취소", this))
                {
                    SetStatus(UiState.Ready, "초기화를 취소했습니다.", "대기");
                    return;
                }
                AppSettings settings = SettingsService.Current;
                SetStatus(UiState.Working, "인쇄 시스템을 초기화하는 중입니다.", "초기화 중");
                RecoveryResult result = await Task.Run(delegate { return RecoveryService.ResetPrintSystem(settings); });
                await RefreshSpoolerAsync();
                await LoadListAsync(SearchBox.Text, true);
                if (result.Success)
                {
                    SetStatus(UiState.Success, "인쇄 시스템 초기화가 완료되었습니다. PC를 다시 시작해 주세요.", "완료");
                    Dialogs.Info("초기화 완료", "초기화가 완료되었습니다.\n삭제한 프린터: " + result.RemovedPrinters + "개\n\nPC를 다시 시작한 뒤 프린터를 설치해 주세요.", this);
                }
                else
                {
                    SetStatus(UiState.Error, "초기화를 끝내지 못했습니다.", "오류");
                    Dialogs.Error("초기화 실패", result.Message + "\n\n삭제한 프린터: " + result.RemovedPrinters + "개", this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("인쇄 시스템 초기화 실패", ex);
                SetStatus(UiState.Error, "초기화 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("오류", ex.Message, this);
            }
            finally
            {
                EndOperation();
            }
        }

        /// <summary>
        /// Switches to the connection window unless an operation is running; this check does not
        /// claim the busy slot.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busyName != null)
            {
                WindowShell.ShowBusyNotice(this, _busyName, "PC 세팅");
                return;
            }
            await WindowShell.ToConnectAsync();
        }

        /// <summary>
        /// Lets the next close go through without asking, for callers that have already confirmed
        /// it.
        /// </summary>
        public void SkipCloseConfirm()
        {
            _closeConfirmed = true;
        }

        /// <summary>
        /// Skips the prompt once exit is confirmed, cancels the close while WindowShell is
        /// switching windows, and otherwise asks WindowShell with the running operation's name.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closeConfirmed)
            {
                return;
            }
            if (WindowShell.IsSwitching)
            {
                e.Cancel = true;
                return;
            }
            if (!WindowShell.ConfirmExit(this, _busyName))
            {
                e.Cancel = true;
            }
            else
            {
                // Marks the exit as confirmed so any later Closing call passes straight through,
                // and logs the operation that was running, if any.
                _closeConfirmed = true;
                Logger.Info("사용자 종료" + (_busyName != null ? " (진행 중이던 작업: " + _busyName + ")" : ""));
            }
        }

        /// <summary>
        /// Runs the system check, binds the results to the list and sets the status by severity:
        /// any error first, then any warning, otherwise success.
        /// </summary>
        private async void CheckButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBegin("시스템 점검"))
            {
                return;
            }
            await ButtonRunner.RunAsync(CheckButton, "점검 실행", async delegate ()
            {
                try
                {
                    SetStatus(UiState.Working, "시스템을 점검하는 중입니다.", "진행 중");
                    List<CheckItem> items = await SystemCheckService.RunAsync();
                    CheckList.ItemsSource = items;
                    CheckEmptyText.Visibility = Visibility.Collapsed;
                    int errors = items.Count(delegate(CheckItem i) { return i.Level == CheckLevel.Error; });
                    int warns = items.Count(delegate(CheckItem i) { return i.Level == CheckLevel.Warn; });
                    if (errors > 0)
                    {
                        SetStatus(UiState.Error, "점검 결과 문제가 " + errors + "건 있습니다.", "확인 필요");
                    }
                    else if (warns > 0)
                    {
                        SetStatus(UiState.Warn, "점검을 마쳤습니다. 주의 항목이 " + warns + "건 있습니다.", "완료");
                    }
                    else
                    {
                        SetStatus(UiState.Success, "모든 항목이 정상입니다.", "완료");
                    }
                    // The check may change spooler state, so the indicator is refreshed before the
                    // slot is released.
                    await RefreshSpoolerAsync();
                }
                finally
                {
                    EndOperation();
                }
            }, delegate (Exception ex)
            {
                SetStatus(UiState.Error, "점검 중 오류가 발생했습니다.", "오류");
                Dialogs.Error("점검 실패", ex.Message, this);
            });
        }

        #endregion
    }
}
