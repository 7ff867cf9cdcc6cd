/*
 * Talks to PLCs through the SSCP driver clients: a UDP search over every active local IPv4
 * interface, and TCP sessions that upload one file, upload a web directory or write a MAC address.
 * Once connected, each TCP operation logs in, does its work, and then logs out and disconnects in
 * a finally block. Along the way it reports rough percentages through the progress callback given
 * to the constructor. Web uploads map local files under a chosen directory to remote names below
 * /d/web and check every name against a length limit before the remote web directory is cleared.
 * Each web file may be gzipped when that makes it smaller.
 */
using ESG.Drivers.SscpClient;
using ESG.Drivers.SscpParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Alrator.CloudbowTool {
    class SharkInteraction {
        /// <summary>
        /// Limit on the remote path counted after "/d/"; see ValidateFileName.
        /// </summary>
        const int MAX_FILE_PATH_LENGTH = 31;
        const string WEB_PREFIX = "/d/web";
        const string GZIP_EXT = ".gz";

        private readonly Action<int> _setProgress;

        public SharkInteraction(Action<int> setProgress) {
            _setProgress = setProgress;
        }

        /// <summary>
        /// Collects the IPv4 unicast addresses of interfaces that are up; IPv6 and down adapters
        /// are ignored.
        /// </summary>
        private static List<IPAddress> GetLocalAddresses() {
            var addresses = new List<IPAddress>();

            var adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var networkAdapter in adapters) {
                if (networkAdapter.OperationalStatus == OperationalStatus.Up) {
                    foreach (var addressInformation in networkAdapter.GetIPProperties().UnicastAddresses) {
                        if (addressInformation.Address.AddressFamily == AddressFamily.InterNetwork) {
                            addresses.Add(addressInformation.Address);
                        }
                    }
                }
            }
            return addresses;
        }

        /// <summary>
        /// Searches once from each local address and passes the list so far into GetDevices, so
        /// results from all interfaces build up in one list. With no local addresses it returns
        /// null.
        /// </summary>
        public List<PlcBasicInfo> DetectDevices(ConnectionSettings settings) {
            var localAddresses = GetLocalAddresses();
            List<PlcBasicInfo> devices = null;
            for (var index = 0; index < localAddresses.Count; index++) {
                // Progress is reported before each interface, so with 4 addresses it shows 0, 25,
                // 50 and 75 but never 100.
                _setProgress(100 * index / localAddresses.Count);
                var udpConnectionParameters = new UdpConnectionParameters("", 8010, localAddresses[index].ToString(), 0);
                var udpClient = new SharkUdpClient(1500, TimeSpan.FromMilliseconds(1000), TimeSpan.FromMilliseconds(1000));
                udpClient.Connect(udpConnectionParameters);
                devices = udpClient.GetDevices(settings.User, settings.Password, devices, CancellationToken.None);
                udpClient.Disconnect();
            }
            return devices;
        }

        /// <summary>
        /// Connects before the try block, so a failed Connect is thrown without a Logout call.
        /// Progress moves through 10, 20, 70 and finally 100.
        /// </summary>
        internal object UploadFile(ConnectionSettings settings, string fileName, string destFile, bool reboot, bool acceptImage) {
            var tcpClient = new SharkTcpClient(508, TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(120), 0);
            tcpClient.Connect(new TcpConnectionParameters(settings.Host, settings.Port, false));
            try {
                _setProgress(10);
                tcpClient.LoginExtended(settings.PlcId, settings.User, settings.Password, "");
                _setProgress(20);
                using (var f = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                    tcpClient.SendData(settings.PlcId, f, destFile, (uint)f.Length, DateTime.UtcNow, CancellationToken.None);
                }
                _setProgress(70);
                // Waits one second after the transfer before issuing the reboot or image-accept
                // command.
                Thread.Sleep(1000);
                // Reboot takes precedence; acceptImage is only used when reboot is false.
                if (reboot) {
                    tcpClient.RebootPlc(settings.PlcId, false);
                } else if (acceptImage) {
                    tcpClient.AcceptNewImageV2(settings.PlcId, true, true);
                }
            } finally {
                tcpClient.Logout(settings.PlcId);
                tcpClient.Disconnect();
            }

            _setProgress(100);
            // Returns true on success; a failure shows up only as an exception.
            return true;
        }
        
        /// <summary>
        /// Gzips the file into a buffer, then sends the compressed form only when it is smaller,
        /// the file is not credentials.cfg, and the name with ".gz" still passes ValidateFileName.
        /// In that case the ref name gains the ".gz" suffix. The returned stream is rewound and
        /// owned by the caller.
        /// </summary>
        private static MemoryStream CreateStreamToSend(FileStream fs, bool doCompression, ref string sRemoteName) {
            using (var ms = new MemoryStream((int)fs.Length)) {
                if (doCompression) {
                    // leaveOpen keeps the buffer usable after the gzip stream is disposed, which
                    // flushes the compressed bytes into it.
                    using (var gZipStream = new GZipStream(ms, CompressionMode.Compress, leaveOpen: true)) {
                        fs.CopyTo(gZipStream);
                    }
                }
                var compressed = doCompression
                    && !fs.Name.EndsWith("credentials.cfg")
                    && fs.Length > ms.Length;
                
                if (compressed) {
                    var remoteNameWithGzipExtension = sRemoteName + GZIP_EXT;
                    if (ValidateFileName(remoteNameWithGzipExtension)) {
                        sRemoteName = remoteNameWithGzipExtension;
                    } else {
                        compressed = false;
                    }
                }
                // A fresh copy is returned because the buffer is disposed when the using block
                // ends.
                var resultStream = new MemoryStream((int)fs.Length);
                if (!compressed) {
                    fs.Position = 0;
                    fs.CopyTo(resultStream);
                } else {
                    ms.Position = 0;
                    ms.CopyTo(resultStream);
                }
                resultStream.Position = 0;
                return resultStream;
            }
        }

        /// <summary>
        /// Requires the "/d/web/" prefix and at most 33 characters in total. For example,
        /// "/d/web/index.html" is 17 characters, so 17 - 3 = 14 &lt; 31 and it passes, while a
        /// 34-character name gives 31 and fails.
        /// </summary>
        private static bool ValidateFileName(string name) {
            return name.StartsWith(WEB_PREFIX + "/") && ((name.Length - "/d/".Length) < MAX_FILE_PATH_LENGTH);
        }

        /// <summary>
        /// Drops any file whose path below the prefix has a segment starting with a dot, in either
        /// a folder or a file name.
        /// </summary>
        private static string[] RemoveHiddenFiles(string pathPrefix, string[] files) {
            int pathPrefixLen = string.IsNullOrEmpty(pathPrefix) ? 0 : pathPrefix.Length;
            return (from i in files
                    where !i.Remove(0, pathPrefixLen).Contains("\\.") && !i.Remove(0, pathPrefixLen).Contains("/.")
                    select i).ToArray();
        }

        /// <summary>
        /// Expects a directory without a trailing separator; for example, "C:\site" and
        /// "C:\site\css\a.css" give "/d/web/css/a.css".
        /// </summary>
        private static string ConvertToRemoteName(string webDirectory, string filename) {
            string result = filename.Substring(webDirectory.Length);
            result = result.Replace('\\', '/');
            result = WEB_PREFIX + result;
            return result;
        }

        public void UploadWeb(ConnectionSettings settings, string directory, bool doCompression) {
            var client = new SharkTcpClient(508, TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(120), 0);
            client.Connect(new TcpConnectionParameters(settings.Host, settings.Port, false));
            try {
                _setProgress(1);
                client.LoginExtended(settings.PlcId, settings.User, settings.Password, string.Empty);
                _setProgress(2);
                // Strips one trailing separator so that ConvertToRemoteName keeps the leading
                // slash of each relative path.
                if (directory.EndsWith("\\") || directory.EndsWith("/")) {
                    directory = directory.Substring(0, directory.Length - 1);
                }
                var files = RemoveHiddenFiles(directory, Directory.GetFiles(directory, "*", SearchOption.AllDirectories));

                // Every name is checked before ClearWebDirectory, so one name that is too long
                // aborts the upload before anything on the device is cleared.
                for (int i = 0; i < files.Length; i++) {
                    if (!ValidateFileName(ConvertToRemoteName(directory, files[i]))) {
                        throw new ApplicationException("Invalid web file name");
                    }
                }

                client.ClearWebDirectory(settings.PlcId);

                for (int i = 0; i < files.Length; i++) {
                    // Reports progress by file count, so with 4 files the bar shows 25, 50, 75 and
                    // 100.
                    _setProgress(100*(i+1) / files.Length);
                    var filePathToSend = files[i];
                    var sRemoteName = ConvertToRemoteName(directory, filePathToSend);
                    using (var fileStream = File.Open(filePathToSend, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        using (var memStreamToSend = CreateStreamToSend(fileStream, doCompression, ref sRemoteName)) {
                            client.SendData(settings.PlcId, memStreamToSend, sRemoteName, (uint)memStreamToSend.Length, DateTime.UtcNow, CancellationToken.None);
                        }
                    }
                }
            } finally {
                client.Logout(settings.PlcId);
                client.Disconnect();
            }
        }

        /// <summary>
        /// Connects, logs in, writes one MAC at the given index, then logs out. The 80 in the
        /// finally block is reported even when the write throws.
        /// </summary>
        public object SetMacAddress(ConnectionSettings settings, byte macIndex, ulong macAddress) {
            var tcpClient = new SharkTcpClient(508, TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(120), 0);
            tcpClient.Connect(new TcpConnectionParameters(settings.Host, settings.Port, false));
            try {
                _setProgress(10);
                tcpClient.Login(settings.PlcId, settings.User, settings.Password, "", 0x15);
                _setProgress(30);
                tcpClient.SetMacAddress(settings.PlcId, macIndex, macAddress);
            } finally {
                _setProgress(80);
                tcpClient.Logout(settings.PlcId);
                tcpClient.Disconnect();
            }
            _setProgress(100);
            return true;
        }

    }
}
