using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // the tests share the process's environment

namespace Mirezo.Tests;

/// <summary>
/// Points Server at the stand-in server that the build puts beside the tests, and its folder
/// (on Linux) at a temporary one.
/// </summary>
public abstract class StandIn
{
    protected static readonly string StandInPath =
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "mirezo-server.exe" : "mirezo-server");

    protected StandIn()
    {
        Environment.SetEnvironmentVariable("MIREZO_SERVER", StandInPath);
        // Keeps Server.Folder on Linux inside the temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "mirezo-tests"));
        // Created up front so WithActivity can write its record there.
        Directory.CreateDirectory(Server.Folder);
    }

    /// Runs the test with this activity record, putting back any record that was there.
    protected static void WithActivity(string record, Action test)
    {
        var path = Path.Combine(Server.Folder, "activity.jsonl");
        var kept = File.Exists(path) ? File.ReadAllText(path) : null;
        File.WriteAllText(path, record);
        try { test(); }
        finally
        {
            // With no earlier record, the file is removed rather than left behind.
            if (kept != null) File.WriteAllText(path, kept); else File.Delete(path);
        }
    }
}
