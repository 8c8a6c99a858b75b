/*
 * Reads and writes a customer-usage envelope of state, reason and data, with strict validation.
 * Read buffers the value and checks that the envelope has exactly its three fields and no repeated
 * names anywhere. A data object with a different contract version is cut short as a
 * version_mismatch state. Otherwise data is deserialized in snake_case with unknown members
 * rejected, and Validate and Window then enforce cross-field rules. Listed exception types become
 * an unavailable/invalid_response state. Timestamps and percentages stay strings in the DTOs and
 * are checked by pattern.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SolriVo;

#pragma warning disable CA1515

/// <summary>
/// When built without the converter, the envelope reads as unavailable with reason not_loaded and
/// no data.
/// </summary>
[JsonConverter(typeof(CustomerUsageStateConverter))]
internal sealed class CustomerUsageStateDto
{
    public CustomerUsageDataDto? Data { get; set; }
    public string State { get; set; } = "unavailable";
    public string? Reason { get; set; } = "not_loaded";
}

internal sealed class CustomerUsageStateConverter : JsonConverter<CustomerUsageStateDto>
{
    /// <summary>
    /// Used for the data object in both directions; Disallow turns any JSON member without a
    /// matching property into a JsonException, and nesting inside data is capped at 12 levels.
    /// </summary>
    private static readonly JsonSerializerOptions DataOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12
    };
    /// <summary>
    /// Reasons valid inside data for statuses, windows and history; CacheReasons adds the
    /// envelope-level reasons accepted by Read.
    /// </summary>
    private static readonly string[] Reasons =
    {
        "no_plan", "period_expired", "zero_denominator", "grant_unknown",
        "legacy_mapping_unknown", "snapshot_missing", "snapshot_inconsistent",
        "pending_usage", "account_restricted"
    };
    private static readonly string[] CacheReasons =
    [
        .. Reasons, "not_loaded", "refresh_required", "workspace_mismatch", "out_of_order",
        "revision_conflict", "contract_missing", "version_mismatch", "invalid_response",
        "session_expired", "account_not_authorized", "service_unavailable"
    ];
    /// <summary>
    /// Makes Read run for a JSON null as well; ExactObject then fails, so the result is
    /// unavailable/invalid_response rather than a null object.
    /// </summary>
    public override bool HandleNull => true;

    /// <summary>
    /// Every check funnels through here, so a failed rule surfaces as a JsonException, which Read
    /// maps to invalid_response.
    /// </summary>
    private static void Need(bool condition)
    {
        if (!condition) throw new JsonException("Invalid customer usage.");
    }
    /// <summary>
    /// A null value never matches, even if the allowed list is empty.
    /// </summary>
    private static bool One(string? value, params string[] allowed) =>
        value is not null && allowed.Contains(value, StringComparer.Ordinal);
    /// <summary>
    /// Null passes; otherwise only the data-level reasons are accepted.
    /// </summary>
    private static bool Reason(string? value) =>
        value is null || Reasons.Contains(value, StringComparer.Ordinal);
    /// <summary>
    /// Accepts null or a value from 0 to 100 with exactly six decimals, and the second test limits
    /// 100 to 100.000000. Examples: 42.500000 passes, while 100.000001, 7.5 and 05.000000 all fail.
    /// </summary>
    private static bool Percent(string? value) =>
        value is null || (Regex.IsMatch(
            value, @"^(?:0|[1-9][0-9]?|100)\.[0-9]{6}$", RegexOptions.CultureInvariant) &&
            (!value.StartsWith("100.", StringComparison.Ordinal) || value == "100.000000"));
    /// <summary>
    /// Requires at most 32 characters, a Z suffix and a value that DateTimeOffset parses with the
    /// invariant culture; unlike Reason and Percent, null fails.
    /// </summary>
    private static bool Instant(string? value) =>
        value is not null && value.Length <= 32 &&
        value.EndsWith("Z", StringComparison.Ordinal) &&
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);
    /// <summary>
    /// Names must match the given set exactly: same count, no repeats and every expected name
    /// present, so one extra or missing field fails.
    /// </summary>
    private static void ExactObject(JsonElement json, params string[] fields)
    {
        Need(json.ValueKind == JsonValueKind.Object);
        var names = json.EnumerateObject().Select(static p => p.Name).ToArray();
        Need(names.Length == fields.Length &&
             names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
             fields.All(name => names.Contains(name, StringComparer.Ordinal)));
    }
    /// <summary>
    /// Recurses through objects and arrays and fails on a repeated property name at any depth;
    /// scalars pass unchanged.
    /// </summary>
    private static void NoDuplicates(JsonElement json)
    {
        if (json.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in json.EnumerateObject())
            {
                Need(names.Add(property.Name));
                NoDuplicates(property.Value);
            }
        }
        else if (json.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in json.EnumerateArray()) NoDuplicates(child);
        }
    }
    public override CustomerUsageStateDto Read(
        ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // Parsing into a document lets the root be inspected several times; disposing it releases
        // the pooled buffers.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        try
        {
            ExactObject(root, "state", "reason", "data");
            NoDuplicates(root);
            // GetString returns null for a JSON null and throws InvalidOperationException for a
            // number or other kind, which the catch maps to invalid_response.
            var state = root.GetProperty("state").GetString();
            var reason = root.GetProperty("reason").GetString();
            Need(One(state, "current", "stale", "unavailable", "version_mismatch"));
            // Unlike data-level reasons, the envelope reason may also be a cache or transport
            // reason such as refresh_required or session_expired.
            Need(reason is null || CacheReasons.Contains(reason, StringComparer.Ordinal));
            var data = root.GetProperty("data");
            CustomerUsageDataDto? value = null;
            // Null data is allowed here; the check after this block rejects it only for a current
            // state.
            if (data.ValueKind != JsonValueKind.Null)
            {
                // Only a string contract_version that differs triggers the early return. A missing
                // or non-string one falls through, and deserialization then rejects it as invalid.
                if (data.TryGetProperty("contract_version", out var contractVersion) &&
                    contractVersion.ValueKind == JsonValueKind.String &&
                    contractVersion.GetString() != "usage.customer.v1")
                {
                    // Returns before any other data check, with the envelope's own state and
                    // reason replaced and Data left null.
                    return new CustomerUsageStateDto
                    {
                        State = "version_mismatch",
                        Reason = "version_mismatch"
                    };
                }

                // The raw text is deserialized again with DataOptions, so the caller's options do
                // not affect data.
                value = JsonSerializer.Deserialize<CustomerUsageDataDto>(
                    data.GetRawText(), DataOptions);
                Need(value is not null);
                Validate(value!);
            }
            // A current state must carry data, while stale, unavailable and version_mismatch may
            // have null data.
            Need(state != "current" || value is not null);
            return new CustomerUsageStateDto { State = state!, Reason = reason, Data = value };
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException or NullReferenceException)
        {
            // Exceptions of any other type are not caught here and escape Read.
            return new CustomerUsageStateDto { State = "unavailable", Reason = "invalid_response" };
        }
    }
    /// <summary>
    /// Checks the data top-down: identity fields, how status and reason pair, timestamps, revision,
    /// the service and rates blocks, the included and weekly windows and how they agree, then
    /// history.
    /// </summary>
    private static void Validate(CustomerUsageDataDto d)
    {
        Need(d.ContractVersion == "usage.customer.v1" &&
             d.Workspace is { Length: > 0 and <= 200 });
        Need(One(d.Status, "current", "processing", "blocked", "unknown", "unavailable") &&
             Reason(d.Reason));
        // Current needs no reason, processing needs exactly pending_usage, and every other status
        // needs some reason.
        Need(d.Status == "current" ? d.Reason is null :
             d.Status == "processing" ? d.Reason == "pending_usage" : d.Reason is not null);
        Need((d.AsOf is null || Instant(d.AsOf)) &&
             (d.UpdatedAt is null || Instant(d.UpdatedAt)));
        // Revision must be a decimal string with no leading zero and at most 19 digits; 0 and 1234
        // pass, 01 fails.
        Need(d.Revision is null || Regex.IsMatch(
            d.Revision, "^(?:0|[1-9][0-9]{0,18})$", RegexOptions.CultureInvariant));
        Need(d.Service is not null && One(d.Service.Status, "available", "blocked", "unknown") &&
             Reason(d.Service.Reason));
        // The service reason is present exactly when its status is not available.
        Need((d.Service.Status == "available") == (d.Service.Reason is null));
        // Rates must always be reported unavailable with reason not_published; any other rates
        // value fails.
        Need(d.Rates is not null && d.Rates.Status == "unavailable" &&
             d.Rates.Reason == "not_published");
        var included = d.Included;
        Need(included is not null);
        // No span is given here, so the included window's period length is not fixed, while weekly
        // must span exactly seven days.
        Window(included);
        var weekly = included.Weekly;
        Need(weekly is not null);
        Window(weekly, TimeSpan.FromDays(7));
        // A current weekly window needs a current included window. A non-current weekly window
        // must have no period and either sit under a current included window or share its status
        // and reason.
        if (weekly.Status == "current")
        {
            Need(included.Status == "current");
        }
        else
        {
            Need(weekly.Period is null && (included.Status == "current" ||
                 (weekly.Status == included.Status && weekly.Reason == included.Reason)));
        }
        Need(included.LimitingWindow is null || One(included.LimitingWindow, "monthly", "weekly"));
        // LimitingWindow is set exactly when both windows are current; for example, included
        // current with weekly unknown requires it to be null.
        Need((included.LimitingWindow is null) == (included.Status != "current" || weekly.Status != "current"));
        Need(included.RetryAt is null || Instant(included.RetryAt));
        // RetryAt is present exactly when either remaining display is the literal 0%; displays
        // such as 0.0% or <0.1% do not count.
        Need((included.RetryAt is not null) ==
             (included.RemainingDisplay == "0%" || weekly.RemainingDisplay == "0%"));
        var history = d.History;
        // History reason is not tied to its status, and audited adjustments may be null or any
        // non-negative count.
        Need(history is not null && One(history.Status, "available", "unavailable") &&
             Reason(history.Reason) &&
             (history.AuditedAdjustments is not { } adjustments || adjustments >= 0));
        Need(history!.Activity is { Status: "unavailable", Reason: "not_provided" });
        // Up to 12 previous periods are accepted, and an empty list passes.
        Need(history.PreviousPeriods is not null && history.PreviousPeriods.Count <= 12);
        foreach (var period in history.PreviousPeriods!)
        {
            // Each entry needs Z instants and a current or unavailable status; its percentages may
            // be null whatever the status.
            Need(period is not null && Instant(period.StartsAt) && Instant(period.EndsAt) &&
                 One(period.Status, "current", "unavailable") &&
                 Percent(period.UsedPct) && Percent(period.ReservedPct) && Percent(period.ExpiredPct));
        }
    }
    /// <summary>
    /// Validates one usage window; when span is given, the period must last exactly that long.
    /// </summary>
    private static void Window(CustomerUsageWindowDto window, TimeSpan? span = null)
    {
        Need(One(window.Status, "current", "unknown", "unavailable") && Reason(window.Reason));
        Need(Percent(window.UsedPct) && Percent(window.ReservedPct) &&
             Percent(window.RemainingPct));
        if (window.Status == "current")
        {
            Need(window.Reason is null && window.UsedPct is not null &&
                 window.ReservedPct is not null && window.RemainingPct is not null &&
                 window.Period is not null);
            // Accepts <0.1% or a number from 0 to 100 with one to six optional decimals, such as
            // 12.5%, 100% or 0%.
            Need(window.RemainingDisplay is not null && Regex.IsMatch(
                window.RemainingDisplay,
                @"^(?:<0\.1|(?:0|[1-9][0-9]?|100)(?:\.[0-9]{1,6})?)%$",
                RegexOptions.CultureInvariant));
        }
        else
        {
            // A non-current window carries a reason and no figures, but it may still have a
            // period, which is checked below.
            Need(window.Reason is not null && window.UsedPct is null &&
                 window.ReservedPct is null && window.RemainingPct is null &&
                 window.RemainingDisplay is null);
        }
        if (window.Period is not null)
        {
            Need(Instant(window.Period.StartsAt) && Instant(window.Period.EndsAt) &&
                 Instant(window.Period.ResetAt));
            // ResetAt must equal EndsAt as text, and start before end is checked by ordinal string
            // comparison, not by parsed times.
            Need(window.Period.ResetAt == window.Period.EndsAt &&
                 string.CompareOrdinal(window.Period.StartsAt, window.Period.EndsAt) < 0);
            if (span is { } expected)
            {
                // The parsed difference must equal the span exactly; a Monday-midnight to
                // next-Monday-midnight week passes, and one second off fails.
                Need(DateTimeOffset.Parse(window.Period.EndsAt, CultureInfo.InvariantCulture) -
                     DateTimeOffset.Parse(window.Period.StartsAt, CultureInfo.InvariantCulture) == expected);
            }
        }
    }
    public override void Write(
        Utf8JsonWriter writer, CustomerUsageStateDto value, JsonSerializerOptions options)
    {
        // A null reason is written as JSON null and null Data as null, giving the three-field
        // shape Read expects.
        writer.WriteStartObject();
        writer.WriteString("state", value.State);
        writer.WriteString("reason", value.Reason);
        writer.WritePropertyName("data");
        JsonSerializer.Serialize(writer, value.Data, DataOptions);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Required members make a missing JSON field a deserialization error, while the nullable ones
/// still accept an explicit null.
/// </summary>
internal sealed class CustomerUsageDataDto
{
    public required string ContractVersion { get; set; }
    public required string Workspace { get; set; }
    public required string Status { get; set; }
    public required string? Reason { get; set; }
    public required string? AsOf { get; set; }
    public required string? UpdatedAt { get; set; }
    public required string? Revision { get; set; }
    public required CustomerUsageStatusDto Service { get; set; }
    public required CustomerUsageStatusDto Rates { get; set; }
    public required CustomerUsageIncludedDto Included { get; set; }
    public required CustomerUsageHistoryDto History { get; set; }
}

internal sealed class CustomerUsageStatusDto
{
    public required string Status { get; set; }
    public required string? Reason { get; set; }
}

internal sealed class CustomerUsagePeriodDto
{
    public required string StartsAt { get; set; }
    public required string EndsAt { get; set; }
    public required string ResetAt { get; set; }
}

/// <summary>
/// Shared shape for the included and weekly windows; Window validates both.
/// </summary>
internal class CustomerUsageWindowDto
{
    public required string Status { get; set; }
    public required string? Reason { get; set; }
    public required string? UsedPct { get; set; }
    public required string? ReservedPct { get; set; }
    public required string? RemainingPct { get; set; }
    public required string? RemainingDisplay { get; set; }
    public required CustomerUsagePeriodDto? Period { get; set; }
}

internal sealed class CustomerUsageWeeklyDto : CustomerUsageWindowDto;

/// <summary>
/// Adds the nested weekly window plus the limiting-window and retry fields that Validate ties to
/// both windows.
/// </summary>
internal sealed class CustomerUsageIncludedDto : CustomerUsageWindowDto
{
    public required CustomerUsageWeeklyDto Weekly { get; set; }
    public required string? LimitingWindow { get; set; }
    public required string? RetryAt { get; set; }
}

/// <summary>
/// Activity is accepted only as unavailable with reason not_provided.
/// </summary>
internal sealed class CustomerUsageHistoryDto
{
    public required string Status { get; set; }
    public required string? Reason { get; set; }
    public required long? AuditedAdjustments { get; set; }
    public required List<CustomerUsagePreviousPeriodDto> PreviousPeriods { get; set; }
    public required CustomerUsageStatusDto Activity { get; set; }
}

/// <summary>
/// Unlike window periods, the entries here carry no reset time and have no start-before-end check.
/// </summary>
internal sealed class CustomerUsagePreviousPeriodDto
{
    public required string StartsAt { get; set; }
    public required string EndsAt { get; set; }
    public required string Status { get; set; }
    public required string? UsedPct { get; set; }
    public required string? ReservedPct { get; set; }
    public required string? ExpiredPct { get; set; }
}

#pragma warning restore CA1515
