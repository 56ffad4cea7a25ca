/*
 * Checks how Programs turns window titles and the activity record into a list of open programs,
 * how it reads that record, and how Ago words a past time. Line writes one record line in the
 * shape Activity reads. The StandIn base and its WithActivity swap the record file in for one test
 * and put the old one back afterwards.
 */
using System;
using System.Linq;
using Xunit;

namespace Mirezo.Tests;

public class ProgramsTests : StandIn
{
    private static readonly DateTime Now = DateTime.Now;

    /// <summary>
    /// The time is written in UTC in round-trip form, backslashes are doubled for JSON, and name is
    /// the text after the last backslash minus four characters, so C:\Board.smw gives Board; the
    /// trailing newline lets lines be joined.
    /// </summary>
    private static string Line(string kind, string file, DateTime time, string summary = "") =>
        $$"""{"id":"x","time":"{{time.ToUniversalTime():o}}","kind":"{{kind}}","file":"{{file.Replace(@"\", @"\\")}}","name":"{{file[(file.LastIndexOf('\\') + 1)..^4]}}","summary":"{{summary}}","results":[],"changes":[],"problems":[]}""" + "\n";

    [Fact]
    public void Titles_GiveEachOpenProgramOnce()
    {
        // Lobby's full path on D: is known only from this entry, so the bare Lobby.smw title takes
        // its File from here.
        var activity = new[] { new Programs.Entry(Now, "edit", @"D:\Jobs\Lobby.smw", "Lobby", "Add a fader") };
        // The titles cover a bracketed path with the " *" unsaved mark, the same program again as
        // a bare path, a bare file name and an upper-case extension; the last two name no program
        // and are dropped.
        var titles = new[]
        {
            @"SIMPL Windows - [C:\Jobs - 2026\Board Room.smw *]",
            @"C:\Jobs - 2026\Board Room.smw",
            "Lobby.smw",
            "SIMPL Windows - Cafe.SMW",
            "SIMPL Windows",
            "Symbol Library",
        };

        var open = Programs.FromTitles(titles, activity, DateTime.MinValue);

        // Order follows first appearance, and the second Board Room title adds nothing.
        Assert.Equal(["Board Room", "Lobby", "Cafe"], open.Select(p => p.Name));
        // Cafe has neither a path in its title nor an activity entry, so File stays null.
        Assert.Equal([@"C:\Jobs - 2026\Board Room.smw", @"D:\Jobs\Lobby.smw", null], open.Select(p => p.File));
        Assert.Equal([true, false, false], open.Select(p => p.Unsaved));
    }

    [Fact]
    public void LastAndReloadPending_FollowTheActivityRecord()
    {
        var record = Line("edit", @"C:\Board.smw", Now.AddMinutes(-10), "Add a ramp")
                   + Line("edit", @"C:\Lobby.smw", Now.AddMinutes(-9))
                   + Line("simpl-save", @"C:\Lobby.smw", Now.AddMinutes(-5), "SIMPL saved over it")
                   + Line("undo", @"C:\Board.smw", Now.AddMinutes(-2));
        WithActivity(record, () =>
        {
            var titles = new[] { @"C:\Board.smw", @"C:\Lobby.smw", @"C:\Cafe.smw" };

            // With -3 min as the cut-off, Board's undo at -2 min comes after it and Lobby's last
            // entry at -5 min comes before it.
            var seenBefore = Programs.FromTitles(titles, Programs.Activity(), Now.AddMinutes(-3));
            var seenAfter = Programs.FromTitles(titles, Programs.Activity(), Now);

            // Last is the newest entry for each file; Cafe has none.
            Assert.Equal(["undo", "simpl-save", null], seenBefore.Select(p => p.Last?.Kind));
            Assert.Equal([true, false, false], seenBefore.Select(p => p.ReloadPending));
            Assert.All(seenAfter, p => Assert.False(p.ReloadPending));
        });
    }

    [Fact]
    public void Activity_PassesOverLinesItCantRead()
    {
        // A non-JSON line and a line whose time doesn't parse sit between two good lines.
        var record = Line("edit", @"C:\Board.smw", Now.AddHours(-1), "first")
                   + "not json\n"
                   + """{"kind":"edit","time":"yesterday"}""" + "\n"
                   + Line("undo", @"C:\Board.smw", Now, "second");
        WithActivity(record, () =>
        {
            var activity = Programs.Activity();

            Assert.Equal(["first", "second"], activity.Select(e => e.Summary));
            // Times written in UTC come back as local times.
            Assert.Equal(DateTimeKind.Local, activity[0].Time.Kind);
            Assert.Equal("Board", activity[0].Name);
        });
    }

    [Fact]
    public void Ago_AtItsBoundaries()
    {
        // Each case sits just past a boundary and is rounded down: 61 s gives 1 min, 59.5 min
        // gives 59, 23.5 h gives 23 and 6.5 days gives 6.
        Assert.Equal("just now", Programs.Ago(Now.AddSeconds(-50)));
        Assert.Equal("1 min ago", Programs.Ago(Now.AddSeconds(-61)));
        Assert.Equal("59 min ago", Programs.Ago(Now.AddMinutes(-59.5)));
        Assert.Equal("1 h ago", Programs.Ago(Now.AddMinutes(-61)));
        Assert.Equal("23 h ago", Programs.Ago(Now.AddHours(-23.5)));
        Assert.Equal("yesterday", Programs.Ago(Now.AddHours(-25)));
        Assert.Equal("6 days ago", Programs.Ago(Now.AddDays(-6.5)));
        var longAgo = Now.AddDays(-8);
        // From eight days on, the date is shown instead.
        Assert.Equal(longAgo.ToString("d MMM yyyy"), Programs.Ago(longAgo));
    }
}
