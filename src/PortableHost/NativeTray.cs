/*
 * Runs a Windows Forms notification-area icon for a WPF window. Menu and icon clicks are queued
 * onto the window's dispatcher, where they either open the window or raise ActionRequested with an
 * action string. Update takes each new DesktopSnapshot and shows or enables menu items. When the
 * status text changes, it redraws the icon with a coloured dot. It also shows balloon tips for a
 * stop, new notifications, wallet changes and model redirects. Fields keep state from earlier
 * snapshots so that balloons fire only on changes, and Update, Show and Hide do nothing after
 * Dispose.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace SolriVo;

sealed class NativeTray : IDisposable {
  readonly NotifyIcon icon;
  readonly ContextMenuStrip menu = new();
  readonly ToolStripMenuItem start;
  readonly ToolStripMenuItem stop;
  readonly ToolStripMenuItem restartDefaults;
  readonly ToolStripMenuItem settings;
  readonly ToolStripMenuItem signOut;
  readonly ToolStripMenuItem quit;
  bool disposed;
  /// <summary>
  /// This is the last snapshot given to Update. RefreshMenu reads it when the menu opens.
  /// </summary>
  DesktopSnapshot? latest;
  /// <summary>
  /// Holds the last connection state that was "on" or "off". Other states, such as "starting",
  /// leave it unchanged.
  /// </summary>
  string? lastStableConnection;
  string? lastStatus;
  int lastRedirectId;
  WalletDto? lastWallet;
  string? lastWalletAccount;
  HashSet<string>? seenNotifications;
  /// <summary>
  /// Raised on the window's dispatcher thread with strings such as "solrivo.start", "auth.logout"
  /// or "app.quit".
  /// </summary>
  internal event Action<string>? ActionRequested;

  [DllImport("user32.dll")]
  static extern bool DestroyIcon(nint handle);

  internal NativeTray(Window owner, Action open) {
    // The icon is cloned because the stream-loaded original is disposed when the constructor ends.
    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SolriVo.App.ico") ?? throw new InvalidOperationException("SolriVo tray icon is missing.");
    using var original = new Icon(stream);
    icon = new NotifyIcon { Icon = (Icon)original.Clone(), Text = "SolriVo", Visible = false, ContextMenuStrip = menu };
    var header = new ToolStripMenuItem("Open SolriVo");
    start = new ToolStripMenuItem("Resume SolriVo") { Visible = false };
    stop = new ToolStripMenuItem("Pause SolriVo") { Visible = false };
    restartDefaults = new ToolStripMenuItem("Restart Codex with default settings") { Visible = false };
    settings = new ToolStripMenuItem("Settings");
    signOut = new ToolStripMenuItem("Sign out");
    quit = new ToolStripMenuItem("Exit");
    // BeginInvoke queues the call onto the WPF window's thread and returns without waiting for it.
    header.Click += (_, _) => owner.Dispatcher.BeginInvoke(open);
    start.Click += (_, _) => owner.Dispatcher.BeginInvoke(() => ActionRequested?.Invoke("solrivo.start"));
    stop.Click += (_, _) => owner.Dispatcher.BeginInvoke(() => ActionRequested?.Invoke("solrivo.stop"));
    restartDefaults.Click += (_, _) => owner.Dispatcher.BeginInvoke(() => ActionRequested?.Invoke("client.defaults.restart"));
    settings.Click += (_, _) => owner.Dispatcher.BeginInvoke(() => ActionRequested?.Invoke("navigate.settings"));
    signOut.Click += (_, _) => owner.Dispatcher.BeginInvoke(() => ActionRequested?.Invoke("auth.logout"));
    quit.Click += (_, _) => owner.Dispatcher.BeginInvoke(() => ActionRequested?.Invoke("app.quit"));
    menu.Items.Add(header);
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add(start);
    menu.Items.Add(stop);
    menu.Items.Add(restartDefaults);
    menu.Items.Add(settings);
    menu.Items.Add(signOut);
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add(quit);
    // Enabled states are recomputed on each opening, so they match the latest snapshot even
    // between updates.
    menu.Opening += (_, _) => RefreshMenu();
    icon.DoubleClick += (_, _) => owner.Dispatcher.BeginInvoke(open);
    icon.MouseClick += (_, eventArguments) => { if (eventArguments.Button == MouseButtons.Left) owner.Dispatcher.BeginInvoke(open); };
  }

  /// <summary>
  /// Returns whether the icon actually became visible. After Dispose it returns false.
  /// </summary>
  internal bool Show() { if (disposed) return false; icon.Visible = true; return icon.Visible; }
  internal void Hide() { if (!disposed) icon.Visible = false; }

  internal void Update(DesktopSnapshot snapshot) {
    if (disposed) return;
    latest = snapshot;
    // Only "on" and "off" are kept as stable states; any other value becomes null.
    var state = snapshot.Connection.State is "on" or "off" ? snapshot.Connection.State : null;
    var previousStableConnection = lastStableConnection;
    if (state is not null) lastStableConnection = state;
    // Routing counts as expected while connected or starting, while configuration is applied, or
    // while the client with that id reports itself configured. Exactly one of Resume and Pause is
    // shown.
    var expectedRouting = snapshot.Connection.State is "on" or "starting" || snapshot.Configuration.State == "applied" || snapshot.Clients.Any(client => client.Id == "codex" && client.Configured);
    start.Visible = !expectedRouting;
    stop.Visible = expectedRouting;
    restartDefaults.Visible = RestartDefaultsOffered(snapshot);
    var connected = snapshot.Connection.State == "on" && snapshot.Configuration.State == "applied" && snapshot.VerifiedInference == "verified" && snapshot.Catalog.State != "unavailable" && !snapshot.RestartRequired;
    // Checked in priority order: Paused, then signed out, then a running operation, then the full
    // connected test, and otherwise "Needs attention".
    var status = snapshot.Settings.Paused ? "Paused" : !snapshot.Account.SignedIn ? "Not signed in" : snapshot.Operation is not null ? "Checking connection" : connected ? "Connected" : "Needs attention";
    icon.Text = "SolriVo · " + status;
    // The icon is redrawn only when the status text changes. Repeated snapshots with the same
    // status keep the current icon.
    if (lastStatus != status) {
      using var badged = new Bitmap(32, 32);
      using (var graphics = Graphics.FromImage(badged)) {
        graphics.DrawIcon(icon.Icon!, new Rectangle(0, 0, 32, 32));
        // Green for Connected, gray for Paused or Not signed in, and orange for every other
        // status.
        using var brush = new SolidBrush(status == "Connected" ? Color.ForestGreen : status is "Paused" or "Not signed in" ? Color.Gray : Color.DarkOrange);
        // A 13-pixel dot at 19,19 fills the bottom-right corner of the 32×32 canvas (19 + 13 =
        // 32).
        graphics.FillEllipse(brush, 19, 19, 13, 13);
      }
      // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not own. The clone
      // gets its own copy, and DestroyIcon then frees the handle.
      var handle = badged.GetHicon();
      using var created = Icon.FromHandle(handle);
      var replacement = (Icon)created.Clone();
      _ = DestroyIcon(handle);
      // The old icon is disposed only after the replacement is assigned, so the tray never points
      // at a disposed icon.
      var previousIcon = icon.Icon;
      icon.Icon = replacement;
      previousIcon?.Dispose();
      lastStatus = status;
    }
    RefreshMenu();
    // Example: on, then starting, then off. "Starting" leaves lastStableConnection at "on", so the
    // move to "off" still shows the stop balloon. This is skipped when notifications are off or
    // the configuration is "restored".
    if (snapshot.Settings.Notifications && previousStableConnection is not null && previousStableConnection != state && state == "off" && snapshot.Configuration.State != "restored") {
      icon.BalloonTipTitle = status;
      icon.BalloonTipText = "SolriVo is stopped. Review the configuration status in SolriVo.";
      icon.BalloonTipIcon = ToolTipIcon.Info;
      if (icon.Visible) icon.ShowBalloonTip(3500);
    }
    // A different email or a sign-out clears the wallet and notification history, so the next
    // account's state is not compared with the previous account's.
    if (snapshot.Account.Email != lastWalletAccount || !snapshot.Account.SignedIn) { lastWallet = null; seenNotifications = null; }
    var notice = NotificationsDto.Toast(seenNotifications, snapshot, out var notifications);
    if (notice is not null && icon.Visible) { icon.BalloonTipTitle = notice.Value.Title; icon.BalloonTipText = notice.Value.Body; icon.BalloonTipIcon = ToolTipIcon.Error; icon.ShowBalloonTip(6000); }
    // The seen set is replaced only when signed in with notifications present. Otherwise the
    // earlier set is kept.
    seenNotifications = snapshot.Account.SignedIn && snapshot.Notifications is not null ? notifications : seenNotifications;
    notice = WalletDto.Toast(lastWallet, snapshot);
    if (notice is not null && icon.Visible) { icon.BalloonTipTitle = notice.Value.Title; icon.BalloonTipText = notice.Value.Body; icon.BalloonTipIcon = ToolTipIcon.Warning; icon.ShowBalloonTip(6000); }
    // Remember runs after Toast, so Toast compares the new snapshot with the previous wallet
    // before it is overwritten.
    lastWallet = WalletDto.Remember(snapshot, snapshot.Account.Email);
    lastWalletAccount = snapshot.Account.SignedIn ? snapshot.Account.Email : null;
    // lastRedirectId is passed by reference, which lets the call update it between snapshots.
    var redirectMessage = ModelRedirectDto.BalloonText(snapshot, ref lastRedirectId);
    if (redirectMessage is not null && icon.Visible) { icon.BalloonTipTitle = "Model switched"; icon.BalloonTipText = redirectMessage; icon.BalloonTipIcon = ToolTipIcon.Info; icon.ShowBalloonTip(6000); }
  }

  void RefreshMenu() {
    // Actions are blocked while an operation runs or the connection is starting. Settings and Exit
    // stay available.
    var busy = disposed || latest?.Operation is not null || latest?.Connection.State == "starting";
    start.Enabled = !busy;
    stop.Enabled = !busy;
    restartDefaults.Enabled = !busy;
    settings.Enabled = !disposed;
    signOut.Enabled = !disposed && latest?.Account.SignedIn == true && !busy;
    quit.Enabled = !disposed;
  }

  /// <summary>
  /// Offered only when the client with that id flags a restart with defaults as required; a null
  /// flag does not count.
  /// </summary>
  internal static bool RestartDefaultsOffered(DesktopSnapshot snapshot) { return snapshot.Clients.Any(client => client.Id == "codex" && client.DefaultsRestartRequired == true); }

  /// <summary>
  /// Calling Dispose again does nothing; the first call hides the icon before disposing the icon
  /// and menu.
  /// </summary>
  public void Dispose() { if (disposed) return; disposed = true; icon.Visible = false; icon.Dispose(); menu.Dispose(); }
}
