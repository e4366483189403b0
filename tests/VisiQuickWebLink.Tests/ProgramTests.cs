/*
 * Drives one server per test through Program.StartServer, Restart, ResetVisiQuickConnection and
 * the admin stop endpoint, and checks how Program.FindConfigPath picks the INI. The constructor
 * builds the config without warm-up and creates the server without starting it, so each test that
 * needs a listener calls StartServer first. Dispose stops the server either way. The config-path
 * test writes and deletes a key under HKLM, so it needs write access to that hive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace VisiQuickWebLink.Tests
{
    /// <summary>
    /// The server as Program and the tray drive it: start, restart, connection reset and the
    /// admin stop that ends the tray.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string _root = TestSupport.NewTempDir();
        private readonly string _configPath;
        private readonly WebLinkConfig _config;
        private readonly WebLinkHttpServer _server;

        public ProgramTests()
        {
            _configPath = Path.Combine(_root, "VisiQuickWebLink.ini");
            _config = TestSupport.StandInConfig(_root, false);
            _server = new WebLinkHttpServer(_configPath, _config);
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public void StartOnAPortInUseLeavesTheServerStoppedWithItsError()
        {
            // A plain TcpListener holds the configured port, so StartServer must return false. The
            // server then stays stopped and keeps a non-empty LastStartError, the text the tray
            // shows when it is not listening.
            TcpListener taken = new TcpListener(IPAddress.Loopback, _config.Port);
            taken.Start();
            try
            {
                Assert.False(Program.StartServer(_server));
                Assert.False(_server.IsRunning);
                Assert.False(String.IsNullOrEmpty(_server.LastStartError));
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void RestartMovesTheListenerAndSavesTheIni()
        {
            Assert.True(Program.StartServer(_server));
            WebLinkConfig moved = _server.Config;
            // Restart onto a fresh free port moves the listener: health then answers only on the
            // new port, and the INI at _configPath holds it.
            moved.Port = TestSupport.FreePort();
            _server.Restart(moved);

            Assert.True(TestSupport.HealthAnswers(moved.Port));
            Assert.False(TestSupport.HealthAnswers(_config.Port));
            Assert.Equal(moved.Port, WebLinkConfig.Load(_configPath).Port);
        }

        [Fact]
        public void ResetSwapsTheBridgeOnlyWhileListening()
        {
            string message;
            // Before any start, a reset refuses with the not-active text.
            Assert.False(_server.ResetVisiQuickConnection(out message));
            Assert.Equal("WebLink listener is not active.", message);

            Program.StartServer(_server);
            int status;
            // After OpenPat, the reset succeeds and later commands go through the new connection.
            // The patient P2 created afterwards is the one that GetXrayInfo reports.
            Assert.Equal(0, TestSupport.Post(_config.Port, "{\"From\":\"Practice-1\",\"Cmd\":\"OpenPat\",\"PatientID\":\"P1\"}", out status)["LinkResultCode"]);
            Assert.True(_server.ResetVisiQuickConnection(out message));
            Assert.Equal("VisiQuick connection has been reset.", message);
            Assert.Equal(0, TestSupport.Post(_config.Port, "{\"From\":\"Practice-1\",\"Cmd\":\"NewPat\",\"PatientID\":\"P2\"}", out status)["LinkResultCode"]);
            Assert.Equal("PatientID=P2;ImageCount=0", TestSupport.Post(_config.Port, "{\"From\":\"Practice-1\",\"Cmd\":\"GetXrayInfo\"}", out status)["LinkResultString"]);
        }

        [Fact]
        public void AdminStopNeedsTheTokenInQueryOrHeader()
        {
            Program.StartServer(_server);
            int status;
            // A wrong query token gets 403. The right token works both in the query and through
            // Send's token argument, and each answer carries stopping.
            TestSupport.Send(_config.Port, "__weblink/admin/stop?token=wrong", "GET", null, null, out status);
            Assert.Equal(403, status);
            Assert.Equal(true, TestSupport.Send(_config.Port, "__weblink/admin/stop?token=" + _config.AdminToken, "GET", null, null, out status)["stopping"]);
            Assert.Equal(true, TestSupport.Send(_config.Port, "__weblink/admin/stop", "GET", null, _config.AdminToken, out status)["stopping"]);
        }

        [Fact]
        public void ConfigPathComesFromArgumentRegistryOrExeFolder()
        {
            // The registry key is removed first so that the lookup falls back to
            // Config\VisiQuickWebLink.ini beside the test binaries. A ConfigPath registry value
            // overrides that folder, and a /ConfigPath argument overrides the registry.
            Registry.LocalMachine.DeleteSubKeyTree(ProgramInfo.RegistryKeyPath, false);
            string besideExe = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config"), "VisiQuickWebLink.ini");
            Assert.Equal(besideExe, Program.FindConfigPath(new ArgParser(new string[0])));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProgramInfo.RegistryKeyPath))
            {
                key.SetValue("ConfigPath", _configPath);
            }
            try
            {
                Assert.Equal(_configPath, Program.FindConfigPath(new ArgParser(new string[0])));
                Assert.Equal("/etc/weblink.ini", Program.FindConfigPath(new ArgParser(new string[] { "/ConfigPath=/etc/weblink.ini" })));
            }
            finally
            {
                // The key is deleted again in finally, so later runs start without it.
                Registry.LocalMachine.DeleteSubKeyTree(ProgramInfo.RegistryKeyPath, false);
            }
        }
    }
}
