/*
 * Finds and downloads desktop releases from a signed feed. CheckAsync fetches the stable envelope,
 * and with early set the early one too. It verifies each signature against keys pinned by the
 * SHA-256 of their public key, picks the newer version, checks any build record the release names,
 * and caches the result. DownloadAsync accepts only that cached release with the same early flag.
 * It streams the file into a new folder under a size cap and hash check, and deletes that folder
 * on any failure. The feed URL and trusted keys come from environment variables.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace SolriVo;

/// <summary>
/// The two optional fields add a build-record hash and a pin that names the signing key.
/// </summary>
internal sealed record DesktopRelease(string Version, string Url, long Size, string Sha256, string SourceCommit, string BuildUrl, string? BuildRecordSha256 = null, string? SigningKeySpkiSha256 = null);

/// <summary>Checks the signed release feed and downloads a verified release.</summary>
internal sealed class UpdateChannel : IDisposable
{
    /// <summary>
    /// Feed and build-record bodies are each capped at 64 KiB; GetAsync enforces the cap while
    /// reading.
    /// </summary>
    private const int MaxEnvelopeBytes = 64 * 1024;
    private const int MaxBuildRecordBytes = 64 * 1024;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string? feed = Environment.GetEnvironmentVariable("SOLRIVO_UPDATE_FEED");
    /// <summary>
    /// checkedRelease and checkedEarly tie DownloadAsync to the most recent successful CheckAsync.
    /// </summary>
    private DesktopRelease? checkedRelease;
    private bool checkedEarly;

    /// <summary>
    /// Read from the environment on every access: comma separated, trimmed and lower-cased. An
    /// unset variable gives an empty set, which leaves Configured false.
    /// </summary>
    internal static IReadOnlySet<string> TrustedKeys => (Environment.GetEnvironmentVariable("SOLRIVO_UPDATE_KEYS") ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(key => key.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);

    internal bool Configured => !string.IsNullOrWhiteSpace(feed) && TrustedKeys.Count > 0;
    internal string? SelectedChannel { get; private set; }
    internal byte[]? SignedEnvelope { get; private set; }
    internal byte[]? BuildRecord { get; private set; }

    /// <summary>
    /// Only digits with an optional decimal point are accepted. A sign, spaces or a second point
    /// throw FormatException.
    /// </summary>
    internal static decimal ParseVersion(string version) =>
        decimal.Parse(version, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture);

    internal static DesktopRelease VerifyEnvelope(byte[] envelope, IReadOnlySet<string> keys)
    {
        using var document = JsonDocument.Parse(envelope);
        byte[] release = Field(document.RootElement, "release"), key = Field(document.RootElement, "key"), signature = Field(document.RootElement, "signature");
        // The pin is the lower-case hex SHA-256 of the SubjectPublicKeyInfo bytes, the same form
        // TrustedKeys holds.
        string pin = Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant();
        if (!keys.Contains(pin)) throw new CryptographicException("The update signing key is not trusted.");
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(key, out _);
        // Only a 256-bit key is accepted. The signature covers the raw release bytes and is
        // checked before they are parsed.
        if (ecdsa.KeySize != 256 || !ecdsa.VerifyData(release, signature, HashAlgorithmName.SHA256)) throw new CryptographicException("The update signature is invalid.");
        var value = JsonSerializer.Deserialize<DesktopRelease>(release, PublicJson.Options) ?? throw new InvalidDataException("The signed release is empty.");
        // If the release names a key pin, that pin must be the key that signed it.
        if (value.SigningKeySpkiSha256 is not null && !string.Equals(value.SigningKeySpkiSha256, pin, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The signed release names another signing key.");
        if (string.IsNullOrWhiteSpace(value.Version) || value.Size <= 0 || !IsSha256(value.Sha256) ||
            !Uri.TryCreate(value.Url, UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            throw new InvalidDataException("The signed release is malformed.");
        // Called only for its exception, which rejects a version that is not numeric.
        ParseVersion(value.Version);
        // Installed files are compared with upper-case hex hashes.
        return value with { Sha256 = value.Sha256.ToUpperInvariant() };
    }

    internal static void VerifyBuildRecord(DesktopRelease release, byte[]? buildRecord)
    {
        // A release without a build-record hash must come without a record. One with a hash must
        // come with a matching record of at most 64 KiB.
        if (release.BuildRecordSha256 is null)
        {
            if (buildRecord is not null) throw new InvalidDataException("The release names no build record, but one was supplied.");
            return;
        }
        if (buildRecord is null || buildRecord.Length > MaxBuildRecordBytes) throw new InvalidDataException("The release build record is missing or too large.");
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(buildRecord)), release.BuildRecordSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The build record does not match the signed release.");
        using var document = JsonDocument.Parse(buildRecord);
        string? Text(string name) => document.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
        // Version and sourceCommit must match exactly; the hash is compared ignoring case.
        if (Text("version") != release.Version || !string.Equals(Text("sha256"), release.Sha256, StringComparison.OrdinalIgnoreCase) || Text("sourceCommit") != release.SourceCommit)
            throw new InvalidDataException("The build record disagrees with the signed release.");
    }

    internal async Task<DesktopRelease> CheckAsync(CancellationToken token, bool early)
    {
        if (!Configured) throw new InvalidOperationException("Updates are not configured for this build.");
        // Cleared before fetching, so a failed check leaves nothing from an earlier one for
        // DownloadAsync to accept.
        checkedRelease = null;
        SelectedChannel = null;
        SignedEnvelope = null;
        BuildRecord = null;
        var keys = TrustedKeys;
        // File names are appended directly to the feed value, so it must end with a separator.
        byte[] envelope = await GetAsync(feed + "stable.json", MaxEnvelopeBytes, token);
        var release = VerifyEnvelope(envelope, keys);
        string channel = "stable";
        if (early)
        {
            byte[] earlyEnvelope = await GetAsync(feed + "early.json", MaxEnvelopeBytes, token);
            var earlyRelease = VerifyEnvelope(earlyEnvelope, keys);
            // Early wins only when its version is strictly greater. For example, early 2.1 over
            // stable 2.0 selects early, while equal versions keep stable.
            if (ParseVersion(earlyRelease.Version) > ParseVersion(release.Version)) (release, envelope, channel) = (earlyRelease, earlyEnvelope, "early");
        }
        // The record is fetched only when the release names its hash.
        byte[]? record = release.BuildRecordSha256 is null ? null : await GetAsync(release.BuildUrl, MaxBuildRecordBytes, token);
        VerifyBuildRecord(release, record);
        (checkedRelease, checkedEarly, SelectedChannel, SignedEnvelope, BuildRecord) = (release, early, channel, envelope, record);
        return release;
    }

    internal async Task<string> DownloadAsync(DesktopRelease release, string root, IProgress<int> progress, CancellationToken token, bool early)
    {
        // Records compare by value, so the release must carry the same fields as the last check,
        // including the upper-cased hash, and use the same early flag.
        if (release != checkedRelease || early != checkedEarly) throw new InvalidOperationException("Check for updates again before downloading.");
        // Each download gets a new random folder. CreateNew then fails instead of overwriting an
        // existing file.
        string folder = Path.Combine(root, Guid.NewGuid().ToString("N")), path = Path.Combine(folder, "SolriVo.exe");
        Directory.CreateDirectory(folder);
        try
        {
            using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            int reported = 0;
            progress.Report(0);
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    total += read;
                    // The download stops as soon as more bytes arrive than the signed size.
                    if (total > release.Size) throw new InvalidDataException("The update is larger than its signed size.");
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                    hash.AppendData(buffer, 0, read);
                    // Example: 250,000 of 1,000,000 bytes gives 25. Progress is reported only when
                    // the percentage changes.
                    int percent = (int)(total * 100 / release.Size);
                    if (percent != reported) progress.Report(reported = percent);
                }
            }
            // A download that is too short, or whose hash differs, fails here after the file is
            // closed.
            if (total != release.Size || !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded update does not match its signed release.");
            return path;
        }
        catch
        {
            // The partial file and its folder are removed, and the original exception is rethrown.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            throw;
        }
    }

    public void Dispose() => http.Dispose();

    private async Task<byte[]> GetAsync(string url, int limit, CancellationToken token)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(chunk, token)) > 0)
        {
            // The cap is checked before writing, so the buffer never exceeds the limit.
            if (buffer.Length + read > limit) throw new InvalidDataException("The update feed answer is too large.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Each field must be a JSON string. Text that is not valid base64 makes
    /// Convert.FromBase64String throw FormatException.
    /// </summary>
    private static byte[] Field(JsonElement envelope, string name) =>
        envelope.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? Convert.FromBase64String(value.GetString()!)
            : throw new InvalidDataException("The update envelope is incomplete.");

    /// <summary>
    /// Exactly 64 hex digits, in either case.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
}
