namespace SolriVo;

/// <summary>How a quit request proceeds.</summary>
internal enum QuitDecisionAction { ProceedToExit, RetryDiagnosticExport, RestoreFailed }
