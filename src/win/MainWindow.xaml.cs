/*
 * Runs the main window, building each page in code from JSON answers returned by Server.Json.
 * RefreshAll asks for status once and passes the parts on to the SIMPL line, the open-programs
 * list, the licence panel and the agent cards. Most actions end in one of two ways: they call
 * RefreshAll, or they clear _programsShown and call ShowPrograms so the list is drawn again. A
 * three-second timer rescans open programs but redraws only when a fingerprint string changes. The
 * History page is filled by LoadHistoryPrograms and then LoadHistory. The _loading and
 * _historyLoading flags stop control changes made from code from looping back into their own
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Mirezo;

/// <summary>
/// Mirezo's window. Everything it shows comes from the Mirezo server.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Ticks on the window's dispatcher thread, so its handler can touch controls directly. It is
    /// started in the constructor and nothing in this class stops it.
    /// </summary>
    private readonly DispatcherTimer _programsTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Fingerprint of the Open programs list as last drawn. ShowPrograms returns early when a new
    /// fingerprint equals it. Setting it to empty forces the next ShowPrograms call to redraw, and
    /// every action that changes a program does this.
    /// </summary>
    private string _programsShown = "";
    private bool _loading;                 // set while checkboxes are filled in from code
    /// <summary>
    /// Set by ShowHistoryFor and read once by LoadHistoryPrograms. That method prefers it over the
    /// combo box selection and then clears it, so it only affects one load.
    /// </summary>
    private string? _historyWanted;        // program to open History on
    /// <summary>
    /// True while LoadHistoryPrograms is running. A second call returns at once, and
    /// HistoryProgram_Changed ignores the selection changes that the reload itself makes.
    /// </summary>
    private bool _historyLoading;

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + App.Version;
        ExePathBox.Text = Server.ExePath;
        // Setting IsChecked raises the checkbox's change event. _loading brackets the assignment
        // so StartWithWindows_Changed returns early instead of writing the value straight back to
        // App.StartsWithWindows.
        _loading = true;
        StartWithWindows.IsChecked = App.StartsWithWindows;
        _loading = false;
        // LoadSettings is started without being awaited. It finishes after the constructor returns
        // and sets the error-reporting checkbox when the answer arrives.
        LoadSettings();
        // Checking Home relies on the same Checked route that Go uses. Nav_Checked then calls
        // Show("home"), which sets every page's visibility before the first refresh.
        NavHome.IsChecked = true;
        // Status is fetched only once the window has loaded, so the first RefreshAll finds every
        // named control and resource in place.
        Loaded += async (_, _) => await RefreshAll();
        // Keep Open programs live.
        _programsTimer.Tick += (_, _) =>
        {
            // The scan is skipped while the window is hidden or minimized. When it does run, the
            // fingerprint check inside ShowPrograms stops an unchanged list from being rebuilt on
            // every tick.
            if (IsVisible && WindowState != WindowState.Minimized) ShowPrograms();
        };
        _programsTimer.Start();

        // Match the title bar to the theme.
        SourceInitialized += (_, _) => Theme.SetTitleBar(this);
    }

    /// <summary>
    /// Looks up a named brush in the window's resources. FindResource throws when the key is
    /// missing, and the cast throws when the resource is not a Brush.
    /// </summary>
    private Brush B(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Generated rows keep the Brush objects they were given when built. Rebuilding everything
    /// through RefreshAll fetches the brushes again with B, so the dots and text take on the new
    /// theme.
    /// </summary>
    public async void ThemeChanged()
    {
        await RefreshAll();
    }

    public void Go(string page)
    {
        // Maps a page name to its navigation radio button. Any name not listed, including "home",
        // falls back to Home.
        var button = page switch
        {
            "history" => NavHistory,
            "agents" => NavAgents,
            "licence" => NavLicence,
            "help" => NavHelp,
            _ => NavHome,
        };
        // Setting IsChecked to true on a button that is already checked raises no Checked event,
        // so in that case the page is shown directly. Otherwise, checking the button reaches Show
        // through Nav_Checked. For example, calling Go("history") while History is already
        // selected still reloads it.
        if (button.IsChecked == true) Show(page);
        else button.IsChecked = true;
    }

    private void Show(string page)
    {
        // Every page's visibility is set on each call, so one known name leaves exactly one page
        // visible. An unknown name hides all five pages.
        PageHome.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
        PageAgents.Visibility = page == "agents" ? Visibility.Visible : Visibility.Collapsed;
        PageHistory.Visibility = page == "history" ? Visibility.Visible : Visibility.Collapsed;
        // Each switch to History starts a fresh load without awaiting it. LoadHistoryPrograms
        // itself ignores calls made while a load is already running.
        if (page == "history") _ = LoadHistoryPrograms();
        PageLicence.Visibility = page == "licence" ? Visibility.Visible : Visibility.Collapsed;
        PageHelp.Visibility = page == "help" ? Visibility.Visible : Visibility.Collapsed;
        // The update line is recomputed each time Help is shown, from App.Me.NewVersion. A version
        // found later by a background check therefore appears on the next visit.
        if (page == "help")
            UpdateText.Text = App.Me.NewVersion != null
                ? $"Mirezo {App.Me.NewVersion} is ready (you have {App.Version})."
                : "You have version " + App.Version + ".";

        // Set on every page change, not just for Help, so the download button always matches
        // NewVersion.
        DownloadUpdateBtn.Visibility = App.Me.NewVersion != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The page name comes from the button's Tag. A button without a string Tag does nothing.
        if (sender is RadioButton r && r.Tag is string page) Show(page);
    }

    // ---- Data: every value comes from the server --------------------------

    private async Task RefreshAll()
    {
        JsonNode? status;
        try
        {
            // One status query drives the whole Home page. If it throws, the SIMPL dot turns red
            // and the message appears in both the SIMPL and agents areas. The licence and agents
            // summaries are blanked, while the program list, licence page and agent cards keep
            // their earlier content.
            status = await Server.Json("status", "--json");
        }
        catch (Exception ex)
        {
            SimplText.Text = ex.Message;
            DotSimpl.Fill = B("Red");
            AgentsText.Text = LicenceText.Text = "";
            AgentsError.Text = ex.Message;
            AgentsError.Visibility = Visibility.Visible;
            return;
        }
        ShowSimpl(status);
        // Clearing the fingerprint forces a full redraw, so rows pick up the current brushes even
        // when no program has changed.
        _programsShown = "";
        ShowPrograms();
        // status may be null here. The ?[] index then passes null to ShowLicence and ShowAgents
        // instead of throwing, and ShowAgents clears its list and returns.
        ShowLicence(status?["licence"]);
        ShowAgents(status?["clients"] as JsonArray);
        // The tray is updated last, after every panel shows the new status.
        App.Me.RefreshTray();
    }

    private void ShowSimpl(JsonNode? s)
    {
        // The dot is green only when the "simpl" version string is non-empty and a "symbolLibrary"
        // node is present. A missing deviceDatabase still counts as found, but the sentence then
        // ends with the warning that devices can't be added.
        var version = Server.Str(s, "simpl");
        var symbols = s?["symbolLibrary"];
        var devices = s?["deviceDatabase"];
        if (version.Length > 0 && symbols != null)
        {
            DotSimpl.Fill = B("Green");
            SimplText.Text = "SIMPL Windows found (" + version + "). Symbol library version " +
                Server.Str(symbols, "version") +
                (devices != null ? ", device database version " + Server.Str(devices, "version") + "." :
                    ". Device database not found: devices can't be added.");
        }
        else
        {
            DotSimpl.Fill = B("Red");
            // The red case depends on what is missing. An empty version means no install was
            // found; a version without a symbol library means only the library file is missing.
            SimplText.Text = version.Length == 0
                ? "SIMPL Windows wasn't found on this PC. Mirezo reads Crestron's own libraries from your SIMPL install, so install SIMPL Windows (from Crestron's site, with your dealer login), then press Check again."
                : "SIMPL Windows is installed, but Crestron's symbol library (symlib.tio) wasn't found. Update SIMPL Windows and its database, then press Check again.";
        }
    }

    /// <summary>
    /// Keep Open programs live: the list is redrawn only when what it shows
    /// has changed (or the minute has turned, so the times stay right).
    /// </summary>
    private void ShowPrograms()
    {
        // Programs.Open runs on every call, including each timer tick. Only the rebuild is skipped
        // when nothing has changed.
        var programs = Programs.Open();
        // The fingerprint joins the current hour and minute with each program's title, last-event
        // time in round-trip form and reload flag, as in "14:05A/…/False|B//True". A new minute
        // always changes it, so relative times such as "2 minutes ago" are redrawn at least once a
        // minute.
        var fingerprint = DateTime.Now.ToString("HH:mm") + string.Join("|",
            programs.Select(p => $"{p.Title}/{p.Last?.Time:o}/{p.ReloadPending}"));
        if (fingerprint == _programsShown) return;
        _programsShown = fingerprint;

        ProgramList.Children.Clear();
        // With nothing open, the message depends on whether SIMPL is running at all, and the list
        // stays empty.
        if (programs.Count == 0)
        {
            ProgramsText.Text = Programs.SimplRunning()
                ? "SIMPL Windows is open with no program. Open one and it shows here."
                : "SIMPL Windows isn't open. Open a program in SIMPL and it shows here, with anything your AI changed.";
            return;
        }

        // One unsaved program is enough to switch the header from "ready for your AI" to the hint
        // to save first.
        var unsaved = programs.Count(p => p.Unsaved);
        ProgramsText.Text = (programs.Count == 1 ? "1 program open." : $"{programs.Count} programs open.")
            + (unsaved > 0
                ? " Your AI only changes saved programs, so save in SIMPL (Ctrl+S) first."
                : " Saved programs are ready for your AI.");
        foreach (var program in programs)
            ProgramList.Children.Add(ProgramRow(program));
    }

    private UIElement ProgramRow(Programs.OpenProgram p)
    {
        // The layout relies on DockPanel order. The dot docks left, and each button docks right in
        // the order added, so the first button added sits rightmost. The text stack is added last
        // and fills the remaining space.
        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Overridden means the newest recorded event is a SIMPL save over an AI change and the
        // program has a file path. Only then are Keep mine and Re-apply offered.
        var overridden = p.Last is { Kind: "simpl-save" } && p.File is not null;
        // Colour precedence is unsaved, then overridden, then reload pending, then saved. For
        // example, an unsaved program whose last event is simpl-save still shows amber.
        var colour = p.Unsaved ? "Amber"
            : overridden ? "Red"
            : p.ReloadPending ? "Blue"
            : "Green";
        row.Children.Add(new Ellipse
        {
            Width = 10, Height = 10, Margin = new Thickness(0, 6, 12, 0),
            VerticalAlignment = VerticalAlignment.Top, Fill = B(colour),
        });
        // Index 0 is the dot that was just added.
        DockPanel.SetDock(row.Children[0], Dock.Left);

        // SIMPL saved over the AI's change: the file on disk is now your
        // version, with the AI edit gone (your save includes that older copy).
        if (overridden)
        {
            // File cannot be null here because overridden requires it. Copying it into a local
            // lets both button handlers capture the path itself.
            var file = p.File!;
            var keep = new Button
            {
                Content = "Keep mine",
                Style = (Style)FindResource("Btn"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Leave the AI change out; your SIMPL version stays as it is",
            };
            keep.Click += async (_, _) =>
            {
                try { await Server.Json("keep", file); }
                catch (Exception ex) { ProgramsText.Text = ex.Message; }
                // Whether keep succeeds or fails, the fingerprint is cleared so the list redraws
                // from the new state. An error message stays in ProgramsText only until that
                // redraw overwrites it.
                _programsShown = "";
                ShowPrograms();
            };
            DockPanel.SetDock(keep, Dock.Right);
            row.Children.Add(keep);

            var reapply = new Button
            {
                Content = "Re-apply",
                Style = (Style)FindResource("Btn"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Put the AI change back on top of your version (your own SIMPL changes are kept)",
            };
            // Reapply reports its own result and redraws the list.
            reapply.Click += async (_, _) => await Reapply(file);
            DockPanel.SetDock(reapply, Dock.Right);
            row.Children.Add(reapply);
        }

        // Undo is offered only while the newest event is an AI edit. Once the newest event is
        // something else, the button is gone on the next redraw.
        if (p.Last is { Kind: "edit" } && p.File != null)
        {
            var undo = new Button
            {
                Content = "Undo",
                Style = (Style)FindResource("Btn"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Put the program back to how it was before the AI's last change",
            };
            var file = p.File;
            // Name and summary are passed only for the confirmation dialog. p.Last is known to be
            // non-null because the Kind pattern above matched.
            undo.Click += async (_, _) => await Undo(file, p.Name, p.Last.Summary);
            DockPanel.SetDock(undo, Dock.Right);
            row.Children.Add(undo);
        }

        // History is offered for any program that has at least one recorded event and a file on
        // disk.
        if (p.Last != null && p.File != null)
        {
            var history = new Button
            {
                Content = "History",
                Style = (Style)FindResource("Btn"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Every AI change to this program, with Roll back",
            };
            var file = p.File;
            history.Click += (_, _) => ShowHistoryFor(file);
            DockPanel.SetDock(history, Dock.Right);
            row.Children.Add(history);
        }

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = p.Name, FontWeight = FontWeights.SemiBold });
        // The folder is appended to the state text only when the program has a file.
        var folder = p.File is not null ? System.IO.Path.GetDirectoryName(p.File) : null;
        // The state text follows the same precedence as the dot colour, so text and colour always
        // agree.
        var state = p.Unsaved ? "Unsaved changes in SIMPL. Save before asking your AI to change it."
            : overridden ? "SIMPL saved over the AI's change (its older copy was saved). Re-apply puts it back on top of your version."
            : p.ReloadPending ? "Changed by your AI. Switch to SIMPL and click Yes when it asks to reload." : "Saved.";
        text.Children.Add(new TextBlock
        {
            Text = folder != null ? state + "  " + folder : state,
            Style = (Style)FindResource("MutedText"),
        });
        if (p.Last != null)
        {
            // The wording depends on the event kind. A your-save entry repeats its summary only
            // when that summary starts with "Kept", and Trim removes the trailing space left when
            // it doesn't. Any other kind, including "edit", reads as an AI change.
            var last = p.Last.Kind switch
            {
                "undo" => "Last AI change undone " + Programs.Ago(p.Last.Time) + ".",
                "simpl-save" => Programs.Ago(p.Last.Time) + ": " + p.Last.Summary,
                "your-save" => ("Your save in SIMPL, " + Programs.Ago(p.Last.Time) + ". " +
                    (p.Last.Summary.StartsWith("Kept") ? p.Last.Summary : "")).Trim(),
                _ => "Last AI change, " + Programs.Ago(p.Last.Time) + ": " + p.Last.Summary,
            };
            text.Children.Add(new TextBlock
            {
                Text = last,
                Style = (Style)FindResource("MutedText"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        row.Children.Add(text);
        return row;
    }

    private async Task Reapply(string file)
    {
        try
        {
            var result = await Server.Json("reapply", file);
            // The "skipped" field is optional. When it has items, they are listed after the
            // message in their JSON string form, joined by semicolons. For example, two entries x
            // and y give "Skipped 2 step(s) that no longer fit: x; y".
            var skipped = result?["skipped"] as JsonArray;
            ProgramsText.Text = Server.Str(result, "message") +
                (skipped is { Count: > 0 }
                    ? $" Skipped {skipped.Count} step(s) that no longer fit: {string.Join("; ", skipped)}"
                    : "") +
                " Switch to SIMPL and click Yes when it asks to reload.";
        }
        catch (Exception ex) { ProgramsText.Text = ex.Message; }
        // The redraw runs after either outcome, so even a failed call leaves the list current.
        _programsShown = "";
        ShowPrograms();
    }

    private async Task Undo(string file, string name, string summary)
    {
        // Nothing is sent unless the user presses OK; closing the dialog counts as Cancel.
        if (MessageBox.Show(this,
                $"Undo the AI's last change to {name}?\n\n{summary}\n\nThe program goes back to how it was before that change.",
                "Undo AI change", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        try
        {
            var result = await Server.Json("undo", file);
            ProgramsText.Text = Server.Str(result, "message");
        }
        catch (Exception ex) { ProgramsText.Text = ex.Message; }
        _programsShown = "";
        ShowPrograms();
    }

    // ---- History: every AI change, with roll back --------------------------

    private void ShowHistoryFor(string file)
    {
        // Stored before navigating, so the load that follows selects this program instead of
        // keeping the previous selection.
        _historyWanted = file;
        Go("history");
        // Go has usually started a load already, through Show. In that case the flag set at the
        // start of LoadHistoryPrograms makes this call return at once.
        _ = LoadHistoryPrograms();
    }

    private async Task LoadHistoryPrograms()
    {
        // The flag is set before the first await, so calls that arrive during a load return
        // immediately instead of queuing. The finally block clears it after errors and after the
        // empty-list return too.
        if (_historyLoading) return;
        _historyLoading = true;
        try
        {
            // The program to select is the one ShowHistoryFor asked for, otherwise the current
            // selection. It is read before the combo box is cleared, because clearing it loses the
            // selection.
            var current = _historyWanted ?? (HistoryProgram.SelectedItem as ComboBoxItem)?.Tag as string;
            _historyWanted = null;
            // A null or non-array answer is treated as no history.
            var programs = await Server.Json("history") as JsonArray ?? [];
            HistoryProgram.Items.Clear();
            foreach (var p in programs)
            {
                var file = Server.Str(p, "file");
                // lastEdit is parsed and converted to local time. An unparsable value leaves the
                // "last change" part blank.
                var last = DateTime.TryParse(Server.Str(p, "lastEdit"), out var d)
                    ? Programs.Ago(d.ToLocalTime()) : "";
                HistoryProgram.Items.Add(new ComboBoxItem
                {
                    Content = $"{Server.Str(p, "name")}   ({file}, last change {last})",
                    Tag = file,
                });
            }
            if (HistoryProgram.Items.Count == 0)
            {
                HistoryList.Children.Clear();
                HistoryText.Text = "No AI changes yet. When your AI changes a program, each change shows here.";
                return;
            }
            // Matches by file path, ignoring case. If the wanted program is not in the new list,
            // the first entry is selected instead.
            var item = HistoryProgram.Items.Cast<ComboBoxItem>()
                           .FirstOrDefault(i => string.Equals(i.Tag as string, current, StringComparison.OrdinalIgnoreCase))
                       ?? (ComboBoxItem)HistoryProgram.Items[0];
            // Setting SelectedItem raises HistoryProgram_Changed, which does nothing while
            // _historyLoading is true.
            HistoryProgram.SelectedItem = item;
            // The selection handler is held off while loading, so load here.
            if (HistoryProgram.SelectedItem == item) await LoadHistory(item.Tag as string);
        }
        catch (Exception ex) { HistoryText.Text = ex.Message; }
        finally { _historyLoading = false; }
    }

    private async void HistoryProgram_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only to selections the user makes. Selections made during a load are skipped here
        // and loaded by LoadHistoryPrograms itself.
        if (!_historyLoading) await LoadHistory((HistoryProgram.SelectedItem as ComboBoxItem)?.Tag as string);
    }

    private async void HistoryRefresh_Click(object sender, RoutedEventArgs e) => await LoadHistoryPrograms();

    private async Task LoadHistory(string? file)
    {
        // The list is cleared before the fetch, so a null file or a failed request leaves it empty
        // with the error in HistoryText.
        HistoryList.Children.Clear();
        if (file == null) return;
        JsonArray changes;
        try { changes = await Server.Json("history", file) as JsonArray ?? []; }
        catch (Exception ex) { HistoryText.Text = ex.Message; return; }

        // The first entry is treated as the newest: it is marked Current and gets no Roll back
        // button. The start row is always added last, so three changes give "3 changes.", three
        // cards and the start card.
        HistoryText.Text = changes.Count == 1 ? "1 change." : $"{changes.Count} changes.";
        var first = true; // the newest change: where the program is now
        foreach (var r in changes)
        {
            HistoryList.Children.Add(HistoryRow(file, r, isCurrent: first));
            first = false;
        }
        HistoryList.Children.Add(StartRow(file));
    }

    /// <summary>
    /// Any kind not listed, including "edit" or an empty string, is labelled as an AI edit.
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "undo" => "Undo",
        "rollback" => "Rollback",
        "simpl-save" => "Your save",
        _ => "AI edit",
    };

    private UIElement HistoryRow(string file, JsonNode r, bool isCurrent)
    {
        var id = Server.Str(r, "id");
        var summary = Server.Str(r, "summary");
        var kind = Server.Str(r, "kind");
        var undone = Server.Bool(r, "undone");
        // An unparsable time becomes DateTime.MinValue. That value is still formatted into the
        // meta line and passed to Programs.Ago.
        var when = DateTime.TryParse(Server.Str(r, "time"), out var d) ? d.ToLocalTime() : DateTime.MinValue;

        // The whole card toggles its details when clicked, and the hand cursor shows that it can
        // be clicked.
        var card = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand };
        var stack = new StackPanel();

        // Head: the summary line. Click to show what the change did.
        var head = new DockPanel();
        if (isCurrent)
        {
            head.Children.Add(new TextBlock { Text = "Current", Style = (Style)FindResource("MutedText"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        }
        else
        {
            var rollback = new Button
            {
                Content = "Roll back to here",
                Style = (Style)FindResource("Btn"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Put the program back to how it was right after this change",
            };
            // id, summary and when are captured per card, so each button rolls back to its own
            // change.
            rollback.Click += async (_, e) => { e.Handled = true; await Rollback(file, id, summary, when); };
            head.Children.Add(rollback);
        }
        // Whichever was added first, the Current label or the Roll back button, docks right. The
        // arrow then docks left and the labels fill the middle.
        DockPanel.SetDock(head.Children[0], Dock.Right);

        var arrow = new TextBlock { Text = "▸", Width = 16, VerticalAlignment = VerticalAlignment.Center, Foreground = B("Muted") };
        DockPanel.SetDock(arrow, Dock.Left);
        head.Children.Add(arrow);

        var labels = new StackPanel();
        labels.Children.Add(new TextBlock
        {
            Text = summary,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextDecorations = undone ? TextDecorations.Strikethrough : null,
        });
        labels.Children.Add(new TextBlock
        {
            Text = $"{KindLabel(kind)}  ·  {when:ddd d MMM, h:mm tt}  ·  {Programs.Ago(when)}{(undone ? "  ·  undone" : "")}",
            Style = (Style)FindResource("MutedText"),
        });
        head.Children.Add(labels);
        stack.Children.Add(head);

        // Details: hidden until you click the card.
        var details = new StackPanel { Margin = new Thickness(16, 8, 0, 0), Visibility = Visibility.Collapsed };
        // Each section appears only if its field is a non-empty array. When all three are missing
        // or empty, a single placeholder line is shown instead.
        Detail("What the AI did", r["results"]);
        Detail("Changes in the program", r["changes"]);
        Detail("Problems found after", r["problems"]);
        if (details.Children.Count == 0)
            details.Children.Add(new TextBlock { Text = "No symbol or signal changes recorded.", Style = (Style)FindResource("MutedText") });
        stack.Children.Add(details);

        // An object item shows its "message" when that is non-empty, otherwise its raw JSON. Any
        // other item shows its string form, and a null item shows an empty line.
        void Detail(string heading, JsonNode? list)
        {
            if (list is not JsonArray a || a.Count == 0) return;
            details.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
            foreach (var item in a)
            {
                var message = item is JsonObject o
                    ? (Server.Str(o, "message").Length > 0 ? Server.Str(o, "message") : o.ToJsonString())
                    : item?.ToString() ?? "";
                details.Children.Add(new TextBlock
                {
                    Text = message,
                    Style = (Style)FindResource("MutedText"),
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 12,
                });
            }
        }

        // The open or closed state lives only in these controls, so every rebuild of the list
        // starts with all cards collapsed.
        void Toggle(object? sender, MouseButtonEventArgs e)
        {
            var open = details.Visibility != Visibility.Visible;
            details.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            arrow.Text = open ? "▾" : "▸";
        }
        card.MouseLeftButtonUp += Toggle;
        card.Child = stack;
        return card;
    }

    private UIElement StartRow(string file)
    {
        var card = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(14, 10, 14, 10), Background = B("Panel2") };
        var row = new DockPanel();
        var rollback = new Button
        {
            Content = "Roll back to here",
            Style = (Style)FindResource("Btn"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The fixed id "start" with no time marks the state before any AI change. Rollback then
        // ends its dialog sentence with "before the first AI change."
        rollback.Click += async (_, _) => await Rollback(file, "start", "before the first AI change", null);
        DockPanel.SetDock(rollback, Dock.Right);
        row.Children.Add(rollback);
        var text = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = "Before your AI's first change", FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = "The program as it was before Mirezo touched it.", Style = (Style)FindResource("MutedText") });
        row.Children.Add(text);
        card.Child = row;
        return card;
    }

    private async Task Rollback(string file, string id, string summary, DateTime? when)
    {
        // The dialog names only the file, not its folder.
        var name = System.IO.Path.GetFileName(file);
        // With no time, the summary itself ends the sentence. With a time, the dialog quotes the
        // change's day, date, 12-hour time and summary.
        var what = when == null
            ? summary + "."
            : $"right after this change ({when:ddd d MMM, h:mm tt}):\n\n{summary}";
        if (MessageBox.Show(this,
                $"Roll {name} back to how it was {what}\n\nSave your work in SIMPL first. Your current file is kept, so you can roll forward again from History.",
                "Roll back", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        HistoryText.Text = "Rolling back…";
        try
        {
            // The result's "simpl" text, when non-empty, is appended after its message.
            var result = await Server.Json("rollback", file, id);
            var simpl = Server.Str(result, "simpl");
            HistoryText.Text = Server.Str(result, "message") + (simpl.Length > 0 ? " " + simpl : "");
        }
        catch (Exception ex) { HistoryText.Text = ex.Message; return; }
        // LoadHistory overwrites HistoryText with a change count, so the rollback message is saved
        // and restored afterwards. A failed call returns before this point, leaving the error on
        // screen and the list unchanged.
        var msg = HistoryText.Text;
        await LoadHistory(file);
        HistoryText.Text = msg;
        // The Home list is redrawn as well, because the rollback changes the file it reports on.
        _programsShown = "";
        ShowPrograms();
    }

    private void ShowLicence(JsonNode? lic)
    {
        var ok = Server.Bool(lic, "ok");
        var state = Server.Str(lic, "state");
        var message = Server.Str(lic, "message");
        var key = Server.Str(lic, "key");
        // The dot is green when ok, amber when there is no key ("none") and red otherwise. Both
        // licence dots get the same brush.
        Brush dot = ok ? B("Green") : state == "none" ? B("Amber") : B("Red");
        DotLicence.Fill = DotLicence2.Fill = dot;

        // Known states get fixed titles. Any other state falls back on the ok flag, so an unknown
        // state can still read as Licensed.
        var title = state switch
        {
            "active" => "Licensed",
            "offline" => "Licensed (offline)",
            "developer" => "Developer copy",
            "none" => "Reading only",
            "revoked" => "Licence ended",
            "seats" => "All seats in use",
            "offline-expired" => "Licence needs a check",
            _ => ok ? "Licensed" : "Licence problem",
        };
        LicenceState.Text = title;
        // The "none" state gets its own explanation. Every other state shows the server's message,
        // followed by the key when one is present.
        LicenceDetail.Text = state == "none"
            ? "No licence key on this PC. Your AI can open, explain and check programs for free. To let it change programs, enter a key or buy a seat."
            : message + (key.Length > 0 ? "  Key " + key + "." : "");
        LicenceText.Text = state == "none"
            ? "Reading only: your AI can open, explain and check programs. Changes need a licence key."
            : title + ". " + (ok ? "Your AI can change programs." : message);
        // Remove key is offered only when the status reports a key.
        RemoveKeyBtn.Visibility = key.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowAgents(JsonArray? clients)
    {
        AgentList.Children.Clear();
        // Any error from a failed refresh is hidden again once a status call succeeds.
        AgentsError.Visibility = Visibility.Collapsed;
        // With no clients array, the list stays empty and the dot and summary keep their earlier
        // values.
        if (clients == null) return;

        var connected = clients.Where(c => Server.Bool(c, "connected")).Select(c => Server.Str(c, "name")).ToList();
        DotAgents.Fill = connected.Count > 0 ? B("Green") : B("Amber");
        AgentsText.Text = connected.Count > 0
            ? "Connected to " + string.Join(", ", connected) + ". After connecting, restart that app once."
            : "No AI app is connected yet. Connect Claude, Codex, VS Code, Cursor or another MCP app.";

        // Installed apps come first, then within each group the apps flagged best. LINQ ordering
        // is stable, so otherwise the server's order is kept.
        foreach (var c in clients.OrderByDescending(c => Server.Bool(c, "installed")).ThenByDescending(c => Server.Bool(c, "best")))
            AgentList.Children.Add(AgentCard(c));
    }

    private UIElement AgentCard(JsonNode c)
    {
        var id = Server.Str(c, "id");
        var name = Server.Str(c, "name");
        var installed = Server.Bool(c, "installed");
        var connected = Server.Bool(c, "connected");
        var stale = Server.Bool(c, "stale");

        var card = new Border { Style = (Style)FindResource("Card") };
        var stack = new StackPanel();
        card.Child = stack;

        var row = new DockPanel();
        // The actions panel is added first and docked right, so it claims the right edge before
        // the dot and labels.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);

        row.Children.Add(new Ellipse
        {
            Width = 12, Height = 12, Margin = new Thickness(0, 6, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = connected && !stale ? B("Green") : connected ? B("Amber") : installed ? B("Muted") : B("Line"),
        });
        // Index 1 is the dot, because the actions panel is index 0. The dot is green when
        // connected to this copy, amber when connected but stale, muted when installed, and the
        // line colour when not found.
        DockPanel.SetDock(row.Children[1], Dock.Left);

        var labels = new StackPanel();
        var title = new TextBlock { Style = (Style)FindResource("H2") };
        title.Inlines.Add(new System.Windows.Documents.Run(name));
        if (Server.Bool(c, "best"))
            title.Inlines.Add(new System.Windows.Documents.Run("   works best") { Foreground = B("Green"), FontSize = 12, FontWeight = FontWeights.Normal });
        labels.Children.Add(title);
        var status = connected
            ? (stale ? "Connected to a different copy of Mirezo: press Connect to fix it." : "Connected.")
            : (installed ? "Not connected." : "Not found on this PC.");
        labels.Children.Add(new TextBlock
        {
            Text = Server.Str(c, "about") + " " + status,
            Style = (Style)FindResource("MutedText"),
            Margin = new Thickness(0, 3, 0, 0),
        });
        row.Children.Add(labels);

        var how = new Button { Style = (Style)FindResource("Btn"), Content = "How to" };
        actions.Children.Add(how);

        // Button sets: connected and stale gets Connect and Disconnect; connected gets Disconnect;
        // installed gets Connect; not installed gets only How to.
        if (connected)
        {
            if (stale) actions.Children.Add(MakeAction("Connect", "Primary", () => Server.Json("connect", id)));
            actions.Children.Add(MakeAction("Disconnect", "Btn", () => Server.Json("disconnect", id)));
        }
        else if (installed)
        {
            actions.Children.Add(MakeAction("Connect", "Primary", () => Server.Json("connect", id)));
        }

        stack.Children.Add(row);

        // "How to" shows what the server says: the steps, the config file
        // entry, and how to restart the app. Open at first for apps that are
        // installed but not connected.
        var guide = new StackPanel
        {
            Margin = new Thickness(26, 14, 0, 0),
            Visibility = connected || !installed ? Visibility.Collapsed : Visibility.Visible,
        };
        how.Click += (_, _) => guide.Visibility = guide.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        // Steps are numbered from 1 in the order the server lists them.
        var step = 1;
        if (c["guide"] is JsonArray steps)
            foreach (var s in steps)
                guide.Children.Add(new TextBlock { Text = $"{step++}.  {s}", Margin = new Thickness(0, 0, 0, 6) });

        var restart = Server.Str(c, "restart");
        if (restart.Length > 0)
            guide.Children.Add(new TextBlock { Text = $"After connecting or disconnecting: {restart}", Style = (Style)FindResource("MutedText"), Margin = new Thickness(0, 4, 0, 0) });

        var manual = Server.Str(c, "manual");
        var files = c["files"] as JsonArray;
        // File names are joined with commas. When there are none, the heading falls back to a
        // generic mention of the app's MCP settings.
        var fileList = files is not null ? string.Join(", ", files.Select(f => f?.ToString())) : "";
        if (manual.Length > 0)
        {
            guide.Children.Add(new TextBlock
            {
                Text = fileList.Length > 0 ? "To set it up by hand instead, add this to " + fileList + ":" : "To set it up by hand instead, add this to the app's MCP settings:",
                Style = (Style)FindResource("MutedText"),
                Margin = new Thickness(0, 12, 0, 6),
            });
            guide.Children.Add(new TextBox { Text = manual, IsReadOnly = true, TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var copy = new Button { Style = (Style)FindResource("Btn"), Content = "Copy" };
            // Copies the manual entry and relabels the button. The label stays "Copied" until the
            // card is rebuilt.
            copy.Click += (_, _) => { Clipboard.SetText(manual); copy.Content = "Copied"; };
            buttons.Children.Add(copy);
            var docs = Server.Str(c, "docs");
            if (docs.Length > 0)
            {
                var d = new Button { Style = (Style)FindResource("Btn"), Content = name + " docs" };
                d.Click += (_, _) => App.OpenUrl(docs);
                buttons.Children.Add(d);
            }
            guide.Children.Add(buttons);
        }

        var error = Server.Str(c, "error");
        // The error line is added before the guide, so it sits above the steps.
        if (error.Length > 0)
            stack.Children.Add(new TextBlock { Text = error, Foreground = B("Red"), Margin = new Thickness(26, 8, 0, 0) });

        stack.Children.Add(guide);
        return card;
    }

    private Button MakeAction(string text, string style, Func<Task<JsonNode?>> action)
    {
        var b = new Button { Style = (Style)FindResource(style), Content = text };
        // The button is disabled while the action runs. After a successful action, RefreshAll
        // normally rebuilds the cards with fresh buttons, so only the failure path re-enables this
        // one.
        b.Click += async (_, _) =>
        {
            b.IsEnabled = false;
            try
            {
                var answer = await action();
                await RefreshAll();
                // The follow-up dialog appears only for Connect, and only when the answer has a
                // non-empty "restart" text. The app name also comes from the answer.
                var after = Server.Str(answer, "restart");
                if (text == "Connect" && after.Length > 0)
                    MessageBox.Show(this, "Mirezo is connected to " + Server.Str(answer, "name") + ".\n\nNext: " + after,
                        "Mirezo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Mirezo", MessageBoxButton.OK, MessageBoxImage.Warning);
                b.IsEnabled = true;
            }
        };
        return b;
    }

    // ---- Licence ----------------------------------------------------------

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        // An empty or whitespace-only key does nothing.
        if (key.Length == 0) return;
        ActivateBtn.IsEnabled = false;
        ActivateResult.Visibility = Visibility.Visible;
        ActivateResult.Foreground = B("Muted");
        ActivateResult.Text = "Checking the key…";
        try
        {
            var r = await Server.Json("activate", key, "--json");
            var ok = Server.Bool(r, "ok");
            ActivateResult.Foreground = ok ? B("Green") : B("Red");
            ActivateResult.Text = Server.Str(r, "message");
            // The key box is cleared only on success, so a refused key stays there to be
            // corrected. The status refresh runs after a refusal too.
            if (ok) KeyBox.Clear();
            await RefreshAll();
        }
        catch (Exception ex)
        {
            ActivateResult.Foreground = B("Red");
            ActivateResult.Text = ex.Message;
        }
        // Re-enabled after every outcome, including an exception from the activate call.
        ActivateBtn.IsEnabled = true;
    }

    private async void RemoveKey_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Remove the licence key from this PC? Your AI will only be able to read programs until a key is entered again.",
                "Mirezo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // The refresh runs even when deactivate fails, so the panel shows whatever state the
        // status now reports.
        try { await Server.Json("deactivate"); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Mirezo"); }
        await RefreshAll();
    }

    private void Buy_Click(object sender, RoutedEventArgs e) => App.OpenUrl(App.BuyUrl);
    private void Manage_Click(object sender, RoutedEventArgs e) => App.OpenUrl(App.ManageUrl);
    private void GoAgents_Click(object sender, RoutedEventArgs e) => Go("agents");
    private void GoLicence_Click(object sender, RoutedEventArgs e) => Go("licence");
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAll();
    private void CopyExe_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(Server.ExePath);
    private void HowItWorks_Click(object sender, RoutedEventArgs e) => App.OpenUrl(App.HelpUrl);
    /// <summary>
    /// The subject is "Mirezo" plus the version, with the space URL-encoded as %20.
    /// </summary>
    private void Email_Click(object sender, RoutedEventArgs e) => App.OpenUrl("mailto:" + App.Support + "?subject=Mirezo%20" + App.Version);
    private void OpenFolder_Click(object sender, RoutedEventArgs e) => App.OpenFolder(Server.Folder);
    private void DownloadUpdate_Click(object sender, RoutedEventArgs e) => App.Me.AskToUpdate();

    // ---- Help -------------------------------------------------------------

    private async Task LoadSettings()
    {
        try
        {
            var s = await Server.Json("settings");
            // _loading is set just before IsChecked so SendErrors_Changed does not send the loaded
            // value back. A missing or null sendErrors value defaults to on. A failed call also
            // defaults to on, as does a value that GetValue<bool> cannot read.
            _loading = true;
            SendErrorsBox.IsChecked = s?["sendErrors"]?.GetValue<bool>() ?? true;
        }
        catch { SendErrorsBox.IsChecked = true; }
        finally { _loading = false; }
    }

    private async void SendErrors_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes made while settings are being loaded. Only a user's click is saved.
        if (_loading) return;
        try
        {
            await Server.Json("settings", "--send-errors", SendErrorsBox.IsChecked == true ? "on" : "off");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Mirezo");
        }
    }

    private async void SendFeedback_Click(object sender, RoutedEventArgs e)
    {
        var message = FeedbackText.Text.Trim();
        if (message.Length == 0)
        {
            FeedbackResult.Text = "Write a few words first.";
            return;
        }
        FeedbackSendBtn.IsEnabled = false;
        FeedbackResult.Text = "Sending…";
        try
        {
            // The kind is "error" when the problem box is checked, otherwise "feedback". Contact
            // is added only when non-blank, and diagnostics are included unless their box is
            // unchecked.
            var args = new List<string> { "feedback", "--message", message, "--kind", FeedbackProblem.IsChecked == true ? "error" : "feedback" };
            if (FeedbackContact.Text.Trim().Length > 0) { args.Add("--contact"); args.Add(FeedbackContact.Text.Trim()); }
            if (FeedbackDiag.IsChecked != true) args.Add("--no-diagnostics");
            await Server.Json(args.ToArray());
            // On success the message and problem box are reset. Contact and the diagnostics choice
            // are kept for the next report.
            FeedbackResult.Text = "Sent. Thank you!";
            FeedbackText.Text = "";
            FeedbackProblem.IsChecked = false;
        }
        catch (Exception ex)
        {
            FeedbackResult.Text = ex.Message;
        }
        finally { FeedbackSendBtn.IsEnabled = true; }
    }

    private async void ShowDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var d = await Server.Json("diagnostics");
            // The answer is shown as indented JSON, cut to 3000 characters with a trailing
            // ellipsis line so the message box stays readable.
            var text = d!.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            MessageBox.Show(this, text.Length > 3000 ? text.Substring(0, 3000) + "\n…" : text,
                "What diagnostics include", MessageBoxButton.OK);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Mirezo"); }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        UpdateText.Text = "Checking…";
        var answer = await App.Me.CheckForUpdate(false);
        // Show("help") rewrites UpdateText from NewVersion. The "latest version" line replaces it
        // only when the check returned null and no new version is known.
        Show("help");
        if (answer == null && App.Me.NewVersion == null)
            UpdateText.Text = "You have the latest version (" + App.Version + ").";
    }

    private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Writes the choice to App.StartsWithWindows; any error is shown in a message box.
        try { App.StartsWithWindows = StartWithWindows.IsChecked == true; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Mirezo"); }
    }
}
