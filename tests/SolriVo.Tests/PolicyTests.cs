/*
 * Tests the decision helpers the host uses for quitting, for the restart that restores client
 * defaults, for throttling connection re-checks, and for tray notices. Quit replies are built as
 * anonymous objects and serialized to JsonElement, the form a helper reply arrives in, before
 * QuitPolicy evaluates them.
 */
using System.Text.Json;

namespace SolriVo.Tests;

public class PolicyTests
{
    private static QuitDecision Evaluate(object result) => QuitPolicy.EvaluateQuitResult(JsonSerializer.SerializeToElement(result));

    [Fact]
    public void QuitProceedsOnlyAfterARestoreItCanTrust()
    {
        Assert.Equal(QuitDecisionAction.ProceedToExit, Evaluate(new { restored = true, accepted = true }).Action);
        // restored must be the JSON boolean true; the string "yes" counts as a failed restore.
        Assert.Equal(QuitDecisionAction.RestoreFailed, Evaluate(new { restored = "yes", accepted = true }).Action);
        // accepted false with a diagnosticExport code asks for a retry that carries the code.
        var retry = Evaluate(new { restored = true, accepted = false, diagnosticExport = new { code = "write_failed" } });
        Assert.Equal((QuitDecisionAction.RetryDiagnosticExport, "write_failed"), (retry.Action, retry.DiagnosticErrorCode));
        // A reply without accepted reports the code incomplete.
        Assert.Equal("incomplete", Evaluate(new { restored = true }).DiagnosticErrorCode);

        bool requested = true, inProgress = true, finish = false, owns = true;
        // Proceeding sets finish, keeps requested and in-progress set, and returns true.
        Assert.True(QuitPolicy.ApplyDecision(Evaluate(new { restored = true, accepted = true }), ref requested, ref inProgress, ref finish, ref owns));
        Assert.True(finish && requested && inProgress);
        // A retry clears all four flags, ownership included, and returns false.
        Assert.False(QuitPolicy.ApplyDecision(retry, ref requested, ref inProgress, ref finish, ref owns));
        Assert.False(requested || inProgress || finish || owns);

        var retries = new QuitHelperRetry();
        // One restart is allowed. Once a new helper starts quitting, further restarts are refused
        // until that quit attempt ends.
        Assert.True(retries.BeginRestart());
        retries.NewHelperQuitting();
        Assert.False(retries.BeginRestart());
        retries.QuitAttemptEnded();
        Assert.True(retries.BeginRestart());
    }

    [Fact]
    public async Task CodexDefaultsRestartRunsInOrder()
    {
        var steps = new List<string>();
        Func<Task> Step(string name) => () => { steps.Add(name); return Task.CompletedTask; };
        // Each step is awaited in turn, so they run in this order.
        await ClientDefaultsRestart.RunAsync(Step("close"), Step("restore"), Step("launch"), Step("acknowledge"));
        Assert.Equal(["close", "restore", "launch", "acknowledge"], steps);

        steps.Clear();
        // When restore fails, launch and acknowledge never run and the exception reaches the
        // caller.
        await Assert.ThrowsAsync<IOException>(() => ClientDefaultsRestart.RunAsync(Step("close"), () => throw new IOException(), Step("launch"), Step("acknowledge")));
        Assert.Equal(["close"], steps);
    }

    [Fact]
    public async Task ConnectionTriggersCoalesceABurstIntoOneCheck()
    {
        int checks = 0;
        // Not disposed: Dispose unsubscribes from SystemEvents, which this platform does not have.
        var triggers = new ConnectionTriggers(() => Interlocked.Increment(ref checks), TimeSpan.FromMilliseconds(500), listen: false);
        for (int index = 0; index < 5; index++) triggers.Request();
        await Task.Delay(1500);
        Assert.Equal(1, checks);
        triggers.Request();
        await Task.Delay(1500);
        Assert.Equal(2, checks);
    }

    [Fact]
    public void TrayNoticesFollowTheirRules()
    {
        var snapshot = new DesktopSnapshot { Account = new AccountDto { SignedIn = true, Email = "a@b" } };
        snapshot.Clients.Add(new ClientDto { Id = "codex", DefaultsRestartRequired = true });
        // The restart is offered while a client reports DefaultsRestartRequired true; null counts
        // as not required.
        Assert.True(NativeTray.RestartDefaultsOffered(snapshot));
        snapshot.Clients[0].DefaultsRestartRequired = null;
        Assert.False(NativeTray.RestartDefaultsOffered(snapshot));

        snapshot.Notifications = new NotificationsDto { Items = [new NotificationItemDto { Id = "n1", Severity = "critical", Title = "Down", Body = "Service down" }] };
        // A null seen set only records the current ids and shows nothing. A set already holding n1
        // also shows nothing. An empty set shows the title and body. Omitting enabled returns
        // null.
        Assert.Null(NotificationsDto.Toast(null, snapshot, out var seen, enabled: true));
        Assert.Null(NotificationsDto.Toast(seen, snapshot, out _, enabled: true));
        Assert.Equal(("Down", "Service down"), NotificationsDto.Toast([], snapshot, out _, enabled: true));
        Assert.Null(NotificationsDto.Toast([], snapshot, out _));

        var included = new WalletDto { Source = "included" };
        snapshot.Wallet = new WalletDto { Source = "wallet", Balance = "$4" };
        // Moving from included usage to the wallet produces a toast that includes the balance.
        Assert.Equal(("Included usage used up", "Requests now use your wallet ($4 left)."), WalletDto.Toast(included, snapshot, enabled: true));
        snapshot.Wallet = new WalletDto { Source = "paused", PauseReason = "wallet_empty" };
        // Moving from the wallet to paused with wallet_empty gives the Wallet empty toast. The
        // same wallet state twice gives no toast.
        Assert.Equal("Wallet empty", WalletDto.Toast(new WalletDto { Source = "wallet" }, snapshot, enabled: true)!.Value.Title);
        Assert.Null(WalletDto.Toast(snapshot.Wallet, snapshot, enabled: true));
        // Remember returns null when given an email other than the snapshot account's.
        Assert.Null(WalletDto.Remember(snapshot, "other@b"));

        int shown = 0;
        snapshot.ModelRedirect = new ModelRedirectDto { Id = 7, Notify = true, Message = "Switched" };
        // shown is updated by ref, so the second call for redirect Id 7 returns null.
        Assert.Equal("Switched", ModelRedirectDto.BalloonText(snapshot, ref shown));
        Assert.Null(ModelRedirectDto.BalloonText(snapshot, ref shown));
    }
}
