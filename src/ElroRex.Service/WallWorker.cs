/*
 * Registers this device with a remote API, then loops: it sends periodic signed heartbeats, polls
 * for remote commands, runs them and reports each result back, and stops the listed desktop
 * application processes whenever access is restricted. A loopback HTTP listener runs alongside
 * this loop. A local desktop client uses it to fetch queued desktop commands, post their results
 * and post activity reports. Browser pages use it to obtain HMAC login proofs. Server replies feed
 * ApplyConfiguration, which updates the shared status, timing and policy fields that the loop, the
 * heartbeat and the listener all read. Registration must succeed before any heartbeat or poll is
 * sent.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Win32;

namespace ElroRex.Service;

public sealed class WallWorker : BackgroundService
{
    private readonly ILogger<WallWorker> logger;
    private readonly IConfiguration config;
    private readonly HttpClient http;
    private readonly DeviceInfoCollector collector;
    private readonly DeviceIdentity _identity;
    /// <summary>
    /// Starts as "Pending". Register, Heartbeat and ApplyConfiguration overwrite it, and
    /// AccessRestricted compares it case-insensitively with "Approved".
    /// </summary>
    private string _status = "Pending";
    private HttpListener? _listener;
    /// <summary>
    /// Guards only the swap of the whole report reference. Readers take the current reference and
    /// then read its fields without holding the lock.
    /// </summary>
    private readonly object _activityLock = new();
    private ActivityReport _activity = new();
    /// <summary>
    /// MinValue means no heartbeat has succeeded yet. The heartbeat payload, HealthReport and
    /// DiagnosticsReport all test for this value.
    /// </summary>
    private DateTimeOffset _lastSync = DateTimeOffset.MinValue;
    /// <summary>
    /// ExecuteInDesktop enqueues commands here, and GET /desktop-command dequeues them one per
    /// request.
    /// </summary>
    private readonly ConcurrentQueue<DesktopCommand> _desktopQueue = new();
    /// <summary>
    /// Pending desktop commands keyed by their local id. POST /desktop-command completes the
    /// matching entry, and ExecuteInDesktop removes it when it finishes or times out.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<DesktopCommandResult>> _desktopResults = new();
    /// <summary>
    /// These four intervals start from configuration and can later be changed by ApplyConfiguration
    /// while the loop is running.
    /// </summary>
    private int _heartbeatSeconds;
    private int _commandPollSeconds;
    private int _idleTimeoutSeconds;
    private int _awayTimeoutSeconds;
    private bool _policyDisabled;
    private bool _licenseExpired;
    /// <summary>
    /// Defaults to true, so the listed processes are stopped until the device is "Approved" or the
    /// server policy turns this off.
    /// </summary>
    private bool _preventUnapproved = true;
    /// <summary>
    /// Stays null until a heartbeat reply carries a parseable server_time.
    /// </summary>
    private int? _clockOffsetSeconds;
    private string _versionStatus = "Unknown";

    public WallWorker(
        ILogger<WallWorker> log,
        IConfiguration config,
        HttpClient client,
        DeviceIdentityStore store,
        DeviceInfoCollector collector)
    {
        logger = log;
        this.config = config;
        http = client;
        this.collector = collector;
        _identity = store.LoadOrCreate();
        // Each value is bounded. A configured heartbeat of 30 becomes 60. A poll interval of 10
        // becomes 5 and one of 1 becomes 2. The away timeout is not checked against the idle
        // timeout here; Heartbeat takes the larger of the two.
        _heartbeatSeconds = Math.Max(60, config.GetValue<int>("Wall:HeartbeatSeconds", 300));
        _commandPollSeconds = Math.Clamp(config.GetValue<int>("Wall:CommandPollSeconds", 2), 2, 5);
        _idleTimeoutSeconds = Math.Max(60, config.GetValue<int>("Wall:IdleTimeoutSeconds", 300));
        _awayTimeoutSeconds = Math.Max(60, config.GetValue<int>("Wall:AwayTimeoutSeconds", 900));
    }

    private string Api => config["Wall:ApiUrl"]?.TrimEnd('/') ?? "https://api.wallhost.example/api";
    /// <summary>
    /// Sent in the registration inventory, the heartbeat, the status endpoints and the update
    /// check.
    /// </summary>
    private string Version => config["Wall:Version"] ?? "1.0.0";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation(
            "ElroRex service starting. Version={Version}, API BaseAddress={BaseAddress}, ProxyEnabled={ProxyEnabled}",
            Version,
            http.BaseAddress,
            config.GetValue<bool>("Wall:UseProxy", false));
        // Runs the local listener without awaiting it. RunLocalApi catches and logs its own
        // failures, so the main loop continues if the listener stops.
        _ = RunLocalApi(stoppingToken);
        var registered = false;
        var nextHeartbeat = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // While unregistered, each pass retries registration after a 30 second wait.
                // Resetting nextHeartbeat makes the first heartbeat go out on the first pass after
                // registration succeeds.
                if (!registered)
                {
                    registered = await Register(stoppingToken);
                    nextHeartbeat = DateTimeOffset.MinValue;
                }
                else
                {
                    // The heartbeat runs on its own slower schedule. Command polling happens on
                    // every pass, every 2 to 5 seconds.
                    if (DateTimeOffset.UtcNow >= nextHeartbeat)
                    {
                        // A failed heartbeat is logged only. The finally block schedules the next
                        // one anyway, so a failing server is not hit with a heartbeat on every
                        // poll pass.
                        try { await Heartbeat(stoppingToken); }
                        catch (Exception ex) { logger.LogError(ex, "Heartbeat failed; command polling will continue. ExceptionType={ExceptionType}, Message={Message}", ex.GetType().FullName, ex.Message); }
                        finally { nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(_heartbeatSeconds); }
                    }
                    // Poll failures do not clear `registered`, so the device keeps polling without
                    // registering again.
                    try { await PollCommands(stoppingToken); }
                    catch (Exception ex) { logger.LogError(ex, "Remote command polling failed; retrying without re-registering. ExceptionType={ExceptionType}, Message={Message}", ex.GetType().FullName, ex.Message); }
                    // Runs on every registered pass, even after a failed poll, using whatever
                    // policy was last applied.
                    EnforceApplicationAccess();
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                logger.LogError(ex, "Wall registration failed; retrying automatically. ExceptionType={ExceptionType}, Message={Message}", ex.GetType().FullName, ex.Message);
                // Exceptions reaching this handler come mainly from Register, because heartbeat
                // and poll errors are caught inside. Clearing the flag forces registration again
                // on the next pass.
                registered = false;
            }
            // The wait is the poll interval when registered and 30 seconds otherwise. A cancelled
            // delay is swallowed so the loop condition can end the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(registered ? _commandPollSeconds : 30), stoppingToken); } catch (OperationCanceledException) { }
        }
    }

    private async Task<bool> Register(CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        logger.LogInformation("Registration inventory collection started");
        // Gathers the inventory before the request timeout starts, so a slow collection does not
        // use up the registration timeout.
        var info = await collector.CollectAsync(_identity, Version, ct);
        var registrationJson = JsonSerializer.Serialize(info);
        var payloadLength = System.Text.Encoding.UTF8.GetByteCount(registrationJson);
        using var request = new HttpRequestMessage(HttpMethod.Post, "register.php")
        {
            Content = new StringContent(registrationJson, System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.Accept.ParseAdd("application/json");
        // The relative "register.php" is resolved against the client's BaseAddress only for
        // logging. That address must be set, or this line throws.
        var requestUrl = new Uri(http.BaseAddress!, request.RequestUri!);
        logger.LogInformation(
            "Registration request prepared. Method={Method}, URL={Url}, Headers=Accept: application/json; Content-Type: application/json; charset=utf-8, PayloadLength={PayloadLength} bytes, DeviceSecretHeader=not-sent",
            request.Method,
            requestUrl,
            payloadLength);
        // Default 45 seconds, kept between 10 and 120. A configured 5 becomes 10.
        var timeoutSeconds = Math.Clamp(config.GetValue<int>("Wall:RegistrationTimeoutSeconds", 45), 10, 120);
        // The linked source fires on either shutdown or the local timeout. The catch below uses
        // `ct` to tell these apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            logger.LogInformation("Sending registration request. Timeout={TimeoutSeconds} seconds", timeoutSeconds);
            // ResponseHeadersRead lets the status be logged before the body is read. The body read
            // below is still bounded by the same timeout.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            logger.LogInformation(
                "Registration response headers received. StatusCode={StatusCode}, ReasonPhrase={ReasonPhrase}, ElapsedMs={ElapsedMs}",
                (int)response.StatusCode,
                response.ReasonPhrase,
                stopwatch.ElapsedMilliseconds);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            // Only the first 500 characters are logged and put into exception messages.
            var preview = body.Length <= 500 ? body : body[..500];
            logger.LogInformation(
                "Registration response body. Length={BodyLength}, Preview={BodyPreview}",
                body.Length,
                preview);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Registration failed with HTTP {(int)response.StatusCode} ({response.ReasonPhrase}). Response: {preview}");

            JsonElement data;
            try
            {
                data = JsonSerializer.Deserialize<JsonElement>(body);
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException($"Registration returned invalid JSON. Response: {preview}", ex);
            }

            // Registration succeeds only with a boolean `ok` that is true. A missing or false `ok`
            // throws, and a non-boolean `ok` makes GetBoolean throw. Either way, ExecuteAsync
            // retries 30 seconds later.
            if (!data.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                throw new InvalidDataException($"Registration response did not report success. Response: {preview}");
            // A missing or null status resets the device to "Pending".
            _status = data.TryGetProperty("status", out var status) ? status.GetString() ?? "Pending" : "Pending";
            logger.LogInformation(
                "Device registration completed. Status={Status}, ElapsedMs={ElapsedMs}",
                _status,
                stopwatch.ElapsedMilliseconds);
            return true;
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"Registration timed out after {timeoutSeconds} seconds while sending to {requestUrl}. Inventory and public-IP collection had already completed.",
                ex);
        }
    }

    private async Task Heartbeat(CancellationToken ct)
    {
        var network = await collector.NetworkAsync(ct);
        ActivityReport activity;
        // Copies the reference under the lock. A concurrent POST /activity then cannot change
        // which report this heartbeat uses.
        lock (_activityLock) activity = _activity;
        var now = DateTimeOffset.UtcNow;
        // With no reported input time, the last input counts as now. Idle time is then 0 and the
        // status is "Active".
        var lastInput = activity.LastActivityUtc ?? now;
        // Never negative. A last input time in the future gives 0 seconds.
        var idleSeconds = Math.Max(0, (long)(now - lastInput).TotalSeconds);
        var awayTimeout = Math.Max(_idleTimeoutSeconds, _awayTimeoutSeconds);
        // With idle 300 and away 900: 400 seconds is "Idle" and 950 is "Away". If away is set
        // below idle, the threshold rises to idle, so 300 seconds goes straight to "Away".
        var activityStatus = idleSeconds >= awayTimeout ? "Away" : idleSeconds >= _idleTimeoutSeconds ? "Idle" : "Active";
        var payload = new
        {
            device_uuid = _identity.Uuid,
            public_ip = network.publicIp,
            local_ip = network.localIp,
            hostname = Environment.MachineName,
            version = Version,
            signed_at = DateTimeOffset.Now.ToString("o"),
            activity_status = activityStatus,
            os_user = activity.WindowsUser,
            windows_user = activity.WindowsUser,
            zennetia_user = activity.ZennetiaUser,
            idle_seconds = idleSeconds,
            last_keyboard_activity_at = activity.LastKeyboardUtc?.ToString("o"),
            last_mouse_activity_at = activity.LastMouseUtc?.ToString("o"),
            last_activity_at = lastInput.ToString("o"),
            active_seconds_today = activity.ActiveSecondsToday,
            idle_seconds_today = activity.IdleSecondsToday,
            wall_version = Version,
            zennetia_version = activity.ZennetiaVersion,
            operating_system = Environment.OSVersion.VersionString,
            architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            clock_now = DateTimeOffset.Now.Subtract(TimeSpan.FromMilliseconds(Environment.TickCount64)).ToString("o"),
            service_running = true,
            network_reachable = !string.IsNullOrEmpty(network.publicIp),
            database_reachable = activity.DatabaseReachable,
            registry_healthy = true,
            clock_offset_seconds = _clockOffsetSeconds,
            update_status = _versionStatus,
            wall_synchronized_at = _lastSync == DateTimeOffset.MinValue ? null : _lastSync.ToString("o"),
            heartbeat_at = now.ToString("o")
        };
        // Each heartbeat gets 15 seconds in total, for both the send and the body read.
        using var heartbeatTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        heartbeatTimeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var request = SignedRequest("heartbeat.php", payload);
        using var response = await http.SendAsync(request, heartbeatTimeout.Token);
        var data = await ReadJsonResponse(response, "Heartbeat", heartbeatTimeout.Token);
        // GetProperty throws when "status" is missing. That fails this heartbeat before the clock
        // offset, configuration or _lastSync are updated.
        _status = data.GetProperty("status").GetString() ?? _status;
        if (data.TryGetProperty("server_time", out var serverTime)
            && DateTimeOffset.TryParse(serverTime.GetString(), out var serverInstant))
        {
            // A positive value means the server clock is ahead of this one. For example, server
            // 12:00:10 against local 12:00:00 gives 10. The value is clamped to the int range
            // before the cast.
            _clockOffsetSeconds = (int)Math.Clamp((serverInstant - DateTimeOffset.UtcNow).TotalSeconds, int.MinValue, int.MaxValue);
        }
        if (data.TryGetProperty("configuration", out var configuration)) ApplyConfiguration(configuration);
        // Reached only after the reply parsed cleanly, so _lastSync means the last fully
        // successful heartbeat. It holds the time the payload was built, not the time of the
        // reply.
        _lastSync = now;
    }

    /// <summary>
    /// Builds a new message on every call, because HttpClient will not send the same
    /// HttpRequestMessage twice. Retries therefore also get a fresh timestamp and signature.
    /// </summary>
    private HttpRequestMessage SignedRequest(string endpoint, object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        // Setting the length explicitly makes the body go out with a known Content-Length rather
        // than chunked, over an exact HTTP/1.1 request.
        content.Headers.ContentLength = System.Text.Encoding.UTF8.GetByteCount(json);
        var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = content,
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
        // Closes the connection after each signed exchange, and the body is sent without waiting
        // for a 100-continue reply.
        message.Headers.ConnectionClose = true;
        message.Headers.ExpectContinue = false;
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        message.Headers.Add("X-Wall-Timestamp", timestamp.ToString());
        // The signature is computed from the device identity and the timestamp only. The body is
        // not an input to it.
        message.Headers.Add("X-Wall-Signature", DeviceIdentityStore.Signature(_identity, timestamp));
        return message;
    }

    private async Task PollCommands(CancellationToken ct)
    {
        // Each poll may return new configuration as well as commands, and the configuration is
        // applied before any command runs.
        var root = await SendSignedWithRetry("commands.php", new { device_uuid = _identity.Uuid, action = "poll" }, "Command poll", ct);
        if (root.TryGetProperty("configuration", out var configuration)) ApplyConfiguration(configuration);
        if (!root.TryGetProperty("commands", out var commands) || commands.ValueKind != JsonValueKind.Array) return;
        // Commands run one at a time in the order given. Each one's completion is reported before
        // the next one starts.
        foreach (var command in commands.EnumerateArray())
        {
            // A command without a numeric "id" throws here. That ends this poll, and the remaining
            // commands in the batch are not run.
            var id = command.GetProperty("id").GetInt64();
            var type = command.GetProperty("command_type").GetString() ?? "";
            // An absent payload stays as a default JsonElement, whose ValueKind is Undefined.
            // ExecuteInDesktop and HasBrowserTarget both handle that value.
            var payload = command.TryGetProperty("payload", out var payloadElement) ? payloadElement : default;
            // ExecuteCommand turns its own exceptions into a failed result, so a failing command
            // still gets a completion report.
            var (ok, message) = await ExecuteCommand(type, payload, ct);
            // If the completion report still fails after its retries, the exception ends this
            // poll, and later commands in the batch are not run.
            await SendSignedWithRetry("commands.php", new { device_uuid = _identity.Uuid, action = "complete", command_id = id, ok, message }, "Command completion", ct);
        }
    }

    private async Task<JsonElement> SendSignedWithRetry(string endpoint, object payload, string operation, CancellationToken ct)
    {
        Exception? last = null;
        // Up to 3 attempts of 10 seconds each. The waits between them are 750 ms and then 1500 ms,
        // so the worst case is about 32 seconds.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                using var request = SignedRequest(endpoint, payload);
                var requestUri = new Uri(http.BaseAddress!, request.RequestUri!);
                var watch = Stopwatch.StartNew();
                logger.LogInformation(
                    "{Operation} request. Attempt={Attempt}, URL={Url}, HTTP={HttpVersion}, ContentLength={ContentLength}, Chunked={Chunked}, TimeoutSeconds=10",
                    operation,
                    attempt,
                    requestUri,
                    request.Version,
                    request.Content?.Headers.ContentLength,
                    request.Headers.TransferEncodingChunked);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptTimeout.Token);
                logger.LogInformation(
                    "{Operation} response. Attempt={Attempt}, StatusCode={StatusCode}, Reason={Reason}, HTTP={HttpVersion}, ContentType={ContentType}, ContentLength={ContentLength}, ElapsedMs={ElapsedMs}, Redirect={Redirect}",
                    operation,
                    attempt,
                    (int)response.StatusCode,
                    response.ReasonPhrase,
                    response.Version,
                    response.Content.Headers.ContentType,
                    response.Content.Headers.ContentLength,
                    watch.ElapsedMilliseconds,
                    response.Headers.Location);
                var result = await ReadJsonResponse(response, operation, attemptTimeout.Token);
                logger.LogInformation(
                    "{Operation} JSON parsed. Attempt={Attempt}, ElapsedMs={ElapsedMs}",
                    operation,
                    attempt,
                    watch.ElapsedMilliseconds);
                return result;
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                last = new TimeoutException($"{operation} attempt {attempt} timed out after 10 seconds while waiting for the HTTP response.", ex);
                if (attempt < 3)
                {
                    logger.LogWarning(last, "{Operation} attempt {Attempt} timed out; retrying.", operation, attempt);
                    await Task.Delay(TimeSpan.FromMilliseconds(750 * attempt), ct);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException)
            {
                last = ex;
                if (attempt < 3)
                {
                    logger.LogWarning(ex, "{Operation} attempt {Attempt} failed; retrying.", operation, attempt);
                    await Task.Delay(TimeSpan.FromMilliseconds(750 * attempt), ct);
                }
            }
        }
        // Reached only after all 3 attempts fail. The last failure is kept as the inner exception.
        throw new HttpRequestException($"{operation} failed after 3 attempts.", last);
    }

    private static async Task<JsonElement> ReadJsonResponse(HttpResponseMessage response, string operation, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        // Splitting with a null separator splits on any whitespace. Rejoining with single spaces
        // gives a one-line preview of at most 300 characters.
        var text = string.Join(' ', body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (text.Length > 300) text = text[..300];

        // The status is checked before parsing, so an error page is reported as an HTTP failure
        // and not as invalid JSON.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{operation} failed with HTTP {(int)response.StatusCode} ({response.ReasonPhrase}). Response: {text}");
        try
        {
            // An empty or non-JSON body throws JsonException. That becomes InvalidDataException,
            // which SendSignedWithRetry treats as retryable.
            return JsonSerializer.Deserialize<JsonElement>(body);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{operation} returned non-JSON content. HTTP {(int)response.StatusCode}; Content-Type={response.Content.Headers.ContentType}; Response: {text}", ex);
        }
    }

    private async Task<(bool ok, string message)> ExecuteCommand(string type, JsonElement payload, CancellationToken ct)
    {
        try
        {
            // Guards are tested top to bottom. Close and restart go to the desktop only when the
            // payload reports queued browser sessions or one of the listed processes is running.
            return type switch
            {
                "show_notification" => await ExecuteInDesktop(type, payload, ct),
                "force_logout" => BrowserQueueResult(payload, "Force logout"),
                "close_zennetia" when HasBrowserTarget(payload) || HasDesktopZennetia() => await ExecuteInDesktop(type, payload, ct),
                "close_zennetia" => (false, "No connected Zennetia browser session or desktop process was found"),
                "restart_zennetia" when HasBrowserTarget(payload) || HasDesktopZennetia() => await ExecuteInDesktop(type, payload, ct),
                "restart_zennetia" => (false, "No connected Zennetia browser session or desktop process was found"),
                "refresh_configuration" => await Immediate(async () => { await Heartbeat(ct); return "Configuration refreshed"; }),
                "run_health_check" => (true, HealthReport()),
                "collect_diagnostics" => (true, DiagnosticsReport()),
                "force_sync" => await Immediate(async () => { await Heartbeat(ct); return "Synchronization completed"; }),
                "check_updates" => await CheckUpdates(ct),
                "install_update" => await RunUpdater("--silent", ct, false),
                _ => (false, "Unsupported command")
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Remote command failed. Type={Type}", type);
            return (false, ex.Message);
        }

        static async Task<(bool ok, string message)> Immediate(Func<Task<string>> action)
        {
            var message = await action();
            return (true, message);
        }
    }

    /// <summary>
    /// Hands a command to the local desktop client through the queue and waits up to 15 seconds for
    /// that client to post a result with the same id.
    /// </summary>
    private async Task<(bool ok, string message)> ExecuteInDesktop(string type, JsonElement payload, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps TrySetResult in the POST handler from running this
        // method's continuation inline on that request.
        var completion = new TaskCompletionSource<DesktopCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the command is queued, so a result cannot arrive before
        // its id is known.
        _desktopResults[id] = completion;
        // An absent payload is sent as "{}". Otherwise the raw JSON text is forwarded unchanged.
        _desktopQueue.Enqueue(new DesktopCommand(id, type, payload.ValueKind == JsonValueKind.Undefined ? "{}" : payload.GetRawText()));
        logger.LogInformation("Desktop command queued for tray. LocalCommandId={LocalCommandId}, Type={Type}", id, type);
        try
        {
            var result = await completion.Task.WaitAsync(TimeSpan.FromSeconds(15), ct);
            return (result.Success, result.Message);
        }
        catch (TimeoutException)
        {
            return (false, $"Desktop session timeout: tray did not complete {type} within 15 seconds");
        }
        finally { _desktopResults.TryRemove(id, out _); }
    }

    /// <summary>
    /// Requires an object whose browser_sessions_queued is an integer greater than 0.
    /// {"browser_sessions_queued":2} passes; a value of 0 or the string "2" does not.
    /// </summary>
    private static bool HasBrowserTarget(JsonElement payload)
        => payload.ValueKind == JsonValueKind.Object
           && payload.TryGetProperty("browser_sessions_queued", out var queued)
           && queued.TryGetInt32(out var count)
           && count > 0;

    private static bool HasDesktopZennetia()
        => new[] { "Zennetia", "ZennetiaPro" }.Any(name => Process.GetProcessesByName(name).Length > 0);

    /// <summary>
    /// Success here only means the action was handed to browser sessions. It does not confirm that
    /// the action was carried out.
    /// </summary>
    private static (bool ok, string message) BrowserQueueResult(JsonElement payload, string action)
    {
        if (!HasBrowserTarget(payload))
            return (false, $"{action} failed: no connected Zennetia browser session was registered for this device");
        return (true, $"{action} waiting for browser acknowledgement");
    }

    private async Task<(bool ok, string message)> RunUpdater(string arguments, CancellationToken ct, bool waitForExit)
    {
        var serviceDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var installRoot = Directory.GetParent(serviceDirectory)?.FullName
            ?? throw new DirectoryNotFoundException("ElroRex installation root was not found.");
        var updater = Path.Combine(installRoot, "updater", "ElroRexUpdater.exe");
        if (!File.Exists(updater))
            return (false, "ElroRex Updater is not installed on this device");

        var start = new ProcessStartInfo(updater, arguments)
        {
            WorkingDirectory = Path.GetDirectoryName(updater)!,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(start);
        // Process.Start can return null without throwing, so that case is reported as a failure.
        if (process is null) return (false, "Updater could not be started");
        if (!waitForExit) return (true, "Update installation started; the service will restart automatically");

        await process.WaitForExitAsync(ct);
        // Exit code 0 means already current, 10 means an update is available, and any other code
        // is a failure.
        return process.ExitCode switch
        {
            0 => (true, "Device is already on the latest version"),
            10 => (true, "A newer update is available"),
            _ => (false, $"Update check failed with exit code {process.ExitCode}")
        };
    }

    private async Task<(bool ok, string message)> CheckUpdates(CancellationToken ct)
    {
        // A plain GET with the current version escaped into the query string. Unlike the poll and
        // heartbeat, it carries no signature headers.
        using var request = new HttpRequestMessage(HttpMethod.Get, "update.php?current_version=" + Uri.EscapeDataString(Version));
        using var response = await http.SendAsync(request, ct);
        var data = await ReadJsonResponse(response, "Update check", ct);
        // Missing fields fall back to the current version, false and an empty string. A
        // non-boolean update_available makes GetBoolean throw, which ExecuteCommand turns into a
        // failed result.
        var latest = data.TryGetProperty("latest_version", out var latestProperty) ? latestProperty.GetString() : Version;
        var available = data.TryGetProperty("update_available", out var availableProperty) && availableProperty.GetBoolean();
        var notes = data.TryGetProperty("release_notes", out var notesProperty) ? notesProperty.GetString() : "";
        // The result message is itself a JSON string, which the server receives as the completion
        // message.
        return (true, JsonSerializer.Serialize(new
        {
            status = "Checked",
            current_version = Version,
            latest_version = latest,
            update_available = available,
            release_notes = notes
        }));
    }

    private async Task RunLocalApi(CancellationToken ct)
    {
        try
        {
            _listener = new HttpListener();
            // Listens only on the loopback address. The port comes from Wall:LocalPort, default
            // 45678.
            _listener.Prefixes.Add($"http://127.0.0.1:{config.GetValue<int>("Wall:LocalPort", 45678)}/");
            _listener.Start();
            while (!ct.IsCancellationRequested)
            {
                // WaitAsync lets shutdown end the wait for the next request. The finally block
                // then closes the listener.
                var ctx = await _listener.GetContextAsync().WaitAsync(ct);
                // Each request is handled without awaiting, so a slow request does not hold up the
                // next one.
                _ = Reply(ctx);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            logger.LogError(ex, "Local status API failed");
        }
        finally
        {
            _listener?.Close();
        }
    }

    private static bool IsAllowedLoginOrigin(string origin)
    {
        // Accepts only absolute https origins on the default port.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort)
        {
            return false;
        }

        // The IDN form is lowercased with any trailing dot removed. It must equal the fixed host
        // or end with "." plus that host, so an explicit port such as 8443 or plain http is
        // rejected earlier.
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        return host == "wallhost.example" || host.EndsWith(".wallhost.example", StringComparison.Ordinal);
    }

    private static bool IsLocalTestOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        return uri.Host == "localhost" || uri.Host == "127.0.0.1";
    }

    private static string LoginSignature(DeviceIdentity identity, string nonce, long timestamp, string origin)
    {
        // Uses two HMAC-SHA256 steps. The device secret signs a fixed label, and the lowercase hex
        // of that result, as UTF-8 text, becomes the key for the second step.
        using var outer = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(identity.Secret));
        var proofKey = Convert.ToHexString(outer.ComputeHash(System.Text.Encoding.UTF8.GetBytes("zennetia-login-proof-v1"))).ToLowerInvariant();
        using var proof = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(proofKey));
        // Fields are joined by newlines with a lowercased uuid. A verifier must rebuild exactly
        // this string, including the origin text, to get the same 64-character lowercase hex.
        var message = $"{identity.Uuid.ToLowerInvariant()}\n{nonce}\n{timestamp}\n{origin}";
        return Convert.ToHexString(proof.ComputeHash(System.Text.Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
    }

    private async Task Reply(HttpListenerContext ctx)
    {
        ctx.Response.ContentType = "application/json";
        ctx.Response.Headers["Cache-Control"] = "no-store";
        var path = ctx.Request.Url?.AbsolutePath;
        // The desktop client endpoints refuse any request carrying Origin or Sec-Fetch-Site, which
        // browsers add to page requests.
        if ((path == "/desktop-command" || path == "/activity") && (ctx.Request.Headers["Origin"] != null || ctx.Request.Headers["Sec-Fetch-Site"] != null))
        {
            ctx.Response.StatusCode = 403;
            await WriteJson(ctx, new { ok = false, error = "Browser requests are not accepted" });
            return;
        }
        if (path == "/desktop-command" && ctx.Request.HttpMethod == "GET")
        {
            // Each GET takes at most one command and returns null when the queue is empty.
            if (_desktopQueue.TryDequeue(out var command)) await WriteJson(ctx, new { ok = true, command });
            else await WriteJson(ctx, new { ok = true, command = (DesktopCommand?)null });
            return;
        }
        if (path == "/desktop-command" && ctx.Request.HttpMethod == "POST")
        {
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
                var body = await reader.ReadToEndAsync();
                // Matching is case-insensitive. A "null" body, malformed JSON or a missing Id all
                // land in the catch and return 400.
                var result = JsonSerializer.Deserialize<DesktopCommandResult>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new InvalidDataException();
                if (_desktopResults.TryGetValue(result.Id, out var completion))
                {
                    completion.TrySetResult(result);
                    await WriteJson(ctx, new { ok = true });
                }
                else
                {
                    // The id is no longer pending, because the wait timed out or was already
                    // removed.
                    ctx.Response.StatusCode = 404;
                    await WriteJson(ctx, new { ok = false, error = "Desktop command is no longer pending" });
                }
            }
            catch
            {
                ctx.Response.StatusCode = 400;
                await WriteJson(ctx, new { ok = false, error = "Invalid desktop command result" });
            }
            return;
        }
        if (path == "/activity" && ctx.Request.HttpMethod == "POST")
        {
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
                var body = await reader.ReadToEndAsync();
                // A "null" body becomes an empty report. The whole report is replaced; fields are
                // not merged.
                var report = JsonSerializer.Deserialize<ActivityReport>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
                lock (_activityLock) _activity = report;
                // Returns the current idle timeout so the desktop client works from the same
                // threshold as the heartbeat.
                await WriteJson(ctx, new { ok = true, idle_timeout_seconds = _idleTimeoutSeconds });
            }
            catch
            {
                ctx.Response.StatusCode = 400;
                await WriteJson(ctx, new { ok = false, error = "Invalid activity report" });
            }
            return;
        }
        if (path == "/login-bridge")
        {
            var nonce = (ctx.Request.QueryString["nonce"] ?? "").ToLowerInvariant();
            var attempt = (ctx.Request.QueryString["attempt"] ?? "").ToLowerInvariant();
            var callback = ctx.Request.QueryString["callback"] ?? "";
            // The handoff needs a 64-hex nonce, a 48-hex attempt and an absolute callback whose
            // scheme-and-host origin passes IsAllowedLoginOrigin.
            if (nonce.Length != 64 || nonce.Any(c => !Uri.IsHexDigit(c)) || attempt.Length != 48 || attempt.Any(c => !Uri.IsHexDigit(c)) || !Uri.TryCreate(callback, UriKind.Absolute, out var callbackUri) || !IsAllowedLoginOrigin(callbackUri.GetLeftPart(UriPartial.Authority).ToLowerInvariant()))
            {
                ctx.Response.StatusCode = 400;
                await WriteJson(ctx, new { ok = false, error = "Invalid login handoff" });
                return;
            }
            var targetOrigin = callbackUri.GetLeftPart(UriPartial.Authority).TrimEnd('/').ToLowerInvariant();
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var proof = JsonSerializer.Serialize(new
            {
                device_uuid = _identity.Uuid.ToLowerInvariant(),
                nonce,
                timestamp,
                origin = targetOrigin,
                signature = LoginSignature(_identity, nonce, timestamp, targetOrigin)
            });
            // Adds "?" or "&" depending on whether the callback already has a query. The attempt
            // and the proof JSON are escaped as query values.
            var separator = string.IsNullOrEmpty(callbackUri.Query) ? "?" : "&";
            var location = callbackUri.AbsoluteUri + separator + "securewall_attempt=" + Uri.EscapeDataString(attempt) + "&securewall_proof=" + Uri.EscapeDataString(proof);
            ctx.Response.StatusCode = 303;
            ctx.Response.RedirectLocation = location;
            ctx.Response.ContentLength64 = 0;
            // Ends the 303 redirect with an empty body, without going through WriteJson.
            ctx.Response.Close();
            return;
        }
        if (path == "/login-proof")
        {
            // The trailing slash is trimmed and the value lowercased, so the same string is both
            // checked and signed.
            var origin = (ctx.Request.Headers["Origin"] ?? "").TrimEnd('/').ToLowerInvariant();
            var isLocalTest = IsLocalTestOrigin(origin);
            // A missing Origin is refused. Otherwise the origin must be a local test origin or an
            // allowed https origin.
            if (string.IsNullOrEmpty(origin) || (!isLocalTest && !IsAllowedLoginOrigin(origin)))
            {
                ctx.Response.StatusCode = 403;
                await WriteJson(ctx, new { ok = false, error = "Origin is not registered" });
                return;
            }
            // Echoes the checked origin and allows private-network access so the page can read the
            // reply. These headers are also set on the 204 preflight response.
            ctx.Response.Headers["Access-Control-Allow-Origin"] = origin;
            ctx.Response.Headers["Vary"] = "Origin";
            ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
            ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            if (ctx.Request.HttpMethod == "OPTIONS")
            {
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }
            // Validation and the 400 reply come after the CORS headers, so the calling page can
            // read the error.
            var nonce = (ctx.Request.QueryString["nonce"] ?? "").ToLowerInvariant();
            if (nonce.Length != 64 || nonce.Any(c => !Uri.IsHexDigit(c)))
            {
                ctx.Response.StatusCode = 400;
                await WriteJson(ctx, new { ok = false, error = "Invalid nonce" });
                return;
            }
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await WriteJson(ctx, new
            {
                device_uuid = _identity.Uuid.ToLowerInvariant(),
                nonce,
                timestamp,
                origin,
                signature = LoginSignature(_identity, nonce, timestamp, origin)
            });
            return;
        }
        // Anything else is /status, /device or an unknown path, which gets a JSON 404.
        object data = path switch
        {
            "/status" => new { ok = true, device_uuid = _identity.Uuid, version = Version, status = _status, idle_timeout_seconds = _idleTimeoutSeconds },
            "/device" => new { hostname = Environment.MachineName, version = Version, device_uuid = _identity.Uuid },
            _ => new { ok = false, error = "Not found" }
        };
        if (path != "/status" && path != "/device") ctx.Response.StatusCode = 404;
        await WriteJson(ctx, data);
    }

    /// <summary>
    /// Closes the response after one write, so callers must set the status and headers before
    /// calling this.
    /// </summary>
    private static async Task WriteJson(HttpListenerContext ctx, object data)
    {
        var payload = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data));
        await ctx.Response.OutputStream.WriteAsync(payload);
        ctx.Response.Close();
    }

    /// <summary>
    /// Also closes the listener here, so it stops even if RunLocalApi has not reached its finally
    /// block.
    /// </summary>
    public override void Dispose()
    {
        _listener?.Close();
        base.Dispose();
    }

    private void ApplyConfiguration(JsonElement configuration)
    {
        // A non-object value is ignored. Each field below is optional, and a missing or
        // non-integer field leaves the current value unchanged.
        if (configuration.ValueKind != JsonValueKind.Object) return;
        if (configuration.TryGetProperty("heartbeat_interval", out var heartbeat) && heartbeat.TryGetInt32(out var heartbeatInterval))
            _heartbeatSeconds = Math.Clamp(heartbeatInterval, 60, 86400);
        if (configuration.TryGetProperty("command_poll_interval", out var commandPoll) && commandPoll.TryGetInt32(out var pollInterval))
            _commandPollSeconds = Math.Clamp(pollInterval, 2, 5);
        if (configuration.TryGetProperty("idle_timeout_seconds", out var idleTimeout) && idleTimeout.TryGetInt32(out var idle))
            _idleTimeoutSeconds = Math.Clamp(idle, 60, 86400);
        // Clamped to at least the idle timeout, so the idle line must run first. With idle 600 and
        // away 300, away becomes 600.
        if (configuration.TryGetProperty("away_timeout_seconds", out var awayTimeout) && awayTimeout.TryGetInt32(out var away))
            _awayTimeoutSeconds = Math.Clamp(away, _idleTimeoutSeconds, 86400);
        if (configuration.TryGetProperty("device_status", out var serverStatus))
            _status = serverStatus.GetString() ?? _status;
        // Inside a policy object, missing disabled or license_expired fields count as false, and a
        // missing prevent_launch_when_unapproved counts as true. Without a policy object, the
        // previous flags stay as they were.
        if (configuration.TryGetProperty("policy", out var policy) && policy.ValueKind == JsonValueKind.Object)
        {
            _policyDisabled = policy.TryGetProperty("disabled", out var disabled) && disabled.GetBoolean();
            _licenseExpired = policy.TryGetProperty("license_expired", out var expired) && expired.GetBoolean();
            _preventUnapproved = !policy.TryGetProperty("prevent_launch_when_unapproved", out var prevent) || prevent.GetBoolean();
        }
        if (configuration.TryGetProperty("update", out var update) && update.ValueKind == JsonValueKind.Object)
        {
            var latest = update.TryGetProperty("latest_version", out var latestVersion) ? latestVersion.GetString() : null;
            var mandatory = update.TryGetProperty("mandatory", out var requiredUpdate) && requiredUpdate.GetBoolean();
            // A blank latest version, or one equal to Version ignoring case, gives "Current".
            // Otherwise mandatory picks "UpdateRequired" or "Outdated". The value is only reported
            // and logged.
            _versionStatus = string.IsNullOrWhiteSpace(latest) || string.Equals(latest, Version, StringComparison.OrdinalIgnoreCase)
                ? "Current"
                : mandatory ? "UpdateRequired" : "Outdated";
            if (_versionStatus != "Current")
                logger.LogInformation("Update metadata received. Current={Current}, Latest={Latest}, Mandatory={Mandatory}. Automatic installation is disabled.", Version, latest, mandatory);
        }
    }

    /// <summary>
    /// Restricted when policy disabled, license expired, or prevention is on and the status is not
    /// "Approved". A "pending" status with prevention turned off is not restricted.
    /// </summary>
    private bool AccessRestricted()
        => _policyDisabled || _licenseExpired || (_preventUnapproved && !string.Equals(_status, "Approved", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Because ExecuteAsync calls this on every registered pass, a restricted device has matching
    /// processes stopped again within 2 to 5 seconds of starting.
    /// </summary>
    private void EnforceApplicationAccess()
    {
        if (!AccessRestricted()) return;
        foreach (var name in new[] { "Zennetia", "ZennetiaPro" })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                // A process that cannot be stopped is logged, and the loop continues with the
                // rest.
                try { process.Kill(); }
                catch (Exception ex) { logger.LogWarning(ex, "Could not stop restricted Zennetia process {ProcessId}", process.Id); }
            }
        }
    }

    private string HealthReport()
    {
        var drive = new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory)!);
        var process = Process.GetCurrentProcess();
        // The divisor is time since system start (TickCount64) in seconds, with a minimum of 1. 36
        // s of CPU after 3600 s on 4 cores gives 0.25.
        var uptime = Math.Max(1, Environment.TickCount64 / 1000.0);
        return JsonSerializer.Serialize(new
        {
            status = AccessRestricted() ? "Attention" : "Healthy",
            cpu_percent = Math.Round(process.TotalProcessorTime.TotalSeconds / uptime / Environment.ProcessorCount * 100, 2),
            memory = new { working_set = process.WorkingSet64, available = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes },
            disk = new { drive = drive.Name, free = drive.AvailableFreeSpace, total = drive.TotalSize },
            api_reachable = _lastSync != DateTimeOffset.MinValue,
            api_response = new { reachable = _lastSync != DateTimeOffset.MinValue, method = "authenticated command polling" },
            wall_version = Version,
            database_reachable = _activity.DatabaseReachable,
            last_sync = _lastSync,
            service_running = true,
            server_status = _status,
            policy_disabled = _policyDisabled,
            license_expired = _licenseExpired,
            device = Environment.MachineName
        });
    }

    private string DiagnosticsReport()
    {
        // Reports up to 20 .log files under the service's CommonApplicationData folder, giving
        // path, size and modification time only. File contents are not read.
        var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElroRex");
        var logs = (Directory.Exists(dataRoot)
                ? Directory.EnumerateFiles(dataRoot, "*.log", SearchOption.AllDirectories).Take(20)
                : Enumerable.Empty<string>())
            .Select(path => new { file = Path.GetRelativePath(dataRoot, path), size = new FileInfo(path).Length, modified_utc = File.GetLastWriteTimeUtc(path) })
            .ToArray();
        return JsonSerializer.Serialize(new
        {
            status = "Collected",
            bundle_name = "securewall_diagnostics",
            collected_at = DateTimeOffset.UtcNow,
            device = Environment.MachineName,
            os = Environment.OSVersion.VersionString,
            architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            version = Version,
            server_status = _status,
            last_heartbeat = _lastSync,
            service_uptime_seconds = Environment.TickCount64 / 1000,
            memory_bytes = Environment.WorkingSet,
            command_polling = new { interval_seconds = _commandPollSeconds, last_sync = _lastSync },
            sync_history = "Reported through browser command/session delivery records",
            errors = _lastSync == DateTimeOffset.MinValue ? new[] { "No successful synchronization recorded" } : Array.Empty<string>(),
            update_history = logs.Where(log => log.file.Contains("Update", StringComparison.OrdinalIgnoreCase)).ToArray(),
            failed_updates = Array.Empty<string>(),
            logs
        });
    }
}
/// <summary>
/// Sent to the desktop client as JSON. Payload holds raw JSON text, and Id is the key in the
/// pending results dictionary.
/// </summary>
internal sealed record DesktopCommand(string Id, string Type, string Payload);
/// <summary>
/// Posted back by the desktop client. Its Id must match a pending entry, or the reply is 404.
/// </summary>
internal sealed record DesktopCommandResult(string Id, bool Success, string Message);
