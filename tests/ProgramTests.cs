/*
 * Tests start-argument parsing, the Authenticode check on the Program assembly and Program's
 * assembly resolver.
 */
using System;
using System.Reflection;
using BelvoVik.Tac.ClientServices.Common.Core.Native;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Gui.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartArgumentsStripDashesAndQuotesSkipPlainWordsAndJoinRepeats()
        {
            // The leading dash and quotes come off "-form:\"ServerAddress\"", and "stray" has no
            // colon and is skipped. The site value keeps its own colons, and the two key values
            // join as "1,2", with keys listed in first-seen order.
            TestSupport.Start("-form:\"ServerAddress\"", "stray", "site:'https://a.example:8443'", "key:1", "key:2");
            Assert.Equal("ServerAddress", StartArguments.GetValue("form"));
            Assert.Equal("https://a.example:8443", StartArguments.GetValue("site"));
            Assert.Equal("1,2", StartArguments.GetValue("key"));
            Assert.Equal(new[] { "form", "site", "key" }, StartArguments.GetKeys());
        }

        [Fact]
        public void AnUnsignedFileIsNotTrusted()
        {
            // Expects IsTrusted to reject the Program assembly's own file.
            Assert.False(AuthentiCodeHelper.IsTrusted(typeof(Program).Assembly.Location, IntPtr.Zero));
        }

        [Fact]
        public void BouncyCastleIsServedFromTheEmbeddedResource()
        {
            var resolve = typeof(Program).GetMethod("CurrentDomain_AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static);
            var served = (Assembly) resolve.Invoke(null, new object[] { null, new ResolveEventArgs("BouncyCastle.Crypto, Version=1.9.0.0, Culture=neutral, PublicKeyToken=0e99375e54769942") });
            Assert.Equal("BouncyCastle.Crypto", served.GetName().Name);
            Assert.NotNull(served.GetType("Org.BouncyCastle.Security.SignerUtilities"));
            // Any other assembly name gets null, which leaves the runtime's normal load failure in
            // place.
            Assert.Null(resolve.Invoke(null, new object[] { null, new ResolveEventArgs("Other, Version=1.0.0.0") }));
        }
    }
}
