// Stand-in for ESG's SSCP driver and a PLC: the PLCs are a folder on this machine
// (SSCP_PLC_ROOT, else "plc" in the working folder); devices.txt lists them a line each,
// "<IP address> <port> <PLC ID> <user> <password> <name>", and each PLC's file system is
// the folder named by its address, where it appends what it does to plc.log.
// Nothing goes over the network.
using ESG.Drivers.SscpParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ESG.Drivers.SscpClient {
    public class UdpConnectionParameters {
        public UdpConnectionParameters(string remoteHost, int remotePort, string localHost, int localPort) {
        }
    }

    public class TcpConnectionParameters {
        public string Host { get; }
        public int Port { get; }

        public TcpConnectionParameters(string host, int port, bool secure) {
            Host = host;
            Port = port;
        }
    }

    class Plc {
        public string Address { get; private set; }
        public int Port { get; private set; }
        public byte Id { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
        public string Name { get; private set; }

        private static string Root => Environment.GetEnvironmentVariable("SSCP_PLC_ROOT") ?? "plc";

        public string Folder => Path.Combine(Root, Address);

        public static IEnumerable<Plc> ReadAll() {
            var devicesFile = Path.Combine(Root, "devices.txt");
            if (!File.Exists(devicesFile)) {
                return Enumerable.Empty<Plc>();
            }
            return File.ReadAllLines(devicesFile)
                .Select(line => line.Split(new[] { ' ', '\t' }, 6, StringSplitOptions.RemoveEmptyEntries))
                .Where(parts => parts.Length == 6)
                .Select(parts => new Plc {
                    Address = parts[0],
                    Port = int.Parse(parts[1]),
                    Id = byte.Parse(parts[2]),
                    User = parts[3],
                    Password = parts[4],
                    Name = parts[5]
                })
                .ToList();
        }

        public void Log(string line) {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "plc.log"), line + Environment.NewLine);
        }
    }

    public class SharkUdpClient {
        public SharkUdpClient(int maxMessageSize, TimeSpan sendTimeout, TimeSpan receiveTimeout) {
        }

        public void Connect(UdpConnectionParameters parameters) {
        }

        public List<PlcBasicInfo> GetDevices(string user, string password, List<PlcBasicInfo> devices, CancellationToken cancellationToken) {
            devices = devices ?? new List<PlcBasicInfo>();
            foreach (var plc in Plc.ReadAll().Where(plc => plc.User == user && plc.Password == password)) {
                var address = IPAddress.Parse(plc.Address);
                if (!devices.Any(device => (device.EndPoint as PlcIPEndpoint)?.Address.Equals(address) == true)) {
                    devices.Add(new PlcBasicInfo { Name = plc.Name, EndPoint = new PlcIPEndpoint { Address = address } });
                }
            }
            return devices;
        }

        public void Disconnect() {
        }
    }

    public class SharkTcpClient {
        private Plc _plc;
        private bool _loggedIn;

        public SharkTcpClient(int maxMessageSize, TimeSpan sendTimeout, TimeSpan receiveTimeout, int retries) {
        }

        public void Connect(TcpConnectionParameters parameters) {
            _plc = Plc.ReadAll().FirstOrDefault(plc => plc.Address == parameters.Host && plc.Port == parameters.Port)
                ?? throw new SocketException((int)SocketError.ConnectionRefused);
        }

        public void Login(byte plcId, string user, string password, string key, int accessRights) {
            LoginExtended(plcId, user, password, key);
        }

        public void LoginExtended(byte plcId, string user, string password, string key) {
            if (_plc == null || _plc.Id != plcId || _plc.User != user || _plc.Password != password) {
                throw new UnauthorizedAccessException("Login refused");
            }
            _loggedIn = true;
        }

        private Plc LoggedIn(byte plcId) {
            if (!_loggedIn || _plc.Id != plcId) {
                throw new InvalidOperationException("Not logged in");
            }
            return _plc;
        }

        public void SendData(byte plcId, Stream data, string remotePath, uint length, DateTime time, CancellationToken cancellationToken) {
            var plc = LoggedIn(plcId);
            var path = Path.Combine(plc.Folder, remotePath.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var buffer = new byte[length];
            var read = 0;
            while (read < length) {
                var count = data.Read(buffer, read, (int)length - read);
                if (count == 0) {
                    throw new EndOfStreamException();
                }
                read += count;
            }
            File.WriteAllBytes(path, buffer);
            plc.Log($"write {remotePath} {length}");
        }

        public void ClearWebDirectory(byte plcId) {
            var plc = LoggedIn(plcId);
            var web = Path.Combine(plc.Folder, "d", "web");
            if (Directory.Exists(web)) {
                Directory.Delete(web, true);
            }
            plc.Log("clear web");
        }

        public void RebootPlc(byte plcId, bool force) {
            LoggedIn(plcId).Log("reboot");
        }

        public void AcceptNewImageV2(byte plcId, bool accept, bool restart) {
            LoggedIn(plcId).Log("accept image");
        }

        public void SetMacAddress(byte plcId, byte index, ulong macAddress) {
            LoggedIn(plcId).Log($"mac {index} {macAddress:X12}");
        }

        public void Logout(byte plcId) {
            _loggedIn = false;
        }

        public void Disconnect() {
            _plc = null;
        }
    }
}
