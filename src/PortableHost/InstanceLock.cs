/*
 * Treats one or more named system mutexes as a single lock. TryAcquire takes them in list order
 * within one shared timeout. If any wait fails, it gives back every mutex already taken, so the
 * lock is either fully held or not held. Release frees them in reverse order.
 */
using System.Diagnostics;

namespace SolriVo;

sealed class InstanceLock : IDisposable {
  internal const string Name = @"Local\SolriVoDesktop";
  internal const string LegacyName = @"Local\PelvoNixDesktopChatGPT";
  readonly Mutex[] mutexes;
  readonly bool[] held;

  internal InstanceLock(IReadOnlyList<string> names) {
    if (names.Count == 0) throw new ArgumentException("At least one lock name is required.", nameof(names));
    mutexes = names.Select(name => new Mutex(false, name)).ToArray();
    held = new bool[mutexes.Length];
  }

  internal bool Held => held.All(value => value);

  internal bool TryAcquire(TimeSpan timeout) {
    var watch = Stopwatch.StartNew();
    for (var index = 0; index < mutexes.Length; index++) {
      if (held[index]) continue;
      var remaining = timeout - watch.Elapsed;
      bool acquired;
      // A zero timeout makes WaitOne a poll. An abandoned mutex still hands ownership to this
      // thread, so it counts as acquired.
      try { acquired = mutexes[index].WaitOne(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero); }
      catch (AbandonedMutexException) { acquired = true; }
      if (!acquired) { Release(); return false; }
      held[index] = true;
    }
    return true;
  }

  /// <summary>
  /// A mutex belongs to the thread that took it, so Release and Dispose must run on the thread that
  /// called TryAcquire.
  /// </summary>
  internal void Release() {
    for (var index = mutexes.Length - 1; index >= 0; index--) {
      if (!held[index]) continue;
      mutexes[index].ReleaseMutex();
      held[index] = false;
    }
  }

  public void Dispose() {
    Release();
    foreach (var mutex in mutexes) mutex.Dispose();
  }
}
