/*
 * Parses and holds a remote server endpoint given as text in one of three address forms: a host
 * name, a single IPv4 address, or an IPv4 address with a subnet. Each form takes either one port
 * or a start-end port range. Parse validates the text and picks one of the
 * RemoteServerDefinitionType values. The private constructor path then stores the parts in
 * read-only properties. ToString rebuilds a readable form for the chosen type. Parse returns null
 * on every rejected input and never throws, so callers must check for null.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace BelvoVik.Tac.ClientServices.Gui.Helpers
{
    internal class RemoteServerDefinition
    {
        private static readonly Regex IpAddressMatch = new Regex(@"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
        private static readonly Regex HostNameMatch = new Regex(@"(?=^.{1,253}$)(^(((?!-)[a-zA-Z0-9-]{1,63}(?<!-))|((?!-)[a-zA-Z0-9-]{1,63}(?<!-)\.)+[a-zA-Z]{2,63})$)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
        private readonly RemoteServerDefinitionType _type;

        public RemoteServerDefinition(RemoteServerDefinitionType type, string hostName, IPAddress ipAddress, IPAddress subnet, ushort portStart, ushort portEnd)
        {
            HostName = hostName;
            IpAddress = ipAddress;
            PortEnd = portEnd;
            PortStart = portStart;
            Subnet = subnet;
            _type = type;

            // Only IP-based types without a subnet collapse the start/end range to the single
            // address. Host-name definitions and subnet definitions leave IpAddressStart and
            // IpAddressEnd null.
            if (IsIpDefinition && Subnet == null)
            {
                IpAddressEnd = IpAddressStart = IpAddress;
            }
        }

        #region Properties
        public string HostName { get; private set; }
        public IPAddress IpAddress { get; private set; }
        public IPAddress IpAddressStart { get; private set; }
        public IPAddress IpAddressEnd { get; private set; }
        public ushort PortEnd { get; private set; }
        public ushort PortStart { get; private set; }
        public IPAddress Subnet { get; private set; }

        public RemoteServerDefinitionType Type => _type;

        public bool IsHostNameDefinition => Type == RemoteServerDefinitionType.SingleHostNamePort
                                             || Type == RemoteServerDefinitionType.SingleHostNamePortRange;
        /// <summary>
        /// Covers both the single-address types and the subnet types, so a subnet definition also
        /// counts as an IP definition.
        /// </summary>
        public bool IsIpDefinition => Type == RemoteServerDefinitionType.IpRangePort
                                       || Type == RemoteServerDefinitionType.IpRangePortRange
                                       || Type == RemoteServerDefinitionType.SingleIpPort
                                       || Type == RemoteServerDefinitionType.SingleIpPortRange;
        #endregion

        #region Private Member
        private static readonly IPAddress Subnet255 = IPAddress.Parse("255.255.255.255");
        #endregion

        #region Public Methods

        #region Static Methods

        /// <summary>
        /// Accepts "host:port", "ip:port" or "ip/subnet:port", each optionally with "start-end" in
        /// place of the port.
        /// </summary>
        public static RemoteServerDefinition Parse(string source)
        {
            /* 192.168.80.130/255.255.255.0 */

            if (string.IsNullOrEmpty(source))
            {
                return null;
            }

            // Splitting on every colon and dropping empty parts means the input must have exactly
            // one non-empty part on each side. An IPv6 literal has too many parts, and ":80"
            // leaves only one, so both return null.
            var endpointSplit = source.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            if (endpointSplit.Length != 2)
            {
                return null;
            }
            if (string.IsNullOrEmpty(endpointSplit[0]))
            {
                return null;
            }

            string hostName = null;
            IPAddress ipAddress = null;
            IPAddress subnet = null;
            ushort startPort;
            ushort endPort = 0;
            RemoteServerDefinitionType type;

            // In the slash form both sides must be dotted quads. The right side is stored as the
            // subnet without checking that it forms a valid mask.
            var ipHostSplit = endpointSplit[0].Split('/');
            if (ipHostSplit.Length == 2)
            {
                if (!IpAddressMatch.IsMatch(ipHostSplit[0]) || !IpAddressMatch.IsMatch(ipHostSplit[1]))
                {
                    return null;
                }

                if (!IPAddress.TryParse(ipHostSplit[0], out ipAddress) || !IPAddress.TryParse(ipHostSplit[1], out subnet))
                {
                    return null;
                }

                type = RemoteServerDefinitionType.IpRangePort;
            }
            else
            {
                // A dotted quad never satisfies the host-name pattern, because its last label is
                // numeric. When the host-name pattern does match, that branch wins and ipAddress
                // stays null.
                bool isHostName = HostNameMatch.IsMatch(endpointSplit[0]);
                bool isIpAddress = IpAddressMatch.IsMatch(endpointSplit[0]);
                if (!isIpAddress && !isHostName)
                {
                    return null;
                }
                if (isIpAddress && !IPAddress.TryParse(endpointSplit[0], out ipAddress))
                {
                    return null;
                }

                if (isHostName)
                {
                    type = RemoteServerDefinitionType.SingleHostNamePort;
                    hostName = endpointSplit[0];
                }
                else
                {
                    type = RemoteServerDefinitionType.SingleIpPort;
                }
            }

            // "80-90" gives start 80 and end 90, and the base type is upgraded to its Range
            // variant. "90-80", "0-5" and "5-0" are all rejected.
            var portSplit = endpointSplit[1].Split('-');
            if (portSplit.Length == 2)
            {
                if (!ushort.TryParse(portSplit[0], out startPort) || !ushort.TryParse(portSplit[1], out endPort))
                {
                    return null;
                }
                if (endPort < startPort || endPort == 0 || startPort == 0)
                {
                    return null;
                }

                if (type == RemoteServerDefinitionType.IpRangePort)
                {
                    type = RemoteServerDefinitionType.IpRangePortRange;
                }
                else if (type == RemoteServerDefinitionType.SingleHostNamePort)
                {
                    type = RemoteServerDefinitionType.SingleHostNamePortRange;
                }
                else if (type == RemoteServerDefinitionType.SingleIpPort)
                {
                    type = RemoteServerDefinitionType.SingleIpPortRange;
                }
            }
            else
            {
                // Without a dash the whole part must be one port from 1 to 65535: "8080" passes,
                // while "0", "70000" or "abc" return null. endPort stays 0 for single-port types.
                if (!ushort.TryParse(endpointSplit[1], out startPort))
                {
                    return null;
                }
                if (startPort == 0)
                {
                    return null;
                }
            }

            return new RemoteServerDefinition(type, hostName, ipAddress, subnet, startPort, endPort);
        }
        #endregion

        public override string ToString()
        {
            switch (_type)
            {
                case RemoteServerDefinitionType.None:
                    return "RemoteServerDefinition {N/A}";
                case RemoteServerDefinitionType.SingleIpPort:
                    return "RemoteServerDefinition {" + IpAddress + ":" + PortStart + "}";
                case RemoteServerDefinitionType.SingleHostNamePort:
                    return "RemoteServerDefinition {" + HostName + ":" + PortStart + "}";
                case RemoteServerDefinitionType.SingleIpPortRange:
                    return "RemoteServerDefinition {" + IpAddress + ":" + PortStart + "-" + PortEnd + "}";
                case RemoteServerDefinitionType.SingleHostNamePortRange:
                    return "RemoteServerDefinition {" + HostName + ":" + PortStart + "-" + PortEnd + "}";
                case RemoteServerDefinitionType.IpRangePort:
                    return "RemoteServerDefinition {" + IpAddress + "/" + Subnet + ":" + PortStart + "}";
                case RemoteServerDefinitionType.IpRangePortRange:
                    return "RemoteServerDefinition {" + IpAddress + "/" + Subnet + ":" + PortStart + "-" + PortEnd + "}";
            }
            return base.ToString();
        }
        #endregion
    }
}
