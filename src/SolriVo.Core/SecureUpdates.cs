using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace SolriVo;

internal sealed record DesktopRelease(string Version, string Url, long Size, string Sha256, string SourceCommit, string BuildUrl, string? BuildRecordSha256 = null, string? SigningKeySpkiSha256 = null);
