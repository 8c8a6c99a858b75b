/*
 * Tests UpdateChannel against a local release feed process started per test. The feed prints its
 * URL and signing keys, and Use puts them into the environment variables UpdateChannel reads.
 * Checks fetch a signed envelope for each channel and verify it against pinned keys. Downloads
 * succeed only for the release of the last check and only when the artifact still matches. Every
 * Feed is created in a using, so disposing it clears the variables again.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolriVo.Tests;

// UpdateChannel reads its settings from the environment, so these tests do not run in parallel with each other.
[Collection("environment")]
public class UpdateChannelTests
{
    /// <summary>Starts the release-feed stand-in and points the settings at it.</summary>
    private sealed class Feed : IDisposable
    {
        private readonly Process process;
        internal string Url { get; }
        internal string Keys { get; }

        /// <summary>
        /// Arguments come in groups of channel, version and artifact path.
        /// </summary>
        internal Feed(params string[] releases)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SolriVoUpdateFeed")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (var argument in releases) start.ArgumentList.Add(argument);
            process = Process.Start(start)!;
            // The first two stdout lines are name=value pairs. Splitting with a limit of 2 keeps
            // any later '=' inside the value.
            Url = process.StandardOutput.ReadLine()!.Split('=', 2)[1];
            Keys = process.StandardOutput.ReadLine()!.Split('=', 2)[1];
            Use(Url, Keys);
        }

        /// <summary>
        /// Closing stdin and waiting for exit ends the feed before the settings are cleared.
        /// </summary>
        public void Dispose()
        {
            process.StandardInput.Close();
            process.WaitForExit();
            Use(null, null);
        }

        /// <summary>
        /// Fetches the raw envelope for a channel, blocking through Result.
        /// </summary>
        internal byte[] Envelope(string channel) => new HttpClient().GetByteArrayAsync(Url + channel + ".json").Result;
    }

    private static void Use(string? feed, string? keys)
    {
        // Passing null removes the variable instead of setting it empty.
        Environment.SetEnvironmentVariable("SOLRIVO_UPDATE_FEED", feed);
        Environment.SetEnvironmentVariable("SOLRIVO_UPDATE_KEYS", keys);
    }

    private static string Artifact(int size)
    {
        // Random bytes under a unique temp name, so each artifact has its own hash.
        string path = Path.Combine(Path.GetTempPath(), "solrivo-artifact-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    [Fact]
    public async Task CheckFindsTheNewerReleaseOnItsChannelAndDownloadsIt()
    {
        string stable = Artifact(300_000), early = Artifact(1000);
        using var feed = new Feed("stable", "1.062", stable, "early", "1.07", early);
        using var channel = new UpdateChannel();
        // Configured is true because the feed's constructor set both variables.
        Assert.True(channel.Configured);

        var release = await channel.CheckAsync(CancellationToken.None, early: false);
        Assert.Equal(("1.062", "stable"), (release.Version, channel.SelectedChannel));
        Assert.NotNull(channel.BuildRecord);
        // The stored envelope, verified with the pinned keys, yields the same release the check
        // returned.
        Assert.Equal(release, UpdateChannel.VerifyEnvelope(channel.SignedEnvelope!, UpdateChannel.TrustedKeys));
        var reports = new List<int>();
        string root = Directory.CreateTempSubdirectory().FullName;
        string file = await channel.DownloadAsync(release, root, new SyncProgress(reports.Add), CancellationToken.None, early: false);
        Assert.Equal(File.ReadAllBytes(stable), File.ReadAllBytes(file));
        // The first report is 0 and the last is 100.
        Assert.Equal((0, 100), (reports[0], reports[^1]));
        // A download is only for the release of the last check on the same channel.
        await Assert.ThrowsAsync<InvalidOperationException>(() => channel.DownloadAsync(release, root, new SyncProgress(_ => { }), CancellationToken.None, early: true));

        var newer = await channel.CheckAsync(CancellationToken.None, early: true);
        Assert.Equal(("1.07", "early"), (newer.Version, channel.SelectedChannel));
        // As decimals, 1.07 is 1.070, which is greater than 1.061. Compared as integer parts, 7
        // against 61 would rank it lower, so ParseVersion does not order the fraction that way.
        Assert.True(UpdateChannel.ParseVersion("1.061") < UpdateChannel.ParseVersion(newer.Version));
    }

    [Fact]
    public async Task DownloadRefusesAnArtifactThatNoLongerMatchesAndLeavesNoFile()
    {
        string artifact = Artifact(5000);
        using var feed = new Feed("stable", "1.062", artifact);
        using var channel = new UpdateChannel();
        var release = await channel.CheckAsync(CancellationToken.None, early: false);
        // Rewriting the artifact after the check breaks the signed hash, so the download is
        // refused and the root stays empty.
        File.WriteAllBytes(artifact, RandomNumberGenerator.GetBytes(5000));
        string root = Directory.CreateTempSubdirectory().FullName;
        await Assert.ThrowsAsync<InvalidDataException>(() => channel.DownloadAsync(release, root, new SyncProgress(_ => { }), CancellationToken.None, early: false));
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public async Task EnvelopesAreRefusedUnlessSignedByAPinnedKey()
    {
        using var other = new Feed("stable", "1.062", Artifact(10));
        string otherKey = other.Keys;
        byte[] otherEnvelope = other.Envelope("stable");
        using var feed = new Feed("stable", "1.062", Artifact(10));
        byte[] envelope = feed.Envelope("stable");
        // Read after the second feed has set the environment.
        var pinned = UpdateChannel.TrustedKeys;

        // The second feed's envelope is refused when only the first feed's key is trusted.
        Assert.Throws<CryptographicException>(() => UpdateChannel.VerifyEnvelope(envelope, new HashSet<string> { otherKey }));
        var tampered = JsonNode.Parse(envelope)!;
        var release = JsonNode.Parse(Convert.FromBase64String(tampered["release"]!.GetValue<string>()))!;
        release["url"] = "https://example.invalid/other.exe";
        tampered["release"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(release.ToJsonString()));
        // Changing the URL inside the base64 release breaks the signature even though the key is
        // pinned.
        Assert.Throws<CryptographicException>(() => UpdateChannel.VerifyEnvelope(Encoding.UTF8.GetBytes(tampered.ToJsonString()), pinned));
        // Another pinned key does not vouch for a signature it did not make.
        var swapped = JsonNode.Parse(envelope)!;
        swapped["key"] = JsonNode.Parse(otherEnvelope)!["key"]!.GetValue<string>();
        Assert.Throws<CryptographicException>(() => UpdateChannel.VerifyEnvelope(Encoding.UTF8.GetBytes(swapped.ToJsonString()), new HashSet<string> { otherKey, feed.Keys }));
        // An envelope without its fields fails as InvalidDataException rather than as a signature
        // failure.
        Assert.Throws<InvalidDataException>(() => UpdateChannel.VerifyEnvelope("{}"u8.ToArray(), pinned));

        // Clearing the variables while the feeds still run leaves a new channel unconfigured, and
        // CheckAsync refuses.
        Use(null, null);
        using var unconfigured = new UpdateChannel();
        Assert.False(unconfigured.Configured);
        await Assert.ThrowsAsync<InvalidOperationException>(() => unconfigured.CheckAsync(CancellationToken.None, early: false));
    }

    [Fact]
    public void BuildRecordsMustMatchTheRelease()
    {
        byte[] record = JsonSerializer.SerializeToUtf8Bytes(new { version = "1.062", sha256 = new string('a', 64), sourceCommit = "abc" });
        string recordHash = Convert.ToHexString(SHA256.HashData(record));
        var release = new DesktopRelease("1.062", "https://feed.invalid/SolriVo.exe", 1, new string('A', 64), "abc", "https://feed.invalid/record.json", recordHash);

        UpdateChannel.VerifyBuildRecord(release, record);
        // A release with no record hash is accepted only when no record is given.
        UpdateChannel.VerifyBuildRecord(release with { BuildRecordSha256 = null }, null);
        Assert.Throws<InvalidDataException>(() => UpdateChannel.VerifyBuildRecord(release with { BuildRecordSha256 = null }, record));
        Assert.Throws<InvalidDataException>(() => UpdateChannel.VerifyBuildRecord(release, null));
        // One trailing space changes the record's hash, so it is refused.
        Assert.Throws<InvalidDataException>(() => UpdateChannel.VerifyBuildRecord(release, [.. record, (byte)' ']));
        // A record whose version differs from the release's is refused even though its hash
        // matches.
        Assert.Throws<InvalidDataException>(() => UpdateChannel.VerifyBuildRecord(release with { Version = "1.063" }, record));
    }

    /// <summary>
    /// Reports on the caller's thread, unlike Progress&lt;T&gt;, which posts to a captured context.
    /// So the list is complete once DownloadAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
