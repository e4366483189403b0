/*
 * Holds the WebLink settings, reads and writes them in the WebLink section of an INI file, and
 * derives listener URLs and identifier checks from them. Load starts from the field defaults,
 * overrides each setting present in the file, and clamps the port and log ring size. A
 * machine-specific key can override the shared StartVisiQuickOnWebLinkStart setting. Save re-reads
 * the existing section so unrelated keys survive, then writes the current values. Both Load and
 * Save fill in a missing admin token and the default VQDDE paths next to the running program.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace VisiQuickWebLink
{
    public sealed class WebLinkConfig
    {
        /// <summary>
        /// These bounds are applied by NormalizeLogRingSize on both load and save.
        /// </summary>
        public const int MinLogRingSize = 25;
        public const int DefaultLogRingSize = 500;
        public const int MaxLogRingSize = 10000;

        public string BindAddress = "127.0.0.1";
        public int Port = 8083;
        public bool UseTls = false;
        public string VisiQuickDirectory = "";
        public string LinkIdentifier = "";
        public string IdentifierHash = "";
        public string HashAlgorithm = "SHA256";
        public string LinkDllPath = "";
        public string VqddeIniPath = "";
        public string ConfigDirectory = "";
        public string AllowedOrigin = "*";
        public string AdminToken = "";
        public int LogRingSize = DefaultLogRingSize;
        public bool StartVisiQuickOnWebLinkStart = true;

        /// <summary>
        /// Every field is a value type or a string, so the copy shares nothing mutable with the
        /// original; a newly added field must also be listed here or it will be lost.
        /// </summary>
        public WebLinkConfig Clone()
        {
            return new WebLinkConfig
            {
                BindAddress = BindAddress,
                Port = Port,
                UseTls = UseTls,
                VisiQuickDirectory = VisiQuickDirectory,
                LinkIdentifier = LinkIdentifier,
                IdentifierHash = IdentifierHash,
                HashAlgorithm = HashAlgorithm,
                LinkDllPath = LinkDllPath,
                VqddeIniPath = VqddeIniPath,
                ConfigDirectory = ConfigDirectory,
                AllowedOrigin = AllowedOrigin,
                AdminToken = AdminToken,
                LogRingSize = LogRingSize,
                StartVisiQuickOnWebLinkStart = StartVisiQuickOnWebLinkStart
            };
        }

        public static string LocalMachineName
        {
            get
            {
                string machine = Environment.MachineName;
                return String.IsNullOrEmpty(machine) ? "UNKNOWN" : machine;
            }
        }

        /// <summary>
        /// For a machine named pc-01.lab this yields StartVisiQuickOnWebLinkStart_PC-01_LAB.
        /// </summary>
        public static string LocalStartVisiQuickConfigKey
        {
            get { return "StartVisiQuickOnWebLinkStart_" + NormalizeIniKeySuffix(LocalMachineName); }
        }

        /// <summary>
        /// ConfigDirectory always comes from the folder of the given path and is not read from the
        /// file, even though Save writes it there. A missing file yields defaults plus a new token
        /// and bundled paths, and nothing is written.
        /// </summary>
        public static WebLinkConfig Load(string path)
        {
            WebLinkConfig config = new WebLinkConfig();
            config.ConfigDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!File.Exists(path))
            {
                config.EnsureAdminToken();
                config.ApplyBundledLinkPaths();
                return config;
            }

            Dictionary<string, string> values = IniFile.Read(path, "WebLink");
            config.BindAddress = IniFile.Get(values, "BindAddress", config.BindAddress);
            // A value that does not parse or falls outside 1 to 65535 falls back to 8083: both
            // "abc" and "0" give 8083.
            config.Port = NormalizePort(ParseInt(IniFile.Get(values, "Port", config.Port.ToString(CultureInfo.InvariantCulture)), config.Port), config.Port);
            config.UseTls = ParseBool(IniFile.Get(values, "UseTls", config.UseTls ? "true" : "false"), config.UseTls);
            config.VisiQuickDirectory = IniFile.Get(values, "VisiQuickDirectory", config.VisiQuickDirectory);
            config.LinkIdentifier = IniFile.Get(values, "LinkIdentifier", config.LinkIdentifier);
            config.IdentifierHash = IniFile.Get(values, "IdentifierHash", config.IdentifierHash);
            config.HashAlgorithm = IniFile.Get(values, "HashAlgorithm", config.HashAlgorithm);
            config.LinkDllPath = IniFile.Get(values, "LinkDllPath", config.LinkDllPath);
            config.VqddeIniPath = IniFile.Get(values, "VqddeIniPath", config.VqddeIniPath);
            config.AllowedOrigin = IniFile.Get(values, "AllowedOrigin", config.AllowedOrigin);
            config.AdminToken = IniFile.Get(values, "AdminToken", config.AdminToken);
            // A value of "10" becomes 25, "50000" becomes 10000, and an unparseable value gives
            // the default 500.
            config.LogRingSize = NormalizeLogRingSize(ParseInt(IniFile.Get(values, "LogRingSize", config.LogRingSize.ToString(CultureInfo.InvariantCulture)), config.LogRingSize));
            // The shared key only supplies the default; the machine-specific key, if present,
            // overrides it. For example, shared "false" with the machine key "on" gives true.
            bool defaultStartVisiQuick = ParseBool(IniFile.Get(values, "StartVisiQuickOnWebLinkStart", config.StartVisiQuickOnWebLinkStart ? "true" : "false"), config.StartVisiQuickOnWebLinkStart);
            config.StartVisiQuickOnWebLinkStart = ParseBool(IniFile.Get(values, LocalStartVisiQuickConfigKey, defaultStartVisiQuick ? "true" : "false"), defaultStartVisiQuick);
            // A token generated here stays in memory until Save writes it.
            config.EnsureAdminToken();
            config.ApplyBundledLinkPaths();
            return config;
        }

        /// <summary>
        /// Existing keys are kept, including other machines' StartVisiQuick keys, and then
        /// overwritten; only this machine's key is written for that setting. The port and ring size
        /// are normalized in place, so an invalid port is saved, and left on the object, as 8083.
        /// </summary>
        public void Save(string path)
        {
            EnsureAdminToken();
            if (String.IsNullOrEmpty(ConfigDirectory))
            {
                ConfigDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
            }
            ConfigDirectory = Path.GetFullPath(ConfigDirectory);
            ApplyBundledLinkPaths();
            // Both directories are created because the config directory may differ from the folder
            // that holds the INI file.
            Directory.CreateDirectory(ConfigDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

            Dictionary<string, string> values = File.Exists(path)
                ? IniFile.Read(path, "WebLink")
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            values["BindAddress"] = BindAddress;
            Port = NormalizePort(Port, 8083);
            values["Port"] = Port.ToString(CultureInfo.InvariantCulture);
            values["UseTls"] = UseTls ? "true" : "false";
            values["VisiQuickDirectory"] = VisiQuickDirectory;
            values["LinkIdentifier"] = LinkIdentifier;
            values["IdentifierHash"] = IdentifierHash;
            values["HashAlgorithm"] = HashAlgorithm;
            values["LinkDllPath"] = LinkDllPath;
            values["VqddeIniPath"] = VqddeIniPath;
            values["ConfigDirectory"] = ConfigDirectory;
            values["AllowedOrigin"] = AllowedOrigin;
            values["AdminToken"] = AdminToken;
            LogRingSize = NormalizeLogRingSize(LogRingSize);
            values["LogRingSize"] = LogRingSize.ToString(CultureInfo.InvariantCulture);
            values[LocalStartVisiQuickConfigKey] = StartVisiQuickOnWebLinkStart ? "true" : "false";
            IniFile.Write(path, "WebLink", values);
        }

        /// <summary>
        /// Fills only empty paths, pointing them at vqdde32.dll and vqdde32.ini in the running
        /// program's base directory; any configured path is kept.
        /// </summary>
        public void ApplyBundledLinkPaths()
        {
            string baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            if (String.IsNullOrEmpty(LinkDllPath))
            {
                LinkDllPath = Path.Combine(baseDir, "vqdde32.dll");
            }
            if (String.IsNullOrEmpty(VqddeIniPath))
            {
                VqddeIniPath = Path.Combine(baseDir, "vqdde32.ini");
            }
        }

        public string BaseUrl
        {
            get
            {
                string scheme = UseTls ? "https" : "http";
                return scheme + "://" + BindAddress + ":" + Port.ToString(CultureInfo.InvariantCulture) + "/";
            }
        }

        public IList<string> ListenerUrls
        {
            get
            {
                string scheme = UseTls ? "https" : "http";
                string port = Port.ToString(CultureInfo.InvariantCulture);
                List<string> urls = new List<string>();
                AddUnique(urls, scheme + "://" + BindAddress + ":" + port + "/");
                AddUnique(urls, scheme + "://127.0.0.1:" + port + "/");
                AddUnique(urls, scheme + "://localhost:" + port + "/");
                return urls.AsReadOnly();
            }
        }

        private static void AddUnique(List<string> values, string value)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (String.Equals(values[i], value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            values.Add(value);
        }

        public void EnsureAdminToken()
        {
            if (String.IsNullOrEmpty(AdminToken))
            {
                // The "N" format gives 32 hex digits with no hyphens.
                AdminToken = Guid.NewGuid().ToString("N");
            }
        }

        public bool HasIdentifier
        {
            get { return !String.IsNullOrEmpty(LinkIdentifier) || !String.IsNullOrEmpty(IdentifierHash); }
        }

        /// <summary>
        /// An empty input never matches. A plain LinkIdentifier takes precedence and is compared
        /// case-insensitively by upper-casing both sides; otherwise the input is hashed two ways
        /// through HashUtil and either result may match IdentifierHash. The HashAlgorithm field is
        /// not consulted.
        /// </summary>
        public bool MatchesIdentifier(string identifier)
        {
            if (String.IsNullOrEmpty(identifier))
            {
                return false;
            }

            if (!String.IsNullOrEmpty(LinkIdentifier))
            {
                return HashUtil.FixedTimeEquals(LinkIdentifier.ToUpperInvariant(), identifier.ToUpperInvariant());
            }

            if (String.IsNullOrEmpty(IdentifierHash))
            {
                return false;
            }

            return HashUtil.FixedTimeEquals(IdentifierHash.ToUpperInvariant(), HashUtil.Sha256IdentifierHex(identifier).ToUpperInvariant()) ||
                   HashUtil.FixedTimeEquals(IdentifierHash.ToUpperInvariant(), HashUtil.Sha256Hex(identifier).ToUpperInvariant());
        }

        private static int ParseInt(string value, int fallback)
        {
            int parsed;
            return Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        private static int NormalizePort(int value, int fallback)
        {
            // Both 0 and 65536 return the fallback.
            return value < 1 || value > 65535 ? fallback : value;
        }

        public static int NormalizeLogRingSize(int value)
        {
            if (value < MinLogRingSize)
            {
                return MinLogRingSize;
            }
            if (value > MaxLogRingSize)
            {
                return MaxLogRingSize;
            }
            return value;
        }

        /// <summary>
        /// Accepts true or false in any case, plus 1, yes and on, or 0, no and off; anything else,
        /// including null, returns the fallback.
        /// </summary>
        private static bool ParseBool(string value, bool fallback)
        {
            bool parsed;
            if (Boolean.TryParse(value, out parsed))
            {
                return parsed;
            }
            if (String.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(value, "on", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (String.Equals(value, "0", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(value, "no", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return fallback;
        }

        /// <summary>
        /// Letters, digits, hyphens and underscores are kept and upper-cased, and every other
        /// character becomes an underscore, so the output is as long as the input.
        /// </summary>
        private static string NormalizeIniKeySuffix(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return "UNKNOWN";
            }
            StringBuilder output = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                {
                    output.Append(Char.ToUpperInvariant(c));
                }
                else
                {
                    output.Append('_');
                }
            }
            return output.Length > 0 ? output.ToString() : "UNKNOWN";
        }
    }
}
