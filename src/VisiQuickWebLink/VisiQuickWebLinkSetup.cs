/*
 * Holds the data types passed around by the setup program, a log writer and the interactive setup
 * dialog. The log appends timestamped lines to a file, can echo each line to the console, and
 * counts warnings. The dialog starts from parsed command-line arguments, a detected VisiQuick
 * folder and any existing installation, and fills each field by priority: an explicit argument
 * first, then detected or existing values, then defaults derived from the VisiQuick folder. The
 * Install button validates the fields before closing with OK. BuildArgs then turns the edited
 * controls back into a slash-style argument list and re-adds original switches that have no
 * control on the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace VisiQuickWebLink
{
    /// <summary>
    /// Plain holder with public fields and no logic; the string fields start as null.
    /// </summary>
    internal sealed class ProcessResult
    {
        public int ExitCode;
        public string Output;
        public string Error;
    }

    /// <summary>
    /// Plain holder; ProcessName and Reason start as empty strings, so readers can use them without
    /// null checks, and both flags start false.
    /// </summary>
    internal sealed class VqddeProcessUse
    {
        public bool UsesTargetVqdde;
        public bool AllowKill;
        public string ProcessName = "";
        public string Reason = "";
    }

    /// <summary>
    /// Appends each line to the file at the given path and, when mirroring is on, also writes it to
    /// the console.
    /// </summary>
    internal sealed class InstallerLog
    {
        private readonly string _path;
        private readonly bool _mirrorToConsole;

        public InstallerLog(string path, bool mirrorToConsole)
        {
            _path = path;
            _mirrorToConsole = mirrorToConsole;
        }

        public string Path
        {
            get { return _path; }
        }

        /// <summary>
        /// Only Warn increments this; Error lines are written but not counted.
        /// </summary>
        public int WarningCount { get; private set; }

        public void Write(string line)
        {
            WriteCore(line, false);
        }

        public void Warn(string line)
        {
            WarningCount++;
            WriteCore("WARNING: " + line, true);
        }

        public void Error(string line)
        {
            WriteCore("ERROR: " + line, true);
        }

        /// <summary>
        /// The file is opened and closed on every call, so no handle stays open between writes.
        /// </summary>
        private void WriteCore(string line, bool stderr)
        {
            try
            {
                // The timestamp uses local time and appears only in the file; any write failure is
                // swallowed, so logging cannot abort the caller.
                File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }

            if (_mirrorToConsole)
            {
                try
                {
                    // Warnings and errors go to standard error, plain lines to standard output,
                    // without the timestamp.
                    if (stderr)
                    {
                        Console.Error.WriteLine(line);
                    }
                    else
                    {
                        Console.WriteLine(line);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// String fields default to empty and the two object fields to null, so callers test the
    /// objects for null but the strings only for emptiness.
    /// </summary>
    internal sealed class ExistingInstallInfo
    {
        public OldWebLinkInstallInfo MigratedOldInstall;
        public WebLinkConfig Config;
        public string InstallDir = "";
        public string ConfigDirectory = "";
        public string ConfigPath = "";
        public string AppPath = "";
        public string MigratedVqddeIniPath = "";
        public string MigrationBackupDir = "";
    }

    internal sealed class OldWebLinkInstallInfo
    {
        public string DisplayName = "";
        public string DisplayVersion = "";
        public string InstallDir = "";
        public string UninstallString = "";
        public string QuietUninstallString = "";
    }

    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// Kept so that BuildArgs can carry over switches the form has no control for.
        /// </summary>
        private readonly ArgParser _originalArgs;
        private readonly TextBox _visiQuickDir;
        private readonly TextBox _installDir;
        private readonly TextBox _configPath;
        private readonly TextBox _identifier;
        private readonly TextBox _bindAddress;
        private readonly NumericUpDown _port;
        private readonly CheckBox _urlAcl;
        private readonly CheckBox _firewall;
        private readonly CheckBox _autoStart;
        private readonly CheckBox _shortcut;
        private readonly CheckBox _startNow;
        private readonly ToolTip _optionToolTip;

        public SetupForm(ArgParser args, string detectedVisiQuickDir, ExistingInstallInfo existing)
        {
            _originalArgs = args;
            Text = "VisiQuick WebLink Setup";
            Icon = LoadSetupIcon();
            _optionToolTip = new ToolTip();
            Width = 720; Height = 565;
            MinimumSize = new Size(700, 535);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // The VisiQuick folder is tried in order: the VisiQuickDir argument, the detected
            // folder, the existing config's folder if it is valid, and finally a folder found
            // through vqdde32.ini in the existing config directory.
            WebLinkConfig existingConfig = existing == null ? null : existing.Config;
            string existingVisiQuickDir = existingConfig == null ? "" : existingConfig.VisiQuickDirectory;
            string argVisiQuickDir = args.Get("VisiQuickDir", "");
            string visiQuickDir = SetupProgram.NormalizeVisiQuickDirectory(argVisiQuickDir);
            if (String.IsNullOrEmpty(visiQuickDir))
            {
                visiQuickDir = SetupProgram.NormalizeVisiQuickDirectory(detectedVisiQuickDir);
            }
            if (String.IsNullOrEmpty(visiQuickDir) && SetupProgram.IsValidVisiQuickDirectory(existingVisiQuickDir))
            {
                visiQuickDir = SetupProgram.NormalizeVisiQuickDirectory(existingVisiQuickDir);
            }
            if (String.IsNullOrEmpty(visiQuickDir) && existing != null && !String.IsNullOrEmpty(existing.ConfigDirectory))
            {
                visiQuickDir = SetupProgram.FindVisiQuickDirectoryFromVqddeIni(Path.Combine(existing.ConfigDirectory, "vqdde32.ini"), null);
            }
            // Guarantees a non-null string for the text box and the emptiness checks below.
            if (String.IsNullOrEmpty(visiQuickDir))
            {
                visiQuickDir = "";
            }

            // With a VisiQuick folder of C:\VQ the default is C:\VQ\WebLink; an existing install
            // folder beats that default, and an InstallDir argument beats both.
            string defaultInstallDir = string.IsNullOrEmpty(visiQuickDir) ? "" : Path.Combine(visiQuickDir, "WebLink");
            string existingInstallDir = existing == null ? "" : existing.InstallDir;
            string installDir = args.Get("InstallDir", string.IsNullOrEmpty(existingInstallDir) ? defaultInstallDir : existingInstallDir);

            string existingConfigPath = existing == null ? "" : existing.ConfigPath;
            string configDirectory = existing == null ? "" : existing.ConfigDirectory;
            // An existing config directory is reused; otherwise a default is derived only when an
            // install folder is known, so an unknown install folder leaves the config path empty.
            string defaultConfigDir = String.IsNullOrEmpty(configDirectory)
                ? (String.IsNullOrEmpty(installDir) ? "" : SetupProgram.GetDefaultConfigDirectory(visiQuickDir, installDir, null))
                : configDirectory;
            string defaultConfigPath = String.IsNullOrEmpty(existingConfigPath)
                ? (String.IsNullOrEmpty(defaultConfigDir) ? "" : Path.Combine(defaultConfigDir, "VisiQuickWebLink.ini"))
                : existingConfigPath;
            // ConfigPath wins; without it, a ConfigDir argument gets the standard file name
            // appended; otherwise the existing or default path is used.
            string configPath = args.Get("ConfigPath", "");
            if (String.IsNullOrEmpty(configPath))
            {
                if (args.Has("ConfigDir"))
                {
                    configPath = Path.Combine(args.Get("ConfigDir", defaultConfigDir), "VisiQuickWebLink.ini");
                }
                else
                {
                    configPath = defaultConfigPath;
                }
            }

            Label intro = new Label();
            intro.Text = "Configure the local WebLink installation. The installer automatically places the VQDDE files and configuration tool in the local WebLink application folder.";
            intro.Left = 16; intro.Top = 14; intro.Width = 660; intro.Height = 34;

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Left = 16; grid.Top = 58; grid.Width = 660; grid.Height = 178; grid.ColumnCount = 3; grid.RowCount = 6;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38));
            for (int i = 0; i < 6; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));

            _visiQuickDir = new TextBox(); _visiQuickDir.Text = visiQuickDir;
            _installDir = new TextBox(); _installDir.Text = installDir;
            _configPath = new TextBox(); _configPath.Text = configPath;
            // LinkIdentifier takes precedence over the Identifier spelling, which takes precedence
            // over the existing config; BindAddress and IPAddress follow the same pattern,
            // defaulting to 127.0.0.1.
            _identifier = new TextBox(); _identifier.Text = args.Get("LinkIdentifier", args.Get("Identifier", existingConfig == null ? "" : existingConfig.LinkIdentifier));
            _bindAddress = new TextBox(); _bindAddress.Text = args.Get("BindAddress", args.Get("IPAddress", existingConfig == null ? "127.0.0.1" : existingConfig.BindAddress));
            // Clamping before assignment keeps the NumericUpDown from throwing on an out-of-range
            // value: 70000 becomes 65535 and 0 becomes 1.
            _port = new NumericUpDown(); _port.Minimum = 1; _port.Maximum = 65535; _port.Value = Math.Min(_port.Maximum, Math.Max(_port.Minimum, args.GetInt("Port", existingConfig == null ? 8083 : existingConfig.Port)));

            // Rows 0 to 5 match the six fixed 29-pixel rows defined on the grid.
            AddRow(grid, 0, "VisiQuick folder", _visiQuickDir, BrowseButton(_visiQuickDir));
            AddRow(grid, 1, "Install folder", _installDir, BrowseButton(_installDir));
            // Passing false gives a save-file dialog instead of a folder browser, since this field
            // names a file.
            AddRow(grid, 2, "Configuration file", _configPath, BrowseButton(_configPath, false));
            AddRow(grid, 3, "Link identifier", _identifier, null);
            AddRow(grid, 4, "IP address", _bindAddress, null);
            AddRow(grid, 5, "Port", _port, null);

            // Each option starts checked unless its matching No* switch was given; BuildArgs
            // writes that switch back when the box is unchecked.
            _urlAcl = new CheckBox(); _urlAcl.Text = "Add URL ACL"; _urlAcl.Checked = !args.Has("NoUrlAcl");
            _firewall = new CheckBox(); _firewall.Text = "Add Windows Firewall rule"; _firewall.Checked = !args.Has("NoFirewall");
            _autoStart = new CheckBox(); _autoStart.Text = "Start with Windows"; _autoStart.Checked = !args.Has("NoAutoStart");
            _shortcut = new CheckBox(); _shortcut.Text = "Create desktop shortcut"; _shortcut.Checked = !args.Has("NoShortcut");
            _startNow = new CheckBox(); _startNow.Text = "Start WebLink after installation"; _startNow.Checked = !args.Has("NoStart");

            Label optionsLabel = new Label();
            optionsLabel.Left = 16; optionsLabel.Top = 252; optionsLabel.Width = 660; optionsLabel.Height = 20;
            optionsLabel.Text = "Installation options";
            optionsLabel.Font = new Font(optionsLabel.Font, FontStyle.Bold);

            Panel optionsPanel = new Panel();
            optionsPanel.Left = 16; optionsPanel.Top = 280; optionsPanel.Width = 660; optionsPanel.Height = 160;
            optionsPanel.AutoScroll = false;
            int optionY = 0;
            // Each call moves optionY down by 30, so the five options sit at 0 through 120 inside
            // the 160-pixel panel.
            AddOption(optionsPanel, _urlAcl, "Add URL ACL", _optionToolTip, "Permission to listen on the port", ref optionY);
            // An empty help text adds no "?" label beside the option.
            AddOption(optionsPanel, _firewall, "Add Windows Firewall rule", _optionToolTip, "", ref optionY);
            AddOption(optionsPanel, _autoStart, "Start with Windows", _optionToolTip, "", ref optionY);
            AddOption(optionsPanel, _shortcut, "Create desktop shortcut", _optionToolTip, "", ref optionY);
            AddOption(optionsPanel, _startNow, "Start WebLink after installation", _optionToolTip, "", ref optionY);

            Button ok = new Button(); ok.Text = "Install"; ok.Left = 480; ok.Top = 462; ok.Width = 95;
            // The Install button has no DialogResult: this handler sets DialogResult to OK, and so
            // closes the dialog, only once every check has passed.
            ok.Click += ValidateBeforeInstall;
            // Cancel closes the dialog through its DialogResult without any validation.
            Button cancel = new Button(); cancel.Text = "Cancel"; cancel.Left = 585; cancel.Top = 462; cancel.Width = 90; cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(intro); Controls.Add(grid); Controls.Add(optionsLabel); Controls.Add(optionsPanel); Controls.Add(ok); Controls.Add(cancel);
            // Enter runs the same validation as clicking Install, and Esc cancels.
            AcceptButton = ok; CancelButton = cancel;
        }

        /// <summary>
        /// Always emits the six value arguments, even when a field is empty (for example
        /// "/LinkIdentifier="), followed by a No* switch for each unchecked option.
        /// </summary>
        public string[] BuildArgs()
        {
            List<string> args = new List<string>();
            // The folder is normalized again here because the user may have edited the text after
            // the dialog opened.
            string visiQuickDir = SetupProgram.NormalizeVisiQuickDirectory(_visiQuickDir.Text.Trim());
            args.Add("/VisiQuickDir=" + visiQuickDir);
            args.Add("/InstallDir=" + _installDir.Text.Trim());
            args.Add("/ConfigPath=" + _configPath.Text.Trim());
            args.Add("/LinkIdentifier=" + _identifier.Text.Trim());
            args.Add("/BindAddress=" + _bindAddress.Text.Trim());
            args.Add("/Port=" + Decimal.ToInt32(_port.Value).ToString(CultureInfo.InvariantCulture));
            if (!_urlAcl.Checked) args.Add("/NoUrlAcl");
            if (!_firewall.Checked) args.Add("/NoFirewall");
            if (!_autoStart.Checked) args.Add("/NoAutoStart");
            if (!_shortcut.Checked) args.Add("/NoShortcut");
            if (!_startNow.Checked) args.Add("/NoStart");
            // These settings have no control on the form, so without this step a run through the
            // dialog would drop them from the original command line.
            PreserveOriginalValue(args, "IdentifierHash");
            PreserveOriginalValue(args, "UseTls");
            PreserveOriginalValue(args, "StartVisiQuickOnWebLinkStart");
            PreserveOriginalFlag(args, "NoTlsBinding");
            PreserveOriginalFlag(args, "NoRegisterConfig");
            PreserveOriginalFlag(args, "NoStopExisting");
            return args.ToArray();
        }

        /// <summary>
        /// Adds the pair only when the key was on the original command line, re-reading its value
        /// from there.
        /// </summary>
        private void PreserveOriginalValue(List<string> args, string key)
        {
            if (_originalArgs.Has(key))
            {
                args.Add("/" + key + "=" + _originalArgs.Get(key, ""));
            }
        }

        private void PreserveOriginalFlag(List<string> args, string key)
        {
            if (_originalArgs.Has(key))
            {
                args.Add("/" + key);
            }
        }

        /// <summary>
        /// Closes the dialog with OK only when every check passes; the first failed check warns and
        /// leaves DialogResult at None, so the form stays open with what was typed.
        /// </summary>
        private void ValidateBeforeInstall(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(_visiQuickDir.Text.Trim()))
            {
                MessageBox.Show(this, "Enter the VisiQuick folder.", "VisiQuick WebLink Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            if (String.IsNullOrEmpty(_installDir.Text.Trim()) || String.IsNullOrEmpty(_configPath.Text.Trim()))
            {
                MessageBox.Show(this, "Enter the install folder and configuration file.", "VisiQuick WebLink Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // GetFullPath throws on malformed paths, and GetDirectoryName returns null for a root
            // such as "C:\", so both cases reach the warning below.
            try
            {
                string configDir = Path.GetDirectoryName(Path.GetFullPath(_configPath.Text.Trim()));
                if (String.IsNullOrEmpty(configDir))
                {
                    throw new ArgumentException();
                }
            }
            catch
            {
                MessageBox.Show(this, "The configuration file does not have a valid location.", "VisiQuick WebLink Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // The bind address needs no check here, and the port cannot be out of range because
            // the control is bounded.
            if (String.IsNullOrEmpty(_identifier.Text.Trim()))
            {
                MessageBox.Show(this, "Enter the link identifier.", "VisiQuick WebLink Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            DialogResult = DialogResult.OK;
        }

        private static Button BrowseButton(TextBox target)
        {
            return BrowseButton(target, true);
        }

        /// <summary>
        /// Each button opens its dialog at the text box's current value and writes the chosen path
        /// back only on OK.
        /// </summary>
        private static Button BrowseButton(TextBox target, bool folder)
        {
            Button button = new Button();
            button.Text = "...";
            button.Width = 30;
            button.Click += delegate
            {
                if (folder)
                {
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                    {
                        dialog.SelectedPath = target.Text;
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            target.Text = dialog.SelectedPath;
                        }
                    }
                }
                else
                {
                    using (SaveFileDialog dialog = new SaveFileDialog())
                    {
                        dialog.Filter = "INI files (*.ini)|*.ini|All files (*.*)|*.*";
                        string initialDir = "";
                        try
                        {
                            // When the text has no file-name part, for example if it is empty or
                            // ends in a separator, the standard file name is suggested.
                            dialog.FileName = String.IsNullOrEmpty(Path.GetFileName(target.Text)) ? "VisiQuickWebLink.ini" : Path.GetFileName(target.Text);
                            // Invalid text leaves the file name and the initial directory unset
                            // rather than throwing inside the click handler.
                            initialDir = Path.GetDirectoryName(Path.GetFullPath(target.Text));
                        }
                        catch
                        {
                        }
                        if (!String.IsNullOrEmpty(initialDir))
                        {
                            dialog.InitialDirectory = initialDir;
                        }
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            target.Text = dialog.FileName;
                        }
                    }
                }
            };
            return button;
        }

        /// <summary>
        /// The caption goes in column 0 and the control in column 1, filling the stretchable
        /// percent column; the optional browse button goes in column 2.
        /// </summary>
        private static void AddRow(TableLayoutPanel grid, int row, string label, Control control, Control extra)
        {
            Label caption = new Label();
            caption.Text = label;
            caption.Dock = DockStyle.Fill;
            caption.TextAlign = ContentAlignment.MiddleLeft;
            caption.AutoSize = false;
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(3, 2, 3, 2);
            grid.Controls.Add(caption, 0, row);
            grid.Controls.Add(control, 1, row);
            if (extra != null) grid.Controls.Add(extra, 2, row);
        }

        private static void AddOption(Panel panel, CheckBox checkbox, string title, ToolTip toolTip, string helpText, ref int y)
        {
            checkbox.Left = 0;
            checkbox.Top = y;
            // The width is the measured title plus 28 pixels for the check glyph, capped at 620,
            // so the "?" label sits right after the text.
            checkbox.Width = Math.Min(620, TextRenderer.MeasureText(title, checkbox.Font).Width + 28);
            checkbox.Height = 22;
            // Sets the text from title, replacing any text assigned earlier.
            checkbox.Text = title;
            panel.Controls.Add(checkbox);

            if (!String.IsNullOrEmpty(helpText))
            {
                Label help = new Label();
                help.Text = "?";
                help.AutoSize = true;
                help.Left = checkbox.Left + checkbox.Width + 4;
                help.Top = y + 3;
                help.ForeColor = Color.DimGray;
                help.Cursor = Cursors.Help;
                toolTip.SetToolTip(help, helpText);
                panel.Controls.Add(help);
            }

            y += 30;
        }

        /// <summary>
        /// Reads the embedded icon resource and falls back to the generic application icon when
        /// that resource is not found.
        /// </summary>
        internal static Icon LoadSetupIcon()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VisiQuickWebLink.ico");
            if (stream == null)
                return SystemIcons.Application;
            return new Icon(stream);
        }
    }
}
