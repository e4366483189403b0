/*
 * Runs the server end to end over HTTP. Each test starts a WebLinkHttpServer on a config built
 * under its own temp folder, posts JSON commands from Practice-1, and checks LinkResultCode,
 * LinkResultString, ImageData and the HTTP status. Start must run before Command or NewPatient,
 * because both read the port from the config that Start stores in _config. Image tests write files
 * straight into the patient folder under VisiQuick\Images so that GetImage can read them. Dispose
 * stops whichever server _server holds at the end, including one that a test swapped in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace VisiQuickWebLink.Tests
{
    /// <summary>
    /// Each command job through the server's HTTP endpoint, the bridge and the stand-in library.
    /// </summary>
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets a fresh folder
        /// and starts with empty patients and images.
        /// </summary>
        private readonly string _root = TestSupport.NewTempDir();
        /// <summary>
        /// Null until Start runs. Tests that restart the server replace it, and Dispose stops only
        /// the last one.
        /// </summary>
        private WebLinkHttpServer _server;
        private WebLinkConfig _config;

        /// <summary>
        /// With warmUp false, a read command sent before VisiQuick runs is answered with 503, as
        /// ReadCommandNeedsWarmUpWhileVisiQuickIsNotRunning shows. The method returns the
        /// configured port for tests that post raw requests.
        /// </summary>
        private int Start(bool warmUp)
        {
            _config = TestSupport.StandInConfig(_root, warmUp);
            _server = new WebLinkHttpServer(Path.Combine(_root, "VisiQuickWebLink.ini"), _config);
            _server.Start();
            return _config.Port;
        }

        private Dictionary<string, object> Command(string json)
        {
            int status;
            // Wraps the fragment in an envelope that already holds From and To, so json must be
            // comma-separated members without braces. The HTTP status is dropped because callers
            // check only the JSON result.
            Dictionary<string, object> result = TestSupport.Post(_config.Port, "{\"From\":\"Practice-1\",\"To\":\"VisiQuick WebLink\"," + json + "}", out status);
            return result;
        }

        private void NewPatient(string patientId)
        {
            Dictionary<string, object> result = Command("\"Cmd\":\"NewPat\",\"PatientID\":\"" + patientId + "\",\"FirstName\":\"Ann\",\"LastName\":\"Lee\",\"DateOfBirth\":\"1980-02-03\"");
            Assert.Equal(0, result["LinkResultCode"]);
        }

        private string ImagesOf(string patientId)
        {
            // Builds <root>\VisiQuick\Images\<patientId> and creates it if missing. Files saved
            // there are what the image commands of that patient see.
            string dir = Path.Combine(Path.Combine(Path.Combine(_root, "VisiQuick"), "Images"), patientId);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose()
        {
            if (_server != null)
            {
                _server.Dispose();
            }
        }

        [Fact]
        public void NewPhotoIsListedByGetImageListAndCounted()
        {
            Start(true);
            NewPatient("P1");
            // Each NewPhoto returns the next image id, V1 and then V2. GetImageList joins the ids
            // with commas in that order, and SearchTStatus gives the count as text.
            Assert.Equal("V1", Command("\"Cmd\":\"NewPhoto\",\"PatientID\":\"P1\"")["LinkResultString"]);
            Assert.Equal("V2", Command("\"Cmd\":\"NewPhoto\",\"PatientID\":\"P1\"")["LinkResultString"]);

            Dictionary<string, object> list = Command("\"Cmd\":\"GetImageList\",\"PatientID\":\"P1\"");
            Assert.Equal(0, list["LinkResultCode"]);
            Assert.Equal("V1,V2", list["LinkResultString"]);
            Assert.Equal("2", Command("\"Cmd\":\"SearchTStatus\",\"PatientID\":\"P1\"")["LinkResultString"]);
            // A patient without images gets an empty list rather than an error code.
            Assert.Equal("", Command("\"Cmd\":\"GetImageList\",\"PatientID\":\"P2\"")["LinkResultString"]);
        }

        [Fact]
        public void GetModalityListSearchesByIdOrText()
        {
            Start(true);
            NewPatient("P1");
            // Twelve photos give the ids V1 to V12.
            for (int i = 0; i < 12; i++)
            {
                Command("\"Cmd\":\"NewPhoto\",\"PatientID\":\"P1\"");
            }
            // With ByID, the text "V1" is matched against the ids and finds V1, V10, V11 and V12.
            // Without ByID, "12" finds only V12, and a request with no ImageSearch at all fails
            // with -400.
            Assert.Equal("V1,V10,V11,V12", Command("\"Cmd\":\"GetModalityList\",\"PatientID\":\"P1\",\"ByID\":true,\"ImageSearch\":\"V1\"")["LinkResultString"]);
            Assert.Equal("V12", Command("\"Cmd\":\"GetModalityList\",\"PatientID\":\"P1\",\"ImageSearch\":\"12\"")["LinkResultString"]);
            Assert.Equal(-400, Command("\"Cmd\":\"GetModalityList\",\"PatientID\":\"P1\"")["LinkResultCode"]);
        }

        [Fact]
        public void OpenPatSelectsAndClosePatClearsThePatient()
        {
            Start(true);
            NewPatient("P1");
            Command("\"Cmd\":\"NewPhoto\",\"PatientID\":\"P1\"");
            // OpenPat of P7, which was never created with NewPat, still succeeds, and GetXrayInfo
            // then reports it with 0 images. OpenPat with an ImageID switches to P1 and its one
            // photo.
            Assert.Equal(0, Command("\"Cmd\":\"OpenPat\",\"PatientID\":\"P7\"")["LinkResultCode"]);
            Assert.Equal("PatientID=P7;ImageCount=0", Command("\"Cmd\":\"GetXrayInfo\"")["LinkResultString"]);
            Assert.Equal(0, Command("\"Cmd\":\"OpenPat\",\"PatientID\":\"P1\",\"ImageID\":\"V1\"")["LinkResultCode"]);
            Assert.Equal("PatientID=P1;ImageCount=1", Command("\"Cmd\":\"GetXrayInfo\"")["LinkResultString"]);

            // After ClosePat, GetXrayInfo returns a negative code with the no-patient text, while
            // Quit still returns 0.
            Assert.Equal("OK", Command("\"Cmd\":\"ClosePat\"")["LinkResultString"]);
            Dictionary<string, object> info = Command("\"Cmd\":\"GetXrayInfo\"");
            Assert.True((int)info["LinkResultCode"] < 0);
            Assert.Equal("No patient is selected", info["LinkResultString"]);
            Assert.Equal(0, Command("\"Cmd\":\"Quit\"")["LinkResultCode"]);
        }

        [Fact]
        public void GetImageReturnsFullAndThumbnailJpegOfPngAndBmp()
        {
            Start(true);
            NewPatient("P1");
            string images = ImagesOf("P1");
            // A 200x100 PNG and a 50x120 BMP are saved as V3 and V4. They are then looked up by
            // id, without the extension.
            using (Bitmap png = new Bitmap(200, 100))
            using (Bitmap bmp = new Bitmap(50, 120))
            {
                png.Save(Path.Combine(images, "V3.png"), ImageFormat.Png);
                bmp.Save(Path.Combine(images, "V4.bmp"), ImageFormat.Bmp);
            }

            Assert.Equal(new Size(200, 100), ImageSize(Command("\"Cmd\":\"GetImage\",\"PatientID\":\"P1\",\"ImageID\":\"V3\"")));
            // Thumbnails fit the long side into 64 pixels and keep the aspect ratio. 200x100
            // scales by 64/200 to 64x32, and 50x120 scales by 64/120 to 26.67x64, which comes back
            // as 27x64.
            Assert.Equal(new Size(64, 32), ImageSize(Command("\"Cmd\":\"GetImage\",\"PatientID\":\"P1\",\"ImageID\":\"V3\",\"FullImage\":false")));
            // ImageSearch "4" without an ImageID selects V4 and returns it at full size.
            Assert.Equal(new Size(50, 120), ImageSize(Command("\"Cmd\":\"GetImage\",\"PatientID\":\"P1\",\"ImageSearch\":\"4\"")));
            Assert.Equal(new Size(27, 64), ImageSize(Command("\"Cmd\":\"GetImage\",\"PatientID\":\"P1\",\"ImageID\":\"V4\",\"FullImage\":false")));
        }

        /// <summary>
        /// Asserts success, decodes the Base64 ImageData and checks the first two bytes for the
        /// JPEG start-of-image marker, so PNG and BMP sources both come back as JPEG. It returns
        /// the decoded pixel size.
        /// </summary>
        private static Size ImageSize(Dictionary<string, object> result)
        {
            Assert.Equal(0, result["LinkResultCode"]);
            byte[] jpeg = Convert.FromBase64String((string)result["ImageData"]);
            Assert.Equal(0xFF, jpeg[0]);
            Assert.Equal(0xD8, jpeg[1]);
            using (Image image = Image.FromStream(new MemoryStream(jpeg)))
            {
                return image.Size;
            }
        }

        [Fact]
        public void GetImageOfUnknownIdTimesOutWith408()
        {
            Start(true);
            NewPatient("P1");
            // An unknown id fails with -408, and the server's IsImageTransportFailure classifies
            // that code together with its text as a transport failure.
            Dictionary<string, object> result = Command("\"Cmd\":\"GetImage\",\"PatientID\":\"P1\",\"ImageID\":\"V99\"");
            Assert.Equal(-408, result["LinkResultCode"]);
            Assert.True(WebLinkHttpServer.IsImageTransportFailure(new LinkResult { LinkResultCode = -408, LinkResultString = (string)result["LinkResultString"] }));
            // The ImageID "OK" gets an empty ImageData string.
            Assert.Equal("", Command("\"Cmd\":\"GetImage\",\"PatientID\":\"P1\",\"ImageID\":\"OK\"")["ImageData"]);
        }

        [Fact]
        public void ReadCommandNeedsWarmUpWhileVisiQuickIsNotRunning()
        {
            // Without warm-up, a read command gets HTTP 503 and -503.
            int port = Start(false);
            int status;
            string request = "{\"From\":\"Practice-1\",\"Cmd\":\"GetImageList\",\"PatientID\":\"P1\"}";
            Dictionary<string, object> result = TestSupport.Post(port, request, out status);
            Assert.Equal(503, status);
            Assert.Equal(-503, result["LinkResultCode"]);

            _server.Dispose();
            // The second server uses a fresh folder with warm-up on.
            _server = new WebLinkHttpServer(Path.Combine(_root, "VisiQuickWebLink.ini"), TestSupport.StandInConfig(TestSupport.NewTempDir(), true));
            _server.Start();
            port = _server.Config.Port;
            // The loop polls the log up to 100 times at 50 ms, about 5 s in all, for the warm-up
            // line, so that the request is not sent before the bridge is ready.
            for (int i = 0; i < 100 && !String.Join("\n", _server.SnapshotLogs()).Contains("Warm-up: VQDDE initialized"); i++)
            {
                System.Threading.Thread.Sleep(50);
            }
            result = TestSupport.Post(port, request, out status);
            Assert.Equal(200, status);
            Assert.Equal(0, result["LinkResultCode"]);
        }

        [Fact]
        public void InitWithoutWorkingDirFailsWithTheLibrarysText()
        {
            Start(false);
            // Overwrites the library's INI with no vqworkingdir entry. The first command that
            // initializes the library then fails with -1 and the library's own message.
            File.WriteAllText(_config.VqddeIniPath, "[VisiQuickDDE]\nUseClipBoard=1\n");
            Dictionary<string, object> result = Command("\"Cmd\":\"NewPat\",\"PatientID\":\"P1\"");
            Assert.Equal(-1, result["LinkResultCode"]);
            Assert.Equal("vqdde32.ini names no vqworkingdir in [VisiQuickDDE]", result["LinkResultString"]);
        }

        [Fact]
        public void HealthLogsAndPreflightEndpoints()
        {
            int port = Start(false);
            int status;
            // Health needs no token and reports ok, the program version and configured.
            Dictionary<string, object> health = TestSupport.Send(port, "__weblink/health", "GET", null, null, out status);
            Assert.Equal(true, health["ok"]);
            Assert.Equal(ProgramInfo.Version, health["version"]);
            Assert.Equal(true, health["configured"]);

            // The admin log endpoint accepts the admin token when it is passed through Send's
            // token argument. It refuses the same token in the query string with 403.
            Dictionary<string, object> logs = TestSupport.Send(port, "__weblink/admin/logs", "GET", null, _config.AdminToken, out status);
            Assert.Contains("Listening on", String.Join("\n", (object[])logs["logs"]));
            TestSupport.Send(port, "__weblink/admin/logs?token=" + _config.AdminToken, "GET", null, null, out status);
            Assert.Equal(403, status);

            System.Net.HttpWebRequest preflight = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + port + "/");
            // The proxy is cleared so that the OPTIONS request goes straight to loopback.
            preflight.Proxy = null;
            preflight.Method = "OPTIONS";
            preflight.Headers["Origin"] = "https://pms.example";
            // The preflight gets 204 with a wildcard origin and a private-network allowance.
            using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)preflight.GetResponse())
            {
                Assert.Equal(204, (int)response.StatusCode);
                Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("true", response.Headers["Access-Control-Allow-Private-Network"]);
            }
        }

        [Fact]
        public void RequestChecksRejectBeforeTheBridge()
        {
            int port = Start(false);
            int status;
            // An empty path with GET is rejected with 405 and a matching -405 result.
            Dictionary<string, object> result = TestSupport.Send(port, "", "GET", null, null, out status);
            Assert.Equal(405, status);
            Assert.Equal(-405, result["LinkResultCode"]);

            // Malformed JSON still gets HTTP 200, with -400 in the body.
            result = TestSupport.Post(port, "{not json", out status);
            Assert.Equal(200, status);
            Assert.Equal(-400, result["LinkResultCode"]);

            // A To that names another program, or a From with another identifier, gets 403.
            TestSupport.Post(port, "{\"From\":\"Practice-1\",\"To\":\"Other Program\",\"Cmd\":\"ClosePat\"}", out status);
            Assert.Equal(403, status);
            result = TestSupport.Post(port, "{\"From\":\"Practice-2\",\"Cmd\":\"ClosePat\"}", out status);
            Assert.Equal(403, status);
            Assert.Equal("Link identifier rejected", result["LinkResultString"]);

            // The identifier comparison ignores case, so practice-1 passes. GetImageList without a
            // PatientID is answered with the reachability text, and an unknown Cmd gives -400.
            result = TestSupport.Post(port, "{\"From\":\"practice-1\",\"Cmd\":\"GetImageList\"}", out status);
            Assert.Equal(200, status);
            Assert.Equal("OK - WebLink reachable", result["LinkResultString"]);
            result = TestSupport.Post(port, "{\"From\":\"Practice-1\",\"Cmd\":\"Dance\",\"PatientID\":\"P1\"}", out status);
            Assert.Equal(-400, result["LinkResultCode"]);

            _server.Dispose();
            // After Dispose the same port is reused. With an empty LinkIdentifier the command is
            // refused with 403 and the no-identifier text.
            _config.LinkIdentifier = "";
            _server = new WebLinkHttpServer(Path.Combine(_root, "VisiQuickWebLink.ini"), _config);
            _server.Start();
            result = TestSupport.Post(port, "{\"From\":\"Practice-1\",\"Cmd\":\"ClosePat\"}", out status);
            Assert.Equal(403, status);
            Assert.Equal("No identifier configured", result["LinkResultString"]);
        }
    }
}
