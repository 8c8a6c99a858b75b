/*
 * Manages per-run runtime folders under AppDataRoot/engine/runtime. Prepare creates the root,
 * deletes "run-" folders no longer in use, requires at least 256 MB free and then creates a new
 * lease. A folder survives while its lock file is held, while its owner record is missing or
 * malformed, or while the recorded owner or a child started since then is still running. It also
 * turns known unpacking errors in the helper's stderr into a user message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SolriVo;

internal static class EngineRuntime {
  /// <summary>
  /// 256 MiB, that is 268,435,456 bytes.
  /// </summary>
  internal const long MinimumFreeBytes = 256L * 1024 * 1024;
  internal const string LockFile = "host.lock";
  internal const string OwnerFile = "owner.txt";
  private const string Prefix = "run-";

  internal static string DirectoryFor(HostOptions options) =>
    Path.Combine(options.AppDataRoot, "engine", "runtime");

  // An entry is in use while something holds its lease; a crash releases that
  // with the process, so the next start collects the directory. A held lease
  // nobody recognises is kept: deleting a runtime folder out from under a live
  // engine is unrecoverable, where leaving it behind is not dangerous.
  internal static int RemoveUnused(string root) {
    // Returns the number of folders deleted, or 0 when the root does not exist.
    if (!Directory.Exists(root)) {
      return 0;
    }
    // The process snapshot is taken at most once per call, and only when some folder has a valid
    // owner record.
    List<(int ProcessId, int ParentId, string Executable)>? live = null;
    var removed = 0;
    // The listing is materialized before any folder is deleted.
    foreach (var folder in Directory.EnumerateDirectories(root, Prefix + "*").ToList()) {
      try {
        // Links and junctions are skipped so that the recursive delete never follows them out of
        // the root.
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) {
          continue;
        }
        if (HeldByHost(folder)) {
          continue;
        }
        var owner = ReadOwner(folder);
        if (owner is null) {
          continue;
        }
        var (pid, startTicks) = owner.Value;
        live ??= EngineOrphans.Snapshot().ToList();
        // Matching start time guards against a reused process ID; a live process whose parent is
        // the owner and that started at or after it also keeps the folder.
        if (Running(pid, startTicks) || live.Any(entry => entry.ParentId == pid && StartedSince(entry.ProcessId, startTicks))) {
          continue;
        }
        Directory.Delete(folder, true);
        removed++;
      } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception) {
      }
    }
    return removed;
  }

  private static bool HeldByHost(string folder) {
    var lockPath = Path.Combine(folder, LockFile);
    if (!File.Exists(lockPath)) {
      return false;
    }
    try {
      // An exclusive open succeeds only when no one holds the lock; a sharing violation or denied
      // access counts as held.
      using var probe = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
      return false;
    } catch (IOException) {
      return true;
    } catch (UnauthorizedAccessException) {
      return true;
    }
  }

  private static (int ProcessId, long StartTicks)? ReadOwner(string folder) {
    var path = Path.Combine(folder, OwnerFile);
    if (!File.Exists(path)) {
      return null;
    }
    // "pid<LF>ticks" is ASCII decimal; anything else is no owner record at all.
    var owner = File.ReadAllText(path, Encoding.ASCII).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    return owner.Length == 2
      && int.TryParse(owner[0], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
      && pid > 0
      && long.TryParse(owner[1], NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
      && ticks > 0
        ? (pid, ticks) : null;
  }

  /// <summary>
  /// UTC ticks, compared against the ticks stored in the owner record.
  /// </summary>
  private static long StartTicks(Process process) => process.StartTime.ToUniversalTime().Ticks;

  private static bool Running(int pid, long startTicks) {
    try {
      using var process = Process.GetProcessById(pid);
      return !process.HasExited && StartTicks(process) == startTicks;
    } catch (ArgumentException) {
      return false;
    } catch (InvalidOperationException) {
      return false;
    } catch (Win32Exception) {
      // Without permission to inspect the process, it is assumed to be running, so the folder is
      // kept.
      return true;
    }
  }

  private static bool StartedSince(int pid, long startTicks) {
    try {
      using var process = Process.GetProcessById(pid);
      // Uses at or after rather than equality, so a process started later than the owner also
      // counts.
      return !process.HasExited && StartTicks(process) >= startTicks;
    } catch (ArgumentException) {
      return false;
    } catch (InvalidOperationException) {
      return false;
    } catch (Win32Exception) {
      return true;
    }
  }

  internal static void RequireFreeSpace(string root, long available) {
    if (available >= MinimumFreeBytes) {
      return;
    }
    var drive = Path.GetPathRoot(Path.GetFullPath(root))?.TrimEnd('\\') ?? root;
    // Integer division in MB: 150,000,000 bytes available is reported as 143 MB.
    throw new InvalidOperationException(
      $"SolriVo cannot start its helper: drive {drive} has only {available / (1024 * 1024)} MB free and needs at least {MinimumFreeBytes / (1024 * 1024)} MB. Free up disk space, then choose Retry.");
  }

  internal static long AvailableBytes(string root) =>
    new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace;

  internal static RuntimeLease Prepare(HostOptions options) => Prepare(DirectoryFor(options));

  internal static RuntimeLease Prepare(string root) {
    Directory.CreateDirectory(root);
    // Cleanup runs before the free-space check, so space freed by removed folders counts.
    RemoveUnused(root);
    RequireFreeSpace(root, AvailableBytes(root));
    return RuntimeLease.Create(root);
  }

  internal static string? ExplainStartFailure(string stderrTail) {
    // Matches any of three unpacker phrases case-insensitively; null lets the caller fall back to
    // other messages.
    if (!stderrTail.Contains("Failed to extract", StringComparison.OrdinalIgnoreCase)
      && !stderrTail.Contains("decompression resulted", StringComparison.OrdinalIgnoreCase)
      && !stderrTail.Contains("Could not create temporary directory", StringComparison.OrdinalIgnoreCase)) {
      return null;
    }
    return "SolriVo could not unpack its helper, usually because the disk is full. Free up disk space, then choose Retry.";
  }
}
