/*
 * Maps an absolute https URI on one fixed host and default port to an embedded resource named
 * "SolriVo.ui." plus its single path segment, returning the bytes with a MIME type chosen by
 * extension; any other URI shape, extension or missing resource yields false.
 */
using System.Diagnostics.CodeAnalysis;

namespace SolriVo;

internal sealed record EmbeddedAsset(byte[] Bytes, string Mime);

/// <summary>Serves the renderer from the assembly's embedded src/ui files, only at its own origin.</summary>
internal sealed class EmbeddedUi
{
    private static readonly Dictionary<string, string> Types = new(StringComparer.Ordinal)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8"
    };

    internal bool TryGet(string uri, [MaybeNullWhen(false)] out EmbeddedAsset asset)
    {
        asset = null;
        // Any query, fragment, user info or non-default port makes the request fail rather than
        // being ignored.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? address)
            || address.Scheme != Uri.UriSchemeHttps
            || address.Host != "app.solrivo.local"
            || !address.IsDefaultPort
            || address.UserInfo.Length != 0
            || address.Query.Length != 0
            || address.Fragment.Length != 0)
            return false;
        string name = address.AbsolutePath.TrimStart('/');
        // A slash left after trimming means a nested path, which is refused; the extension lookup
        // is ordinal, so "index.HTML" fails.
        if (name.Contains('/') || !Types.TryGetValue(Path.GetExtension(name), out string? mime)) return false;
        using Stream? stream = typeof(EmbeddedUi).Assembly.GetManifestResourceStream("SolriVo.ui." + name);
        if (stream is null) return false;
        using MemoryStream bytes = new();
        // The content is copied out so the asset stays usable after the resource stream is
        // disposed.
        stream.CopyTo(bytes);
        asset = new EmbeddedAsset(bytes.ToArray(), mime);
        return true;
    }
}
