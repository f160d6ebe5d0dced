/*
 * Turns classroom video or audio files into transcripts and imports them into lessons on a
 * teaching platform. Files added through the dialog, drag-and-drop or the command line become
 * FileTask rows, and one queue loop works through them in list order. For each row it extracts a
 * temporary WAV, transcribes it in one request or sentence by sentence, shows the text on the
 * right and saves a UTF-8 text file next to the source. A login overlay stores the user and school
 * in AppSettings. The chosen school sets the scope for listing lessons, importing the transcript
 * into one, or creating a new lesson through a cascading dictionary dialog. _running, _cts and
 * _current guard the queue; _suppressDirty and _resultDirty keep program-written text apart from
 * user edits; sequence counters and _filling stop the cascade from acting on stale replies or on
 * selection changes it makes itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using VideoToText.Models;
using VideoToText.Services;

namespace VideoToText;

/// <summary>语音 AI 分析客户端：导入课堂视频 → 抽音频 → 长音频转录 → 转录文本 →
/// 登录平台后把转录稿导入到一条已有课例（形成课例语料库）。</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One client shared by every PlatformClient and recognizer call. The 15-minute timeout
    /// replaces HttpClient's 100-second default, so long uploads and recognition requests can
    /// finish.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Extension whitelist for drag-and-drop and command-line files, matched case-insensitively, so
    /// ".MP4" passes. The open-file dialog filter repeats the same list as text, so keep the two in
    /// step. AddFiles itself does not check extensions.
    /// </summary>
    private static readonly HashSet<string> MediaExts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mov", ".avi", ".mkv", ".flv", ".wmv", ".m4v", ".ts", ".webm",
            ".mp3", ".wav", ".m4a", ".aac", ".wma", ".flac", ".ogg", ".amr",
        };

    /// <summary>
    /// Doubles as the file list and the work queue: RunQueueAsync always takes the first task whose
    /// Queued flag is set, so processing follows list order.
    /// </summary>
    private readonly ObservableCollection<FileTask> _tasks = new();
    private readonly ObservableCollection<CorpusItem> _corpus = new();
    private readonly ObservableCollection<SchoolItem> _schools = new();
    /// <summary>
    /// Tick calls HideNotice, which stops the timer, so each ShowNotice gets exactly one automatic
    /// hide.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new(); // 顶部提示条自动收起
    /// <summary>
    /// Null or blank means "use the login school" (PlatformSchoolID); see ActiveSchoolId and the
    /// same fallback in LoadCorpusAsync and the import handler.
    /// </summary>
    private string? _activeSchoolId;        // 当前作用域的学校（与平台"当前学校"切换联动）
    /// <summary>
    /// Cleared again by every SetResultText call, so switching files or re-rendering drops the
    /// "hand-edited" state.
    /// </summary>
    private bool _resultDirty;              // 用户手改过右侧分析文本：勾选「时间戳」不再重排、不被刷掉
    private bool _suppressDirty;            // SetResultText 自己改文本时置 true，避免误判成手改
    private AppSettings _settings;
    /// <summary>
    /// A new source is created for each queue run. Cancelling it stops the file in progress, and
    /// the loop then marks any remaining queued tasks as cancelled.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True only while the RunQueueAsync loop is active. Any caller may start the queue, because a
    /// second call returns at once and the running loop rescans for newly queued tasks.
    /// </summary>
    private bool _running;
    /// <summary>
    /// The task now being processed; BtnStart_Click skips it so it is not queued a second time.
    /// </summary>
    private FileTask? _current;
    /// <summary>
    /// Cached ASR credentials. _asrTokenExpire is Unix seconds, matching ToUnixTimeSeconds in
    /// EnsureAsrAsync. Clearing _asrToken forces a refetch.
    /// </summary>
    private string? _asrAppKey, _asrToken;
    private long _asrTokenExpire;
    // 手动建课例的字典缓存（学段/年级/教师按学校，出错不缓存以便重试；学科按学校+学段）
    private readonly Dictionary<string, DictBaseData> _dictCache = new();
    /// <summary>
    /// Subject lists keyed "schoolId|stageId", for example "5844|2". Stage 0 ("不选") is cached under
    /// its own key too.
    /// </summary>
    private readonly Dictionary<string, List<DictItem>> _subjCache = new();
    /// <summary>
    /// Null until the create dialog first loads dictionaries; every cascade SelectionChanged
    /// handler returns early while it is null.
    /// </summary>
    private DictBaseData? _dict;                 // 当前学校的学段 / 年级 / 教师
    /// <summary>
    /// One backing collection per combo in the create dialog. Each is bound to its ComboBox the
    /// first time the dialog opens.
    /// </summary>
    private readonly ObservableCollection<DictItem> _cXd = new(), _cKm = new(), _cGrade = new(),
        _cTeacher = new(), _cJc = new(), _cBook = new(), _cUnit = new(), _cSec = new();
    /// <summary>
    /// True while a create request is running; it blocks both a second submit and closing the
    /// dialog.
    /// </summary>
    private bool _createBusy;
    /// <summary>
    /// Each loader increments its counter before awaiting and compares afterwards. Example:
    /// choosing stage A takes seq 1 and stage B takes seq 2; when A's reply arrives, 1 ≠ 2, so it
    /// is discarded.
    /// </summary>
    private int _seqKm, _seqJc, _seqBook, _seqUnit, _seqSec;   // 异步加载的代次（防连点时旧请求回写覆盖新选择）
    /// <summary>
    /// A counter rather than a bool, so nested increments (FillCombo called while LoadJcAsync holds
    /// its own increment) unwind correctly.
    /// </summary>
    private int _filling;                      // FillCombo 进行中：其间的选择变更不触发级联加载
    /// <summary>
    /// Shared "不选" entry. Its Id "0" is read as "nothing chosen" by ComboId and IdOfCombo.
    /// </summary>
    private static readonly DictItem NoneItem = new() { Id = "0", Name = "不选" };

    // 下拉项的编号 / 文本（"不选"时按 0 / 空处理）
    internal static string ComboId(ComboBox c) => (c.SelectedItem as DictItem)?.Id ?? "0";
    /// <summary>
    /// An empty selection also yields "", because ComboId returns "0" when SelectedItem is null.
    /// </summary>
    internal static string ComboText(ComboBox c) => ComboId(c) == "0" ? "" : (c.SelectedItem as DictItem)?.Name ?? "";

    /// <summary>
    /// The order matters: controls exist only after InitializeComponent, and settings must be
    /// loaded before the combos and checkboxes are set from them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _settings = AppSettings.Load();
        // Auto-hide for the notice bar; the interval is set per message in ShowNotice.
        _noticeTimer.Tick += (_, _) => HideNotice();

        // Only "realtime" maps to index 1; any other saved value shows as flash (index 0).
        // CollectSettings maps back the same way.
        CmbMode.SelectedIndex = _settings.Mode == "realtime" ? 1 : 0;
        // The saved speed is bucketed: ≥2 → index 2, ≥1.5 → index 1, otherwise 0. For example, a
        // saved 1.8 shows index 1 and is collected back as 1.5.
        CmbSpeed.SelectedIndex = _settings.Speed >= 2 ? 2 : (_settings.Speed >= 1.5 ? 1 : 0);
        ChkTimestamps.IsChecked = _settings.IncludeTimestamps;
        ChkAutoStart.IsChecked = _settings.AutoStart;

        LstFiles.ItemsSource = _tasks;
        CmbCorpus.ItemsSource = _corpus;
        CmbSchool.ItemsSource = _schools;
        // Program writes go through SetResultText, which raises _suppressDirty, so any other
        // change (typing, pasting) marks the text as hand-edited.
        TxtResult.TextChanged += (_, _) =>
        {
            if (!_suppressDirty) _resultDirty = true; // 用户手改：之后不再被重排/刷掉
            UpdateResultPlaceholder();
        };
        // Sets the placeholder for the initial empty text, since no TextChanged has fired yet.
        UpdateResultPlaceholder();

        // "Logged in" only means the stored user and school IDs are non-blank; the server is not
        // contacted here.
        if (IsLoggedIn)
        {
            UpdateUserHeader();
            // Fire-and-forget is acceptable here because LoadSchoolsAsync catches its own
            // exceptions.
            _ = LoadSchoolsAsync(silent: true);
        }
        else
        {
            ShowLogin();
        }

        // Runs once the window has loaded. The first command-line argument is the executable path,
        // so it is skipped; the rest must exist and have a whitelisted extension.
        Loaded += (_, _) =>
        {
            // 支持把文件拖到 exe 图标上启动
            var startup = Environment.GetCommandLineArgs().Skip(1)
                .Where(f => File.Exists(f) && MediaExts.Contains(Path.GetExtension(f))).ToList();
            if (startup.Count > 0) AddFiles(startup);
        };
    }

    // ===== 登录状态 =====
    private bool IsLoggedIn => !string.IsNullOrWhiteSpace(_settings.PlatformUserID)
        && !string.IsNullOrWhiteSpace(_settings.PlatformSchoolID);

    /// <summary>遮罩登录：输入平台账号密码 → 通过 member_login 换取 usermemo（设置里不再写死 usermemo）。</summary>
    private void ShowLogin()
    {
        // Supplies a default site address when none is saved, so the login request has a base URL.
        if (string.IsNullOrWhiteSpace(_settings.PlatformBaseUrl))
            _settings.PlatformBaseUrl = "https://www.teaching-platform.example";
        // Clears any earlier error before showing the overlay.
        TxtLoginInfo.Text = "";
        LoginOverlay.Visibility = Visibility.Visible;
        TxtLoginUser.Focus();
    }

    /// <summary>
    /// Falls back to "用户 {id}" and "学校 {id}" when names are blank. The single-school chip is shown
    /// here, and LoadSchoolsAsync later swaps in the combo if there is more than one school.
    /// </summary>
    private void UpdateUserHeader()
    {
        if (IsLoggedIn)
        {
            TxtUserInfo.Text = string.IsNullOrWhiteSpace(_settings.UserXM)
                ? "用户 " + _settings.PlatformUserID : _settings.UserXM;
            TxtSchoolSingle.Text = string.IsNullOrWhiteSpace(_settings.SchoolName)
                ? "学校 " + _settings.PlatformSchoolID : _settings.SchoolName;
            SchoolSingleChip.Visibility = Visibility.Visible;
            CmbSchool.Visibility = Visibility.Collapsed;
            UserArea.Visibility = Visibility.Visible;
        }
        else
        {
            UserArea.Visibility = Visibility.Collapsed;
        }
    }

    private void Login_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in either login field runs the same path as clicking the button.
        if (e.Key == System.Windows.Input.Key.Enter) BtnLogin_Click(sender, e);
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        var user = TxtLoginUser.Text.Trim();
        var pwd = PwdLogin.Password;
        if (string.IsNullOrWhiteSpace(_settings.PlatformBaseUrl))
            _settings.PlatformBaseUrl = "https://www.teaching-platform.example";
        // The account is trimmed; the password is compared exactly as typed.
        if (user == "" || pwd == "")
        {
            TxtLoginInfo.Text = "请输入账号和密码";
            return;
        }
        // Disabled while the request runs to prevent a double submit; the finally block re-enables
        // it on every path.
        BtnLogin.IsEnabled = false;
        TxtLoginInfo.Foreground = (Brush)FindResource("TextMutedBrush");
        TxtLoginInfo.Text = "登录中…";
        try
        {
            var api = new PlatformClient(Http, _settings);
            var login = await api.LoginAsync(user, pwd);
            if (!login.Ok)
            {
                TxtLoginInfo.Foreground = (Brush)FindResource("DangerBrush");
                TxtLoginInfo.Text = string.IsNullOrEmpty(login.Message) ? "登录失败" : login.Message;
                return;
            }
            // The memo is built as "{UserID}_{SchoolID}"; for example, user 8479 at school 5844
            // gives "8479_5844".
            _settings.UserMemo = login.UserID + "_" + login.SchoolID;
            _settings.UserXM = login.UserXM;
            _settings.SchoolName = login.School;
            _settings.Save();
            _asrToken = null;            // ASR 临时令牌按账号缓存：换账号后作废
            PwdLogin.Clear();
            LoginOverlay.Visibility = Visibility.Collapsed;
            UpdateUserHeader();
            // Greets by name, or by user ID when the name is empty.
            SetStatus("欢迎，" + (_settings.UserXM == "" ? _settings.PlatformUserID : _settings.UserXM));
            // Awaited, so the school scope and lesson list are loaded before any queued file
            // starts.
            await LoadSchoolsAsync(silent: true);
            // Files added before login were left unqueued by RunQueueAsync's login check; with
            // auto-start on they are queued again here.
            if (_settings.AutoStart && _tasks.Any(t => !t.Done && !t.Finalized))
            {
                foreach (var t in _tasks.Where(t => !t.Done && !t.Finalized)) { t.Queued = true; t.Status = "排队中…"; }
                _ = RunQueueAsync();
            }
        }
        catch (Exception ex)
        {
            TxtLoginInfo.Foreground = (Brush)FindResource("DangerBrush");
            // FirstLine keeps a multi-line exception message to one line in the overlay.
            TxtLoginInfo.Text = FirstLine(ex.Message);
        }
        finally
        {
            BtnLogin.IsEnabled = true;
        }
    }

    /// <summary>
    /// Clears the identity fields, school scope, both lists and the ASR token, then returns to the
    /// login overlay.
    /// </summary>
    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        _settings.UserMemo = "";
        _settings.UserXM = "";
        _settings.SchoolName = "";
        _settings.Save();
        _activeSchoolId = null;
        _schools.Clear();
        _corpus.Clear();
        // The ASR token belongs to the account, so it must not carry over to the next login.
        _asrToken = null;
        UpdateUserHeader();
        SettingsOverlay.Visibility = Visibility.Collapsed;
        PwdLogin.Clear();
        TxtLoginUser.Text = "";
        ShowLogin();
        SetStatus("已退出登录。");
    }

    /// <summary>拉取学校列表（member_list）：0/1 所自动选中并隐藏下拉，≥2 所显示学校下拉。</summary>
    private async Task LoadSchoolsAsync(bool silent)
    {
        // Copies the current UI choices into _settings before reading them.
        CollectSettings();
        if (string.IsNullOrWhiteSpace(_settings.PlatformBaseUrl)
            || string.IsNullOrWhiteSpace(_settings.PlatformUserID))
        {
            if (!silent) { SetStatus("请先在“设置”里填写站点地址与 usermemo。"); OpenSettings(); }
            return;
        }
        try
        {
            var api = new PlatformClient(Http, _settings);
            List<SchoolItem> list;
            // A failed school-list call is treated as an empty list, so the fallback below still
            // leaves one usable school.
            try { list = await api.SchoolListAsync(); } catch { list = new(); }
            // With no schools returned, a single entry carrying the login school ID and a blank
            // name keeps one selectable scope.
            if (list.Count == 0) list.Add(new SchoolItem { Id = _settings.PlatformSchoolID, Name = "" });
            _schools.Clear();
            foreach (var s in list) _schools.Add(s);

            bool multi = _schools.Count > 1;
            CmbSchool.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
            SchoolSingleChip.Visibility = multi ? Visibility.Collapsed : Visibility.Visible; // 单所：旁边静态显示校名

            // Prefers the login school; otherwise takes the first entry, or null when the list is
            // empty.
            var sel = _schools.FirstOrDefault(x => x.Id == _settings.PlatformSchoolID) ?? _schools.FirstOrDefault();
            if (!multi) TxtSchoolSingle.Text = sel?.Display ?? "";
            CmbSchool.SelectedItem = sel; // → SelectionChanged → 刷新课例列表
        }
        catch (Exception ex)
        {
            if (!silent) SetStatus("读取学校列表失败：" + FirstLine(ex.Message));
        }
    }

    /// <summary>用户换校：切换当前学校并重新加载课例列表。</summary>
    private async void CmbSchool_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores null selections, such as when _schools is cleared on logout or reload.
        if (CmbSchool.SelectedItem is not SchoolItem s) return;
        _activeSchoolId = s.Id;
        await LoadCorpusAsync(silent: true);
    }

    // ===== 设置 =====
    private void UpdateResultPlaceholder()
    {
        // The placeholder is shown only while the text is empty; whitespace-only text hides it.
        if (ResultPlaceholder != null)
            ResultPlaceholder.Visibility = string.IsNullOrEmpty(TxtResult.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnSettings_Click(object sender, RoutedEventArgs e) => OpenSettings();
    private void CloseSettings_Click(object sender, RoutedEventArgs e) => SettingsOverlay.Visibility = Visibility.Collapsed;

    private void OpenSettings() => SettingsOverlay.Visibility = Visibility.Visible;

    /// <summary>
    /// The inverse of the constructor's mapping, e.g. speed index 1 → 1.5. It does not save;
    /// callers decide when to call Save.
    /// </summary>
    private void CollectSettings()
    {
        _settings.Mode = CmbMode.SelectedIndex == 1 ? "realtime" : "flash";
        _settings.Speed = CmbSpeed.SelectedIndex switch { 1 => 1.5, 2 => 2.0, _ => 1.0 };
        _settings.IncludeTimestamps = ChkTimestamps.IsChecked == true;
        _settings.AutoStart = ChkAutoStart.IsChecked == true;
    }

    /// <summary>
    /// The site address may have changed, so the school list (and through it the lesson list) is
    /// read again.
    /// </summary>
    private async void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        CollectSettings();
        _settings.Save();
        SettingsOverlay.Visibility = Visibility.Collapsed;
        SetStatus("设置已保存。");
        // 站点地址变了：学校/课例列表都可能要重读
        await LoadSchoolsAsync(silent: true);
    }

    /// <summary>
    /// Returns the cached key and token while both are set and more than 120 s remain. Example:
    /// with expiry 1000, now 870 reuses them (880 &gt; 870) and now 880 fetches new ones.
    /// </summary>
    private async Task<(string AppKey, string Token)> EnsureAsrAsync(CancellationToken ct)
    {
        // 令牌在过期前 2 分钟内一直复用
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!string.IsNullOrEmpty(_asrToken) && !string.IsNullOrEmpty(_asrAppKey) && _asrTokenExpire - 120 > now)
            return (_asrAppKey!, _asrToken!);
        var api = new PlatformClient(Http, _settings);
        // The expiry returned is stored next to the token for the next reuse check.
        var (appKey, token, expire) = await api.GetAsrTokenAsync(ct);
        _asrAppKey = appKey; _asrToken = token; _asrTokenExpire = expire;
        return (appKey, token);
    }

    // ===== 文件添加 =====
    private void BtnAddFiles_Click(object sender, RoutedEventArgs e)
    {
        // Unlike drag-and-drop, the "所有文件" filter lets files of any extension through.
        var dlg = new OpenFileDialog
        {
            Title = "选择课例视频/音频文件",
            Multiselect = true,
            Filter = "视频/音频文件|*.mp4;*.mov;*.avi;*.mkv;*.flv;*.wmv;*.m4v;*.ts;*.webm;" +
                     "*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac;*.ogg;*.amr|所有文件|*.*",
        };
        if (dlg.ShowDialog(this) == true) AddFiles(dlg.FileNames);
    }

    /// <summary>
    /// Skips paths that no longer exist and paths already listed, compared as strings ignoring
    /// case.
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        var added = new List<FileTask>();
        foreach (var p in paths)
        {
            if (!File.Exists(p)) continue;
            if (_tasks.Any(t => string.Equals(t.FilePath, p, StringComparison.OrdinalIgnoreCase))) continue;
            var t = new FileTask { FilePath = p };
            _tasks.Add(t);
            added.Add(t);
        }
        // If nothing new was added, selection and status stay as they are.
        if (added.Count == 0) return;
        // Selecting a row triggers LstFiles_SelectionChanged, which renders that row's result.
        if (LstFiles.SelectedItem == null) LstFiles.SelectedIndex = 0;

        // Auto-start is read from the checkbox, not only from saved settings.
        CollectSettings();
        if (_settings.AutoStart)
        {
            foreach (var t in added) { t.Queued = true; t.Status = "排队中…"; }
            SetStatus($"已添加 {added.Count} 个文件，自动开始 AI 分析…");
            // Returns at once if a run is active; the running loop still picks these tasks up on
            // its next scan.
            _ = RunQueueAsync();
        }
        else
        {
            // Without auto-start, tasks wait until BtnStart_Click queues them.
            foreach (var t in added) t.Status = "待分析 · 点下方「开始分析」";
            SetStatus($"已添加 {added.Count} 个文件，点左下「开始分析」开始处理。");
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the copy cursor; other data is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Dropped files are filtered by extension before AddFiles.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            AddFiles(files.Where(f => MediaExts.Contains(Path.GetExtension(f))));
    }

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        // The queue loop scans _tasks, so the list cannot be cleared mid-run.
        if (_running) { SetStatus("正在处理中，请先停止再清空。"); return; }
        _tasks.Clear();
        SetResultText("");
        HideNotice();
        SetStatus("列表已清空。");
    }

    // ===== 开始 / 停止 =====
    private async void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        // "全部开始" = 把所有尚未处理好的文件放进自动分析队列（队列会继续接单）
        var waiting = _tasks.Where(t => !t.Done).ToList();
        // "Waiting" means not Done, so failed and cancelled files count and can be retried.
        if (waiting.Count == 0)
        {
            if (_tasks.Count == 0)
            {
                SetStatus("没有待处理的文件，请先添加视频 / 音频。", warn: true);
                Pulse(BtnAddFiles);
            }
            else
            {
                SetStatus("清单里的文件都已分析完成；要重新分析请先「清空」再添加。", warn: true);
            }
            return;
        }
        // Already-queued tasks and the one in progress keep their status.
        foreach (var t in waiting)
            if (!t.Queued && t != _current) { t.Queued = true; t.Status = "排队中…"; }
        // If a run is already active this returns at once; the active loop handles the newly
        // queued tasks.
        await RunQueueAsync();
    }

    private async Task RunQueueAsync()
    {
        // Single-runner guard; see _running.
        if (_running) return;
        CollectSettings();
        // Without login or a site address every queued task is unqueued with a hint, so nothing
        // stays stuck waiting.
        if (!IsLoggedIn || string.IsNullOrWhiteSpace(_settings.PlatformBaseUrl))
        {
            foreach (var t in _tasks.Where(t => t.Queued)) { t.Queued = false; t.Status = "待分析 · 请先登录"; }
            ShowLogin();
            return;
        }
        // Saves the settings just collected from the UI before the run uses them.
        _settings.Save();
        HideNotice();
        _running = true;
        _cts = new CancellationTokenSource();
        BtnStart.IsEnabled = false;
        BtnStop.IsEnabled = true;
        int ok = 0, fail = 0;
        try
        {
            // Rescans on every pass, so files queued during a run are processed too, in list
            // order.
            while (true)
            {
                var task = _tasks.FirstOrDefault(x => x.Queued);
                if (task == null) break;
                task.Queued = false;
                // After Stop, leftover queued tasks are drained without work; completed tasks keep
                // their status.
                if (_cts.Token.IsCancellationRequested) { if (!task.Done) task.Status = "已取消"; continue; }
                _current = task;
                bool success;
                // _current is cleared even if ProcessOneAsync throws.
                try { success = await ProcessOneAsync(task, _cts.Token); }
                finally { _current = null; }
                // Only a status of exactly "失败" counts as a failure. Example: three files, one ok,
                // one failed, one cancelled → ok=1, fail=1.
                if (success) ok++;
                else if (task.Status == "失败") fail++;
            }
            // If everything was cancelled, no summary is shown and the last status stays.
            if (ok + fail > 0)
                SetStatus(fail == 0
                    ? $"AI 分析完成：{ok} 个文件。在右侧核对文本后，选课例点「导入到该课例」入库（没有课例就先「新建课例」）。"
                    : $"处理结束：成功 {ok} 个，失败 {fail} 个（失败原因见清单行与右侧文本）。", warn: fail > 0);
        }
        finally
        {
            // Restores the buttons and progress bar on every exit path.
            _running = false;
            BtnStart.IsEnabled = true;
            BtnStop.IsEnabled = false;
            Prog.IsIndeterminate = false;
            Prog.Value = 0;
        }
    }

    private void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        // Unqueues first so the loop finds nothing left to start; the file in progress is stopped
        // by the token.
        foreach (var t in _tasks.Where(t => t.Queued)) { t.Queued = false; t.Status = "已取消"; }
        _cts?.Cancel();
        SetStatus("正在停止…");
    }

    // ===== 处理单个文件 =====
    private async Task<bool> ProcessOneAsync(FileTask item, CancellationToken ct)
    {
        // Kept outside the try so the finally block can delete the temporary WAV on every path.
        string? wav = null;
        try
        {
            // Selecting the row makes its results appear live and calls RenderResult.
            LstFiles.SelectedItem = item;
            LstFiles.ScrollIntoView(item);
            // Finalized = false lets realtime sentences refresh the text box while this file is
            // selected.
            item.Finalized = false;
            item.Error = null;
            item.Status = "AI 准备中…";
            SetStatus(item.FileName + "：AI 准备中…");

            // Credentials are fetched before the slow extraction step, so a token failure ends the
            // file early.
            var (appkey, token) = await EnsureAsrAsync(ct);

            var tempDir = Path.Combine(Path.GetTempPath(), "VideoToText");
            Directory.CreateDirectory(tempDir);
            // A 32-hex-digit GUID ("N" format) per file keeps concurrent or leftover temp files
            // from colliding.
            wav = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".wav");

            // Progress<T> posts to the UI thread it was created on. Extraction fills 0–30% of the
            // bar; for example, p = 50 → 15.
            var progress = new Progress<double>(p =>
            {
                item.Status = $"AI 分析中 {p:0}%";
                Prog.IsIndeterminate = false;
                Prog.Value = p * 0.3;
            });
            SetStatus(item.FileName + "：AI 分析中…");
            await AudioExtractor.ExtractAsync(item.FilePath, wav, progress, ct);

            // Clears sentences from any earlier attempt on this file.
            item.Sentences.Clear();
            if (LstFiles.SelectedItem == item) SetResultText("");

            if (_settings.Mode == "flash")
            {
                // 即时转录：一次返回全文
                item.Status = "AI 分析中…";
                Prog.IsIndeterminate = true;
                // Status callbacks go through BeginInvoke, so control updates run on the
                // dispatcher whichever thread raises them.
                var sentences = await FlashRecognizer.RecognizeAsync(Http, token, appkey, wav,
                    s => Dispatcher.BeginInvoke(() => { item.Status = s; SetStatus(item.FileName + "：" + s); }), ct);
                Prog.IsIndeterminate = false;
                Prog.Value = 100;
                item.Sentences.AddRange(sentences);
            }
            else
            {
                // Each sentence is appended and, while this file is selected and not finalized,
                // the whole text is rebuilt and scrolled to the end.
                var transcriber = new RealtimeTranscriber();
                transcriber.OnSentence += (ms, text) => Dispatcher.BeginInvoke(() =>
                {
                    item.Sentences.Add(new SentenceItem { BeginMs = ms, Text = text });
                    if (!item.Finalized && LstFiles.SelectedItem == item)
                    {
                        SetResultText(BuildText(item, ChkTimestamps.IsChecked == true));
                        TxtResult.ScrollToEnd();
                    }
                });
                transcriber.OnProgress += p => Dispatcher.BeginInvoke(() =>
                {
                    item.Status = $"AI 分析中 {p:0}%";
                    // Recognition fills the remaining 70%; for example, p = 50 → 30 + 35 = 65.
                    Prog.Value = 30 + p * 0.7;
                });
                SetStatus(item.FileName + "：AI 分析中（耗时约为音频时长/倍速）…");
                await transcriber.RunAsync(token, appkey, wav, _settings.Speed, ct);
            }

            // Set before saving, so any late sentence callbacks no longer overwrite the finished
            // text.
            item.Finalized = true;
            string? saveErr = null;   // 源文件夹不可写时转录仍算完成，文本可用「另存为…」保存
            // A failed save still counts as success; the error only changes the status text.
            try { item.TxtPath = SaveTxt(item); } catch (Exception ex) { saveErr = ex.Message; }
            item.Done = true;
            item.Error = null;
            item.Status = "✓ 分析完成";
            // Re-renders with the current timestamp setting, which resets the hand-edited flag.
            if (LstFiles.SelectedItem == item) RenderResult(item);
            SetStatus(item.FileName + (saveErr == null ? "：AI 分析完成，文本已保存到 " + item.TxtPath
                : "：AI 分析完成，但文本未能自动保存（" + FirstLine(saveErr) + "），请用「另存为…」保存。"));
            return true;
        }
        catch (OperationCanceledException)
        {
            // Partial sentences are kept and shown; returning false leaves the file out of both
            // counters.
            item.Finalized = true;
            item.Status = item.Sentences.Count > 0 ? "已取消（有部分结果）" : "已取消";
            if (LstFiles.SelectedItem == item) RenderResult(item);
            SetStatus(item.FileName + "：已停止。");
            return false;
        }
        catch (Exception ex)
        {
            item.Finalized = true;
            // RenderResult shows "【分析失败】" plus this error when there are no sentences.
            item.Status = "失败";
            item.Error = ex.Message;
            if (LstFiles.SelectedItem == item) RenderResult(item);
            SetStatus(item.FileName + "：失败 - " + FirstLine(ex.Message));
            return false;
        }
        finally
        {
            Prog.IsIndeterminate = false;
            // Deletion errors are ignored, so a locked temp file cannot turn a result into a
            // failure.
            try { if (wav != null && File.Exists(wav)) File.Delete(wav); } catch { }
        }
    }

    // ===== 右侧结果 =====
    private void LstFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting another row replaces the text box, discarding any manual edits.
        if (LstFiles.SelectedItem is FileTask item) RenderResult(item);
    }

    private void SetResultText(string text)
    {
        // 程序自己改文本：临时关掉「手改」判定（TextChanged 会在赋值时第一时间触发）。
        _suppressDirty = true;
        // TextChanged fires synchronously during this assignment, which is why the flag is raised
        // around it.
        TxtResult.Text = text ?? "";
        _suppressDirty = false;
        _resultDirty = false;   // 换文件/静态文案 = 不再是手改状态
    }

    private void ChkTimestamps_Changed(object sender, RoutedEventArgs e)
    {
        if (_resultDirty) return; // 用户手改过文本：不动它
        // Rebuilds the selected file's text with the new timestamp setting.
        if (LstFiles?.SelectedItem is FileTask item) RenderResult(item);
    }

    private void RenderResult(FileTask item)
    {
        // Sentences take precedence over an error, so a cancelled or failed run with partial
        // output shows that output.
        if (item.Sentences.Count > 0)
            SetResultText(BuildText(item, ChkTimestamps.IsChecked == true));
        else
            SetResultText(string.IsNullOrEmpty(item.Error) ? "" : "【分析失败】\r\n" + item.Error);
    }

    /// <summary>
    /// One line per sentence, each ended by AppendLine with Environment.NewLine.
    /// </summary>
    private static string BuildText(FileTask item, bool withTimestamps)
    {
        var sb = new StringBuilder();
        foreach (var s in item.Sentences)
            sb.AppendLine(FormatLine(s.BeginMs, s.Text, withTimestamps));
        return sb.ToString();
    }

    private static string FormatLine(long ms, string text, bool withTimestamps)
    {
        if (!withTimestamps) return text;
        return $"[{FormatMs(ms)}] " + text;
    }

    private static string FormatMs(long ms)
    {
        var ts = TimeSpan.FromMilliseconds(ms);
        // Under an hour prints mm:ss, otherwise hh:mm:ss; for example, 75 000 ms → "01:15" and 3
        // 725 000 ms → "01:02:05".
        return ts.TotalHours >= 1 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");
    }

    /// <summary>分析完成后自动把转录文本落盘为 {视频名}_转录稿.txt（与源视频同目录）。</summary>
    private string SaveTxt(FileTask item)
    {
        // For C:\课\lesson.mp4 the path is C:\课\lesson_转录稿.txt. An existing file there is
        // overwritten.
        string path = Path.Combine(
            Path.GetDirectoryName(item.FilePath) ?? "",
            Path.GetFileNameWithoutExtension(item.FilePath) + "_转录稿.txt");
        // Written with a UTF-8 BOM and built from sentences using the checkbox state, so manual
        // edits in the text box are not saved here.
        File.WriteAllText(path, BuildText(item, ChkTimestamps.IsChecked == true), new UTF8Encoding(true));
        return path;
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        // Shows the shared guidance when the box is empty or whitespace.
        if (string.IsNullOrWhiteSpace(TxtResult.Text)) { WarnNoTranscript(); return; }
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard, hence the
            // catch.
            Clipboard.SetText(TxtResult.Text);
            SetStatus("已复制全文，可粘贴到平台「纯文本课例（直接粘贴转录稿）」。");
        }
        catch (Exception ex) { SetStatus("复制失败：" + ex.Message); }
    }

    private void BtnSaveAs_Click(object sender, RoutedEventArgs e)
    {
        // The failure message is not a transcript and is refused.
        if (string.IsNullOrWhiteSpace(TxtResult.Text) || TxtResult.Text.StartsWith("【分析失败】"))
        {
            WarnNoTranscript();
            return;
        }
        // Defaults to "{source name}_转录稿.txt", or "分析文本_转录稿.txt" when no row is selected.
        var defaultName = (LstFiles.SelectedItem is FileTask ft
            ? Path.GetFileNameWithoutExtension(ft.FilePath) : "分析文本") + "_转录稿.txt";
        var dlg = new SaveFileDialog { Filter = "文本文件|*.txt", FileName = defaultName };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Saves the box exactly as shown, manual edits included, with a UTF-8 BOM.
            File.WriteAllText(dlg.FileName, TxtResult.Text, new UTF8Encoding(true));
            SetStatus("已保存：" + dlg.FileName);
        }
        catch (Exception ex) { SetStatus("保存失败：" + ex.Message); }
    }

    // ===== 语料库（课例选择 / 导入 / 新建课例） =====
    private async void BtnRefreshCorpus_Click(object sender, RoutedEventArgs e) => await LoadCorpusAsync(false);

    /// <summary>
    /// Lists lessons for the active school and keeps the previous selection if its Id is still
    /// present.
    /// </summary>
    private async Task LoadCorpusAsync(bool silent)
    {
        CollectSettings();
        if (string.IsNullOrWhiteSpace(_settings.PlatformSchoolID) || string.IsNullOrWhiteSpace(_settings.PlatformUserID))
        {
            if (!silent) { SetStatus("请先在“设置”里填写站点地址与 usermemo（形如 8479_5844_）。"); OpenSettings(); }
            return;
        }
        // 作用域跟随当前选中的学校；未选时用登录学校
        var schoolId = string.IsNullOrWhiteSpace(_activeSchoolId) ? _settings.PlatformSchoolID : _activeSchoolId;
        BtnRefreshCorpus.IsEnabled = false;
        TxtCorpusInfo.Text = "读取中…";
        try
        {
            var api = new PlatformClient(Http, _settings);
            var list = await api.CorpusListAsync(schoolId ?? "");
            // Remembers the selected Id before Clear drops the selection; 0 means nothing was
            // selected.
            int keepId = (CmbCorpus.SelectedItem as CorpusItem)?.Id ?? 0;
            _corpus.Clear();
            foreach (var c in list) _corpus.Add(c);   // → 更新组合框下拉项
            TxtCorpusInfo.Text = $"该校 {list.Count} 条课例";
            if (keepId > 0)
            {
                var same = _corpus.FirstOrDefault(c => c.Id == keepId);
                // If the old lesson is gone, the combo is left without a selection.
                if (same != null) CmbCorpus.SelectedItem = same;
            }
        }
        catch (Exception ex)
        {
            TxtCorpusInfo.Text = "读取失败";
            if (!silent) SetStatus("读取课例列表失败：" + FirstLine(ex.Message));
        }
        finally
        {
            BtnRefreshCorpus.IsEnabled = true;
        }
    }

    /// <summary>把右侧分析文本导入到选中的课例（keyword.import_corpus）。</summary>
    private async void BtnPushPlatform_Click(object sender, RoutedEventArgs e)
    {
        // Settings are saved even if the import stops at a check below.
        CollectSettings();
        _settings.Save();
        // The transcript check runs before the login check, so the first warning is about missing
        // text.
        if (!TryGetTranscript(out var transcript)) { WarnNoTranscript(); return; }

        if (!IsLoggedIn) { ShowLogin(); return; }

        if (CmbCorpus.SelectedItem is not CorpusItem target)
        {
            var msg = _corpus.Count == 0
                ? "这个学校还没有课例：点「新建课例」建一条，创建时可顺便把分析文本导进去。"
                : "请先在下拉框里选一条课例，再点「导入到该课例」；平台上还没有的话点「新建课例」。";
            ShowNotice(msg, NoticeKind.Warn);
            SetStatus(msg, warn: true);
            Pulse(_corpus.Count == 0 ? BtnCreateCorpus : (FrameworkElement)CmbCorpus);
            // Reloads the list quietly in case lessons already exist on the platform.
            if (_corpus.Count == 0) await LoadCorpusAsync(silent: true); // 顺手帮他拉一次
            return;
        }

        BtnPushPlatform.IsEnabled = false;
        Prog.IsIndeterminate = true;
        SetStatus($"正在导入到课例 #{target.Id}「{target.CorpusName}」…");
        try
        {
            var api = new PlatformClient(Http, _settings);
            // The same school fallback as ActiveSchoolId.
            var schoolId = string.IsNullOrWhiteSpace(_activeSchoolId) ? _settings.PlatformSchoolID : _activeSchoolId;
            await api.PushTranscriptAsync(target.Id, transcript!, schoolId);
            var ok = $"已导入到课例 #{target.Id}「{target.CorpusName}」并标记“已转录”（原有信息未改动）。";
            ShowNotice(ok, NoticeKind.Success, 12);
            SetStatus("✓ " + ok);
            // Reloads so the imported lesson's state is current; the selection is kept by Id.
            await LoadCorpusAsync(silent: true); // 刷新该条课例的"已转录"状态
        }
        catch (Exception ex)
        {
            ShowNotice("导入失败：" + FirstLine(ex.Message), NoticeKind.Danger, seconds: 20);
            SetStatus("导入失败：" + FirstLine(ex.Message), warn: true);
        }
        finally
        {
            BtnPushPlatform.IsEnabled = true;
            Prog.IsIndeterminate = false;
        }
    }

    // ===== 手动新建课例（学段→学科→教材版本→册次→单元→课文级联选择） =====

    /// <summary>当前作用域学校（与刷新课例列表 / 导入分析文本一致）。</summary>
    private string ActiveSchoolId => string.IsNullOrWhiteSpace(_activeSchoolId) ? _settings.PlatformSchoolID : _activeSchoolId!;

    /// <summary>「新建课例」弹窗的入口：登录判定 → 默认课名 → 拉字典（学段/年级/教师）→ 显示。</summary>
    private async void BtnCreateCorpus_Click(object sender, RoutedEventArgs e)
    {
        // Resets the dialog fields on every open; the class type keeps its previous value unless
        // it is blank.
        if (!IsLoggedIn) { ShowLogin(); return; }
        HideNotice();
        // 默认课名取当前文件名
        TxtCName.Text = LstFiles.SelectedItem is FileTask ft ? Path.GetFileNameWithoutExtension(ft.FilePath) : "";
        TxtCPeriod.Text = ""; TxtCKw.Text = "";
        if (string.IsNullOrWhiteSpace(TxtCType.Text)) TxtCType.Text = "新授课";
        DpCDate.SelectedDate = DateTime.Today;
        TxtCreateErr.Visibility = Visibility.Collapsed;
        // The import checkbox is shown and checked only when TryGetTranscript finds text.
        bool hasTranscript = TryGetTranscript(out _);
        ChkCImport.Visibility = hasTranscript ? Visibility.Visible : Visibility.Collapsed; // 没有分析文本就别显示这个勾
        ChkCImport.IsChecked = hasTranscript;
        ChkCImport.Content = hasTranscript && LstFiles.SelectedItem is FileTask cf ? $"创建后立即导入当前分析文本（{cf.FileName}）" : "创建后立即导入当前分析文本";

        UpdateCreateOkText();                  // 别等字典请求回来，立即同步按钮文字（字典请求可能要等几秒超时）
        // Removing then adding leaves exactly one subscription however many times the dialog
        // opens; removing a handler that is not attached does nothing.
        ChkCImport.Checked -= ChkCImport_Changed;  // 解绑旧 handler 防重复订阅
        ChkCImport.Unchecked -= ChkCImport_Changed;
        ChkCImport.Checked += ChkCImport_Changed;
        ChkCImport.Unchecked += ChkCImport_Changed;
        // 弹窗这里显示一个淡色"· 校名"做上下文提示。
        var schoolInfo = _schools.FirstOrDefault(x => x.Id == ActiveSchoolId);
        TxtCreateSchool.Text = schoolInfo == null ? "" : "· " + schoolInfo.Display;

        // 级联下拉绑定数据源
        if (CmbCXd.ItemsSource == null) CmbCXd.ItemsSource = _cXd;
        if (CmbCKm.ItemsSource == null) CmbCKm.ItemsSource = _cKm;
        if (CmbCGrade.ItemsSource == null) CmbCGrade.ItemsSource = _cGrade;
        if (CmbCTeacher.ItemsSource == null) CmbCTeacher.ItemsSource = _cTeacher;
        if (CmbCJc.ItemsSource == null) CmbCJc.ItemsSource = _cJc;
        if (CmbCBook.ItemsSource == null) CmbCBook.ItemsSource = _cBook;
        if (CmbCUnit.ItemsSource == null) CmbCUnit.ItemsSource = _cUnit;
        if (CmbCSec.ItemsSource == null) CmbCSec.ItemsSource = _cSec;

        // The dialog is shown before the dictionaries arrive, so it appears immediately.
        CreateOverlay.Visibility = Visibility.Visible;
        TxtCName.Focus(); TxtCName.SelectAll();
        await LoadCreateDictsAsync();  // _dict/_cXd/_cGrade/_cTeacher 填好后会把级联级别（_cJc/_cBook/_cUnit/_cSec）刷新
    }

    private void ChkCImport_Changed(object sender, RoutedEventArgs e) => UpdateCreateOkText();

    /// <summary>"创建课例 / 创建并导入"按钮文字随勾选状态变。</summary>
    private void UpdateCreateOkText() =>
        TxtCreateOk.Text = ChkCImport.Visibility == Visibility.Visible && ChkCImport.IsChecked == true
            ? "创建并导入" : "创建课例";

    /// <summary>拉学段(XD)/学科(KM)/年级(GRADE,按XD)/教师(TEACHER,本所)；按当前学校缓存；不缓存出错结果以便重试。</summary>
    private async Task LoadCreateDictsAsync()
    {
        // Read once, so the cache key and request use the same school even if the scope changes
        // during the await.
        var sid = ActiveSchoolId;
        try
        {
            // The cache holds successes only; a failure goes to the catch and is retried on the
            // next open.
            if (!_dictCache.TryGetValue(sid, out _dict!))
            {
                TxtCreateInfo.Text = "正在读取学段 / 学科 / 年级 / 教师…";
                _dict = await new PlatformClient(Http, _settings).DictBaseAsync(sid);
                _dictCache[sid] = _dict;
            }
            TxtCreateInfo.Text = "班级、电子教材、课例等级等可稍后在平台上补充。";
        }
        catch (Exception ex)
        {
            // 读取失败：用空字典，仍可只填名称创建
            _dict = new DictBaseData();
            TxtCreateInfo.Text = "字典读取失败（" + FirstLine(ex.Message) + "），可先只填名称创建。";
        }

        // 把字典灌进下拉（最前面插一条"不选"）
        _cXd.Clear(); _cXd.Add(NoneItem);
        // _dict is already set at this point, so the SelectionChanged raised two lines below is
        // not skipped by the null check.
        foreach (var x in _dict.Stages) _cXd.Add(x);
        CmbCXd.SelectedIndex = -1;      // 先清掉，保证下一句真的触发一次 SelectionChanged
        CmbCXd.SelectedIndex = 0;       // → 触发 CmbCXd_SelectionChanged，它会加载年级、学科与后续级联

        // 教师：本人排第一并默认选中，其后为本校其他教师
        _cTeacher.Clear();
        // The current user is listed first under their own ID; "（本人）" is stripped again when the
        // draft is built.
        _cTeacher.Add(new DictItem { Id = _settings.PlatformUserID,
            Name = (string.IsNullOrWhiteSpace(_settings.UserXM) ? "本人" : _settings.UserXM) + "（本人）" });
        foreach (var t in _dict.Teachers)
            if (t.Id != _settings.PlatformUserID) _cTeacher.Add(t);
        CmbCTeacher.SelectedIndex = 0;
    }

    /// <summary>
    /// A null selection or a non-numeric Id gives 0, the same as the placeholder.
    /// </summary>
    private static int IdOfCombo(ComboBox c) => int.TryParse((c.SelectedItem as DictItem)?.Id, out var i) ? i : 0;

    /// <summary>统一填充：占位项(Id 0) + 列表行；keepId 存在则保留旧选中，否则选占位项。</summary>
    private void FillCombo(ComboBox cmb, ObservableCollection<DictItem> list, List<DictItem>? rows, string placeholder, string? keepId = null)
    {
        // Raised while items are replaced, so the SelectionChanged events this causes do not start
        // cascade loads; callers trigger the next level themselves.
        _filling++;
        try
        {
            list.Clear(); list.Add(new DictItem { Id = "0", Name = placeholder });
            if (rows != null) foreach (var r in rows) list.Add(r);
            // Keeps the previous choice if its Id is in the new rows; for example, grade 7
            // survives a stage change only if the new list contains 7.
            var sel = keepId != null && keepId != "0" ? list.FirstOrDefault(x => x.Id == keepId) : null;
            cmb.SelectedItem = sel ?? list[0];
            // A null or empty row list disables the combo, including the interim "读取中…" state.
            cmb.IsEnabled = rows != null && rows.Count > 0;
        }
        finally { _filling--; }
    }

    private async void CmbCXd_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Grades filter locally. Example: grades A (stage 1), B (stage 2), C (stage 0) with stage
        // 1 chosen keep only A, because known is true and C has no stage. If no grade carries a
        // stage, all are kept.
        if (_dict == null || _filling > 0) return;
        var xd = IdOfCombo(CmbCXd);
        var curGrade = (CmbCGrade.SelectedItem as DictItem)?.Id;
        bool known = _dict.Grades.Any(g => g.XdID > 0);   // 字典有没有 XD 归属（万一历史表没有）
        var grades = _dict.Grades.Where(g => xd == 0 || (g.XdID > 0 ? g.XdID == xd : !known)).ToList();
        FillCombo(CmbCGrade, _cGrade, grades, "不选", curGrade);

        // 学科：按 学校|学段 缓存
        var keepKm = (CmbCKm.SelectedItem as DictItem)?.Id;
        var key = ActiveSchoolId + "|" + xd;
        // The staleness check only matters on a cache miss; a cache hit never awaits.
        var seq = ++_seqKm;                 // 防连点：只有最后一次学段选择的学科结果有效
        if (!_subjCache.TryGetValue(key, out var ks))
        {
            try { ks = await new PlatformClient(Http, _settings).DictSubjectAsync(ActiveSchoolId, xd); _subjCache[key] = ks; }
            catch { ks = new(); }               // 取不到也别停下：仍可只填课名，教材版本/课文留空（出错不缓存，下次重试）
            // A failed fetch is not cached and is not stale-checked before the fill below.
            if (seq != _seqKm) return;      // 用户已经换了学段：丢弃旧结果
        }
        // 本人负责的学科排前面，其余随后
        FillCombo(CmbCKm, _cKm, ks.Where(k => k.Mine == 1).Concat(ks.Where(k => k.Mine != 1)).ToList(), "不选", keepKm);
        // LoadJcAsync continues the chain: versions → books → units.
        await LoadJcAsync();
    }

    private async void CmbCKm_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_dict == null || _filling > 0) return;
        await LoadJcAsync();
    }

    /// <summary>教材版本：学段+学科都选了才查。</summary>
    private async Task LoadJcAsync()
    {
        // Versions need both stage and subject; otherwise the combo gets a hint and books are
        // still reloaded, since books need only the stage.
        int xd = IdOfCombo(CmbCXd), km = IdOfCombo(CmbCKm);
        var seq = ++_seqJc;                 // 防连点：只有最后一次选择的结果有效（旧请求回来时被丢弃）
        if (xd <= 0 || km <= 0)
        {
            FillCombo(CmbCJc, _cJc, null, "请先选学段与学科");
            await LoadBooksAsync();   // 联动刷新册次
            return;
        }
        // Shows a disabled "loading" placeholder while the request runs.
        FillCombo(CmbCJc, _cJc, null, "读取中…");
        List<DictItem> rows;
        try { rows = await new PlatformClient(Http, _settings).DictJcVerAsync(xd, km); }
        catch { rows = new(); }             // 取不到就留空：只有课名也能创建课例
        if (seq != _seqJc) return;          // 用户已经换了选择：丢弃旧结果
        FillCombo(CmbCJc, _cJc, rows, rows.Count > 0 ? "请选择" : "该学科暂无教材版本");
        if (rows.Count == 1)
        {
            _filling++;                     // 教材只有一个选项：直接选上
            try { CmbCJc.SelectedItem = rows[0]; } finally { _filling--; }
        }
        await LoadBooksAsync();
    }

    private async void CmbCJc_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_dict == null || _filling > 0) return;
        await LoadBooksAsync();
    }

    /// <summary>拉册次（DICT_DAN_BOOK）：需学段；学科、教材版本一并传给接口。</summary>
    private async Task LoadBooksAsync()
    {
        // Books need only a stage; subject and version may be 0.
        int xd = IdOfCombo(CmbCXd), km = IdOfCombo(CmbCKm), jc = IdOfCombo(CmbCJc);
        var seq = ++_seqBook;               // 防连点：只有最后一次选择的册次结果有效
        if (xd <= 0) { FillCombo(CmbCBook, _cBook, null, "请先选学段"); await LoadUnitsAsync(); return; }
        FillCombo(CmbCBook, _cBook, null, "读取中…");
        List<DictItem> rows;
        try { rows = await new PlatformClient(Http, _settings).DictBookAsync(xd, km, jc); }
        catch { rows = new(); }
        if (seq != _seqBook) return;        // 用户已经换了选择：丢弃旧结果
        FillCombo(CmbCBook, _cBook, rows, rows.Count > 0 ? "请选择" : "暂无册次");
        await LoadUnitsAsync();
    }

    private async void CmbCBook_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_dict == null || _filling > 0) return;
        await LoadUnitsAsync();
    }

    /// <summary>拉单元：DICT_DAN_UNIT 需学段+学科+教材版本（缺一个都别问，避免全站）。</summary>
    private async Task LoadUnitsAsync()
    {
        // The book may be 0, but stage, subject and version are required.
        int xd = IdOfCombo(CmbCXd), km = IdOfCombo(CmbCKm), jc = IdOfCombo(CmbCJc), bk = IdOfCombo(CmbCBook);
        var seq = ++_seqUnit;               // 防连点：只有最后一次选择的单元结果有效
        if (xd <= 0 || km <= 0 || jc <= 0)
        {
            FillCombo(CmbCUnit, _cUnit, null, "请先选教材版本");
            FillCombo(CmbCSec, _cSec, null, "请先选单元");
            return;
        }
        FillCombo(CmbCUnit, _cUnit, null, "读取中…");
        // Sections belong to the old unit, so they are reset before the new unit list loads.
        FillCombo(CmbCSec, _cSec, null, "请先选单元");   // 单元变了：旧课文清掉
        List<DictItem> rows;
        try { rows = await new PlatformClient(Http, _settings).DictUnitAsync(xd, km, jc, bk); }
        catch { rows = new(); }             // 取不到就留空：只有课名也能创建课例
        if (seq != _seqUnit) return;        // 丢弃过时结果
        FillCombo(CmbCUnit, _cUnit, rows, rows.Count > 0 ? "请选择" : "该教材暂无目录数据");
    }

    private async void CmbCUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_dict == null || _filling > 0) return;
        // Sections are loaded by unit ID alone; a placeholder unit resets them.
        int ut = IdOfCombo(CmbCUnit);
        var seq = ++_seqSec;                // 防连点：只有最后一次单元选择的课文结果有效
        if (ut <= 0)
        {
            FillCombo(CmbCSec, _cSec, null, "请先选单元");
            return;
        }
        FillCombo(CmbCSec, _cSec, null, "读取中…");
        List<DictItem> rows;
        try { rows = await new PlatformClient(Http, _settings).DictSectionAsync(ut); }
        catch { rows = new(); }
        if (seq != _seqSec) return;         // 丢弃过时结果
        FillCombo(CmbCSec, _cSec, rows, rows.Count > 0 ? "请选择" : "该单元下暂无课文");
    }

    private void CloseCreate_Click(object sender, RoutedEventArgs e)
    {
        // Closing is ignored while a create request is in flight.
        if (_createBusy) return;
        CreateOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>弹窗"创建课例"：课名必填；先建课例拿到主键 → 需要时一并导入 → 刷新 → 再选中这条新课例。</summary>
    private async void BtnCreateOk_Click(object sender, RoutedEventArgs e)
    {
        if (_createBusy) return;
        var name = TxtCName.Text.Trim();
        if (name == "")
        {
            TxtCreateErr.Text = "请填写课例名称。"; TxtCreateErr.Visibility = Visibility.Visible; TxtCName.Focus(); return;
        }
        // A blank period means 0 and is allowed; "abc", "0" or "-3" fail the check below.
        int.TryParse(TxtCPeriod.Text.Trim(), out var period);
        if (TxtCPeriod.Text.Trim() != "" && period <= 0)
        {
            TxtCreateErr.Text = "课时请填数字（第几课时）。"; TxtCreateErr.Visibility = Visibility.Visible; TxtCPeriod.Focus(); return;
        }
        TxtCreateErr.Visibility = Visibility.Collapsed;

        string? transcript = null;
        // Import only counts when the checkbox is both visible and checked.
        bool importNow = ChkCImport.Visibility == Visibility.Visible && ChkCImport.IsChecked == true;
        if (importNow && !TryGetTranscript(out transcript))
        {
            TxtCreateErr.Text = "右侧现在没有可导入的分析文本（可能分析失败或被清空）。可先取消勾选，只创建课例，之后再「导入到该课例」。";
            TxtCreateErr.Visibility = Visibility.Visible; return;
        }
        if (!importNow) transcript = null;

        // Audio extensions give "audio", other selected files give "video", and no selected file
        // gives "text" when importing, otherwise "video".
        var sourceType = "video";
        if (LstFiles.SelectedItem is FileTask cf)
        {
            var ext = Path.GetExtension(cf.FilePath).ToLowerInvariant();
            sourceType = ext is ".mp3" or ".wav" or ".m4a" or ".wma" or ".aac" or ".ogg" or ".amr" or ".flac" ? "audio" : "video";
        }
        else if (importNow) sourceType = "text";

        // If no teacher is selected, the draft falls back to the login user's ID and name.
        var teacher = CmbCTeacher.SelectedItem as DictItem;
        var draft = new CorpusDraft
        {
            CorpusName = name,
            XdID = int.TryParse(ComboId(CmbCXd), out var nxd) ? nxd : 0,
            KmID = int.TryParse(ComboId(CmbCKm), out var nkm) ? nkm : 0,
            GradeID = int.TryParse(ComboId(CmbCGrade), out var ngr) ? ngr : 0,
            Stage = ComboText(CmbCXd), Subject = ComboText(CmbCKm), Grade = ComboText(CmbCGrade),
            TeacherUserID = teacher?.Id ?? _settings.PlatformUserID,
            TeacherName = teacher == null ? _settings.UserXM : teacher.Name.Replace("（本人）", ""),
            ClassDate = DpCDate.SelectedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            ClassType = TxtCType.Text.Trim(),
            JcID = IdOfCombo(CmbCJc), BookID = IdOfCombo(CmbCBook), UnitID = IdOfCombo(CmbCUnit), SectionID = IdOfCombo(CmbCSec),
            UnitName = ((IdOfCombo(CmbCUnit) > 0 ? (CmbCUnit.SelectedItem as DictItem)?.Name : "") + " "
                        + (IdOfCombo(CmbCSec) > 0 ? ((CmbCSec.SelectedItem as DictItem)?.Name ?? "").Replace("　└ ", "") : "")).Trim(),
            PeriodNo = period,
            Keywords = TxtCKw.Text.Trim(),
            SourceType = sourceType,
            RawText = transcript,
        };

        // The busy flag and disabled button block repeat submits; the finally block releases both.
        _createBusy = true;
        BtnCreateOk.IsEnabled = false;
        Prog.IsIndeterminate = true;
        TxtCreateInfo.Text = importNow ? "正在创建课例并导入分析文本…" : "正在创建课例…";
        try
        {
            var api = new PlatformClient(Http, _settings);
            var schoolId = ActiveSchoolId;
            var newId = await api.CreateCorpusAsync(schoolId, draft);
            // The dialog closes only after creation succeeds; on error it stays open showing the
            // message.
            CreateOverlay.Visibility = Visibility.Collapsed;
            await LoadCorpusAsync(silent: true);                       // 刷新列表
            // The new Id is looked up after the reload; if the list does not contain it, nothing
            // is selected.
            var item = _corpus.FirstOrDefault(x => x.Id == newId);
            if (item != null) CmbCorpus.SelectedItem = item;            // 选中这条新课例
            var msg = importNow
                ? $"已新建课例 #{newId}「{name}」并导入分析文本，可到平台「AI 教研中心 → 课例语料库」查看。"
                : $"已新建课例 #{newId}「{name}」并已选中；分析文本出来后点「导入到该课例」即可入库。";
            ShowNotice(msg, NoticeKind.Success, 15);
            SetStatus("✓ " + msg);
        }
        catch (Exception ex)
        {
            TxtCreateErr.Text = "创建失败：" + FirstLine(ex.Message);
            TxtCreateErr.Visibility = Visibility.Visible;
        }
        finally
        {
            _createBusy = false;
            BtnCreateOk.IsEnabled = true;
            Prog.IsIndeterminate = false;
            // Restores the default hint after either outcome.
            TxtCreateInfo.Text = "班级、电子教材、课例等级等可稍后在平台上补充。";
        }
    }

    /// <summary>取可导入的转录文本：当前右侧文本；否则取当前选中文件的句子（不带时间戳）。</summary>
    private bool TryGetTranscript(out string? transcript)
    {
        // The visible text wins, including manual edits and any timestamps it shows; failure text
        // is skipped.
        var text = TxtResult.Text;
        if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("【分析失败】"))
        {
            transcript = text;
            return true;
        }

        if (LstFiles.SelectedItem is FileTask sel && sel.Sentences.Count > 0)
        {
            // The fallback rebuilds the selected file's sentences without timestamps.
            transcript = BuildText(sel, false);
            return true;
        }

        transcript = null;
        return false;
    }

    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (LstFiles.SelectedItem is FileTask ft && !string.IsNullOrEmpty(ft.TxtPath) && File.Exists(ft.TxtPath))
        {
            // explorer's /select opens the folder with the file highlighted; the saved transcript
            // is preferred over the source.
            Process.Start("explorer.exe", $"/select,\"{ft.TxtPath}\"");
            return;
        }
        if (LstFiles.SelectedItem is FileTask f && File.Exists(f.FilePath))
        {
            Process.Start("explorer.exe", $"/select,\"{f.FilePath}\"");
            return;
        }
        // With no usable row, the user is pointed at adding files or at the list.
        var msg = _tasks.Count == 0
            ? "清单里还没有文件：请先点左侧「添加视频」。"
            : "请先在左侧「课例清单」里点选一个文件。";
        ShowNotice(msg, NoticeKind.Warn);
        SetStatus(msg, warn: true);
        Pulse(_tasks.Count == 0 ? BtnAddFiles : (FrameworkElement)LstFiles);
    }

    // ===== 状态与提示 =====
    private void SetStatus(string text, bool warn = false)
    {
        TxtStatus.Text = text;
        // FindResource throws if the named brush is missing from the resources.
        TxtStatus.Foreground = (Brush)FindResource(warn ? "WarnBrush" : "TextMutedBrush");
    }

    /// <summary>提示条的样式类别（默认 10 秒后自动收起）。</summary>
    private enum NoticeKind { Warn, Success, Danger }

    /// <summary>
    /// Colours come from three brush resources per kind; the icon takes the text colour.
    /// </summary>
    private void ShowNotice(string text, NoticeKind kind = NoticeKind.Warn, int seconds = 10)
    {
        string bg, border, fg, icon;
        switch (kind)
        {
            case NoticeKind.Success: bg = "SuccessSoftBrush"; border = "SuccessBorderBrush"; fg = "SuccessBrush"; icon = "✓"; break;
            case NoticeKind.Danger: bg = "DangerSoftBrush"; border = "DangerBorderBrush"; fg = "DangerBrush"; icon = "✕"; break;
            default: bg = "WarnSoftBrush"; border = "WarnBorderBrush"; fg = "WarnBrush"; icon = "⚠"; break;
        }
        NoticeBar.Background = (Brush)FindResource(bg);
        NoticeBar.BorderBrush = (Brush)FindResource(border);
        NoticeText.Foreground = (Brush)FindResource(fg);
        NoticeIcon.Foreground = NoticeText.Foreground;
        NoticeIcon.Text = icon;
        NoticeText.Text = text;
        NoticeBar.Visibility = Visibility.Visible;
        // Restarts the countdown for each new message; seconds ≤ 0 keeps the bar until it is
        // closed.
        _noticeTimer.Stop();
        if (seconds > 0) { _noticeTimer.Interval = TimeSpan.FromSeconds(seconds); _noticeTimer.Start(); }
    }

    private void HideNotice()
    {
        _noticeTimer.Stop();
        NoticeBar.Visibility = Visibility.Collapsed;
    }

    private void NoticeClose_Click(object sender, RoutedEventArgs e) => HideNotice();

    /// <summary>光晕闪烁，把用户的视线引到「该点这里」上（约 2.3 秒，结束后自动擦掉）。</summary>
    private void Pulse(FrameworkElement? el)
    {
        if (el == null) return;
        // Assumes AccentBrush is a SolidColorBrush; the cast throws otherwise.
        var accent = ((SolidColorBrush)FindResource("AccentBrush")).Color;
        var glow = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = accent, BlurRadius = 0, ShadowDepth = 0, Opacity = 0.95,
        };
        el.Effect = glow;
        // 380 ms up and, with AutoReverse, 380 ms down makes 760 ms per cycle; three cycles give
        // about 2.28 s.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 24, System.TimeSpan.FromMilliseconds(380))
        {
            AutoReverse = true, RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3),
        };
        // Clears the effect only if it is still this glow, so a newer pulse on the same element is
        // not erased.
        anim.Completed += (_, _) => { if (el.Effect == glow) el.ClearValue(UIElement.EffectProperty); };
        glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, anim);
    }

    /// <summary>没有可导入的分析文本时的统一提示：提示条 + 状态栏 + 闪烁指向下一步该点的地方。</summary>
    private void WarnNoTranscript()
    {
        string msg;
        FrameworkElement? pointAt;
        // Checked in priority order: running, no files, nothing finished or partial, and otherwise
        // no usable row selected.
        if (_running)
        {
            msg = "AI 正在分析中，请等右侧出现分析文本后再操作。";
            pointAt = null;
        }
        else if (_tasks.Count == 0)
        {
            msg = "还没有可导入的内容：请先点左侧「添加视频」选择课堂视频（或把视频拖进窗口），添加后会自动开始 AI 分析；分析完成后回到这里选课例、点「导入到该课例」。";
            pointAt = BtnAddFiles;
        }
        else if (!_tasks.Any(t => t.Done || t.Sentences.Count > 0))
        {
            msg = _tasks.Any(t => !string.IsNullOrEmpty(t.Error))
                ? "文件分析失败了（原因见清单行和右侧文本），处理后点左下「开始分析」重试。"
                : "视频还没有分析：请点左下「开始分析」，等右侧出现分析文本后再导入。";
            pointAt = BtnStart;
        }
        else
        {
            msg = "请先在左侧「课例清单」里点选一个已分析完成的文件，右侧显示出分析文本后再导入。";
            pointAt = LstFiles;
        }
        ShowNotice(msg, NoticeKind.Warn);
        SetStatus(msg, warn: true);
        Pulse(pointAt);
    }

    private static string FirstLine(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        int i = s.IndexOf('\n');
        // Requires i > 0, so a message starting with a newline is returned whole;
        // "Error\r\nDetails" becomes "Error".
        return i > 0 ? s[..i].TrimEnd('\r') : s;
    }
}
