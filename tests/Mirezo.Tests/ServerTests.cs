/*
 * Checks Server, which runs the executable named by MIREZO_SERVER and reads its JSON reply.
 * StandIn sets that variable to the executable beside the tests before each test. Str and Bool
 * read fields with a fallback.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace Mirezo.Tests;

public class ServerTests : StandIn
{
    [Fact]
    public async Task Status_GivesTheLicenceStateAndTheAiApps()
    {
        var status = await Server.Json("status", "--json");

        Assert.Equal("none", Server.Str(status?["licence"], "state"));
        Assert.False(Server.Bool(status?["licence"], "ok"));
        // The reply lists four AI apps under clients.
        Assert.Equal(4, (status?["clients"] as JsonArray)?.Count);
    }

    [Fact]
    public async Task RefusedCommand_ThrowsTheServersOwnMessage()
    {
        // A refused command surfaces as InvalidOperationException carrying the server's text
        // unchanged.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Server.Json("connect", "nobody"));

        Assert.Equal("Mirezo doesn't know an AI app called \"nobody\".", ex.Message);
    }

    [Fact]
    public async Task MissingServer_ThrowsSayingWhereItLooked()
    {
        var nowhere = Path.Combine(Path.GetTempPath(), "no-such-folder", "mirezo-server.exe");
        // xUnit builds a new instance for each test, so the StandIn constructor sets this variable
        // back for the next test.
        Environment.SetEnvironmentVariable("MIREZO_SERVER", nowhere);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Server.Run("send-errors"));

        Assert.Contains("wasn't found", ex.Message);
        Assert.Contains(nowhere, ex.Message);
    }

    [Fact]
    public void StrAndBool_FallBackOnWhatIsMissingOrNotThere()
    {
        // Str turns a number into text and falls back on null, on a missing field, or when there
        // is no object. Bool holds only for JSON true, not the string "true".
        var node = JsonNode.Parse("""{ "text": "SIMPL 4.2", "number": 5, "none": null, "yes": true, "word": "true" }""");

        Assert.Equal("SIMPL 4.2", Server.Str(node, "text"));
        Assert.Equal("5", Server.Str(node, "number"));
        Assert.Equal("-", Server.Str(node, "none", "-"));
        Assert.Equal("-", Server.Str(node, "missing", "-"));
        Assert.Equal("-", Server.Str(null, "text", "-"));
        Assert.Equal("-", Server.Str(JsonNode.Parse("[1]"), "text", "-"));
        Assert.True(Server.Bool(node, "yes"));
        Assert.False(Server.Bool(node, "word"));
        Assert.False(Server.Bool(node, "none"));
        Assert.False(Server.Bool(null, "yes"));
    }
}
