/*
 * Turns request dictionaries into "%VQCMD%=" command strings built from "|code~value" fields, and
 * interprets the text that comes back from image-list queries. To fetch an image, an
 * ImageReceiverWindow runs its own message loop on a background thread and waits for a WM_COPYDATA
 * message. It copies that payload into managed bytes. ImageEncoding then recognises the bytes as
 * JPEG, PNG, BMP or a headerless DIB and re-encodes them as Base64 JPEG. The window must exist
 * before BuildGetImageCommand runs, because the command embeds its handle. ResetCapture must be
 * called before each request; otherwise WaitForImage returns at once with the previous reply.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VisiQuickWebLink
{
    /// <summary>
    /// Stateless builder. Every field that goes through AppendOptional is sanitized and dropped
    /// when empty, so a key missing from the request leaves no "|code~" in the output at all.
    /// </summary>
    public static class VisiQuickCommandBuilder
    {
        /// <summary>
        /// Dispatches on "Cmd" without regard to case. A missing or unknown Cmd yields "", and
        /// GetImage throws. Example: {"Cmd":"closepat"} returns "%VQCMD%=closepat" whatever other
        /// keys are present.
        /// </summary>
        public static string BuildCommand(Dictionary<string, object> request)
        {
            string cmd = JsonValue.GetString(request, "Cmd");

            // NewPat and SelectPatient produce the identical newpat command, carrying the full
            // patient field set.
            if (string.Equals(cmd, "NewPat", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cmd, "SelectPatient", StringComparison.OrdinalIgnoreCase))
                return BuildPatientCommand("newpat", request);

            if (string.Equals(cmd, "NewPhoto", StringComparison.OrdinalIgnoreCase))
                return BuildPatientCommand("newphoto", request);

            if (string.Equals(cmd, "SearchTStatus", StringComparison.OrdinalIgnoreCase))
                return BuildSimplePatientCommand("searchtstatus", request, "|11~1");

            if (string.Equals(cmd, "GetImageList", StringComparison.OrdinalIgnoreCase))
                return BuildSimplePatientCommand("searchphotoids", request, "|10~6|11~1");

            if (string.Equals(cmd, "GetModalityList", StringComparison.OrdinalIgnoreCase))
            {
                // ByID chooses both the "|10~" value and the "|11~" value. True gives
                // "|10~6|11~1|201~search" and false gives "|10~7|11~0|201~search". The suffix is
                // concatenated raw, so an empty search still ends in "|201~".
                string byId = JsonValue.GetBool(request, "ByID") ? "1" : "0";
                string search = Sanitize(JsonValue.GetString(request, "ImageSearch"));
                string modalityField = byId == "0" ? "|10~7" : "|10~6";

                return BuildSimplePatientCommand(
                    "searchphotoids",
                    request,
                    modalityField + "|11~" + byId + "|201~" + search);
            }

            if (string.Equals(cmd, "OpenPat", StringComparison.OrdinalIgnoreCase))
            {
                // The image ID is sanitized here because the suffix bypasses AppendOptional. It is
                // added only when something is left after trimming.
                string imageId = Sanitize(JsonValue.GetString(request, "ImageID"));
                return BuildSimplePatientCommand(
                    "openpat",
                    request,
                    string.IsNullOrEmpty(imageId) ? "" : "|200~" + imageId);
            }

            if (string.Equals(cmd, "ClosePat", StringComparison.OrdinalIgnoreCase))
                return "%VQCMD%=closepat";

            if (string.Equals(cmd, "Quit", StringComparison.OrdinalIgnoreCase))
                return "%VQCMD%=quit|10~0";

            if (string.Equals(cmd, "GetXrayInfo", StringComparison.OrdinalIgnoreCase))
                return "%VQCMD%=getxrayinfo";

            // Callers must use BuildGetImageCommand, because the command has to carry the handle
            // of the window that will receive the image.
            if (string.Equals(cmd, "GetImage", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("GetImage requires a WM_COPYDATA receiver window handle. Use BuildGetImageCommand(request, hwnd) instead.");

            return "";
        }

        /// <summary>
        /// Only these two command names have their results filtered by NormalizeImageListResult.
        /// </summary>
        public static bool IsImageListCommand(string cmdName)
        {
            return string.Equals(cmdName, "GetImageList", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(cmdName, "GetModalityList", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A negative result is never reported as an empty list. Only a non-negative result for a
        /// list command whose normalized text is blank or holds no image ID counts as empty.
        /// </summary>
        public static bool IsEmptyImageListResult(string cmdName, int result, string resultText)
        {
            return result >= 0
                && IsImageListCommand(cmdName)
                && string.IsNullOrEmpty(NormalizeImageListResult(cmdName, result, resultText));
        }

        /// <summary>
        /// Cuts the text at its first NUL and trims it. For list commands with a non-negative
        /// result, it returns "" when the whole text is an OK placeholder or when no
        /// comma-separated entry, cut at its first '|', looks like an image ID. Example:
        /// "V12|a,V13" is returned unchanged, while "abc,def" and "OK - none" become "".
        /// </summary>
        public static string NormalizeImageListResult(string cmdName, int result, string resultText)
        {
            string text = NormalizeVqddeText(resultText);
            if (result < 0 || !IsImageListCommand(cmdName) || string.IsNullOrEmpty(text))
                return text;

            if (IsNoImagePlaceholderValue(text))
                return "";

            string[] parts = text.Split(',');
            bool hasImageId = false;
            for (int i = 0; i < parts.Length; i++)
            {
                // Each entry is trimmed and cut at its first '|', so only the leading token such
                // as "V12" in "V12|thumb" is tested.
                string part = NormalizeVqddeText(parts[i]);
                int pipe = part.IndexOf('|');
                if (pipe >= 0)
                    part = part.Substring(0, pipe).Trim();

                if (IsNoImagePlaceholderValue(part))
                    continue;

                if (LooksLikeImageId(part))
                {
                    hasImageId = true;
                    break;
                }
            }

            // When a match is found, the whole normalized text is returned, not just the IDs.
            return hasImageId ? text : "";
        }

        /// <summary>
        /// Accepts 'v' or 'V' followed by one or more digits. "V0042" passes, while "V" and "V12a"
        /// fail. char.IsDigit also accepts non-ASCII Unicode digits.
        /// </summary>
        private static bool LooksLikeImageId(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length < 2)
                return false;

            if (value[0] != 'v' && value[0] != 'V')
                return false;

            for (int i = 1; i < value.Length; i++)
            {
                if (!char.IsDigit(value[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Replies can carry NUL-padded buffers, so anything after the first NUL is discarded.
        /// "V1\0junk" becomes "V1", and null becomes "".
        /// </summary>
        private static string NormalizeVqddeText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            int nul = text.IndexOf('\0');
            if (nul >= 0)
                text = text.Substring(0, nul);

            return text.Trim();
        }

        /// <summary>
        /// Returns at most one command. The list is empty without a PatientID, and also when ByID
        /// is false and the search is empty. In that case BuildCommand's GetModalityList branch
        /// would still emit a command ending in "|201~".
        /// </summary>
        public static List<string> BuildModalityListCommandCandidates(Dictionary<string, object> request)
        {
            var commands = new List<string>();
            string patientId = JsonValue.GetString(request, "PatientID");
            string search = Sanitize(JsonValue.GetString(request, "ImageSearch"));

            if (string.IsNullOrEmpty(patientId))
                return commands;

            bool byId = JsonValue.GetBool(request, "ByID");
            if (byId)
            {
                AddUnique(commands, BuildSimplePatientCommand(
                    "searchphotoids",
                    request,
                    "|10~6|11~1|201~" + search));
                return commands;
            }

            if (string.IsNullOrEmpty(search))
                return commands;

            AddUnique(commands, BuildSimplePatientCommand(
                "searchphotoids",
                request,
                "|10~7|11~0|201~" + search));

            return commands;
        }

        public static string BuildGetImageCommand(Dictionary<string, object> request, IntPtr hwnd, int copyDataIndex)
        {
            return BuildGetImageCommandInternal(request, hwnd, copyDataIndex);
        }

        /// <summary>
        /// Shorthand that passes 4 as the copy-data index.
        /// </summary>
        public static string BuildGetImageCommand(Dictionary<string, object> request, IntPtr hwnd)
        {
            return BuildGetImageCommandInternal(request, hwnd, 4);
        }

        /// <summary>
        /// ByID defaults to true when ImageID, ImageId or PhotoID is present. Example:
        /// {"PatientID":"7","ImageID":"V5"} gives byId true, search "V5" and flags 0x01|0x04|0x02 =
        /// 7. The result is
        /// "%VQCMD%=getimage|100~7|10~7|11~4|12~&lt;hwnd&gt;|13~0|14~0|15~0|16~0|201~V5".
        /// </summary>
        private static string BuildGetImageCommandInternal(Dictionary<string, object> request, IntPtr hwnd, int copyDataIndex)
        {
            string patientId = JsonValue.GetString(request, "PatientID");
            bool explicitImageId = HasExplicitImageId(request);
            bool byId = JsonValue.GetBool(request, "ByID", explicitImageId);
            string imageSearch = byId ? GetExplicitImageId(request) : GetImageSearch(request);

            // If ByID was requested but no separate ID was supplied, fall back to ImageSearch.
            if (string.IsNullOrEmpty(imageSearch))
                imageSearch = GetImageSearch(request);

            imageSearch = Sanitize(imageSearch);

            // Returns "" rather than throwing when there is no patient, no search value or no
            // receiver handle. Callers must treat "" as "nothing to send".
            if (string.IsNullOrEmpty(patientId) || string.IsNullOrEmpty(imageSearch) || hwnd == IntPtr.Zero)
                return "";

            // An "OK..." placeholder from a list reply is never sent as an image ID.
            if (IsNoImagePlaceholder(imageSearch))
                return "";
            // FullImage and AsJpeg default to true when absent or unparsable. Each option sets its
            // own bit in the "|10~" value.
            bool fullImage = JsonValue.GetBool(request, "FullImage", true);
            bool asJpeg = JsonValue.GetBool(request, "AsJpeg", true);
            int flags = 0;
            if (fullImage) flags |= 0x01;
            if (asJpeg) flags |= 0x04;
            if (byId) flags |= 0x02;

            return BuildGetImageCommand(request, hwnd, copyDataIndex, flags, "201", imageSearch);
        }

        private static bool IsNoImagePlaceholder(string imageSearch)
        {
            return IsNoImagePlaceholderValue(imageSearch);
        }

        /// <summary>
        /// Matches "OK" exactly, or text starting "OK " or "OK-", ignoring case and after
        /// NUL-trimming. "OKAY" does not match.
        /// </summary>
        public static bool IsNoImagePlaceholderValue(string imageSearch)
        {
            string value = NormalizeVqddeText(imageSearch);
            return string.Equals(value, "OK", StringComparison.OrdinalIgnoreCase)
                   || value.StartsWith("OK ", StringComparison.OrdinalIgnoreCase)
                   || value.StartsWith("OK-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Precedence is ImageSearch, then ImageID, then ImageId, then PhotoID. The first non-empty
        /// value wins.
        /// </summary>
        private static string GetImageSearch(Dictionary<string, object> request)
        {
            string value = JsonValue.GetString(request, "ImageSearch");
            if (string.IsNullOrEmpty(value))
                value = JsonValue.GetString(request, "ImageID");
            if (string.IsNullOrEmpty(value))
                value = JsonValue.GetString(request, "ImageId");
            if (string.IsNullOrEmpty(value))
                value = JsonValue.GetString(request, "PhotoID");
            return value;
        }

        /// <summary>
        /// Same chain as GetImageSearch but without ImageSearch, so a ByID request never picks up a
        /// free-text search term when an ID key is set.
        /// </summary>
        private static string GetExplicitImageId(Dictionary<string, object> request)
        {
            string value = JsonValue.GetString(request, "ImageID");
            if (string.IsNullOrEmpty(value))
                value = JsonValue.GetString(request, "ImageId");
            if (string.IsNullOrEmpty(value))
                value = JsonValue.GetString(request, "PhotoID");
            return value;
        }

        private static bool HasExplicitImageId(Dictionary<string, object> request)
        {
            return !string.IsNullOrEmpty(JsonValue.GetString(request, "ImageID"))
                   || !string.IsNullOrEmpty(JsonValue.GetString(request, "ImageId"))
                   || !string.IsNullOrEmpty(JsonValue.GetString(request, "PhotoID"));
        }

        /// <summary>
        /// Rechecks its inputs because the public entry points reach it only through the internal
        /// builder. The handle goes out as a signed decimal 64-bit number. Fields 13 and 14 are
        /// always "0", and 15/16 are 0 for a full image and 64 for a thumbnail.
        /// </summary>
        private static string BuildGetImageCommand(Dictionary<string, object> request, IntPtr hwnd, int copyDataIndex, int flags, string searchFieldCode, string imageSearch)
        {
            string patientId = JsonValue.GetString(request, "PatientID");
            if (string.IsNullOrEmpty(patientId) || string.IsNullOrEmpty(imageSearch) || hwnd == IntPtr.Zero)
                return "";

            StringBuilder sb = new StringBuilder();
            sb.Append("%VQCMD%=getimage");
            AppendClinic(sb, request);
            AppendRequired(sb, "100", patientId);
            AppendOptional(sb, "10", flags.ToString(CultureInfo.InvariantCulture));
            AppendOptional(sb, "11", copyDataIndex.ToString(CultureInfo.InvariantCulture));
            AppendOptional(sb, "12", hwnd.ToInt64().ToString(CultureInfo.InvariantCulture));

            bool fullImage = JsonValue.GetBool(request, "FullImage", true);
            int thumbWidth = fullImage ? 0 : 64;
            int thumbHeight = fullImage ? 0 : 64;

            AppendOptional(sb, "13", "0");
            AppendOptional(sb, "14", "0");
            AppendOptional(sb, "15", thumbWidth.ToString(CultureInfo.InvariantCulture));
            AppendOptional(sb, "16", thumbHeight.ToString(CultureInfo.InvariantCulture));
            AppendOptional(sb, searchFieldCode, imageSearch);

            return sb.ToString();
        }

        /// <summary>
        /// Skips empty strings and case-insensitive duplicates, so an empty command from
        /// BuildSimplePatientCommand is never added to the candidate list.
        /// </summary>
        private static void AddUnique(List<string> values, string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            for (int i = 0; i < values.Count; i++)
            {
                if (string.Equals(values[i], value, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            values.Add(value);
        }

        /// <summary>
        /// AppendRequired behaves exactly like AppendOptional, so an empty PatientID or name still
        /// yields a command, just without that field. Field order is fixed.
        /// </summary>
        private static string BuildPatientCommand(string vqCommand, Dictionary<string, object> request)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("%VQCMD%=").Append(vqCommand);

            AppendClinic(sb, request);
            AppendRequired(sb, "100", JsonValue.GetString(request, "PatientID"));
            AppendRequired(sb, "101", JsonValue.GetString(request, "FirstName"));
            AppendRequired(sb, "102", JsonValue.GetString(request, "LastName"));
            AppendRequired(sb, "103", JsonValue.GetString(request, "DateOfBirth"));
            AppendOptional(sb, "104", JsonValue.GetString(request, "Gender"));
            AppendOptional(sb, "105", JsonValue.GetString(request, "Street"));
            AppendOptional(sb, "106", JsonValue.GetString(request, "ZipCode"));
            AppendOptional(sb, "107", JsonValue.GetString(request, "City"));
            AppendOptional(sb, "108", JsonValue.GetString(request, "Country"));
            AppendOptional(sb, "109", JsonValue.GetString(request, "Phone"));
            AppendOptional(sb, "110", JsonValue.GetString(request, "Fax"));
            AppendOptional(sb, "111", JsonValue.GetString(request, "Email"));
            AppendOptional(sb, "112", JsonValue.GetString(request, "Notes"));
            AppendOptional(sb, "113", JsonValue.GetString(request, "Ssn"));
            AppendOptional(sb, "115", JsonValue.GetString(request, "OrderNumber"));
            AppendOptional(sb, "116", JsonValue.GetString(request, "Diagnose"));
            AppendOptional(sb, "118", JsonValue.GetString(request, "ProtectedSsn"));
            // "Flags" is passed through as the request's own string. Nothing here validates or
            // converts it.
            AppendOptional(sb, "10", JsonValue.GetString(request, "Flags"));

            // Only newphoto carries the search text and the "XrayIndex" value.
            if (string.Equals(vqCommand, "newphoto", StringComparison.OrdinalIgnoreCase))
            {
                AppendOptional(sb, "201", JsonValue.GetString(request, "ImageSearch"));
                AppendOptional(sb, "600", JsonValue.GetString(request, "XrayIndex"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns "" when there is no PatientID. The suffix is appended verbatim, so every value
        /// inside it must already be sanitized by the caller.
        /// </summary>
        private static string BuildSimplePatientCommand(string vqCommand, Dictionary<string, object> request, string suffix)
        {
            string patientId = JsonValue.GetString(request, "PatientID");
            if (string.IsNullOrEmpty(patientId))
                return "";

            StringBuilder sb = new StringBuilder();
            sb.Append("%VQCMD%=").Append(vqCommand);
            AppendClinic(sb, request);
            AppendRequired(sb, "100", patientId);
            if (!string.IsNullOrEmpty(suffix))
                sb.Append(suffix);
            return sb.ToString();
        }

        /// <summary>
        /// ClinicID 0, a negative number, a missing key or an unconvertible value all omit field
        /// 50.
        /// </summary>
        private static void AppendClinic(StringBuilder sb, Dictionary<string, object> request)
        {
            int clinicId = JsonValue.GetInt(request, "ClinicID", 0);
            if (clinicId > 0)
                AppendOptional(sb, "50", clinicId.ToString(CultureInfo.InvariantCulture));
        }

        private static void AppendRequired(StringBuilder sb, string code, string value)
        {
            AppendOptional(sb, code, value);
        }

        /// <summary>
        /// Sanitizing first means a value made only of spaces or control characters is treated as
        /// absent.
        /// </summary>
        private static void AppendOptional(StringBuilder sb, string code, string value)
        {
            value = Sanitize(value);
            if (string.IsNullOrEmpty(value))
                return;
            sb.Append("|").Append(code).Append("~").Append(value);
        }

        /// <summary>
        /// Line breaks become '^' first, with CRLF counted as one. Then '|', '~', NUL and other
        /// control characters become spaces, so a value can never start a new field or code.
        /// Example: " a|b\r\nc\t" becomes "a b^c".
        /// </summary>
        internal static string Sanitize(string value)
        {
            if (value == null)
                return "";

            value = value.Replace("\r\n", "^").Replace("\n", "^").Replace("\r", "^");
            StringBuilder sb = new StringBuilder(value.Length);

            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '|' || ch == '~' || ch == '\0' || char.IsControl(ch))
                {
                    sb.Append(' ');
                    continue;
                }
                sb.Append(ch);
            }

            return sb.ToString().Trim();
        }
    }

    /// <summary>
    /// Missing keys and null values never throw. They become "" or the caller's fallback.
    /// </summary>
    public static class JsonValue
    {
        public static string GetString(Dictionary<string, object> dict, string key)
        {
            object value;
            if (!dict.TryGetValue(key, out value) || value == null)
                return "";
            // Invariant culture keeps numbers stable across locales, so 1.5 is always "1.5".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any conversion failure, such as "abc" or an overflowing number, returns the fallback. A
        /// double like 2.5 is rounded by Convert.ToInt32 to the even neighbour, 2.
        /// </summary>
        public static int GetInt(Dictionary<string, object> dict, string key, int fallback)
        {
            object value;
            if (!dict.TryGetValue(key, out value) || value == null)
                return fallback;

            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        public static bool GetBool(Dictionary<string, object> dict, string key)
        {
            return GetBool(dict, key, false);
        }

        /// <summary>
        /// Convert.ToBoolean handles bools, numbers (non-zero is true) and "true"/"false". Other
        /// strings throw and are then matched against 1/yes/on and 0/no/off. Example: "Yes" gives
        /// true, and "maybe" gives the fallback.
        /// </summary>
        public static bool GetBool(Dictionary<string, object> dict, string key, bool fallback)
        {
            object value;
            if (!dict.TryGetValue(key, out value) || value == null)
                return fallback;

            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
            catch
            {
                string s = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (string.Equals(s, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "on", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(s, "0", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "no", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "off", StringComparison.OrdinalIgnoreCase)) return false;
                return fallback;
            }
        }
    }

    /// <summary>
    /// Snapshot returned by WaitForImage. Data stays null when no usable payload arrived, and Error
    /// is "" on success or after a silent timeout.
    /// </summary>
    internal sealed class ImageCaptureResult
    {
        public byte[] Data;
        public string Error;
    }

    /// <summary>
    /// Owns a native window created on a dedicated STA thread whose message loop receives
    /// WM_COPYDATA. The constructor blocks for up to 5 seconds until the window exists, and throws
    /// if it does not.
    /// </summary>
    internal sealed class ImageReceiverWindow : NativeWindow, IDisposable
    {
        private const int WM_COPYDATA = 0x004A;
        private const int WM_CLOSE = 0x0010;
        /// <summary>
        /// A 200 MiB ceiling that applies both to an inline buffer and to a global memory block.
        /// </summary>
        private const int MaxCopyDataBytes = 200 * 1024 * 1024;
        private const int MSGFLT_ALLOW = 1;

        /// <summary>
        /// Guards _data and _error and the resetting of _received, so WndProc on the window thread
        /// and callers on other threads see a consistent pair.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Thread _thread;
        private readonly ManualResetEvent _ready = new ManualResetEvent(false);
        private readonly ManualResetEvent _received = new ManualResetEvent(false);
        private byte[] _data;
        private string _error = "";
        private bool _disposed;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr GlobalSize(IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, int message, int action, IntPtr changeInfo);

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        public ImageReceiverWindow()
        {
            // Background status lets the process exit even if the loop never stops. STA is the
            // apartment a Windows Forms message loop runs in.
            _thread = new Thread(WindowThread);
            _thread.IsBackground = true;
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();

            // The window is created asynchronously, so the constructor waits for the thread's
            // signal. A failure path also sets _ready, which is why the handle is checked as well.
            if (!_ready.WaitOne(5000) || Handle == IntPtr.Zero)
            {
                Dispose();
                throw new InvalidOperationException("WM_COPYDATA receiver window could not be created.");
            }
        }

        /// <summary>
        /// Creating the handle on this thread binds the window's messages to the loop run here.
        /// Application.Run with no form keeps looping until ExitThread, which WM_CLOSE triggers. On
        /// failure both events are set so neither the constructor nor WaitForImage waits out its
        /// full timeout.
        /// </summary>
        private void WindowThread()
        {
            try
            {
                CreateHandle(new CreateParams { Caption = "" });
                AllowCopyDataThroughMessageFilter();
                _ready.Set();
                Application.Run();
            }
            catch (Exception ex)
            {
                lock (_gate) _error = ex.Message;
                _ready.Set();
                _received.Set();
            }
            finally
            {
                try { if (Handle != IntPtr.Zero) DestroyHandle(); } catch { }
            }
        }

        /// <summary>
        /// Lets WM_COPYDATA pass Windows' message filter when the sender runs at a different
        /// integrity level. Any failure, including the function being absent, is ignored.
        /// </summary>
        private void AllowCopyDataThroughMessageFilter()
        {
            try
            {
                if (Handle != IntPtr.Zero)
                    ChangeWindowMessageFilterEx(Handle, WM_COPYDATA, MSGFLT_ALLOW, IntPtr.Zero);
            }
            catch { }
        }

        /// <summary>
        /// Clears the previous reply and re-arms the event. Without this, a set _received from an
        /// earlier image makes the next WaitForImage return at once with stale data.
        /// </summary>
        public void ResetCapture()
        {
            lock (_gate)
            {
                _data = null;
                _error = "";
                _received.Reset();
            }
        }

        /// <summary>
        /// A timeout is not an error here. The caller gets the current state, so Data null and
        /// Error "" means nothing arrived in time.
        /// </summary>
        public ImageCaptureResult WaitForImage(int timeoutMs)
        {
            _received.WaitOne(timeoutMs);
            lock (_gate)
            {
                return new ImageCaptureResult
                {
                    Data = _data,
                    Error = _error
                };
            }
        }

        /// <summary>
        /// Runs on the window thread. The WM_COPYDATA buffer is only valid during this call, so the
        /// payload is copied before returning. A result of 1 tells the sender it was handled, and 0
        /// signals a failure.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                try
                {
                    COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                    byte[] bytes = CopyPayload(cds);
                    lock (_gate)
                    {
                        if (bytes != null && bytes.Length > 0)
                            _data = bytes;
                        else
                            _error = "WM_COPYDATA was received, but without usable image data.";
                        _received.Set();
                    }
                    m.Result = new IntPtr(1);
                }
                catch (Exception ex)
                {
                    lock (_gate)
                    {
                        _error = ex.Message;
                        _received.Set();
                    }
                    m.Result = IntPtr.Zero;
                }
                return;
            }

            // Handled here so that closing ends the message loop. The handle itself is destroyed
            // afterwards in WindowThread's finally block.
            if (m.Msg == WM_CLOSE)
            {
                Application.ExitThread();
                m.Result = IntPtr.Zero;
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Posts WM_CLOSE instead of destroying the handle directly, because only the window's own
        /// thread may do that.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            IntPtr h = Handle;
            if (h != IntPtr.Zero)
            {
                try { PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); } catch { }
            }

            if (_thread != null && _thread.IsAlive)
            {
                // Waits at most 3 seconds.
                try { _thread.Join(3000); } catch { }
            }

            // A thread still creating its window sets both events later, so they are left open
            // for it then.
            if (_thread == null || !_thread.IsAlive)
            {
                _ready.Close();
                _received.Close();
            }
        }

        /// <summary>
        /// Example: a 5000-byte buffer starting FF D8 is returned by the first branch. An 8-byte
        /// buffer on 64-bit is read as a pointer to a memory handle. A payload of 40 bytes or less
        /// is never taken inline. A larger one without an image signature falls through to the
        /// handle attempts.
        /// </summary>
        private static byte[] CopyPayload(COPYDATASTRUCT cds)
        {
            // Try an immediate buffer first, then memory handles in lpData or dwData.
            if (cds.cbData > 40
                && cds.cbData <= MaxCopyDataBytes
                && cds.lpData != IntPtr.Zero)
            {
                byte[] candidate = new byte[cds.cbData];
                Marshal.Copy(cds.lpData, candidate, 0, candidate.Length);
                if (ImageEncoding.LooksLikeImageOrDib(candidate))
                    return candidate;
            }

            // The handle may be in dwData, lpData or one pointer inside lpData.
            if (cds.lpData != IntPtr.Zero && (cds.cbData == IntPtr.Size || cds.cbData <= 16))
            {
                IntPtr handle = Marshal.ReadIntPtr(cds.lpData);
                byte[] fromHandle = CopyGlobalMemory(handle);
                if (fromHandle != null && fromHandle.Length > 0)
                    return fromHandle;
            }

            // GlobalSize yields 0 for a value that is not a global memory handle, so trying dwData
            // and lpData as handles ends in null rather than a bad copy.
            if (cds.dwData != IntPtr.Zero)
            {
                byte[] fromDwData = CopyGlobalMemory(cds.dwData);
                if (fromDwData != null && fromDwData.Length > 0)
                    return fromDwData;
            }

            if (cds.lpData != IntPtr.Zero)
            {
                byte[] fromLpData = CopyGlobalMemory(cds.lpData);
                if (fromLpData != null && fromLpData.Length > 0)
                    return fromLpData;
            }

            return null;
        }

        /// <summary>
        /// Copies the whole allocation as reported by GlobalSize. The lock is always released in
        /// the finally block, even if the copy throws.
        /// </summary>
        private static byte[] CopyGlobalMemory(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
                return null;

            // Require a valid allocation size before locking and copying.
            ulong size64 = GlobalSize(handle).ToUInt64();
            if (size64 == 0 || size64 > MaxCopyDataBytes)
                return null;

            IntPtr ptr = GlobalLock(handle);
            if (ptr == IntPtr.Zero)
                return null;

            try
            {
                byte[] bytes = new byte[(int)size64];
                Marshal.Copy(ptr, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }
    }

    internal static class ImageEncoding
    {
        /// <summary>
        /// A full image is copied unchanged in size. Otherwise the longest side is limited to 64
        /// pixels. Either way the result is encoded at JPEG quality 88. Undecodable bytes make
        /// LoadImage throw, and that exception propagates to the caller.
        /// </summary>
        public static string ToJpegBase64(byte[] bytes, bool fullImage)
        {
            using (Image image = LoadImage(bytes))
            {
                using (Bitmap prepared = fullImage
                    ? new Bitmap(image)
                    : ResizeToThumbnail(image, 64))
                {
                    using (MemoryStream output = new MemoryStream())
                    {
                        SaveJpeg(prepared, output, 88L);
                        return Convert.ToBase64String(output.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Signature checks run first. The PNG test needs at least 8 bytes. Anything else is judged
        /// as a bare DIB.
        /// </summary>
        public static bool LooksLikeImageOrDib(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4)
                return false;

            // JPEG: FF D8, BMP: BM, PNG: 89 50 4E 47
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8)
                return true;
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                return true;
            if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D)
                return true;

            return LooksLikeDib(bytes);
        }

        /// <summary>
        /// GDI+ needs the source stream open for the Image's lifetime, so the decoded image is
        /// copied into a new Bitmap before the stream is disposed. If decoding fails, the bytes are
        /// retried as a DIB wrapped into a BMP file.
        /// </summary>
        private static Image LoadImage(byte[] bytes)
        {
            try
            {
                using (MemoryStream input = new MemoryStream(bytes, false))
                using (Image source = Image.FromStream(input))
                    return new Bitmap(source);
            }
            catch
            {
                byte[] wrapped = BuildBmpFromDib(bytes);
                using (MemoryStream input = new MemoryStream(wrapped, false))
                using (Image source = Image.FromStream(input))
                    return new Bitmap(source);
            }
        }

        /// <summary>
        /// Never upscales. Example: 640x480 with maxSize 64 gives a ratio of min(0.1, 0.133) = 0.1,
        /// so 64x48. For 1000x1, the height rounds to 0 and Math.Max raises it to 1.
        /// </summary>
        private static Bitmap ResizeToThumbnail(Image image, int maxSize)
        {
            int width = image.Width;
            int height = image.Height;
            if (width <= maxSize && height <= maxSize)
                return new Bitmap(image);

            double ratio = Math.Min((double)maxSize / width, (double)maxSize / height);
            int newWidth = Math.Max(1, (int)Math.Round(width * ratio));
            int newHeight = Math.Max(1, (int)Math.Round(height * ratio));
            Bitmap result = new Bitmap(newWidth, newHeight);

            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
            }

            return result;
        }

        /// <summary>
        /// Looks up the JPEG encoder by MIME type so the quality parameter can be applied. If none
        /// is found, the image is saved with GDI+'s default JPEG settings.
        /// </summary>
        private static void SaveJpeg(Image image, Stream output, long quality)
        {
            ImageCodecInfo codec = null;
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < codecs.Length; i++)
            {
                if (string.Equals(codecs[i].MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    codec = codecs[i];
                    break;
                }
            }

            if (codec == null)
            {
                image.Save(output, ImageFormat.Jpeg);
                return;
            }

            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                image.Save(output, codec, parameters);
            }
        }

        /// <summary>
        /// The first int is the header size, read in machine byte order. It must fit inside the
        /// buffer. Larger headers need non-zero width and height (a negative height, meaning
        /// top-down, passes), one plane and a standard bit depth.
        /// </summary>
        private static bool LooksLikeDib(byte[] dib)
        {
            if (dib == null || dib.Length < 40)
                return false;

            int size = BitConverter.ToInt32(dib, 0);
            if (size < 12 || size > dib.Length)
                return false;

            // BITMAPCOREHEADER
            if (size == 12)
                return true;

            if (dib.Length < 40)
                return false;

            int width = BitConverter.ToInt32(dib, 4);
            int height = BitConverter.ToInt32(dib, 8);
            ushort planes = BitConverter.ToUInt16(dib, 12);
            ushort bits = BitConverter.ToUInt16(dib, 14);
            return width != 0 && height != 0 && planes == 1 && (bits == 1 || bits == 4 || bits == 8 || bits == 16 || bits == 24 || bits == 32);
        }

        /// <summary>
        /// Prepends the 14-byte BMP file header: "BM", the total file size at offset 2, zero
        /// reserved bytes, and the pixel-data offset at 10. Example: a 40-byte header at 8 bpp with
        /// colorsUsed 0 has bits at 40 + 256*4 = 1064, so 1078 is written.
        /// </summary>
        private static byte[] BuildBmpFromDib(byte[] dib)
        {
            if (!LooksLikeDib(dib))
                throw new InvalidOperationException("Received bytes are not recognizable DIB/BMP/JPEG/PNG data.");

            int pixelOffset = CalculateDibBitsOffset(dib);
            if (pixelOffset < 0 || pixelOffset > dib.Length)
                throw new InvalidOperationException("Invalid DIB header.");

            byte[] bmp = new byte[dib.Length + 14];
            bmp[0] = 0x42; // B
            bmp[1] = 0x4D; // M
            WriteInt32(bmp, 2, bmp.Length);
            WriteInt32(bmp, 10, pixelOffset + 14);
            Buffer.BlockCopy(dib, 0, bmp, 14, dib.Length);
            return bmp;
        }

        /// <summary>
        /// Core headers use 3-byte palette entries with the bit count at offset 10. Info headers
        /// use 4-byte entries, and colorsUsed overrides 2^bits when it is set. Only a 40-byte
        /// header with BI_BITFIELDS (3) is followed by 12 bytes of masks. Example: a 4-bpp core
        /// header gives 12 + 16*3 = 60.
        /// </summary>
        private static int CalculateDibBitsOffset(byte[] dib)
        {
            int headerSize = BitConverter.ToInt32(dib, 0);
            if (headerSize == 12)
            {
                ushort bits = BitConverter.ToUInt16(dib, 10);
                int paletteCount = bits <= 8 ? (1 << bits) : 0;
                return headerSize + (paletteCount * 3);
            }

            ushort bitCount = BitConverter.ToUInt16(dib, 14);
            int compression = BitConverter.ToInt32(dib, 16);
            int colorsUsed = BitConverter.ToInt32(dib, 32);
            int paletteEntries = 0;
            if (bitCount <= 8)
                paletteEntries = colorsUsed > 0 ? colorsUsed : (1 << bitCount);

            int maskSize = (compression == 3 && headerSize == 40) ? 12 : 0;
            return headerSize + maskSize + (paletteEntries * 4);
        }

        private static void WriteInt32(byte[] target, int offset, int value)
        {
            // Writes in machine byte order, matching how LooksLikeDib reads the header.
            byte[] bytes = BitConverter.GetBytes(value);
            Buffer.BlockCopy(bytes, 0, target, offset, 4);
        }
    }

    /// <summary>
    /// Result handed back to the caller. Fail sets ImageData to "" rather than null, so a failed
    /// result never carries a null image string.
    /// </summary>
    public sealed class LinkResult
    {
        public int LinkResultCode { get; set; }
        public string LinkResultString { get; set; }
        public string ImageData { get; set; }

        public static LinkResult Fail(int code, string text)
        {
            return new LinkResult
            {
                LinkResultCode = code,
                LinkResultString = text,
                ImageData = ""
            };
        }
    }

    /// <summary>
    /// Plain settings holder. Every string defaults to "" instead of null.
    /// </summary>
    internal sealed class VqddePathSettings
    {
        public bool UseClipboard;
        public string ProgramPath = "";
        public string WorkingDirectory = "";
        public string ProfileName = "";
    }
}
