// Part of the stand-in for the Mirezo server (see Program.cs): the record of changes to SIMPL
// programs (activity.jsonl and backups/ in its folder), and undo, re-apply, keep and roll back,
// done for real on the program files. It makes no AI edits of its own: the real server writes
// those, behind its licence; the README shows how to write one by hand to try the rest with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Mirezo.StandIn;

public static class History
{
    private static string Log => Path.Combine(Program.Folder, "activity.jsonl");
    private static string Backups => Path.Combine(Program.Folder, "backups");
    private const string Reload = "Switch to SIMPL Windows and click Yes when it asks to reload the program.";

    // ---- Commands ----

    /// Each program in the record, with the time of its newest entry, newest first.
    public static JsonArray Programs() => new(Entries()
        .GroupBy(e => S(e, "file"), StringComparer.OrdinalIgnoreCase)
        .Select(g => g.Last())
        .OrderByDescending(Time)
        .Select(e => (JsonNode?)new JsonObject { ["file"] = S(e, "file"), ["name"] = S(e, "name"), ["lastEdit"] = S(e, "time") })
        .ToArray());

    /// A program's entries, newest first, without "your-save".
    public static JsonArray Of(string file)
    {
        var entries = Entries().Where(e => Same(e, file)).ToList();
        var undone = entries.Where(e => S(e, "kind") == "undo").Select(e => S(e, "of")).ToHashSet();
        return new(entries.Where(e => S(e, "kind") != "your-save").Reverse().Select(e =>
        {
            var answer = e.DeepClone().AsObject();
            answer["undone"] = S(e, "kind") == "edit" && undone.Contains(S(e, "id"));
            return (JsonNode?)answer;
        }).ToArray());
    }

    /// Whether SIMPL saved over the newest AI change: then it's recorded, and named.
    public static JsonObject Check(string file)
    {
        if (Entries().LastOrDefault(e => Same(e, file)) is not { } edit || S(edit, "kind") != "edit") return new JsonObject();
        var (before, after) = (Lines(Backup(edit, "before")), Lines(Backup(edit, "after")));
        var (added, removed) = Diff(before, after);
        var text = Read(file);
        var now = Counts(Lines(text));
        var had = Counts(after);
        var lost = added.Count(i => now.GetValueOrDefault(after[i]) < had[after[i]])
                 + removed.Count(i => now.GetValueOrDefault(before[i]) > had.GetValueOrDefault(before[i]));
        if (lost == 0) return new JsonObject();
        Append("simpl-save", file, $"SIMPL saved over \"{S(edit, "summary")}\": {lost} of its {added.Count + removed.Count} steps are gone.",
            S(edit, "id"), Backup(edit, "after"), text);
        return new JsonObject { ["lost"] = new JsonObject { ["id"] = S(edit, "id"), ["summary"] = S(edit, "summary") } };
    }

    public static JsonObject Keep(string file)
    {
        var save = Newest(file, "simpl-save", $"SIMPL hasn't saved over an AI change in {Name(file)}, so there's nothing to keep.");
        var text = Read(file);
        Append("your-save", file, "Kept your version; the AI change stays out.", S(save, "of"), text, text);
        return new JsonObject { ["message"] = $"Kept your version of {Name(file)}. The AI change stays out." };
    }

    /// Puts the AI change that SIMPL saved over back on top of the program as it is now.
    public static JsonObject Reapply(string file)
    {
        var save = Newest(file, "simpl-save", $"SIMPL hasn't saved over an AI change in {Name(file)}, so there's nothing to re-apply.");
        var edit = Entries().LastOrDefault(e => Same(e, file) && S(e, "id") == S(save, "of"))
            ?? throw new InvalidOperationException($"The AI change {S(save, "of")} isn't in the history of {Name(file)}.");
        var (before, after) = (Lines(Backup(edit, "before")), Lines(Backup(edit, "after")));
        var (added, removed) = Diff(before, after);
        var had = Counts(after);
        var text = Read(file);
        var now = Lines(text).ToList();
        var skipped = new List<string>();
        // Removed lines that are back come out, the last first, each where it follows the line before it.
        foreach (var i in Enumerable.Reverse(removed))
        {
            if (now.Count(l => l == before[i]) <= had.GetValueOrDefault(before[i])) continue;
            var at = Place(now, i > 0 ? before[i - 1] : null, i, before[i]);
            if (at < 0) skipped.Add("- " + before[i]); else now.RemoveAt(at);
        }
        // Added lines that are missing go in after the line that came before them in the change.
        foreach (var i in added)
        {
            if (now.Count(l => l == after[i]) >= had[after[i]]) continue;
            var at = Place(now, i > 0 ? after[i - 1] : null, i);
            if (at < 0) skipped.Add("+ " + after[i]); else now.Insert(at, after[i]);
        }
        var result = string.Join(Newline(text), now);
        Write(file, result);
        Append("edit", file, "Re-applied: " + S(edit, "summary"), S(edit, "id"), text, result);
        return new JsonObject
        {
            ["message"] = $"Re-applied \"{S(edit, "summary")}\" on top of your version of {Name(file)}.",
            ["skipped"] = new JsonArray(skipped.Select(s => (JsonNode?)s).ToArray()),
        };
    }

    public static JsonObject Undo(string file)
    {
        var edit = Newest(file, "edit", $"Nothing to undo in {Name(file)}: its last change wasn't made by your AI.");
        var (text, back) = (Read(file), Backup(edit, "before"));
        Write(file, back);
        Append("undo", file, $"Undid \"{S(edit, "summary")}\".", S(edit, "id"), text, back);
        return new JsonObject { ["message"] = $"Undid \"{S(edit, "summary")}\" in {Name(file)}. {Reload}" };
    }

    /// Puts the program back to right after an entry, or ("start") to before the first one.
    public static JsonObject Rollback(string file, string id)
    {
        var entries = Record(file);
        string target, what;
        if (id == "start") (target, what) = (Backup(entries[0], "before"), "before the first AI change");
        else
        {
            var entry = entries.LastOrDefault(e => S(e, "id") == id)
                ?? throw new InvalidOperationException($"There's no change {id} in the history of {Name(file)}.");
            (target, what) = (Backup(entry, "after"), $"right after \"{S(entry, "summary")}\"");
        }
        var text = Read(file);
        Write(file, target);
        Append("rollback", file, $"Rolled back to {what}.", null, text, target);
        return new JsonObject { ["message"] = $"{Name(file)} is back to how it was {what}.", ["simpl"] = Reload };
    }

    // ---- The record ----

    private static List<JsonObject> Entries()
    {
        var entries = new List<JsonObject>();
        if (!File.Exists(Log)) return entries;
        foreach (var line in File.ReadLines(Log))
            try { if (JsonNode.Parse(line) is JsonObject e) entries.Add(e); } catch { }
        return entries;
    }

    private static List<JsonObject> Record(string file)
    {
        var entries = Entries().Where(e => Same(e, file)).ToList();
        return entries.Count > 0 ? entries
            : throw new InvalidOperationException($"{Name(file)} isn't in Mirezo's history: your AI hasn't changed it.");
    }

    private static JsonObject Newest(string file, string kind, string otherwise) =>
        Record(file)[^1] is var last && S(last, "kind") == kind ? last : throw new InvalidOperationException(otherwise);

    private static void Append(string kind, string file, string summary, string? of, string before, string after)
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        Directory.CreateDirectory(Backups);
        File.WriteAllBytes(Path.Combine(Backups, id + ".before"), Encoding.Latin1.GetBytes(before));
        File.WriteAllBytes(Path.Combine(Backups, id + ".after"), Encoding.Latin1.GetBytes(after));
        var (b, a) = (Lines(before), Lines(after));
        var (added, removed) = Diff(b, a);
        var entry = new JsonObject
        {
            ["id"] = id,
            ["time"] = DateTime.UtcNow.ToString("o"),
            ["kind"] = kind,
            ["file"] = file,
            ["name"] = Name(file),
            ["summary"] = summary,
            ["of"] = of,
            ["results"] = new JsonArray(),
            ["changes"] = new JsonArray(removed.Select(i => "- " + b[i]).Concat(added.Select(i => "+ " + a[i])).Select(c => (JsonNode?)c).ToArray()),
            ["problems"] = new JsonArray(),
        };
        File.AppendAllText(Log, entry.ToJsonString() + "\n");
    }

    private static string Backup(JsonObject entry, string which)
    {
        var path = Path.Combine(Backups, $"{S(entry, "id")}.{which}");
        return File.Exists(path) ? Read(path)
            : throw new InvalidOperationException($"The backup {Path.GetFileName(path)} of \"{S(entry, "summary")}\" is missing from {Backups}.");
    }

    private static string S(JsonObject e, string key) => e[key] is JsonValue v ? v.ToString() : "";
    private static DateTime Time(JsonObject e) => DateTime.Parse(S(e, "time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
    private static bool Same(JsonObject e, string file) => string.Equals(S(e, "file"), file, StringComparison.OrdinalIgnoreCase);
    private static string Name(string file) => Path.GetFileNameWithoutExtension(file);

    // ---- Program files, byte for byte ----

    private static string Read(string file) => Encoding.Latin1.GetString(File.ReadAllBytes(file));
    private static void Write(string file, string text) => File.WriteAllBytes(file, Encoding.Latin1.GetBytes(text));
    private static string Newline(string text) => text.Contains("\r\n") ? "\r\n" : "\n";
    private static string[] Lines(string text) => text.Split(Newline(text));
    private static Dictionary<string, int> Counts(IEnumerable<string> lines) => lines.GroupBy(l => l).ToDictionary(g => g.Key, g => g.Count());

    // ---- Steps: the lines a change added and removed ----

    /// The indexes of the lines that after has and before lacks (added), and the other way round (removed).
    private static (List<int> Added, List<int> Removed) Diff(string[] before, string[] after)
    {
        var start = 0;
        while (start < before.Length && start < after.Length && before[start] == after[start]) start++;
        var end = 0;
        while (end < before.Length - start && end < after.Length - start && before[^(end + 1)] == after[^(end + 1)]) end++;
        return (Unmatched(after, before, start, end), Unmatched(before, after, start, end));
    }

    /// The lines of a's changed middle that b's has no copy left for.
    private static List<int> Unmatched(string[] a, string[] b, int start, int end)
    {
        var left = Counts(b[start..^end]);
        var result = new List<int>();
        for (var i = start; i < a.Length - end; i++)
            if (left.GetValueOrDefault(a[i]) > 0) left[a[i]]--; else result.Add(i);
        return result;
    }

    /// Where a step goes: just after the copy of prev nearest to near (and before next, when given),
    /// 0 at the start when nothing came before it; -1 when its line before is gone.
    private static int Place(List<string> lines, string? prev, int near, string? next = null)
    {
        if (prev == null) return next == null || lines.Count > 0 && lines[0] == next ? 0 : -1;
        var best = -1;
        for (var k = 1; k <= lines.Count; k++)
            if (lines[k - 1] == prev && (next == null || k < lines.Count && lines[k] == next)
                && (best < 0 || Math.Abs(k - near) < Math.Abs(best - near)))
                best = k;
        return best;
    }
}
