namespace BelvoVik.Tac.ClientServices.Gui.Helpers
{
    /// <summary>
    /// The shape of a <see cref="RemoteServerDefinition"/>: a single IP or host name, or an IP with
    /// a subnet mask, each with one port or a port range.
    /// </summary>
    internal enum RemoteServerDefinitionType
    {
        None,
        SingleIpPort,
        SingleHostNamePort,
        SingleIpPortRange,
        SingleHostNamePortRange,
        IpRangePort,
        IpRangePortRange
    }
}
