/*
 * Exercises the site approval dialog against a TestServer that serves signed discovery XML and
 * records the dialog's posts. Approve waits for the download and the unlock ticks before each test
 * acts. A verified site can be trusted for a set number of days, and don't-trust and a plain close
 * are each reported. Every failed check leaves the owner flagged, trust disabled and only the exit
 * message posted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelvoVik.Tac.ClientServices.Gui.Properties;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Gui.Tests
{
    public class PortalApproveFormTests
    {
        private const string Key = "k+y&2";
        /// <summary>
        /// Put into the discovery XML and expected back as siteId in every choice the dialog posts.
        /// </summary>
        private const string Guid = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
        /// <summary>
        /// The PEM body without its dashed armour lines, joined into one base64 string, which must
        /// match what the dialog posts as siteCert.
        /// </summary>
        private static readonly string SiteCertificate = string.Concat(
            File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.crt")).Where(line => !line.StartsWith("-----")));

        /// <summary>
        /// CreateDelegate needs the private handler to be static, with the (object,
        /// ResolveEventArgs) shape of ResolveEventHandler.
        /// </summary>
        static PortalApproveFormTests()
        {
            // As Program.Main does, so that BouncyCastle.Crypto comes from the embedded resource.
            var resolve = typeof(Program).GetMethod("CurrentDomain_AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static);
            AppDomain.CurrentDomain.AssemblyResolve += (ResolveEventHandler) Delegate.CreateDelegate(typeof(ResolveEventHandler), resolve);
        }

        /// <summary>Discovery data as the gateway serves it, signed with the stand-in site key over <paramref name="signedOwner"/>.</summary>
        private static string Discovery(string certificate, string owner, string signedOwner)
        {
            // A null certificate leaves out the certificate element entirely, which the
            // no-certificate case relies on.
            Func<string, string> site = name => (certificate == null ? "" : "<certificate>" + certificate + "</certificate>")
                                                + "<owner>" + name + "</owner><guid>" + Guid + "</guid>";
            var key = (AsymmetricKeyParameter) new PemReader(new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.key"))).ReadObject();
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, key);
            // The signature covers the UTF-8 site XML built for signedOwner, while the served XML
            // uses owner. Passing two different names therefore yields data the signature no
            // longer matches.
            var signed = Encoding.UTF8.GetBytes(site(signedOwner));
            signer.BlockUpdate(signed, 0, signed.Length);
            return "<discovery><site>" + site(owner) + "</site><signature><algo>SHA256withRSA</algo><hash>"
                   + Convert.ToBase64String(signer.GenerateSignature()) + "</hash></signature></discovery>";
        }

        /// <summary>
        /// Opens the dialog for <paramref name="siteUrl"/>, lets its worker finish and its unlock
        /// run out, then hands it to <paramref name="choose"/>.
        /// </summary>
        private static void Approve(string siteUrl, TestServer service, Action<PortalApproveForm> choose, List<string> messageBoxes = null)
        {
            // The form and site arguments pick the dialog and the site it checks; port and key
            // direct its posts to service.
            TestSupport.Start("form:PortalApproveForm", "site:" + siteUrl, "port:" + service.Port, "key:" + Key);
            TestSupport.Run(() => new PortalApproveForm(), dialog =>
            {
                var worker = (BackgroundWorker) TestSupport.Field(dialog, "_worker");
                // IsBusy clears only once the worker's completion, marshalled back to this UI
                // thread, has been processed. The loop must therefore pump messages with DoEvents
                // while it waits.
                while (worker.IsBusy)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                // Calls the tick handler directly seven times instead of waiting on the dialog's
                // timer.
                for (var second = 0; second < 7; second++)
                {
                    TestSupport.Call(dialog, "UnlockTimerOnTick", null, EventArgs.Empty);
                }
                choose(dialog);
            }, messageBoxes);
        }

        private static T Control<T>(Form dialog, string name)
        {
            return (T) TestSupport.Field(dialog, name);
        }

        [Fact]
        public void AVerifiedSiteIsTrustedForALimitedPeriod()
        {
            using (var server = new TestServer(Key) { Discovery = Discovery(SiteCertificate, "Example Corp", "Example Corp") })
            {
                Approve(server.Url, server, dialog =>
                {
                    Assert.Equal("Example Corp (Verified)", Control<Label>(dialog, "lblOwner").Text);
                    var trust = Control<CheckBox>(dialog, "chkTrust");
                    Assert.True(trust.Enabled);
                    trust.Checked = true;
                    Control<RadioButton>(dialog, "rbtnTrustPeriod").Checked = true;
                    Control<NumericUpDown>(dialog, "numDays").Value = 3;
                    Control<Button>(dialog, "btnTrust").PerformClick();
                });
                // The expected JSON is matched as an exact string, spacing included, so any change
                // in how the dialog formats its post breaks the test.
                Assert.Equal(new[] { "{\"doTrust\": true, \"trustToday\":false, \"trustAlways\":false, \"trustPeriod\":true, \"trustPeriodValue\":3, \"siteId\": \""
                                     + Guid + "\", \"siteCert\": \"" + SiteCertificate + "\"}" }, server.Posts);
            }
        }

        [Fact]
        public void DoNotTrustAndClosingWithoutAChoiceAreReported()
        {
            using (var server = new TestServer(Key) { Discovery = Discovery(SiteCertificate, "Example Corp", "Example Corp") })
            {
                Approve(server.Url, server, dialog => Control<Button>(dialog, "btnDontTrust").PerformClick());
                // Both runs share one server, so Posts gathers the don't-trust post and then the
                // exit sent when the dialog closes with no choice.
                Approve(server.Url, server, dialog => dialog.Close());
                Assert.Equal(new[] { "{\"dontTrust\": true, \"siteId\": \"" + Guid + "\", \"siteCert\": \"" + SiteCertificate + "\"}", "{\"exit\": true}" }, server.Posts);
            }
        }

        /// <summary>
        /// Each fault name selects its setup in the switch below; the dialog's load error must
        /// start with the paired message.
        /// </summary>
        [Theory]
        [InlineData("changed owner", "Unable to verify site data signature.")]
        [InlineData("no certificate", "Unable to parse site data. Certificate data is missing.")]
        [InlineData("certificate not issued by the TAC CA", "Public key presented not for certificate signature")]
        [InlineData("another site's address", "Unable to validate site certificate. Certificate doesn't name the site address.")]
        [InlineData("no answer", "Unable to download site's identification data.")]
        public void UnverifiedSitesAreRefused(string fault, string error)
        {
            using (var server = new TestServer(Key))
            {
                var siteUrl = server.Url;
                switch (fault)
                {
                    case "changed owner":
                        // Signs over the original owner but serves a changed one.
                        server.Discovery = Discovery(SiteCertificate, "Mallory Corp", "Example Corp");
                        break;
                    case "no certificate":
                        server.Discovery = Discovery(null, "Example Corp", "Example Corp");
                        break;
                    case "certificate not issued by the TAC CA":
                        // Serves the Resources.PS_Root_CA_Cert bytes as the site's certificate in
                        // place of site.crt.
                        server.Discovery = Discovery(Convert.ToBase64String(Resources.PS_Root_CA_Cert), "Example Corp", "Example Corp");
                        break;
                    case "another site's address":
                        server.Discovery = Discovery(SiteCertificate, "Example Corp", "Example Corp");
                        siteUrl = server.Url.Replace("127.0.0.1", "127.0.0.2");
                        break;
                    default:
                        // FreePort's probe has already stopped, so nothing answers on this port
                        // and the download fails.
                        siteUrl = "http://127.0.0.1:" + TestSupport.FreePort() + "/";
                        break;
                }
                var messageBoxes = new List<string>();
                Approve(siteUrl, server, dialog =>
                {
                    var loadError = (Exception) TestSupport.Field(dialog, "_loadDataError");
                    Assert.StartsWith(error, loadError.Message);
                    // Exactly one message box opens for the failed check.
                    Assert.Single(messageBoxes);
                    Assert.Equal("Warning! Site doesn't have valid owner identity.", Control<Label>(dialog, "lblOwner").Text);
                    Assert.False(Control<CheckBox>(dialog, "chkTrust").Enabled);
                    dialog.Close();
                }, messageBoxes);
                // Only the exit message is posted; a refused site sends no trust choice.
                Assert.Equal(new[] { "{\"exit\": true}" }, server.Posts);
            }
        }
    }
}
