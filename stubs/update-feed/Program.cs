// Stand-in for SolriVo's release server (the signed update feed). It signs each given artifact
// with a fresh ECDSA P-256 key, writes its build record and signed envelope, and serves them on
// 127.0.0.1 until its standard input closes; the artifact itself is read from its file at each request. It prints the two settings the app reads.
// Usage: SolriVoUpdateFeed [--port N] [--commit SHA] CHANNEL VERSION ARTIFACT [CHANNEL VERSION ARTIFACT ...]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

var arguments = args.ToList();
int port = Option("--port") is { } portText ? int.Parse(portText) : FreePort();
string commit = Option("--commit") ?? "local";
if (arguments.Count == 0 || arguments.Count % 3 != 0 || arguments.Where((_, index) => index % 3 == 0).Any(channel => channel is not ("stable" or "early")))
{
    Console.Error.WriteLine("usage: SolriVoUpdateFeed [--port N] [--commit SHA] (stable|early) VERSION ARTIFACT ...");
    return 2;
}

string feed = $"http://127.0.0.1:{port}/";
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
byte[] spki = key.ExportSubjectPublicKeyInfo();
string pin = Convert.ToHexStringLower(SHA256.HashData(spki));
var files = new Dictionary<string, Func<byte[]>>(StringComparer.Ordinal);
for (int index = 0; index < arguments.Count; index += 3)
{
    string channel = arguments[index], version = arguments[index + 1];
    byte[] artifact = File.ReadAllBytes(arguments[index + 2]);
    string sha256 = Convert.ToHexStringLower(SHA256.HashData(artifact));
    byte[] record = JsonSerializer.SerializeToUtf8Bytes(new { version, sha256, sourceCommit = commit });
    byte[] release = JsonSerializer.SerializeToUtf8Bytes(new
    {
        version,
        url = feed + channel + "/SolriVo.exe",
        size = artifact.LongLength,
        sha256,
        sourceCommit = commit,
        buildUrl = feed + channel + "/build-record.json",
        buildRecordSha256 = Convert.ToHexStringLower(SHA256.HashData(record)),
        signingKeySpkiSha256 = pin
    });
    byte[] signature = key.SignData(release, HashAlgorithmName.SHA256);
    byte[] envelope = JsonSerializer.SerializeToUtf8Bytes(new { release = Convert.ToBase64String(release), key = Convert.ToBase64String(spki), signature = Convert.ToBase64String(signature) });
    string path = arguments[index + 2];
    files[channel + ".json"] = () => envelope;
    files[channel + "/SolriVo.exe"] = () => File.ReadAllBytes(path);
    files[channel + "/build-record.json"] = () => record;
}

using var listener = new HttpListener();
listener.Prefixes.Add(feed);
listener.Start();
Console.WriteLine("SOLRIVO_UPDATE_FEED=" + feed);
Console.WriteLine("SOLRIVO_UPDATE_KEYS=" + pin);
_ = Task.Run(async () =>
{
    while (listener.IsListening)
    {
        HttpListenerContext context;
        try { context = await listener.GetContextAsync(); }
        catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
        using var response = context.Response;
        if (context.Request.HttpMethod == "GET" && files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var file))
        {
            byte[] body = file();
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
        else response.StatusCode = 404;
    }
});
while (Console.ReadLine() is not null) { }
return 0;

string? Option(string name)
{
    int index = arguments.IndexOf(name);
    if (index < 0) return null;
    string value = arguments[index + 1];
    arguments.RemoveRange(index, 2);
    return value;
}

static int FreePort()
{
    using var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    return ((IPEndPoint)probe.LocalEndpoint).Port;
}
