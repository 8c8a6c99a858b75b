/*
 * Builds the per-user install folder, executable, marker file and Start menu shortcut paths, and
 * provides two path checks: equality that ignores case and trailing separators, and a walk that
 * rejects links on a path.
 */
using System.IO;

namespace SolriVo;

static class InstallPaths {
  internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SolriVo");
  internal static string Executable => Path.Combine(DirectoryPath, "SolriVo.exe");
  internal static string Marker => Path.Combine(DirectoryPath, "install.json");
  internal static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SolriVo.lnk");
  /// <summary>
  /// Both paths are made absolute first, so a relative and an absolute spelling of one folder
  /// compare equal.
  /// </summary>
  internal static bool Same(string first, string second) { return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)), StringComparison.OrdinalIgnoreCase); }
  internal static void RefuseLinks(string path) {
    // The walk goes from the full path up to the root. Parts that don't exist yet are skipped, so
    // only existing ancestors are tested for a reparse point.
    for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current)) {
      if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Installation paths must not contain links or junctions.");
    }
  }
}
