/*
 * Gives each test its own temporary folder with copies of the imaging program's files taken from
 * the repository's stubs folder, a WebLinkConfig pointing into such a copy, a loopback port and an
 * HTTP helper. The helper returns the status and parsed JSON for success and error responses
 * alike. RepoRoot is found by walking up from the test output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace VisiQuickWebLink.Tests
{
    /// <summary>
    /// Temporary folders with a copy of the imaging program's stand-in, free ports and plain HTTP
    /// calls, so that each test talks to the program as the practice software does.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// Walks up until a folder with a "stubs" child is found. If none exists, Parent eventually
        /// becomes null and the loop throws a NullReferenceException.
        /// </summary>
        public static string RepoRoot
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        public static string NewTempDir()
        {
            // The "N" GUID format gives 32 hex digits without dashes, which keeps folders from
            // different tests apart.
            string dir = Path.Combine(Path.GetTempPath(), "vqwl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A VisiQuick folder of its own, so that every test has its own images and its own copy
        /// of the library's state.
        /// </summary>
        public static string CopyVisiQuick(string root, bool withIni)
        {
            // The folder is always named VisiQuick, so a second call with the same root fails in
            // File.Copy because the files already exist.
            string dir = Path.Combine(root, "VisiQuick");
            Directory.CreateDirectory(dir);
            foreach (string name in new string[] { "VisiQuick.exe", "vqdde32.dll" })
            {
                File.Copy(Path.Combine(Path.Combine(RepoRoot, "stubs"), Path.Combine("visiquick", name)), Path.Combine(dir, name));
            }
            if (withIni)
            {
                // A minimal INI pointing the working folder at the copy; SetupTests passes false
                // and writes its own.
                File.WriteAllText(Path.Combine(dir, "vqdde32.ini"), "[VisiQuickDDE]\nvqworkingdir=" + dir + "\n");
            }
            return dir;
        }

        /// <summary>
        /// Builds a config whose paths all lie in a fresh copy, with ConfigDirectory as root and
        /// warmUp deciding whether the imaging program starts with WebLink; EnsureAdminToken
        /// supplies the token that admin calls send.
        /// </summary>
        public static WebLinkConfig StandInConfig(string root, bool warmUp)
        {
            string visiQuick = CopyVisiQuick(root, true);
            WebLinkConfig config = new WebLinkConfig();
            config.Port = FreePort();
            config.LinkIdentifier = "Practice-1";
            config.VisiQuickDirectory = visiQuick;
            config.LinkDllPath = Path.Combine(visiQuick, "vqdde32.dll");
            config.VqddeIniPath = Path.Combine(visiQuick, "vqdde32.ini");
            config.ConfigDirectory = root;
            config.StartVisiQuickOnWebLinkStart = warmUp;
            config.EnsureAdminToken();
            return config;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port, and stopping at once releases it for the
            // program under test.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Dictionary<string, object> Post(int port, string json, out int status)
        {
            // POSTs the JSON to the root path without an admin token.
            return Send(port, "", "POST", json, null, out status);
        }

        /// <summary>
        /// Sends the request and parses the JSON answer, whatever the HTTP status.
        /// </summary>
        public static Dictionary<string, object> Send(int port, string path, string method, string body, string adminToken, out int status)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/" + path);
            // Without a proxy, loopback requests go straight to the listener.
            request.Proxy = null;
            request.Method = method;
            request.Timeout = 30000;
            if (adminToken != null)
            {
                request.Headers["X-WebLink-Admin-Token"] = adminToken;
            }
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                response = (HttpWebResponse)ex.Response;
                if (response == null)
                {
                    throw;
                }
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                status = (int)response.StatusCode;
                string text = reader.ReadToEnd();
                // An empty body gives null, and so does JSON that is not an object, because of the
                // as cast.
                return text.Length == 0 ? null : new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            }
        }

        /// <summary>
        /// True only on a 200 answer. Error statuses come back through Send without throwing, and
        /// refused connections or timeouts are caught as WebException.
        /// </summary>
        public static bool HealthAnswers(int port)
        {
            try
            {
                int status;
                Send(port, "__weblink/health", "GET", null, null, out status);
                return status == 200;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
