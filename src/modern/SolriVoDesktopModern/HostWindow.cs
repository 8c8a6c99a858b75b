/*
 * Hosts a desktop window that embeds WebView2, serves the bundled interface from in-memory assets,
 * and relays JSON bridge messages between that page and a helper child process. Startup runs in a
 * fixed order: start the helper, wait briefly for its first state, lock down and wire the web
 * view, inject the bridge script, then navigate. Shared fields such as engine, current, the quit
 * flags and rendererReady with its pending queue tie the startup, quit, helper-recovery, tray,
 * update and smoke-test paths together. A quit always asks the helper to restore configuration and
 * waits for it to exit before the window may close.
 */
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.Json;
using System.ComponentModel;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace SolriVo;

/// <summary>
/// The Closing handler cancels every close until CompleteClose has set closing, so the window only
/// goes away through the quit and restore paths below.
/// </summary>
internal sealed class HostWindow : Window
{
    /// <summary>
    /// Shared with the rest of the app; ShowQuitWarning is rewritten here whenever a snapshot
    /// arrives or the user ticks the suppress box.
    /// </summary>
    private readonly HostOptions options;
    /// <summary>
    /// Cancelled once in CompleteClose; every helper request and polling delay takes this token so
    /// pending awaits end when the window shuts down.
    /// </summary>
    private readonly CancellationTokenSource closingToken;
    /// <summary>
    /// Serialized messages posted before the first successful navigation; capped at 256, flushed in
    /// order once rendererReady flips, and cleared when the renderer is recreated.
    /// </summary>
    private readonly Queue<string> pendingMessages;
    /// <summary>
    /// Null after a clean quit, while a replacement helper is being started, or after disposal
    /// during recovery, so most paths check it before use.
    /// </summary>
    private EngineProcess? engine;
    private NativeTray? tray;
    private ConnectionTriggers? connectionTriggers;
    private EmbeddedUi? ui;
    /// <summary>
    /// Last known helper snapshot; replaced by StateChanged events, quit polling and recovery, and
    /// mutated in place for the early-channel flag and the HelperStopped flag.
    /// </summary>
    private DesktopSnapshot current;
    /// <summary>
    /// Set only by CompleteClose; once true, Post and PostRaw stop sending and the Closing handler
    /// lets Close through.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Makes the Closing handler stop hiding the window to the tray; cleared again when a quit or
    /// update install fails.
    /// </summary>
    private bool quitRequested;
    /// <summary>
    /// 0 or 1, set by the NavigationStarting handler on the first allowed navigation so
    /// NavigateRenderer does not load the page again.
    /// </summary>
    private int navigated;
    /// <summary>
    /// Blocks a second quit, health checks and tray actions while a quit or update install is
    /// running.
    /// </summary>
    private bool quitInProgress;
    /// <summary>
    /// True while a tray-started helper action runs, so a quit request shows a wait panel instead
    /// of starting.
    /// </summary>
    private bool hostActionInProgress;
    /// <summary>
    /// 0 until the first successful navigation of the current web view; while 0, Post queues
    /// messages instead of sending them.
    /// </summary>
    private int rendererReady;
    /// <summary>
    /// Ensures the fixture smoke run starts at most once per process, even if the page navigates
    /// again.
    /// </summary>
    private int smokeStarted;
    private DateTime startTime;
    /// <summary>
    /// Not readonly because RecreateRendererAsync swaps in a fresh control after the browser
    /// process fails.
    /// </summary>
    private WebView2 webView = new();
    private readonly UpdateChannel updateChannel;
    /// <summary>
    /// Release found by the last check; kept for "current" and "ahead" results too, which is why
    /// the download path compares versions again.
    /// </summary>
    private DesktopRelease? availableRelease;
    /// <summary>
    /// Channel that was selected when availableRelease was fetched, so the download and the
    /// reported channel match the check even if the setting changes afterwards.
    /// </summary>
    private bool availableEarly;
    private string? availableChannel;
    /// <summary>
    /// Path of the downloaded update; its presence drives installAvailable and the install
    /// precondition.
    /// </summary>
    private string? downloadedUpdate;
    /// <summary>
    /// One of idle, checking, available, current, ahead, downloading, downloaded, installing,
    /// failed or unconfigured, sent verbatim to the renderer.
    /// </summary>
    private string updateStatus;
    private string? updateMessage;
    private DateTimeOffset? updateCheckedAt;
    private int updateProgress;

    /// <summary>
    /// Runs on every new document. It defines window.solrivoHost as a sealed, non-writable,
    /// non-configurable property whose postMessage cannot be replaced. Host messages that arrive
    /// before the page assigns onMessage are queued (at most 256, the rest are dropped) and
    /// replayed in order as soon as a function is assigned; assigning anything else clears the
    /// callback.
    /// </summary>
    private const string BridgeScript =
        "(()=>{" +
        "const queue=[];let callback=null;" +
        "const host={postMessage:(message)=>chrome.webview.postMessage(message),get onMessage(){return callback}," +
        "set onMessage(value){callback=typeof value==='function'?value:null;if(callback)while(queue.length)callback(queue.shift())}};" +
        "Object.defineProperty(host,'postMessage',{writable:false,configurable:false});Object.seal(host);" +
        "Object.defineProperty(window,'solrivoHost',{configurable:false,writable:false,value:host});" +
        "chrome.webview.addEventListener('message',event=>{" +
        "if(callback)callback(event.data);else if(queue.length<256)queue.push(event.data)" +
        "});})();";

    /// <summary>
    /// Gate that limits how often a quit may start a replacement helper after the previous one
    /// stopped.
    /// </summary>
    private readonly QuitHelperRetry quitHelperRetry = new();
    private const string HelperStoppedMessage =
        "The SolriVo helper is no longer running. SolriVo will start a new one, which restores the previous Codex configuration.";
    /// <summary>
    /// Re-entry guard shared by RecoverOwnedHelperAsync and WaitForHelperAndOpenAsync, so repeated
    /// button clicks start only one recovery.
    /// </summary>
    private bool recoveringHelper;
    /// <summary>
    /// Remembers that a tray restart failure panel replaced the window content, so a later
    /// successful retry puts the renderer back.
    /// </summary>
    private bool trayRestartStatusShown;

    /// <summary>
    /// Size is clamped to the work area. With a 1366×728 work area the window opens at 980×500 with
    /// minimum 760×460; with a 700-pixel-wide work area, MaxWidth, MinWidth and Width all become
    /// 700.
    /// </summary>
    internal HostWindow(HostOptions hostOptions)
    {
        options = hostOptions;
        Width = 980;
        Height = 500;
        // Math.Max keeps the maximum at least 1 even if the reported work area is zero.
        MaxWidth = Math.Max(1, SystemParameters.WorkArea.Width);
        MaxHeight = Math.Max(1, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(760, MaxWidth);
        MinHeight = Math.Min(460, MaxHeight);
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
        Title = "SolriVo  v" + HostOptions.ProductVersion;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.SingleBorderWindow;
        Background = Brushes.White;
        SetAppIcon();
        current = new DesktopSnapshot();
        closingToken = new CancellationTokenSource();
        pendingMessages = new Queue<string>();
        updateChannel = new UpdateChannel();
        updateStatus = "idle";
        // Placeholder until PrepareWebViewAsync puts the web view in, or InitializeAsync replaces
        // it with a startup error panel.
        Content = new TextBlock { Text = "Starting SolriVo…", Margin = new Thickness(24), FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
        // Fixture runs never create a tray icon, so minimizing and closing there cannot hide the
        // window.
        if (!options.Fixture) InitializeTray();
        // Async lambda on an event; InitializeAsync catches its own exceptions, so failures show
        // in the window instead of escaping the handler.
        Loaded += async (_, _) => await InitializeAsync();
        StateChanged += (_, _) =>
        {
            // Hides only when the tray icon reports it is shown; otherwise the window stays
            // minimized on the taskbar and can still be reached.
            if (WindowState == WindowState.Minimized && !options.Fixture && (tray?.Show() ?? false)) Hide();
        };
        Closing += (_, args) =>
        {
            // An ordinary close request, such as the title-bar button, never quits: it hides to
            // the tray, or minimizes in fixture mode.
            if (!quitRequested)
            {
                args.Cancel = true;
                if (!options.Fixture) { tray?.Show(); Hide(); }
                else WindowState = WindowState.Minimized;
            }
            else if (!closing)
            {
                // A quit is underway but CompleteClose has not run yet, so the window stays open
                // while the helper restores configuration.
                args.Cancel = true;
            }
        };
    }

    /// <summary>
    /// Throws from the constructor if the embedded icon resource is missing, so the window is never
    /// created without it.
    /// </summary>
    private void SetAppIcon()
    {
        using Stream stream = typeof(HostWindow).Assembly.GetManifestResourceStream("SolriVo.App.ico")
            ?? throw new InvalidOperationException("SolriVo application icon is missing.");
        // OnLoad reads the whole image before the using block disposes the stream.
        BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Freezing makes the bitmap immutable and usable from any thread.
        frame.Freeze();
        Icon = frame;
    }

    private void InitializeTray()
    {
        // Idempotent: later calls from snapshot handling only create the tray if it is missing.
        if (options.Fixture || tray is not null) return;
        tray = new NativeTray(this, ShowWindow);
        tray.ActionRequested += HandleTrayAction;
        tray.Show();
        // Seeds the tray menu with the default snapshot before any helper state exists.
        tray.Update(current);
    }

    /// <summary>
    /// Central sink for helper state: replaces current, syncs the quit-warning preference, makes
    /// sure the tray exists and is visible, and pushes the snapshot to the tray and the renderer.
    /// </summary>
    private void ApplySnapshotPreferences(DesktopSnapshot snapshot)
    {
        current = snapshot;
        options.ShowQuitWarning = !snapshot.Settings.SkipQuitWarning;
        if (!options.Fixture)
        {
            InitializeTray();
            tray?.Show();
        }
        tray?.Update(snapshot);
        // Ignored until the renderer is ready; the first NavigationCompleted sends current
        // instead.
        PublishState();
    }

    /// <summary>
    /// Runs once when the window loads. Any failure, including a missing WebView2 runtime, leaves
    /// an error panel in the window rather than a blank page.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            startTime = DateTime.UtcNow;
            engine = await StartEngineAsync();
            // CompleteClose may already have run while the helper was starting.
            if (closing) return;
            // Give the helper time to publish its verified initial state, but do not make the
            // whole app depend on that write. A busy or slow helper must not block WebView2.
            DateTime snapshotDeadline = DateTime.UtcNow.AddSeconds(8);
            // Polls every 50 ms for at most 8 s, stopping early once a state exists or the helper
            // is unusable; the delay throws if the closing token is cancelled.
            while (engine.CurrentState is null && !engine.IsUnusable && DateTime.UtcNow < snapshotDeadline)
                await Task.Delay(50, closingToken.Token);
            if (engine.CurrentState is not null)
                ApplySnapshotPreferences(engine.CurrentState);
            else
                Debug.WriteLine("SolriVo initial helper state was unavailable before interface startup.");

            // The web view is prepared after the initial state is applied, so the first
            // NavigationCompleted can send it.
            await PrepareWebViewAsync();
            // The trigger callback may fire off the UI thread, so the health check is marshalled
            // onto the dispatcher.
            connectionTriggers = new ConnectionTriggers(
                delegate { Dispatcher.BeginInvoke(new Action(RequestHealthCheck)); });
            // Navigation comes last, after PrepareWebViewAsync has registered every handler and
            // the bridge script.
            NavigateRenderer();
        }
        catch (Exception error)
        {
            // The full exception only goes to the debug output; the window shows the mapped text
            // from FriendlyHostFailure.
            Debug.WriteLine("SolriVo startup failed: " + error);
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = "SolriVo could not start safely.", FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,12) },
                    new TextBlock { Text = FriendlyHostFailure(error), FontSize = 14, TextWrapping = TextWrapping.Wrap }
                }
            };
        }
    }

    /// <summary>
    /// Starts a helper and subscribes to its events. Each handler re-posts its work to the
    /// dispatcher, so UI and web view calls run on the UI thread whichever thread raises the event.
    /// Both startup and the recovery paths create helpers here.
    /// </summary>
    private async Task<EngineProcess> StartEngineAsync()
    {
        EngineProcess process = await EngineProcess.StartAsync(options, closingToken.Token);
        process.StateChanged += delegate(DesktopSnapshot snapshot)
        {
            _ = Dispatcher.BeginInvoke(new Action(delegate { ApplySnapshotPreferences(snapshot); }));
        };
        process.OperationChanged += delegate(JsonElement operation)
        {
            // Helper operation progress reaches the page as a "type: operation" message, without a
            // request id.
            _ = Dispatcher.BeginInvoke(new Action(delegate { Post(new { version = 1, type = "operation", operation }); }));
        };
        process.HelperFailed += delegate
        {
            _ = Dispatcher.BeginInvoke(new Action(delegate
            {
                // The state is sent first so the renderer sees HelperStopped set before the native
                // status panel replaces it.
                PublishState();
                ShowHelperStopped();
            }));
        };
        return process;
    }

    /// <summary>
    /// True only when a helper exists and reports itself unusable; a null engine counts as not
    /// stopped.
    /// </summary>
    private bool HelperStopped => engine?.IsUnusable == true;

    /// <summary>
    /// Skips silently unless a ready, usable helper exists and no quit or close is running; the
    /// check is fire-and-forget.
    /// </summary>
    private void RequestHealthCheck()
    {
        EngineProcess? target = engine;
        if (target is null || !target.IsReady || target.IsUnusable || closing || quitInProgress) return;
        _ = SendHealthCheckAsync(target);
    }

    private async Task SendHealthCheckAsync(EngineProcess target)
    {
        try
        {
            // Clone gives an empty-object element that does not depend on the parsed document; a
            // fresh request id is generated for each check.
            await target.SendAsync(
                "health.check",
                JsonDocument.Parse("{}").RootElement.Clone(),
                "health-" + Guid.NewGuid().ToString("N"),
                closingToken.Token);
        }
        catch (Exception error)
        {
            // A failed check is only logged; the helper's own state events report the outcome.
            Debug.WriteLine("SolriVo health check skipped: " + error);
        }
    }

    /// <summary>
    /// Creates the browser environment and core, disables host objects, dev tools, default menus,
    /// script dialogs, the status bar and zoom, then installs handlers that confine the page to the
    /// bundled assets. The bridge script is injected before any navigation.
    /// </summary>
    private async Task PrepareWebViewAsync()
    {
        ui = new EmbeddedUi();
        // The user data folder must exist before the environment is created on it.
        Directory.CreateDirectory(options.WebViewData);
        CoreWebView2Environment environment;
        try
        {
            // A null browser folder tells WebView2 to use the installed Evergreen runtime.
            environment = await CoreWebView2Environment.CreateAsync(null, options.WebViewData);
        }
        catch (Exception error) when (error is InvalidOperationException or COMException)
        {
            // Only these two exception types become the install-the-runtime message;
            // FriendlyHostFailure passes it through because it mentions WebView and wraps an inner
            // exception.
            throw new InvalidOperationException("SolriVo needs the Microsoft Edge WebView2 Evergreen Runtime. Install it from Microsoft's official installer, then reopen the app. Nothing was installed automatically.", error);
        }
        Content = webView;
        await webView.EnsureCoreWebView2Async(environment);
        // The window may have started closing while the core was being created.
        if (closing) return;
        CoreWebView2 core = webView.CoreWebView2;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.NavigationStarting += delegate (object? _, CoreWebView2NavigationStartingEventArgs args)
        {
            // Only the exact renderer document may load. The first allowed navigation sets
            // navigated, and anything else is cancelled before it starts.
            bool allowed = IsRendererAddress(args.Uri);
            if (!allowed) args.Cancel = true; else Interlocked.Exchange(ref navigated, 1);
            TraceFixture("navigation-start allowed=" + allowed + " uri=" + args.Uri);
        };
        // Every subframe navigation is cancelled, so nested frames never load.
        core.FrameNavigationStarting += delegate (object? _, CoreWebView2NavigationStartingEventArgs args) { args.Cancel = true; };
        // Marking the request handled without supplying a window drops every popup.
        core.NewWindowRequested += delegate (object? _, CoreWebView2NewWindowRequestedEventArgs args) { args.Handled = true; };
        core.PermissionRequested += delegate (object? _, CoreWebView2PermissionRequestedEventArgs args) { args.State = CoreWebView2PermissionState.Deny; };
        core.DownloadStarting += delegate (object? _, CoreWebView2DownloadStartingEventArgs args) { args.Cancel = true; };
        core.WebResourceResponseReceived += delegate (object? _, CoreWebView2WebResourceResponseReceivedEventArgs _)
        {
        };
        // The "*" filter across all contexts and source kinds routes every request, including
        // top-level navigations, through the handler below.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += delegate (object? _, CoreWebView2WebResourceRequestedEventArgs args)
        {
            // EmbeddedUi resolves the URI to bundled bytes and a MIME type; nothing is ever
            // fetched from the network.
            bool found = ui.TryGet(args.Request.Uri, out EmbeddedAsset asset);
            TraceFixture("resource method=" + args.Request.Method + " found=" + found + " uri=" + args.Request.Uri);
            if (args.Request.Method == "GET" && found)
            {
                // Served from a read-only stream over the asset bytes, with no caching, no MIME
                // sniffing, and a policy that allows only same-origin scripts and styles (inline
                // styles allowed) and blocks connections, objects, frames and form posts.
                args.Response = environment.CreateWebResourceResponse(
                    new MemoryStream(asset.Bytes, writable: false), 200, "OK",
                    "Content-Type: " + asset.Mime + "\r\n" +
                    "Cache-Control: no-store\r\n" +
                    "X-Content-Type-Options: nosniff\r\n" +
                    "Content-Security-Policy: default-src 'self'; img-src 'self' data:; style-src 'self' 'unsafe-inline'; script-src 'self'; font-src 'self'; connect-src 'none'; object-src 'none'; frame-src 'none'; base-uri 'none'; form-action 'none'");
            }
            else
            {
                // Non-GET requests and unknown paths get an empty 403 response.
                args.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Cache-Control: no-store");
            }
        };
        // DispatchAsync catches its own exceptions, so this async handler never throws into
        // WebView2.
        core.WebMessageReceived += async delegate (object? _, CoreWebView2WebMessageReceivedEventArgs args) { await DispatchAsync(args); };
        core.ProcessFailed += delegate (object? _, CoreWebView2ProcessFailedEventArgs _)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // The status panel replaces the dead web view; its primary button rebuilds the
                // whole renderer.
                ShowNativeStatus("The interface stopped", "The embedded interface stopped unexpectedly. Reopen it to continue; SolriVo recovery remains active.", "Reopen interface", async () => await RecreateRendererAsync(), "Keep recovery visible", delegate { });
            }));
        };
        // Registered before NavigateRenderer, so the bridge exists when the page's own scripts
        // first run, and it is injected again into every later document.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript);
        core.NavigationCompleted += delegate (object? _, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Failed navigations and completions that arrive during shutdown are only traced.
            if (!args.IsSuccess || closing)
            {
                TraceFixture("navigation-completed success=" + args.IsSuccess + " error=" + args.WebErrorStatus + " uri=" + webView.Source);
                return;
            }
            TraceFixture("navigation-completed success=true uri=" + webView.Source);
            // On the first success this state is still queued, because rendererReady is 0. The
            // exchange below then flips the flag, "ready" is sent directly, and the queue drain
            // delivers the state after it. Later navigations post state directly.
            Post(new { version = 1, type = "state", state = RendererState() });
            if (Interlocked.Exchange(ref rendererReady, 1) == 0)
            {
                Post(new { version = 1, type = "ready" });
                // The update handoff is signalled only when the app was launched with a ready id
                // and the helper is already ready.
                if (options.UpdateReadyId is not null && (engine?.IsReady ?? false))
                {
                    UpdateHandoff.SignalReady(options.UpdateReadyId);
                    _ = ResumeAfterUpdateAsync();
                }
                while (pendingMessages.Count > 0) PostRaw(pendingMessages.Dequeue());
                if (options.Smoke && Interlocked.Exchange(ref smokeStarted, 1) == 0)
                    _ = RunSmokeAsync();
            }
        };
    }

    /// <summary>
    /// Tells the helper that the post-update start finished. engine is non-null here because the
    /// caller checked IsReady; a failure is only logged.
    /// </summary>
    private async Task ResumeAfterUpdateAsync()
    {
        try
        {
            await engine!.SendAsync(
                "update.handoff.complete",
                JsonDocument.Parse("{}").RootElement.Clone(),
                "update-resume-" + Guid.NewGuid().ToString("N"),
                closingToken.Token);
        }
        catch (Exception error)
        {
            Debug.WriteLine("SolriVo update-resume acknowledgement failed: " + error);
        }
    }

    /// <summary>
    /// Writes only in fixture mode with an artifacts folder; appends UTF-8 lines without a
    /// byte-order mark. I/O and permission errors are swallowed, so tracing cannot interrupt
    /// navigation.
    /// </summary>
    private void TraceFixture(string message)
    {
        if (!options.Fixture || options.Artifacts.Length == 0) return;
        try
        {
            Directory.CreateDirectory(options.Artifacts);
            File.AppendAllText(Path.Combine(options.Artifacts, "host-trace.txt"), message + Environment.NewLine, new UTF8Encoding(false));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void NavigateRenderer()
    {
        // Does nothing without a core, or once the NavigationStarting handler has recorded a
        // navigation for this web view.
        if (webView?.CoreWebView2 is null || Volatile.Read(ref navigated) != 0) return;
        // Register callbacks before loading the page; WebView2 does not replay them later and
        // the bundled document may post its first bridge message before WPF proceeds.
        webView.CoreWebView2.Navigate(HostOptions.RendererDocument);
    }

    /// <summary>
    /// Routes one bridge request. Update, install, diagnostics, client-app and client-defaults
    /// operations are handled before the helper-state checks, so they still answer while the helper
    /// is stopped or starting. Everything else needs a ready helper. Every outcome replies with the
    /// request id, either as a result or as an error with code and message.
    /// </summary>
    private async Task DispatchAsync(CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Stays empty if parsing fails, so that error reply carries an empty request id.
        string requestId = string.Empty;
        try
        {
            // BridgePolicy.Parse receives the page origin and raw JSON; a BridgeRejectedException
            // from it becomes an error reply below.
            BridgeRequest request = BridgePolicy.Parse(args.Source, args.WebMessageAsJson);
            requestId = request.RequestId;
            // Update operations run entirely in the host and reply with UpdateState.
            if (request.Operation is "update.status" or "update.check" or "update.download" or "update.install")
            {
                Reply(requestId, await RunUpdateAsync(request.Operation));
                return;
            }
            if (request.Operation == "app.install")
            {
                // Replies "accepted" right after OfferInstallFromApp returns.
                DesktopInstaller.OfferInstallFromApp(options);
                Reply(requestId, JsonSerializer.SerializeToElement(new { accepted = true }));
                return;
            }
            if (request.Operation == "diagnostics.export")
            {
                Reply(requestId, await ExportDiagnosticsAsync(request.Payload, requestId));
                return;
            }
            if (request.Operation == "chatgpt.restart" || request.Operation == "chatgpt.open")
            {
                // For a restart, declining the native prompt throws "cancelled" before any process
                // is started.
                ConfirmChatGptAction(request.Operation, request.Payload);
                await RunChatGptActionAsync(request.Operation);
                // After the app action, the reply is the helper's view of the client app; without
                // a helper it is a bare acceptance.
                if (engine is not null) Reply(requestId, await engine.SendAsync("chatgpt.state", JsonDocument.Parse("{}").RootElement.Clone(), "chatgpt-state-" + Guid.NewGuid().ToString("N"), closingToken.Token));
                else Reply(requestId, JsonSerializer.SerializeToElement(new { accepted = true }));
                return;
            }
            // Every client.defaults.* operation goes to the helper with the page's own id and
            // payload; "open" first launches the client app through PowerShell.
            if (request.Operation.StartsWith("client.defaults.", StringComparison.Ordinal))
            {
                if (request.Operation == "client.defaults.open")
                    await RunChatGptActionAsync(request.Operation);
                JsonElement defaultsResult = engine is null
                    ? JsonSerializer.SerializeToElement(new { accepted = true })
                    : await engine.SendAsync(request.Operation, request.Payload, requestId, closingToken.Token);
                Reply(requestId, defaultsResult);
                return;
            }
            // From here on, requests need a live, ready helper.
            if (HelperStopped)
                throw new BridgeRejectedException("helper_stopped", HelperStoppedMessage);
            if (engine is null || !engine.IsReady)
                throw new InvalidOperationException("SolriVo is still starting.");
            if (request.Operation == "app.quit")
            {
                // TryQuitAsync sends the reply itself using requestId, so nothing is replied here.
                await TryQuitAsync(requestId: requestId);
                return;
            }
            // The early-channel choice is applied locally before the helper saves it; GetBoolean
            // throws InvalidOperationException on a non-boolean, which becomes an operation_failed
            // reply and the save is not forwarded.
            if (request.Operation == "settings.save" && request.Payload.TryGetProperty("earlyChannel", out JsonElement early))
                ApplyEarlyChannelChoice(early.GetBoolean());
            JsonElement result = await engine.SendAsync(
                request.Operation,
                request.Payload,
                requestId,
                closingToken.Token);
            // Helper results pass through SafeResult before they reach the page.
            Reply(requestId, SafeResult(request.Operation, result));
        }
        catch (BridgeRejectedException error)
        {
            // Rejections and public operation errors keep their own code and message.
            ReplyError(requestId, error.Code, error.Message);
        }
        catch (PublicOperationException error)
        {
            ReplyError(requestId, error.Code, error.Message);
        }
        catch (Exception error)
        {
            // Unexpected failures are logged in full but reach the page only as the mapped text
            // from FriendlyHostFailure.
            Debug.WriteLine("SolriVo renderer request failed: " + error);
            ReplyError(requestId, "operation_failed", FriendlyHostFailure(error));
        }
    }

    /// <summary>
    /// Reshapes helper results for the page. A snapshot is re-projected and fitted to the size
    /// limit, catalog.refresh is reduced to {ok:true}, and any other object is cloned. A non-object
    /// result, such as true or an array, is replaced with {ok:true}.
    /// </summary>
    private static JsonElement SafeResult(string operation, JsonElement result)
    {
        if (operation == "snapshot")
        {
            DesktopSnapshot snapshot = FitSnapshot(DesktopSnapshot.Project(result));
            return JsonSerializer.SerializeToElement(snapshot, PublicJson.Options);
        }
        if (operation == "catalog.refresh")
        {
            return JsonSerializer.SerializeToElement(new { ok = true });
        }
        return result.ValueKind == JsonValueKind.Object ? result.Clone() : JsonSerializer.SerializeToElement(new { ok = true });
    }

    /// <summary>
    /// Builds the update message. Once a release is known, the channel reflects the setting at
    /// check time; otherwise it is the current setting. installUnavailableReason is null without a
    /// download, "unavailable" when the process path is unknown, and "portable" when the running
    /// executable is not the installed one.
    /// </summary>
    private JsonElement UpdateState() => JsonSerializer.SerializeToElement(new
    {
        status = updateStatus,
        currentVersion = HostOptions.ProductVersion,
        availableVersion = availableRelease?.Version,
        channel = (availableRelease != null ? availableEarly : current.Settings.EarlyChannel) ? "early" : "stable",
        availableChannel,
        checkedAt = updateCheckedAt,
        message = updateMessage,
        progress = updateProgress,
        installAvailable = downloadedUpdate is not null && Environment.ProcessPath is { } processPath && InstallPaths.Same(processPath, InstallPaths.Executable),
        installUnavailableReason = downloadedUpdate is null ? null : Environment.ProcessPath is null ? "unavailable" : InstallPaths.Same(Environment.ProcessPath, InstallPaths.Executable) ? null : "portable"
    });

    /// <summary>
    /// Pushed as an unsolicited "type: update" message, alongside the request replies.
    /// </summary>
    private void PublishUpdate() => Post(new { version = 1, type = "update", update = UpdateState() });

    /// <summary>
    /// Always stores the choice. Only an actual change clears the release, the download and the
    /// progress, so an update found on the other channel cannot be downloaded afterwards.
    /// </summary>
    private void ApplyEarlyChannelChoice(bool early)
    {
        bool changed = current.Settings.EarlyChannel != early;
        current.Settings.EarlyChannel = early;
        if (!changed) return;
        updateStatus = "idle";
        updateMessage = null;
        availableRelease = null;
        availableChannel = null;
        downloadedUpdate = null;
        updateProgress = 0;
        PublishUpdate();
    }

    /// <summary>
    /// Drives the update state machine: check, then download, then install. Expected failures set
    /// status to failed, or unconfigured when the channel has no configuration, with a message.
    /// Other exceptions propagate to DispatchAsync. Except for a declined install, every path ends
    /// by publishing and returning the state.
    /// </summary>
    private async Task<JsonElement> RunUpdateAsync(string operation)
    {
        try
        {
            if (operation == "update.check")
            {
                updateStatus = "checking";
                updateMessage = null;
                availableRelease = null;
                availableChannel = null;
                downloadedUpdate = null;
                // "checking" is published before the network call; updateCheckedAt is set after
                // that publish, so the checking message still carries the previous time.
                PublishUpdate();
                updateCheckedAt = DateTimeOffset.UtcNow;
                // Read once, so the release and availableEarly both come from the same setting
                // even if it changes during the check.
                bool early = current.Settings.EarlyChannel;
                DesktopRelease release = await updateChannel.CheckAsync(closingToken.Token, early);
                availableRelease = release;
                availableEarly = early;
                availableChannel = updateChannel.SelectedChannel;
                // A release that parses higher than the running version gives a positive
                // comparison and "available"; equal gives "current"; lower gives "ahead".
                int comparison = UpdateChannel.ParseVersion(release.Version).CompareTo(UpdateChannel.ParseVersion(HostOptions.ProductVersion));
                updateStatus = comparison > 0 ? "available" : comparison == 0 ? "current" : "ahead";
                updateMessage = updateStatus == "available"
                    ? availableChannel == "early"
                        ? "A newer verified early SolriVo release is available."
                        : "A newer verified SolriVo release is available."
                    : updateStatus == "current"
                        ? "SolriVo is up to date."
                        : early
                            ? "You are using a newer version than the early channel."
                            : "You are using a newer version than the stable release.";
            }
            else if (operation == "update.download")
            {
                // Re-checked because availableRelease is also kept for "current" and "ahead"
                // results; without a strictly newer version, no download starts.
                if (availableRelease is null || UpdateChannel.ParseVersion(availableRelease.Version) <= UpdateChannel.ParseVersion(HostOptions.ProductVersion))
                    throw new InvalidDataException("Check for a newer update first.");
                updateStatus = "downloading";
                updateMessage = null;
                updateProgress = 0;
                PublishUpdate();
                downloadedUpdate = await updateChannel.DownloadAsync(
                    availableRelease,
                    UpdateHandoff.Root,
                    new Progress<int>(delegate (int value) { updateProgress = value; PublishUpdate(); }),
                    closingToken.Token,
                    availableEarly);
                updateStatus = "downloaded";
                // Only a copy running from the per-user install path is told it can install in
                // place.
                updateMessage = Environment.ProcessPath is { } processPath && InstallPaths.Same(processPath, InstallPaths.Executable)
                    ? "The update was downloaded and verified. Install when you are ready."
                    : "The update was verified. Install SolriVo for this user before using in-app installation.";
            }
            else if (operation == "update.install")
            {
                // Installing needs both the downloaded file and the signed envelope from the same
                // channel instance.
                if (downloadedUpdate is null || updateChannel.SignedEnvelope is null)
                    throw new InvalidDataException("Download and verify the update first.");
                MessageBoxResult confirmation = System.Windows.MessageBox.Show(
                    this,
                    "Install the verified update now? SolriVo will stop SolriVo, restore its previous configuration, and reopen. Codex will stay open. Your account, model choices and recovery backups will be kept.",
                    "Update SolriVo",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                // A declined prompt returns the unchanged state without publishing.
                if (confirmation != MessageBoxResult.Yes)
                    return UpdateState();
                updateStatus = "installing";
                updateMessage = "Stopping SolriVo and restoring configuration before installation…";
                PublishUpdate();
                using Process worker = await UpdateHandoff.PrepareAsync(downloadedUpdate, updateChannel.SignedEnvelope, closingToken.Token, updateChannel.BuildRecord);
                // Both flags are set so the Closing handler keeps the window open and any other
                // quit request returns at once.
                quitInProgress = true;
                quitRequested = true;
                try
                {
                    await CancelAndWaitForOperationAsync();
                    // BeginAppQuitAsync already throws on a failed restore; any other decision
                    // except ProceedToExit also aborts the install here.
                    QuitDecision handoffProof = QuitPolicy.EvaluateQuitResult(await BeginAppQuitAsync(null));
                    if (handoffProof.Action != QuitDecisionAction.ProceedToExit)
                        throw new IOException("Configuration recovery has not completed; the current version was retained.");
                    await engine!.CloseInputAsync();
                    // The helper must exit within 60 s with exit code 0, or the update is
                    // abandoned with the current version kept.
                    if (!await engine.WaitForExitAsync(TimeSpan.FromSeconds(60), closingToken.Token) || engine.ExitCode != 0)
                        throw new IOException("SolriVo helper has not exited safely. The update was cancelled.");
                    await engine.DisposeAsync();
                    engine = null;
                    // Queued rather than called, so the publish and return below run before
                    // shutdown starts.
                    Dispatcher.BeginInvoke(new Action(CompleteClose));
                }
                catch
                {
                    // On any failure the worker is killed, with up to 10 s to exit, and both quit
                    // flags are cleared, so the app keeps running and can retry; the exception is
                    // rethrown to the filter below.
                    if (!worker.HasExited)
                    {
                        worker.Kill();
                        worker.WaitForExit(10000);
                    }
                    quitInProgress = false;
                    quitRequested = false;
                    throw;
                }
            }
        }
        catch (Exception error) when (error is HttpRequestException or InvalidDataException or IOException or System.Security.Cryptography.CryptographicException or JsonException or FormatException or OperationCanceledException or InvalidOperationException or UnauthorizedAccessException)
        {
            updateStatus = !updateChannel.Configured ? "unconfigured" : "failed";
            updateMessage = error is OperationCanceledException ? "The update timed out or was cancelled. Check your connection and retry." : error.Message;
        }
        PublishUpdate();
        return UpdateState();
    }

    private static DesktopSnapshot FitSnapshot(DesktopSnapshot snapshot)
    {
        // Measured as serialized UTF-8 with the public JSON options against a 65024-byte cap; a
        // snapshot within the cap is returned untouched.
        if (JsonSerializer.SerializeToUtf8Bytes(snapshot, PublicJson.Options).Length <= 65024) return snapshot;
        // Mutates the snapshot in place. The first pass drops every model description and keeps at
        // most 8 capabilities and 5 reasoning efforts per model.
        foreach (ModelDto model in snapshot.Catalog.Models)
        {
            model.Description = null;
            model.Capabilities = model.Capabilities.Take(8).ToList();
            model.ReasoningEfforts = model.ReasoningEfforts.Take(5).ToList();
        }
        if (JsonSerializer.SerializeToUtf8Bytes(snapshot, PublicJson.Options).Length > 65024)
        {
            snapshot.Catalog.Truncated = true;
            // Removes models from the end, re-serializing after each removal, but always keeps at
            // least one. With 40 models and 70,000 bytes, the last models go one by one until the
            // total fits.
            while (snapshot.Catalog.Models.Count > 1 && JsonSerializer.SerializeToUtf8Bytes(snapshot, PublicJson.Options).Length > 65024)
                snapshot.Catalog.Models.RemoveAt(snapshot.Catalog.Models.Count - 1);
            // If even one model is too large, the catalog is emptied, marked unavailable, and a
            // public error explains why.
            if (JsonSerializer.SerializeToUtf8Bytes(snapshot, PublicJson.Options).Length > 65024)
            {
                snapshot.Catalog.Models.Clear();
                snapshot.Catalog.State = "unavailable";
                snapshot.PublicError = new ErrorDto { Code = "catalog_too_large", Message = "The authorized model catalog is too large to display safely. Refresh it or contact SolriVo support." };
            }
        }
        return snapshot;
    }

    /// <summary>
    /// Any payload property is rejected, so the page can never choose a file path; the path only
    /// comes from the native save dialog. The helper's diagnostics object, or an empty object when
    /// it is absent, gets the host version and is written indented as UTF-8 without a byte-order
    /// mark.
    /// </summary>
    private async Task<JsonElement> ExportDiagnosticsAsync(JsonElement payload, string requestId)
    {
        if (payload.EnumerateObject().Any())
            throw new BridgeRejectedException("invalid_request", "The diagnostics action does not accept a file path.");
        JsonElement result = await engine!.SendAsync("diagnostics.export", payload, requestId, closingToken.Token);
        JsonNode? document = result.TryGetProperty("diagnostics", out JsonElement diagnostics)
            ? JsonNode.Parse(diagnostics.GetRawText())
            : new JsonObject();
        // A diagnostics value that is not a JSON object becomes an operation_failed reply.
        if (document is not JsonObject root)
            throw new InvalidDataException("The desktop diagnostics payload was invalid.");
        root["version"] = HostOptions.ProductVersion;
        string json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        SaveFileDialog dialog = new()
        {
            Title = "Export SolriVo diagnostics",
            FileName = "solrivo-diagnostics.json",
            DefaultExt = ".json",
            Filter = "JSON diagnostics (*.json)|*.json"
        };
        // Closing the dialog without a file reports "cancelled: true" and writes nothing.
        if (dialog.ShowDialog(this) != true) return JsonSerializer.SerializeToElement(new { cancelled = true });
        File.WriteAllText(dialog.FileName, json, new UTF8Encoding(false));
        return JsonSerializer.SerializeToElement(new { exported = true });
    }

    private void ConfirmChatGptAction(string operation, JsonElement payload)
    {
        // An explicit confirmed:true in the payload skips every prompt.
        if (payload.TryGetProperty("confirmed", out JsonElement confirmed) && confirmed.ValueKind == JsonValueKind.True)
            return;
        string message = operation == "chatgpt.restart"
            ? "Restart ChatGPT now? Any active tasks in ChatGPT may be interrupted."
            : "Open the installed ChatGPT application?";
        // The renderer button is already an explicit acknowledgement. Do not add a second
        // native prompt to ordinary launch/recovery code paths.
        if (operation == "chatgpt.open") return;
        // Only the restart reaches this prompt; No is the default, and declining throws a
        // "cancelled" rejection.
        if (System.Windows.MessageBox.Show(this, message, "SolriVo", MessageBoxButton.YesNo, operation == "chatgpt.restart" ? MessageBoxImage.Warning : MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
            throw new BridgeRejectedException("cancelled", "The action was cancelled.");
    }

    /// <summary>
    /// Runs one of three PowerShell scripts against the client app installed for this user. The
    /// defaults scripts resolve the executable path and then close or launch by that path, the open
    /// request only launches, and the restart kills and relaunches. Exit code 3 from a script means
    /// the app was not found, and 4 means the close or launch did not take effect.
    /// </summary>
    private async Task RunChatGptActionAsync(string operation)
    {
        if (operation is "client.defaults.close" or "client.defaults.open")
        {
            // Close and restart the end user's current installation. The script accepts
            // whichever Start-menu app is actually Codex rather than encoding older identifiers.
            string resolve =
                "& { $ErrorActionPreference='Stop'; " +
                "$x=Get-StartApps | Where-Object Name -eq 'Codex' | Select-Object -First 1; " +
                "if(-not $x){$x=Get-StartApps | Where-Object Name -eq 'ChatGPT' | Select-Object -First 1}; if(-not $x){exit 3}; " +
                "$id=$x.AppID; $family=$id.Split('!')[0]; " +
                "$p=Get-AppxPackage | Where-Object PackageFamilyName -eq $family | Select-Object -First 1; if(-not $p){exit 3}; " +
                "[xml]$m=Get-Content (Join-Path $p.InstallLocation 'AppxManifest.xml'); " +
                "$app=$m.Package.Applications.Application | Where-Object Id -eq $id.Split('!')[1] | Select-Object -First 1; " +
                "$exe=Join-Path $p.InstallLocation $app.Executable; ";
            // Close asks each windowed instance to close, waits up to 5 s polling every 200 ms,
            // force-stops any leftovers, and exits 4 if any remain after 300 ms. Open launches
            // through shell:AppsFolder and exits 4 if no process with that path appears within 15
            // s.
            string script = operation == "client.defaults.close"
                ? resolve +
                  "$running=@(Get-Process | Where-Object Path -eq $exe -ErrorAction SilentlyContinue); " +
                  "foreach($r in $running){if($r.MainWindowHandle -ne 0){[void]$r.CloseMainWindow()}}; " +
                  "$untilWin=[DateTime]::UtcNow.AddSeconds(5); " +
                  "while(@(Get-Process | Where-Object { $_.Path -eq $exe -and $_.MainWindowHandle -ne 0 } -ErrorAction SilentlyContinue).Count -gt 0){" +
                  "if([DateTime]::UtcNow -ge $untilWin){break}; Start-Sleep -Milliseconds 200}; " +
                  "$leftover=@(Get-Process | Where-Object Path -eq $exe -ErrorAction SilentlyContinue); " +
                  "if($leftover.Count -gt 0){foreach($p in $leftover){Stop-Process -Id $p.Id -Force -ErrorAction SilentlyContinue}; Start-Sleep -Milliseconds 300}; " +
                  "if(@(Get-Process | Where-Object Path -eq $exe -ErrorAction SilentlyContinue).Count -gt 0){exit 4} }"
                : resolve +
                  "Start-Process ('shell:AppsFolder\\'+$id); " +
                  "$until=[DateTime]::UtcNow.AddSeconds(15); while(-not (Get-Process | Where-Object Path -eq $exe)){if([DateTime]::UtcNow -ge $until){exit 4}; Start-Sleep -Milliseconds 200} }";
            // The 25 s outer limit covers the longest script, with its 5 s and 15 s inner waits.
            await RunPowerShellAsync(script, 25);
            return;
        }
        if (operation == "chatgpt.open")
        {
            // Launches by AppID only, trying the names in the opposite order to the defaults
            // scripts, and does not wait for a process to appear.
            await RunPowerShellAsync("& { $ErrorActionPreference='Stop'; $a=Get-StartApps; $x=$a | Where-Object Name -eq 'ChatGPT' | Select-Object -First 1; if(-not $x){$x=$a | Where-Object Name -eq 'Codex' | Select-Object -First 1}; if(-not $x){exit 3}; Start-Process ('shell:AppsFolder\\'+$x.AppID) }", 20);
            return;
        }
        // Restart targets processes whose parent is not another instance of the same executable.
        // It force-stops them, waits 700 ms, exits 4 if any instance remains, and otherwise
        // relaunches.
        string restart =
            "& { $ErrorActionPreference='Stop'; $a=Get-StartApps; $x=$a | Where-Object Name -eq 'ChatGPT' | Select-Object -First 1; if(-not $x){$x=$a | Where-Object Name -eq 'Codex' | Select-Object -First 1}; if(-not $x){exit 3}; " +
            "$id=$x.AppID; $family=$id.Split('!')[0]; " +
            "$p=Get-AppxPackage | Where-Object PackageFamilyName -eq $family | Select-Object -First 1; if(-not $p){exit 3}; " +
            "[xml]$m=Get-Content (Join-Path $p.InstallLocation 'AppxManifest.xml'); " +
            "$app=$m.Package.Applications.Application | Where-Object Id -eq $id.Split('!')[1] | Select-Object -First 1; " +
            "$exe=Join-Path $p.InstallLocation $app.Executable; " +
            "$running=@(Get-CimInstance Win32_Process | Where-Object ExecutablePath -eq $exe); $all=@{}; foreach($r in $running){$all[[int]$r.ProcessId]=$r}; " +
            "$roots=@($running | Where-Object { -not $all.ContainsKey([int]$_.ParentProcessId) }); " +
            "foreach($r in $roots){ Stop-Process -Id ([int]$r.ProcessId) -Force -ErrorAction Stop }; " +
            "Start-Sleep -Milliseconds 700; if(Get-CimInstance Win32_Process | Where-Object ExecutablePath -eq $exe){exit 4}; " +
            "Start-Process ('shell:AppsFolder\\'+$id) }";
        await RunPowerShellAsync(restart, 30);
    }

    /// <summary>
    /// -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces, so
    /// the script needs no shell quoting. PowerShell is started by full path under the System
    /// folder, without a profile or window. Exit code 3 maps to the not-installed message and any
    /// other non-zero code to a generic failure.
    /// </summary>
    private static async Task RunPowerShellAsync(string script, int timeout)
    {
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        ProcessStartInfo startInfo = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = false, CreateNoWindow = true };
        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows could not open ChatGPT.");
        using CancellationTokenSource timer = new(TimeSpan.FromSeconds(timeout));
        // The filter below handles only this timer's cancellation; on timeout the whole process
        // tree is killed and TimeoutException is thrown.
        try { await process.WaitForExitAsync(timer.Token); }
        catch (OperationCanceledException) when (timer.IsCancellationRequested)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw new TimeoutException("Windows did not finish the ChatGPT action in time.");
        }
        if (process.ExitCode != 0)
            throw new InvalidOperationException(process.ExitCode == 3 ? "ChatGPT is not installed for this Windows user." : "Windows could not restart ChatGPT. Please close all running ChatGPT processes in Task Manager, then try again.");
    }

    /// <summary>
    /// Success replies carry the request id and a result, and no type field.
    /// </summary>
    private void Reply(string requestId, JsonElement result) => Post(new { version = 1, requestId, result });

    /// <summary>
    /// Error replies have the same shape, with an error object holding the code and message in
    /// place of the result.
    /// </summary>
    private void ReplyError(string requestId, string code, string message)
        => Post(new { version = 1, requestId, error = new { code, message } });

    private void PublishState()
    {
        // Unlike Post, this drops the state instead of queueing it before the renderer is ready;
        // the first NavigationCompleted sends current instead.
        if (webView?.CoreWebView2 is null || Volatile.Read(ref rendererReady) == 0) return;
        Post(new { version = 1, type = "state", state = RendererState() });
    }

    private DesktopSnapshot RendererState()
    {
        // The helper remains read-only while stopped, so preserve its own connection and
        // configuration state. The separate flag only tells the UI to stop offering actions.
        current.HelperStopped = HelperStopped;
        // Returns the shared instance itself, so the flag set here also stays on current.
        return current;
    }

    /// <summary>
    /// Serializes the message and enforces the bridge size limit. An oversized state is
    /// re-projected and fitted, an oversized reply becomes a result_too_large error for the same
    /// request id, and any other oversized message is dropped. Before the renderer is ready,
    /// messages are queued, and anything past 256 queued messages is silently discarded.
    /// </summary>
    private void Post<T>(T value)
    {
        if (webView?.CoreWebView2 is null || closing) return;
        string json = JsonSerializer.Serialize(value, PublicJson.Options);
        if (Encoding.UTF8.GetByteCount(json) > BridgePolicy.MaxMessageBytes)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("state", out JsonElement state))
            {
                DesktopSnapshot safe = FitSnapshot(DesktopSnapshot.Project(state));
                safe.HelperStopped = HelperStopped;
                json = JsonSerializer.Serialize(new { version = 1, type = "state", state = safe }, PublicJson.Options);
            }
            else if (document.RootElement.TryGetProperty("requestId", out JsonElement id) && id.ValueKind == JsonValueKind.String)
            {
                json = JsonSerializer.Serialize(new { version = 1, requestId = id.GetString(), error = new { code = "result_too_large", message = "The desktop response was too large to display." } }, PublicJson.Options);
            }
            else return;
        }
        if (Volatile.Read(ref rendererReady) == 0)
        {
            // Messages that arrive after the queue holds 256 are lost; the page later gets the
            // full state anyway.
            if (pendingMessages.Count < 256) pendingMessages.Enqueue(json);
            return;
        }
        PostRaw(json);
    }

    /// <summary>
    /// Sends without size or readiness checks; it is used for the queue drain, whose messages
    /// already passed Post's checks.
    /// </summary>
    private void PostRaw(string json)
    {
        if (webView?.CoreWebView2 is null || closing) return;
        webView.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Finishes a quit the helper already accepted: closes its input, then waits up to 45 s for it
    /// to exit. If it is still running, the window shows a check-again panel and stays open. After
    /// the exit the helper is disposed and the app closes.
    /// </summary>
    private async Task FinishQuitAfterAcknowledgmentAsync()
    {
        if (engine is null) return;
        try
        {
            await engine.CloseInputAsync();
            if (!await engine.WaitForExitAsync(TimeSpan.FromSeconds(45), closingToken.Token))
            {
                ShowNativeStatus(
                    "Recovery is still running",
                    "SolriVo is waiting for the owned helper to finish restoring the previous configuration. Keep the app open.",
                    "Check again",
                    async () => await FinishQuitAfterAcknowledgmentAsync(),
                    "Keep recovery visible",
                    delegate { });
                return;
            }
            await engine.DisposeAsync();
            engine = null;
            CompleteClose();
        }
        catch (Exception error) when (error is IOException or TimeoutException or InvalidOperationException)
        {
            Debug.WriteLine("SolriVo quit finalization failed: " + error);
            ShowNativeStatus(
                "Configuration restore is not complete",
                FriendlyHostFailure(error),
                "Retry recovery",
                async () => await FinishQuitAfterAcknowledgmentAsync(),
                "Keep recovery visible",
                delegate { });
        }
    }

    /// <summary>
    /// The user path, which may show the confirmation dialog.
    /// </summary>
    internal void RequestQuit() => _ = RequestQuitAsync(showWarning: true);

    /// <summary>
    /// The shutdown path never shows the dialog but otherwise follows the same restore-then-exit
    /// flow.
    /// </summary>
    internal void RequestSystemShutdown() => _ = RequestQuitAsync(showWarning: false);

    private async Task RequestQuitAsync(bool showWarning)
    {
        // Ignored while a quit is already running or the window is closing.
        if (closing || quitRequested || quitInProgress) return;
        if (hostActionInProgress)
        {
            ShowNativeStatus("Another action is running", "Wait for the current Codex or SolriVo action to finish before quitting.", "Retry Quit", async () => await RequestQuitAsync(showWarning), "Keep open", RestoreRenderer);
            return;
        }
        bool suppress = false;
        // The dialog appears only when asked for and when the saved preference has not turned the
        // warning off.
        if (showWarning && options.ShowQuitWarning)
        {
                StackPanel content = new() { Margin = new Thickness(20) };
                content.Children.Add(new TextBlock { Text = "Quit SolriVo?", FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,10) });
                content.Children.Add(new TextBlock { Text = "SolriVo will stop and the previous Codex configuration will be restored.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) });
                CheckBox suppressBox = new() { Content = "Не ме предупреждавай повече", Margin = new Thickness(0,0,0,12) };
                content.Children.Add(suppressBox);
                StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                Button cancel = new() { Content = "Cancel", MinWidth = 88, Margin = new Thickness(0,0,8,0), IsCancel = true };
                Button quit = new() { Content = "Quit", MinWidth = 88, IsDefault = true };
                buttons.Children.Add(cancel);
                buttons.Children.Add(quit);
                content.Children.Add(buttons);
                // Owned and centered when the window is visible; from the tray it is centered on
                // screen and Topmost, so it is not hidden behind other apps.
                Window dialog = new()
                {
                    Owner = IsVisible ? this : null,
                    Title = "SolriVo",
                    Content = content,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                    Topmost = !IsVisible
                };
                cancel.Click += delegate { dialog.DialogResult = false; };
                quit.Click += delegate { dialog.DialogResult = true; };
                // Cancel, Escape or closing the dialog leaves the app running.
                if (dialog.ShowDialog() != true) return;
                suppress = suppressBox.IsChecked == true;
        }
        await TryQuitAsync(suppress);
    }

    /// <summary>
    /// Performs a quit. With no usable helper, it first starts a replacement helper through
    /// QuitWithStoppedHelperAsync. Otherwise it cancels or waits out the current operation, saves a
    /// warning suppression as a separate request, asks the helper to quit and applies the decision.
    /// If requestId is set, the page gets the final state or an error.
    /// </summary>
    private async Task TryQuitAsync(bool persistSuppressWarning = false, string? requestId = null)
    {
        if (quitInProgress || closing) return;
        if (engine is null || HelperStopped)
        {
            if (requestId is not null)
                ReplyError(requestId, "helper_stopped", HelperStoppedMessage);
            await QuitWithStoppedHelperAsync();
            return;
        }
        quitInProgress = true;
        quitRequested = true;
        try
        {
            await CancelAndWaitForOperationAsync();
            // Consent belongs to the separate settings request. Send the quit request
            // unchanged; the helper contract deliberately has no confirmation field.
            if (persistSuppressWarning && !current.Settings.SkipQuitWarning)
            {
                // Sent before app.quit and only when the setting is not already on; the local
                // option is updated only after the helper accepts the save.
                await engine.SendAsync("settings.save", JsonSerializer.SerializeToElement(new { skipQuitWarning = true }), "quit-warning-" + Guid.NewGuid().ToString("N"), closingToken.Token);
                options.ShowQuitWarning = false;
            }
            JsonElement finalState = await BeginAppQuitAsync(requestId);
            QuitDecision finalDecision = QuitPolicy.EvaluateQuitResult(finalState);
            bool finishQuitAfterReply = false;
            bool ownsQuit = false;
            // ApplyDecision updates the quit flags by reference and reports whether the quit is
            // going ahead and whether the exit wait should follow the reply.
            if (QuitPolicy.ApplyDecision(finalDecision, ref quitRequested, ref quitInProgress, ref finishQuitAfterReply, ref ownsQuit))
            {
                if (requestId is not null)
                    Reply(requestId, finalState);
                // The reply goes out first. For a page request in smoke mode the exit wait is
                // skipped, because RunSmokeAsync closes the helper itself after reading this
                // reply.
                if (finishQuitAfterReply && (requestId is null || !options.Smoke))
                    _ = FinishQuitAfterAcknowledgmentAsync();
            }
            else if (requestId is not null)
            {
                Reply(requestId, finalState);
            }
        }
        catch (Exception error) when (error is IOException or PublicOperationException or TimeoutException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Clearing quitRequested lets the finally block reset quitInProgress, so the retry
            // button can start a fresh attempt.
            quitRequested = false;
            Debug.WriteLine("SolriVo quit failed: " + error);
            if (requestId is not null)
                ReplyError(requestId, error is PublicOperationException publicError ? publicError.Code : "restore_failed", FriendlyHostFailure(error));
            ShowNativeStatus("Could not restore configuration", FriendlyHostFailure(error), "Retry recovery", async () => { await TryQuitAsync(); }, "Keep open", RestoreRenderer);
        }
        finally
        {
            // When the decision keeps quitRequested set, quitInProgress stays set as well, so no
            // second quit can start while the exit wait runs.
            if (!quitRequested) quitInProgress = false;
        }
    }

    private void ShowHelperStopped()
    {
        ShowNativeStatus("SolriVo helper stopped", "The SolriVo helper is no longer running. SolriVo will start a new one, which restores the previous Codex configuration. Restart it to continue.",
            "Restart helper", async () => await RecoverOwnedHelperAsync(), "Keep open", RestoreRenderer);
    }

    /// <summary>
    /// Stops leftover helper executables found under the app-data engine folder before a new one
    /// starts. Skipped in fixture mode; lookup and stop failures are ignored.
    /// </summary>
    private void StopOrphanedHelpers()
    {
        if (options.Fixture) return;
        try
        {
            string managedRoot = Path.Combine(options.AppDataRoot, "engine");
            EngineOrphans.Stop(EngineOrphans.Find(managedRoot, "SolriVoModernEngine.exe"));
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
        {
        }
    }

    /// <summary>
    /// Quit path when the helper is gone or unusable. It terminates the old helper, clears orphans
    /// and starts a new helper, then runs the normal quit through it. The gate stops this from
    /// looping when the new helper also stops.
    /// </summary>
    private async Task QuitWithStoppedHelperAsync()
    {
        if (closing || quitInProgress) return;
        // When the gate refuses another restart, the attempt is closed and only a manual retry
        // remains.
        if (!quitHelperRetry.BeginRestart())
        {
            quitHelperRetry.QuitAttemptEnded();
            ShowNativeStatus("Could not restore configuration", "The new SolriVo helper stopped too. Keep SolriVo open and retry, or export diagnostics.",
                "Retry", async () => await QuitWithStoppedHelperAsync(), "Keep open", RestoreRenderer);
            return;
        }
        quitInProgress = true;
        // The panel is shown before the slow work, so the user sees the restore in progress.
        ShowNativeStatus("Restoring configuration before quit", HelperStoppedMessage,
            "Retry", async () => await QuitWithStoppedHelperAsync(), "Keep open", RestoreRenderer);
        try
        {
            if (engine is not null)
            {
                await engine.TerminateAsync();
                engine = null;
            }
            StopOrphanedHelpers();
            engine = await StartEngineAsync();
            // Readiness is checked once, right after start, with no extra wait.
            if (!engine.IsReady || engine.HasExited)
                throw new InvalidOperationException(engine.StartupError ?? "The new SolriVo helper is not ready yet. Keep the app open and retry.");
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException or UnauthorizedAccessException)
        {
            quitInProgress = false;
            ShowNativeStatus("Could not restore configuration", FriendlyHostFailure(error), "Retry", async () => await QuitWithStoppedHelperAsync(), "Keep open", RestoreRenderer);
            return;
        }

        // The new instance owns a newly captured clean configuration and recovery record.
        // Release the attempt gate after that point so its later disconnect may recover again.
        quitInProgress = false;
        quitHelperRetry.NewHelperQuitting();
        try { await TryQuitAsync(); }
        finally { quitHelperRetry.QuitAttemptEnded(); }
    }

    /// <summary>
    /// Before a quit, a running sign-in is cancelled; an operation_not_found reply means it already
    /// ended. Other operations are waited out by polling snapshots every 250 ms for at most 60 s,
    /// keeping current up to date. A timeout throws so the quit path shows a retry panel.
    /// </summary>
    private async Task CancelAndWaitForOperationAsync()
    {
        if (engine is null || !engine.IsReady)
            throw new InvalidOperationException("SolriVo helper is still recovering; keep the app open and retry.");
        DesktopSnapshot snapshot = await GetCurrentSnapshotAsync();
        if (snapshot.Operation?.Type == "auth.begin")
        {
            JsonElement cancel = JsonSerializer.SerializeToElement(new { id = snapshot.Operation.Id });
            try { await engine.SendAsync("auth.cancel", cancel, "quit-cancel-" + Guid.NewGuid().ToString("N"), closingToken.Token); }
            catch (PublicOperationException first) when (first.Code == "operation_not_found") { }
        }
        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            snapshot = await GetCurrentSnapshotAsync();
            if (snapshot.Operation is null) { current = snapshot; return; }
            current = snapshot;
            await Task.Delay(250, closingToken.Token);
        }
        throw new TimeoutException("SolriVo is waiting for the current operation to finish before restoring the previous configuration.");
    }

    private async Task<DesktopSnapshot> GetCurrentSnapshotAsync()
    {
        if (engine is null || !engine.IsReady)
            throw new InvalidOperationException("SolriVo helper is still recovering; keep the app open and retry.");
        // Each call is a fresh helper request with its own id; the result is projected into the
        // host's snapshot type.
        JsonElement result = await engine.SendAsync("snapshot", JsonDocument.Parse("{}").RootElement.Clone(), "quit-snapshot-" + Guid.NewGuid().ToString("N"), closingToken.Token);
        return DesktopSnapshot.Project(result);
    }

    /// <summary>
    /// Sends app.quit with the page's id when there is one. A failed restore throws; a go-ahead
    /// marks the coming helper exit as expected; a failed diagnostic export shows a retry panel but
    /// still returns the result for the caller's decision.
    /// </summary>
    private async Task<JsonElement> BeginAppQuitAsync(string? requestId = null)
    {
        if (engine is null || !engine.IsReady)
            throw new InvalidOperationException("SolriVo helper is still recovering; keep the app open and retry.");
        JsonElement result = await engine.SendAsync("app.quit", JsonDocument.Parse("{}").RootElement.Clone(), requestId ?? "quit-" + Guid.NewGuid().ToString("N"), closingToken.Token);
        QuitDecision decision = QuitPolicy.EvaluateQuitResult(result);
        if (decision.Action == QuitDecisionAction.RestoreFailed)
            throw new InvalidOperationException(decision.FailureMessage ?? "The helper did not confirm that configuration was restored.");
        if (decision.Action == QuitDecisionAction.ProceedToExit)
        {
            engine.ExpectExit();
        }
        else if (decision.Action == QuitDecisionAction.RetryDiagnosticExport)
        {
            ShowNativeStatus("Diagnostic export failed", decision.FailureMessage ?? "Diagnostic numeric export failed. Configuration was restored.", "Retry export", async () => await TryQuitAsync(), "Keep open", RestoreRenderer);
        }
        return result;
    }

    /// <summary>
    /// Re-entry guard; a second click while a recovery runs does nothing.
    /// </summary>
    private async Task RecoverOwnedHelperAsync()
    {
        if (recoveringHelper) return;
        recoveringHelper = true;
        try { await RecoverOwnedHelperCoreAsync(); }
        finally { recoveringHelper = false; }
    }

    /// <summary>
    /// Disposes a stopped helper, clears orphans, starts a new helper if none exists, and shows the
    /// renderer once it is ready. A helper that is not ready yet goes to the wait path, which can
    /// come back here after that helper exits.
    /// </summary>
    private async Task RecoverOwnedHelperCoreAsync()
    {
        if (HelperStopped)
        {
            try
            {
                await engine!.DisposeAsync();
                engine = null;
            }
            catch (Exception error) when (error is IOException or TimeoutException or InvalidOperationException)
            {
                Debug.WriteLine("SolriVo helper recovery could not close the stopped process: " + error);
                ShowNativeStatus("Recovery could not be checked", FriendlyHostFailure(error), "Retry", async () => await RecoverOwnedHelperAsync(), "Keep open", RestoreRenderer);
                return;
            }
        }
        if (engine is null)
        {
            StopOrphanedHelpers();
            try
            {
                engine = await StartEngineAsync();
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException or UnauthorizedAccessException)
            {
                ShowNativeStatus("Recovery could not start", FriendlyHostFailure(error), "Retry", async () => await RecoverOwnedHelperAsync(), "Close", RestoreRenderer);
                return;
            }
        }
        if (engine.IsReady)
        {
            // Keeps the previous snapshot if the new helper has not published one yet.
            current = engine.CurrentState ?? current;
            RestoreRenderer();
            return;
        }
        await WaitForHelperAndOpenCoreAsync();
    }

    /// <summary>
    /// Same guard as RecoverOwnedHelperAsync, used by the check-again button.
    /// </summary>
    private async Task WaitForHelperAndOpenAsync()
    {
        if (recoveringHelper) return;
        recoveringHelper = true;
        try { await WaitForHelperAndOpenCoreAsync(); }
        finally { recoveringHelper = false; }
    }

    /// <summary>
    /// Waits up to 10 s for the helper to become ready. If it does not, its input is closed and it
    /// gets 45 s to exit, after which it is disposed and a new helper is started through the
    /// recovery core.
    /// </summary>
    private async Task WaitForHelperAndOpenCoreAsync()
    {
        if (engine is null)
        {
            await RecoverOwnedHelperCoreAsync();
            return;
        }
        try
        {
            if (await engine.WaitUntilReadyAsync(TimeSpan.FromSeconds(10), closingToken.Token))
            {
                current = engine.CurrentState ?? current;
                options.ShowQuitWarning = !current.Settings.SkipQuitWarning;
                if (!options.Fixture) InitializeTray();
                RestoreRenderer();
                return;
            }
        }
        catch (Exception error) when (error is InvalidDataException or IOException or TimeoutException)
        {
            Debug.WriteLine("SolriVo helper ready wait failed: " + error);
        }
        await engine.CloseInputAsync();
        if (!await engine.WaitForExitAsync(TimeSpan.FromSeconds(45), closingToken.Token))
        {
            ShowNativeStatus("Recovery is still running", "SolriVo is waiting for the owned helper to recover. Keep the app open.",
                "Check again", async () => await WaitForHelperAndOpenAsync(), "Keep open", RestoreRenderer);
            return;
        }
        try
        {
            await engine.DisposeAsync();
            engine = null;
        }
        catch (Exception error) when (error is IOException or TimeoutException or InvalidOperationException)
        {
            Debug.WriteLine("SolriVo helper recovery finalization failed: " + error);
            ShowNativeStatus("Recovery could not be checked", FriendlyHostFailure(error), "Retry", async () => await WaitForHelperAndOpenAsync(), "Close", RestoreRenderer);
            return;
        }
        // engine is null here, so the core starts a new helper.
        await RecoverOwnedHelperCoreAsync();
    }

    /// <summary>
    /// With a ready helper and a live core, the web view goes back into the window and is navigated
    /// if it has not loaded yet. Otherwise the window is only shown, which keeps any status panel
    /// on screen.
    /// </summary>
    private void RestoreRenderer()
    {
        if (engine?.IsReady == true && webView?.CoreWebView2 is not null)
        {
            Content = webView;
            NavigateRenderer();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
        }
        else
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }
    }

    /// <summary>
    /// Replaces the web view after its browser process failed. The readiness flags and queue are
    /// reset so the new page repeats the ready handshake and receives fresh state. Messages queued
    /// for the old page are dropped.
    /// </summary>
    private async Task RecreateRendererAsync()
    {
        if (closing) return;
        try
        {
            Content = null;
            webView?.Dispose();
            webView = new WebView2();
            Interlocked.Exchange(ref rendererReady, 0);
            Interlocked.Exchange(ref navigated, 0);
            pendingMessages.Clear();
            await PrepareWebViewAsync();
            // The new core is not ready yet, so this refreshes current and the tray, and the state
            // reaches the page on its first navigation.
            if (engine?.IsReady == true) ApplySnapshotPreferences(engine.CurrentState ?? current);
            NavigateRenderer();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException)
        {
            Debug.WriteLine("SolriVo renderer recreation failed: " + error);
            ShowNativeStatus("The interface could not restart", FriendlyHostFailure(error), "Retry", async () => await RecreateRendererAsync(), "Keep recovery visible", delegate { });
        }
    }

    private void HandleTrayAction(string action)
    {
        // Unknown actions are ignored. Start runs without a prompt, while stop and sign-out go
        // through a confirmation.
        switch (action)
        {
            case "app.quit": RequestQuit(); break;
            case "navigate.settings": OpenSettings(); break;
            case "client.defaults.restart": _ = RestartWithDefaultsFromTrayAsync(); break;
            case "solrivo.start": _ = RunTrayOperationAsync(action, new { }); break;
            case "solrivo.stop":
                ConfirmTrayOperation(action, "Stop SolriVo and restore the previous Codex configuration?");
                break;
            case "auth.logout":
                ConfirmTrayOperation(action, "Sign out of SolriVo and restore the previous Codex configuration?");
                break;
        }
    }

    /// <summary>
    /// Supplies ClientDefaultsRestart with four steps: close the client app, have the helper
    /// restore defaults, reopen the app, and send the helper a restart acknowledgement.
    /// </summary>
    private Task RestartCodexWithDefaultsAsync(EngineProcess target)
        => ClientDefaultsRestart.RunAsync(
            () => RunChatGptActionAsync("client.defaults.close"),
            async () => await target.SendAsync(
                "client.defaults.restore",
                JsonSerializer.SerializeToElement(new { id = "codex", clearUnverifiedFeatures = true, recoverLegacy = true }),
                "defaults-restore-" + Guid.NewGuid().ToString("N"),
                closingToken.Token),
            () => RunChatGptActionAsync("client.defaults.open"),
            async () => await target.SendAsync(
                "client.restart.ack",
                JsonDocument.Parse("{}").RootElement.Clone(),
                "restart-ack-" + Guid.NewGuid().ToString("N"),
                closingToken.Token));

    /// <summary>
    /// Tray restart of the client app with its defaults. It does nothing while the helper is not
    /// ready or another action or quit runs, and waits out a running operation. The prompt defaults
    /// to No and has no owner when the window is hidden. Failures show a retry panel, which a later
    /// success removes.
    /// </summary>
    private async Task RestartWithDefaultsFromTrayAsync()
    {
        if (HelperStopped)
        {
            ShowHelperStopped();
            return;
        }
        if (engine is null || !engine.IsReady || hostActionInProgress || quitInProgress) return;
        if (current.Operation is not null)
        {
            ShowNativeStatus("Another action is running", "Wait for the current SolriVo operation to finish before using the tray menu.",
                "Open app", () => { RestoreRenderer(); return Task.CompletedTask; }, "Keep open", RestoreRenderer);
            return;
        }
        string prompt = "Restart Codex? Codex closes and opens again with its default settings. Open tasks in Codex may be interrupted.";
        if ((IsVisible
                ? MessageBox.Show(this, prompt, "SolriVo", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : MessageBox.Show(prompt, "SolriVo", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)) != MessageBoxResult.Yes)
            return;
        hostActionInProgress = true;
        try
        {
            await RestartCodexWithDefaultsAsync(engine);
            if (trayRestartStatusShown)
            {
                trayRestartStatusShown = false;
                RestoreRenderer();
            }
        }
        catch (Exception error) when (error is IOException or PublicOperationException or TimeoutException or InvalidOperationException)
        {
            Debug.WriteLine("SolriVo tray Codex restart failed: " + error);
            trayRestartStatusShown = true;
            ShowNativeStatus("Codex was not restarted", FriendlyHostFailure(error), "Retry", async () => await RestartWithDefaultsFromTrayAsync(), "Open app", delegate { trayRestartStatusShown = false; RestoreRenderer(); });
        }
        finally { hostActionInProgress = false; }
    }

    /// <summary>
    /// With the helper stopped, the user is told to restart it first and the window is brought up.
    /// Otherwise a No-default prompt runs, and acceptance sends the operation with confirmed:true.
    /// </summary>
    private void ConfirmTrayOperation(string operation, string message)
    {
        if (HelperStopped)
        {
            ShowNativeStatus("SolriVo helper stopped", "The SolriVo helper is no longer running. SolriVo will start a new one, which restores the previous Codex configuration. Restart it first, then choose " + TrayActionName(operation) + " again.",
                "Restart helper", async () => await RecoverOwnedHelperAsync(), "Keep open", RestoreRenderer);
            ShowWindow();
            return;
        }
        if ((IsVisible
                ? System.Windows.MessageBox.Show(this, message, "SolriVo", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : System.Windows.MessageBox.Show(message, "SolriVo", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)) != MessageBoxResult.Yes)
            return;
        // Do not steal focus or open half-filled forms merely because a tray item was chosen.
        _ = RunTrayOperationAsync(operation, new { confirmed = true });
    }

    /// <summary>
    /// Any operation other than sign-out is reported with the label "Pause".
    /// </summary>
    internal static string TrayActionName(string operation)
        => operation == "auth.logout" ? "Sign out" : "Pause";

    /// <summary>
    /// Sends a tray operation to the helper with a tray-prefixed id and ignores the result, because
    /// state changes arrive through StateChanged. It returns silently when busy and shows a retry
    /// panel on failure.
    /// </summary>
    private async Task RunTrayOperationAsync(string operation, object value)
    {
        if (HelperStopped)
        {
            ShowHelperStopped();
            return;
        }
        if (engine is null || !engine.IsReady || hostActionInProgress || quitInProgress) return;
        if (current.Operation is not null)
        {
            ShowNativeStatus("Another action is running", "Wait for the current SolriVo operation to finish before using the tray menu.",
                "Open app", () => { RestoreRenderer(); return Task.CompletedTask; }, "Keep open", RestoreRenderer);
            return;
        }
        hostActionInProgress = true;
        try
        {
            await engine.SendAsync(
                operation,
                JsonSerializer.SerializeToElement(value),
                "tray-" + Guid.NewGuid().ToString("N"),
                closingToken.Token);
        }
        catch (Exception error) when (error is IOException or PublicOperationException or TimeoutException or InvalidOperationException)
        {
            Debug.WriteLine("SolriVo tray action failed: " + error);
            ShowNativeStatus("Tray action did not complete", FriendlyHostFailure(error), "Retry", async () => await RunTrayOperationAsync(operation, value), "Open app", RestoreRenderer);
        }
        finally { hostActionInProgress = false; }
    }

    private void CompleteClose()
    {
        // Idempotent. closing is set first, so the Closing handler lets Close through and Post
        // stops sending.
        if (closing) return;
        closing = true;
        // Cancelling here ends every pending helper request and polling delay that uses this
        // token.
        closingToken.Cancel();
        connectionTriggers?.Dispose();
        connectionTriggers = null;
        updateChannel.Dispose();
        tray?.Dispose();
        tray = null;
        webView?.Dispose();
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    private void OpenSettings()
    {
        // Without a core, this only shows the window.
        if (webView?.CoreWebView2 is null)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            return;
        }
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Queued if the page has not finished loading yet.
        Post(new { version = 1, type = "navigate", target = "settings" });
    }

    private void ShowWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Short form whose primary button starts helper recovery.
    /// </summary>
    private void ShowNativeStatus(string heading, string message)
        => ShowNativeStatus(heading, message, "Retry", async () => await RecoverOwnedHelperAsync(), "Keep open", RestoreRenderer);

    /// <summary>
    /// Replaces the window content, including the web view, with a heading, message and two
    /// buttons. Enter triggers the primary action and Escape the secondary one. The web view stays
    /// alive off-screen until RestoreRenderer puts it back.
    /// </summary>
    private void ShowNativeStatus(
        string heading,
        string message,
        string primaryText,
        Func<Task> primaryAction,
        string secondaryText,
        Action secondaryAction)
    {
        StackPanel panel = new() { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = heading, FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,12) });
        panel.Children.Add(new TextBlock { Text = message, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,18) });
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button retry = new() { Content = primaryText, MinWidth = 92, IsDefault = true, Margin = new Thickness(0,0,8,0) };
        Button close = new() { Content = secondaryText, MinWidth = 92, IsCancel = true };
        retry.Click += async delegate { await primaryAction(); };
        close.Click += delegate { secondaryAction(); };
        buttons.Children.Add(retry);
        buttons.Children.Add(close);
        panel.Children.Add(buttons);
        Content = panel;
        // Hidden windows, such as from the tray, are brought up so the panel is seen.
        if (!IsVisible) ShowWindow();
    }

    /// <summary>
    /// Accepts only the https renderer host on its default port with the exact path /index.html.
    /// Adding a query, fragment, port or other path fails the check, as does a relative string.
    /// </summary>
    private static bool IsRendererAddress(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out Uri? uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps
            && uri.Host == "app.solrivo.local"
            && uri.IsDefaultPort
            && uri.AbsolutePath == "/index.html"
            && uri.Query.Length == 0
            && uri.Fragment.Length == 0;
    }

    /// <summary>
    /// ExecuteScriptAsync returns the script result as JSON, so a boolean true comes back as the
    /// text "true"; the script is polled every 50 ms until the deadline.
    /// </summary>
    private async Task<bool> WaitForRendererAsync(string script, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (await webView!.CoreWebView2.ExecuteScriptAsync(script) == "true") return true;
            await Task.Delay(50, closingToken.Token);
        }
        return false;
    }

    /// <summary>
    /// Fixture smoke run. It times helper snapshots, waits for the real panels to render, checks
    /// the About version, then drives helper operations through the page's own bridge and verifies
    /// their effects. After a screenshot and a quit it waits for the helper to exit and writes
    /// smoke.json. Any failure writes failure.txt and sets exit code 1.
    /// </summary>
    private async Task RunSmokeAsync()
    {
        if (engine is null || options.Artifacts.Length == 0) return;
        try
        {
            Directory.CreateDirectory(options.Artifacts);
            long start = Stopwatch.GetTimestamp();
            JsonElement result = await engine.SendAsync("snapshot", JsonDocument.Parse("{}").RootElement.Clone(), "fixture-smoke", closingToken.Token);
            DesktopSnapshot snapshot = FitSnapshot(DesktopSnapshot.Project(result));
            ApplySnapshotPreferences(snapshot);
            long warmStart = Stopwatch.GetTimestamp();
            await engine.SendAsync("snapshot", JsonDocument.Parse("{}").RootElement.Clone(), "fixture-warm-snapshot", closingToken.Token);
            double warmSnapshotMilliseconds = Stopwatch.GetElapsedTime(warmStart).TotalMilliseconds;
            // Allow the bundled SPA enough time to finish rendering and attach its bridge.
            DateTime renderDeadline = DateTime.UtcNow.AddSeconds(20);
            bool rendered = false;
            while (DateTime.UtcNow < renderDeadline)
            {
                // The script result is JSON, so the string 'ready' arrives quoted and is parsed
                // before comparing.
                string state = await webView!.CoreWebView2.ExecuteScriptAsync("document.querySelector('.home-screen') && document.querySelector('.home-cards') && document.querySelector('.connection-card') && document.querySelector('.connection-card .solrivo-actions button') && document.querySelector('.account-budget-card') && typeof window.solrivoHost.onMessage === 'function' ? 'ready' : 'wait'");
                using JsonDocument parsed = JsonDocument.Parse(state);
                if (parsed.RootElement.ValueKind == JsonValueKind.String && parsed.RootElement.GetString() == "ready") { rendered = true; break; }
                await Task.Delay(100, closingToken.Token);
            }
            if (!rendered) throw new TimeoutException("The packaged renderer did not finish loading its real SolriVo and account panels.");
            await webView.CoreWebView2.ExecuteScriptAsync("document.querySelector('.footer-version')?.click()");
            string aboutScript = "document.querySelector('[role=\"dialog\"]')?.textContent.includes(" + JsonSerializer.Serialize("v" + HostOptions.ProductVersion) + ") === true";
            if (!await WaitForRendererAsync(aboutScript, TimeSpan.FromSeconds(5))) throw new InvalidOperationException("The packaged renderer About version does not match the host version.");
            await webView.CoreWebView2.ExecuteScriptAsync("Array.from(document.querySelectorAll('[role=\"dialog\"] button')).find((b) => b.textContent === 'Done')?.click()");
            if (!await WaitForRendererAsync("document.querySelector('[role=\"dialog\"]') === null", TimeSpan.FromSeconds(5))) throw new InvalidOperationException("The About dialog did not close.");
            List<string> fixtureOperations = [];
            // Each request below travels through window.solrivoHost, so it takes the same
            // DispatchAsync path as a real page request.
            JsonElement signedInSnapshot = await SendRendererSmokeRequestAsync("snapshot");
            if (!signedInSnapshot.GetProperty("account").GetProperty("signedIn").GetBoolean())
                throw new InvalidOperationException("The synthetic signed-in account fixture did not load.");
            fixtureOperations.Add("snapshot");
            await SendRendererSmokeRequestAsync("settings.save", new { theme = "system" });
            fixtureOperations.Add("settings.save");
            await SendRendererSmokeRequestAsync("auth.begin");
            await SendRendererSmokeRequestAsync("auth.cancel");
            fixtureOperations.Add("auth.begin/auth.cancel");
            await SendRendererSmokeRequestAsync("catalog.refresh");
            await SendRendererSmokeRequestAsync("budget.refresh");
            fixtureOperations.Add("catalog.refresh/budget.refresh");
            // Hides two catalog entries, then checks that neither is visible and that another
            // entry still is.
            await SendRendererSmokeRequestAsync("catalog.preferences.save", new { hiddenModels = new[] { "gpt-6-luna", "solrivo-auto" } });
            JsonElement preferenceSnapshot = await SendRendererSmokeRequestAsync("snapshot");
            JsonElement models = preferenceSnapshot.GetProperty("catalog").GetProperty("models");
            if (models.EnumerateArray().Any(model =>
                {
                    string? slug = model.GetProperty("slug").GetString();
                    return (slug == "solrivo-auto" || slug == "gpt-6-luna") && model.GetProperty("visible").GetBoolean();
                }) || !models.EnumerateArray().Any(model =>
                    model.GetProperty("slug").GetString() == "gpt-6.1-sol" && model.GetProperty("visible").GetBoolean()))
                throw new InvalidOperationException("The synthetic catalog preference flow did not apply the selected visibility to Auto Mode and GPT-6 Luna.");
            fixtureOperations.Add("catalog.preferences.save/model-selection");
            await SendRendererSmokeRequestAsync("solrivo.start");
            JsonElement on = await SendRendererSmokeRequestAsync("snapshot");
            if (on.GetProperty("connection").GetProperty("state").GetString() != "on")
                throw new InvalidOperationException("The synthetic SolriVo did not enter its active state.");
            await SendRendererSmokeRequestAsync("solrivo.stop", new { confirmed = true });
            JsonElement off = await SendRendererSmokeRequestAsync("snapshot");
            if (off.GetProperty("connection").GetProperty("state").GetString() != "off"
                || off.GetProperty("configuration").GetProperty("state").GetString() != "restored")
                throw new InvalidOperationException("The synthetic SolriVo did not restore its prior configuration.");
            fixtureOperations.Add("solrivo.start/solrivo.stop");
            string screenshotPath = Path.Combine(options.Artifacts, "renderer.png");
            using (FileStream stream = File.Create(screenshotPath))
                await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            // Because this is a page request in smoke mode, TryQuitAsync replies without starting
            // the exit wait, which this method does itself next.
            JsonElement quitResult = await SendRendererSmokeRequestAsync("app.quit", new { confirmed = true });
            if (!quitResult.TryGetProperty("accepted", out JsonElement accepted)
                || accepted.ValueKind != JsonValueKind.True
                || !quitResult.TryGetProperty("restored", out JsonElement restored)
                || restored.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException("The fixture helper did not confirm clean shutdown.");
            // The exit is marked as expected before the input is closed, matching
            // BeginAppQuitAsync's go-ahead path.
            engine.ExpectExit();
            int helperProcessId = engine.ProcessId;
            await engine.CloseInputAsync();
            if (!await engine.WaitForExitAsync(TimeSpan.FromSeconds(20), closingToken.Token))
                throw new TimeoutException("The fixture helper did not exit after EOF.");
            int helperExitCode = engine.ExitCode;
            await engine.DisposeAsync();
            engine = null;
            Process self = Process.GetCurrentProcess();
            string fixtureCodex = Path.Combine(options.FixtureRoot, "codex");
            File.WriteAllText(Path.Combine(options.Artifacts, "smoke.json"), JsonSerializer.Serialize(new
            {
                version = HostOptions.ProductVersion,
                processPath = Environment.ProcessPath,
                fileSize = new FileInfo(Environment.ProcessPath!).Length,
                fileHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Environment.ProcessPath!))).ToLowerInvariant(),
                webView2 = webView.CoreWebView2.Environment.BrowserVersionString,
                windowVisibleMilliseconds = (DateTime.UtcNow - startTime).TotalMilliseconds,
                snapshotMilliseconds = Stopwatch.GetElapsedTime(start).TotalMilliseconds,
                warmSnapshotMilliseconds,
                hostPrivateBytes = self.PrivateMemorySize64,
                hostProcessId = self.Id,
                helperProcessId,
                fixture = options.Fixture,
                fixtureOperations,
                helperExitCode,
                renderedInWebView2 = rendered,
                hostVersion = HostOptions.ProductVersion,
                fixtureCodexEntries = Directory.Exists(fixtureCodex) ? Directory.GetFileSystemEntries(fixtureCodex).Length : 0,
                snapshot
            }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true }));
            CompleteClose();
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(options.Artifacts, "failure.txt"), error.ToString());
            Environment.ExitCode = 1;
            // Never let an isolated fixture exit while its owned child may still be recovering.
            if (engine is not null)
            {
                await engine.CloseInputAsync();
                // This wait does not take the closing token.
                if (await engine.WaitForExitAsync(TimeSpan.FromSeconds(20)))
                {
                    await engine.DisposeAsync();
                    engine = null;
                    CompleteClose();
                }
                else
                {
                    ShowNativeStatus("Packaged smoke failed", "The isolated helper is still recovering. Keep this window open until it exits.",
                        "Check recovery", async () => await FinishQuitAfterAcknowledgmentAsync(), "Keep open", RestoreRenderer);
                }
            }
            else CompleteClose();
        }
    }

    /// <summary>
    /// Injects a script that adds a one-shot listener keyed by request id, stores the matching
    /// reply in a window global, and posts the request through the page bridge. It then polls that
    /// global every 50 ms for up to 45 s. An error reply throws with its code and message;
    /// otherwise the result is returned.
    /// </summary>
    private async Task<JsonElement> SendRendererSmokeRequestAsync(string operation, object? payload = null)
    {
        string requestId = "smoke-" + Guid.NewGuid().ToString("N");
        JsonElement payloadValue = JsonSerializer.SerializeToElement(payload ?? new { }, PublicJson.Options);
        string request = JsonSerializer.Serialize(new
        {
            version = 1,
            requestId,
            operation,
            payload = payloadValue
        }, PublicJson.Options);
        string script = "(()=>{const request=" + request + ";" +
            "const listener=(event)=>{if(event.data&&event.data.requestId===request.requestId){" +
            "window.chrome.webview.removeEventListener('message',listener);window.__solrivoSmokeReply=event.data;}};" +
            "window.__solrivoSmokeReply=null;window.chrome.webview.addEventListener('message',listener);" +
            "window.solrivoHost.postMessage(request);return 'sent';})()";
        await webView!.CoreWebView2.ExecuteScriptAsync(script);
        DateTime deadline = DateTime.UtcNow.AddSeconds(45);
        while (DateTime.UtcNow < deadline)
        {
            // JSON.stringify makes a string, and ExecuteScriptAsync encodes that string as JSON
            // again, so the text is parsed twice; the inner text "null" means no reply yet.
            string json = await webView.CoreWebView2.ExecuteScriptAsync("JSON.stringify(window.__solrivoSmokeReply ?? null)");
            using JsonDocument outer = JsonDocument.Parse(json);
            if (outer.RootElement.ValueKind == JsonValueKind.String)
            {
                string? reply = outer.RootElement.GetString();
                if (!string.IsNullOrEmpty(reply) && reply != "null")
                {
                    using JsonDocument document = JsonDocument.Parse(reply);
                    JsonElement root = document.RootElement;
                    if (root.TryGetProperty("error", out JsonElement error))
                        throw new PublicOperationException(error.GetProperty("code").GetString() ?? "operation_failed", error.GetProperty("message").GetString() ?? "Synthetic desktop action failed.");
                    return root.GetProperty("result").Clone();
                }
            }
            await Task.Delay(50, closingToken.Token);
        }
        throw new TimeoutException("The isolated renderer action did not receive a host reply.");
    }

    /// <summary>
    /// Maps exceptions to user-facing text. Public operation errors and wrapped WebView errors,
    /// such as the runtime-missing message, keep their message, as do timeouts and
    /// invalid-operation errors. Access and I/O errors get fixed advice, and everything else gets a
    /// generic restart message.
    /// </summary>
    private static string FriendlyHostFailure(Exception error)
    {
        if (error is PublicOperationException publicError) return publicError.Message;
        if (error.InnerException is not null && error.Message.Contains("WebView", StringComparison.OrdinalIgnoreCase))
            return error.Message;
        return error switch
        {
            UnauthorizedAccessException => "Windows denied access to SolriVo's local application data folder. Check its permissions and try again.",
            IOException => "SolriVo could not read or write its local application data. Check available disk space and permissions.",
            TimeoutException => error.Message,
            InvalidOperationException => error.Message,
            _ => "SolriVo could not finish this action. Restart the app and try again."
        };
    }
}
