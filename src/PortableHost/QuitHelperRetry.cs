/*
 * Tracks whether a quit with a new helper is under way; BeginRestart returns false meanwhile.
 */
namespace SolriVo;

sealed class QuitHelperRetry {
  bool quittingWithNewHelper;

  internal bool BeginRestart() => !quittingWithNewHelper;
  internal void NewHelperQuitting() => quittingWithNewHelper = true;
  internal void QuitAttemptEnded() => quittingWithNewHelper = false;
}
