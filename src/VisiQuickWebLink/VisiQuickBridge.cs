/*
 * Loads a native command DLL at runtime, passes command strings built from JSON requests to it,
 * and wraps each native result code and text in a LinkResult. The DLL, its INI file and the
 * VisiQuick executable are found by searching the config, the install directory, INI profile
 * sections and fixed fallbacks. Execute is the entry point. Most commands run under one lock
 * through EnsureLoaded and then ExecuteCommandWithStartupRetry. GetImage first creates a receiver
 * window, puts its handle in the command, then locks, runs the command and waits on that window
 * for image bytes. Passive commands are refused with -503 unless init has already succeeded or a
 * matching process is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VisiQuickWebLink
{
    public sealed class VisiQuickBridge : IDisposable
    {
        /// <summary>
        /// Limit checked in ExecuteCommandWithStartupRetry before each native call; a longer
        /// command returns -400 with its own message and never reaches the DLL.
        /// </summary>
        private const int MaxVqddeCommandChars = 65535;
        private readonly WebLinkConfig _config;
        private readonly string _installDirectory;
        /// <summary>
        /// Set by LoadLibrary in EnsureLoaded and kept after a failed init, so a later EnsureLoaded
        /// reuses the loaded module instead of loading it again; only Dispose frees it and sets it
        /// back to zero.
        /// </summary>
        private IntPtr _dllHandle = IntPtr.Zero;
        /// <summary>
        /// Export delegates are rebound by GetFunction on every EnsureLoaded call that gets past
        /// loading. EnsureLoaded returns -9002 when the command or error-buffer export is missing,
        /// so every caller that reaches _command has already seen a non-negative load result.
        /// </summary>
        private VisiInitDelegate _init;
        private VisiInitIniDelegate _initIni;
        private VisiCommandDelegate _command;
        private VisiGetErrorStrBufDelegate _getErrorBuf;
        private VisiExitDelegate _exit;
        /// <summary>
        /// Becomes true only after a non-negative native init result. From then on EnsureLoaded
        /// returns 0 at once and passive commands skip the running-process check.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Serializes every native call and the process-wide PATH and current-directory changes
        /// made in EnsureLoaded. DiagnosticsSummary reads the fields without taking it.
        /// </summary>
        private readonly object _commandGate = new object();
        /// <summary>
        /// Text from the most recent failed LoadLibrary attempt. Callers use it as the fallback
        /// message when EnsureLoaded is negative. It is not cleared when a later load succeeds.
        /// </summary>
        private string _lastLoadError = "";
        /// <summary>
        /// Local time of the last successful init. MinValue means init has never succeeded:
        /// DiagnosticsSummary then prints never, and the retry check treats the huge elapsed time
        /// as outside its window.
        /// </summary>
        private DateTime _lastVqddeInit = DateTime.MinValue;
        /// <summary>
        /// One text line per GetImage request, cleared at the start of each ExecuteGetImage. So
        /// diagnostics only show attempts from the most recent image request.
        /// </summary>
        private string _lastGetImageTrace = "";

        /// <summary>
        /// Only stores its arguments. No file, process or DLL access happens until a command,
        /// WarmUp or DiagnosticsSummary runs.
        /// </summary>
        public VisiQuickBridge(WebLinkConfig config, string installDirectory)
        {
            _config = config;
            _installDirectory = installDirectory;
        }

        /// <summary>
        /// Returns a LinkResult in every case: a -400, -503 or load error code, or the native
        /// command result with its normalized text. ImageData is filled only on the GetImage path.
        /// </summary>
        public LinkResult Execute(Dictionary<string, object> request)
        {
            string cmdName = JsonValue.GetString(request, "Cmd");
            // GetImage is routed before the lock because ExecuteGetImage creates its receiver
            // window and builds the command first, then takes the same lock itself.
            if (string.Equals(cmdName, "GetImage", StringComparison.OrdinalIgnoreCase))
            {
                return ExecuteGetImage(request);
            }

            lock (_commandGate)
            {
                // GetModalityList can try several candidate command strings, so it has its own
                // loop. It is still called inside this lock, and the lock is re-entrant for the
                // same thread.
                if (string.Equals(cmdName, "GetModalityList", StringComparison.OrdinalIgnoreCase))
                {
                    return ExecuteGetModalityList(request);
                }

                // An empty command text means the builder could not map the request. The call
                // fails with -400 before the DLL is touched.
                string commandText = VisiQuickCommandBuilder.BuildCommand(request);
                if (String.IsNullOrEmpty(commandText))
                {
                    return LinkResult.Fail(-400, "Unsupported or incomplete command: " + cmdName);
                }

                // Checked before EnsureLoaded, which runs the native init, so a passive read never
                // initializes the bridge while VisiQuick is down. Non-passive commands skip this
                // check and go straight to loading.
                if (IsPassiveVisiQuickCommand(cmdName) && !CanRunPassiveCommandWithoutStartingVisiQuick())
                {
                    return LinkResult.Fail(-503, "VisiQuick is not running");
                }

                // Negative load codes are passed through unchanged. The message comes from the
                // DLL's error buffer if it has text, otherwise from the stored load error,
                // otherwise from the generic text.
                int initResult = EnsureLoaded();
                if (initResult < 0)
                {
                    return LinkResult.Fail(initResult,
                        GetLastErrorText(String.IsNullOrEmpty(_lastLoadError)
                            ? "Unable to load or initialize vqdde32.dll."
                            : _lastLoadError));
                }

                string resultText;
                // The native call can run twice here when it fails soon after init; resultText
                // holds the text of the last call only.
                int result = ExecuteCommandWithStartupRetry(cmdName, commandText, out resultText);
                bool imageListCommand = VisiQuickCommandBuilder.IsImageListCommand(cmdName);

                if (imageListCommand)
                {
                    // Image-list results are normalized even when the code is negative, and they
                    // may end up empty.
                    resultText = VisiQuickCommandBuilder.NormalizeImageListResult(cmdName, result, resultText);
                }

                // Non-list commands never return empty text: success becomes OK, and failure
                // becomes the DLL's error text or a generic message. Image-list commands keep
                // whatever the normalization produced.
                if (String.IsNullOrEmpty(resultText) && !imageListCommand)
                {
                    resultText = result >= 0 ? "OK" : GetLastErrorText("VisiQuick command failed.");
                }

                return new LinkResult
                {
                    LinkResultCode = result,
                    LinkResultString = resultText,
                    ImageData = ""
                };
            }
        }

        /// <summary>
        /// Loads and initializes the DLL ahead of the first request, under the same lock as the
        /// commands. It reports status as text, never as a code, and turns any exception into a
        /// message.
        /// </summary>
        public string WarmUp()
        {
            lock (_commandGate)
            {
                try
                {
                    int initResult = EnsureLoaded();
                    if (initResult < 0)
                    {
                        return GetLastErrorText(String.IsNullOrEmpty(_lastLoadError)
                            ? "Unable to load or initialize vqdde32.dll."
                            : _lastLoadError);
                    }

                    return "VQDDE initialized. VisiQuick startup and routing are handled by VQDDE.";
                }
                catch (Exception ex)
                {
                    return "VisiQuick warm-up failed: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Builds a one-line key=value report by resolving the paths and INI settings again on each
        /// call rather than reading cached state. It takes no lock. Missing values show as (empty),
        /// and any exception becomes the unavailable message.
        /// </summary>
        public string DiagnosticsSummary()
        {
            try
            {
                string dllPath = ResolveDllPath();
                string iniPath = ResolveVqddeIniPath();
                string baseDir = ResolveVqddeBaseDirectory(dllPath);
                VqddePathSettings settings = ReadVqddePathSettings(iniPath);
                string exePath = ResolveVisiQuickExecutableFromSettings(settings);
                // Processes are only counted when an executable path was resolved; otherwise the
                // count is 0 without a process query.
                int matchingProcesses = String.IsNullOrEmpty(exePath) ? 0 : CountMatchingProcesses(exePath);
                string clientName = Environment.GetEnvironmentVariable("CLIENTNAME") ?? "";

                return "initialized=" + _initialized
                    + "; dll=" + EmptyForLog(dllPath)
                    + "; ini=" + EmptyForLog(iniPath)
                    + "; baseDir=" + EmptyForLog(baseDir)
                    + "; vqExe=" + EmptyForLog(exePath)
                    + "; matchingVQProcesses=" + matchingProcesses.ToString(CultureInfo.InvariantCulture)
                    + "; user=" + Environment.UserDomainName + "\\" + Environment.UserName
                    + "; machine=" + Environment.MachineName
                    + "; client=" + EmptyForLog(clientName)
                    + "; session=" + Process.GetCurrentProcess().SessionId.ToString(CultureInfo.InvariantCulture)
                    + "; lastInitUtc=" + (_lastVqddeInit == DateTime.MinValue ? "never" : _lastVqddeInit.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                    + "; getImageTrace=" + EmptyForLog(_lastGetImageTrace);
            }
            catch (Exception ex)
            {
                return "diagnostics unavailable: " + ex.Message;
            }
        }

        /// <summary>
        /// Calls the exit export only when init succeeded. Any exception from it is ignored, so
        /// FreeLibrary still runs on the loaded handle.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_initialized && _exit != null)
                {
                    _exit();
                }
            }
            catch
            {
            }

            if (_dllHandle != IntPtr.Zero)
            {
                FreeLibrary(_dllHandle);
                _dllHandle = IntPtr.Zero;
            }
        }


        /// <summary>
        /// Runs the candidate command strings in order. It returns the first success whose
        /// normalized text is non-empty. A negative result stops the loop at once, while a success
        /// with empty text moves on to the next candidate.
        /// </summary>
        private LinkResult ExecuteGetModalityList(Dictionary<string, object> request)
        {
            List<string> candidates = VisiQuickCommandBuilder.BuildModalityListCommandCandidates(request);
            if (candidates.Count == 0)
            {
                return LinkResult.Fail(-400, "Unsupported or incomplete command: GetModalityList");
            }

            // GetModalityList is always passive, so the running-process check applies here without
            // testing the command name.
            if (!CanRunPassiveCommandWithoutStartingVisiQuick())
            {
                return LinkResult.Fail(-503, "VisiQuick is not running");
            }

            int initResult = EnsureLoaded();
            if (initResult < 0)
            {
                return LinkResult.Fail(initResult,
                    GetLastErrorText(String.IsNullOrEmpty(_lastLoadError)
                        ? "Unable to load or initialize vqdde32.dll."
                        : _lastLoadError));
            }

            // These starting values are always overwritten, because the loop body runs at least
            // once after the empty-list check above.
            int lastResult = -408;
            string lastText = "";
            bool sawNonNegativeResult = false;

            for (int i = 0; i < candidates.Count; i++)
            {
                lastResult = ExecuteCommandWithStartupRetry("GetModalityList", candidates[i], out lastText);
                lastText = VisiQuickCommandBuilder.NormalizeImageListResult("GetModalityList", lastResult, lastText);
                // Reflects only the latest candidate, not whether any earlier candidate succeeded.
                sawNonNegativeResult = lastResult >= 0;

                if (lastResult < 0)
                {
                    break;
                }

                if (!String.IsNullOrEmpty(lastText))
                {
                    return new LinkResult
                    {
                        LinkResultCode = lastResult,
                        LinkResultString = lastText,
                        ImageData = ""
                    };
                }
            }

            // Fallback text is added only when the last candidate failed with empty text. If every
            // candidate succeeded with empty text, the result is the last code with an empty
            // string: with two candidates both returning 0 and no text, the caller gets 0 and "".
            if (String.IsNullOrEmpty(lastText) && !sawNonNegativeResult)
            {
                lastText = lastResult >= 0 ? "OK" : GetLastErrorText("VisiQuick command failed.");
            }

            return new LinkResult
            {
                LinkResultCode = lastResult,
                LinkResultString = lastText,
                ImageData = ""
            };
        }

        /// <summary>
        /// Image bytes come back through the receiver window rather than the command's return
        /// value. The window is therefore created before the command text is built, because its
        /// handle goes into that text, and it stays alive through the wait inside the lock.
        /// </summary>
        private LinkResult ExecuteGetImage(Dictionary<string, object> request)
        {
            // FullImage defaults to true and is passed to the JPEG conversion. ByID defaults to
            // whether an explicit image id key is present, and it only chooses the wait timeout
            // and the failure message.
            bool fullImage = JsonValue.GetBool(request, "FullImage", true);
            bool byIdTimeouts = JsonValue.GetBool(request, "ByID", HasExplicitImageIdRequest(request));
            // A request with a PatientID but no usable image reference ends here with code 0 and
            // empty text and data. This happens before any window is created or the DLL is loaded.
            if (IsEmptyGetImageRequest(request))
            {
                return new LinkResult
                {
                    LinkResultCode = 0,
                    LinkResultString = "",
                    ImageData = ""
                };
            }

            int lastResult;
            string lastText;
            // Cleared for each request, so DiagnosticsSummary describes only the most recent
            // GetImage.
            _lastGetImageTrace = "";

            using (ImageReceiverWindow imageReceiver = new ImageReceiverWindow())
            {
                string commandText = VisiQuickCommandBuilder.BuildGetImageCommand(request, imageReceiver.Handle);
                if (String.IsNullOrEmpty(commandText))
                {
                    return LinkResult.Fail(-400, "Unsupported or incomplete command: GetImage");
                }

                lock (_commandGate)
                {
                    // GetImage is passive, so without a prior init it also needs a matching
                    // running process; otherwise it fails with -503.
                    if (!CanRunPassiveCommandWithoutStartingVisiQuick())
                    {
                        return LinkResult.Fail(-503, "VisiQuick is not running");
                    }

                    LinkResult candidate = TryExecuteGetImageCommand(
                        request,
                        imageReceiver,
                        commandText,
                        fullImage,
                        byIdTimeouts,
                        out lastResult,
                        out lastText);
                    // A non-null candidate is final: a success with data, an init failure, a
                    // command failure or a conversion failure. Null means the command succeeded
                    // but no image bytes arrived.
                    if (candidate != null)
                    {
                        return candidate;
                    }

                    // A generic command text, either empty or OK, is replaced by a message that
                    // depends on ByID. A capture error or DLL text is kept. Every path here
                    // returns -408.
                    if (String.IsNullOrEmpty(lastText) || String.Equals(lastText, "OK", StringComparison.OrdinalIgnoreCase))
                    {
                        if (byIdTimeouts)
                        {
                            lastText = "GetImage did not return WM_COPYDATA image data for the exact ImageID. Check ImageID, ByID, and whether VisiQuick can open the image.";
                        }
                        else
                        {
                            lastText = "GetImage did not return WM_COPYDATA image data. Check ImageSearch/ImageID, ByID, and whether VisiQuick can open the image.";
                        }
                    }

                    return LinkResult.Fail(-408, lastText);
                }
            }
        }

        /// <summary>
        /// Returns a LinkResult for every outcome that ends the request, and returns null only when
        /// the command succeeded but no bytes were captured. lastResult and lastText are set on
        /// every path, so the caller can build its -408 message from them.
        /// </summary>
        private LinkResult TryExecuteGetImageCommand(
            Dictionary<string, object> request,
            ImageReceiverWindow imageReceiver,
            string commandText,
            bool fullImage,
            bool byIdTimeouts,
            out int lastResult,
            out string lastText)
        {
            lastResult = -408;
            lastText = "";

            int initResult = EnsureLoaded();
            if (initResult < 0)
            {
                return LinkResult.Fail(initResult,
                    GetLastErrorText(String.IsNullOrEmpty(_lastLoadError)
                        ? "Unable to load or initialize vqdde32.dll."
                        : _lastLoadError));
            }

            // The capture is reset before the native call rather than after it, so the reset
            // cannot discard anything delivered in reply to this command.
            imageReceiver.ResetCapture();
            lastResult = ExecuteCommandWithStartupRetry("GetImage", commandText, out lastText);

            if (lastResult < 0)
            {
                if (String.IsNullOrEmpty(lastText))
                {
                    lastText = GetLastErrorText("VisiQuick GetImage command failed.");
                }

                AppendGetImageTrace(commandText, lastResult, lastText, "command failed");
                return LinkResult.Fail(lastResult, lastText);
            }

            // Waits 4000 ms for by-ID requests and 8000 ms otherwise. See GetImageWaitTimeout.
            ImageCaptureResult capture = imageReceiver.WaitForImage(GetImageWaitTimeout(byIdTimeouts));
            if (capture.Data != null && capture.Data.Length > 0)
            {
                try
                {
                    // On conversion failure the native result code is dropped and the request ends
                    // with -410 and the exception message.
                    string imageData = ImageEncoding.ToJpegBase64(capture.Data, fullImage);
                    // A successful image always carries non-empty text: OK when the DLL gave none.
                    if (String.IsNullOrEmpty(lastText))
                    {
                        lastText = "OK";
                    }

                    return new LinkResult
                    {
                        LinkResultCode = lastResult,
                        LinkResultString = lastText,
                        ImageData = imageData
                    };
                }
                catch (Exception ex)
                {
                    return LinkResult.Fail(-410, "GetImage data was received, but could not be converted to JPEG/base64: " + ex.Message);
                }
            }

            // A capture error takes priority over the DLL's text in the message the caller turns
            // into -408.
            if (!String.IsNullOrEmpty(capture.Error))
            {
                lastText = capture.Error;
            }

            // The trace shows the capture error when no data array exists. When an array exists,
            // it shows the byte count, which can only be 0 here.
            AppendGetImageTrace(commandText, lastResult, lastText, capture.Data == null ? capture.Error : "data=" + capture.Data.Length.ToString(CultureInfo.InvariantCulture));
            return null;
        }

        /// <summary>
        /// Adds one attempt as "command =&gt; code text [capture]", with " || " between attempts.
        /// Appending stops once the trace is over 6000 characters, but the check runs before the
        /// add, so a trace of 5990 characters still takes one more entry of any length.
        /// </summary>
        private void AppendGetImageTrace(string commandText, int result, string resultText, string captureText)
        {
            if (_lastGetImageTrace.Length > 6000)
            {
                return;
            }

            if (_lastGetImageTrace.Length > 0)
            {
                _lastGetImageTrace += " || ";
            }

            // Both parts are flattened to one line so the diagnostics summary stays a single line.
            string safeResult = String.IsNullOrEmpty(resultText) ? "" : NormalizeForSingleLine(resultText);
            string safeCapture = String.IsNullOrEmpty(captureText) ? "" : NormalizeForSingleLine(captureText);
            _lastGetImageTrace += commandText + " => " + result.ToString(CultureInfo.InvariantCulture);
            if (!String.IsNullOrEmpty(safeResult))
            {
                _lastGetImageTrace += " " + safeResult;
            }
            if (!String.IsNullOrEmpty(safeCapture))
            {
                _lastGetImageTrace += " [" + safeCapture + "]";
            }
        }

        /// <summary>
        /// Replaces CR, LF and NUL with spaces and trims the ends; for example "Error\r\nx\0"
        /// becomes "Error  x", with the inner double space kept.
        /// </summary>
        private static string NormalizeForSingleLine(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return "";
            }

            return text.Replace("\r", " ").Replace("\n", " ").Replace("\0", " ").Trim();
        }

        /// <summary>
        /// By-ID requests name one exact image, so they wait 4000 ms. Search-style requests wait
        /// 8000 ms.
        /// </summary>
        private static int GetImageWaitTimeout(bool byIdRequest)
        {
            if (!byIdRequest)
            {
                return 8000;
            }

            return 4000;
        }

        /// <summary>
        /// Three spellings count as an explicit id. ImageSearch is not one of them, so a
        /// search-only request defaults ByID to false.
        /// </summary>
        private static bool HasExplicitImageIdRequest(Dictionary<string, object> request)
        {
            return !String.IsNullOrEmpty(JsonValue.GetString(request, "ImageID"))
                || !String.IsNullOrEmpty(JsonValue.GetString(request, "ImageId"))
                || !String.IsNullOrEmpty(JsonValue.GetString(request, "PhotoID"));
        }

        /// <summary>
        /// True only when PatientID is present and the first non-empty of ImageSearch, ImageID,
        /// ImageId and PhotoID is missing or a placeholder. A missing PatientID gives false, so the
        /// request still goes to the command builder. Because only the first non-empty key is
        /// tested, a placeholder in ImageSearch wins over a real ImageID.
        /// </summary>
        internal static bool IsEmptyGetImageRequest(Dictionary<string, object> request)
        {
            if (String.IsNullOrEmpty(JsonValue.GetString(request, "PatientID")))
            {
                return false;
            }

            string imageId = JsonValue.GetString(request, "ImageSearch");
            if (String.IsNullOrEmpty(imageId))
            {
                imageId = JsonValue.GetString(request, "ImageID");
            }

            if (String.IsNullOrEmpty(imageId))
            {
                imageId = JsonValue.GetString(request, "ImageId");
            }

            if (String.IsNullOrEmpty(imageId))
            {
                imageId = JsonValue.GetString(request, "PhotoID");
            }

            return String.IsNullOrEmpty(imageId) || VisiQuickCommandBuilder.IsNoImagePlaceholderValue(imageId);
        }

        /// <summary>
        /// Runs the native command and reads the DLL's result buffer straight after it. If the call
        /// fails within 45 seconds of init and the command is in the retry set, it sleeps 500 ms
        /// and runs once more; the second code and text replace the first, even when the second
        /// also fails.
        /// </summary>
        private int ExecuteCommandWithStartupRetry(string cmdName, string commandText, out string resultText)
        {
            if (commandText != null && commandText.Length > MaxVqddeCommandChars)
            {
                resultText = "VQDDE command is too long and was rejected before the native call.";
                return -400;
            }

            // Callers reach this line only after a non-negative EnsureLoaded, which ensures
            // _command is bound.
            int result = _command(commandText);
            resultText = ReadResultString();

            if (ShouldRetryAfterVisiQuickStartup(cmdName, result))
            {
                System.Threading.Thread.Sleep(500);
                if (commandText != null && commandText.Length > MaxVqddeCommandChars)
                {
                    resultText = "VQDDE command is too long and was rejected before the native retry.";
                    return -400;
                }

                result = _command(commandText);
                resultText = ReadResultString();
            }

            return result;
        }

        /// <summary>
        /// Retries only failures, only within 45 seconds of the last successful init, and only the
        /// passive read commands plus NewPhoto. For example, a GetImage failing 30 seconds after
        /// init is retried once, while the same failure 50 seconds after init is not.
        /// </summary>
        private bool ShouldRetryAfterVisiQuickStartup(string cmdName, int result)
        {
            if (result >= 0)
            {
                return false;
            }

            // Elapsed time uses local DateTime.Now on both sides, matching how _lastVqddeInit is
            // stored.
            if ((DateTime.Now - _lastVqddeInit).TotalSeconds > 45)
            {
                return false;
            }

            // VQDDE may be initialized before VisiQuick finishes loading the selected patient/study.
            // Retry only the commands that may fail transiently right after initialization.
            return String.Equals(cmdName, "GetImageList", StringComparison.OrdinalIgnoreCase)
                || String.Equals(cmdName, "GetModalityList", StringComparison.OrdinalIgnoreCase)
                || String.Equals(cmdName, "GetImage", StringComparison.OrdinalIgnoreCase)
                || String.Equals(cmdName, "GetXrayInfo", StringComparison.OrdinalIgnoreCase)
                || String.Equals(cmdName, "SearchTStatus", StringComparison.OrdinalIgnoreCase)
                || String.Equals(cmdName, "NewPhoto", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Commands that must not start VisiQuick: they run only when the bridge is initialized or
        /// the process is already up. This set is the retry set without NewPhoto.
        /// </summary>
        private static bool IsPassiveVisiQuickCommand(string cmdName)
        {
            return String.Equals(cmdName, "GetImageList", StringComparison.OrdinalIgnoreCase)
                || String.Equals(cmdName, "GetModalityList", StringComparison.OrdinalIgnoreCase)
                || String.Equals(cmdName, "GetImage", StringComparison.OrdinalIgnoreCase)
                || String.Equals(cmdName, "GetXrayInfo", StringComparison.OrdinalIgnoreCase)
                || String.Equals(cmdName, "SearchTStatus", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An initialized bridge allows passive commands without further checks. Otherwise each
        /// call reads the INI again and requires the resolved executable to exist and a process to
        /// be running from that exact path.
        /// </summary>
        private bool CanRunPassiveCommandWithoutStartingVisiQuick()
        {
            if (_initialized)
            {
                return true;
            }

            VqddePathSettings settings = ReadVqddePathSettings(ResolveVqddeIniPath());
            string exePath = ResolveVisiQuickExecutableFromSettings(settings);
            return !String.IsNullOrEmpty(exePath) && File.Exists(exePath) && IsProcessRunning(exePath);
        }

        /// <summary>
        /// Search order: the vqprogram file, then VisiQuick.exe in vqworkingdir, then the first
        /// VisiQuick*.exe listed there, then VisiQuick.exe in the configured VisiQuick directory.
        /// Returns empty when none exist. Paths are expanded first, so quoted or %VAR% values from
        /// the INI work.
        /// </summary>
        private string ResolveVisiQuickExecutableFromSettings(VqddePathSettings settings)
        {
            string programPath = settings == null ? "" : ExpandPath(settings.ProgramPath);
            if (!String.IsNullOrEmpty(programPath) && File.Exists(programPath))
            {
                return programPath;
            }

            string workingDir = settings == null ? "" : ExpandPath(settings.WorkingDirectory);
            if (!String.IsNullOrEmpty(workingDir) && Directory.Exists(workingDir))
            {
                string exePath = Path.Combine(workingDir, "VisiQuick.exe");
                if (File.Exists(exePath))
                {
                    return exePath;
                }

                try
                {
                    // When several files match, matches[0] is whichever the file system lists
                    // first. Listing errors are ignored and the search falls through to the
                    // configured directory.
                    string[] matches = Directory.GetFiles(workingDir, "VisiQuick*.exe");
                    if (matches.Length > 0)
                    {
                        return matches[0];
                    }
                }
                catch
                {
                }
            }

            string configured = ExpandPath(_config.VisiQuickDirectory);
            if (!String.IsNullOrEmpty(configured) && Directory.Exists(configured))
            {
                string exePath = Path.Combine(configured, "VisiQuick.exe");
                if (File.Exists(exePath))
                {
                    return exePath;
                }
            }

            return "";
        }

        private static bool IsProcessRunning(string exePath)
        {
            return CountMatchingProcesses(exePath) > 0;
        }

        /// <summary>
        /// GetProcessesByName narrows the search by file name. A process is then counted only if
        /// its main module path equals the full exe path, ignoring case. A process whose module
        /// cannot be read throws and is skipped, so it is not counted.
        /// </summary>
        private static int CountMatchingProcesses(string exePath)
        {
            if (String.IsNullOrEmpty(exePath))
            {
                return 0;
            }

            string processName = Path.GetFileNameWithoutExtension(exePath);
            Process[] processes = Process.GetProcessesByName(processName);
            int count = 0;
            try
            {
                string fullPath = Path.GetFullPath(exePath);
                for (int i = 0; i < processes.Length; i++)
                {
                    try
                    {
                        string candidate = processes[i].MainModule == null ? "" : processes[i].MainModule.FileName;
                        if (String.Equals(candidate, fullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            count++;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // Every Process object is disposed even if GetFullPath throws, because the
                // disposal sits in finally.
                for (int i = 0; i < processes.Length; i++)
                {
                    processes[i].Dispose();
                }
            }

            return count;
        }

        private static string EmptyForLog(string value)
        {
            return String.IsNullOrEmpty(value) ? "(empty)" : value;
        }

        /// <summary>
        /// Returns 0 immediately once initialized. Otherwise it returns -9000 when no DLL file is
        /// found, a -9001xxx code when loading fails, -9002 when required exports are missing, or
        /// the native init result. PATH is changed only during the call and put back on every exit
        /// after the change.
        /// </summary>
        private int EnsureLoaded()
        {
            if (_initialized)
            {
                return 0;
            }

            string dllPath = ResolveDllPath();
            if (String.IsNullOrEmpty(dllPath))
            {
                return -9000;
            }

            string baseDir = ResolveVqddeBaseDirectory(dllPath);
            string iniPath = ResolveVqddeIniPath();
            VqddePathSettings settings = ReadVqddePathSettings(iniPath);
            // The working directory comes from vqworkingdir, then the folder of vqprogram, then
            // the configured VisiQuick directory. It is used both in the search PATH and as the
            // second DLL directory.
            string workingDir = settings.WorkingDirectory;
            if (String.IsNullOrEmpty(workingDir) && !String.IsNullOrEmpty(settings.ProgramPath))
            {
                workingDir = Path.GetDirectoryName(settings.ProgramPath);
            }

            if (String.IsNullOrEmpty(workingDir))
            {
                workingDir = _config.VisiQuickDirectory;
            }
            string oldPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Builds a list of existing directories with duplicates removed. With base C:\A,
            // working C:\B and the DLL in C:\A, the list is "C:\A;C:\B", and it is placed ahead of
            // the old PATH.
            string combinedPath = BuildSearchPath(baseDir, workingDir, Path.GetDirectoryName(dllPath));

            if (!String.IsNullOrEmpty(combinedPath))
            {
                Environment.SetEnvironmentVariable("PATH", combinedPath + ";" + oldPath);
            }

            if (!String.IsNullOrEmpty(baseDir) && Directory.Exists(baseDir))
            {
                SetDllDirectory(baseDir);
            }

            // The first load attempt uses the INI/base directory as the DLL directory. If that
            // fails and the working directory exists, a second attempt uses that directory
            // instead. The result code is -9001000 minus the Win32 error, so error 126 becomes
            // -9001126. A library still loaded from an earlier failed init is reused, so its
            // handle is not overwritten.
            if (_dllHandle == IntPtr.Zero)
            {
                _dllHandle = LoadLibrary(dllPath);
            }
            if (_dllHandle == IntPtr.Zero)
            {
                // Read right after LoadLibrary, which is declared with SetLastError, so the code
                // belongs to that failed load.
                int firstError = Marshal.GetLastWin32Error();

                if (!String.IsNullOrEmpty(workingDir) && Directory.Exists(workingDir))
                {
                    SetDllDirectory(workingDir);
                    _dllHandle = LoadLibrary(dllPath);
                    if (_dllHandle == IntPtr.Zero)
                    {
                        int secondError = Marshal.GetLastWin32Error();
                        RestorePath(oldPath);
                        _lastLoadError = BuildLoadLibraryError(dllPath, secondError, "Check whether vqdde32.dll and dependent DLLs are reachable.");
                        return -9001000 - secondError;
                    }
                }
                else
                {
                    RestorePath(oldPath);
                    _lastLoadError = BuildLoadLibraryError(dllPath, firstError, "Check whether vqdde32.dll is present in WebLink\\Config.");
                    return -9001000 - firstError;
                }
            }

            // Each export is looked up by name, and a missing one leaves its delegate null. The
            // exit export is optional and is only used by Dispose.
            _init = GetFunction<VisiInitDelegate>("VISI_INIT");
            _initIni = GetFunction<VisiInitIniDelegate>("VISI_INITI");
            _command = GetFunction<VisiCommandDelegate>("VISI_COMMAND");
            _getErrorBuf = GetFunction<VisiGetErrorStrBufDelegate>("VISI_GETERRORSTRBUF");
            _exit = GetFunction<VisiExitDelegate>("VISI_EXIT");

            // Loading can go on with either init export, but both the command and error-buffer
            // exports are required.
            if ((_init == null && _initIni == null) || _command == null || _getErrorBuf == null)
            {
                RestorePath(oldPath);
                return -9002;
            }

            // VQDDE reads vqdde32.ini relative to the current working directory.
            // VisiQuick normally runs with Config as the DDE companion directory, but the host that
            // instantiates vqdde32.dll may have a different CWD. Keep VQDDE's working directory
            // on the INI/config folder while VQDDE initializes, then restore the host CWD.
            string previousCurrentDirectory = "";

            try
            {
                previousCurrentDirectory = Directory.GetCurrentDirectory();
                if (!String.IsNullOrEmpty(baseDir) && Directory.Exists(baseDir))
                {
                    Directory.SetCurrentDirectory(baseDir);
                }

                int initResult;
                // The INI-taking init is preferred when exported. It is called with a null path
                // and zero handles, so the INI location depends on the current directory set just
                // above.
                if (_initIni != null)
                {
                    initResult = _initIni(null, IntPtr.Zero, IntPtr.Zero);
                }
                else if (_init != null)
                {
                    initResult = _init(IntPtr.Zero);
                }
                else
                {
                    return -9002;
                }

                // Only a non-negative init result marks the bridge as initialized and starts the
                // retry window. A negative result leaves the DLL loaded but uninitialized, so the
                // next call runs the path setup and the init again on the loaded DLL.
                if (initResult >= 0)
                {
                    // Nothing is set on a negative init result, so the next call repeats the PATH
                    // setup and init on the DLL that is already loaded.
                    _initialized = true;
                    _lastVqddeInit = DateTime.Now;
                }

                return initResult;
            }
            finally
            {
                RestorePath(oldPath);
                try
                {
                    // An exception while restoring the directory is swallowed so it cannot replace
                    // the init result being returned.
                    if (!String.IsNullOrEmpty(previousCurrentDirectory))
                    {
                        Directory.SetCurrentDirectory(previousCurrentDirectory);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Order: configured LinkDllPath, install directory, config directory, parent of the
        /// install directory, then two fixed paths. The first candidate that expands to a rooted
        /// path of an existing file wins, so a relative LinkDllPath is skipped rather than
        /// resolved.
        /// </summary>
        private string ResolveDllPath()
        {
            List<string> candidates = new List<string>();

            if (!String.IsNullOrEmpty(_config.LinkDllPath))
            {
                candidates.Add(_config.LinkDllPath);
            }

            if (!String.IsNullOrEmpty(_installDirectory))
            {
                candidates.Add(Path.Combine(_installDirectory, "vqdde32.dll"));
            }

            if (!String.IsNullOrEmpty(_config.ConfigDirectory))
            {
                candidates.Add(Path.Combine(_config.ConfigDirectory, "vqdde32.dll"));
            }

            if (!String.IsNullOrEmpty(_installDirectory))
            {
                DirectoryInfo parent = Directory.GetParent(_installDirectory);
                if (parent != null)
                {
                    candidates.Add(Path.Combine(parent.FullName, "vqdde32.dll"));
                }
            }

            candidates.Add(@"C:\VisiQuick\vqdde32.dll");
            candidates.Add(@"C:\VisiQuick\WebLink\vqdde32.dll");

            for (int i = 0; i < candidates.Count; i++)
            {
                string expanded = ExpandPath(candidates[i]);
                if (!String.IsNullOrEmpty(expanded)
                    && Path.IsPathRooted(expanded)
                    && File.Exists(expanded))
                {
                    return Path.GetFullPath(expanded);
                }
            }

            return "";
        }

        /// <summary>
        /// Prefers the INI's folder, then the DLL's folder, then an existing config directory. From
        /// EnsureLoaded the DLL path is never empty, so the config-directory branch only applies to
        /// DiagnosticsSummary.
        /// </summary>
        private string ResolveVqddeBaseDirectory(string dllPath)
        {
            string iniPath = ResolveVqddeIniPath();
            if (!String.IsNullOrEmpty(iniPath))
            {
                return Path.GetDirectoryName(iniPath);
            }

            if (!String.IsNullOrEmpty(dllPath))
            {
                return Path.GetDirectoryName(Path.GetFullPath(dllPath));
            }

            if (!String.IsNullOrEmpty(_config.ConfigDirectory) && Directory.Exists(_config.ConfigDirectory))
            {
                return _config.ConfigDirectory;
            }

            return "";
        }

        /// <summary>
        /// Candidates: configured VqddeIniPath, install directory, config directory. Unlike the DLL
        /// search there is no rooted check and no fixed fallback, so a relative configured path is
        /// tested against the current directory.
        /// </summary>
        private string ResolveVqddeIniPath()
        {
            List<string> candidates = new List<string>();

            if (!String.IsNullOrEmpty(_config.VqddeIniPath))
            {
                candidates.Add(_config.VqddeIniPath);
            }

            if (!String.IsNullOrEmpty(_installDirectory))
            {
                candidates.Add(Path.Combine(_installDirectory, "vqdde32.ini"));
            }

            if (!String.IsNullOrEmpty(_config.ConfigDirectory))
            {
                candidates.Add(Path.Combine(_config.ConfigDirectory, "vqdde32.ini"));
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                string expanded = ExpandPath(candidates[i]);
                if (!String.IsNullOrEmpty(expanded) && File.Exists(expanded))
                {
                    return Path.GetFullPath(expanded);
                }
            }

            return "";
        }

        /// <summary>
        /// Trims whitespace, then quotes at both ends, then expands %VAR% references; for example `
        /// "%TEMP%\a.ini" ` becomes the expanded form of %TEMP%\a.ini. Null or empty input gives an
        /// empty string.
        /// </summary>
        private static string ExpandPath(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return "";
            }

            return Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        }

        /// <summary>
        /// Win32 error 193 gets an extra sentence about process architecture. Every message ends
        /// with the caller's suffix.
        /// </summary>
        private static string BuildLoadLibraryError(string dllPath, int win32, string suffix)
        {
            string error = "Unable to load vqdde32.dll from '" + dllPath + "'. Win32 error " +
                win32.ToString(CultureInfo.InvariantCulture) + ".";
            if (win32 == 193)
            {
                error += " The DLL exists but has the wrong process architecture. vqdde32.dll is 32-bit, so VisiQuick WebLink must run as a 32-bit/x86 process.";
            }

            return error + " " + suffix;
        }


        /// <summary>
        /// Layers settings in order: the [VisiQuickDDE] section, then matching user, computer and
        /// client profiles. Each layer overrides only the keys it sets non-empty, so a client
        /// profile beats a user profile. Only when no path results does it scan raw lines anywhere
        /// in the file, where later lines win. Any exception returns whatever was set so far.
        /// </summary>
        internal static VqddePathSettings ReadVqddePathSettings(string iniPath)
        {
            VqddePathSettings settings = new VqddePathSettings();
            try
            {
                if (String.IsNullOrEmpty(iniPath) || !File.Exists(iniPath))
                {
                    return settings;
                }

                string[] lines = File.ReadAllLines(iniPath, Encoding.Default);
                Dictionary<string, Dictionary<string, string>> sections = ParseIniSections(lines);

                ApplyVqddeSection(settings, GetSection(sections, "VisiQuickDDE"), "");
                ApplyMatchingProfiles(settings, sections, "users", Environment.UserName);
                ApplyMatchingProfiles(settings, sections, "computers", Environment.MachineName);
                ApplyMatchingProfiles(settings, sections, "clients", Environment.GetEnvironmentVariable("CLIENTNAME"));

                if (!String.IsNullOrEmpty(settings.ProgramPath) || !String.IsNullOrEmpty(settings.WorkingDirectory))
                {
                    return settings;
                }

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.StartsWith("vqprogram=", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.ProgramPath = line.Substring("vqprogram=".Length).Trim();
                    }

                    if (line.StartsWith("vqworkingdir=", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.WorkingDirectory = line.Substring("vqworkingdir=".Length).Trim();
                    }
                }
            }
            catch
            {
            }

            return settings;
        }

        /// <summary>
        /// Keys before the first header go into the "" section. Section names and keys ignore case,
        /// repeated sections merge, and a repeated key keeps its last value. "a=b=c" gives key a
        /// and value "b=c". "[]" is too short to be a header and has no '=', so it is dropped.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, string>> ParseIniSections(string[] lines)
        {
            Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            string currentSection = "";
            sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i] == null ? "" : lines[i].Trim();
                if (String.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]") && line.Length > 2)
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.ContainsKey(currentSection))
                    {
                        sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    sections[currentSection][key] = value;
                }
            }

            return sections;
        }

        /// <summary>
        /// A missing section gives a fresh empty dictionary, never null, so callers can call
        /// TryGetValue directly; entries added to it are not stored back.
        /// </summary>
        internal static Dictionary<string, string> GetSection(Dictionary<string, Dictionary<string, string>> sections, string name)
        {
            Dictionary<string, string> section;
            if (sections.TryGetValue(name, out section))
            {
                return section;
            }

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empty values never override earlier ones. ProfileName is set when a profile name is
        /// given and a path is already present, and that path may come from an earlier layer rather
        /// than this section.
        /// </summary>
        private static void ApplyVqddeSection(VqddePathSettings settings, Dictionary<string, string> section, string profileName)
        {
            string value;
            if (section.TryGetValue("vqprogram", out value) && !String.IsNullOrEmpty(value))
            {
                settings.ProgramPath = value;
            }

            if (section.TryGetValue("vqworkingdir", out value) && !String.IsNullOrEmpty(value))
            {
                settings.WorkingDirectory = value;
            }

            if (section.TryGetValue("UseClipBoard", out value) && !String.IsNullOrEmpty(value))
            {
                settings.UseClipboard = IsTrueText(value);
            }

            if (!String.IsNullOrEmpty(profileName) && (!String.IsNullOrEmpty(settings.ProgramPath) || !String.IsNullOrEmpty(settings.WorkingDirectory)))
            {
                settings.ProfileName = profileName;
            }
        }

        /// <summary>
        /// The [Profiles] key lists entries split on comma, semicolon or pipe, each either "name"
        /// or "name=section". For users=user1=Front with current user user1, it tries Front,
        /// users.Front, users:Front, user.Front and user:Front. It applies the first non-empty one
        /// and stops. If an entry matches but none of its sections has keys, later entries are
        /// still checked.
        /// </summary>
        private static void ApplyMatchingProfiles(VqddePathSettings settings, Dictionary<string, Dictionary<string, string>> sections, string profileListKey, string currentName)
        {
            if (String.IsNullOrEmpty(currentName))
            {
                return;
            }

            Dictionary<string, string> profiles = GetSection(sections, "Profiles");
            string list;
            if (!profiles.TryGetValue(profileListKey, out list) || String.IsNullOrEmpty(list))
            {
                return;
            }

            string[] entries = list.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length; i++)
            {
                string entry = entries[i].Trim();
                string name = entry;
                string sectionName = entry;
                int equals = entry.IndexOf('=');
                if (equals > 0)
                {
                    name = entry.Substring(0, equals).Trim();
                    sectionName = entry.Substring(equals + 1).Trim();
                }

                if (!String.Equals(name, currentName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string[] possibleSectionNames = new string[]
                {
                    sectionName,
                    profileListKey + "." + sectionName,
                    profileListKey + ":" + sectionName,
                    profileListKey.TrimEnd('s') + "." + sectionName,
                    profileListKey.TrimEnd('s') + ":" + sectionName
                };

                for (int p = 0; p < possibleSectionNames.Length; p++)
                {
                    Dictionary<string, string> profileSection = GetSection(sections, possibleSectionNames[p]);
                    if (profileSection.Count > 0)
                    {
                        ApplyVqddeSection(settings, profileSection, possibleSectionNames[p]);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only 1, true, yes and on count, ignoring case. Anything else, including padded text or
        /// an empty string, is false.
        /// </summary>
        internal static bool IsTrueText(string value)
        {
            return String.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || String.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only existing directories, in argument order, dropping case-insensitive
        /// duplicates. Returns an empty string when none exist, in which case the caller leaves
        /// PATH unchanged.
        /// </summary>
        private static string BuildSearchPath(params string[] paths)
        {
            List<string> unique = new List<string>();
            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i];
                if (String.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    continue;
                }

                bool exists = false;
                for (int u = 0; u < unique.Count; u++)
                {
                    if (String.Equals(unique[u], path, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    unique.Add(path);
                }
            }

            return String.Join(";", unique.ToArray());
        }

        /// <summary>
        /// Exceptions are swallowed because this runs on failure paths and in finally, where it
        /// must not hide the result being returned.
        /// </summary>
        private static void RestorePath(string oldPath)
        {
            try
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for a missing export instead of throwing, which lets EnsureLoaded decide
        /// which exports are required.
        /// </summary>
        private T GetFunction<T>(string name) where T : class
        {
            IntPtr address = GetProcAddress(_dllHandle, name);
            if (address == IntPtr.Zero)
            {
                return null;
            }

            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        /// <summary>
        /// Reads the DLL's text for the latest call into an 8192-character buffer, passing the
        /// capacity as the length. A negative return with an empty buffer gives "". Otherwise the
        /// return value is ignored and the buffer content is returned. Returns "" when the export
        /// was never bound.
        /// </summary>
        private string ReadResultString()
        {
            if (_getErrorBuf == null)
            {
                return "";
            }

            StringBuilder buffer = new StringBuilder(8192);
            int lengthOrResult = _getErrorBuf(buffer, buffer.Capacity);
            if (lengthOrResult < 0 && buffer.Length == 0)
            {
                return "";
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Prefers the DLL's current result text, so fallback text shows only when the DLL has
        /// nothing to report.
        /// </summary>
        private string GetLastErrorText(string fallback)
        {
            string text = ReadResultString();
            return !String.IsNullOrEmpty(text) ? text : fallback;
        }

        /// <summary>
        /// ANSI marshaling for the file name, with the Win32 error kept for
        /// Marshal.GetLastWin32Error in EnsureLoaded.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Native exports use stdcall with ANSI strings. These delegate signatures must match the
        /// exports exactly, or calls through GetDelegateForFunctionPointer corrupt the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int VisiCommandDelegate([MarshalAs(UnmanagedType.LPStr)] string cmd);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int VisiExitDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int VisiGetErrorStrBufDelegate(StringBuilder buffer, int bufferLength);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int VisiInitDelegate(IntPtr callback);

        /// <summary>
        /// Takes an INI path, a callback and a previous window handle. EnsureLoaded passes null and
        /// zero for all three.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int VisiInitIniDelegate([MarshalAs(UnmanagedType.LPStr)] string iniPath, IntPtr callback, IntPtr previousWindow);
    }
}
