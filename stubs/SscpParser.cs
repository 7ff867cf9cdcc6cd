// Stand-in for ESG's SSCP driver and a PLC: the PLC descriptions that the driver hands back.
using System.Net;

namespace ESG.Drivers.SscpParser {
    public abstract class PlcEndpoint {
    }

    public class PlcIPEndpoint : PlcEndpoint {
        public IPAddress Address { get; set; }
    }

    public class PlcBasicInfo {
        public string Name { get; set; }
        public PlcEndpoint EndPoint { get; set; }
    }
}
