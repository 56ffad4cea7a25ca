/*
 * Runs the app as a single-instance tray program. OnStartup claims a named mutex, or hands a show
 * request to the copy already running, then builds the tray icon and starts dispatcher timers.
 * RefreshTray runs every six hours, WatchPrograms every five seconds and focus watching every
 * second, alongside timers for update checks and error sending. WatchPrograms compares the write
 * times of open program files with the last ones seen and starts CheckOutside for changed files,
 * with _checking keeping at most one check per file in flight. Updates pass from CheckForUpdate,
 * which sets NewVersion, through AskToUpdate to UpdateNow, which verifies a checksum before
 * running the installer and quitting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Mirezo;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set by CheckForUpdate when the published version is newer and cleared when it is not;
    /// AskToUpdate does nothing while it is null.
    /// </summary>
    public string? NewVersion { get; private set; }
    /// <summary>
    /// Tooltip prefix chosen by RefreshTray from the status reply; WatchPrograms appends the open
    /// and unsaved counts to it.
    /// </summary>
    private string _baseTip = "Mirezo";
    /// <summary>
    /// Time of the newest activity entry already handled; only entries later than this can raise a
    /// balloon.
    /// </summary>
    private DateTime _lastSeenChange = DateTime.MinValue;
    /// <summary>
    /// Last write time per program file, keyed case-insensitively so paths that differ only by case
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, DateTime> _fileTimes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Files with a CheckOutside call in flight. While a file is here its stored time is left as it
    /// was, so a change seen meanwhile is picked up on a later tick after the check ends.
    /// </summary>
    private readonly HashSet<string> _checking = new(StringComparer.OrdinalIgnoreCase);

    private Mutex? _single;
    private EventWaitHandle? _showSignal;
    private NotifyIcon? _tray;
    private MainWindow? _window;
    private DispatcherTimer? _timer;
    /// <summary>
    /// True when the last balloon was an update notice, so clicking it leads to AskToUpdate instead
    /// of the home page.
    /// </summary>
    private bool _updateBalloon;
    private DispatcherTimer? _programsTimer;
    private DispatcherTimer? _focusTimer;
    private DispatcherTimer? _errorsTimer;
    /// <summary>
    /// Guards AskToUpdate and UpdateNow against starting a second update; it is reset only when an
    /// update fails.
    /// </summary>
    private bool _updating;

    public static App Me => (App)System.Windows.Application.Current;

    public static string Version
    {
        get
        {
            System.Version? v = typeof(App).Assembly.GetName().Version;
            if (v == null) return "?";
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public const string SiteUrl = "https://mirezo.example/";
    public const string BuyUrl = "https://mirezo.example/pricing/";
    public const string ManageUrl = "https://pay.zenrarix.example/manage";
    public const string HelpUrl = "https://mirezo.example/how-it-works/";
    public const string SetupUrl = "https://mirezo.example/downloads/Mirezo-Setup.exe";
    public const string Support = "contact@mirezo.example";

    /// <summary>
    /// Per-user Run key, read and written by StartsWithWindows.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // ---- Startup ----

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Theme.Init();

        // The Local\ prefix scopes the mutex and event to the current session; first is false when
        // another copy already owns the mutex.
        _single = new Mutex(true, @"Local\CalviNor", out bool first);
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CalviNor.Show");
        // A second launch signals the running copy and shuts down before building a tray icon or
        // timers.
        if (!first)
        {
            _showSignal.Set();   // tell the running copy to show its window
            Shutdown();
            return;
        }
        // Blocks on the auto-reset event, so each Set wakes it once; ShowWindow is marshalled onto
        // the UI thread, and IsBackground keeps this thread from holding the process open.
        var signalWatcher = new Thread(() =>
        {
            while (_showSignal.WaitOne())
                Dispatcher.Invoke(() => ShowWindow());
        }) { IsBackground = true };
        signalWatcher.Start();

        MakeTray();

        // --tray starts hidden, as the Run entry written by StartsWithWindows does; --welcome
        // opens straight to the home page.
        if (!e.Args.Contains("--tray"))
            ShowWindow(e.Args.Contains("--welcome") ? "home" : null);

        RefreshTray();
        StartProgramWatch();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        // Every six hours the tray state is refreshed first, then a quiet update check runs.
        _timer.Tick += async (_, _) => { await RefreshTray(); await CheckForUpdate(quiet: true); };
        _timer.Start();
        // The first check waits 20 seconds; ContinueWith runs on a pool thread, so the call is
        // moved back onto the dispatcher.
        _ = Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ => Dispatcher.Invoke(() => CheckForUpdate(quiet: true)));

        // Error reports.
        _errorsTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _errorsTimer.Tick += async (_, _) => await SendErrors();
        _errorsTimer.Start();
        // The first error send comes after 60 seconds, then hourly through the timer above.
        _ = Task.Delay(TimeSpan.FromSeconds(60)).ContinueWith(_ => Dispatcher.Invoke(() => SendErrors()));
    }

    // ---- Tray / menu bar ----

    private void MakeTray()
    {
        _tray = new NotifyIcon
        {
            Icon = IconFrom("app.ico"),
            Text = "Mirezo",
            Visible = true
        };
        // Most items open a page of MainWindow through ShowWindow; the rest open a link, check for
        // updates or quit.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Mirezo", null, (_, _) => ShowWindow("home"));
        menu.Items.Add("Connect an AI…", null, (_, _) => ShowWindow("agents"));
        menu.Items.Add("Licence key…", null, (_, _) => ShowWindow("licence"));
        menu.Items.Add("Manage seats and computers", null, (_, _) => OpenUrl(ManageUrl));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Check for updates", null, async (_, _) => await CheckForUpdate(quiet: false));
        menu.Items.Add("Send feedback…", null, (_, _) => ShowWindow("help"));
        menu.Items.Add("Help", null, (_, _) => OpenUrl(HelpUrl));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit Mirezo", null, (_, _) => Quit());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow("home");
        // The same balloon area carries update notices and program notices, so _updateBalloon
        // decides where a click leads.
        _tray.BalloonTipClicked += (_, _) =>
        {
            if (_updateBalloon && NewVersion != null) AskToUpdate(); else ShowWindow("home");
        };
    }

    private static Icon IconFrom(string name)
    {
        var stream = System.Windows.Application.GetResourceStream(
            new Uri($"pack://application:,,,/Assets/{name}")).Stream;
        // Loads an embedded asset at the system small-icon size; each call builds a new Icon.
        return new Icon(stream, SystemInformation.SmallIconSize);
    }

    public void ShowWindow(string? page = null)
    {
        // Reuses the open window, or creates one; the Closed handler clears the field so the next
        // call builds a fresh window.
        if (_window == null || !_window.IsLoaded)
        {
            _window = new MainWindow();
            _window.Closed += (_, _) => _window = null;
            _window.Show();
        }
        // Restores a minimized window before activating it, so the requested page is actually
        // visible.
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
        if (page != null) _window.Go(page);
    }

    public async Task RefreshTray()
    {
        if (_tray == null) return;
        try
        {
            var s = await Server.Json("status");
            // Green needs both the simpl and symbolLibrary entries plus an ok licence; with both
            // present but no licence it is amber, and with either missing it is red whatever the
            // licence.
            bool licensed = Server.Bool(s["licence"], "ok");
            bool hasSimpl = s["simpl"] != null && s["symbolLibrary"] != null;
            string state = !hasSimpl ? "red" : licensed ? "green" : "amber";
            _tray.Icon = IconFrom(state == "green" ? "tray-green.ico" : state == "amber" ? "tray-amber.ico" : "tray-red.ico");
            _baseTip = !hasSimpl ? "Mirezo: SIMPL Windows not found" :
                       licensed ? "Mirezo: ready" : "Mirezo: reading only (no licence key)";
            // Rebuilds the tooltip right away instead of waiting up to five seconds for the next
            // tick.
            WatchPrograms();
        }
        catch (Exception e)
        {
            // _baseTip is left unchanged, so the next WatchPrograms tick replaces this error
            // tooltip with the previous base text.
            _tray.Icon = IconFrom("tray-red.ico");
            string msg = "Mirezo: " + e.Message;
            _tray.Text = msg.Length > 63 ? msg[..63] : msg;
        }
    }

    // ---- Catching AI changes that are under way ----
    // Watches the open programs; when one changes on disk, checks in the
    // background whether an AI change was saved over, and says so.

    private void StartProgramWatch()
    {
        var activity = Programs.Activity();
        // Seeds the marker with the newest existing activity so entries from before startup are
        // never announced.
        _lastSeenChange = activity.LastOrDefault()?.Time ?? DateTime.MinValue;
        _programsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _programsTimer.Tick += (_, _) => WatchPrograms();
        _programsTimer.Start();
        _focusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _focusTimer.Tick += (_, _) => Programs.WatchFocus();
        _focusTimer.Start();
    }

    private void WatchPrograms()
    {
        if (_tray == null) return;
        try
        {
            var open = Programs.Open();
            int unsaved = open.Count(p => p.Unsaved);
            // With base "Mirezo: ready", 2 open and 1 unsaved, this gives "Mirezo: ready · 2 open
            // · 1 unsaved"; with none open only the base is shown.
            string tip = _baseTip + (open.Count > 0 ? $" · {open.Count} open" + (unsaved > 0 ? $" · {unsaved} unsaved" : "") : "");
            _tray.Text = tip.Length > 63 ? tip[..63] : tip;
            foreach (var p in open)
            {
                if (p.File == null || !File.Exists(p.File)) continue;
                var t = File.GetLastWriteTimeUtc(p.File);
                if (!_fileTimes.TryGetValue(p.File, out var known))
                    _fileTimes[p.File] = t;            // first sighting: no evidence yet
                else if (t != known && !_checking.Contains(p.File))
                {
                    _fileTimes[p.File] = t;
                    _ = CheckOutside(p.File, p.Name);
                }
            }
            // New SIMPL activity
            var latest = Programs.Activity().LastOrDefault();
            if (latest != null && latest.Time > _lastSeenChange)
            {
                _lastSeenChange = latest.Time;
                if (latest.Kind == "edit")
                {
                    // Marks this balloon as a program notice so clicking it opens the home page.
                    _updateBalloon = false;
                    _tray.ShowBalloonTip(6000, latest.Name + " changed by your AI",
                        "Switch to SIMPL Windows and click Yes when it asks to reload from disk.", ToolTipIcon.Info);
                }
            }
        }
        catch { }
    }

    private async Task CheckOutside(string file, string name)
    {
        // Added before the first await, so a WatchPrograms tick can never see this file as free
        // while its check is pending.
        _checking.Add(file);
        try
        {
            await Task.Delay(1500);   // let SIMPL finish its question
            var r = await Server.Json("check", file);
            // A reply without a "lost" object, or a null reply, means nothing was overwritten and
            // no balloon is shown.
            if (r?["lost"] is System.Text.Json.Nodes.JsonObject lost && _tray != null)
            {
                _tray.ShowBalloonTip(8000, "SIMPL saved over the AI change in " + name,
                    $"\"{Server.Str(lost, "summary", "")}\" is no longer in the program. " +
                    "Open Mirezo to put it back on top of your version, or keep yours.",
                    ToolTipIcon.Warning);
            }
        }
        catch { }
        finally { _checking.Remove(file); }
    }

    // ---- Updates ----

    public async Task<string?> CheckForUpdate(bool quiet)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mirezo/" + Version);
            var sums = await http.GetStringAsync("https://mirezo.example/downloads/Mirezo-Setup.exe.sha256");
            // Takes the version from the installer name in the checksum file; with
            // "Mirezo-Setup-1.4.0.exe" and local 1.3.2 the remote is newer.
            var m = System.Text.RegularExpressions.Regex.Match(sums, @"Mirezo-Setup-(\d+\.\d+\.\d+)\.exe");
            if (!m.Success) throw new InvalidOperationException("No version in the update file.");
            string remote = m.Groups[1].Value;
            // System.Version compares numerically, so 1.10.0 counts as newer than 1.9.0, which a
            // string comparison would get wrong.
            if (System.Version.Parse(remote) > System.Version.Parse(Version))
            {
                NewVersion = remote;
                _updateBalloon = true;
                // Scheduled checks only show a clickable balloon; a check from the menu asks at
                // once.
                if (quiet)
                    _tray?.ShowBalloonTip(8000, "Mirezo update", $"Mirezo {remote} is ready. Click here to update now.", ToolTipIcon.Info);
                else
                    AskToUpdate();
                return remote;
            }
            NewVersion = null;
            if (!quiet) _tray?.ShowBalloonTip(4000, "Mirezo", $"You have the latest version ({Version}).", ToolTipIcon.Info);
        }
        catch (Exception e)
        {
            if (!quiet) _tray?.ShowBalloonTip(5000, "Mirezo", "Couldn't check for updates: " + e.Message, ToolTipIcon.Warning);
        }
        return null;
    }

    public void AskToUpdate()
    {
        // Returns without asking when there is no known newer version or an update is already
        // running.
        if (NewVersion is null || _updating) return;
        var r = System.Windows.MessageBox.Show(
            $"Update Mirezo to {NewVersion} now?\n\n" +
            "Mirezo closes, installs the update and opens again (about a minute). Your programs " +
            "and settings are kept. Restart your AI app afterwards so it picks up the new version.",
            "Mirezo update", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.OK) _ = UpdateNow();
    }

    /// Downloads the new installer, checks it against the published checksum, and runs it silently.
    public async Task UpdateNow()
    {
        if (_updating) return;
        _updating = true;
        try
        {
            _tray?.ShowBalloonTip(4000, "Mirezo", "Downloading the update…", ToolTipIcon.Info);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mirezo/" + Version);
            var sums = await http.GetStringAsync("https://mirezo.example/downloads/Mirezo-Setup.exe.sha256");
            // Captures the 64-digit hex hash, the installer file name and its version from a
            // single line of the checksum file.
            var m = System.Text.RegularExpressions.Regex.Match(sums, @"([0-9a-fA-F]{64})\s+(Mirezo-Setup-(\d+\.\d+\.\d+)\.exe)");
            if (!m.Success) throw new InvalidOperationException("The update file is missing its checksum.");
            // Keeps everything in SetupUrl up to its last slash and appends the captured file
            // name, so the versioned installer is fetched from the same folder.
            var url = SetupUrl[..SetupUrl.LastIndexOf('/')] + "/" + m.Groups[2].Value;
            var bytes = await http.GetByteArrayAsync(url);
            // ToHexString returns uppercase digits, so the comparison ignores case to match a
            // lowercase published hash.
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (!hash.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The download didn't match its checksum. Try again in a few minutes.");
            // Written under its own versioned name in the temp folder.
            string path = Path.Combine(Path.GetTempPath(), m.Groups[2].Value);
            await File.WriteAllBytesAsync(path, bytes);
            Process.Start(new ProcessStartInfo(path,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH") { UseShellExecute = true });
            Quit();   // the installer tells Mirezo to come back once updated
        }
        catch (Exception e)
        {
            // Clears the guard so the user can try the update again.
            _updating = false;
            _tray?.ShowBalloonTip(8000, "Mirezo", "Couldn't update: " + e.Message + " You can download it from mirezo.example instead.", ToolTipIcon.Warning);
        }
    }

    private async Task SendErrors()
    {
        try
        {
            // Failures are ignored; the hourly timer tries again.
            await Server.Run("send-errors");
        }
        catch { }
    }

    // ---- Start with Windows ----

    public static bool StartsWithWindows
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            // The presence of the Mirezo value alone counts as starting with Windows; its content
            // is not checked.
            return k?.GetValue("Mirezo") != null;
        }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value)
                k!.SetValue("Mirezo", $"\"{Environment.ProcessPath}\" --tray");
            else
                k?.DeleteValue("Mirezo", throwOnMissingValue: false);
        }
    }

    // ---- Misc ----

    public static void OpenUrl(string url)
    {
        // A link that cannot be opened is ignored without telling the user.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    public static void OpenFolder(string folder)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true }); } catch { }
    }

    public void Quit()
    {
        // The icon is hidden before Shutdown so it does not linger in the notification area after
        // exit.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Covers exits that do not go through Quit; in a second copy that shut down early, _tray
        // is still null.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        base.OnExit(e);
    }
}
