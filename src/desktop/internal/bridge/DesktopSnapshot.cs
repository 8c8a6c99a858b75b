/*
 * Turns the bridge's JSON state into a bounded snapshot for the desktop shell. Project first
 * deserializes through BridgePolicy.ReadSanitized, then rewrites every text field it touches.
 * Enumerated strings are forced into fixed vocabularies, free text is truncated, lists are
 * filtered and capped, and optional blocks that fail their checks are set to null. Budget amounts
 * are read again from the raw JSON as JsonElement values. The notification, wallet and redirect
 * helpers compare a fresh snapshot with state the caller keeps between calls: seen ids, the
 * previous wallet, or the last redirect id. From that they decide whether a single notice should
 * be shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SolriVo;

/// <summary>
/// Sanitized projection of the product bridge.
/// </summary>
internal sealed class DesktopSnapshot
{
    /// <summary>
    /// The first two patterns accept only ASCII letters, digits, dot, underscore, colon and hyphen,
    /// with length caps of 128 and 64. The third accepts a lowercase letter followed by up to 63
    /// lowercase letters, digits or underscores.
    /// </summary>
    private static readonly Regex SafeRequestIdPattern = new("^[A-Za-z0-9._:-]{1,128}$", RegexOptions.CultureInvariant);
    private static readonly Regex SafeModelSlugPattern = new("^[A-Za-z0-9._:-]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex SafeCodePattern = new("^[a-z][a-z0-9_]{0,63}$", RegexOptions.CultureInvariant);
    public AccountDto Account { get; set; } = new();
    public ConnectionDto Connection { get; set; } = new();
    public StateValue Configuration { get; set; } = new();
    public SettingsDto Settings { get; set; } = new();
    public ManagementDto Management { get; set; } = new();
    public BudgetDto Budget { get; set; } = new();
    public CustomerUsageStateDto CustomerUsage { get; set; } = new();
    public CatalogDto Catalog { get; set; } = new();
    public List<ClientDto> Clients { get; set; } = new();
    /// <summary>
    /// "not_tested" is also the fallback that OneOf picks in Project, so a missing or unknown value
    /// ends up as this default.
    /// </summary>
    public string VerifiedInference { get; set; } = "not_tested";
    public bool RestartRequired { get; set; }
    public ProbeDto? Probe { get; set; }
    public ModelRedirectDto? ModelRedirect { get; set; }
    public HealthDto? Health { get; set; }
    public PlanDto? Plan { get; set; }
    public WalletDto? Wallet { get; set; }
    public NotificationsDto? Notifications { get; set; }
    public bool HelperStopped { get; set; }
    /// <summary>
    /// With Condition Never, Operation and PublicError are always written out when serializing,
    /// even when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public OperationDto? Operation { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public ErrorDto? PublicError { get; set; }


    internal static DesktopSnapshot Project(JsonElement json)
    {
        // Every rule below changes this deserialized object in place or replaces its members, so
        // the order of steps only matters where a later step reads an earlier result.
        var snapshot = BridgePolicy.ReadSanitized<DesktopSnapshot>(json);
        // HelperStopped is reset whatever the JSON says, so the bridge cannot set it through this
        // path.
        snapshot.HelperStopped = false;
        // OneOf falls back to the last allowed value. For example, "on" stays "on", while null or
        // "ON" becomes "error", because the comparison is ordinal and case-sensitive.
        snapshot.Connection.State = OneOf(snapshot.Connection.State, "off", "starting", "on", "error");
        snapshot.Configuration.State = OneOf(snapshot.Configuration.State, "restored", "applied", "conflict", "unknown");
        snapshot.Connection.CheckedAt = Limit(snapshot.Connection.CheckedAt, 64);
        // Only the five known check keys survive, and each value is cut to 40 characters. A null
        // value becomes "".
        snapshot.Connection.Checks = (snapshot.Connection.Checks ?? new())
            .Where(pair => pair.Key is "configuration" or "session" or "catalog" or "testRequest" or "restart")
            .ToDictionary(pair => pair.Key, pair => LimitRequired(pair.Value, 40));
        // Clients are rebuilt as new objects, so any extra data on the deserialized instances is
        // dropped. The Take(3) cap applies after filtering, so unknown ids do not use up slots.
        snapshot.Clients = (snapshot.Clients ?? new())
            .Where(client => client is not null && client.Id is "codex" or "claude" or "antigravity")
            .Take(3)
            .Select(client => new ClientDto
            {
                Id = client.Id,
                Name = LimitRequired(client.Name, 80),
                Installed = client.Installed,
                Configured = client.Configured,
                Supported = client.Supported,
                NeedsRestart = client.NeedsRestart,
                Running = client.Running,
                DefaultsState = OneOf(client.DefaultsState, "default", "solrivo", "inconsistent", "unavailable", "unsupported"),
                DefaultsAvailable = client.DefaultsAvailable,
                DefaultsRestartRequired = client.DefaultsRestartRequired
            })
            .ToList();
        // A plan whose name is null, or empty after trimming, is dropped as a whole. A non-empty
        // name means Plan was non-null, which makes the null-forgiving read of PaymentNeeded hold.
        var planName = Limit(snapshot.Plan?.Name?.Trim(), 40);
        snapshot.Plan = string.IsNullOrEmpty(planName) ? null : new PlanDto
        {
            Name = planName,
            PaymentNeeded = snapshot.Plan!.PaymentNeeded
        };
        snapshot.Notifications = NotificationsDto.Sanitize(snapshot.Notifications);
        // A wallet is kept only when Source is one of the three known values. PauseReason survives
        // only for a paused wallet with a known reason. For example, Source "wallet" with
        // PauseReason "spend_limit" gives a null PauseReason.
        snapshot.Wallet = snapshot.Wallet is { Source: "included" or "wallet" or "paused" } wallet ? new WalletDto
        {
            Source = wallet.Source,
            Balance = Limit(wallet.Balance?.Trim(), 24),
            Fallback = wallet.Fallback,
            PauseReason = wallet.Source == "paused" && wallet.PauseReason is "wallet_empty" or "wallet_off" or "spend_limit" ? wallet.PauseReason : null
        } : null;
        snapshot.VerifiedInference = OneOf(snapshot.VerifiedInference, "verified", "not_tested");
        if (snapshot.Probe is ProbeDto probe)
        {
            // Probe attempts are changed in place rather than copied, unlike clients.
            probe.Status = OneOf(probe.Status, "checking", "passed", "failed", "cancelled");
            probe.TestedModel = Limit(probe.TestedModel, 160);
            probe.AttemptCount = Math.Clamp(probe.AttemptCount, 0, 100);
            probe.CandidateCount = Math.Clamp(probe.CandidateCount, 0, 100);
            probe.CheckedAt = Limit(probe.CheckedAt, 64);
            // Take(100) runs before the null filter, so null entries count toward the cap of 100.
            probe.Attempts = (probe.Attempts ?? new())
                .Take(100)
                .Where(item => item is not null)
                .Select(item =>
                {
                    item.Model = LimitRequired(item.Model, 160);
                    // The Result fallback is "incomplete", while ProbeAttemptDto defaults to
                    // "unavailable".
                    item.Result = OneOf(item.Result, "passed", "quota", "rate_limit", "auth", "connectivity", "timeout", "cancelled", "unsupported", "unavailable", "incomplete");
                    // Status codes outside 100 to 599 become null instead of being clamped.
                    item.HttpStatus = item.HttpStatus is >= 100 and <= 599 ? item.HttpStatus : null;
                    item.ResetAt = Limit(item.ResetAt, 64);
                    // A request id that fails the pattern is dropped entirely, not truncated.
                    item.RequestId = item.RequestId is null || !SafeRequestIdPattern.IsMatch(item.RequestId) ? null : Limit(item.RequestId, 128);
                    return item;
                })
                .ToList();
        }
        snapshot.Budget.Status = OneOf(snapshot.Budget.Status, "fresh", "blocked", "unlimited", "stale", "unavailable");
        snapshot.Catalog.State = OneOf(snapshot.Catalog.State, "fresh", "stale", "empty", "unavailable");
        snapshot.Account.SessionStatus = OneOf(snapshot.Account.SessionStatus, "signed_out", "checking", "valid", "expired", "unverified");
        snapshot.Account.Email = Limit(snapshot.Account.Email, 254);
        snapshot.Account.FullName = Limit(snapshot.Account.FullName, 160);
        snapshot.Budget.FetchedAt = Limit(snapshot.Budget.FetchedAt, 64);
        snapshot.Budget.RetryAt = Limit(snapshot.Budget.RetryAt, 64);
        snapshot.Budget.CostStatus = OneOf(snapshot.Budget.CostStatus, "complete", "partial", "unknown", "estimated", "reported", "unavailable");
        // These three budget fields are rebuilt from the raw element and overwrite whatever
        // deserialization produced. This happens only when "budget" is a JSON object; otherwise
        // the deserialized values stay.
        if (json.TryGetProperty("budget", out var budget) && budget.ValueKind is JsonValueKind.Object)
        {
            snapshot.Budget.EffectiveRemainingUsd = OptionalNumber(budget, "effectiveRemainingUsd");
            snapshot.Budget.Key = OptionalScope(budget, "key");
            snapshot.Budget.Workspace = OptionalScope(budget, "workspace");
        }
        if (snapshot.Budget.Usage is UsageDto usage)
        {
            usage.Status = OneOf(usage.Status, "fresh", "stale", "pending", "unavailable");
            usage.LastSyncedAt = Limit(usage.LastSyncedAt, 64);
            usage.PeriodStart = Limit(usage.PeriodStart, 64);
            usage.PeriodEnd = Limit(usage.PeriodEnd, 64);
        }
        snapshot.Catalog.UpdatedAt = Limit(snapshot.Catalog.UpdatedAt, 64);
        snapshot.Management.Status = OneOf(snapshot.Management.Status, "reachable", "unavailable", "unknown");
        snapshot.Management.CheckedAt = Limit(snapshot.Management.CheckedAt, 64);
        // Each model goes through ModelDto.Project, which builds a new instance with its own caps.
        snapshot.Catalog.Models = (snapshot.Catalog.Models ?? new())
            .Where(model => model is not null)
            .Select(ModelDto.Project)
            .ToList();
        if (snapshot.Operation is OperationDto operation)
        {
            operation.Id = LimitRequired(operation.Id, 128);
            operation.Type = LimitRequired(operation.Type, 80);
            operation.Status = OneOf(operation.Status, "running", "succeeded", "failed", "cancelled");
        }
        if (snapshot.PublicError is ErrorDto error)
        {
            error.Code = LimitRequired(error.Code, 80);
            error.Message = LimitRequired(error.Message, 500);
            error.RequestId = Limit(error.RequestId, 128);
        }
        if (snapshot.ModelRedirect is ModelRedirectDto redirect)
        {
            // If either slug is missing or fails the 64-character pattern, the whole redirect is
            // removed, not just that field.
            if (!SafeModelSlugPattern.IsMatch(redirect.Requested ?? "") || !SafeModelSlugPattern.IsMatch(redirect.Executed ?? ""))
            {
                snapshot.ModelRedirect = null;
            }
            else
            {
                // A negative id becomes 0, so BalloonText never compares against a negative id
                // coming from this path.
                redirect.Id = Math.Max(redirect.Id, 0);
                redirect.Reason = OneOf(redirect.Reason, "upstream_unavailable", "rate_limited", "timeout", "capacity", "other");
                redirect.Status = redirect.Status is >= 100 and <= 599 ? redirect.Status : null;
                redirect.Message = LimitRequired(redirect.Message, 200);
                redirect.At = LimitRequired(redirect.At, 64);
                redirect.ExpiresAt = LimitRequired(redirect.ExpiresAt, 64);
            }
        }
        if (snapshot.Health is HealthDto health)
        {
            // Health is kept only for state "failed" with a cause matching the code pattern. Any
            // other state, such as "ok", clears it. The Action fallback is "retry".
            if (health.State != "failed" || !SafeCodePattern.IsMatch(health.Cause ?? ""))
            {
                snapshot.Health = null;
            }
            else
            {
                health.Message = LimitRequired(health.Message, 300);
                health.Action = OneOf(health.Action, "sign_in", "retry");
                health.CheckedAt = Limit(health.CheckedAt, 64);
            }
        }
        return snapshot;
    }

    /// <summary>
    /// Returns the value when it exactly matches an allowed entry, and otherwise the last entry.
    /// Every caller therefore lists its fallback last.
    /// </summary>
    private static string OneOf(string? value, params string[] allowed)
        => value != null && allowed.Contains(value, StringComparer.Ordinal) ? value : allowed[^1];

    /// <summary>
    /// Keeps null as null and cuts longer strings to their first max UTF-16 code units. For
    /// example, a 70-character timestamp with max 64 keeps its first 64 characters.
    /// </summary>
    private static string? Limit(string? value, int max)
        => value is null || value.Length <= max ? value : value[..max];

    /// <summary>
    /// Same as Limit, but null becomes "", for fields declared non-nullable.
    /// </summary>
    private static string LimitRequired(string? value, int max)
        => Limit(value, max) ?? "";

    /// <summary>
    /// A missing key, a JSON null, or any non-object value all give null. An object gives a scope
    /// whose three amounts each go through OptionalNumber.
    /// </summary>
    private static BudgetScopeDto? OptionalScope(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return new BudgetScopeDto
        {
            SpentUsd = OptionalNumber(value, "spentUsd"),
            LimitUsd = OptionalNumber(value, "limitUsd"),
            RemainingUsd = OptionalNumber(value, "remainingUsd")
        };
    }

    /// <summary>
    /// Returns null for a missing key or for a value that is neither a number nor null. It returns
    /// a cloned JSON null for an explicit null, which keeps it distinct from an absent key. A
    /// number is parsed as decimal and serialized again. A number outside decimal range fails
    /// TryGetDecimal and gives null.
    /// </summary>
    private static JsonElement? OptionalNumber(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Null)
        {
            return value.Clone();
        }
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var amount)
            ? JsonSerializer.SerializeToElement(amount)
            : null;
    }
}

internal sealed class AccountDto
{
    public bool SignedIn { get; set; }
    public string? Email { get; set; }
    public string? FullName { get; set; }
    public string SessionStatus { get; set; } = "signed_out";
}

internal class StateValue
{
    public string State { get; set; } = "unknown";
}

internal sealed class ConnectionDto : StateValue
{
    public string? CheckedAt { get; set; }
    public Dictionary<string, string> Checks { get; set; } = new();
}

internal sealed class NotificationsDto
{
    internal const bool Enabled = false;
    private static readonly Regex IdPattern = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Trims first and then truncates, so null gives "" and a padded 130-character title becomes at
    /// most 120 characters.
    /// </summary>
    internal static string Text(string? text, int max)
    {
        var t = (text ?? "").Trim();
        return t.Length > max ? t[..max] : t;
    }

    public int Unread { get; set; }
    public bool Capped { get; set; }
    public List<NotificationItemDto> Items { get; set; } = new();

    /// <summary>
    /// Builds a new object: Unread is clamped to 0 through 9999. Items are filtered by id pattern
    /// and severity before Take(20), so rejected items do not count toward the cap.
    /// </summary>
    internal static NotificationsDto? Sanitize(NotificationsDto? value)
    {
        if (value is null)
        {
            return null;
        }

        return new NotificationsDto
        {
            Unread = Math.Clamp(value.Unread, 0, 9999),
            Capped = value.Capped,
            Items = (value.Items ?? new())
                .Where(item => item is not null && IdPattern.IsMatch(item.Id ?? "") && item.Severity is "info" or "warning" or "critical")
                .Take(20)
                .Select(item => new NotificationItemDto
                {
                    Id = item.Id,
                    Severity = item.Severity,
                    Title = Text(item.Title, 120),
                    Body = Text(item.Body, 300),
                    CreatedAt = Text(item.CreatedAt, 40),
                    Read = item.Read
                })
                .ToList()
        };
    }

    /// <summary>A critical notification shows as one toast, only once ever and only when enabled.</summary>
    internal static (string Title, string Body)? Toast(HashSet<string>? seen, DesktopSnapshot current, out HashSet<string> nowSeen, bool enabled = false)
    {
        // nowSeen is the union of the current ids and the earlier seen set. The caller is expected
        // to pass it back as seen on the next call.
        nowSeen = new HashSet<string>(
            current.Notifications?.Items.Select(item => item.Id) ?? Array.Empty<string>(),
            StringComparer.Ordinal);
        if (seen is not null)
        {
            nowSeen.UnionWith(seen);
        }
        // When seen is null (the first call), nothing is shown and nowSeen only seeds the set. Ids
        // already present at that point never toast later.
        if (!enabled || seen is null || current.Notifications is null || !current.Settings.Notifications)
        {
            return null;
        }
        // Only the first unread critical item with an unseen id is returned. Others in the same
        // snapshot are added to nowSeen and will not toast later.
        var critical = current.Notifications.Items.FirstOrDefault(item =>
            item.Severity == "critical" && !item.Read && !seen.Contains(item.Id));
        return critical is { Title: var title, Body: var body } ? (title, body) : null;
    }
}

internal sealed class NotificationItemDto
{
    public string Id { get; set; } = "";
    public string Severity { get; set; } = "info";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public bool Read { get; set; }
}

internal sealed class WalletDto
{
    internal const bool Enabled = false;
    public string Source { get; set; } = "included";
    public string? Balance { get; set; }
    public bool? Fallback { get; set; }
    public string? PauseReason { get; set; }

    /// <summary>Remembers a wallet state that belongs to the current account; dropped otherwise.</summary>
    internal static WalletDto? Remember(DesktopSnapshot current, string? previousAccount)
        => current.Account.SignedIn && current.Account.Email == previousAccount ? current.Wallet : null;

    /// <summary>The one notice for a funding transition.</summary>
    internal static (string Title, string Body)? Toast(WalletDto? previous, DesktopSnapshot current, bool enabled = false)
    {
        // Without a previous wallet there is nothing to compare, so no toast is shown.
        var wallet = current.Wallet;
        if (!enabled || wallet is null || previous is null || !current.Settings.Notifications)
        {
            return null;
        }
        // Moving into the "wallet_empty" pause takes priority. Staying in it returns nothing on
        // later calls.
        var emptied = wallet.Source == "paused" && wallet.PauseReason == "wallet_empty";
        var wasEmpty = previous.Source == "paused" && previous.PauseReason == "wallet_empty";
        if (emptied && !wasEmpty)
        {
            return ("Wallet empty", "Requests are paused. Add funds or upgrade your plan to continue.");
        }
        // From "included" to "wallet" the message adds the balance when it is non-empty. For
        // example, a balance of "$4.20" gives "Requests now use your wallet ($4.20 left)."
        if (previous.Source == "included" && wallet.Source == "wallet")
        {
            return ("Included usage used up", "Requests now use your wallet" + (wallet.Balance is { Length: > 0 } balance ? " (" + balance + " left)." : "."));
        }
        // From "included" to a pause other than "wallet_empty" gives the used-up message.
        // Transitions not listed above, such as "wallet" to "included", give null.
        return previous.Source == "included" && wallet.Source == "paused"
            ? ("Included usage used up", "Requests are paused. Add funds or upgrade your plan to continue.")
            : null;
    }
}

internal sealed class PlanDto
{
    public string Name { get; set; } = "";
    public bool PaymentNeeded { get; set; }
}

internal sealed class ClientDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool? Installed { get; set; }
    public bool Configured { get; set; }
    public bool Supported { get; set; }
    public bool? NeedsRestart { get; set; }
    public bool? Running { get; set; }
    public string? DefaultsState { get; set; }
    public bool? DefaultsAvailable { get; set; }
    public bool? DefaultsRestartRequired { get; set; }
}

internal sealed class SettingsDto
{
    public string Theme { get; set; } = "system";
    public bool Tray { get; set; } = true;
    public bool Notifications { get; set; } = true;
    public bool SkipQuitWarning { get; set; }
    public bool ConnectAutomatically { get; set; } = true;
    public bool ShowChatGPTAccount { get; set; } = true;
    public bool Paused { get; set; }
    public bool StartWithWindows { get; set; }
    public bool StartupAvailable { get; set; }
    public bool EarlyChannel { get; set; }
}

internal sealed class ManagementDto
{
    public string Status { get; set; } = "unknown";
    public string? CheckedAt { get; set; }
}

internal sealed class BudgetDto
{
    public string Status { get; set; } = "unavailable";
    public JsonElement? EffectiveRemainingUsd { get; set; }
    public BudgetScopeDto? Key { get; set; }
    public BudgetScopeDto? Workspace { get; set; }
    public string? FetchedAt { get; set; }
    public string? RetryAt { get; set; }
    public string? CostStatus { get; set; }
    public UsageDto? Usage { get; set; }
}

internal sealed class UsageDto
{
    public string Status { get; set; } = "unavailable";
    public long? Requests { get; set; }
    public long? Failures { get; set; }
    public long? InputTokens { get; set; }
    public long? OutputTokens { get; set; }
    public long? TotalTokens { get; set; }
    public string? LastSyncedAt { get; set; }
    public string? PeriodStart { get; set; }
    public string? PeriodEnd { get; set; }
}

internal sealed class BudgetScopeDto
{
    public JsonElement? SpentUsd { get; set; }
    public JsonElement? LimitUsd { get; set; }
    public JsonElement? RemainingUsd { get; set; }
}

internal sealed class CatalogDto
{
    public string State { get; set; } = "unavailable";
    public string? UpdatedAt { get; set; }
    public bool Truncated { get; set; }
    public List<ModelDto> Models { get; set; } = new();
}

internal sealed class ProbeDto
{
    public string Status { get; set; } = "checking";
    public string? TestedModel { get; set; }
    public int AttemptCount { get; set; }
    public int CandidateCount { get; set; }
    public string? CheckedAt { get; set; }
    public List<ProbeAttemptDto> Attempts { get; set; } = new();
}

internal sealed class ProbeAttemptDto
{
    public string Model { get; set; } = "";
    public string Result { get; set; } = "unavailable";
    public int? HttpStatus { get; set; }
    public string? ResetAt { get; set; }
    public string? RequestId { get; set; }
}

internal sealed class ModelDto
{
    public string Slug { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public List<string> Capabilities { get; set; } = new();
    public string? Description { get; set; }
    public List<string> ReasoningEfforts { get; set; } = new();
    public bool Visible { get; set; }

    /// <summary>
    /// Builds a new model. Description is cut to 500 characters and null stays null. Take runs
    /// before the null filter in both lists, so nulls count toward the caps of 40 and 20.
    /// </summary>
    internal static ModelDto Project(ModelDto source) => new()
    {
        Slug = LimitText(source.Slug, 128),
        DisplayName = LimitText(source.DisplayName, 160),
        Description = source.Description is null ? null : source.Description[..Math.Min(500, source.Description.Length)],
        Visible = source.Visible,
        Capabilities = (source.Capabilities ?? new()).Take(40).Where(x => x is not null).Select(x => LimitText(x, 80)).ToList(),
        ReasoningEfforts = (source.ReasoningEfforts ?? new()).Take(20).Where(x => x is not null).Select(x => LimitText(x, 40)).ToList()
    };

    /// <summary>
    /// Unlike DesktopSnapshot.Limit, this returns "" for null.
    /// </summary>
    private static string LimitText(string? value, int maximum)
        => value is null ? "" : value[..Math.Min(maximum, value.Length)];
}

internal sealed class OperationDto
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
}

internal sealed class ErrorDto
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public string? RequestId { get; set; }
}

internal sealed class HealthDto
{
    public string State { get; set; } = "";
    public string Cause { get; set; } = "";
    public string Message { get; set; } = "";
    public string Action { get; set; } = "retry";
    public string? CheckedAt { get; set; }
}

internal sealed class ModelRedirectDto
{
    public int Id { get; set; }
    public string Requested { get; set; } = "";
    public string Executed { get; set; } = "";
    public string Reason { get; set; } = "other";
    public int? Status { get; set; }
    public bool Notify { get; set; }
    public string Message { get; set; } = "";
    public string At { get; set; } = "";
    public string ExpiresAt { get; set; } = "";

    /// First notification balloon for a redirect id, at most once per app session.
    internal static string? BalloonText(DesktopSnapshot snapshot, ref int lastShownId)
    {
        // lastShownId is updated before the settings and Notify checks. A redirect that was
        // suppressed because notifications were off will not appear after they are turned on.
        var redirect = snapshot.ModelRedirect;
        if (redirect is null || redirect.Id == lastShownId)
        {
            return null;
        }
        lastShownId = redirect.Id;
        // An empty message gives null even for a new id, and that id is still recorded as shown.
        return snapshot.Settings.Notifications && redirect.Notify && redirect.Message.Length > 0 ? redirect.Message : null;
    }
}
