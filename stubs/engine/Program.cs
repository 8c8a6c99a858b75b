// Stand-in for SolriVo's engine helper (SolriVoModernEngine.exe): the real one signs in with SolriVo,
// loads the catalog and budget and configures Codex. This one keeps the same state locally, in the
// shape of the host's DesktopSnapshot, and speaks the host's JSON-lines protocol on stdin/stdout.
// Start: SolriVoModernEngine --stdio [--fixture-root DIR] [--uninstall-maintenance] [--update-relaunch]
//        [--diagnostic-numeric-output PATH]; then one request a line: {"version":1,"id":"1","op":"snapshot","payload":{}}
using System.Text.Json;
using System.Text.Json.Nodes;
using SolriVo.Engine;

string? fixtureRoot = null, numericOutput = null;
bool stdio = false, maintenance = false;
for (int index = 0; index < args.Length; index++)
{
    switch (args[index])
    {
        case "--stdio": stdio = true; break;
        case "--uninstall-maintenance": maintenance = true; break;
        case "--update-relaunch": break;
        case "--fixture-root" when index + 1 < args.Length: fixtureRoot = args[++index]; break;
        case "--diagnostic-numeric-output" when index + 1 < args.Length: numericOutput = args[++index]; break;
        default: return Fail("Unsupported helper option: " + args[index]);
    }
}
if (!stdio) return Fail("The helper runs only with --stdio.");

string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA") is { Length: > 0 } local ? local : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
var engine = new Engine(Path.Combine(localAppData, "SolriVo", "DesktopModern", "engine-state.json"), fixtureRoot is not null, maintenance, numericOutput, Console.Out);
engine.Start();
// Uninstall maintenance ends with its quit; otherwise the host closes stdin.
while (Console.ReadLine() is { } line && engine.Handle(line)) { }
engine.Close();
return 0;

static int Fail(string message)
{
    Console.Error.WriteLine(JsonSerializer.Serialize(new { @event = "startupFailure", message }));
    return 2;
}

namespace SolriVo.Engine
{
    sealed class EngineError(string code, string message) : Exception(message) { public string Code { get; } = code; }

    /// <summary>The helper's state and its answers to the host's requests.</summary>
    sealed class Engine(string statePath, bool fixture, bool maintenance, string? numericOutput, TextWriter output)
    {
        static readonly string[] Models = ["solrivo-auto", "gpt-6-luna", "gpt-6.1-sol"];
        static readonly string[] SettingNames = ["showChatGPTAccount", "theme", "tray", "notifications", "skipQuitWarning", "connectAutomatically", "startWithWindows", "earlyChannel"];
        readonly object gate = new();
        readonly string codexHome = Environment.GetEnvironmentVariable("CODEX_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        Saved saved = new();
        string connection = "off", configuration = "restored";
        bool verified, defaultsRestartRequired, defaultsSaved;
        string? reviewToken, checkedAt, catalogUpdatedAt, budgetFetchedAt;
        JsonObject? probe;
        (string Id, string Type, CancellationTokenSource Cancel)? operation;
        readonly List<JsonObject> notifications = [];

        sealed class Saved
        {
            public JsonObject Settings { get; set; } = new() { ["theme"] = "system", ["tray"] = true, ["notifications"] = true, ["skipQuitWarning"] = false, ["connectAutomatically"] = true, ["showChatGPTAccount"] = true, ["paused"] = false, ["startWithWindows"] = false, ["earlyChannel"] = false };
            public string? Email { get; set; }
            public string? FullName { get; set; }
            public List<string> HiddenModels { get; set; } = [];
            public bool RoutingApplied { get; set; }
        }

        public void Start()
        {
            lock (gate)
            {
                if (File.Exists(statePath)) saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(statePath)) ?? new();
                else if (fixture) SignIn("fixture@solrivo.local", "Fixture User");
                // Routing still applied means the last host or helper died: recover the configuration.
                if (saved.RoutingApplied) Restore();
                Save();
                Write(new JsonObject { ["version"] = 1, ["event"] = "ready", ["protocolVersion"] = 1 });
                PublishState();
            }
        }

        public void Close()
        {
            lock (gate)
            {
                CancelRunning();
                Restore();
                Save();
            }
        }

        /// <summary>Answers one request line; false once the helper should exit.</summary>
        public bool Handle(string line)
        {
            string id = "", op = "";
            JsonObject reply;
            try
            {
                var request = JsonNode.Parse(line)?.AsObject() ?? throw new EngineError("invalid_request", "The request is empty.");
                id = request["id"]?.GetValue<string>() ?? "";
                if (request["version"]?.GetValue<int>() != 1) throw new EngineError("unsupported_version", "This request version is not supported.");
                lock (gate) reply = new JsonObject { ["version"] = 1, ["requestId"] = id, ["result"] = Run(op = request["op"]?.GetValue<string>() ?? "", request["payload"] as JsonObject ?? []) };
            }
            catch (Exception exception) when (exception is EngineError or JsonException or InvalidOperationException or FormatException)
            {
                reply = new JsonObject { ["version"] = 1, ["requestId"] = id, ["error"] = new JsonObject { ["code"] = (exception as EngineError)?.Code ?? "invalid_request", ["message"] = exception.Message } };
            }
            lock (gate) Write(reply);
            return !(maintenance && op == "app.quit" && reply["result"] is not null);
        }

        JsonObject Run(string op, JsonObject payload)
        {
            JsonObject result;
            switch (op)
            {
                case "snapshot": return Snapshot();
                case "auth.begin":
                    result = new JsonObject { ["operation"] = Begin("auth.begin", TimeSpan.FromSeconds(2), () => SignIn(Environment.UserName + "@solrivo.local", Environment.UserName)) };
                    break;
                case "auth.cancel": result = Cancel("auth.begin", payload); break;
                case "auth.logout":
                    Restore();
                    saved.Email = saved.FullName = null;
                    notifications.Clear();
                    result = new JsonObject { ["signedOut"] = true };
                    break;
                case "solrivo.start":
                    if (saved.Email is null) throw new EngineError("not_signed_in", "Sign in to SolriVo before starting it.");
                    (connection, configuration, verified, saved.RoutingApplied) = ("on", "applied", true, true);
                    saved.Settings["paused"] = false;
                    result = new JsonObject { ["started"] = true };
                    break;
                case "solrivo.stop":
                    Restore();
                    saved.Settings["paused"] = true;
                    result = new JsonObject { ["stopped"] = true };
                    break;
                case "solrivo.check": result = new JsonObject { ["operation"] = Begin("solrivo.check", TimeSpan.FromSeconds(1), Check) }; break;
                case "solrivo.check.cancel": result = Cancel("solrivo.check", payload); break;
                case "solrivo.fix.preview":
                    reviewToken = Guid.NewGuid().ToString("N");
                    result = new JsonObject { ["reviewToken"] = reviewToken, ["configuration"] = configuration, ["repair"] = saved.RoutingApplied ? "apply" : "restore" };
                    break;
                case "solrivo.fix":
                    if (reviewToken is null || payload["reviewToken"]?.GetValue<string>() != reviewToken) throw new EngineError("review_required", "Review the repair before applying it.");
                    reviewToken = null;
                    configuration = saved.RoutingApplied ? "applied" : "restored";
                    result = new JsonObject { ["fixed"] = true, ["configuration"] = configuration };
                    break;
                case "clients.refresh": result = new JsonObject { ["clients"] = Clients() }; break;
                case "client.defaults.inspect": Client(payload); result = Clients()[0]!.AsObject().DeepClone().AsObject(); break;
                case "client.defaults.restore" or "client.defaults.restart":
                    Client(payload);
                    Restore();
                    defaultsRestartRequired = op == "client.defaults.restore";
                    result = new JsonObject { ["restored"] = true, ["restartRequired"] = defaultsRestartRequired };
                    break;
                case "client.defaults.save": Client(payload); defaultsSaved = true; result = new JsonObject { ["saved"] = true }; break;
                case "client.restart.ack": defaultsRestartRequired = false; result = new JsonObject { ["acknowledged"] = true }; break;
                case "catalog.refresh": catalogUpdatedAt = Now(); result = new JsonObject { ["models"] = saved.Email is null ? 0 : Models.Length }; break;
                case "budget.refresh": budgetFetchedAt = Now(); result = new JsonObject { ["status"] = Budget()["status"]!.GetValue<string>() }; break;
                case "catalog.preferences.save":
                    saved.HiddenModels = (payload["hiddenModels"] as JsonArray ?? []).Select(item => item!.GetValue<string>()).Distinct().ToList();
                    result = new JsonObject { ["hiddenModels"] = new JsonArray(saved.HiddenModels.Select(slug => (JsonNode)slug).ToArray()) };
                    break;
                case "settings.save":
                    foreach (var (name, value) in payload.Where(pair => SettingNames.Contains(pair.Key)).ToList()) saved.Settings[name] = value!.DeepClone();
                    result = new JsonObject { ["settings"] = saved.Settings.DeepClone() };
                    break;
                case "notifications.read":
                    (notifications.FirstOrDefault(item => item["id"]!.GetValue<string>() == payload["id"]?.GetValue<string>()) ?? throw new EngineError("notification_not_found", "This notification no longer exists."))["read"] = true;
                    result = new JsonObject { ["unread"] = Unread() };
                    break;
                case "notifications.read_all": notifications.ForEach(item => item["read"] = true); result = new JsonObject { ["unread"] = 0 }; break;
                case "platform.open":
                    if (payload["id"]?.GetValue<string>() is { } read) notifications.Where(item => item["id"]!.GetValue<string>() == read).ToList().ForEach(item => item["read"] = true);
                    result = new JsonObject { ["page"] = payload["page"]?.GetValue<string>() ?? "home", ["opened"] = false };
                    break;
                case "health.check": result = new JsonObject { ["healthy"] = Health() is null }; break;
                case "helper.restart": CancelRunning(); result = new JsonObject { ["restarted"] = true }; break;
                case "chatgpt.state": result = new JsonObject { ["codexInstalled"] = Directory.Exists(codexHome) }; break;
                case "update.handoff.complete": result = new JsonObject { ["acknowledged"] = true, ["connection"] = connection }; break;
                case "diagnostics.export": return new JsonObject { ["diagnostics"] = Diagnostics() };
                case "app.quit": return Quit();
                default: throw new EngineError("unsupported_operation", "This helper action is not supported.");
            }
            Save();
            PublishState();
            return result;
        }

        JsonObject Quit()
        {
            CancelRunning();
            Restore();
            Save();
            PublishState();
            var result = new JsonObject { ["restored"] = true, ["accepted"] = true };
            if (numericOutput is null) return result;
            try
            {
                File.WriteAllText(numericOutput, Diagnostics().ToJsonString());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                result["accepted"] = false;
                result["diagnosticExport"] = new JsonObject { ["code"] = exception is UnauthorizedAccessException ? "access_denied" : "write_failed" };
            }
            return result;
        }

        void SignIn(string email, string fullName)
        {
            (saved.Email, saved.FullName) = (email, fullName);
            notifications.Add(new JsonObject { ["id"] = "signin-" + (notifications.Count + 1), ["severity"] = "info", ["title"] = "Signed in", ["body"] = "Signed in as " + email + ".", ["createdAt"] = Now(), ["read"] = false });
        }

        void Restore() => (connection, configuration, verified, saved.RoutingApplied) = ("off", "restored", false, false);

        void Check()
        {
            bool signedIn = saved.Email is not null;
            var checks = new[] { ("configuration", saved.RoutingApplied), ("session", signedIn), ("catalog", signedIn), ("testRequest", signedIn && saved.RoutingApplied) };
            verified = checks.All(check => check.Item2);
            checkedAt = Now();
            probe = new JsonObject { ["status"] = verified ? "passed" : "failed", ["testedModel"] = Models[0], ["attemptCount"] = 1, ["candidateCount"] = Models.Length, ["checkedAt"] = checkedAt,
                ["attempts"] = new JsonArray(new JsonObject { ["model"] = Models[0], ["result"] = !signedIn ? "auth" : saved.RoutingApplied ? "passed" : "unavailable" }),
                ["checks"] = new JsonObject(checks.Select(check => KeyValuePair.Create(check.Item1, (JsonNode?)(check.Item2 ? "passed" : "failed")))) };
        }

        JsonObject Begin(string type, TimeSpan delay, Action complete)
        {
            if (operation is not null) throw new EngineError("operation_running", "Another helper action is running.");
            var cancel = new CancellationTokenSource();
            operation = (Guid.NewGuid().ToString("N"), type, cancel);
            var started = OperationJson("running");
            Write(new JsonObject { ["version"] = 1, ["event"] = "operation", ["operation"] = started.DeepClone() });
            _ = Task.Delay(delay, cancel.Token).ContinueWith(task =>
            {
                lock (gate)
                {
                    if (task.IsCanceled || operation?.Cancel != cancel) return;
                    complete();
                    Finish("succeeded");
                    Save();
                    PublishState();
                }
            }, TaskScheduler.Default);
            return started;
        }

        JsonObject Cancel(string type, JsonObject payload)
        {
            if (operation is not { } running || running.Type != type || payload["id"] is { } id && id.GetValue<string>() != running.Id)
                throw new EngineError("operation_not_found", "No such helper action is running.");
            CancelRunning();
            return new JsonObject { ["cancelled"] = true };
        }

        void CancelRunning()
        {
            if (operation is not { } running) return;
            running.Cancel.Cancel();
            Finish("cancelled");
        }

        void Finish(string status)
        {
            Write(new JsonObject { ["version"] = 1, ["event"] = "operation", ["operation"] = OperationJson(status) });
            operation = null;
        }

        JsonObject OperationJson(string status) => new() { ["id"] = operation!.Value.Id, ["type"] = operation.Value.Type, ["status"] = status };

        static void Client(JsonObject payload)
        {
            if ((payload["clientId"] ?? payload["id"])?.GetValue<string>() != "codex") throw new EngineError("unsupported_client", "Only Codex defaults are supported.");
        }

        JsonArray Clients() => new(new JsonObject
        {
            ["id"] = "codex", ["name"] = "Codex", ["installed"] = Directory.Exists(codexHome), ["configured"] = saved.RoutingApplied, ["supported"] = true,
            ["needsRestart"] = defaultsRestartRequired, ["running"] = null, ["defaultsState"] = saved.RoutingApplied ? "solrivo" : "default",
            ["defaultsAvailable"] = defaultsSaved || !saved.RoutingApplied, ["defaultsRestartRequired"] = defaultsRestartRequired
        });

        JsonObject Budget() => new() { ["status"] = saved.Email is null ? "unavailable" : budgetFetchedAt is null ? "stale" : "unlimited", ["fetchedAt"] = budgetFetchedAt, ["costStatus"] = "unavailable" };

        JsonObject? Health() => saved.Email is null
            ? new JsonObject { ["state"] = "failed", ["cause"] = "signed_out", ["message"] = "Sign in to SolriVo to use it.", ["action"] = "sign_in", ["checkedAt"] = Now() }
            : null;

        int Unread() => notifications.Count(item => item["read"]?.GetValue<bool>() != true);

        JsonObject Snapshot()
        {
            bool signedIn = saved.Email is not null;
            return new JsonObject
            {
                ["account"] = new JsonObject { ["signedIn"] = signedIn, ["email"] = saved.Email, ["fullName"] = saved.FullName, ["sessionStatus"] = signedIn ? "valid" : "signed_out" },
                ["connection"] = new JsonObject { ["state"] = connection, ["checkedAt"] = checkedAt, ["checks"] = probe?["checks"]?.DeepClone() ?? new JsonObject() },
                ["configuration"] = new JsonObject { ["state"] = configuration },
                ["settings"] = saved.Settings.DeepClone(),
                ["management"] = new JsonObject { ["status"] = "unknown" },
                ["budget"] = Budget(),
                ["catalog"] = new JsonObject
                {
                    ["state"] = signedIn ? "fresh" : "empty", ["updatedAt"] = catalogUpdatedAt, ["truncated"] = false,
                    ["models"] = new JsonArray(signedIn ? Models.Select(slug => (JsonNode)new JsonObject { ["slug"] = slug, ["displayName"] = slug, ["visible"] = !saved.HiddenModels.Contains(slug) }).ToArray() : [])
                },
                ["clients"] = Clients(),
                ["verifiedInference"] = verified ? "verified" : "not_tested",
                ["restartRequired"] = false,
                ["probe"] = probe?.DeepClone(),
                ["health"] = Health(),
                ["plan"] = signedIn ? new JsonObject { ["name"] = "Local", ["paymentNeeded"] = false } : null,
                ["wallet"] = signedIn ? new JsonObject { ["source"] = "included" } : null,
                ["notifications"] = signedIn ? new JsonObject { ["unread"] = Unread(), ["capped"] = false, ["items"] = new JsonArray(notifications.Select(item => item.DeepClone()).ToArray()) } : null,
                ["operation"] = operation is null ? null : OperationJson("running")
            };
        }

        JsonObject Diagnostics() => new()
        {
            ["connection"] = connection, ["configuration"] = configuration, ["signedIn"] = saved.Email is not null, ["verifiedInference"] = verified ? "verified" : "not_tested",
            ["models"] = saved.Email is null ? 0 : Models.Length, ["hiddenModels"] = saved.HiddenModels.Count, ["clients"] = 1, ["unreadNotifications"] = Unread(), ["fixture"] = fixture
        };

        void PublishState() => Write(new JsonObject { ["version"] = 1, ["event"] = "state", ["state"] = Snapshot() });

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
            File.WriteAllText(statePath, JsonSerializer.Serialize(saved));
        }

        void Write(JsonObject message)
        {
            output.Write(message.ToJsonString() + "\n");
            output.Flush();
        }

        static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    }
}
