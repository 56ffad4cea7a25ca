using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Mirezo;

/// <summary>
/// The programs open in SIMPL Windows, and the Mirezo server's record of what changed in them.
/// </summary>
public static class Programs
{
    private const string Simpl = "smpwin";
    private static DateTime _simplInFront = DateTime.MinValue;

    /// One entry of the server's activity record (Time is local).
    public record Entry(DateTime Time, string Kind, string File, string Name, string Summary);

    /// A program open in SIMPL Windows.
    public record OpenProgram(string Title, string Name, string? File, bool Unsaved, bool ReloadPending, Entry? Last);

    // ---- The activity record ----

    /// The server's activity record, oldest first; a line that can't be read is passed over.
    public static List<Entry> Activity()
    {
        var path = Path.Combine(Server.Folder, "activity.jsonl");
        var entries = new List<Entry>();
        if (!File.Exists(path)) return entries;
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        while (reader.ReadLine() is { } line)
        {
            try
            {
                var e = JsonNode.Parse(line)!;
                var time = DateTime.Parse(Server.Str(e, "time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
                entries.Add(new Entry(time, Server.Str(e, "kind"), Server.Str(e, "file"), Server.Str(e, "name"), Server.Str(e, "summary")));
            }
            catch { }
        }
        return entries;
    }

    // ---- Open programs ----

    public static bool SimplRunning() => SimplIds().Count > 0;

    /// The programs open in SIMPL Windows, each once.
    public static List<OpenProgram> Open()
    {
        var simpl = SimplIds();
        return simpl.Count == 0 ? [] : FromTitles(Titles(simpl), Activity(), _simplInFront);
    }

    /// Notes when SIMPL Windows is the window in front: from then on it has asked to reload what changed.
    public static void WatchFocus()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var id);
        try
        {
            using var process = Process.GetProcessById((int)id);
            if (process.ProcessName.Equals(Simpl, StringComparison.OrdinalIgnoreCase)) _simplInFront = DateTime.Now;
        }
        catch { }
    }

    // A full path (C:\... or \\server\...) ending in .smw, or a bare name after the start, "[" or " - ".
    private static readonly Regex SmwInTitle = new(
        @"(?<file>(?:[A-Za-z]:|\\)\\[^*?""<>|\[\]]*?\.smw\b)|(?:^|\[|\s-\s)\s*(?<name>(?:(?!\s-\s)[^\\/:*?""<>|\[\]])+?\.smw\b)",
        RegexOptions.IgnoreCase);

    /// Turns SIMPL's window titles into open programs, each once.
    internal static List<OpenProgram> FromTitles(IEnumerable<string> titles, IReadOnlyList<Entry> activity, DateTime simplInFront)
    {
        var found = new List<(string Title, string Name, string? Path, bool Unsaved)>();
        foreach (var title in titles)
        {
            var m = SmwInTitle.Match(title);
            if (!m.Success) continue;
            var path = m.Groups["file"].Success ? m.Groups["file"].Value : null;
            var file = path ?? m.Groups["name"].Value.Trim();
            found.Add((title, file[(file.LastIndexOfAny(['\\', '/']) + 1)..^4], path, title.Contains('*')));
        }
        return found
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var p = g.FirstOrDefault(p => p.Path != null, g.First());
                var file = p.Path ?? activity.LastOrDefault(e => e.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))?.File;
                var last = file == null ? null : activity.LastOrDefault(e => e.File.Equals(file, StringComparison.OrdinalIgnoreCase));
                var reload = last is { Kind: "edit" or "undo" or "rollback" } && last.Time > simplInFront;
                return new OpenProgram(p.Title, p.Name, file, g.Any(t => t.Unsaved), reload, last);
            })
            .ToList();
    }

    // ---- SIMPL's windows (Win32) ----

    private static HashSet<int> SimplIds()
    {
        var running = Process.GetProcessesByName(Simpl);
        var ids = running.Select(p => p.Id).ToHashSet();
        foreach (var p in running) p.Dispose();
        return ids;
    }

    /// The titles of SIMPL's main windows and of the program windows inside them.
    private static List<string> Titles(HashSet<int> simpl)
    {
        var titles = new List<string>();
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var id);
            if (!simpl.Contains((int)id)) return true;
            titles.Add(Text(window));
            EnumChildWindows(window, (child, _) => { titles.Add(Text(child)); return true; }, IntPtr.Zero);
            return true;
        }, IntPtr.Zero);
        return titles;
    }

    private static string Text(IntPtr window)
    {
        var text = new StringBuilder(1024);
        GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }

    private delegate bool EnumProc(IntPtr window, IntPtr data);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, IntPtr data);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    // ---- Times ----

    /// How long ago, for people: "just now", "5 min ago", "3 h ago", "yesterday", "4 days ago", then the date.
    public static string Ago(DateTime time)
    {
        var span = DateTime.Now - time;
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min ago";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours} h ago";
        if (span < TimeSpan.FromDays(2)) return "yesterday";
        if (span < TimeSpan.FromDays(7)) return $"{(int)span.TotalDays} days ago";
        return time.ToString("d MMM yyyy");
    }
}
