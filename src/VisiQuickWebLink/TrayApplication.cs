using System;
using System.Threading;
using System.Windows.Forms;

namespace VisiQuickWebLink
{
    /// <summary>
    /// The tray icon that owns the server: it shows whether the listener runs and offers the
    /// actions that the server leaves to its owner (log, connection reset, restart, exit).
    /// </summary>
    internal sealed class TrayApplication : ApplicationContext
    {
        private readonly WebLinkHttpServer _server;
        private readonly string _configPath;
        private readonly NotifyIcon _icon;
        /// <summary>
        /// Created on the UI thread, so that work finished on other threads can be marshalled
        /// back to it.
        /// </summary>
        private readonly Control _ui;

        public TrayApplication(WebLinkHttpServer server, string configPath)
        {
            _server = server;
            _configPath = configPath;
            _ui = new Control();
            _ui.CreateControl();
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Show log", null, delegate { ShowLog(); });
            menu.Items.Add("Reset VisiQuick connection", null, delegate { ResetConnection(); });
            menu.Items.Add("Restart listener", null, delegate { RestartListener(); });
            menu.Items.Add("Exit", null, delegate { Application.Exit(); });
            _icon = new NotifyIcon();
            _icon.Icon = SetupForm.LoadSetupIcon();
            _icon.ContextMenuStrip = menu;
            _icon.Visible = true;
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            string status = _server.IsRunning
                ? ProgramInfo.AppName + " - " + _server.Config.BaseUrl
                : ProgramInfo.AppName + " - not listening: " + _server.LastStartError;
            // NotifyIcon refuses texts over 63 characters.
            _icon.Text = status.Length > 63 ? status.Substring(0, 63) : status;
        }

        private void ShowLog()
        {
            Form form = new Form();
            form.Text = ProgramInfo.AppName + " log";
            form.Width = 900;
            form.Height = 500;
            TextBox text = new TextBox();
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = ScrollBars.Both;
            text.WordWrap = false;
            text.Dock = DockStyle.Fill;
            // Each line ends in a newline, so that appended lines start on a line of their own.
            foreach (string line in _server.SnapshotLogs())
            {
                text.AppendText(line + Environment.NewLine);
            }
            form.Controls.Add(text);
            EventHandler<LogEventArgs> append = delegate(object sender, LogEventArgs e)
            {
                if (text.IsHandleCreated)
                {
                    text.BeginInvoke((MethodInvoker)delegate { text.AppendText(e.Line + Environment.NewLine); });
                }
            };
            _server.LogReceived += append;
            form.FormClosed += delegate { _server.LogReceived -= append; };
            form.Show();
        }

        /// <summary>
        /// Runs off the UI thread, because the reset can wait 60 s for a running command.
        /// </summary>
        private void ResetConnection()
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                string message;
                _server.ResetVisiQuickConnection(out message);
                _ui.BeginInvoke((MethodInvoker)delegate { MessageBox.Show(message, ProgramInfo.AppName); });
            });
        }

        /// <summary>
        /// Reloads the INI, so that edits made since the start take effect.
        /// </summary>
        private void RestartListener()
        {
            try
            {
                _server.Restart(WebLinkConfig.Load(_configPath));
            }
            catch (Exception ex)
            {
                _server.MarkStartFailed(ex);
                MessageBox.Show(ex.Message, ProgramInfo.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            UpdateStatus();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _icon.Visible = false;
                _icon.Dispose();
                _ui.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
