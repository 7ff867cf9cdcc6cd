/*
 * Runs SharkInteraction against PLCs kept as folders under a temporary root named by
 * SSCP_PLC_ROOT. Each test rebuilds that root with three listed devices and an empty work folder
 * of input files, calls one operation, then reads the first PLC's folder and its plc.log to see
 * what was written and in what order. Connection settings are built from a per-test Settings
 * object, so a test can spoil the password or port before connecting. Progress reports are
 * gathered in a list.
 */
using Alrator.CloudbowTool.Common;
using ESG.Drivers.SscpParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// The stand-in PLC folder is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alrator.CloudbowTool.Tests {
    public class SharkInteractionTests {
        const string ADDRESS = "198.51.100.10";

        /// <summary>
        /// Static so the constructor and PlcLog agree on the same paths; Plc is the folder the
        /// tests read the first device's files and log from.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "cloudbow-plc");
        private static readonly string Plc = Path.Combine(Root, ADDRESS);

        /// <summary>
        /// Every progress value reported, in order; the project upload test expects the last one to
        /// be 100.
        /// </summary>
        private readonly List<int> _progress = new List<int>();
        private readonly SharkInteraction _sharkInteraction;
        /// <summary>
        /// Matches the first two devices.txt lines, and PlcId 1 selects the first; xUnit builds a
        /// new instance per test, so a test that changes Password or Port affects only itself.
        /// </summary>
        private readonly Settings _settings = new Settings { User = "admin", Password = "secret", PlcId = 1, Port = 12346 };
        private readonly string _work = Path.Combine(Path.GetTempPath(), "cloudbow-work");

        /// <summary>
        /// Sets the variable before any PLC lookup, then deletes and recreates both folders so
        /// leftovers from an earlier test or run, such as an old plc.log, cannot pass or break an
        /// assertion.
        /// </summary>
        public SharkInteractionTests() {
            Environment.SetEnvironmentVariable("SSCP_PLC_ROOT", Root);
            foreach (var folder in new[] { Root, _work }) {
                if (Directory.Exists(folder)) {
                    Directory.Delete(folder, true);
                }
                Directory.CreateDirectory(folder);
            }
            // Each line holds address, port, ID, user, password and a name that may contain
            // spaces; the second PLC shares the credentials but has ID 2, and the third has a
            // different user.
            File.WriteAllLines(Path.Combine(Root, "devices.txt"), new[] {
                ADDRESS + " 12346 1 admin secret First PLC",
                "198.51.100.11 12346 2 admin secret Second PLC",
                "198.51.100.12 12346 1 other secret Foreign PLC"
            });
            _sharkInteraction = new SharkInteraction(progress => _progress.Add(progress));
        }

        // As MainWindow.GetConnectionSettings fills it.
        private ConnectionSettings GetConnectionSettings(PlcBasicInfo selectedDevice) {
            // A missing PlcId or Port becomes 0, and a null device gives a null Host, which the
            // search test relies on.
            return new ConnectionSettings {
                PlcId = _settings.PlcId ?? 0,
                Host = Utils.ParseIpAddress(selectedDevice?.EndPoint as PlcIPEndpoint),
                Port = _settings.Port ?? 0,
                User = _settings.User,
                Password = _settings.Password
            };
        }

        private ConnectionSettings SelectedPlc() {
            // Selects the first PLC by its address alone; Name stays unset because only the
            // endpoint feeds the settings.
            return GetConnectionSettings(new PlcBasicInfo { EndPoint = new PlcIPEndpoint { Address = IPAddress.Parse(ADDRESS) } });
        }

        private static string[] PlcLog() {
            var log = Path.Combine(Plc, "plc.log");
            // An empty array when the PLC logged nothing, so Assert.Empty holds for an untouched
            // PLC.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        private string WriteFile(string name, string text) {
            // Creates any subfolders in the name, so "web/js/app.js" works, and returns the full
            // path to pass to the call under test.
            var path = Path.Combine(_work, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SearchListsThePlcsThatAnswerToUserAndPassword() {
            // No device is selected, so Host is null; only the two PLCs with matching user and
            // password are expected, in file order.
            var devices = _sharkInteraction.DetectDevices(GetConnectionSettings(null));

            var addresses = devices.Select(device => Utils.ParseIpAddress(device.EndPoint as PlcIPEndpoint));
            Assert.Equal(new[] { ADDRESS, "198.51.100.11" }, addresses);
            Assert.Equal("First PLC", devices[0].Name);
        }

        [Fact]
        public void UploadProjectSendsTheImageAndAcceptsIt() {
            var file = WriteFile("project.bin", "project image");

            // The text is 13 bytes, which the log line checks; with these flags the test expects
            // the image to be accepted rather than the PLC rebooted.
            _sharkInteraction.UploadFile(SelectedPlc(), file, "/sys/sexm", false, true);

            Assert.Equal("project image", File.ReadAllText(Path.Combine(Plc, "sys", "sexm")));
            Assert.Equal(new[] { "write /sys/sexm 13", "accept image" }, PlcLog());
            Assert.Equal(100, _progress.Last());
        }

        [Fact]
        public void UploadRuntimeSendsTheRuntimeAndReboots() {
            var file = WriteFile("runtime.bin", "runtime");

            // The flags are the other way round here, and the test expects a reboot after writing
            // the 7-byte file.
            _sharkInteraction.UploadFile(SelectedPlc(), file, "/sys/rt", true, false);

            Assert.Equal("runtime", File.ReadAllText(Path.Combine(Plc, "sys", "rt")));
            Assert.Equal(new[] { "write /sys/rt 7", "reboot" }, PlcLog());
        }

        [Fact]
        public void UploadWebClearsTheFolderAndSendsVisibleFilesCompressedWhereSmaller() {
            // A 16-character line repeated 200 times gives 3200 characters, which compress well;
            // "hi" and "go()" are too short to gain.
            var page = string.Concat(Enumerable.Repeat("<p>Cloudbow</p>\n", 200));
            WriteFile("web/index.html", page);
            WriteFile("web/small.txt", "hi");
            // Same large text as index.html, yet it is expected to arrive uncompressed under its
            // own name.
            WriteFile("web/credentials.cfg", page);
            WriteFile("web/js/app.js", "go()");
            // This file and the one in the hidden folder below must not reach the PLC.
            WriteFile("web/.hidden", "no");
            WriteFile("web/.git/config", "no");
            // A file already on the PLC that must be gone afterwards, showing that the web folder
            // is cleared.
            var web = Path.Combine(Plc, "d", "web");
            Directory.CreateDirectory(web);
            File.WriteAllText(Path.Combine(web, "old.txt"), "old");

            // The source folder is given with a trailing slash here and without one in the second
            // call, so both forms are exercised.
            _sharkInteraction.UploadWeb(SelectedPlc(), Path.Combine(_work, "web") + "/", true);

            // Clearing must come before every write.
            Assert.Equal("clear web", PlcLog()[0]);
            // Paths relative to the web folder, with forward slashes, so the comparison is the
            // same on any platform.
            var sent = Directory.GetFiles(web, "*", SearchOption.AllDirectories).Select(path => path.Substring(web.Length + 1).Replace('\\', '/'));
            Assert.Equal(new[] { "credentials.cfg", "index.html.gz", "js/app.js", "small.txt" }, sent.OrderBy(name => name, StringComparer.Ordinal));
            using (var gzip = new GZipStream(File.OpenRead(Path.Combine(web, "index.html.gz")), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8)) {
                Assert.Equal(page, reader.ReadToEnd());
            }
            Assert.Equal(page, File.ReadAllText(Path.Combine(web, "credentials.cfg")));
            Assert.Equal("hi", File.ReadAllText(Path.Combine(web, "small.txt")));

            // With compression off, index.html arrives plain and the earlier .gz file is gone,
            // which means the folder was cleared again.
            _sharkInteraction.UploadWeb(SelectedPlc(), Path.Combine(_work, "web"), false);

            Assert.Equal(page, File.ReadAllText(Path.Combine(web, "index.html")));
            Assert.False(File.Exists(Path.Combine(web, "index.html.gz")));
        }

        [Fact]
        public void UploadWebRefusesTooLongNamesBeforeClearingAnything() {
            WriteFile("web/index.html", "page");
            WriteFile("web/a-name-that-is-far-too-long.html", "page");

            // Throws demands exactly ApplicationException, not a subclass.
            var error = Assert.Throws<ApplicationException>(() => _sharkInteraction.UploadWeb(SelectedPlc(), Path.Combine(_work, "web"), true));

            Assert.Equal("Invalid web file name", error.Message);
            // An empty log shows that every name is checked before anything is cleared or sent.
            Assert.Empty(PlcLog());
        }

        [Fact]
        public void SetMacSendsTheParsedMacAtItsIndex() {
            var text = "00:1A:2B:3C:4D:5E";
            Assert.True(Utils.IsMacAddress(text));

            _sharkInteraction.SetMacAddress(SelectedPlc(), 2, Utils.ParseMacAddress(text));

            // The log records the index and the MAC as twelve hex digits.
            Assert.Equal(new[] { "mac 2 001A2B3C4D5E" }, PlcLog());
        }

        [Fact]
        public void WrongPasswordIsRefusedAndNothingIsWritten() {
            var file = WriteFile("project.bin", "project image");
            // Takes effect because SelectedPlc reads _settings on every call.
            _settings.Password = "wrong";

            // Any exception type counts as a refusal here.
            Assert.ThrowsAny<Exception>(() => _sharkInteraction.UploadFile(SelectedPlc(), file, "/sys/sexm", false, true));

            Assert.False(File.Exists(Path.Combine(Plc, "sys", "sexm")));
            Assert.Empty(PlcLog());
        }

        [Fact]
        public void PortThePlcDoesNotListenOnIsRefused() {
            // No listed PLC uses port 1, so connecting is expected to fail with SocketException
            // before any login.
            _settings.Port = 1;

            Assert.Throws<SocketException>(() => _sharkInteraction.SetMacAddress(SelectedPlc(), 0, 1));
        }
    }
}
