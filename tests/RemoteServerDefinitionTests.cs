/*
 * Checks RemoteServerDefinition.Parse: each accepted shape with its type, ports and ToString text,
 * and a set of inputs that must yield null.
 */
using BelvoVik.Tac.ClientServices.Gui.Helpers;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Gui.Tests
{
    public class RemoteServerDefinitionTests
    {
        /// <summary>
        /// Single-port shapes expect PortEnd 0, while "80-80" still counts as a range with equal
        /// ends; ToString wraps the source as "RemoteServerDefinition {…}".
        /// </summary>
        [Theory]
        [InlineData("gateway.example.com:443", nameof(RemoteServerDefinitionType.SingleHostNamePort), 443, 0, "RemoteServerDefinition {gateway.example.com:443}")]
        [InlineData("intranet:8000-8080", nameof(RemoteServerDefinitionType.SingleHostNamePortRange), 8000, 8080, "RemoteServerDefinition {intranet:8000-8080}")]
        [InlineData("10.1.2.3:22", nameof(RemoteServerDefinitionType.SingleIpPort), 22, 0, "RemoteServerDefinition {10.1.2.3:22}")]
        [InlineData("10.1.2.3:80-80", nameof(RemoteServerDefinitionType.SingleIpPortRange), 80, 80, "RemoteServerDefinition {10.1.2.3:80-80}")]
        [InlineData("192.168.80.0/255.255.255.0:3389", nameof(RemoteServerDefinitionType.IpRangePort), 3389, 0, "RemoteServerDefinition {192.168.80.0/255.255.255.0:3389}")]
        [InlineData("192.168.80.0/255.255.255.0:1-65535", nameof(RemoteServerDefinitionType.IpRangePortRange), 1, 65535, "RemoteServerDefinition {192.168.80.0/255.255.255.0:1-65535}")]
        public void ParseAcceptsEachShape(string source, string type, int start, int end, string text)
        {
            var definition = RemoteServerDefinition.Parse(source);
            // Comparing through ToString lets InlineData carry the enum member as a constant name.
            Assert.Equal(type, definition.Type.ToString());
            Assert.Equal(start, definition.PortStart);
            Assert.Equal(end, definition.PortEnd);
            Assert.Equal(text, definition.ToString());
        }

        /// <summary>
        /// In order: empty, no port, port 0, a range ending below its start, an octet over 255, a
        /// leading-zero octet, and two port parts; each must give null rather than throw.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("gateway.example.com")]
        [InlineData("gateway.example.com:0")]
        [InlineData("gateway.example.com:90-80")]
        [InlineData("10.1.2.256:22")]
        [InlineData("10.01.2.3:22")]
        [InlineData("10.1.2.3:22:23")]
        public void ParseRejects(string source)
        {
            Assert.Null(RemoteServerDefinition.Parse(source));
        }
    }
}
