using System.Text.Json;

namespace SolriVo.Tests;

public class BridgeTests
{
    private const string Page = "https://app.solrivo.local/index.html";

    private static string Request(string operation, object payload) =>
        JsonSerializer.Serialize(new { version = 1, requestId = "r-1", operation, payload });

    private static void Refused(string code, string json, string source = Page) =>
        Assert.Equal(code, Assert.Throws<BridgeRejectedException>(() => BridgePolicy.Parse(source, json)).Code);

    [Fact]
    public void RendererRequestsAreCheckedBeforeRouting()
    {
        var request = BridgePolicy.Parse(Page, Request("solrivo.fix", new { confirmed = true, reviewToken = "token-1" }));
        Assert.Equal(("r-1", "solrivo.fix"), (request.RequestId, request.Operation));
        BridgePolicy.Parse(Page, Request("settings.save", new { theme = "dark", earlyChannel = true }));
        BridgePolicy.Parse(Page, Request("platform.open", new { page = "notifications", id = "n_1" }));

        Refused("origin_rejected", Request("snapshot", new { }), "https://evil.example/index.html");
        Refused("origin_rejected", Request("snapshot", new { }), Page + "?x=1");
        Refused("invalid_request", "{\"version\":1,\"requestId\":\"r\",\"operation\":\"snapshot\"}");
        Refused("invalid_request", "{\"version\":1,\"requestId\":\"r\",\"operation\":\"snapshot\",\"payload\":{},\"extra\":1}");
        Refused("unsupported_version", "{\"version\":2,\"requestId\":\"r\",\"operation\":\"snapshot\",\"payload\":{}}");
        Refused("invalid_request", "{\"version\":1,\"requestId\":\"bad id\",\"operation\":\"snapshot\",\"payload\":{}}");
        Refused("unsupported_operation", Request("chatgpt.state", new { }));
        Refused("invalid_request", Request("settings.save", new { theme = "blue" }));
        Refused("invalid_request", Request("settings.save", new { alwaysShowAllModels = true }));
        Refused("invalid_request", Request("catalog.preferences.save", new { hiddenModels = new[] { "a", "a" } }));
        Refused("invalid_request", Request("client.defaults.inspect", new { clientId = "claude" }));
        Refused("confirmation_required", Request("client.defaults.restore", new { clientId = "codex" }));
        Refused("confirmation_required", Request("app.quit", new { confirmed = false }));
        Refused("invalid_request", Request("solrivo.fix", new { confirmed = true }));
        Refused("invalid_request", Request("platform.open", new { page = "billing" }));
        Refused("invalid_request", Request("platform.open", new { page = "plans", id = "n_1" }));
        Refused("invalid_request", Request("notifications.read", new { }));
        Refused("message_size", Request("snapshot", new { }).PadRight(BridgePolicy.MaxMessageBytes + 1));
    }

    [Fact]
    public void SnapshotProjectionKeepsOnlyKnownValues()
    {
        var json = JsonSerializer.SerializeToElement(new
        {
            connection = new { state = "sideways", checks = new { session = "passed", secret = "x" } },
            configuration = new { state = "applied" },
            verifiedInference = "failed",
            clients = new object[] { new { id = "codex", name = "Codex", defaultsState = "odd" }, new { id = "other", name = "Other" } },
            plan = new { name = "  " },
            wallet = new { source = "paused", pauseReason = "wallet_empty", balance = "$0" },
            budget = new { status = "fresh", effectiveRemainingUsd = "12", key = new { spentUsd = 1.5, limitUsd = "x" } },
            modelRedirect = new { id = 3, requested = "bad slug!", executed = "gpt" },
            health = new { state = "failed", cause = "signed_out", action = "reboot" },
            notifications = new { unread = -4, items = new object[] { new { id = "n1", severity = "critical", title = "T" }, new { id = "n2", severity = "loud" } } },
            customerUsage = new { state = "current", reason = (string?)null, data = (object?)null },
            unknown = 1
        });
        var snapshot = DesktopSnapshot.Project(json);
        Assert.Equal(("error", "applied", "not_tested"), (snapshot.Connection.State, snapshot.Configuration.State, snapshot.VerifiedInference));
        Assert.Equal(["session"], snapshot.Connection.Checks.Keys);
        Assert.Equal(("codex", "unsupported"), (Assert.Single(snapshot.Clients).Id, snapshot.Clients[0].DefaultsState));
        Assert.Null(snapshot.Plan);
        Assert.Equal("wallet_empty", snapshot.Wallet!.PauseReason);
        Assert.Null(snapshot.Budget.EffectiveRemainingUsd);
        Assert.Equal(1.5m, snapshot.Budget.Key!.SpentUsd!.Value.GetDecimal());
        Assert.Null(snapshot.Budget.Key.LimitUsd);
        Assert.Null(snapshot.ModelRedirect);
        Assert.Equal("retry", snapshot.Health!.Action);
        Assert.Equal((0, "n1"), (snapshot.Notifications!.Unread, Assert.Single(snapshot.Notifications.Items).Id));
        Assert.Equal(("unavailable", "invalid_response"), (snapshot.CustomerUsage.State, snapshot.CustomerUsage.Reason));
        Assert.Equal("unavailable", DesktopSnapshot.Project(JsonSerializer.SerializeToElement(new { account = 5 })).Budget.Status);
    }

    [Fact]
    public void CustomerUsageIsExactOrUnavailable()
    {
        CustomerUsageStateDto Read(string json) => JsonSerializer.Deserialize<CustomerUsageStateDto>(json)!;
        var stale = Read("{\"state\":\"stale\",\"reason\":\"refresh_required\",\"data\":null}");
        Assert.Equal(("stale", "refresh_required"), (stale.State, stale.Reason));
        var mismatch = Read("{\"state\":\"current\",\"reason\":null,\"data\":{\"contract_version\":\"usage.customer.v2\"}}");
        Assert.Equal(("version_mismatch", "version_mismatch"), (mismatch.State, mismatch.Reason));
        foreach (var invalid in new[]
        {
            "{\"state\":\"stale\",\"reason\":\"refresh_required\"}",
            "{\"state\":\"stale\",\"reason\":\"refresh_required\",\"data\":null,\"extra\":1}",
            "{\"state\":\"stale\",\"reason\":\"made_up\",\"data\":null}",
            "{\"state\":\"current\",\"reason\":null,\"data\":null}",
            "{\"state\":\"current\",\"reason\":null,\"data\":{\"contract_version\":\"usage.customer.v1\",\"workspace\":\"w\"}}",
            "null"
        })
        {
            var value = Read(invalid);
            Assert.Equal(("unavailable", "invalid_response"), (value.State, value.Reason));
        }
        Assert.Equal("{\"state\":\"stale\",\"reason\":\"refresh_required\",\"data\":null}", JsonSerializer.Serialize(stale));
    }

    [Fact]
    public void EmbeddedUiAnswersOnlyItsOwnOrigin()
    {
        var ui = new EmbeddedUi();
        Assert.True(ui.TryGet("https://app.solrivo.local/index.html", out var page));
        Assert.Equal("text/html; charset=utf-8", page.Mime);
        Assert.Contains("<script src=\"app.js\"", System.Text.Encoding.UTF8.GetString(page.Bytes));
        Assert.True(ui.TryGet("https://app.solrivo.local/app.js", out var script));
        Assert.Equal("text/javascript; charset=utf-8", script.Mime);
        foreach (var uri in new[]
        {
            "https://other.local/index.html", "http://app.solrivo.local/index.html", "https://app.solrivo.local:444/index.html",
            "https://user@app.solrivo.local/index.html", "https://app.solrivo.local/index.html?x=1", "https://app.solrivo.local/index.html#top",
            "https://app.solrivo.local/missing.js", "https://app.solrivo.local/App.ico", "https://app.solrivo.local/", "not a uri"
        })
            Assert.False(ui.TryGet(uri, out _), uri);
    }
}
