using System.Text.Json;

namespace SolriVo;

/// <summary>
/// The code and message are null for ProceedToExit and the code is null for RestoreFailed.
/// </summary>
internal readonly record struct QuitDecision(
    QuitDecisionAction Action,
    string? DiagnosticErrorCode,
    string? FailureMessage);

internal static class QuitPolicy
{
    // Pure decision function: maps a helper quit result to a decision.
    internal static QuitDecision EvaluateQuitResult(JsonElement result)
    {
        // Restoration must be the literal true and is checked first, so an accepted result that
        // was not restored still fails.
        if (!result.TryGetProperty("restored", out var restored) ||
            restored.ValueKind != JsonValueKind.True)
        {
            return new QuitDecision(
                QuitDecisionAction.RestoreFailed,
                null,
                "The helper did not confirm that configuration was restored.");
        }

        if (result.TryGetProperty("accepted", out var accepted) &&
            accepted.ValueKind == JsonValueKind.True)
        {
            return new QuitDecision(QuitDecisionAction.ProceedToExit, null, null);
        }

        // This code is used when the export object, its code or the code's value is absent.
        var reasonCode = "incomplete";
        if (result.TryGetProperty("diagnosticExport", out var diag) &&
            diag.TryGetProperty("code", out var codeProp))
        {
            if (codeProp.GetString() is { } codeString)
            {
                reasonCode = codeString;
            }
        }

        return new QuitDecision(
            QuitDecisionAction.RetryDiagnosticExport,
            reasonCode,
            "Diagnostic numeric export failed (" + reasonCode +
            "). Configuration was restored.");
    }

    // Applies the decision to the caller's quit flags and returns whether the
    // caller may proceed to exit. Any other decision resets all reentry-guard
    // state so a later quit request can drive the flow again from a clean slate.
    internal static bool ApplyDecision(
        QuitDecision decision,
        ref bool quitRequested,
        ref bool quitInProgress,
        ref bool finishQuitAfterReply,
        ref bool ownsQuit)
    {
        // Only this path leaves the quit flags set, and it asks the caller to exit once the reply
        // is sent.
        if (decision.Action == QuitDecisionAction.ProceedToExit)
        {
            finishQuitAfterReply = true;
            return true;
        }

        finishQuitAfterReply = false;
        quitRequested = false;
        quitInProgress = false;
        ownsQuit = false;
        return false;
    }
}
