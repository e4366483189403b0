using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VisiQuickWebLink
{
    internal static class Program
    {
        /// <summary>
        /// One exe serves both roles: /Setup is the installer and configuration tool, anything
        /// else is the tray program that owns the local endpoint.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            ArgParser parsed = new ArgParser(args);
            if (parsed.Has("Setup"))
            {
                return SetupProgram.Run(args);
            }

            string configPath = FindConfigPath(parsed);
            bool existed = File.Exists(configPath);
            WebLinkConfig config = WebLinkConfig.Load(configPath);
            if (!existed)
            {
                // Saved at once, so that the generated admin token is the same at the next start.
                config.Save(configPath);
            }

            Application.EnableVisualStyles();
            using (WebLinkHttpServer server = new WebLinkHttpServer(configPath, config))
            {
                StartServer(server);
                using (TrayApplication tray = new TrayApplication(server, configPath))
                {
                    Application.Run(tray);
                }
            }
            return 0;
        }

        /// <summary>
        /// A failed start is recorded instead of ending the program, so that the tray can show
        /// why and the user can restart the listener after fixing the INI.
        /// </summary>
        internal static bool StartServer(WebLinkHttpServer server)
        {
            try
            {
                server.Start();
                return true;
            }
            catch (Exception ex)
            {
                server.MarkStartFailed(ex);
                return false;
            }
        }

        /// <summary>
        /// The setup registers the config it wrote; without a registration the config beside
        /// the exe is used.
        /// </summary>
        internal static string FindConfigPath(ArgParser args)
        {
            string configPath = args.Get("ConfigPath", "");
            if (String.IsNullOrEmpty(configPath))
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProgramInfo.RegistryKeyPath))
                {
                    configPath = key == null ? "" : key.GetValue("ConfigPath", "") as string;
                }
            }
            if (String.IsNullOrEmpty(configPath))
            {
                configPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config"), "VisiQuickWebLink.ini");
            }
            return configPath;
        }
    }
}
