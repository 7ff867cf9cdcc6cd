/*
 * Holds the login, PLC number, host and port passed to each device connection.
 */
namespace Alrator.CloudbowTool {
    class ConnectionSettings {
        public string User { get; set; }
        public string Password { get; set; }
        public byte PlcId { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
    }
}
