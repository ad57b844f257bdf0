/*
 * Drives both address dialogs against a TestServer. Each rejected entry must raise one warning,
 * post nothing and leave the dialog visible. The accepted entry must post exactly the expected
 * JSON and dispose the dialog, and Cancel must post only the exit message.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Gui.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// The server records a POST only when its key query value equals this string, + and &amp;
        /// included.
        /// </summary>
        private const string Key = "k+y&1";

        private static void Type(Form dialog, string box, string text)
        {
            ((TextBox) TestSupport.Field(dialog, box)).Text = text;
        }

        private static void Click(Form dialog, string button)
        {
            ((Button) TestSupport.Field(dialog, button)).PerformClick();
        }

        /// <summary>
        /// Types each of <paramref name="rejected"/> and presses OK, checking that a message box
        /// opens, nothing is sent and the dialog stays; then types <paramref name="accepted"/> and
        /// presses OK.
        /// </summary>
        private static List<string> Answer(System.Func<Form> create, string box, string accepted, params string[] rejected)
        {
            using (var service = new TestServer(Key))
            {
                // The start arguments carry this server's port and the key it checks on every
                // POST.
                TestSupport.Start("port:" + service.Port, "key:" + Key);
                var messageBoxes = new List<string>();
                var dialog = TestSupport.Run(create, d =>
                {
                    foreach (var entry in rejected)
                    {
                        Type(d, box, entry);
                        Click(d, "btnOk");
                        Assert.Empty(service.Posts);
                        Assert.True(d.Visible);
                    }
                    // MessageBox.Show blocks inside the click until the Run timer closes the box,
                    // so each rejected entry has added its title by the time Click returns.
                    Assert.Equal(rejected.Length, messageBoxes.Count);
                    Type(d, box, accepted);
                    Click(d, "btnOk");
                }, messageBoxes);
                // Closing a form run by Application.Run disposes it, so a disposed dialog shows
                // that OK closed it.
                Assert.True(dialog.IsDisposed);
                return service.Posts;
            }
        }

        private static List<string> Cancel(System.Func<Form> create)
        {
            using (var service = new TestServer(Key))
            {
                TestSupport.Start("port:" + service.Port, "key:" + Key);
                TestSupport.Run(create, d => Click(d, "btnCancel"));
                return service.Posts;
            }
        }

        [Fact]
        public void ServerAddressSendsAParsedAddressOnlyAndExitOnCancel()
        {
            Assert.Equal(new[] { "{\"serverAddress\": \"gateway.example.com:8000-8080\"}" },
                Answer(() => new RemoteServerAddressForm(), "txtAddress", "  gateway.example.com:8000-8080 ", "gateway.example.com:0"));
            Assert.Equal(new[] { "{\"exit\": true}" }, Cancel(() => new RemoteServerAddressForm()));
        }

        [Fact]
        public void VpnSetupSendsEveryLineInOrderOnlyWhenAllParseAndExitOnCancel()
        {
            // The blank line between entries is dropped and their order kept. The first rejected
            // input fails on its second line and sends nothing, and the all-blank input meets the
            // empty-list warning.
            Assert.Equal(new[] { "{\"vpnServers\": [\"10.0.0.0/255.0.0.0:1-1024\", \"db.internal:5432\"]}" },
                Answer(() => new VpnSetupForm(), "txtServers", " 10.0.0.0/255.0.0.0:1-1024\r\n\r\ndb.internal:5432 \r\n", "db.internal:5432\r\n010.0.0.1:80", " \r\n \r\n"));
            Assert.Equal(new[] { "{\"exit\": true}" }, Cancel(() => new VpnSetupForm()));
        }
    }
}
