using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VisiQuickWebLink
{
    /// <summary>
    /// The installer and configuration tool that the exe becomes when started with /Setup. The
    /// dialog only collects arguments; every install, from the dialog or /Silent, runs through
    /// Install with the same argument names, so both paths behave alike.
    /// </summary>
    internal static class SetupProgram
    {
        private const string ExeName = "VisiQuickWebLink.exe";
        private const string FirewallRuleName = "VisiQuick WebLink";
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string WowUninstallKeyPath = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Fixed so that every install binds its certificate under the same application id.
        /// </summary>
        private const string SslAppId = "{5a0c7f52-3d5e-4b8e-9b7e-4f1c2a6d8e31}";

        public static int Run(string[] argv)
        {
            ArgParser args = new ArgParser(argv);
            bool silent = args.Has("Silent");
            ExistingInstallInfo existing = FindExistingInstall();
            if (!silent)
            {
                Application.EnableVisualStyles();
                using (SetupForm form = new SetupForm(args, DetectVisiQuickDirectory(), existing))
                {
                    if (form.ShowDialog() != DialogResult.OK)
                    {
                        return 1;
                    }
                    args = new ArgParser(form.BuildArgs());
                }
            }

            InstallerLog log = new InstallerLog(Path.Combine(Path.GetTempPath(), "VisiQuickWebLinkSetup.log"), silent);
            log.Write(ProgramInfo.AppName + " setup " + ProgramInfo.Version);
            int exitCode;
            try
            {
                exitCode = Install(args, existing, log);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                exitCode = 1;
            }
            string summary = (exitCode == 0 ? "Setup finished" : "Setup failed") + " with " + log.WarningCount.ToString(CultureInfo.InvariantCulture) + " warning(s). Log: " + log.Path;
            log.Write(summary);
            if (!silent)
            {
                MessageBox.Show(summary, "VisiQuick WebLink Setup", MessageBoxButtons.OK, exitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            }
            return exitCode;
        }

        public static string NormalizeVisiQuickDirectory(string path)
        {
            string value = Environment.ExpandEnvironmentVariables((path ?? "").Trim().Trim('"').Trim());
            if (String.IsNullOrEmpty(value))
            {
                return "";
            }
            try
            {
                value = Path.GetFullPath(value);
            }
            catch
            {
                return value;
            }
            string root = Path.GetPathRoot(value) ?? "";
            string trimmed = value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length < root.Length ? value : trimmed;
        }

        public static bool IsValidVisiQuickDirectory(string path)
        {
            string dir = NormalizeVisiQuickDirectory(path);
            return !String.IsNullOrEmpty(dir) && Directory.Exists(dir) && File.Exists(Path.Combine(dir, "VisiQuick.exe"));
        }

        public static string FindVisiQuickDirectoryFromVqddeIni(string iniPath, InstallerLog log)
        {
            VqddePathSettings settings = VisiQuickBridge.ReadVqddePathSettings(iniPath);
            string dir = settings.WorkingDirectory;
            if (String.IsNullOrEmpty(dir) && !String.IsNullOrEmpty(settings.ProgramPath))
            {
                dir = Path.GetDirectoryName(settings.ProgramPath);
            }
            dir = NormalizeVisiQuickDirectory(dir);
            bool valid = IsValidVisiQuickDirectory(dir);
            if (log != null)
            {
                log.Write("VisiQuick folder from " + iniPath + ": " + (String.IsNullOrEmpty(dir) ? "(none)" : dir) + (valid ? "" : " (not valid)"));
            }
            return valid ? dir : "";
        }

        /// <summary>
        /// The Config folder inside the install folder, where the bridge looks for vqdde32.dll.
        /// </summary>
        public static string GetDefaultConfigDirectory(string visiQuickDir, string installDir, InstallerLog log)
        {
            string configDir = Path.Combine(installDir, "Config");
            if (log != null)
            {
                log.Write("Default config folder: " + configDir);
            }
            return configDir;
        }

        /// <summary>
        /// WebLink normally lives in a WebLink folder inside the VisiQuick folder; C:\VisiQuick is
        /// the folder that the bridge also knows.
        /// </summary>
        private static string DetectVisiQuickDirectory()
        {
            string ownDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string[] candidates = new string[] { Path.GetDirectoryName(ownDir) ?? "", @"C:\VisiQuick" };
            for (int i = 0; i < candidates.Length; i++)
            {
                if (IsValidVisiQuickDirectory(candidates[i]))
                {
                    return NormalizeVisiQuickDirectory(candidates[i]);
                }
            }
            return "";
        }

        /// <summary>
        /// The install that the setup itself registered; without one, an earlier WebLink that
        /// registered only its own uninstaller.
        /// </summary>
        internal static ExistingInstallInfo FindExistingInstall()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProgramInfo.RegistryKeyPath))
            {
                string configPath = key == null ? "" : key.GetValue("ConfigPath", "") as string;
                if (String.IsNullOrEmpty(configPath))
                {
                    return FindOldWebLinkInstall();
                }
                ExistingInstallInfo info = new ExistingInstallInfo();
                info.ConfigPath = configPath;
                info.ConfigDirectory = Path.GetDirectoryName(Path.GetFullPath(configPath));
                info.Config = WebLinkConfig.Load(configPath);
                info.InstallDir = key.GetValue("InstallDir", "") as string ?? "";
                info.AppPath = String.IsNullOrEmpty(info.InstallDir) ? "" : Path.Combine(info.InstallDir, ExeName);
                return info;
            }
        }

        private static ExistingInstallInfo FindOldWebLinkInstall()
        {
            string[] roots = new string[] { UninstallKeyPath, WowUninstallKeyPath };
            for (int r = 0; r < roots.Length; r++)
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(roots[r]))
                {
                    if (root == null)
                    {
                        continue;
                    }
                    string[] names = root.GetSubKeyNames();
                    for (int i = 0; i < names.Length; i++)
                    {
                        using (RegistryKey entry = root.OpenSubKey(names[i]))
                        {
                            string displayName = entry == null ? "" : entry.GetValue("DisplayName", "") as string ?? "";
                            if (displayName.StartsWith(ProgramInfo.AppName, StringComparison.OrdinalIgnoreCase))
                            {
                                return LoadOldWebLinkInstall(entry, displayName);
                            }
                        }
                    }
                }
            }
            return null;
        }

        private static ExistingInstallInfo LoadOldWebLinkInstall(RegistryKey entry, string displayName)
        {
            OldWebLinkInstallInfo old = new OldWebLinkInstallInfo();
            old.DisplayName = displayName;
            old.DisplayVersion = entry.GetValue("DisplayVersion", "") as string ?? "";
            old.InstallDir = entry.GetValue("InstallLocation", "") as string ?? "";
            old.UninstallString = entry.GetValue("UninstallString", "") as string ?? "";
            old.QuietUninstallString = entry.GetValue("QuietUninstallString", "") as string ?? "";

            ExistingInstallInfo info = new ExistingInstallInfo();
            info.MigratedOldInstall = old;
            info.InstallDir = old.InstallDir;
            info.AppPath = String.IsNullOrEmpty(old.InstallDir) ? "" : Path.Combine(old.InstallDir, ExeName);
            string[] folders = new string[] { old.InstallDir, Path.Combine(old.InstallDir, "Config") };
            for (int i = 0; i < folders.Length && !String.IsNullOrEmpty(old.InstallDir); i++)
            {
                string configPath = Path.Combine(folders[i], "VisiQuickWebLink.ini");
                if (info.Config == null && File.Exists(configPath))
                {
                    info.ConfigPath = configPath;
                    info.ConfigDirectory = folders[i];
                    info.Config = WebLinkConfig.Load(configPath);
                }
                string vqddeIni = Path.Combine(folders[i], "vqdde32.ini");
                if (String.IsNullOrEmpty(info.MigratedVqddeIniPath) && File.Exists(vqddeIni))
                {
                    info.MigratedVqddeIniPath = vqddeIni;
                }
            }
            return info;
        }

        internal static int Install(ArgParser args, ExistingInstallInfo existing, InstallerLog log)
        {
            WebLinkConfig existingConfig = existing == null ? null : existing.Config;
            string visiQuickDir = NormalizeVisiQuickDirectory(args.Get("VisiQuickDir", ""));
            string installDir = args.Get("InstallDir", "").Trim();
            string configPath = args.Get("ConfigPath", "").Trim();
            string identifier = args.Get("LinkIdentifier", args.Get("Identifier", ""));
            string identifierHash = args.Get("IdentifierHash", "");
            if (!IsValidVisiQuickDirectory(visiQuickDir))
            {
                log.Error("VisiQuickDir '" + visiQuickDir + "' is not a VisiQuick folder (VisiQuick.exe not found).");
                return 1;
            }
            if (String.IsNullOrEmpty(installDir) || String.IsNullOrEmpty(configPath))
            {
                log.Error("InstallDir and ConfigPath are required.");
                return 1;
            }
            if (String.IsNullOrEmpty(identifier) && String.IsNullOrEmpty(identifierHash) && (existingConfig == null || !existingConfig.HasIdentifier))
            {
                log.Error("A LinkIdentifier or an IdentifierHash is required.");
                return 1;
            }
            installDir = Path.GetFullPath(installDir);
            configPath = Path.GetFullPath(configPath);
            string configDir = Path.GetDirectoryName(configPath);
            string targetDll = Path.Combine(configDir, "vqdde32.dll");
            string targetIni = Path.Combine(configDir, "vqdde32.ini");
            log.Write("VisiQuick folder: " + visiQuickDir + "; install folder: " + installDir + "; config: " + configPath);

            if (!args.Has("NoStopExisting") && !StopExisting(existing, targetDll, log))
            {
                return 1;
            }

            Directory.CreateDirectory(installDir);
            Directory.CreateDirectory(configDir);
            string sourceIni = Path.Combine(visiQuickDir, "vqdde32.ini");
            if (existing != null && existing.MigratedOldInstall != null)
            {
                sourceIni = MigrateOldInstall(existing, installDir, log);
            }

            string appPath = Path.Combine(installDir, ExeName);
            CopyFile(typeof(SetupProgram).Assembly.Location, appPath, log);
            CopyFile(Path.Combine(visiQuickDir, "vqdde32.dll"), targetDll, log);
            if (File.Exists(sourceIni))
            {
                CopyFile(sourceIni, targetIni, log);
            }

            Dictionary<string, string> dde = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            dde["vqprogram"] = Path.Combine(visiQuickDir, "VisiQuick.exe");
            dde["vqworkingdir"] = visiQuickDir;
            IniFile.Write(targetIni, "VisiQuickDDE", dde);
            log.Write("Updated " + targetIni);

            WebLinkConfig config = WriteConfig(args, existing, configPath, visiQuickDir, identifier, identifierHash, targetDll, targetIni);
            log.Write("Saved " + configPath);

            if (!args.Has("NoRegisterConfig"))
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProgramInfo.RegistryKeyPath))
                {
                    key.SetValue("ConfigPath", configPath);
                    key.SetValue("InstallDir", installDir);
                    key.SetValue("Version", ProgramInfo.Version);
                }
                log.Write("Registered the config under HKLM\\" + ProgramInfo.RegistryKeyPath);
            }

            if (!args.Has("NoUrlAcl"))
            {
                foreach (string url in config.ListenerUrls)
                {
                    RunProcess("netsh", "http delete urlacl url=" + url, log);
                    if (!Succeeded(RunProcess("netsh", "http add urlacl url=" + url + " sddl=D:(A;;GX;;;WD)", log), "URL ACL for " + url, log))
                    {
                        return 1;
                    }
                }
            }

            if (!args.Has("NoFirewall"))
            {
                RunProcess("netsh", "advfirewall firewall delete rule name=\"" + FirewallRuleName + "\"", log);
                string add = "advfirewall firewall add rule name=\"" + FirewallRuleName + "\" dir=in action=allow protocol=TCP localport=" + config.Port.ToString(CultureInfo.InvariantCulture);
                if (!Succeeded(RunProcess("netsh", add, log), "firewall rule", log))
                {
                    return 1;
                }
            }

            if (config.UseTls && !args.Has("NoTlsBinding") && !BindCertificate(config, log))
            {
                return 1;
            }

            using (RegistryKey run = Registry.LocalMachine.CreateSubKey(RunKeyPath))
            {
                if (args.Has("NoAutoStart"))
                {
                    run.DeleteValue(ProgramInfo.AppName, false);
                }
                else
                {
                    run.SetValue(ProgramInfo.AppName, "\"" + appPath + "\"");
                    log.Write("Autostart registered");
                }
            }

            if (!args.Has("NoShortcut"))
            {
                string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProgramInfo.AppName + ".url");
                Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
                File.WriteAllLines(shortcut, new string[] { "[InternetShortcut]", "URL=" + new Uri(appPath).AbsoluteUri, "IconFile=" + appPath, "IconIndex=0" });
                log.Write("Desktop shortcut: " + shortcut);
            }

            if (!args.Has("NoStart"))
            {
                StartInstalled(appPath, installDir, config, log);
            }
            return 0;
        }

        /// <summary>
        /// Starts from the existing config, so that the admin token and keys the setup does not
        /// ask for stay as they were.
        /// </summary>
        private static WebLinkConfig WriteConfig(ArgParser args, ExistingInstallInfo existing, string configPath, string visiQuickDir, string identifier, string identifierHash, string targetDll, string targetIni)
        {
            WebLinkConfig config;
            if (File.Exists(configPath) || existing == null || existing.Config == null)
            {
                config = WebLinkConfig.Load(configPath);
            }
            else
            {
                config = existing.Config.Clone();
            }
            config.VisiQuickDirectory = visiQuickDir;
            if (!String.IsNullOrEmpty(identifier))
            {
                config.LinkIdentifier = identifier;
            }
            if (!String.IsNullOrEmpty(identifierHash))
            {
                config.IdentifierHash = identifierHash;
            }
            config.BindAddress = args.Get("BindAddress", args.Get("IPAddress", config.BindAddress));
            config.Port = args.GetInt("Port", config.Port);
            if (args.Has("UseTls"))
            {
                config.UseTls = VisiQuickBridge.IsTrueText(args.Get("UseTls", ""));
            }
            if (args.Has("StartVisiQuickOnWebLinkStart"))
            {
                config.StartVisiQuickOnWebLinkStart = VisiQuickBridge.IsTrueText(args.Get("StartVisiQuickOnWebLinkStart", ""));
            }
            config.ConfigDirectory = Path.GetDirectoryName(configPath);
            config.LinkDllPath = targetDll;
            config.VqddeIniPath = targetIni;
            config.Save(configPath);
            return config;
        }

        /// <summary>
        /// A running WebLink holds vqdde32.dll, which could then not be replaced. Our own WebLink
        /// is asked to stop, then ended; any other program that uses the DLL stops the install.
        /// </summary>
        private static bool StopExisting(ExistingInstallInfo existing, string targetDll, InstallerLog log)
        {
            string webLinkName = Path.GetFileNameWithoutExtension(ExeName);
            if (existing != null && existing.Config != null)
            {
                string baseUrl = "http://127.0.0.1:" + existing.Config.Port.ToString(CultureInfo.InvariantCulture) + "/__weblink/";
                if (Answers(baseUrl + "admin/stop?token=" + Uri.EscapeDataString(existing.Config.AdminToken), 5000))
                {
                    log.Write("Asked the running WebLink to stop");
                    WaitForWebLinkToEnd(baseUrl + "health", webLinkName, 30000);
                }
                else
                {
                    log.Write("No running WebLink answered the stop request");
                }
            }

            foreach (KeyValuePair<int, VqddeProcessUse> use in FindVqddeProcessUses(targetDll, webLinkName))
            {
                if (!use.Value.AllowKill)
                {
                    log.Error(use.Value.Reason);
                    return false;
                }
                log.Write(use.Value.Reason + "; ending it");
                using (Process process = Process.GetProcessById(use.Key))
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
            }
            return true;
        }

        /// <summary>
        /// Ended means that its endpoint is gone and no other process of that name is left.
        /// </summary>
        private static void WaitForWebLinkToEnd(string healthUrl, string processName, int timeoutMs)
        {
            int ownId = Process.GetCurrentProcess().Id;
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                bool running = Answers(healthUrl, 1000);
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    using (process)
                    {
                        running |= process.Id != ownId;
                    }
                }
                if (!running)
                {
                    return;
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Not sent through a proxy: the endpoint is this machine's own.
        /// </summary>
        private static bool Answers(string url, int timeoutMs)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Proxy = null;
                request.Timeout = timeoutMs;
                using (WebResponse response = request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Keyed by process id, so that a process to end is not looked up a second time.
        /// </summary>
        private static Dictionary<int, VqddeProcessUse> FindVqddeProcessUses(string targetDll, string webLinkName)
        {
            Dictionary<int, VqddeProcessUse> uses = new Dictionary<int, VqddeProcessUse>();
            int ownId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    if (process.Id == ownId || !UsesModule(process, targetDll))
                    {
                        continue;
                    }
                    VqddeProcessUse use = new VqddeProcessUse();
                    use.UsesTargetVqdde = true;
                    use.ProcessName = process.ProcessName;
                    use.AllowKill = String.Equals(process.ProcessName, webLinkName, StringComparison.OrdinalIgnoreCase);
                    use.Reason = "Process " + process.ProcessName + " (" + process.Id.ToString(CultureInfo.InvariantCulture) + ") uses " + targetDll;
                    uses[process.Id] = use;
                }
            }
            return uses;
        }

        private static bool UsesModule(Process process, string modulePath)
        {
            try
            {
                foreach (ProcessModule module in process.Modules)
                {
                    if (String.Equals(module.FileName, modulePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The old folder is backed up before its uninstaller may remove it; the backed-up
        /// vqdde32.ini is returned, because it holds the settings the old install worked with.
        /// </summary>
        private static string MigrateOldInstall(ExistingInstallInfo existing, string installDir, InstallerLog log)
        {
            OldWebLinkInstallInfo old = existing.MigratedOldInstall;
            log.Write("Migrating " + old.DisplayName + " " + old.DisplayVersion + " from " + old.InstallDir);
            existing.MigrationBackupDir = Path.Combine(Path.Combine(installDir, "Backup"), DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            if (Directory.Exists(old.InstallDir))
            {
                CopyDirectory(old.InstallDir, existing.MigrationBackupDir);
                log.Write("Backed up the old install to " + existing.MigrationBackupDir);
            }
            if (!String.IsNullOrEmpty(existing.MigratedVqddeIniPath))
            {
                string relative = existing.MigratedVqddeIniPath.Substring(old.InstallDir.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar);
                existing.MigratedVqddeIniPath = Path.Combine(existing.MigrationBackupDir, relative);
            }

            string uninstall = String.IsNullOrEmpty(old.QuietUninstallString) ? old.UninstallString : old.QuietUninstallString;
            if (!String.IsNullOrEmpty(uninstall))
            {
                string fileName;
                string arguments;
                SplitCommandLine(uninstall, out fileName, out arguments);
                ProcessResult result = RunProcess(fileName, arguments, log);
                if (result.ExitCode != 0)
                {
                    log.Warn("The old uninstaller failed with exit code " + result.ExitCode.ToString(CultureInfo.InvariantCulture));
                }
            }
            return existing.MigratedVqddeIniPath;
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Uninstall strings name the program first, quoted when its path has blanks.
        /// </summary>
        private static void SplitCommandLine(string commandLine, out string fileName, out string arguments)
        {
            string text = commandLine.Trim();
            int end = text.StartsWith("\"") ? text.IndexOf('"', 1) : text.IndexOf(' ');
            if (end < 0)
            {
                fileName = text.Trim('"');
                arguments = "";
                return;
            }
            fileName = text.Substring(0, end + (text.StartsWith("\"") ? 1 : 0)).Trim('"');
            arguments = text.Substring(end + 1).Trim();
        }

        private static bool BindCertificate(WebLinkConfig config, InstallerLog log)
        {
            string host = String.IsNullOrEmpty(config.BindAddress) ? "localhost" : config.BindAddress;
            string thumbprint = "";
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    if (String.IsNullOrEmpty(thumbprint)
                        && (certificate.Subject.IndexOf("CN=" + host, StringComparison.OrdinalIgnoreCase) >= 0
                            || certificate.Subject.IndexOf("CN=localhost", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        thumbprint = certificate.Thumbprint;
                    }
                }
            }
            finally
            {
                store.Close();
            }
            if (String.IsNullOrEmpty(thumbprint))
            {
                log.Warn("No certificate for " + host + " in LocalMachine\\My; HTTPS is not bound.");
                return true;
            }
            string ipPort = host + ":" + config.Port.ToString(CultureInfo.InvariantCulture);
            RunProcess("netsh", "http delete sslcert ipport=" + ipPort, log);
            return Succeeded(RunProcess("netsh", "http add sslcert ipport=" + ipPort + " certhash=" + thumbprint + " appid=" + SslAppId, log), "certificate binding", log);
        }

        private static void StartInstalled(string appPath, string installDir, WebLinkConfig config, InstallerLog log)
        {
            ProcessStartInfo start = new ProcessStartInfo(appPath);
            start.UseShellExecute = false;
            start.WorkingDirectory = installDir;
            Process.Start(start).Dispose();
            log.Write("Started " + appPath);
            string health = "http://127.0.0.1:" + config.Port.ToString(CultureInfo.InvariantCulture) + "/__weblink/health";
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 30000)
            {
                if (Answers(health, 2000))
                {
                    log.Write("WebLink answers on " + health);
                    return;
                }
                Thread.Sleep(500);
            }
            log.Warn("WebLink did not answer on " + health + " within 30 seconds.");
        }

        private static void CopyFile(string source, string target, InstallerLog log)
        {
            if (!String.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, target, true);
            }
            log.Write("Copied " + source + " to " + target);
        }

        private static bool Succeeded(ProcessResult result, string what, InstallerLog log)
        {
            if (result.ExitCode != 0)
            {
                log.Error("Could not add the " + what + ": " + result.Output + result.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every external program runs through here, so that each call and its answer are in the
        /// log.
        /// </summary>
        internal static ProcessResult RunProcess(string fileName, string arguments, InstallerLog log)
        {
            log.Write("Running: " + fileName + " " + arguments);
            ProcessResult result = new ProcessResult();
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(fileName, arguments);
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                using (Process process = Process.Start(start))
                {
                    string error = "";
                    Thread errorReader = new Thread(delegate() { error = process.StandardError.ReadToEnd(); });
                    errorReader.Start();
                    result.Output = process.StandardOutput.ReadToEnd();
                    errorReader.Join();
                    process.WaitForExit();
                    result.Error = error;
                    result.ExitCode = process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                result.ExitCode = -1;
                result.Output = "";
                result.Error = ex.Message;
            }
            log.Write("Exit code " + result.ExitCode.ToString(CultureInfo.InvariantCulture) + ": " + (result.Output + " " + result.Error).Trim());
            return result;
        }
    }
}
