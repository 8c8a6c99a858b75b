/*
 * Checks each message from a web page before the desktop app acts on it. Parse checks the sender's
 * origin, the message size and the exact request shape (version, requestId, operation, payload),
 * then passes the payload to ValidatePayload, which applies a field list and value rules for each
 * operation. Any failure throws BridgeRejectedException with a short code and a message for the
 * user. ReadSanitized later turns an accepted payload into a typed object.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolriVo;

internal static class BridgePolicy
{
    /// <summary>
    /// Measured in UTF-8 bytes, not characters: 40,000 two-byte characters make 80,000 bytes and
    /// are rejected.
    /// </summary>
    internal const int MaxMessageBytes = 65536;
    internal const int MaxHelperMessageBytes = 1048576;
    /// <summary>
    /// The same pattern also validates the reviewToken of solrivo.fix.
    /// </summary>
    private static readonly Regex RequestIdPattern = new("^[A-Za-z0-9._:-]{1,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Narrower than request IDs: at most 64 characters, with no dots or colons.
    /// </summary>
    private static readonly Regex NotificationIdPattern = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Snapshot" is rejected. Operations missing from
    /// ValidatePayload's switch get an empty field list and must send an empty payload object.
    /// </summary>
    private static readonly HashSet<string> Operations = new(StringComparer.Ordinal)
    {
        "platform.open", "snapshot", "auth.begin", "auth.cancel", "auth.logout", "solrivo.start", "solrivo.stop",
        "solrivo.check", "solrivo.check.cancel", "solrivo.fix.preview", "solrivo.fix", "clients.refresh",
        "client.defaults.inspect", "client.defaults.restore", "client.defaults.restart", "client.defaults.save", "health.check", "helper.restart",
        "catalog.refresh", "budget.refresh", "notifications.read", "notifications.read_all",
        "catalog.preferences.save", "settings.save", "diagnostics.export", "app.quit", "chatgpt.open", "chatgpt.restart", "app.install",
        "update.status", "update.check", "update.download", "update.install"
    };

    internal static bool IsAllowedOrigin(string? source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps
            && uri.Host == "app.solrivo.local"
            && uri.IsDefaultPort
            && uri.UserInfo.Length == 0
            && uri.Query.Length == 0
            && uri.Fragment.Length == 0
            && uri.AbsolutePath == "/index.html";
    }

    internal static BridgeRequest Parse(string source, string json)
    {
        // The origin is checked before any size check or parsing, so a page from another origin
        // never gets its JSON parsed.
        if (!IsAllowedOrigin(source)) throw new BridgeRejectedException("origin_rejected", "This page cannot control the desktop app.");
        var size = Encoding.UTF8.GetByteCount(json);
        // Two bytes is the smallest possible object, "{}". Anything shorter, including an empty
        // string, is rejected.
        if (size < 2 || size > MaxMessageBytes) throw new BridgeRejectedException("message_size", "The desktop request was too large.");
        // Malformed JSON or nesting deeper than 12 levels throws JsonException here, not
        // BridgeRejectedException.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 12 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new BridgeRejectedException("invalid_request", "The desktop request is invalid.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            // JsonDocument keeps duplicate keys, so a failed Add means a repeated key. Rejecting
            // it means each later GetProperty can only see one value.
            if (!names.Add(property.Name) || property.Name is not ("version" or "requestId" or "operation" or "payload"))
                throw new BridgeRejectedException("invalid_request", "The desktop request contains unsupported fields.");
        }
        // The loop has already limited names to these four, each appearing once, so this fails
        // only when a field is missing.
        if (!names.SetEquals(["version", "requestId", "operation", "payload"])) throw new BridgeRejectedException("invalid_request", "The desktop request is incomplete.");
        var version = root.GetProperty("version");
        if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var number) || number != 1)
            throw new BridgeRejectedException("unsupported_version", "This desktop request version is not supported.");
        if (root.GetProperty("requestId").ValueKind != JsonValueKind.String || root.GetProperty("operation").ValueKind != JsonValueKind.String)
            throw new BridgeRejectedException("invalid_request", "The desktop request is invalid.");
        var requestId = root.GetProperty("requestId").GetString() ?? "";
        var operation = root.GetProperty("operation").GetString() ?? "";
        // The request ID is checked before the operation, so a request with both wrong reports the
        // ID error.
        if (!RequestIdPattern.IsMatch(requestId)) throw new BridgeRejectedException("invalid_request", "The desktop request ID is invalid.");
        if (!Operations.Contains(operation)) throw new BridgeRejectedException("unsupported_operation", "This desktop action is not supported.");
        var payload = root.GetProperty("payload");
        if (payload.ValueKind != JsonValueKind.Object) throw new BridgeRejectedException("invalid_request", "The desktop action data is invalid.");
        ValidatePayload(operation, payload);
        // Clone is required because the using declaration disposes the document when the method
        // returns, and an uncloned payload would point into freed memory.
        return new BridgeRequest(requestId, operation, payload.Clone());
    }

    private static void ValidatePayload(string operation, JsonElement payload)
    {
        // These are the only payload keys each operation accepts. Most keys are optional here, and
        // the checks below make some of them required.
        var allowed = operation switch
        {
            "catalog.preferences.save" => new[] { "hiddenModels" },
            "settings.save" => new[] { "showChatGPTAccount", "theme", "tray", "notifications", "skipQuitWarning", "connectAutomatically", "startWithWindows", "earlyChannel" },
            "solrivo.fix" => new[] { "confirmed", "reviewToken" },
            "auth.logout" or "solrivo.stop" or "chatgpt.restart" => new[] { "confirmed" },
            "client.defaults.inspect" => new[] { "clientId" },
            "client.defaults.restore" or "client.defaults.restart" or "client.defaults.save" => new[] { "clientId", "confirmed" },
            "app.quit" => new[] { "confirmed", "skipWarning" },
            "platform.open" => new[] { "page", "id" },
            "notifications.read" => new[] { "id" },
            _ => Array.Empty<string>()
        };
        foreach (var property in payload.EnumerateObject())
        {
            // Counting matches by rescanning the whole payload catches repeated keys before the
            // allowed-key check. The cost grows with the square of the key count, but the message
            // size cap keeps it small.
            if (payload.EnumerateObject().Count(candidate => candidate.Name == property.Name) > 1) throw new BridgeRejectedException("invalid_request", "This desktop action contains duplicate settings.");
            if (!allowed.Contains(property.Name, StringComparer.Ordinal)) throw new BridgeRejectedException("invalid_request", "This desktop action contains unsupported settings.");
        }
        // hiddenModels is optional. When present it must be an array of at most 100 distinct
        // strings, each 1 to 128 characters. Because || stops at the first true test, the Distinct
        // step runs only after every item is known to be a string, so GetString cannot fail there.
        if (operation == "catalog.preferences.save" && payload.TryGetProperty("hiddenModels", out var hidden) &&
            (hidden.ValueKind != JsonValueKind.Array || hidden.GetArrayLength() > 100 ||
             hidden.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String || item.GetString()!.Length < 1 || item.GetString()!.Length > 128) ||
             hidden.EnumerateArray().Select(item => item.GetString()!).Distinct(StringComparer.Ordinal).Count() != hidden.GetArrayLength()))
            throw new BridgeRejectedException("invalid_request", "The model selection is invalid.");
        // Every key here was already limited to the allowed list, so this loop only type-checks
        // values. Any subset of the settings may be sent.
        if (operation == "settings.save")
        {
            foreach (var property in payload.EnumerateObject())
            {
                var valid = property.Name switch
                {
                    "showChatGPTAccount" or "tray" or "notifications" or "skipQuitWarning" or "connectAutomatically" or "startWithWindows" or "earlyChannel" => property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                    "theme" => property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() is "light" or "dark" or "system",
                    _ => false
                };
                if (!valid) throw new BridgeRejectedException("invalid_request", "The desktop settings are invalid.");
            }
        }
        // A fix request must carry a reviewToken in the request ID format. Its confirmed flag is
        // checked further down.
        if (operation == "solrivo.fix" && (
            !payload.TryGetProperty("reviewToken", out var token) || token.ValueKind != JsonValueKind.String ||
            !RequestIdPattern.IsMatch(token.GetString() ?? ""))) throw new BridgeRejectedException("invalid_request", "Review the repair before applying it.");
        // Covers all four client.defaults operations, including inspect, so clientId is required
        // and must be exactly "codex".
        if (operation.StartsWith("client.defaults.", StringComparison.Ordinal) &&
            (!payload.TryGetProperty("clientId", out var client) || client.ValueKind != JsonValueKind.String || client.GetString() != "codex"))
            throw new BridgeRejectedException("invalid_request", "Only Codex defaults are supported.");
        // Inspect is read-only and needs no confirmation. These three must carry confirmed set to
        // JSON true.
        if ((operation is "client.defaults.restore" or "client.defaults.restart" or "client.defaults.save") &&
            (!payload.TryGetProperty("confirmed", out var confirmedDefaults) || confirmedDefaults.ValueKind != JsonValueKind.True))
            throw new BridgeRejectedException("confirmation_required", "Confirm restore of client default settings.");
        // Only the JSON literal true counts: "true" as a string, 1, or a missing field are all
        // rejected.
        if ((operation is "auth.logout" or "solrivo.stop" or "chatgpt.restart" or "app.quit" or "solrivo.fix") && (!payload.TryGetProperty("confirmed", out var confirmed) || confirmed.ValueKind != JsonValueKind.True))
            throw new BridgeRejectedException("confirmation_required", "Confirm this action in SolriVo before continuing.");
        // page is optional. This check runs before the id check below, so a page read there is
        // already known to be one of these strings.
        if (operation == "platform.open" && payload.TryGetProperty("page", out var page) &&
            (page.ValueKind != JsonValueKind.String || page.GetString() is not ("plans" or "add-funds" or "notifications")))
            throw new BridgeRejectedException("invalid_request", "This SolriVo page cannot be opened.");
        if (operation == "notifications.read" || operation == "platform.open")
        {
            if (payload.TryGetProperty("id", out var notification))
            {
                // For platform.open an id is allowed only with page "notifications". For example
                // {"page":"plans","id":"a1"} is rejected, while {"page":"notifications","id":"a1"}
                // passes.
                if (notification.ValueKind != JsonValueKind.String || (!NotificationIdPattern.IsMatch(notification.GetString() ?? "") ||
                    operation == "platform.open" && (!payload.TryGetProperty("page", out var openPage) || openPage.GetString() != "notifications")))
                    throw new BridgeRejectedException("invalid_request", "The notification is invalid.");
            }
        }
        // The id check above runs only when an id is present, so this line is what makes id
        // required for notifications.read.
        if (operation == "notifications.read" && !payload.TryGetProperty("id", out _)) throw new BridgeRejectedException("invalid_request", "The notification is invalid.");
        // skipWarning is optional but must be a boolean when sent.
        if (operation == "app.quit" && payload.TryGetProperty("skipWarning", out var skip) && skip.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new BridgeRejectedException("invalid_request", "The quit preference is invalid.");
    }

    /// <summary>
    /// Deserializes with the shared PublicJson options. A JSON null result or a JsonException
    /// yields a fresh default instance instead of an error.
    /// </summary>
    internal static T ReadSanitized<T>(JsonElement value) where T : class, new()
    {
        try { var result = JsonSerializer.Deserialize<T>(value.GetRawText(), PublicJson.Options); return result ?? new(); }
        catch (JsonException) { return new(); }
    }
}

internal sealed record BridgeRequest(string RequestId, string Operation, JsonElement Payload);
/// <summary>
/// Code is the short reason sent back to the page, such as "origin_rejected" or
/// "confirmation_required". The message is the text for the user.
/// </summary>
internal sealed class BridgeRejectedException(string code, string message) : Exception(message) { internal string Code { get; } = code; }
