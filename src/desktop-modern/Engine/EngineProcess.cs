/*
 * Runs a bundled helper executable as a child process and talks to it over standard input and
 * output, one JSON object per line. StartAsync takes a runtime lease and extracts the helper into
 * a cache, checking its SHA-256 hash. It then starts the helper and waits up to 15 seconds for a
 * "ready" event. A background read loop passes replies to waiting SendAsync calls by request ID
 * and publishes "state" and "operation" events to subscribers. A broken stream or malformed
 * message fails every pending request and raises HelperFailed unless the exit was expected, and a
 * bounded tail of standard error is kept to explain startup failures.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolriVo;

/// <summary>
/// Owns the child process, its pipes and the runtime lease; DisposeAsync releases them and fails
/// any requests still waiting.
/// </summary>
internal sealed class EngineProcess : IAsyncDisposable {
  private const string ResourceName = "SolriVo.Engine.exe";
  /// <summary>
  /// Request IDs are 1 to 128 characters from letters, digits and ". _ : -"; SendAsync rejects any
  /// other ID before writing anything.
  /// </summary>
  private static readonly Regex RequestId = new("^[A-Za-z0-9._:-]{1,128}$", RegexOptions.CultureInvariant);
  private readonly Process process;
  /// <summary>
  /// Serializes writes so that lines from concurrent SendAsync calls never interleave on standard
  /// input.
  /// </summary>
  private readonly SemaphoreSlim writeGate = new(1, 1);
  private readonly StreamWriter input;
  private readonly BoundedLineReader output;
  private readonly Task readTask;
  /// <summary>
  /// Maps each request ID to the completion that the read loop resolves; ordinal comparison keeps
  /// IDs that differ only in case distinct.
  /// </summary>
  private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> pending = new(StringComparer.Ordinal);
  /// <summary>
  /// Asynchronous continuations keep awaiting code from running inline on the read loop or the
  /// Exited callback thread.
  /// </summary>
  private readonly TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private readonly TaskCompletionSource<int> exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private bool disposed;
  private string? protocolError;
  private bool expectedExit;
  private DesktopSnapshot? currentState;
  private JsonElement? lastOperation;
  private string? failureMessage;
  private string? startupFailure;
  private event Action<DesktopSnapshot>? stateChanged;
  private event Action<JsonElement>? operationChanged;
  private event Action<string>? helperFailed;
  /// <summary>
  /// A late subscriber receives the latest snapshot at once, so state sent before it attached is
  /// not missed.
  /// </summary>
  internal event Action<DesktopSnapshot>? StateChanged { add { stateChanged += value; if (currentState is not null) {
        value?.Invoke(currentState);
      } } remove { stateChanged -= value; } }
  /// <summary>
  /// A late subscriber is handed the last sanitized operation right away, the same way StateChanged
  /// replays the latest state.
  /// </summary>
  internal event Action<JsonElement>? OperationChanged { add { operationChanged += value; if (lastOperation is { } operation) {
        value?.Invoke(operation);
      } } remove { operationChanged -= value; } }
  /// <summary>
  /// A handler added after a failure is told the stored message immediately.
  /// </summary>
  internal event Action<string>? HelperFailed { add { helperFailed += value; if (failureMessage is not null) {
        value?.Invoke(failureMessage);
      } } remove { helperFailed -= value; } }
  internal bool HasExited => process.HasExited;
  internal bool HasFailed => Volatile.Read(ref failureMessage) is not null;
  /// <summary>
  /// Becomes true once the process exits or the read loop records a failure; SendAsync refuses
  /// requests from then on.
  /// </summary>
  internal bool IsUnusable => HasExited || HasFailed;
  internal int ProcessId => process.Id;
  internal int ExitCode => process.HasExited ? process.ExitCode : throw new InvalidOperationException("The desktop helper is still running.");
  internal bool IsReady => ready.Task.IsCompletedSuccessfully;
  internal string? StartupError { get; private set; }
  internal DesktopSnapshot? CurrentState => currentState;
  internal const string HelperBlockedMessage = "Windows blocked SolriVo's helper program (SolriVoModernEngine.exe) from running. Check your security software or the file's permissions, then choose Retry.";
  private EngineProcess(Process child) {
    process = child;
    // Exited only fires with EnableRaisingEvents set, and the HasExited check covers a child that
    // ended before the handler was attached.
    process.EnableRaisingEvents = true;
    process.Exited += (_, _) => exited.TrySetResult(0);
    if (process.HasExited) {
      exited.TrySetResult(0);
    }
    // No BOM, automatic flushing and a bare LF make each request reach the helper as one complete
    // LF-terminated line.
    input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    output = new BoundedLineReader(process.StandardOutput);
    // Both output pipes are read from the start so that neither fills up and stalls the helper.
    stderrTask = DrainStderrAsync(process.StandardError);
    readTask = Task.Run(ReadLoopAsync);
  }

  internal static ProcessStartInfo CreateStartInfo(string executable, HostOptions options) {
    // All three streams are redirected as UTF-8 without a BOM, and the helper runs in its own
    // folder.
    var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false), WorkingDirectory = Path.GetDirectoryName(executable) ?? "" };
    start.ArgumentList.Add("--stdio");
    if (options.UninstallMaintenance) {
      start.ArgumentList.Add("--uninstall-maintenance");
    }
    // Only the presence of UpdateReadyId changes the arguments; its value is not passed on.
    if (options.UpdateReadyId is not null) {
      start.ArgumentList.Add("--update-relaunch");
    }
    if (options.DiagnosticNumericOutput is not null) {
      start.ArgumentList.Add("--diagnostic-numeric-output");
      start.ArgumentList.Add(options.DiagnosticNumericOutput);
    }
    if (options.Fixture) {
      start.ArgumentList.Add("--fixture-root");
      start.ArgumentList.Add(options.FixtureRoot);
      // Fixture runs point the helper's local app data and codex home at subfolders of
      // FixtureRoot.
      start.Environment["LOCALAPPDATA"] = Path.Combine(options.FixtureRoot, "localappdata");
      start.Environment["CODEX_HOME"] = Path.Combine(options.FixtureRoot, "codex");
      start.Environment["SOLRIVO_DESKTOP_FIXTURE"] = "1";
    }
    return start;
  }

  internal static async Task<EngineProcess> StartAsync(HostOptions options, CancellationToken cancellationToken) {
    // If extraction or start fails, the lease is released here; on success ownership passes to the
    // EngineProcess, which disposes it.
    var lease = EngineRuntime.Prepare(options);
    try {
      var start = CreateStartInfo(ExtractEngine(options), options);
      return await StartAsync(start, cancellationToken, lease).ConfigureAwait(false);
    } catch {
      lease.Dispose();
      throw;
    }
  }

  internal static async Task<EngineProcess> StartAsync(ProcessStartInfo start, CancellationToken cancellationToken, RuntimeLease? lease = null) {
    var child = Process.Start(start) ?? throw new InvalidOperationException("SolriVo could not start its desktop helper.");
    // The lease is assigned after construction, while the read loop is already running.
    var client = new EngineProcess(child) { runtimeLease = lease };
    try {
      lease?.Bind(child);
      // WhenAny also completes when ready is faulted by the read loop, so a protocol failure ends
      // the wait early.
      var ready = Task.WhenAny(client.ready.Task, client.exited.Task);
      using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      timer.CancelAfter(TimeSpan.FromSeconds(15));
      Task completed;
      try {
        completed = await ready.WaitAsync(timer.Token).ConfigureAwait(false);
      } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
        await client.TerminateAsync().ConfigureAwait(false);
        throw new TimeoutException("SolriVo could not start its desktop helper in time.");
      }
      // Covers both an early exit and a faulted ready task.
      if (completed == client.exited.Task || !client.ready.Task.IsCompletedSuccessfully) {
        // A short pause lets the stderr drain pick up the helper's final output before the tail is
        // read.
        await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
        var stderr = client.StderrTail;
        if (stderr.Length > 0) {
          // Searches stderr for a JSON line whose event is "startupFailure"; lines that are not
          // JSON are skipped.
          foreach (var line in stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            try {
              using var document = JsonDocument.Parse(line);
              if (document.RootElement.TryGetProperty("event", out var eventName) && eventName.GetString() == "startupFailure" && document.RootElement.TryGetProperty("message", out var message)) {
                client.StartupError = SafeText(document.RootElement, "message", 500, "");
                break;
              }
            } catch (JsonException) {
            }
          }
        }
        // Message priority: the stderr startupFailure text, then a "startup" error reply from
        // stdout, then known unpacking errors, then the legacy mode case, then a generic message.
        client.StartupError ??= client.startupFailure ?? EngineRuntime.ExplainStartFailure(stderr) ?? (stderr.Contains("legacy mode", StringComparison.OrdinalIgnoreCase) ? "SolriVo cannot use this experimental build in legacy mode." : "The helper closed before SolriVo was ready.");
        throw new InvalidOperationException(client.StartupError!);
      }
      return client;
    } catch {
      // Any failure after the process has started disposes the client before the exception is
      // rethrown.
      await client.DisposeAsync().ConfigureAwait(false);
      throw;
    }
  }

  /// <summary>
  /// Registers a completion, writes one request line, then waits for the read loop to resolve the
  /// entry under the same ID.
  /// </summary>
  internal async Task<JsonElement> SendAsync(string operation, JsonElement payload, string requestId, CancellationToken cancellationToken) {
    if (!RequestId.IsMatch(requestId)) {
      throw new BridgeRejectedException("invalid_request", "The desktop request ID is invalid.");
    }
    if (disposed || IsUnusable) {
      throw new InvalidOperationException("The desktop helper is not running.");
    }
    var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
    // The entry is registered before writing, so a fast reply always finds its waiter.
    if (!pending.TryAdd(requestId, completion)) {
      throw new BridgeRejectedException("duplicate_request", "This desktop request is already running.");
    }
    try {
      // The envelope carries protocol version 1, the ID, the operation name and the payload
      // element unchanged.
      var bytes = JsonSerializer.SerializeToUtf8Bytes(new { version = 1, id = requestId, op = operation, payload });
      // The limit applies to the serialized UTF-8 bytes, the same measure the reader uses on
      // replies.
      if (bytes.Length > BridgePolicy.MaxHelperMessageBytes) {
        throw new BridgeRejectedException("message_size", "The desktop helper request was too large.");
      }
      await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
      try {
        await input.WriteLineAsync(Encoding.UTF8.GetString(bytes).AsMemory(), cancellationToken).ConfigureAwait(false);
        await input.FlushAsync(cancellationToken).ConfigureAwait(false);
      } finally {
        writeGate.Release();
      }
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      // The wait starts only after the write: 30 seconds for "app.quit" and 60 seconds for
      // everything else.
      timeout.CancelAfter(operation == "app.quit" ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(60));
      return await completion.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
    } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
      throw new TimeoutException("The desktop helper did not answer in time. It was left running so it can finish safe recovery.");
    } finally {
      // The entry is removed on every outcome, so a late reply is ignored and the ID can be used
      // again.
      pending.TryRemove(requestId, out _);
    }
  }

  /// <summary>
  /// Returns true once exited and false when the timeout passes; caller cancellation still throws.
  /// </summary>
  internal async Task<bool> WaitForExitAsync(TimeSpan timeout, CancellationToken cancellationToken = default) {
    if (process.HasExited) {
      return true;
    }
    using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timer.CancelAfter(timeout);
    try {
      await exited.Task.WaitAsync(timer.Token).ConfigureAwait(false);
      return true;
    } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
      return false;
    }
  }
  /// <summary>
  /// Also returns false when the read loop faulted ready with an I/O or protocol error.
  /// </summary>
  internal async Task<bool> WaitUntilReadyAsync(TimeSpan timeout, CancellationToken cancellationToken = default) {
    if (ready.Task.IsCompletedSuccessfully) {
      return true;
    }
    using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timer.CancelAfter(timeout);
    try {
      await ready.Task.WaitAsync(timer.Token).ConfigureAwait(false);
      return true;
    } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
      return false;
    } catch (Exception exception) when (exception is IOException or InvalidDataException) {
      return false;
    }
  }

  /// <summary>
  /// Disposing standard input signals end of input to the helper; an IOException means the pipe is
  /// already closed.
  /// </summary>
  internal async Task CloseInputAsync() {
    try {
      await input.DisposeAsync().ConfigureAwait(false);
    } catch (IOException) {
    }
  }
  /// <summary>
  /// Marks the coming exit as expected so the read loop does not raise HelperFailed.
  /// </summary>
  internal void ExpectExit() => expectedExit = true;
  internal async Task TerminateAsync() {
    expectedExit = true;
    try {
      if (!process.HasExited) {
        // Kill(true) ends the helper's whole process tree.
        process.Kill(true);
      }
    } catch (InvalidOperationException) {
    }
    await DisposeAsync().ConfigureAwait(false);
  }

  /// <summary>
  /// If the helper is still running 15 seconds after its input closes, this throws before marking
  /// itself disposed, so a later call tries again.
  /// </summary>
  public async ValueTask DisposeAsync() {
    if (disposed) {
      return;
    }
    await CloseInputAsync().ConfigureAwait(false);
    if (!process.HasExited && !await WaitForExitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false)) {
      throw new TimeoutException("The desktop helper is still recovering. The app must remain open until recovery finishes.");
    }
    // Set before awaiting the read loop so its finally block treats the end of the stream as
    // expected.
    disposed = true;
    try {
      await readTask.ConfigureAwait(false);
    } catch (IOException) {
    }
    process.Dispose();
    input.Dispose();
    writeGate.Dispose();
    runtimeLease?.Dispose();
    foreach (var entry in pending.Values) {
      entry.TrySetException(new InvalidOperationException("The desktop helper stopped before answering."));
    }
  }

  /// <summary>
  /// Every line must be a JSON object with "version" 1 and a depth of at most 16; lines with
  /// "event" are events, others are replies matched by "requestId".
  /// </summary>
  private async Task ReadLoopAsync() {
    try {
      while (await output.ReadLineAsync().ConfigureAwait(false) is { } line) {
        using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        // A missing or non-numeric version throws KeyNotFoundException, InvalidOperationException
        // or FormatException, all handled below as protocol failures.
        if (root.ValueKind != JsonValueKind.Object || root.GetProperty("version").GetInt32() != 1) {
          throw new InvalidDataException("The desktop helper protocol is invalid.");
        }
        if (root.TryGetProperty("event", out var eventValue)) {
          var eventName = eventValue.GetString() ?? "";
          if (eventName == "ready") {
            if (!root.TryGetProperty("protocolVersion", out var protocol) || protocol.GetInt32() != 1) {
              throw new InvalidDataException("The desktop helper protocol version is not supported.");
            }
            ready.TrySetResult(true);
          } else if (eventName == "state" && root.TryGetProperty("state", out var state)) {
            currentState = DesktopSnapshot.Project(state);
            stateChanged?.Invoke(currentState);
          } else if (eventName == "operation" && root.TryGetProperty("operation", out var operation)) {
            lastOperation = SanitizeOperation(operation);
            operationChanged?.Invoke(lastOperation.Value);
          }
          // Unknown events are ignored rather than treated as replies.
          continue;
        }
        var requestId = root.TryGetProperty("requestId", out var idValue) ? idValue.GetString() ?? "" : "";
        // The "startup" error is stored for StartAsync to report if the helper never becomes
        // ready.
        if (requestId == "startup" && root.TryGetProperty("error", out var startupError)) {
          startupFailure = SafeText(startupError, "message", 500, "The desktop helper could not start.");
          continue;
        }
        // Replies whose request has already timed out or been removed are dropped.
        if (!pending.TryGetValue(requestId, out var completion)) {
          continue;
        }
        if (root.TryGetProperty("error", out var error)) {
          var code = SafeText(error, "code", 80, "operation_failed");
          var message = SafeText(error, "message", 500, "The desktop operation could not be completed.");
          completion.TrySetException(new PublicOperationException(code, message));
        } else if (root.TryGetProperty("result", out var result)) {
          // Cloned because the parsed document is disposed at the end of this iteration.
          completion.TrySetResult(result.Clone());
        } else {
          completion.TrySetException(new InvalidDataException("The desktop helper reply is incomplete."));
        }
      }
    } catch (Exception exception) when (exception is JsonException or InvalidDataException or IOException or InvalidOperationException or FormatException or KeyNotFoundException) {
      // One malformed line ends the loop for good: the failure is recorded, ready and pending
      // requests fault, and input closes so the helper sees end of input.
      protocolError = "The desktop helper stopped unexpectedly. Restart SolriVo and try again.";
      failureMessage = protocolError;
      ready.TrySetException(new InvalidDataException(protocolError));
      foreach (var entry in pending.Values) {
        entry.TrySetException(new InvalidDataException(protocolError));
      }
      _ = CloseInputAsync();
    } finally {
      // Also runs at a normal end of stream, so no waiter stays pending after the loop stops.
      if (!ready.Task.IsCompleted) {
        ready.TrySetException(new InvalidDataException("The desktop helper closed before becoming ready."));
      }
      foreach (var entry in pending.Values) {
        entry.TrySetException(new InvalidOperationException("The desktop helper stopped before answering."));
      }
      // HelperFailed is raised only for stops that neither disposal nor ExpectExit announced.
      if (!disposed && !expectedExit) {
        failureMessage ??= protocolError ?? "The desktop helper closed. Its recovery behavior has been allowed to finish.";
        helperFailed?.Invoke(failureMessage);
      }
    }
  }

  /// <summary>
  /// Rebuilds the operation with only id, type and status, each capped and defaulted; a missing
  /// status becomes "running".
  /// </summary>
  private static JsonElement SanitizeOperation(JsonElement operation) =>
    JsonSerializer.SerializeToElement(new {
      id = SafeText(operation, "id", 128, ""),
      type = SafeText(operation, "type", 80, "operation"),
      status = SafeText(operation, "status", 24, "running")
    });

  /// <summary>
  /// Copies the embedded resource to a uniquely named temp file, hashing it during the copy and
  /// flushing to disk before installing.
  /// </summary>
  private static string ExtractEngine(HostOptions options) {
    Directory.CreateDirectory(options.EngineCache);
    using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName) ?? throw new InvalidOperationException("The bundled SolriVo helper is missing.");
    var destination = Path.Combine(options.EngineCache, "SolriVoModernEngine.exe");
    var temp = Path.Combine(options.EngineCache, "engine-" + Guid.NewGuid().ToString("N") + ".tmp");
    byte[] hash;
    // CreateNew fails rather than overwrite, and the random name keeps parallel extractions apart.
    using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
    using (var sha = SHA256.Create()) {
      var buffer = new byte[65536];
      int read;
      while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
        file.Write(buffer, 0, read);
        sha.TransformBlock(buffer, 0, read, buffer, 0);
      }
      sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
      hash = sha.Hash!;
      file.Flush(true);
    }
    return InstallExtracted(temp, destination, hash);
  }

  /// <summary>
  /// An existing file with the same hash is kept and the temp file deleted; otherwise the temp file
  /// replaces it and the result is hashed again after the move.
  /// </summary>
  internal static string InstallExtracted(string temp, string destination, byte[] hash) {
    try {
      if (File.Exists(destination)) {
        using var existing = File.OpenRead(destination);
        if (CryptographicOperations.FixedTimeEquals(hash, SHA256.HashData(existing))) {
          File.Delete(temp);
          return destination;
        }
      }
      File.Move(temp, destination, true);
      using var extracted = File.OpenRead(destination);
      if (!CryptographicOperations.FixedTimeEquals(hash, SHA256.HashData(extracted))) {
        // The handle is closed first because an open file cannot be deleted on Windows.
        extracted.Dispose();
        File.Delete(destination);
        throw new InvalidDataException("The bundled SolriVo helper failed its integrity check.");
      }
      return destination;
    } catch (UnauthorizedAccessException exception) {
      try {
        File.Delete(temp);
      } catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException) {
      }
      // Access denial during install becomes the user-facing blocked message, after a best-effort
      // removal of the temp file.
      throw new InvalidOperationException(HelperBlockedMessage, exception);
    }
  }

  /// <summary>
  /// Reads characters in 4096-character chunks and builds lines split on LF with CR dropped,
  /// throwing as soon as a line passes the message limit.
  /// </summary>
  private sealed class BoundedLineReader {
    private StreamReader reader;
    private readonly char[] buffer = new char[4096];
    private int offset;
    private int count;
    private readonly StringBuilder line = new();
    public BoundedLineReader(StreamReader reader) => this.reader = reader;

    internal async Task<string?> ReadLineAsync() {
      while (true) {
        if (offset >= count) {
          count = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false);
          offset = 0;
          if (count == 0) {
            // At end of stream an unterminated last line is still returned; otherwise null ends
            // the read loop.
            return line.Length == 0 ? null : TakeLine();
          }
        }
        var ch = buffer[offset++];
        if (ch == '\n') {
          return TakeLine();
        }
        if (ch != '\r') {
          line.Append(ch);
          // Counts characters here; TakeLine checks again in UTF-8 bytes, since multibyte
          // characters can exceed the byte limit within the character count.
          if (line.Length > BridgePolicy.MaxHelperMessageBytes) {
            throw new InvalidDataException("The desktop helper message was too large.");
          }
        }
      }
    }
    private string TakeLine() {
      var result = line.ToString();
      line.Clear();
      if (Encoding.UTF8.GetByteCount(result) > BridgePolicy.MaxHelperMessageBytes) {
        throw new InvalidDataException("The desktop helper message was too large.");
      }
      return result;
    }
  }

  /// <summary>
  /// Returns the fallback when the property is missing or not a string, and otherwise at most
  /// maxLength characters, for example the first 80 of a 100-character code.
  /// </summary>
  private static string SafeText(JsonElement parent, string property, int maxLength, string fallback) {
    if (!parent.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String) {
      return fallback;
    }
    var text = value.GetString() ?? fallback;
    return text.Length > maxLength ? text.Substring(0, maxLength) : text;
  }

  /// <summary>
  /// Only the last 4096 characters of stderr are kept; after 5000 arrive, the first 904 are
  /// dropped.
  /// </summary>
  private const int MaxStderrTail = 4096;
  private readonly StringBuilder stderrTail = new();
  private readonly Task stderrTask;

  private async Task DrainStderrAsync(StreamReader stderr) {
    var buffer = new char[1024];
    try {
      int count;
      while ((count = await stderr.ReadAsync(buffer.AsMemory()).ConfigureAwait(false)) > 0) {
        // Locked because StderrTail is read from other threads while the drain appends.
        lock (stderrTail) {
          stderrTail.Append(buffer, 0, count);
          if (stderrTail.Length > MaxStderrTail) {
            stderrTail.Remove(0, stderrTail.Length - MaxStderrTail);
          }
        }
      }
    } catch (IOException) {
    }
  }

  internal string StderrTail {
    get {
      lock (stderrTail) {
        return stderrTail.ToString();
      }
    }
  }
  /// <summary>
  /// Assigned by StartAsync and released at the end of DisposeAsync.
  /// </summary>
  private RuntimeLease? runtimeLease;
}

/// <summary>
/// Carries the helper's error code and message, both length-capped by SafeText.
/// </summary>
internal sealed class PublicOperationException : Exception {
  public PublicOperationException(string code, string message) : base(message) => Code = code;

  internal string Code { get; }
}
