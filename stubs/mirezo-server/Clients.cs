// Part of the stand-in for the Mirezo server (see Program.cs): the AI apps that Mirezo connects
// to, read from and written to their own MCP settings files on this computer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mirezo.StandIn;

public static class Clients
{
    /// An AI app, its MCP settings file and the section of that file that lists the servers.
    private record AiApp(string Id, string Name, string About, string File, string Section, string Restart, string Docs)
    {
        public bool Toml => File.EndsWith(".toml");
    }

    private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static readonly AiApp[] Apps =
    [
        new("claude", "Claude", "Claude Desktop, Anthropic's app.", Path.Combine(AppData, "Claude", "claude_desktop_config.json"), "mcpServers",
            "Quit Claude from its tray icon (not just the window), then open it again.", "https://modelcontextprotocol.io/quickstart/user"),
        new("codex", "Codex", "OpenAI's coding agent.", Path.Combine(Home, ".codex", "config.toml"), "mcp_servers",
            "Close Codex and start it again.", "https://developers.openai.com/codex/mcp"),
        new("vscode", "VS Code", "GitHub Copilot's agent mode in Visual Studio Code.", Path.Combine(AppData, "Code", "User", "mcp.json"), "servers",
            "Run \"Developer: Reload Window\" from VS Code's Command Palette.", "https://code.visualstudio.com/docs/copilot/chat/mcp-servers"),
        new("cursor", "Cursor", "The Cursor editor's agent.", Path.Combine(Home, ".cursor", "mcp.json"), "mcpServers",
            "Close Cursor and open it again.", "https://docs.cursor.com/context/mcp"),
    ];

    /// This server's own program: what a connected app should run.
    private static string Self => Environment.ProcessPath!;

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    // ---- Commands ----

    public static JsonArray All() => new(Apps.Select(Describe).ToArray());

    public static JsonObject Connect(string id)
    {
        var app = Find(id);
        Directory.CreateDirectory(Path.GetDirectoryName(app.File)!);
        if (app.Toml)
            File.WriteAllText(app.File, (WithoutEntry(app).TrimEnd() + Environment.NewLine + Environment.NewLine).TrimStart() + Manual(app) + Environment.NewLine);
        else
        {
            var root = ReadJson(app) ?? new JsonObject();
            if (root[app.Section] is not JsonObject servers) root[app.Section] = servers = new JsonObject();
            servers["mirezo"] = new JsonObject { ["command"] = Self };
            File.WriteAllText(app.File, root.ToJsonString(Indented));
        }
        return new JsonObject { ["name"] = app.Name, ["restart"] = app.Restart };
    }

    public static JsonObject Disconnect(string id)
    {
        var app = Find(id);
        if (File.Exists(app.File))
        {
            if (app.Toml) File.WriteAllText(app.File, WithoutEntry(app));
            else if (ReadJson(app) is { } root && root[app.Section] is JsonObject servers && servers.Remove("mirezo"))
                File.WriteAllText(app.File, root.ToJsonString(Indented));
        }
        return new JsonObject { ["name"] = app.Name };
    }

    private static AiApp Find(string id) => Apps.FirstOrDefault(a => a.Id == id)
        ?? throw new InvalidOperationException($"Mirezo doesn't know an AI app called \"{id}\".");

    // ---- An app's state ----

    private static JsonObject Describe(AiApp app)
    {
        string? command = null, error = null;
        var connected = false;
        try { (connected, command) = Entry(app); }
        catch (Exception e) { error = $"Couldn't read {app.File}: {e.Message}"; }
        return new JsonObject
        {
            ["id"] = app.Id,
            ["name"] = app.Name,
            ["about"] = app.About,
            ["best"] = app.Id == "claude",
            ["installed"] = Directory.Exists(Path.GetDirectoryName(app.File)),
            ["connected"] = connected,
            ["stale"] = connected && !string.Equals(command, Self, StringComparison.OrdinalIgnoreCase),
            ["guide"] = new JsonArray(
                $"Install {app.Name} and open it once.",
                $"Press Connect: Mirezo adds itself to {app.Name}'s MCP settings.",
                $"Restart {app.Name}, then ask it to open a SIMPL program."),
            ["restart"] = app.Restart,
            ["manual"] = Manual(app),
            ["files"] = new JsonArray(app.File),
            ["docs"] = app.Docs,
            ["error"] = error,
        };
    }

    /// Whether the app's file has a mirezo server, and the program it runs.
    private static (bool Connected, string? Command) Entry(AiApp app)
    {
        if (!File.Exists(app.File)) return (false, null);
        if (!app.Toml)
        {
            var entry = (ReadJson(app)?[app.Section] as JsonObject)?["mirezo"];
            return (entry != null, (entry?["command"] as JsonValue)?.ToString());
        }
        var lines = File.ReadAllLines(app.File);
        var start = Array.FindIndex(lines, IsOurHeader);
        if (start < 0) return (false, null);
        var command = lines.Skip(start + 1).TakeWhile(l => !l.TrimStart().StartsWith('['))
            .Select(l => l.Split('=', 2)).FirstOrDefault(p => p.Length == 2 && p[0].Trim() == "command")?[1].Trim();
        return (true, command is null ? null : command.StartsWith('"') ? JsonSerializer.Deserialize<string>(command) : command.Trim('\''));
    }

    private static JsonObject? ReadJson(AiApp app) => File.Exists(app.File)
        ? JsonNode.Parse(File.ReadAllText(app.File), documentOptions: Lenient) as JsonObject
        : null;

    /// The entry to add by hand, in the file's own format.
    private static string Manual(AiApp app) => app.Toml
        ? $"[{app.Section}.mirezo]{Environment.NewLine}command = {JsonSerializer.Serialize(Self)}"
        : new JsonObject { [app.Section] = new JsonObject { ["mirezo"] = new JsonObject { ["command"] = Self } } }.ToJsonString(Indented);

    // ---- Codex's TOML ----

    private static bool IsOurHeader(string line) =>
        line.Trim() is var t && (t == "[mcp_servers.mirezo]" || t.StartsWith("[mcp_servers.mirezo."));

    /// The file's text with the [mcp_servers.mirezo] table (and its sub-tables) taken out.
    private static string WithoutEntry(AiApp app)
    {
        if (!File.Exists(app.File)) return "";
        var kept = new List<string>();
        var ours = false;
        foreach (var line in File.ReadAllLines(app.File))
        {
            if (line.TrimStart().StartsWith('[')) ours = IsOurHeader(line);
            if (!ours) kept.Add(line);
        }
        return string.Join(Environment.NewLine, kept) + Environment.NewLine;
    }
}
