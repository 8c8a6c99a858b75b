/*
 * Tests run the desktop helper as a child process through EngineProcess. Each one starts the
 * helper against its own fixture folder, sends named requests, watches the state snapshots it
 * publishes, and then quits or kills it. Startup failures are covered by small /bin/sh scripts
 * that print protocol lines on stdout in place of the helper, so these tests need a POSIX shell.
 * Further tests cover the run folder lease that EngineRuntime hands to a started helper, and the
 * hash check that decides whether an extracted helper is installed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolriVo.Tests;

public class EngineProcessTests
{
    /// <summary>
    /// Path of the helper built into the test output folder. EngineOrphans.Find below searches that
    /// same folder for running processes with this name.
    /// </summary>
    private static readonly string Helper = Path.Combine(AppContext.BaseDirectory, "SolriVoModernEngine");

    /// <summary>
    /// Each call gets a new fixture root named with a GUID, so tests do not share helper state.
    /// HostTests shows that --fixture and --fixture-root must come together and that a root without
    /// this prefix is refused.
    /// </summary>
    internal static HostOptions Fixture() =>
        HostOptions.Parse(["--fixture", "--fixture-root", Path.Combine(Path.GetTempPath(), "SolriVoModernFixture-" + Guid.NewGuid().ToString("N"))]);

    /// <summary>
    /// All three streams are redirected, so a script can take the helper's place in StartAsync,
    /// with the script's stdout read as protocol lines.
    /// </summary>
    private static ProcessStartInfo Shell(string script) => new("/bin/sh", ["-c", script]) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };

    /// <summary>
    /// Clone gives an element that does not depend on the parsed document's lifetime. It serves as
    /// the payload for requests that take no arguments.
    /// </summary>
    private static JsonElement Empty => JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// Polls read every 20 ms for up to 10 seconds and returns the first non-null value. The delay
    /// is the loop's increment step, so the first read happens at once. If the deadline passes, it
    /// throws TimeoutException and the test fails.
    /// </summary>
    private static async Task<T> Eventually<T>(Func<T?> read) where T : class
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; await Task.Delay(20))
            if (read() is { } value) return value;
        throw new TimeoutException();
    }

    [Fact]
    public async Task HelperAnswersRequestsPublishesStateAndQuitsCleanly()
    {
        // StartAsync is expected to return only once the helper is ready, so IsReady is checked at
        // once. The first snapshot may arrive later and is polled for.
        await using var engine = await EngineProcess.StartAsync(EngineProcess.CreateStartInfo(Helper, Fixture()), CancellationToken.None);
        Assert.True(engine.IsReady);
        var first = await Eventually(() => engine.CurrentState);
        Assert.True(first.Account.SignedIn);
        // The fixture account is signed in and offers exactly these three model slugs, in this
        // order.
        Assert.Equal(["solrivo-auto", "gpt-6-luna", "gpt-6.1-sol"], first.Catalog.Models.Select(model => model.Slug));

        var states = new List<DesktopSnapshot>();
        // The handler can run on a thread other than the test's, so the list is locked both when
        // adding and when reading.
        engine.StateChanged += snapshot => { lock (states) states.Add(snapshot); };
        // Cancelling an operation that was never started gets an error reply, and SendAsync raises
        // it as PublicOperationException carrying the reply's code.
        var error = await Assert.ThrowsAsync<PublicOperationException>(() => engine.SendAsync("auth.cancel", Empty, "cancel-1", CancellationToken.None));
        Assert.Equal("operation_not_found", error.Code);
        await engine.SendAsync("solrivo.start", Empty, "start-1", CancellationToken.None);
        // solrivo.start is confirmed through published state: some snapshot must show the
        // connection on and the configuration applied.
        await Eventually(() => { lock (states) return states.FirstOrDefault(state => state.Connection.State == "on" && state.Configuration.State == "applied"); });

        // The exit is announced before app.quit is sent, because the helper is meant to end after
        // this reply.
        engine.ExpectExit();
        var quit = await engine.SendAsync("app.quit", Empty, "quit-1", CancellationToken.None);
        // The reply is judged by the same QuitPolicy the host uses. As PolicyTests shows,
        // ProceedToExit needs both restored and accepted to be true.
        Assert.Equal(QuitDecisionAction.ProceedToExit, QuitPolicy.EvaluateQuitResult(quit).Action);
        // With stdin closed after the quit reply, the helper must exit within 10 seconds with code
        // 0.
        await engine.CloseInputAsync();
        Assert.True(await engine.WaitForExitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(0, engine.ExitCode);
    }

    [Fact]
    public async Task HelperFailuresAreReported()
    {
        var start = EngineProcess.CreateStartInfo(Helper, Fixture());
        start.ArgumentList.Add("--unknown");
        // An unknown argument added to the real start info is refused by the helper, and
        // StartAsync surfaces its message unchanged.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => EngineProcess.StartAsync(start, CancellationToken.None));
        Assert.Equal("Unsupported helper option: --unknown", refused.Message);
        // A startup error reply on stdout is what the user is shown; a helper that never gets ready is ended and reported as late.
        refused = await Assert.ThrowsAsync<InvalidOperationException>(() => EngineProcess.StartAsync(Shell("echo '{\"version\":1,\"requestId\":\"startup\",\"error\":{\"message\":\"Codex settings are locked.\"}}'; exit 1"), CancellationToken.None));
        Assert.Equal("Codex settings are locked.", refused.Message);
        // exec makes sleep the started process itself. It never prints ready, so StartAsync gives
        // up with the late-start message.
        var late = await Assert.ThrowsAsync<TimeoutException>(() => EngineProcess.StartAsync(Shell("exec sleep 60"), CancellationToken.None));
        Assert.Equal("SolriVo could not start its desktop helper in time.", late.Message);

        await using var engine = await EngineProcess.StartAsync(EngineProcess.CreateStartInfo(Helper, Fixture()), CancellationToken.None);
        var failed = new TaskCompletionSource<string>();
        // TrySetResult keeps only the first failure message if the event is raised more than once.
        engine.HelperFailed += message => failed.TrySetResult(message);
        // The host ends a helper left running under its folder the same way.
        var running = EngineOrphans.Find(AppContext.BaseDirectory, "SolriVoModernEngine");
        // Find returns the ids of processes with this name under the folder, and the helper
        // started above must be among them.
        Assert.Contains(engine.ProcessId, running);
        EngineOrphans.Stop(running);
        // Ending the helper from outside is reported through HelperFailed. After that the engine
        // is unusable and SendAsync throws at once.
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(engine.IsUnusable);
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.SendAsync("snapshot", Empty, "after-kill", CancellationToken.None));
    }

    [Fact]
    public async Task BrokenOrVanishedHelperFailsItsRequestsAtOnce()
    {
        // This shadows the Helper field. Each script first prints a valid ready event so
        // StartAsync succeeds, and the rest of the script shapes the failure.
        static ProcessStartInfo Helper(string script) => Shell("echo '{\"version\":1,\"event\":\"ready\",\"protocolVersion\":1}'; " + script);
        // The helper ends while a request waits for its answer.
        await using (var ended = await EngineProcess.StartAsync(Helper("read line; exit 3"), CancellationToken.None))
            await Assert.ThrowsAsync<InvalidOperationException>(() => ended.SendAsync("snapshot", Empty, "1", CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)));

        // A line without its protocol version is a protocol failure.
        var broken = await EngineProcess.StartAsync(Helper("echo '{}'; cat"), CancellationToken.None);
        // cat keeps the process alive reading stdin, so the failure here comes from the
        // version-less line and not from the process ending.
        var failed = new TaskCompletionSource<string>();
        broken.HelperFailed += message => failed.TrySetResult(message);
        // The user gets only this generic message, not details of the bad line.
        Assert.Equal("The desktop helper stopped unexpectedly. Restart SolriVo and try again.", await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Disposed by hand, after the failure was seen, instead of through await using.
        await broken.DisposeAsync();
    }

    [Fact]
    public async Task RunFoldersAreKeptWhileHeldAndCollectedOnceTheirOwnerIsGone()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        // The lease names a run folder under the root. It is passed to StartAsync as the third
        // argument.
        var lease = EngineRuntime.Prepare(root);
        var engine = await EngineProcess.StartAsync(EngineProcess.CreateStartInfo(Helper, Fixture()), CancellationToken.None, lease);
        // Starting with a lease writes the owner file into its folder.
        Assert.True(File.Exists(Path.Combine(lease.Directory, EngineRuntime.OwnerFile)));
        // A new Prepare on the same root is what collects old run folders, and it keeps this one
        // while its owning helper runs.
        using (EngineRuntime.Prepare(root)) Assert.True(Directory.Exists(lease.Directory));

        await engine.TerminateAsync();
        // After TerminateAsync the owner is gone, so the next Prepare removes the folder.
        using (EngineRuntime.Prepare(root)) Assert.False(Directory.Exists(lease.Directory));
    }

    [Fact]
    public void ExtractedHelperIsKeptOnlyWhenItMatches()
    {
        string folder = Directory.CreateTempSubdirectory().FullName, destination = Path.Combine(folder, "SolriVoModernEngine.exe");
        byte[] helper = RandomNumberGenerator.GetBytes(1000), hash = SHA256.HashData(helper);
        // Writes the bytes to a uniquely named .tmp file in the destination's folder.
        string Temp(byte[] bytes) { var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp"); File.WriteAllBytes(path, bytes); return path; }

        Assert.Equal(destination, EngineProcess.InstallExtracted(Temp(helper), destination, hash));
        var again = Temp(helper);
        // A matching file arriving when the destination already exists is still accepted, and the
        // temp file is not left behind.
        Assert.Equal(destination, EngineProcess.InstallExtracted(again, destination, hash));
        Assert.False(File.Exists(again));
        // A hash of 8 other random bytes cannot be expected to match 1000 random bytes, so the
        // install is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => EngineProcess.InstallExtracted(Temp(RandomNumberGenerator.GetBytes(1000)), destination, SHA256.HashData(RandomNumberGenerator.GetBytes(8))));
        // The refused install also leaves no destination, even though one was installed before it.
        Assert.False(File.Exists(destination));

        // The app carries the helper it extracts: a Windows executable.
        using var bundled = typeof(EngineProcess).Assembly.GetManifestResourceStream("SolriVo.Engine.exe")!;
        Assert.Equal("MZ"u8.ToArray(), new BinaryReader(bundled).ReadBytes(2));
    }
}
