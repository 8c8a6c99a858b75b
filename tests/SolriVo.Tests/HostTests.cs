/*
 * Tests host rules around the helper. They cover command-line parsing in HostOptions, the named
 * cross-process InstanceLock, the hash checks DesktopInstaller applies to an install and to a
 * staged uninstall runner, and the file swap and rollback of UpdateFileTransaction. Every test
 * uses its own GUID-named temp folder or lock name, so runs do not collide.
 */
using System.Text.Json;

namespace SolriVo.Tests;

public class HostTests
{
    private static readonly string Temp = Path.GetTempPath();

    [Fact]
    public void StartupOptionsFollowTheirRules()
    {
        string root = Path.Combine(Temp, "SolriVoModernFixture-" + Guid.NewGuid().ToString("N"));
        // Artifacts inside the fixture root are accepted together with --smoke.
        var fixture = HostOptions.Parse(["--fixture", "--fixture-root", root, "--smoke", "--artifacts", Path.Combine(root, "out")]);
        Assert.True(fixture.Fixture && fixture.Smoke);
        Assert.Equal(Path.Combine(root, "out"), fixture.Artifacts);
        // A fixture run gets a single mutex name. A plain parse with no arguments yields the
        // current name followed by the legacy one.
        Assert.Single(fixture.MutexNames);
        Assert.Equal([InstanceLock.Name, InstanceLock.LegacyName], HostOptions.Parse([]).MutexNames);
        string id = Guid.NewGuid().ToString("N");
        // --update-ready needs a GUID, and the parsed value is returned as given.
        Assert.Equal(id, HostOptions.Parse(["--update-ready", id]).UpdateReadyId);
        string numeric = Path.Combine(Temp, "numeric.json");
        Assert.Equal(numeric, HostOptions.Parse(["--diagnostic-numeric-output", numeric]).DiagnosticNumericOutput);

        // Each entry breaks one rule. --fixture and --fixture-root must come together. --smoke
        // needs both a fixture and artifacts, and artifacts must sit inside the root. The root
        // needs the fixture prefix. --update-ready needs a GUID and does not combine with
        // diagnostic output. Diagnostic output needs a path that is not the root-level one and no
        // fixture. Unknown options are refused.
        string[][] refused =
        [
            ["--fixture"],
            ["--fixture-root", root],
            ["--fixture", "--fixture-root", root, "--smoke"],
            ["--smoke", "--artifacts", root],
            ["--fixture", "--fixture-root", Path.Combine(Temp, "Other-1")],
            ["--fixture", "--fixture-root", root, "--artifacts", Path.Combine(Temp, "elsewhere")],
            ["--update-ready", "not-a-guid"],
            ["--update-ready", id, "--diagnostic-numeric-output", numeric],
            ["--diagnostic-numeric-output"],
            ["--diagnostic-numeric-output", "/numeric.json"],
            ["--fixture", "--fixture-root", root, "--diagnostic-numeric-output", numeric],
            ["--verbose"]
        ];
        foreach (var args in refused) Assert.Throws<ArgumentException>(() => HostOptions.Parse(args));
    }

    [Fact]
    public void InstanceLockAdmitsOneHolderAtATime()
    {
        // The GUID keeps the lock name unique to this run.
        string[] names = [@"Local\SolriVoTest-" + Guid.NewGuid().ToString("N")];
        using var first = new InstanceLock(names);
        using var second = new InstanceLock(names);
        using var acquired = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The first lock is taken and released on its own thread, because a mutex belongs to the
        // thread that acquired it. The events hold the main thread until the lock is held, then
        // signal release.
        var holder = new Thread(() => { first.TryAcquire(TimeSpan.Zero); acquired.Set(); release.Wait(); first.Release(); });
        holder.Start();
        acquired.Wait();
        Assert.True(first.Held);
        // While the other holder keeps the lock, a 50 ms wait fails.
        Assert.False(second.TryAcquire(TimeSpan.FromMilliseconds(50)));
        release.Set();
        holder.Join();
        // Once the holder thread has released and ended, the second lock is free.
        Assert.True(second.TryAcquire(TimeSpan.FromSeconds(5)));
        second.Release();
        // An empty name list is refused when the lock is constructed.
        Assert.Throws<ArgumentException>(() => new InstanceLock([]));
    }

    [Fact]
    public void OwnedInstallAndUninstallRunnerAreVerifiedByHash()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string executable = Path.Combine(folder, "SolriVo.exe"), marker = Path.Combine(folder, "install.json");
        File.WriteAllText(executable, "app");
        // Uppercase hex SHA-256 of the file's bytes.
        string Hash(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
        File.WriteAllText(marker, JsonSerializer.Serialize(new { product = "SolriVoDesktop", version = "1.061", sha256 = Hash(executable) }));
        DesktopInstaller.VerifyOwnedInstall(executable, marker);
        // A marker with another product name is refused even when its hash matches.
        File.WriteAllText(marker, JsonSerializer.Serialize(new { product = "Other", version = "1.061", sha256 = Hash(executable) }));
        Assert.Throws<IOException>(() => DesktopInstaller.VerifyOwnedInstall(executable, marker));
        // A hash that is not the executable's is refused, here the marker's own hash.
        File.WriteAllText(marker, JsonSerializer.Serialize(new { product = "SolriVoDesktop", version = "1.061", sha256 = Hash(marker) }));
        Assert.Throws<IOException>(() => DesktopInstaller.VerifyOwnedInstall(executable, marker));

        // The stage folder lies under temp with the uninstall prefix.
        string stage = Path.Combine(Temp, "SolriVoUninstall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        string runner = Path.Combine(stage, "SolriVoUninstall.exe");
        File.Copy(executable, runner);
        // An unchanged copy of the app inside the stage validates.
        DesktopInstaller.ValidateStage(runner, executable);
        File.WriteAllText(runner, "changed");
        Assert.Throws<IOException>(() => DesktopInstaller.ValidateStage(runner, executable));
        string misplaced = Path.Combine(folder, "SolriVoUninstall.exe");
        File.Copy(executable, misplaced);
        // Identical bytes placed beside the app instead of in the stage are refused, so location
        // is checked as well as content.
        Assert.Throws<IOException>(() => DesktopInstaller.ValidateStage(misplaced, executable));
    }

    [Fact]
    public void UpdateTransactionReplacesAndRollsBack()
    {
        string folder = Directory.CreateTempSubdirectory().FullName, stage = Directory.CreateDirectory(Path.Combine(folder, "stage")).FullName;
        string executable = Path.Combine(folder, "SolriVo.exe"), marker = Path.Combine(folder, "install.json"), candidate = Path.Combine(stage, "candidate.exe");
        File.WriteAllText(executable, "old");
        File.WriteAllText(marker, "{\"version\":\"1.061\"}");
        File.WriteAllText(candidate, "new");
        string oldHash = UpdateHandoff.Hash(executable), newHash = UpdateHandoff.Hash(candidate);

        // The fifth argument is the hash the current executable must have. Passing the candidate's
        // hash makes Apply throw IOException.
        Assert.Throws<IOException>(() => new UpdateFileTransaction(executable, marker, candidate, stage, newHash, newHash).Apply("1.062"));
        var transaction = new UpdateFileTransaction(executable, marker, candidate, stage, oldHash, newHash);
        // Apply puts the candidate in place and writes version 1.062 into the marker.
        transaction.Apply("1.062");
        Assert.Equal(("new", "1.062"), (File.ReadAllText(executable), JsonDocument.Parse(File.ReadAllText(marker)).RootElement.GetProperty("version").GetString()));
        // With a callback that returns false, PreviousAppNeedsRestart rolls the transaction back
        // and reports true.
        Assert.True(UpdateHandoff.PreviousAppNeedsRestart(transaction, () => false));
        // Rollback restores the marker's exact original text, not a re-serialized copy.
        Assert.Equal(("old", "{\"version\":\"1.061\"}"), (File.ReadAllText(executable), File.ReadAllText(marker)));
        Assert.False(transaction.Replaced);
    }
}
