/*
 * Runs a local HTTP listener that takes JSON POST commands, checks their To and From fields
 * against the configured link identifier, and passes accepted commands to a VisiQuickBridge,
 * writing the LinkResult back as JSON. Start builds the bridge and listener under _gate and starts
 * a background accept loop, and each request is then handled on the thread pool. Bridge use is
 * counted through TryAcquireBridge and ReleaseBridge, and _bridgeIdle lets Stop, Restart and the
 * connection reset wait up to 60 seconds for running commands before a bridge is disposed. Log
 * lines go into a bounded in-memory queue and to LogReceived subscribers. Health, log and stop
 * endpoints live under /__weblink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VisiQuickWebLink
{
    public sealed class WebLinkHttpServer : IDisposable
    {
        /// <summary>
        /// Guards _running, _listener, _bridge, _config, _activeBridgeUsers and _logs; Monitor
        /// locks are reentrant, so code already holding it can still use Config and Log.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Signaled while no caller holds the bridge. It starts signaled because nothing holds it
        /// at construction, is reset by TryAcquireBridge, and is set again by ReleaseBridge when
        /// the count reaches zero.
        /// </summary>
        private readonly ManualResetEvent _bridgeIdle = new ManualResetEvent(true);
        private readonly Queue<string> _logs = new Queue<string>();
        private readonly string _configPath;
        private HttpListener _listener;
        private Thread _thread;
        private bool _running;
        private VisiQuickBridge _bridge;
        /// <summary>
        /// Number of callers between a successful TryAcquireBridge and its matching ReleaseBridge.
        /// </summary>
        private int _activeBridgeUsers;
        private WebLinkConfig _config;
        /// <summary>
        /// One serializer instance is used both to parse request bodies and to write every JSON
        /// response.
        /// </summary>
        private JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public event EventHandler<LogEventArgs> LogReceived;

        /// <summary>
        /// Both getter and setter work on clones, so callers never share the stored config object
        /// and changes on their copy have no effect until they are passed back in.
        /// </summary>
        public WebLinkConfig Config
        {
            get
            {
                lock (_gate)
                {
                    return _config.Clone();
                }
            }
            private set
            {
                lock (_gate)
                {
                    _config = value.Clone();
                }
            }
        }

        /// <summary>
        /// Empty after a successful Start, and set to the exception message by MarkStartFailed.
        /// </summary>
        public string LastStartError { get; private set; }

        public bool IsRunning
        {
            get
            {
                lock (_gate)
                {
                    return _running;
                }
            }
        }

        public WebLinkHttpServer(string configPath, WebLinkConfig config)
        {
            _configPath = configPath;
            // The setter calls Clone on the argument, so a null config throws here.
            Config = config;
        }

        public IList<string> SnapshotLogs()
        {
            lock (_gate)
            {
                // Returns a copy so callers can enumerate it without holding _gate while new lines
                // are added.
                return new List<string>(_logs).AsReadOnly();
            }
        }

        public void Start()
        {
            // Config takes the lock itself, so the snapshot is taken before entering the locked
            // block below.
            WebLinkConfig cfg = Config;
            lock (_gate)
            {
                // A second Start while running is a no-op, so two listeners are never created for
                // the same instance.
                if (_running)
                {
                    return;
                }
                try
                {
                    // Created first, so a failure while adding prefixes or starting the listener
                    // is undone by the catch below, which disposes it.
                    _bridge = new VisiQuickBridge(cfg, AppDomain.CurrentDomain.BaseDirectory);
                    _listener = new HttpListener();
                    foreach (string prefix in cfg.ListenerUrls)
                    {
                        _listener.Prefixes.Add(prefix);
                    }
                    _listener.Start();
                    // Set before the thread starts so the while condition in ListenLoop is already
                    // true when the loop begins.
                    _running = true;
                    LastStartError = "";
                    _thread = new Thread(ListenLoop);
                    _thread.IsBackground = true;
                    _thread.Start();
                }
                catch
                {
                    // Undoes a partial start so a later Start begins from a clean state, then
                    // rethrows the original exception to the caller.
                    if (_bridge != null)
                    {
                        _bridge.Dispose();
                        _bridge = null;
                    }
                    if (_listener != null)
                    {
                        try { _listener.Close(); } catch { }
                        _listener = null;
                    }
                    _running = false;
                    throw;
                }
            }
            Log("Listening on " + String.Join(", ", new List<string>(cfg.ListenerUrls).ToArray()));
            // Warm-up runs on its own thread, so Start returns without waiting for VisiQuick to
            // come up.
            if (cfg.StartVisiQuickOnWebLinkStart)
            {
                StartWarmUp();
            }
            else
            {
                Log("Warm-up: automatic VisiQuick startup is disabled for this PC.");
            }
        }

        private void StartWarmUp()
        {
            // Warm-up holds the bridge like a request does, so Stop and reset wait for it through
            // _bridgeIdle; if the listener has already stopped, acquisition fails and the thread
            // just ends.
            Thread warmup = new Thread(delegate()
            {
                try
                {
                    VisiQuickBridge bridge;
                    if (!TryAcquireBridge(out bridge))
                    {
                        return;
                    }
                    try
                    {
                        string warmupResult = bridge.WarmUp();
                        if (!String.IsNullOrEmpty(warmupResult))
                        {
                            Log("Warm-up: " + warmupResult);
                        }
                    }
                    finally
                    {
                        ReleaseBridge();
                    }
                }
                catch (Exception ex)
                {
                    Log("Warm-up failed: " + ex.Message);
                }
            });
            warmup.IsBackground = true;
            warmup.Start();
        }

        public void Stop()
        {
            // The bridge is detached under the lock so no new request can acquire it, then
            // disposed outside the lock once it is idle.
            VisiQuickBridge bridgeToDispose = null;
            lock (_gate)
            {
                _running = false;
                if (_listener != null)
                {
                    try
                    {
                        // Stop and Close are each wrapped separately so a failure in one still
                        // lets the other run; closing the listener makes the blocked GetContext in
                        // ListenLoop throw and end the loop.
                        _listener.Stop();
                    }
                    catch { }
                    try
                    {
                        _listener.Close();
                    }
                    catch { }
                    _listener = null;
                }
                if (_bridge != null)
                {
                    bridgeToDispose = _bridge;
                    _bridge = null;
                }
            }
            // The wait is done outside _gate because ReleaseBridge needs that lock to set the
            // event. On timeout the detached bridge is not disposed here, and "Listener stopped"
            // is not logged.
            bool bridgeIsIdle = _bridgeIdle.WaitOne(60000);
            if (!bridgeIsIdle)
            {
                Log("Listener stop timed out while VQDDE was still busy; bridge disposal deferred to avoid unloading native code during an active call.");
                return;
            }
            if (bridgeToDispose != null)
            {
                bridgeToDispose.Dispose();
            }
            Log("Listener stopped");
        }

        /// <summary>
        /// A null exception is recorded as "Start failed"; the listener is only marked as not
        /// running, with no cleanup of the listener or bridge.
        /// </summary>
        public void MarkStartFailed(Exception ex)
        {
            lock (_gate)
            {
                _running = false;
                LastStartError = ex == null ? "Start failed" : ex.Message;
            }
            Log("Listener start failed: " + LastStartError);
        }

        public void Restart(WebLinkConfig newConfig)
        {
            // Waits for idle before calling Stop, so a busy bridge makes Restart throw and leaves
            // the running listener and config unchanged, instead of Stop timing out partway.
            if (!_bridgeIdle.WaitOne(60000))
            {
                throw new InvalidOperationException("VQDDE is still busy after 60 seconds; restart was not performed to avoid unloading native code during an active command.");
            }
            Stop();
            WebLinkConfig cfg;
            lock (_gate)
            {
                // The setter stores a clone and the getter returns another, so cfg is a private
                // copy of the new settings.
                Config = newConfig;
                cfg = Config;
            }
            // The new config is saved before Start, so it stays on disk even if Start then throws.
            cfg.Save(_configPath);
            Start();
        }

        public bool ResetVisiQuickConnection(out string message)
        {
            return ResetVisiQuickConnection("manual tray request", out message);
        }

        /// <summary>
        /// Replaces the bridge with a new one built from the current config: detach, wait for idle,
        /// dispose, create, install. Returns false with a message when the listener is not running,
        /// when the old bridge stays busy, or when creation or disposal throws.
        /// </summary>
        private bool ResetVisiQuickConnection(string reason, out string message)
        {
            Log("VisiQuick connection reset requested: " + reason);
            VisiQuickBridge oldBridge = null;
            WebLinkConfig cfg = Config;
            lock (_gate)
            {
                if (!_running)
                {
                    message = "WebLink listener is not active.";
                    Log("VisiQuick connection reset skipped: " + message);
                    return false;
                }
                // Detaching first means requests arriving during the reset get a 503 instead of
                // using the bridge that is about to be disposed.
                oldBridge = _bridge;
                _bridge = null;
            }

            bool oldBridgeIsIdle = _bridgeIdle.WaitOne(60000);
            if (!oldBridgeIsIdle)
            {
                // On timeout the old bridge is put back, unless another bridge was installed in
                // the meantime, so the listener keeps working.
                lock (_gate)
                {
                    if (_bridge == null)
                    {
                        _bridge = oldBridge;
                    }
                }
                message = "VQDDE is still busy after 60 seconds; reset was not performed to avoid unloading native code during an active command.";
                Log("VisiQuick connection reset aborted: " + message);
                return false;
            }
            try
            {
                if (oldBridge != null)
                {
                    Log("VisiQuick connection reset: disposing current VQDDE bridge | " + oldBridge.DiagnosticsSummary());
                    oldBridge.Dispose();
                }

                // Built outside the lock; if Stop ran during the reset, the new bridge is disposed
                // at once rather than installed on a stopped listener.
                VisiQuickBridge newBridge = new VisiQuickBridge(cfg, AppDomain.CurrentDomain.BaseDirectory);
                lock (_gate)
                {
                    if (!_running)
                    {
                        newBridge.Dispose();
                        message = "WebLink listener stopped during reset.";
                        Log("VisiQuick connection reset stopped: " + message);
                        return false;
                    }
                    _bridge = newBridge;
                    // Re-signals idle because the new bridge has no users yet.
                    _bridgeIdle.Set();
                }

                message = "VisiQuick connection has been reset.";
                Log("VisiQuick connection reset completed | " + newBridge.DiagnosticsSummary());
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Log("VisiQuick connection reset failed: " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void ListenLoop()
        {
            // _running is read here without the lock; after Stop clears it, the loop ends on its
            // next check.
            while (_running)
            {
                try
                {
                    HttpListenerContext ctx = _listener.GetContext();
                    // ctx is declared inside the loop body, so each queued closure gets its own
                    // context, and the loop goes straight back to accepting while the request is
                    // handled.
                    ThreadPool.QueueUserWorkItem(delegate(object state) { Handle(ctx); });
                }
                catch (HttpListenerException)
                {
                    // An HttpListenerException during shutdown is expected when the listener
                    // closes, so it is only logged while still running.
                    if (_running)
                    {
                        Log("Listener exception");
                    }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log("Listener error: " + ex.Message);
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                // One config snapshot is used for the whole request, so a concurrent Restart
                // cannot mix old and new settings within it.
                WebLinkConfig cfg = Config;
                // CORS headers are added before any branch, so every response, including errors
                // and the preflight, carries them.
                AddCors(ctx, cfg);
                // A request with no Url is routed as "/", which falls through to the POST command
                // path.
                string path = ctx.Request.Url == null ? "/" : ctx.Request.Url.AbsolutePath;
                if (String.Equals(ctx.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    Log("CORS preflight from " + (ctx.Request.Headers["Origin"] ?? "(unknown origin)") + " to " + path);
                    ctx.Response.StatusCode = 204;
                    ctx.Response.Close();
                    return;
                }

                // The health endpoint answers any HTTP method without a token or identifier and
                // only reports whether an identifier is configured.
                if (String.Equals(path, "/__weblink/health", StringComparison.OrdinalIgnoreCase))
                {
                    Dictionary<string, object> health = new Dictionary<string, object>();
                    health["ok"] = true;
                    health["version"] = ProgramInfo.Version;
                    health["configured"] = cfg.HasIdentifier;
                    health["url"] = cfg.BaseUrl;
                    WriteJson(ctx.Response, health);
                    return;
                }
                if (String.Equals(path, "/__weblink/admin/logs", StringComparison.OrdinalIgnoreCase))
                {
                    // Admin requests are checked for a loopback caller first and then for the
                    // token, and either failure gives -403, which maps to HTTP 403.
                    if (!ValidateAdminEndpoint(ctx))
                    {
                        WriteLinkResult(ctx.Response, LinkResult.Fail(-403, "Admin endpoint only available from the local workstation"));
                        return;
                    }
                    if (!ValidateAdmin(ctx, false))
                    {
                        WriteLinkResult(ctx.Response, LinkResult.Fail(-403, "Admin token invalid"));
                        return;
                    }
                    Dictionary<string, object> logs = new Dictionary<string, object>();
                    logs["logs"] = SnapshotLogs();
                    WriteJson(ctx.Response, logs);
                    return;
                }
                if (String.Equals(path, "/__weblink/admin/stop", StringComparison.OrdinalIgnoreCase))
                {
                    if (!ValidateAdminEndpoint(ctx))
                    {
                        WriteLinkResult(ctx.Response, LinkResult.Fail(-403, "Admin endpoint only available from the local workstation"));
                        return;
                    }
                    // The stop endpoint also accepts the token as a token query parameter; the
                    // logs endpoint accepts only the header.
                    if (!ValidateAdmin(ctx, true))
                    {
                        WriteLinkResult(ctx.Response, LinkResult.Fail(-403, "Admin token invalid"));
                        return;
                    }
                    Dictionary<string, object> stopped = new Dictionary<string, object>();
                    stopped["stopping"] = true;
                    WriteJson(ctx.Response, stopped);
                    // Application exit is delayed 250 ms on a pool thread so the stopping response
                    // can reach the client first.
                    ThreadPool.QueueUserWorkItem(delegate(object state)
                    {
                        Thread.Sleep(250);
                        Application.Exit();
                    });
                    return;
                }
                // Every route below this point is a command and needs POST; the explicit 405
                // status is kept because WriteLinkResult only replaces a status that is still 200.
                if (!String.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Response.StatusCode = 405;
                    WriteLinkResult(ctx.Response, LinkResult.Fail(-405, "Use POST with application/json"));
                    return;
                }

                string body;
                using (StreamReader reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                // The whole request body is written to the log, including the From identifier.
                Log("Request JSON: " + body);
                Dictionary<string, object> request;
                try
                {
                    // DeserializeObject returns a Dictionary only for a JSON object; an array or
                    // scalar becomes null through the as cast and takes the -400 branch below.
                    request = _serializer.DeserializeObject(body) as Dictionary<string, object>;
                }
                catch (Exception ex)
                {
                    Log("Invalid JSON: " + ex.Message);
                    // -400 has no HTTP mapping, so the error is reported in the JSON body with
                    // HTTP 200.
                    ctx.Response.StatusCode = 200;
                    WriteLinkResult(ctx.Response, LinkResult.Fail(-400, "Invalid JSON object"));
                    return;
                }
                if (request == null)
                {
                    ctx.Response.StatusCode = 200;
                    WriteLinkResult(ctx.Response, LinkResult.Fail(-400, "Invalid JSON object"));
                    return;
                }

                string from = JsonValue.GetString(request, "From");
                string to = JsonValue.GetString(request, "To");
                // A missing To is accepted; a present To must equal the application name, ignoring
                // case.
                if (!String.IsNullOrEmpty(to) && !String.Equals(to, "VisiQuick WebLink", StringComparison.OrdinalIgnoreCase))
                {
                    LinkResult rejected = LinkResult.Fail(-403, "Request To field is not VisiQuick WebLink");
                    Log("Rejected: " + rejected.LinkResultString);
                    WriteLinkResult(ctx.Response, rejected);
                    return;
                }
                // Every command is refused while no identifier is configured, before From is
                // compared.
                if (!cfg.HasIdentifier)
                {
                    LinkResult rejected = LinkResult.Fail(-403, "No identifier configured");
                    Log("Rejected: no link identifier configured");
                    WriteLinkResult(ctx.Response, rejected);
                    return;
                }
                if (!cfg.MatchesIdentifier(from))
                {
                    LinkResult rejected = LinkResult.Fail(-403, "Link identifier rejected");
                    Log("Rejected identifier from '" + from + "'");
                    WriteLinkResult(ctx.Response, rejected);
                    return;
                }

                string cmd = JsonValue.GetString(request, "Cmd");
                string patientId = JsonValue.GetString(request, "PatientID");
                // A GetImageList with no PatientID is answered here as a reachability probe and
                // never touches the bridge.
                if (String.Equals(cmd, "GetImageList", StringComparison.OrdinalIgnoreCase)
                    && String.IsNullOrEmpty(patientId))
                {
                    LinkResult probe = new LinkResult();
                    probe.LinkResultCode = 0;
                    probe.LinkResultString = "OK - WebLink reachable";
                    probe.ImageData = "";
                    Log("Connection probe accepted for '" + from + "'");
                    WriteJson(ctx.Response, probe);
                    return;
                }
                // GetImage is not turned into a command string for the log.
                if (String.Equals(cmd, "GetImage", StringComparison.OrdinalIgnoreCase))
                {
                    Log("VQDDE command: GetImage via internal WM_COPYDATA receiver");
                }
                else
                {
                    Log("VQDDE command: " + VisiQuickCommandBuilder.BuildCommand(request));
                }
                VisiQuickBridge bridge;
                // The bridge is released by ExecuteWithDiagnostics in its finally block, so every
                // path after a successful acquire releases it.
                if (!TryAcquireBridge(out bridge))
                {
                    WriteLinkResult(ctx.Response, LinkResult.Fail(-503, "WebLink listener is stopping or not active"));
                    return;
                }
                LinkResult result = ExecuteWithDiagnostics(cmd, request, bridge, false);
                result = LogImageTransportState(cmd, request, result);
                WriteLinkResult(ctx.Response, result);
            }
            catch (Exception ex)
            {
                // Disconnects detected by WriteJson arrive wrapped with BodyWritten. Other
                // disconnect-shaped exceptions are only logged, and all other errors get a -500
                // result, which is sent with HTTP 200. If writing that result fails as well, the
                // response is just closed.
                WebLinkClientDisconnectException clientDisconnect = ex as WebLinkClientDisconnectException;
                if (clientDisconnect != null)
                {
                    Log(clientDisconnect.BodyWritten
                        ? "Client closed the connection after the WebLink response body was written: " + clientDisconnect.InnerException.Message
                        : "Client disconnected before WebLink response body could be written: " + clientDisconnect.InnerException.Message);
                    SafeCloseResponse(ctx.Response);
                }
                else if (IsClientDisconnect(ex))
                {
                    Log("Client disconnected before WebLink response body could be written: " + ex.Message);
                    SafeCloseResponse(ctx.Response);
                }
                else
                {
                    try
                    {
                        Log("Request error: " + ex.Message);
                        WriteLinkResult(ctx.Response, LinkResult.Fail(-500, ex.Message));
                    }
                    catch
                    {
                        SafeCloseResponse(ctx.Response);
                    }
                }
            }
        }

        /// <summary>
        /// The caller must already hold the bridge; it is released in finally even when Execute
        /// throws, in which case nothing is logged here and the exception goes up to Handle.
        /// retryAfterReset only changes the log prefix.
        /// </summary>
        private LinkResult ExecuteWithDiagnostics(string cmdName, Dictionary<string, object> request, VisiQuickBridge bridge, bool retryAfterReset)
        {
            LinkResult result;
            string diagnostics = "";
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                result = bridge.Execute(request);
                if (String.Equals(cmdName, "GetImage", StringComparison.OrdinalIgnoreCase)
                    && result != null
                    && result.LinkResultCode < 0)
                {
                    // Bridge diagnostics are collected only for a failed GetImage, while the
                    // bridge is still held.
                    diagnostics = bridge.DiagnosticsSummary();
                }
            }
            finally
            {
                ReleaseBridge();
            }
            // The elapsed time also covers the diagnostics call and the release.
            stopwatch.Stop();
            LogVqddeResult(cmdName, result, stopwatch.ElapsedMilliseconds, diagnostics, retryAfterReset);
            return result;
        }

        private void LogVqddeResult(string cmdName, LinkResult result, long elapsedMilliseconds, string bridgeDiagnostics, bool retryAfterReset)
        {
            string prefix = retryAfterReset ? "VQDDE retry result: " : "VQDDE result: ";
            if (String.Equals(cmdName, "GetImage", StringComparison.OrdinalIgnoreCase))
            {
                // For GetImage only the length of ImageData is logged, not the image data, and a
                // null result is logged as code -500.
                int imageLength = result == null || result.ImageData == null ? 0 : result.ImageData.Length;
                int code = result == null ? -500 : result.LinkResultCode;
                string message = result == null ? "(no result)" : result.LinkResultString;
                Log(prefix + code + " " + message + " | ImageData chars: " + imageLength + " | " + elapsedMilliseconds + " ms");
                if (!String.IsNullOrEmpty(bridgeDiagnostics))
                {
                    Log("VQDDE diagnostics after GetImage failure: " + bridgeDiagnostics);
                }
            }
            else
            {
                Log(prefix + result.LinkResultCode + " " + result.LinkResultString + " | " + elapsedMilliseconds + " ms");
            }
        }

        /// <summary>
        /// Only logs; the result is returned unchanged on every path, and no reset is triggered.
        /// </summary>
        private LinkResult LogImageTransportState(string cmdName, Dictionary<string, object> request, LinkResult result)
        {
            if (!String.Equals(cmdName, "GetImage", StringComparison.OrdinalIgnoreCase)
                || !IsImageTransportFailure(result))
            {
                if (String.Equals(cmdName, "GetImage", StringComparison.OrdinalIgnoreCase)
                    && result != null
                    && result.LinkResultCode == 0
                    && !String.IsNullOrEmpty(result.ImageData))
                {
                    Log("Image transport is healthy after GetImage success.");
                }
                return result;
            }

            Log("Image transport failure recorded; automatic reset is disabled to avoid closing VisiQuick during PMS polling. Use the tray action 'Reset VisiQuick connection' if the transport remains stuck. key=" + BuildImageTransportFailureKey(request));
            return result;
        }

        /// <summary>
        /// True only for code -408 whose message contains one of three phrases, ignoring case: -408
        /// "WM_COPYDATA timeout" gives true, -408 "busy" gives false, and -500 "no image data"
        /// gives false.
        /// </summary>
        internal static bool IsImageTransportFailure(LinkResult result)
        {
            if (result == null || result.LinkResultCode != -408)
            {
                return false;
            }
            string message = result.LinkResultString ?? "";
            return message.IndexOf("WM_COPYDATA", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("did not return", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("no image data", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The image key is the first non-empty value of ImageSearch, ImageID, ImageId and PhotoID.
        /// Example: {PatientID:"P1", ImageID:"7"} gives "patient=P1; image=7; byId=False".
        /// </summary>
        private static string BuildImageTransportFailureKey(Dictionary<string, object> request)
        {
            string patientId = JsonValue.GetString(request, "PatientID");
            string imageKey = JsonValue.GetString(request, "ImageSearch");
            if (String.IsNullOrEmpty(imageKey)) imageKey = JsonValue.GetString(request, "ImageID");
            if (String.IsNullOrEmpty(imageKey)) imageKey = JsonValue.GetString(request, "ImageId");
            if (String.IsNullOrEmpty(imageKey)) imageKey = JsonValue.GetString(request, "PhotoID");
            bool byId = JsonValue.GetBool(request, "ByID", false);
            return "patient=" + EmptyForLog(patientId) + "; image=" + EmptyForLog(imageKey) + "; byId=" + byId.ToString();
        }

        private static string EmptyForLog(string value)
        {
            return String.IsNullOrEmpty(value) ? "(empty)" : value;
        }

        /// <summary>
        /// Walks the whole inner-exception chain, so a disconnect wrapped in other exceptions is
        /// still found; an HttpListenerException matches on either of the two listed error codes or
        /// on its message.
        /// </summary>
        private static bool IsClientDisconnect(Exception ex)
        {
            while (ex != null)
            {
                IOException ioEx = ex as IOException;
                if (ioEx != null && IsClientDisconnectMessage(ioEx.Message))
                {
                    return true;
                }
                HttpListenerException httpEx = ex as HttpListenerException;
                if (httpEx != null)
                {
                    if (httpEx.ErrorCode == 64 || httpEx.ErrorCode == 109 || IsClientDisconnectMessage(httpEx.Message))
                    {
                        return true;
                    }
                }
                ex = ex.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Matches by message text ignoring case, so it depends on the wording of the system's
        /// messages; null or empty text never matches.
        /// </summary>
        private static bool IsClientDisconnectMessage(string message)
        {
            if (String.IsNullOrEmpty(message))
            {
                return false;
            }
            return message.IndexOf("network name is no longer available", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("specified network name is no longer available", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("pipe is being closed", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("broken pipe", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Fails when the listener is stopped or no bridge is installed, for example during a
        /// reset. Each success raises the user count and resets _bridgeIdle, and must be paired
        /// with exactly one ReleaseBridge.
        /// </summary>
        private bool TryAcquireBridge(out VisiQuickBridge bridge)
        {
            lock (_gate)
            {
                bridge = _bridge;
                if (!_running || bridge == null)
                {
                    return false;
                }
                _activeBridgeUsers++;
                _bridgeIdle.Reset();
                return true;
            }
        }

        /// <summary>
        /// The count never goes below zero, and the idle event is set only when the last user
        /// releases.
        /// </summary>
        private void ReleaseBridge()
        {
            lock (_gate)
            {
                if (_activeBridgeUsers > 0)
                {
                    _activeBridgeUsers--;
                }
                if (_activeBridgeUsers == 0)
                {
                    _bridgeIdle.Set();
                }
            }
        }

        /// <summary>
        /// The header token wins; the query string is read only when the header is empty and
        /// allowQueryFallback is true.
        /// </summary>
        private bool ValidateAdmin(HttpListenerContext ctx, bool allowQueryFallback)
        {
            WebLinkConfig cfg = Config;
            string suppliedToken = ctx.Request.Headers["X-WebLink-Admin-Token"];
            if (String.IsNullOrEmpty(suppliedToken))
            {
                if (allowQueryFallback)
                {
                    suppliedToken = ctx.Request.QueryString["token"];
                }
            }
            // An empty supplied or configured token compares as unequal, so with no AdminToken set
            // every admin request is refused.
            return FixedTimeEquals(suppliedToken, cfg.AdminToken);
        }

        /// <summary>
        /// Only a loopback remote address passes, and a request with no remote endpoint is refused.
        /// </summary>
        private static bool ValidateAdminEndpoint(HttpListenerContext ctx)
        {
            IPEndPoint endpoint = ctx.Request.RemoteEndPoint;
            if (endpoint == null || endpoint.Address == null)
            {
                return false;
            }
            return IPAddress.IsLoopback(endpoint.Address);
        }

        /// <summary>
        /// The loop always runs to the longer length and ORs every difference together, so the time
        /// depends on the lengths and not on where the first mismatch is. Example: "abc" and "abd"
        /// give diff = 'c'^'d' = 7, so false; "ab" and "ab\0" give diff = 2^3 = 1, so false even
        /// though the padding matches.
        /// </summary>
        internal static bool FixedTimeEquals(string left, string right)
        {
            if (String.IsNullOrEmpty(left) || String.IsNullOrEmpty(right))
            {
                return false;
            }
            int diff = left.Length ^ right.Length;
            int max = Math.Max(left.Length, right.Length);
            for (int i = 0; i < max; i++)
            {
                char leftChar = i < left.Length ? left[i] : '\0';
                char rightChar = i < right.Length ? right[i] : '\0';
                diff |= leftChar ^ rightChar;
            }
            return diff == 0;
        }

        /// <summary>
        /// An empty AllowedOrigin acts as "*". A listed Origin is echoed back; a request with no
        /// Origin header also passes and gets an empty echo. The private-network header is sent
        /// only for an allowed origin when the bind is loopback or the origin list is explicit, so
        /// "*" with a non-loopback bind gets none.
        /// </summary>
        private void AddCors(HttpListenerContext ctx, WebLinkConfig config)
        {
            HttpListenerResponse response = ctx.Response;
            string origin = ctx.Request.Headers["Origin"] ?? "";
            string allowed = String.IsNullOrEmpty(config.AllowedOrigin) ? "*" : config.AllowedOrigin;
            bool loopbackBind = IsLoopbackBind(config.BindAddress);
            bool wildcardOrigin = String.Equals(allowed, "*", StringComparison.OrdinalIgnoreCase);
            bool allowOrigin = wildcardOrigin || OriginAllowed(origin, allowed);
            if (allowOrigin)
            {
                response.Headers["Access-Control-Allow-Origin"] = wildcardOrigin ? "*" : origin;
            }
            response.Headers["Access-Control-Allow-Methods"] = "POST, GET, OPTIONS";
            response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Requested-With";
            if (allowOrigin && (loopbackBind || !wildcardOrigin))
            {
                response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }
            response.Headers["Access-Control-Max-Age"] = "86400";
            response.Headers["Vary"] = "Origin, Access-Control-Request-Private-Network";
        }

        /// <summary>
        /// Only these three literal forms count as loopback; other loopback addresses are not
        /// recognized.
        /// </summary>
        private static bool IsLoopbackBind(string bindAddress)
        {
            return String.Equals(bindAddress, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || String.Equals(bindAddress, "localhost", StringComparison.OrdinalIgnoreCase)
                || String.Equals(bindAddress, "::1", StringComparison.OrdinalIgnoreCase);
        }

        private static bool OriginAllowed(string origin, string allowedOrigins)
        {
            if (String.IsNullOrEmpty(origin))
            {
                return true;
            }
            string[] allowed = allowedOrigins.Split(',');
            for (int i = 0; i < allowed.Length; i++)
            {
                if (String.Equals(origin, allowed[i].Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The content length is set before writing. A failed write closes the response and
        /// rethrows, wrapped with BodyWritten false when it is a disconnect; a failed Close after a
        /// full write is wrapped with BodyWritten true.
        /// </summary>
        private void WriteJson(HttpListenerResponse response, object value)
        {
            string json = _serializer.Serialize(value);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json; charset=utf-8";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = bytes.Length;
            try
            {
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Flush();
            }
            catch (Exception ex)
            {
                SafeCloseResponse(response);
                if (IsClientDisconnect(ex))
                {
                    throw new WebLinkClientDisconnectException(false, ex);
                }
                throw;
            }
            try
            {
                response.Close();
            }
            catch (Exception ex)
            {
                if (IsClientDisconnect(ex))
                {
                    throw new WebLinkClientDisconnectException(true, ex);
                }
                throw;
            }
        }

        private static void SafeCloseResponse(HttpListenerResponse response)
        {
            try
            {
                if (response != null)
                {
                    response.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// The status is changed only while it is still 200, so a status set earlier, such as 405,
        /// is kept. A null result is sent with status 200.
        /// </summary>
        private void WriteLinkResult(HttpListenerResponse response, LinkResult result)
        {
            if (response.StatusCode == 200)
            {
                response.StatusCode = HttpStatusFromLinkResult(result == null ? 0 : result.LinkResultCode);
            }
            WriteJson(response, result);
        }

        /// <summary>
        /// Non-negative codes and unmapped negatives such as -400, -408 and -500 all become HTTP
        /// 200, with the error carried only in the JSON body.
        /// </summary>
        private static int HttpStatusFromLinkResult(int code)
        {
            if (code >= 0)
            {
                return 200;
            }
            if (code == -403)
            {
                return 403;
            }
            if (code == -405)
            {
                return 405;
            }
            if (code == -503)
            {
                return 503;
            }
            return 200;
        }

        private void Log(string message)
        {
            // Lines use local time, and the same text goes both to the ring and to subscribers.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message;
            lock (_gate)
            {
                _logs.Enqueue(line);
                // The ring size is read on every call, so a smaller LogRingSize takes effect on
                // the next log line. The default size is the fallback before any config exists.
                int maxLines = WebLinkConfig.NormalizeLogRingSize(_config == null ? WebLinkConfig.DefaultLogRingSize : _config.LogRingSize);
                while (_logs.Count > maxLines)
                {
                    _logs.Dequeue();
                }
            }
            // Handlers run outside the lock, one at a time; each handler's exception is swallowed
            // so one subscriber cannot stop the others or fail the request that logged.
            EventHandler<LogEventArgs> handler = LogReceived;
            if (handler != null)
            {
                LogEventArgs args = new LogEventArgs(line);
                foreach (Delegate invocation in handler.GetInvocationList())
                {
                    EventHandler<LogEventArgs> target = invocation as EventHandler<LogEventArgs>;
                    if (target != null)
                    {
                        try
                        {
                            target(this, args);
                        }
                        catch { }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks a client disconnect found while writing a response; BodyWritten tells whether the body
    /// was fully written before it happened, and the message is copied from the inner exception.
    /// </summary>
    internal sealed class WebLinkClientDisconnectException : IOException
    {
        public bool BodyWritten { get; private set; }

        public WebLinkClientDisconnectException(bool bodyWritten, Exception innerException)
            : base(innerException == null ? "Client disconnected." : innerException.Message, innerException)
        {
            BodyWritten = bodyWritten;
        }
    }

    /// <summary>
    /// Carries one timestamped log line, exactly as it was stored in the log ring.
    /// </summary>
    public sealed class LogEventArgs : EventArgs
    {
        public string Line { get; private set; }

        public LogEventArgs(string line)
        {
            Line = line;
        }
    }
}
