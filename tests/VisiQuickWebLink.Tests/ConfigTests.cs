/*
 * Checks how WebLinkConfig loads, saves and matches identifiers, how IniFile keeps foreign
 * content, how ArgParser reads switches, and the setup helpers that locate a VisiQuick folder. The
 * assembly attribute turns off parallel runs across the whole test assembly. As a result, tests
 * that use fixed ports, environment variables or the machine registry key never run at the same
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisiQuickWebLink.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadOfMissingFileGivesDefaultsTokenAndBundledPaths()
        {
            // A folder that does not exist must not be created by Load. The defaults are then
            // loopback, port 8083, a generated 32-character admin token, and the library and its
            // INI beside the test binaries.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            WebLinkConfig config = WebLinkConfig.Load(Path.Combine(dir, "VisiQuickWebLink.ini"));
            string baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);

            Assert.Equal("127.0.0.1", config.BindAddress);
            Assert.Equal(8083, config.Port);
            Assert.Equal(32, config.AdminToken.Length);
            Assert.Equal(Path.Combine(baseDir, "vqdde32.dll"), config.LinkDllPath);
            Assert.Equal(Path.Combine(baseDir, "vqdde32.ini"), config.VqddeIniPath);
            Assert.Equal(dir, config.ConfigDirectory);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void SaveThenLoadKeepsEveryValue()
        {
            // Every changed value survives a Save and Load round trip, and so does the admin token
            // that was generated on the first Load.
            string path = Path.Combine(TestSupport.NewTempDir(), "VisiQuickWebLink.ini");
            WebLinkConfig config = WebLinkConfig.Load(path);
            config.Port = 9100;
            config.UseTls = true;
            config.LinkIdentifier = "Practice-1";
            config.AllowedOrigin = "https://pms.example";
            config.LogRingSize = 40;
            config.StartVisiQuickOnWebLinkStart = false;
            config.Save(path);

            WebLinkConfig loaded = WebLinkConfig.Load(path);
            Assert.Equal(9100, loaded.Port);
            Assert.True(loaded.UseTls);
            Assert.Equal("Practice-1", loaded.LinkIdentifier);
            Assert.Equal("https://pms.example", loaded.AllowedOrigin);
            Assert.Equal(40, loaded.LogRingSize);
            Assert.False(loaded.StartVisiQuickOnWebLinkStart);
            Assert.Equal(config.AdminToken, loaded.AdminToken);
        }

        [Fact]
        public void MachineKeyOverridesSharedStartKey()
        {
            string path = Path.Combine(TestSupport.NewTempDir(), "VisiQuickWebLink.ini");
            // The shared key says false. Appending this machine's own key with "yes" overrides it,
            // and "yes" reads as true.
            File.WriteAllText(path, "[WebLink]\nStartVisiQuickOnWebLinkStart=false\n");
            Assert.False(WebLinkConfig.Load(path).StartVisiQuickOnWebLinkStart);

            File.AppendAllText(path, WebLinkConfig.LocalStartVisiQuickConfigKey + "=yes\n");
            Assert.True(WebLinkConfig.Load(path).StartVisiQuickOnWebLinkStart);
        }

        [Fact]
        public void SaveKeepsOtherMachinesKeysSectionsAndComments()
        {
            string path = Path.Combine(TestSupport.NewTempDir(), "VisiQuickWebLink.ini");
            // The file holds a comment, a foreign section and another machine's start key, all of
            // which Save must leave in place.
            File.WriteAllText(path, "; shared by the practice\n[Other]\nKey=Value\n\n[WebLink]\nStartVisiQuickOnWebLinkStart_PC_OTHER=false\nPort=9000\n");
            WebLinkConfig config = WebLinkConfig.Load(path);
            config.Port = 9001;
            config.Save(path);

            string text = File.ReadAllText(path);
            Assert.Contains("; shared by the practice", text);
            Assert.Equal("Value", IniFile.Get(IniFile.Read(path, "Other"), "Key", ""));
            Dictionary<string, string> webLink = IniFile.Read(path, "WebLink");
            Assert.Equal("false", webLink["StartVisiQuickOnWebLinkStart_PC_OTHER"]);
            // The port is read back as 9001 under the lowercase name "port", and this machine's
            // start key is written as true even though the test never set it.
            Assert.Equal("9001", webLink["port"]);
            Assert.Equal("true", webLink[WebLinkConfig.LocalStartVisiQuickConfigKey]);
        }

        [Fact]
        public void BadPortFallsBackTo8083()
        {
            string path = Path.Combine(TestSupport.NewTempDir(), "VisiQuickWebLink.ini");
            // Both a non-numeric port and one above 65535 fall back to the default 8083.
            File.WriteAllText(path, "[WebLink]\nPort=eighty\n");
            Assert.Equal(8083, WebLinkConfig.Load(path).Port);
            File.WriteAllText(path, "[WebLink]\nPort=70000\n");
            Assert.Equal(8083, WebLinkConfig.Load(path).Port);
        }

        [Fact]
        public void IdentifierMatchesPlainOrEitherHashForm()
        {
            // Plain identifiers compare ignoring case, and an empty candidate does not match.
            WebLinkConfig plain = new WebLinkConfig();
            plain.LinkIdentifier = "Practice-1";
            Assert.True(plain.MatchesIdentifier("PRACTICE-1"));
            Assert.False(plain.MatchesIdentifier("Practice-2"));
            Assert.False(plain.MatchesIdentifier(""));

            WebLinkConfig normalized = new WebLinkConfig();
            // The hash built from " practice-1 " with spaces and lower case, then upper-cased,
            // still matches "Practice-1".
            normalized.IdentifierHash = HashUtil.Sha256IdentifierHex(" practice-1 ").ToUpperInvariant();
            Assert.True(normalized.MatchesIdentifier("Practice-1"));
            Assert.False(normalized.MatchesIdentifier("Practice-2"));

            WebLinkConfig exact = new WebLinkConfig();
            // A plain Sha256Hex of 64 hex characters matches only the exact text, so the
            // lower-case "practice-1" fails.
            exact.IdentifierHash = HashUtil.Sha256Hex("Practice-1");
            Assert.Equal(64, exact.IdentifierHash.Length);
            Assert.True(exact.MatchesIdentifier("Practice-1"));
            Assert.False(exact.MatchesIdentifier("practice-1"));
        }

        [Fact]
        public void ArgParserReadsSlashKeysCaseInsensitively()
        {
            // Only arguments that start with "/" are keys, so "loose" is not one. A key ends at
            // its first "=", which lets "/opt/vq=1" keep its own "=". Key names ignore case, and
            // GetInt falls back to the default for a missing key or a non-number.
            ArgParser args = new ArgParser(new string[] { "/Setup", "/VisiQuickDir=/opt/vq=1", "/port=9100", "/Retries=many", "loose" });
            Assert.True(args.Has("setup"));
            Assert.False(args.Has("loose"));
            Assert.Equal("/opt/vq=1", args.Get("VISIQUICKDIR", ""));
            Assert.Equal("none", args.Get("InstallDir", "none"));
            Assert.Equal(9100, args.GetInt("Port", 1));
            Assert.Equal(3, args.GetInt("Retries", 3));
        }

        [Fact]
        public void SetupFindsAndChecksVisiQuickFolders()
        {
            string root = TestSupport.NewTempDir();
            string visiQuick = TestSupport.CopyVisiQuick(root, false);
            Environment.SetEnvironmentVariable("VQWL_TEST_ROOT", root);
            // The input is trimmed of spaces and quotes, %VQWL_TEST_ROOT% is expanded, and the
            // trailing slash goes away. A blank input gives an empty string.
            Assert.Equal(visiQuick, SetupProgram.NormalizeVisiQuickDirectory(" \"%VQWL_TEST_ROOT%/VisiQuick/\" "));
            Assert.Equal("", SetupProgram.NormalizeVisiQuickDirectory("  "));
            // A folder counts only if it holds the copied VisiQuick files, so the bare root is
            // rejected.
            Assert.True(SetupProgram.IsValidVisiQuickDirectory(visiQuick + "/"));
            Assert.False(SetupProgram.IsValidVisiQuickDirectory(root));

            string ini = Path.Combine(root, "vqdde32.ini");
            // An INI with vqprogram alone yields that program's folder.
            File.WriteAllText(ini, "[VisiQuickDDE]\nvqprogram=" + Path.Combine(visiQuick, "VisiQuick.exe") + "\n");
            Assert.Equal(visiQuick, SetupProgram.FindVisiQuickDirectoryFromVqddeIni(ini, null));
            // Once vqworkingdir names the root, the result is empty even though vqprogram still
            // names the VisiQuick folder.
            File.WriteAllText(ini, "[VisiQuickDDE]\nvqworkingdir=" + root + "\nvqprogram=" + Path.Combine(visiQuick, "VisiQuick.exe") + "\n");
            Assert.Equal("", SetupProgram.FindVisiQuickDirectoryFromVqddeIni(ini, null));

            // The default config folder is Config under the given WebLink install folder.
            Assert.Equal(Path.Combine(Path.Combine(root, "WebLink"), "Config"), SetupProgram.GetDefaultConfigDirectory(visiQuick, Path.Combine(root, "WebLink"), null));
        }
    }
}
