/*
 * Runs the main window of a label-printing agent. It loads the per-user config, connects to the
 * server through ApiClient and keeps the queue rows in Assets fresh with a 4-second timer. Rows
 * are printed either by a background poll loop when auto-print is on, or on demand for the
 * selected rows. Every readiness check, printer open and print run goes through _printGate, so
 * they never overlap. Each label that prints is banked as progress and flushed to the server;
 * reports that fail to send go into CompletionStore and are retried on the next queue load. Work
 * on background threads reaches observable state through OnUi, and template edits trigger a
 * debounced preview render.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PrintAgentGui;

public class MainViewModel : ObservableObject   // implements INotifyPropertyChanged
{
    /// <summary>
    /// Resolved once; every save in this class writes to this path.
    /// </summary>
    private readonly string _cfgPath;
    /// <summary>
    /// One mutable config shared by the template editor, ApiClient and every PrinterService this
    /// class creates; settings edits change it in place, and SaveSettings persists it.
    /// </summary>
    private Config _cfg;
    /// <summary>
    /// Rebuilt by each Reconnect from the current config. The null checks elsewhere guard calls
    /// that could come before the first Reconnect assigns it.
    /// </summary>
    private ApiClient _api;
    /// <summary>
    /// A new source is made on each StartPolling; cancelling it ends that PollLoop.
    /// </summary>
    private CancellationTokenSource _pollCts;
    /// <summary>
    /// Set to true after a successful Open, so PollLoop and PrintGated skip re-opening. It is
    /// written from thread-pool tasks and cleared by SaveSettings so that changed printer settings
    /// are reopened.
    /// </summary>
    private bool _printerOpen;
    private readonly DispatcherTimer _queueTimer;     // keeps the queue fresh
    private DispatcherTimer _updateTimer;              // periodic update check
    /// <summary>
    /// Last queue-fetch error message, so a failure that keeps repeating is logged only once; a
    /// successful fetch clears it.
    /// </summary>
    private string _lastQueueError;
    /// <summary>
    /// The same one-log-per-distinct-message rule, for the poll loop's job fetch.
    /// </summary>
    private string _lastPollError;
    /// <summary>
    /// Binary gate serialising all printer access. It is released by the caller, or, after a
    /// timeout, by a continuation that waits for the still-running work to finish.
    /// </summary>
    private readonly SemaphoreSlim _printGate = new(1, 1);
    /// <summary>
    /// UTC time before which PollLoop idles; MinValue means no pause is active.
    /// </summary>
    private DateTime _autoPauseUntil = DateTime.MinValue;

    public MainViewModel()
    {
        _cfgPath = Config.UserPath();
        // If the config cannot be read, the agent starts on defaults and logs the error instead of
        // failing to open.
        try { _cfg = Config.Load(_cfgPath); }
        catch (Exception e) { _cfg = new Config(); AddLog(LogLevel.Error, "Тохиргоо уншихад алдаа: " + e.Message); }
        _activeTpl = _cfg.ActiveTemplate();
        // Hooks the active template's elements so that edits to them re-render the preview.
        HookTemplate(_activeTpl);

        ExitCommand = new RelayCommand(() => ExitRequested?.Invoke());
        // Manual printing is enabled only with at least one selected row and auto-print off;
        // RaiseSelection, the AutoPrint setter and IsPolling re-evaluate this condition.
        PrintSelectedCommand = new RelayCommand(PrintSelected, () => SelectedCount > 0 && !AutoPrint);
        OpenLogsCommand = new RelayCommand(() => AppInfo.OpenFolder(AppInfo.LogDir));
        CheckUpdateCommand = new RelayCommand(() => CheckForUpdate(true));
        OpenUpdateCommand = new RelayCommand(() => AppInfo.OpenInBrowser("https://lanbevel.mn/printer"));
        LoadAssetsCommand = new RelayCommand(() => LoadAssets(true));
        PreviewCommand = new RelayCommand(Preview);
        SaveSettingsCommand = new RelayCommand(SaveSettings);
        UnpairCommand = new RelayCommand(Unpair);
        ReconnectCommand = new RelayCommand(Reconnect);
        // These two commands keep Copies within 1..99; the Copies setter itself enforces only the
        // lower bound.
        IncCopiesCommand = new RelayCommand(() => Copies = Math.Min(99, Copies + 1));
        DecCopiesCommand = new RelayCommand(() => Copies = Math.Max(1, Copies - 1));
        ToggleAllCommand = new RelayCommand(() => ToggleAll());
        AddTemplateCommand = new RelayCommand(AddTemplate);
        DeleteTemplateCommand = new RelayCommand(DeleteTemplate);
        SelectPrintTab = new RelayCommand(() => ActiveTab = "print");
        // Opening the preview tab also starts a fresh render without awaiting it.
        SelectPreviewTab = new RelayCommand(() => { ActiveTab = "preview"; _ = Preview(); });
        SelectLogTab = new RelayCommand(() => ActiveTab = "log");
        SelectSettingsTab = new RelayCommand(() => ActiveTab = "settings");

        // The mode is shown in upper case, and "usb" is used when the printer section or its mode
        // is missing.
        PrinterModelText = "LEDEN LG966R · " + (_cfg.printer?.mode ?? "usb").ToUpperInvariant();
        ServerHost = HostOf(_cfg.apiBaseUrl);

        // Reconnect runs synchronously up to its first await, so _api is already assigned by the
        // time the timers below start.
        _ = Reconnect();

        // Refresh the queue every few seconds (when paired) — even with auto-print off.
        // LoadAssets(false) only REPLACES pending rows; printed rows stay until a new print.
        _queueTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Ticks run on the dispatcher thread and are skipped while disconnected; the fetch is not
        // awaited, so a slow fetch can overlap the next tick.
        _queueTimer.Tick += (_, _) => { if (ServerConnected) _ = LoadAssets(false); };
        _queueTimer.Start();
        // Auto-print state is restored from the saved config.
        if (_cfg.autoPrint) StartPolling();

        // Check for updates quietly on start (and once a day after).
        _ = Task.Delay(TimeSpan.FromSeconds(8)).ContinueWith(_ => CheckForUpdate(false));
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        _updateTimer.Tick += (_, _) => _ = CheckForUpdate(false);
        _updateTimer.Start();
    }

    public Config Cfg => _cfg;
    public RelayCommand AddTemplateCommand { get; }
    public RelayCommand DeleteTemplateCommand { get; }
    /// <summary>
    /// Exposes the config's own list, so adding and deleting mutate the config directly and then
    /// raise Templates.
    /// </summary>
    public List<LabelTemplate> Templates => _cfg.templates;
    private LabelTemplate _activeTpl;
    public LabelTemplate ActiveTpl
    {
        get => _activeTpl;
        // Null is ignored. A real change stores the template name in the config, hooks its
        // elements, refreshes Elements and renders a preview; the name reaches disk only when the
        // config is saved.
        set
        {
            if (value == null) return;
            if (Set(ref _activeTpl, value))
            {
                _cfg.selectedTemplate = value.name;
                HookTemplate(value);
                Raise(nameof(Elements));
                _ = Preview();
            }
        }
    }
    public List<LabelElement> Elements => _activeTpl?.elements;
    public string VersionText => AppInfo.VersionText;
    public string VersionLine => $"LanbeVel Printer {AppInfo.VersionText}  ·  {AppInfo.ExePath}";

    /// <summary>Debounced explicit refresh — called after any template/geometry/font edit
    /// so the preview always matches what prints.</summary>
    public void RefreshPreview()
    {
        _previewTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        _previewTimer.Stop();
        _previewTimer.Tick -= OnPreviewTick;
        _previewTimer.Tick += OnPreviewTick;
        _previewTimer.Start();
    }
    private void OnPreviewTick(object s, EventArgs e)
    {
        // Stopping here makes each burst fire the timer only once.
        _previewTimer.Stop();
        _ = Preview();
    }
    private DispatcherTimer _previewTimer;

    /// <summary>
    /// Unsubscribing before subscribing keeps a single handler per element when the same template
    /// is hooked more than once.
    /// </summary>
    private void HookTemplate(LabelTemplate t)
    {
        if (t?.elements == null) return;
        foreach (var el in t.elements)
        {
            el.PropertyChanged -= OnElChanged;
            el.PropertyChanged += OnElChanged;
        }
    }
    private void OnElChanged(object s, PropertyChangedEventArgs e) => RefreshPreview();

    /// <summary>
    /// Copies the active template, or the first one if none is active, gives the copy an unused
    /// name and selects it; selecting it also hooks the copy and previews it.
    /// </summary>
    private Task AddTemplate()
    {
        var src = _activeTpl ?? _cfg.templates[0];
        var t = CloneTemplate(src);
        t.name = UniqueName("Шинэ формат");
        _cfg.templates.Add(t);
        Raise(nameof(Templates));
        ActiveTpl = t;
        AddLog(LogLevel.Success, $"«{t.name}» формат нэмэгдлээ.");
        return Task.CompletedTask;
    }

    private Task DeleteTemplate()
    {
        // The last template is never deleted, so templates[0] below always exists.
        if (_cfg.templates.Count <= 1)
        {
            AddLog(LogLevel.Warn, "Хамгийн багадаа нэг формат байх ёстой.");
            return Task.CompletedTask;
        }
        var t = _activeTpl;
        _cfg.templates.Remove(t);
        Raise(nameof(Templates));
        // The first remaining template becomes active, which also refreshes Elements and the
        // preview.
        ActiveTpl = _cfg.templates[0];
        AddLog(LogLevel.Info, $"«{t?.name}» формат устгагдлаа.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Suffixes start at 2. For example, if the base name and "base 2" already exist, the loop
    /// tries "base 2" and then returns "base 3".
    /// </summary>
    private string UniqueName(string baseName)
    {
        var name = baseName;
        var n = 1;
        while (_cfg.templates.Exists(t => t.name == name)) name = $"{baseName} {++n}";
        return name;
    }

    /// <summary>
    /// Elements are copied into new LabelElement objects so that editing the copy leaves the source
    /// untouched. The source is expected to have a non-null element list.
    /// </summary>
    private static LabelTemplate CloneTemplate(LabelTemplate s) => new()
    {
        name = s.name, widthMm = s.widthMm, heightMm = s.heightMm, gapMm = s.gapMm,
        marginLeftMm = s.marginLeftMm, marginRightMm = s.marginRightMm,
        topAdjustMm = s.topAdjustMm, paperBackMm = s.paperBackMm, font = s.font,
        elements = s.elements.ConvertAll(e => new LabelElement
        {
            type = e.type, show = e.show, x = e.x, y = e.y, w = e.w, h = e.h, font = e.font
        })
    };

    private string _activeTab = "print";
    public string ActiveTab
    {
        get => _activeTab;
        // Any two of the four Is*Tab flags can flip together, so all four are raised on every
        // change.
        set
        {
            if (Set(ref _activeTab, value))
            {
                Raise(nameof(IsPrintTab)); Raise(nameof(IsPreviewTab));
                Raise(nameof(IsLogTab)); Raise(nameof(IsSettingsTab));
            }
        }
    }
    public bool IsPrintTab => _activeTab == "print";
    public bool IsPreviewTab => _activeTab == "preview";
    public bool IsLogTab => _activeTab == "log";
    public bool IsSettingsTab => _activeTab == "settings";

    private string _printerModelText;
    public string PrinterModelText { get => _printerModelText; set => Set(ref _printerModelText, value); }
    private string _printerStateText = "Шалгаж байна";
    public string PrinterStateText { get => _printerStateText; set => Set(ref _printerStateText, value); }
    private bool _printerConnected;
    /// <summary>
    /// A change also refreshes the status text and sets the short printer state text.
    /// </summary>
    public bool PrinterConnected { get => _printerConnected; set { if (Set(ref _printerConnected, value)) { Raise(nameof(PrinterStatusText)); PrinterStateText = value ? "Бэлэн" : "Салсан"; } } }
    private bool _serverConnected;
    public bool ServerConnected { get => _serverConnected; set { if (Set(ref _serverConnected, value)) Raise(nameof(ServerStatusText)); } }
    private bool _testMode;
    public bool TestMode { get => _testMode; set => Set(ref _testMode, value); }

    private bool _allSelected;
    public bool AllSelected { get => _allSelected; set => Set(ref _allSelected, value); }
    /// <summary>
    /// Counted over all rows on every read; RaiseSelection re-reads these after each selection or
    /// status change.
    /// </summary>
    public int SelectedCount => Assets.Count(a => a.IsSelected);
    /// <summary>
    /// Rows that are no longer selectable are the ones QueueCountText counts as printed.
    /// </summary>
    public int SelectableCount => Assets.Count(a => a.CanSelect);
    public string PrintButtonText => $"Хэвлэх ({SelectedCount})";
    public string SelectedText => $"{SelectedCount} сонгогдсон";

    private bool _isPolling;
    public bool IsPolling
    {
        get => _isPolling;
        // The manual print command depends on polling state, so it is re-evaluated whenever this
        // changes.
        private set { if (Set(ref _isPolling, value)) PrintSelectedCommand?.RaiseCanExecuteChanged(); }
    }

    public bool AutoPrint
    {
        get => _cfg.autoPrint;
        // Writes to the config and saves at once, ignoring save failures, then starts or stops the
        // poll loop to match.
        set
        {
            if (_cfg.autoPrint == value) return;

            _cfg.autoPrint = value;
            Raise(nameof(AutoPrint)); Raise(nameof(AutoPrintText));
            try { _cfg.Save(_cfgPath); } catch { }
            if (value) StartPolling(); else StopPolling();
            PrintSelectedCommand?.RaiseCanExecuteChanged();
        }
    }
    public string AutoPrintText => _cfg.autoPrint
        ? "Автомат хэвлэлт · асаалттай"
        : "Автомат хэвлэлт · унтраалттай";
    public string PrintTooltip => "Автомат горимд агент дараалалд орсон ажлыг өөрөө хэвлэнэ. Гараар сонгож хэвлэхийн тулд автомат хэвлэлтийг унтраана.";

    // ---- Settings ----
    public string ApiKeyMasked { get { var k = _cfg.apiKey ?? ""; if (k.Length == 0) return "—"; var dot = k.IndexOf('.'); return (dot > 0 ? k[..dot] : k[..Math.Min(4, k.Length)]) + ".••••••••••••••••"; } }
    public string PairedText => "Холбогдсон төхөөрөмж: " + (string.IsNullOrEmpty(_cfg.deviceName) ? "—" : _cfg.deviceName) + ". Түлхүүр энэ компьютерт, энэ Windows хэрэглэгчид шифрлэгдэн хадгалагдсан. Өөр компьютерт шилжүүлэхдээ dashboard-аас «Дахин холбох код» авна.";

    // ---- Commands ----
    public RelayCommand ExitCommand { get; }
    public RelayCommand OpenLogsCommand { get; }
    public RelayCommand CheckUpdateCommand { get; }
    public RelayCommand OpenUpdateCommand { get; }
    public RelayCommand PrintSelectedCommand { get; }
    public RelayCommand LoadAssetsCommand { get; }
    public RelayCommand PreviewCommand { get; }
    public RelayCommand SaveSettingsCommand { get; }
    public RelayCommand UnpairCommand { get; }
    public RelayCommand ReconnectCommand { get; }
    public RelayCommand IncCopiesCommand { get; }
    public RelayCommand DecCopiesCommand { get; }
    public RelayCommand ToggleAllCommand { get; }
    public RelayCommand SelectPrintTab { get; }
    public RelayCommand SelectPreviewTab { get; }
    public RelayCommand SelectLogTab { get; }
    public RelayCommand SelectSettingsTab { get; }
    public event Action ExitRequested;
    /// <summary>
    /// Raised on the UI thread by GoToLogin after the stored key has been cleared.
    /// </summary>
    public event Action PairingRequested;     // ask the app to go back to login

    // ---- Update check ----
    private bool _updateAvailable;
    public bool UpdateAvailable { get => _updateAvailable; set => Set(ref _updateAvailable, value); }
    private string _updateText = "";
    public string UpdateText { get => _updateText; set => Set(ref _updateText, value); }

    /// <summary>
    /// A manual check logs an "up to date" result and warns on errors. The quiet start-up and daily
    /// checks stay silent when nothing is newer and write failures only to the file log.
    /// </summary>
    private async Task CheckForUpdate(bool manual)
    {
        try
        {
            var latest = await UpdateChecker.CheckAsync(_cfg.updateUrl);
            if (UpdateChecker.IsNewer(latest.Version, AppInfo.Version))
            {
                // This may run on the thread-pool continuation started in the constructor, so the
                // bound properties are set on the dispatcher.
                OnUi(() =>
                {
                    UpdateText = $"Шинэ хувилбар v{latest.Version} ({latest.Released}) бэлэн байна — та {AppInfo.VersionText} ашиглаж байна." + (string.IsNullOrEmpty(latest.Notes) ? "" : Environment.NewLine + latest.Notes);
                    UpdateAvailable = true;
                });
                AddLog(LogLevel.Info, $"Шинэ хувилбар v{latest.Version} бэлэн — https://lanbevel.mn/printer");
            }
            else if (manual)
            {
                AddLog(LogLevel.Success, $"{AppInfo.VersionText} — хамгийн сүүлийн хувилбар.");
            }
        }
        catch (Exception e)
        {
            if (manual) AddLog(LogLevel.Warn, "Шинэчлэлт шалгахад алдаа: " + e.Message);
            else FileLog.Write("warn", "update check: " + e.Message);
        }
    }
    private string _statusText = "Бэлэн";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    private BitmapImage _previewImage;
    public BitmapImage PreviewImage { get => _previewImage; set => Set(ref _previewImage, value); }

    // ---------------- Org ----------------
    private string _orgName = "—";
    public string OrgName { get => _orgName; set => Set(ref _orgName, value); }
    private string _orgReg = "";
    public string OrgReg { get => _orgReg; set => Set(ref _orgReg, value); }
    private string _serverHost = "";
    public string ServerHost { get => _serverHost; set => Set(ref _serverHost, value); }
    private int _copies = 1;
    /// <summary>
    /// Values below 1 become 1; there is no upper clamp here.
    /// </summary>
    public int Copies { get => _copies; set => Set(ref _copies, Math.Max(1, value)); }
    public string QueueCountText
    {
        get
        {
            // Non-selectable rows count as printed. For example, 5 rows with 2 printed gives "3 …
            // · 2 …".
            var printed = Assets.Count(a => !a.CanSelect);
            return printed > 0
                ? $"{Assets.Count - printed} хүлээгдэж буй · {printed} хэвлэгдсэн"
                : $"{Assets.Count} хүлээгдэж буй";
        }
    }
    public string ServerStatusText => ServerConnected ? "Сервер холбогдсон" : "Серверээс салсан";
    public string PrinterStatusText => PrinterConnected ? "Принтер холбогдсон" : "Принтер салсан";

    // ---------------- Queue / selection ----------------
    public ObservableCollection<AssetRow> Assets { get; } = new();

    // ---------------- Log ----------------
    public ObservableCollection<LogEntry> Logs { get; } = new();

    // ---------------- Connection ----------------
    private async Task Reconnect()
    {
        StatusText = "Холбож байна…";
        _api = new ApiClient(_cfg);
        ServerHost = HostOf(_cfg.apiBaseUrl);
        try
        {
            var info = await _api.BootstrapFull();
            // Shows a dash when there is no org name, the org name alone when there is no branch,
            // and otherwise "org — branch".
            OrgName = string.IsNullOrEmpty(info.OrgName) ? "—"
                : string.IsNullOrEmpty(info.BranchName) ? info.OrgName
                : info.OrgName + " — " + info.BranchName;
            OrgReg = info.OrgRegistrationNo ?? "";
            // The QR prefix is overwritten in memory only when the server sends one; it is not
            // saved here.
            if (!string.IsNullOrEmpty(info.QrPrefix)) _cfg.qrPrefix = info.QrPrefix;
            ServerConnected = true;
            AddLog(LogLevel.Success, "Сервер холбогдсон: " + OrgName);
            await LoadAssets(false);
        }
        catch (Exception e)
        {
            ServerConnected = false;
            AddLog(LogLevel.Error, "Сервер холбогдсонгүй: " + e.Message);
            if (IsAuthError(e))
            {
                GoToLogin();
                return;
            }
        }
        PrinterModelText = "LEDEN LG966R · " + (_cfg.printer?.mode ?? "usb").ToUpperInvariant();
        // Mode "none" has no physical printer, so it is marked connected without a check.
        if (_cfg.printer?.mode == "none") PrinterConnected = true;
        StatusText = "Бэлэн";
        Raise(nameof(ApiKeyMasked));
        Raise(nameof(PairedText));
    }

    /// <summary>
    /// Detection is a text match on the exception message, so it depends on the message carrying
    /// the status code or error code.
    /// </summary>
    private static bool IsAuthError(Exception e)
    {
        var msg = e.Message ?? "";
        return msg.Contains("401")
            || msg.Contains("invalid_api_key", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("device_not_registered", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("unauthorized", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stops auto-print, clears the key and device name, saves, and then asks the app on the UI
    /// thread to show pairing again.
    /// </summary>
    private void GoToLogin()
    {
        StopPolling();
        _cfg.apiKey = "";
        _cfg.deviceName = "";
        try { _cfg.Save(_cfgPath); } catch { }
        FileLog.Write("info", "unpaired — returning to the pairing screen");
        OnUi(() => PairingRequested?.Invoke());
    }

    // ---------------- Queue loading ----------------
    private async Task LoadAssets(bool clearDone = false)
    {
        // Called with clearDone only by the manual load command; the timer and the print paths
        // pass false.
        if (_api == null) return;
        if (clearDone) OnUi(ClearDoneRows);
        try
        {
            // Fetches up to 100 pending jobs. Stored completions are retried first; jobs whose
            // final completion is still held locally are then hidden, so labels printed offline
            // are not offered again.
            var jobs = await _api.FetchPendingJobs(100);
            _lastQueueError = null;
            await FlushCompletions();
            jobs = jobs.Where(j => !CompletionStore.HasFinal(j.jobId)).ToList();
            OnUi(() => MergePending(jobs));
        }
        catch (Exception e)
        {
            // Logs once per distinct error message; a message containing "404" gets a specific
            // hint that the endpoint is missing.
            if (_lastQueueError != e.Message)
            {
                _lastQueueError = e.Message;
                var notDeployed = e.Message.Contains("404");
                OnUi(() => AddLog(LogLevel.Warn, notDeployed
                    ? "Хэвлэх дараалал: backend дээр шинэ endpoint (/device/print-jobs) олдсонгүй — backend-ийг deploy хийнэ үү."
                    : "Хэвлэх дараалал татахад алдаа: " + e.Message));
            }
        }
    }

    // Rows currently PRINTING live per label: asset ids accumulate per job and flush
    // to the server in small batches so dashboards/agent heartbeats update mid-queue.
    private readonly Dictionary<string, List<string>> _progressBuf = new();
    /// <summary>
    /// Guards _progressBuf, which is written from printer callbacks and drained by the flusher.
    /// </summary>
    private readonly object _progressLock = new();
    private readonly SemaphoreSlim _progressGate = new(1, 1);
    /// <summary>
    /// Makes an overlapping FlushCompletions call return at once instead of sending the same stored
    /// entries twice.
    /// </summary>
    private bool _flushingCompletions;
    /// <summary>
    /// Rows carrying this status survive MergePending, and PollLoop resets them after the run.
    /// </summary>
    private const string PrintingStatus = "Хэвлэж байна";

    private void BankPrinted(string jobId, string assetId)
    {
        // Labels without a job or asset id cannot be reported, so they are ignored.
        if (string.IsNullOrEmpty(jobId) || string.IsNullOrEmpty(assetId)) return;
        lock (_progressLock)
        {
            if (!_progressBuf.TryGetValue(jobId, out var l)) _progressBuf[jobId] = l = new();
            l.Add(assetId);
        }
        // The flush is not awaited; callers that need everything sent await FlushProgress
        // themselves.
        _ = FlushProgress();
    }

    private async Task FlushProgress()
    {
        if (_api == null) return;
        // Only one flusher runs at a time. A caller waits for the running flush and then sends
        // what is left, so once it returns every id banked before the call has been sent or stored.
        await _progressGate.WaitAsync();
        try
        {
            while (true)
            {
                string jobId = null;
                List<string> batch = null;
                lock (_progressLock)
                {
                    // Takes one job's ids per pass; the outer loop repeats until every job list is
                    // empty.
                    foreach (var kv in _progressBuf)
                    {
                        if (kv.Value.Count == 0) continue;
                        jobId = kv.Key;
                        // Copying before clearing lets the send work on a snapshot while new ids
                        // keep arriving under the lock.
                        batch = new List<string>(kv.Value);
                        kv.Value.Clear();
                        break;
                    }
                }
                if (batch == null) break;
                try
                {
                    await _api.ReportProgress(jobId, batch, _api.TaggedFlag);
                }
                catch
                {
                    // Marked partial so FlushCompletions resends it as progress rather than
                    // completing the job. Returning here leaves any other buffered ids for a later
                    // flush.
                    CompletionStore.Add(new PendingCompletion
                    {
                        jobId = jobId, printedIds = batch, failed = 0, tagged = _api.TaggedFlag, partial = true
                    });
                    return;
                }
            }
        }
        finally
        {
            _progressGate.Release();
        }
    }

    /// <summary>
    /// Sends each stored entry: partial entries as progress, final ones as job completions. Each
    /// entry is removed only after it succeeds, and failures are kept silently for the next queue
    /// load.
    /// </summary>
    private async Task FlushCompletions()
    {
        if (_flushingCompletions || _api == null) return;
        _flushingCompletions = true;
        try
        {
            foreach (var pc in CompletionStore.Load())
            {
                try
                {
                    if (pc.partial) await _api.ReportProgress(pc.jobId, pc.printedIds, pc.tagged);
                    else await _api.CompleteJobIds(pc.jobId, pc.printedIds, pc.failed, pc.tagged);
                    CompletionStore.Remove(pc.jobId);
                    OnUi(() => AddLog(LogLevel.Success, $"Дараалал #{Short(pc.jobId)}: offline хэвлэсэн {pc.printedIds.Count} шошгын мэдээлэл серверт илгээгдлээ."));
                }
                catch { }
            }
        }
        finally
        {
            _flushingCompletions = false;
        }
    }

    /// <summary>
    /// Flattens the jobs into (jobId, item) pairs keyed as "jobId|asset_id". Pending rows the
    /// server no longer lists are removed, while printed rows and rows still printing are kept. New
    /// keys are then appended. For example, with rows A|1 pending and A|2 printed, and an incoming
    /// A|1 and B|5, the result is A|1, A|2 and B|5.
    /// </summary>
    private void MergePending(List<ClaimedJob> jobs)
    {
        var incoming = new List<(string jobId, QueueItem item)>();
        foreach (var job in jobs)
            foreach (var it in job.rows)
                incoming.Add((job.jobId, it));

        var wanted = new HashSet<string>(incoming.Select(x => RowKey(x.jobId, x.item)));
        // Iterating backwards keeps RemoveAt from shifting rows that have not been visited yet.
        for (int i = Assets.Count - 1; i >= 0; i--)
        {
            var row = Assets[i];
            if (!wanted.Contains(RowKey(row.JobId, row.Item)) && row.CanSelect && row.Status != PrintingStatus)
            {
                // Unsubscribing stops a removed row from still raising selection updates.
                row.PropertyChanged -= OnRowChanged;
                Assets.RemoveAt(i);
            }
        }

        var present = new HashSet<string>(Assets.Select(r => RowKey(r.JobId, r.Item)));
        foreach (var (jobId, item) in incoming)
        {
            // HashSet.Add returns false for keys already present, which skips both existing rows
            // and duplicate incoming rows.
            if (!present.Add(RowKey(jobId, item))) continue;
            var row = new AssetRow { Item = item, JobId = jobId, Status = "Хүлээгдэж буй" };
            row.PropertyChanged += OnRowChanged;
            Assets.Add(row);
        }
        // An empty queue cannot be all-selected.
        if (Assets.Count == 0) AllSelected = false;
        Raise(nameof(QueueCountText));
        RaiseSelection();
    }

    /// <summary>
    /// Removes every row that is no longer selectable, which is the rows already printed or
    /// finished.
    /// </summary>
    private void ClearDoneRows()
    {
        for (int i = Assets.Count - 1; i >= 0; i--)
        {
            if (Assets[i].CanSelect) continue;
            Assets[i].PropertyChanged -= OnRowChanged;
            Assets.RemoveAt(i);
        }
        Raise(nameof(QueueCountText));
        RaiseSelection();
    }

    /// <summary>
    /// For example, job "j1" and asset "a9" give "j1|a9"; a null item gives "j1|".
    /// </summary>
    private static string RowKey(string jobId, QueueItem it) => jobId + "|" + it?.asset_id;

    /// <summary>
    /// Status changes can make a row unselectable, so they refresh the queue counts as well as the
    /// selection counts.
    /// </summary>
    private void OnRowChanged(object s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsSelected")
        {
            RaiseSelection();
        }
        else if (e.PropertyName == "Status")
        {
            Raise(nameof(QueueCountText));
            RaiseSelection();
        }
    }

    private void RaiseSelection()
    {
        Raise(nameof(SelectedCount));
        Raise(nameof(SelectableCount));
        Raise(nameof(PrintButtonText));
        Raise(nameof(SelectedText));
        // The "all" checkbox is cleared as soon as any selectable row is unselected.
        if (AllSelected && SelectedCount < SelectableCount) AllSelected = false;
        PrintSelectedCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Selects every selectable row unless all of them are already selected, in which case it
    /// clears them. With 3 selectable rows, 2 selected gives select-all and 3 selected gives clear;
    /// with none selectable the result is false.
    /// </summary>
    private void ToggleAll()
    {
        var selectable = SelectableCount;
        var select = selectable > 0 && SelectedCount < selectable;
        foreach (var row in Assets)
            if (row.CanSelect) row.IsSelected = select;
        AllSelected = select;
    }

    // ---------------- Auto print ----------------
    private void StartPolling()
    {
        // Repeated starts are ignored. Each start gets its own token, and PollLoop runs on the
        // thread pool.
        if (_isPolling) return;
        _pollCts = new CancellationTokenSource();
        IsPolling = true;
        AddLog(LogLevel.Success, $"Автомат хэвлэлт асаалттай — {Math.Max(1, _cfg.pollSeconds)}с тутам дарааллыг шалгана.");
        var ct = _pollCts.Token;
        _ = Task.Run(() => PollLoop(ct));
    }

    private void StopPolling()
    {
        if (!_isPolling) return;
        // The loop ends at its next cancellation check or cancelled delay; a print already in
        // PrintGated does not take the token and runs to completion.
        _pollCts?.Cancel();
        IsPolling = false;
        AddLog(LogLevel.Info, "Автомат хэвлэлт унтраалттай — мөрүүдийг сонгоод «Хэвлэх» дарж хэвлэнэ.");
    }

    /// <summary>
    /// Each pass idles while disconnected or paused, optionally checks readiness, opens the printer
    /// if needed and claims the next job. It then marks the job's rows as printing, prints them,
    /// flushes progress, completes the job or stores the completion, and resets row states. Every
    /// wait is one poll interval.
    /// </summary>
    private async Task PollLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // While paused, the loop sleeps one interval and rechecks until the pause time has
                // passed.
                if (!ServerConnected || DateTime.UtcNow < _autoPauseUntil)
                {
                    await Delay(ct);
                    continue;
                }

                // The readiness check runs only for a real printer mode with status checking
                // enabled, and it holds the gate so it cannot overlap an open or a print.
                if (_cfg.printer?.mode != "none" && _cfg.checkStatus)
                {
                    PrinterService.Readiness state;
                    string why;
                    await _printGate.WaitAsync();
                    try
                    {
                        (state, why) = await Task.Run(() => NewPrinter().CheckReady());
                    }
                    finally
                    {
                        _printGate.Release();
                    }
                    // Only NotReady holds the queue; any other readiness result goes on to
                    // printing.
                    if (state == PrinterService.Readiness.NotReady)
                    {
                        OnUi(() =>
                        {
                            PrinterConnected = false;
                            AddLog(LogLevel.Warn, "Принтер бэлэн биш (" + why + ") — дараалал хүлээлгэв, дахин шалгана.");
                        });
                        await Delay(ct);
                        continue;
                    }
                    OnUi(() => { if (!PrinterConnected) PrinterConnected = true; });
                }

                // An open is tried only when the printer is not already open. A failure or the 15
                // s timeout pauses auto-print, and the continue then lands in the paused branch
                // above, which waits.
                var openFailed = _cfg.printer?.mode != "none" && !_printerOpen && !await OpenPrinterGated();
                if (openFailed)
                {
                    PauseAuto("Принтер нээгдсэнгүй (унтраалттай эсвэл USB салсан) — 60 секундын дараа дахин оролдоно.");
                    continue;
                }

                ClaimedJob job;
                try
                {
                    job = await _api.FetchNextJob();
                    _lastPollError = null;
                }
                catch (Exception e)
                {
                    if (_lastPollError != e.Message)
                    {
                        _lastPollError = e.Message;
                        AddLog(LogLevel.Warn, "Дараалал авахад алдаа: " + e.Message);
                    }
                    await Delay(ct);
                    continue;
                }
                // No job, or a job with no rows, means waiting one interval before polling again.
                if (job == null || job.rows.Count == 0)
                {
                    await Delay(ct);
                    continue;
                }

                // Marking the rows as printing on the UI thread keeps the queue timer's
                // MergePending from removing them mid-print.
                OnUi(() =>
                {
                    ClearDoneRows();
                    UpsertJobRows(job, PrintingStatus);
                    StatusText = "Хэвлэж байна…";
                });
                AddLog(LogLevel.Info, $"Дараалал #{Short(job.jobId)}: {job.rows.Count} шошго автоматаар хэвлэж байна…");

                var printer = NewPrinter();
                // Runs alongside the row-status handler NewPrinter attaches; only successful
                // labels are banked.
                printer.LabelDone += (it, ok) => { if (ok) BankPrinted(job.jobId, it?.asset_id); };
                var (printed, failed) = await PrintGated(printer, job.rows);
                // Awaited so every banked id has been sent or stored before the job is completed.
                await FlushProgress();

                try
                {
                    await _api.CompleteJob(job.jobId, printed, failed);
                }
                catch (Exception e)
                {
                    // Only non-empty asset ids are stored for the later retry.
                    CompletionStore.Add(new PendingCompletion
                    {
                        jobId = job.jobId,
                        printedIds = printed.Select(p => p.asset_id).Where(id => !string.IsNullOrEmpty(id)).ToList(),
                        failed = failed,
                        tagged = _api.TaggedFlag
                    });
                    AddLog(LogLevel.Warn, "Дуусгахад алдаа (интернет сэргэхэд автоматаар илгээнэ): " + e.Message);
                }

                OnUi(() =>
                {
                    // Rows still marked printing go back to pending; rows that LabelDone already
                    // marked as printed or failed keep that status.
                    foreach (var row in Assets.Where(r => r.JobId == job.jobId && r.Status == PrintingStatus))
                        row.Status = "Хүлээгдэж буй";
                    StatusText = "Бэлэн";
                });
                AddLog(failed > 0 ? LogLevel.Warn : LogLevel.Success, $"Дараалал #{Short(job.jobId)}: {printed.Count} хэвлэгдсэн, {failed} амжилтгүй.");
                // A run where nothing printed but something failed points at the printer, so
                // auto-print pauses for 60 s.
                if (printed.Count == 0 && failed > 0)
                    PauseAuto("Юу ч хэвлэгдсэнгүй — принтерийн ready гэрэл, цаас, туузыг шалгана уу. Автомат хэвлэлт 60 секунд түр зогсоно.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; any other error is logged and followed by one
                // interval's wait.
                break;
            }
            catch (Exception e)
            {
                AddLog(LogLevel.Error, "Автомат хэвлэлтийн алдаа: " + e.Message);
                await Delay(ct);
            }
        }
    }

    private async Task Delay(CancellationToken ct)
    {
        // Waits pollSeconds with a floor of 1 s, so 0 becomes 1000 ms. A cancelled wait returns
        // normally, and the loop condition then sees the cancellation.
        try { await Task.Delay(Math.Max(1, _cfg.pollSeconds) * 1000, ct); }
        catch (OperationCanceledException) { }
    }

    private void PauseAuto(string why)
    {
        // Measured in UTC to match the check in PollLoop.
        _autoPauseUntil = DateTime.UtcNow.AddSeconds(60);
        AddLog(LogLevel.Warn, why);
    }

    /// <summary>
    /// Opens a fresh PrinterService on the thread pool while holding the gate, and gives up after
    /// 15 s.
    /// </summary>
    private async Task<bool> OpenPrinterGated()
    {
        await _printGate.WaitAsync();
        var timedOut = false;
        try
        {
            var task = Task.Run(() =>
            {
                if (!NewPrinter().Open())
                {
                    OnUi(() => PrinterConnected = false);
                    return false;
                }
                _printerOpen = true;
                OnUi(() =>
                {
                    PrinterConnected = true;
                    AddLog(LogLevel.Success, "Принтер нээгдлээ.");
                });
                return true;
            });
            // After 15 s this gives up and returns false. The open keeps running in the
            // background, and a later success can still set _printerOpen; the gate is freed only
            // once it really ends.
            if (await Task.WhenAny(task, Task.Delay(15000)) != task)
            {
                timedOut = true;
                // On timeout, releasing is left to a continuation so the gate stays held while the
                // open is still running; releasing here would let a print start during the open.
                _ = task.ContinueWith(_ => _printGate.Release());
                return false;
            }
            return await task;
        }
        finally
        {
            if (!timedOut) _printGate.Release();
        }
    }

    /// <summary>
    /// Matching rows for the job are deselected and given the status; missing rows are added.
    /// TryAdd keeps the first row when keys repeat.
    /// </summary>
    private void UpsertJobRows(ClaimedJob job, string status)
    {
        var byKey = new Dictionary<string, AssetRow>();
        foreach (var row in Assets) byKey.TryAdd(RowKey(row.JobId, row.Item), row);
        foreach (var it in job.rows)
        {
            if (byKey.TryGetValue(RowKey(job.jobId, it), out var existing))
            {
                existing.IsSelected = false;
                existing.Status = status;
            }
            else
            {
                var row = new AssetRow { Item = it, JobId = job.jobId, Status = status };
                row.PropertyChanged += OnRowChanged;
                Assets.Add(row);
            }
        }
        // The rows were just deselected, so the "all" checkbox cannot stay on.
        AllSelected = false;
        Raise(nameof(QueueCountText));
        RaiseSelection();
    }

    // ---------------- Manual print ----------------
    private async Task PrintSelected()
    {
        // Takes a snapshot of the selected rows that are still selectable.
        var rows = Assets.Where(a => a.IsSelected && a.CanSelect).ToList();
        if (rows.Count == 0)
        {
            AddLog(LogLevel.Info, "Хөрөнгө сонгоогүй байна.");
            return;
        }

        // Test mode renders only the first selected row to the preview and prints nothing.
        if (TestMode)
        {
            AddLog(LogLevel.Info, $"Туршилт: {rows.Count} шошго (хэвлэхгүй). Урьдчилан харна.");
            using var bmp = LabelRenderer.Render(rows[0].Item, _cfg, OrgReg);
            PreviewImage = ToBitmapImage(bmp);
            ActiveTab = "preview";
            return;
        }

        StatusText = "Хэвлэж байна…";
        // The copy count goes into the config object, which is passed to every new PrinterService.
        _cfg.copies = Copies;
        ClearDoneRows();
        // Filters again after ClearDoneRows in case any row became unselectable since the
        // snapshot.
        rows = rows.Where(r => r.CanSelect).ToList();
        if (rows.Count == 0)
        {
            StatusText = "Бэлэн";
            return;
        }
        var items = rows.Select(r => r.Item).ToList();
        AddLog(LogLevel.Info, $"{items.Count} шошго × {Copies} хувь хэвлэж байна…");

        // Which job id a row was claimed under.
        var jobOf = new Dictionary<string, string>();
        foreach (var row in rows)
            if (!string.IsNullOrEmpty(row.Item?.asset_id)) jobOf[row.Item.asset_id] = row.JobId;

        var printer = NewPrinter();
        printer.LabelDone += (it, ok) =>
        {
            if (ok && !string.IsNullOrEmpty(it?.asset_id) && jobOf.TryGetValue(it.asset_id, out var jobId))
                BankPrinted(jobId, it.asset_id);
        };
        var (printed, failed) = await PrintGated(printer, items);
        await FlushProgress();

        // Success is judged by asset id: rows whose id printed are marked printed and all others
        // failed.
        var printedSet = new HashSet<string>(printed.Select(p => p.asset_id).Where(id => !string.IsNullOrEmpty(id)));
        foreach (var row in rows)
            row.Status = printedSet.Contains(row.Item.asset_id) ? "Хэвлэгдсэн" : "Амжилтгүй";

        // A printed row without a job id cannot be reported to the server, so it is only counted
        // and warned about.
        var unassigned = rows.Count(r => printedSet.Contains(r.Item.asset_id) && string.IsNullOrEmpty(r.JobId));
        if (unassigned > 0)
            AddLog(LogLevel.Warn, $"{unassigned} шошго хэвлэгдсэн ч ямар дараалалд хамаарах нь тодорхойгүй тул серверт мэдэгдээгүй. Дарааллыг сэргээгээд (Хэвлэх таб) дахин оролдоно уу.");

        // Each job is completed with its printed items, and every other row in the group counts as
        // failed; if sending fails, the result is stored for retry.
        foreach (var g in rows.Where(r => !string.IsNullOrEmpty(r.JobId)).GroupBy(r => r.JobId))
        {
            var jobPrinted = g.Where(r => printedSet.Contains(r.Item.asset_id)).Select(r => r.Item).ToList();
            var jobFailed = g.Count() - jobPrinted.Count;
            if (jobPrinted.Count == 0 && jobFailed == 0) continue;
            try
            {
                await _api.CompleteJob(g.Key, jobPrinted, jobFailed);
                AddLog(jobFailed > 0 ? LogLevel.Warn : LogLevel.Success, jobFailed > 0
                    ? $"Дараалал #{Short(g.Key)}: {jobPrinted.Count} хэвлэгдсэн, {jobFailed} үлдсэн — үлдсэн нь дараалалд хэвээр."
                    : $"Дараалал #{Short(g.Key)} дууссан ({jobPrinted.Count}).");
            }
            catch (Exception e)
            {
                CompletionStore.Add(new PendingCompletion
                {
                    jobId = g.Key,
                    printedIds = jobPrinted.Select(p => p.asset_id).Where(id => !string.IsNullOrEmpty(id)).ToList(),
                    failed = jobFailed,
                    tagged = _api.TaggedFlag
                });
                AddLog(LogLevel.Warn, "Дуусгахад алдаа (интернет сэргэхэд автоматаар илгээнэ): " + e.Message);
            }
        }

        AddLog(failed > 0 ? LogLevel.Warn : LogLevel.Success, $"{printed.Count} хэвлэгдсэн, {failed} амжилтгүй.");
        StatusText = "Бэлэн";
        // Refreshes the pending rows from the server after the run.
        await LoadAssets(false);
    }

    /// <summary>
    /// Picks the first selected row, otherwise the first row, otherwise one queue item fetched from
    /// the server, otherwise the sample item; any error is logged.
    /// </summary>
    private async Task Preview()
    {
        try
        {
            QueueItem item;
            var selected = Assets.FirstOrDefault(a => a.IsSelected);
            if (selected != null) item = selected.Item;
            else if (Assets.Count > 0) item = Assets[0].Item;
            else if (ServerConnected)
            {
                var queue = await _api.FetchQueue(1);
                item = queue.Count > 0 ? queue[0] : SampleItem();
            }
            else item = SampleItem();

            // The GDI bitmap is disposed after conversion; ToBitmapImage reads it fully, so the
            // preview does not depend on it.
            using var bmp = LabelRenderer.Render(item, _cfg, OrgReg);
            PreviewImage = ToBitmapImage(bmp);
        }
        catch (Exception e)
        {
            AddLog(LogLevel.Error, "Урьдчилан харахад алдаа: " + e.Message);
        }
    }

    /// <summary>
    /// Saves, applies the start-with-Windows option and refreshes the printer header. It then
    /// clears _printerOpen so the next print reopens with the new settings, and reconnects.
    /// </summary>
    private Task SaveSettings()
    {
        try
        {
            _cfg.Save(_cfgPath);
            AppInfo.SetStartWithWindows(_cfg.startWithWindows);
            PrinterModelText = "LEDEN LG966R · " + (_cfg.printer?.mode ?? "usb").ToUpperInvariant();
            AddLog(LogLevel.Success, "Тохиргоо хадгалагдлаа.");
            _printerOpen = false;
            _ = Reconnect();
        }
        catch (Exception e)
        {
            AddLog(LogLevel.Error, "Хадгалахад алдаа: " + e.Message);
        }
        return Task.CompletedTask;
    }

    private Task Unpair()
    {
        GoToLogin();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the printer if needed and prints on the thread pool while holding the gate. The
    /// timeout is 25 s plus 12 s per item, so 3 items allow 61000 ms. On timeout every item counts
    /// as failed and the gate is freed only when the print task ends.
    /// </summary>
    private async Task<(List<QueueItem> printed, int failed)> PrintGated(PrinterService printer, List<QueueItem> items)
    {
        await _printGate.WaitAsync();
        var task = Task.Run<(List<QueueItem> printed, int failed)>(() =>
        {
            if (_cfg.printer?.mode != "none" && !_printerOpen)
            {
                // If the open fails, nothing is printed and every item counts as failed.
                if (!printer.Open())
                {
                    OnUi(() =>
                    {
                        PrinterConnected = false;
                        AddLog(LogLevel.Error, "Принтер нээгдсэнгүй — холболтыг шалгана уу.");
                    });
                    return (new List<QueueItem>(), items.Count);
                }
                _printerOpen = true;
                OnUi(() =>
                {
                    PrinterConnected = true;
                    AddLog(LogLevel.Success, "Принтер нээгдлээ.");
                });
            }
            return printer.Print(items);
        });

        var timeoutMs = 25000 + items.Count * 12000;
        if (await Task.WhenAny(task, Task.Delay(timeoutMs)) == task)
        {
            _printGate.Release();
            return await task;
        }

        _ = task.ContinueWith(_ =>
        {
            // The try keeps a failing release from surfacing in the continuation.
            try { _printGate.Release(); } catch { }
        });
        OnUi(() =>
        {
            PrinterConnected = false;
            AddLog(LogLevel.Warn, "Принтер тогтоосон хугацаанд хэвлэж дуусгасангүй — ready (ногоон) гэрэл асаалттай эсэхийг шалгаад дахин хэвлэнэ үү. Юу ч хэвлэгдсэн/шарагдсанд тооцсонгүй.");
        });
        // The print may still finish later; LabelDone callbacks can then still update row
        // statuses, but this result counts every item as failed.
        return (new List<QueueItem>(), items.Count);
    }

    /// <summary>
    /// A fresh PrinterService is built for each use from the current config and OrgReg. Its log
    /// lines go to the UI log with a level from LineLevel, and each finished label updates the
    /// matching row's status.
    /// </summary>
    private PrinterService NewPrinter()
    {
        var printer = new PrinterService(_cfg, OrgReg);
        printer.Log += msg => OnUi(() => AddLog(LineLevel(msg), msg.Trim()));
        printer.LabelDone += (it, ok) => OnUi(() =>
        {
            // Matches either the same item object or the same non-empty asset id, and updates only
            // the first match.
            var row = Assets.FirstOrDefault(a => ReferenceEquals(a.Item, it)
                || (!string.IsNullOrEmpty(it?.asset_id) && a.Item?.asset_id == it.asset_id));
            if (row != null) row.Status = ok ? "Хэвлэгдсэн" : "Амжилтгүй";
        });
        return printer;
    }

    /// <summary>
    /// The "STOP" and "ERR" checks are case-sensitive, while "failed" matches in any case. For
    /// example, "Print FAILED" gives Warn, but a line containing only "error" gives Info.
    /// </summary>
    private static LogLevel LineLevel(string m)
        => m.Contains("STOP") || m.Contains("ERR") || m.Contains("failed", StringComparison.OrdinalIgnoreCase)
            ? LogLevel.Warn
            : LogLevel.Info;

    /// <summary>
    /// Fixed demo data used when there is no queue item to preview; the org register prefers the
    /// server value and falls back to the config.
    /// </summary>
    private QueueItem SampleItem() => new()
    {
        epc_hex = "A600010BBF00000000000502",
        name = "Бага чадлын радио нэвтрүүлэгч",
        category_name = "Оффисийн тоног төхөөрөмж",
        inventory_no = "KT-0-06-260319-00060404",
        org_register = string.IsNullOrEmpty(OrgReg) ? _cfg.orgRegister : OrgReg
    };

    /// <summary>
    /// For example, "1234567890" gives "12345678"; ids of 8 characters or fewer are returned
    /// unchanged.
    /// </summary>
    private static string Short(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        return id.Length <= 8 ? id : id.Substring(0, 8);
    }

    /// <summary>
    /// Returns the host part of an absolute URL; the Uri constructor throws for null, relative or
    /// malformed input, and the raw string is then returned.
    /// </summary>
    private static string HostOf(string url)
    {
        try { return new Uri(url).Host; }
        catch { return url; }
    }

    /// <summary>
    /// Writes to the file log on the caller's thread. On the UI thread it inserts the entry
    /// newest-first, trims the list to 500 by dropping the oldest, and shows the message as the
    /// status text.
    /// </summary>
    public void AddLog(LogLevel level, string message)
    {
        FileLog.Write(level.ToString().ToLowerInvariant(), message);
        OnUi(() =>
        {
            Logs.Insert(0, new LogEntry { Level = level, Message = message });
            while (Logs.Count > 500) Logs.RemoveAt(Logs.Count - 1);
            StatusText = message;
        });
    }

    /// <summary>
    /// Runs the action inline on the UI thread or when there is no application; otherwise Invoke
    /// blocks the caller until the dispatcher has run it.
    /// </summary>
    private static void OnUi(Action a)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) a();
        else dispatcher.Invoke(a);
    }

    /// <summary>
    /// Re-encodes the bitmap as PNG. OnLoad reads the whole stream during EndInit, so the
    /// MemoryStream can be disposed, and Freeze lets the image be used from other threads.
    /// </summary>
    private static BitmapImage ToBitmapImage(System.Drawing.Bitmap bmp)
    {
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>
    /// Stops both timers and cancels polling. If a printer was opened, a new PrinterService built
    /// from the same config closes it, and errors from that close are ignored.
    /// </summary>
    public void Shutdown()
    {
        _queueTimer?.Stop();
        _updateTimer?.Stop();
        _pollCts?.Cancel();
        if (_printerOpen)
        {
            try { new PrinterService(_cfg, OrgReg).Close(); } catch { }
        }
    }
}
