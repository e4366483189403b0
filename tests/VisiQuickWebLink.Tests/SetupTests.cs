/*
 * Runs the program's setup mode through Program.Main with silent arguments and checks what it
 * leaves behind: files, INI contents, registry values, the desktop shortcut, recorded netsh
 * actions and whether the health endpoint answers. Each test gets its own temporary root holding a
 * copied imaging-program folder, an install folder and the file named by NETSH_STATE. The
 * constructor and Dispose share one cleanup that clears the setup's registry key, the test
 * uninstall entry, the Run value and the desktop shortcut, and Dispose also stops any instance the
 * written config points to. Two tests drive SetupForm directly, one rebuilding its arguments and
 * one clicking through its dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace VisiQuickWebLink.Tests
{
    /// <summary>
    /// The setup as "/Setup /Silent" runs it, into temporary folders with a copy of the imaging
    /// program's stand-in. Each test removes the registry values, files and instances it makes.
    /// </summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Setup writes its auto-start value under this key, named after the app; cleanup deletes
        /// it so /NoAutoStart can be checked by the value being null.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Uninstall entry under a test-only name that the migration test creates so
        /// FindExistingInstall finds an earlier install; it is removed before and after every test.
        /// </summary>
        private const string OldEntryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VisiQuickWebLinkTestOld";
        /// <summary>
        /// Field initializers run before the constructor body, so _root already exists when the
        /// constructor copies files into it.
        /// </summary>
        private readonly string _root = TestSupport.NewTempDir();
        private readonly string _visiQuick;
        private readonly string _installDir;
        private readonly string _configPath;
        private readonly string _netshState;
        /// <summary>
        /// The shortcut goes to the real desktop rather than under _root, so it is deleted
        /// explicitly in both the constructor and Dispose.
        /// </summary>
        private readonly string _shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProgramInfo.AppName + ".url");
        private readonly int _port = TestSupport.FreePort();

        public SetupTests()
        {
            _visiQuick = TestSupport.CopyVisiQuick(_root, false);
            // The site INI holds a comment line, an existing UseClipBoard key and an unrelated
            // [Other] section; the full-install test checks that setup keeps all three while
            // adding vqprogram and vqworkingdir.
            File.WriteAllText(Path.Combine(_visiQuick, "vqdde32.ini"), "; site settings\n[VisiQuickDDE]\nUseClipBoard=1\n[Other]\nKey=Value\n");
            _installDir = Path.Combine(_root, "WebLink");
            _configPath = Path.Combine(Path.Combine(_installDir, "Config"), "VisiQuickWebLink.ini");
            _netshState = Path.Combine(_root, "netsh.state");
            // Set on the test process, so processes started during setup inherit it and their
            // netsh records land in this test's own file.
            Environment.SetEnvironmentVariable("NETSH_STATE", _netshState);
            // Cleaning before the test as well keeps leftovers from an aborted run from changing
            // what setup finds, such as an old uninstall entry triggering migration.
            RemoveRegistryEntries();
            File.Delete(_shortcut);
        }

        public void Dispose()
        {
            if (File.Exists(_configPath))
            {
                // The config exists only if setup got far enough to write it; its port and admin
                // token are what StopInstance needs.
                StopInstance(WebLinkConfig.Load(_configPath));
            }
            RemoveRegistryEntries();
            File.Delete(_shortcut);
        }

        private static void RemoveRegistryEntries()
        {
            // With throwOnMissingSubKey false, each delete does nothing when the key is absent, so
            // cleanup also works on a fresh machine.
            Registry.LocalMachine.DeleteSubKeyTree(ProgramInfo.RegistryKeyPath, false);
            Registry.LocalMachine.DeleteSubKeyTree(OldEntryPath, false);
            // CreateSubKey opens or creates the Run key so DeleteValue always has a key, and its
            // false argument tolerates a missing value.
            using (RegistryKey run = Registry.LocalMachine.CreateSubKey(RunKeyPath))
            {
                run.DeleteValue(ProgramInfo.AppName, false);
            }
        }

        /// <summary>
        /// A started instance shares the test host's output, so it must end with the test.
        /// </summary>
        private static void StopInstance(WebLinkConfig config)
        {
            int status;
            // Up to 100 rounds of 100 ms while health still answers. The stop request is sent only
            // on the first round, and later rounds just wait for the listener to go away. If
            // health does not answer at the start, nothing is sent.
            for (int i = 0; i < 100 && TestSupport.HealthAnswers(config.Port); i++)
            {
                if (i == 0)
                {
                    // The admin token header authorises the stop, and the returned status is
                    // ignored.
                    TestSupport.Send(config.Port, "__weblink/admin/stop", "GET", null, config.AdminToken, out status);
                }
                Thread.Sleep(100);
            }
        }

        private int Setup(params string[] extra)
        {
            // Fixed arguments point setup at this test's folders and port, and extras are appended
            // after them. The missing-folder test passes a second /VisiQuickDir and expects it to
            // take effect.
            List<string> args = new List<string>(new string[] { "/Setup", "/Silent", "/VisiQuickDir=" + _visiQuick, "/InstallDir=" + _installDir, "/ConfigPath=" + _configPath, "/Port=" + _port });
            args.AddRange(extra);
            // Main's return value is the exit code checked by the tests: 0 for a completed
            // install, 1 for a refused one.
            return Program.Main(args.ToArray());
        }

        private static object RegistryValue(string keyPath, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                // A missing key gives null rather than an exception, so tests can assert absence
                // with Assert.Null.
                return key == null ? null : key.GetValue(name);
            }
        }

        [Fact]
        public void FullInstallPlacesFilesSettingsAndStartsWebLink()
        {
            // No /No flags are given, so every optional step runs; the false start flag is checked
            // later in the loaded config.
            Assert.Equal(0, Setup("/LinkIdentifier=Practice-1", "/StartVisiQuickOnWebLinkStart=false"));

            string configDir = Path.GetDirectoryName(_configPath);
            string appPath = Path.Combine(_installDir, "VisiQuickWebLink.exe");
            Assert.True(File.Exists(appPath));
            Assert.True(File.Exists(Path.Combine(configDir, "vqdde32.dll")));
            string vqddeIni = Path.Combine(configDir, "vqdde32.ini");
            Dictionary<string, string> dde = IniFile.Read(vqddeIni, "VisiQuickDDE");
            Assert.Equal(Path.Combine(_visiQuick, "VisiQuick.exe"), dde["vqprogram"]);
            Assert.Equal(_visiQuick, dde["vqworkingdir"]);
            // UseClipBoard, the comment line and the [Other] section all survive the rewrite.
            Assert.Equal("1", dde["UseClipBoard"]);
            Assert.Contains("; site settings", File.ReadAllText(vqddeIni));
            Assert.Equal("Value", IniFile.Read(vqddeIni, "Other")["Key"]);

            WebLinkConfig config = WebLinkConfig.Load(_configPath);
            Assert.Equal("Practice-1", config.LinkIdentifier);
            Assert.Equal(_port, config.Port);
            Assert.Equal(_visiQuick, config.VisiQuickDirectory);
            Assert.Equal(Path.Combine(configDir, "vqdde32.dll"), config.LinkDllPath);
            Assert.Equal(vqddeIni, config.VqddeIniPath);
            Assert.False(config.StartVisiQuickOnWebLinkStart);

            string netsh = File.ReadAllText(_netshState);
            Assert.Contains("urlacl|http://127.0.0.1:" + _port + "/|sddl=D:(A;;GX;;;WD)", netsh);
            Assert.Contains("urlacl|http://localhost:" + _port + "/|", netsh);
            Assert.Contains("rule|VisiQuick WebLink|name=VisiQuick WebLink dir=in action=allow protocol=TCP localport=" + _port, netsh);
            // The Run value is the exe path in quotes.
            Assert.Equal("\"" + appPath + "\"", RegistryValue(RunKeyPath, ProgramInfo.AppName));
            Assert.Contains("URL=file://" + appPath, File.ReadAllText(_shortcut));
            Assert.Equal(_configPath, RegistryValue(ProgramInfo.RegistryKeyPath, "ConfigPath"));
            Assert.Equal(_installDir, RegistryValue(ProgramInfo.RegistryKeyPath, "InstallDir"));
            Assert.Equal(ProgramInfo.Version, RegistryValue(ProgramInfo.RegistryKeyPath, "Version"));
            // Without /NoStart, setup leaves WebLink running, and Dispose stops it.
            Assert.True(TestSupport.HealthAnswers(_port));
        }

        [Fact]
        public void EveryNoFlagIsHonoured()
        {
            // /UseTls=true combined with /NoTlsBinding: the setting still reaches the config, but
            // nothing is bound.
            Assert.Equal(0, Setup("/LinkIdentifier=Practice-1", "/UseTls=true", "/NoTlsBinding", "/NoUrlAcl", "/NoFirewall", "/NoAutoStart", "/NoShortcut", "/NoStart", "/NoRegisterConfig", "/NoStopExisting"));

            Assert.True(File.Exists(Path.Combine(_installDir, "VisiQuickWebLink.exe")));
            Assert.True(WebLinkConfig.Load(_configPath).UseTls);
            // Passes if the netsh file was never created or is empty, so no reservation, rule or
            // binding was recorded.
            Assert.False(File.Exists(_netshState) && File.ReadAllText(_netshState).Length > 0);
            Assert.Null(RegistryValue(RunKeyPath, ProgramInfo.AppName));
            Assert.False(File.Exists(_shortcut));
            Assert.Null(RegistryValue(ProgramInfo.RegistryKeyPath, "ConfigPath"));
            Assert.False(TestSupport.HealthAnswers(_port));
        }

        [Fact]
        public void ReinstallKeepsTheAdminTokenAndStopsTheRunningWebLink()
        {
            // The first install runs without /NoStart, so WebLink is left answering on the port.
            Assert.Equal(0, Setup("/LinkIdentifier=Practice-1", "/NoUrlAcl", "/NoFirewall"));
            string token = WebLinkConfig.Load(_configPath).AdminToken;
            Assert.True(TestSupport.HealthAnswers(_port));

            // The second run omits /NoStopExisting, so it stops the running instance even though
            // /NoStart keeps a new one from starting. The config keeps the token while taking the
            // new identifier.
            Assert.Equal(0, Setup("/LinkIdentifier=Practice-2", "/NoUrlAcl", "/NoFirewall", "/NoStart"));
            Assert.False(TestSupport.HealthAnswers(_port));
            WebLinkConfig config = WebLinkConfig.Load(_configPath);
            Assert.Equal(token, config.AdminToken);
            Assert.Equal("Practice-2", config.LinkIdentifier);
        }

        [Fact]
        public void MissingVisiQuickFolderOrIdentifierInstallsNothing()
        {
            // A missing imaging-program folder is refused with 1 before the install folder is
            // created.
            Assert.Equal(1, Setup("/LinkIdentifier=Practice-1", "/VisiQuickDir=" + Path.Combine(_root, "Missing")));
            Assert.False(Directory.Exists(_installDir));
            // Without /LinkIdentifier and with no earlier install, setup also refuses and writes
            // no registry value.
            Assert.Equal(1, Setup("/NoStart"));
            Assert.False(Directory.Exists(_installDir));
            Assert.Null(RegistryValue(ProgramInfo.RegistryKeyPath, "ConfigPath"));
        }

        [Fact]
        public void SetupFormRebuildsItsArgumentsWithPassThroughValues()
        {
            // Odd input on purpose: a trailing slash on the folder, /Identifier instead of
            // /LinkIdentifier, and port 70000. The expected results are the slash dropped, the
            // identifier rebuilt as LinkIdentifier, the port clamped to 65535, install and config
            // paths derived from the folder, pass-through values and given flags kept, and absent
            // flags staying absent.
            string[] original = new string[] { "/VisiQuickDir=" + _visiQuick + "/", "/Identifier=Practice-1", "/Port=70000", "/NoFirewall", "/IdentifierHash=ABC", "/UseTls=true", "/StartVisiQuickOnWebLinkStart=false", "/NoTlsBinding", "/NoRegisterConfig" };
            using (SetupForm form = new SetupForm(new ArgParser(original), "", null))
            {
                ArgParser rebuilt = new ArgParser(form.BuildArgs());
                Assert.Equal(_visiQuick, rebuilt.Get("VisiQuickDir", ""));
                Assert.Equal(Path.Combine(_visiQuick, "WebLink"), rebuilt.Get("InstallDir", ""));
                Assert.Equal(Path.Combine(Path.Combine(Path.Combine(_visiQuick, "WebLink"), "Config"), "VisiQuickWebLink.ini"), rebuilt.Get("ConfigPath", ""));
                Assert.Equal("Practice-1", rebuilt.Get("LinkIdentifier", ""));
                Assert.Equal(65535, rebuilt.GetInt("Port", 0));
                Assert.True(rebuilt.Has("NoFirewall"));
                Assert.False(rebuilt.Has("NoUrlAcl"));
                Assert.Equal("ABC", rebuilt.Get("IdentifierHash", ""));
                Assert.Equal("true", rebuilt.Get("UseTls", ""));
                Assert.Equal("false", rebuilt.Get("StartVisiQuickOnWebLinkStart", ""));
                Assert.True(rebuilt.Has("NoTlsBinding"));
                Assert.True(rebuilt.Has("NoRegisterConfig"));
                Assert.False(rebuilt.Has("NoStopExisting"));
            }
        }

        /// <summary>
        /// Install with the identifier empty must warn and leave the dialog open with its fields;
        /// typed in, Install closes it with OK. A timer answers the warning as the user would.
        /// </summary>
        [Fact]
        public void SetupFormStaysOpenOnAFailedCheckAndClosesWithOkOnceValid()
        {
            // Only the folder is given, so the identifier box starts empty.
            using (SetupForm form = new SetupForm(new ArgParser(new string[] { "/VisiQuickDir=" + _visiQuick }), "", null))
            {
                Button install = null;
                TextBox identifier = null;
                // Install is found by its text and the identifier box at column 1, row 3 of the
                // form's TableLayoutPanel, so a layout change in SetupForm breaks this test.
                foreach (Control control in form.Controls)
                {
                    if (control is Button && control.Text == "Install") install = (Button)control;
                    if (control is TableLayoutPanel) identifier = (TextBox)((TableLayoutPanel)control).GetControlFromPosition(1, 3);
                }
                int warnings = 0;
                bool openAfterWarning = false;
                int ticks = 0;
                // A Forms timer ticks on the UI thread and keeps ticking while the warning's modal
                // loop runs, which lets it close the warning.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 200;
                timer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        // The warning is recognised as another open form carrying the setup form's
                        // title.
                        if (open != form && open.Text == form.Text)
                        {
                            warnings++;
                            open.Close();
                            // Returning ends this tick, so closing the warning and retrying
                            // Install happen on separate ticks.
                            return;
                        }
                    }
                    // On the first tick after the warning closes, record that the dialog is still
                    // visible with the identifier empty and the folder intact, then type an
                    // identifier and click Install again.
                    if (warnings == 1 && !openAfterWarning)
                    {
                        openAfterWarning = form.Visible && identifier.Text.Length == 0 && new ArgParser(form.BuildArgs()).Get("VisiQuickDir", "") == _visiQuick;
                        identifier.Text = "Practice-1";
                        install.PerformClick();
                    }
                    else if (++ticks > 50)
                    {
                        form.Close();
                    }
                };
                // The first click comes as soon as the form shows, with the identifier still
                // empty, so it raises the warning.
                form.Shown += delegate { timer.Start(); install.PerformClick(); };
                DialogResult result = form.ShowDialog();
                timer.Dispose();
                Assert.Equal(1, warnings);
                Assert.True(openAfterWarning);
                Assert.Equal(DialogResult.OK, result);
            }
        }

        [Fact]
        public void OldWebLinkIsFoundBackedUpUninstalledAndCarriedOver()
        {
            string oldDir = Path.Combine(_root, "OldWebLink");
            string oldConfig = Path.Combine(oldDir, "Config");
            Directory.CreateDirectory(oldConfig);
            // The old install has a config with identifier and port, and a vqdde32.ini with an old
            // working folder, UseClipBoard and a [Site] section.
            File.WriteAllText(Path.Combine(oldConfig, "VisiQuickWebLink.ini"), "[WebLink]\nLinkIdentifier=Old-Practice\nPort=" + _port + "\n");
            File.WriteAllText(Path.Combine(oldConfig, "vqdde32.ini"), "[VisiQuickDDE]\nvqworkingdir=C:\\Old\nUseClipBoard=1\n[Site]\nRoom=3\n");
            string marker = Path.Combine(_root, "uninstalled");
            // The uninstall script writes a marker file and deletes the old folder, which is how
            // the test sees that it ran.
            File.WriteAllText(Path.Combine(oldDir, "uninstall.sh"), "echo ran > \"" + marker + "\"\nrm -rf \"" + oldDir + "\"\n");
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(OldEntryPath))
            {
                entry.SetValue("DisplayName", ProgramInfo.AppName + " 1.9");
                entry.SetValue("DisplayVersion", "1.9.3");
                entry.SetValue("InstallLocation", oldDir);
                // UninstallString would only fail, so the marker shows setup ran
                // QuietUninstallString instead.
                entry.SetValue("UninstallString", "/bin/false");
                entry.SetValue("QuietUninstallString", "/bin/sh \"" + Path.Combine(oldDir, "uninstall.sh") + "\"");
            }

            // The entry created above is reported as the migrated old install, with its
            // DisplayVersion.
            ExistingInstallInfo existing = SetupProgram.FindExistingInstall();
            Assert.Equal("1.9.3", existing.MigratedOldInstall.DisplayVersion);
            // Given the existing install, the form prefills the identifier and port from the old
            // config.
            using (SetupForm form = new SetupForm(new ArgParser(new string[0]), _visiQuick, existing))
            {
                ArgParser prefilled = new ArgParser(form.BuildArgs());
                Assert.Equal("Old-Practice", prefilled.Get("LinkIdentifier", ""));
                Assert.Equal(_port, prefilled.GetInt("Port", 0));
            }

            // No /LinkIdentifier is given, so the identifier must come from the old config.
            Assert.Equal(0, Setup("/NoUrlAcl", "/NoFirewall", "/NoAutoStart", "/NoShortcut", "/NoStart"));
            Assert.True(File.Exists(marker));
            Assert.False(Directory.Exists(oldDir));
            // Exactly one backup folder under the install's Backup, holding the old Config tree,
            // even though the old folder is gone by now.
            string[] backups = Directory.GetDirectories(Path.Combine(_installDir, "Backup"));
            Assert.Single(backups);
            Assert.True(File.Exists(Path.Combine(Path.Combine(backups[0], "Config"), "VisiQuickWebLink.ini")));

            WebLinkConfig config = WebLinkConfig.Load(_configPath);
            Assert.Equal("Old-Practice", config.LinkIdentifier);
            Assert.Equal(_port, config.Port);
            string vqddeIni = Path.Combine(Path.GetDirectoryName(_configPath), "vqdde32.ini");
            // vqworkingdir is rewritten to the new folder, while UseClipBoard and the [Site]
            // section carry over.
            Assert.Equal(_visiQuick, IniFile.Read(vqddeIni, "VisiQuickDDE")["vqworkingdir"]);
            Assert.Equal("1", IniFile.Read(vqddeIni, "VisiQuickDDE")["UseClipBoard"]);
            Assert.Equal("3", IniFile.Read(vqddeIni, "Site")["Room"]);
        }
    }
}
