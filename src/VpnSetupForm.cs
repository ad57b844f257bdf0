/*
 * Reads one server or network per line, skipping blank lines. It sends them through
 * SendDataToService as a vpnServers JSON array only when every remaining line parses as a
 * RemoteServerDefinition and at least one remains; otherwise it warns and stays open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BelvoVik.Tac.ClientServices.Gui.Helpers;

namespace BelvoVik.Tac.ClientServices.Gui
{
    /// <summary>
    /// Asks for the servers and networks reached through the VPN, one
    /// <see cref="RemoteServerDefinition"/> a line, and sends them once every line parses.
    /// </summary>
    internal class VpnSetupForm : BaseForm
    {
        #region Constructor
        public VpnSetupForm()
        {
            InitializeComponent();
        }
        #endregion

        #region Form Events

        private void btnOk_Click(Object sender, EventArgs e)
        {
            var servers = new List<String>();
            foreach (var line in txtServers.Lines)
            {
                var server = line.Trim();
                if (server.Length == 0)
                {
                    continue;
                }
                if (RemoteServerDefinition.Parse(server) == null)
                {
                    MessageBox.Show(this, "The line \"" + server + "\" is not a valid server or network.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // One bad line stops the whole send, so earlier valid lines are not sent
                    // either.
                    return;
                }
                // Lines keep their order and are quoted one by one: " a:1", "", "b:2 " becomes
                // {"vpnServers": ["a:1", "b:2"]}.
                servers.Add("\"" + server + "\"");
            }
            // The list is empty here only when every line was blank or whitespace.
            if (servers.Count == 0)
            {
                MessageBox.Show(this, "Enter at least one server or network.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SendDataToService("{\"vpnServers\": [" + String.Join(", ", servers) + "]}");
            Close();
        }

        private void btnCancel_Click(Object sender, EventArgs e)
        {
            Close();
        }
        #endregion

        #region Designer

        private Label lblServers;
        private TextBox txtServers;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lblServers = new Label();
            this.txtServers = new TextBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblServers
            // 
            this.lblServers.Location = new Point(12, 9);
            this.lblServers.Name = "lblServers";
            this.lblServers.Size = new Size(400, 42);
            this.lblServers.TabIndex = 0;
            this.lblServers.Text = "Enter the servers and networks reached through the VPN, one a line, as host:port, host:start-end, ip/mask:port or ip/mask:start-end.";
            // 
            // txtServers
            // 
            this.txtServers.AcceptsReturn = true;
            this.txtServers.Location = new Point(15, 54);
            this.txtServers.Multiline = true;
            this.txtServers.Name = "txtServers";
            this.txtServers.ScrollBars = ScrollBars.Vertical;
            this.txtServers.Size = new Size(397, 120);
            this.txtServers.TabIndex = 1;
            // 
            // btnOk
            // 
            this.btnOk.Location = new Point(256, 186);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 23);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(337, 186);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // VpnSetupForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(424, 221);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.txtServers);
            this.Controls.Add(this.lblServers);
            this.Font = new Font("Tahoma", 8.25F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VpnSetupForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "BelvoVik TAC Gateway - VPN Setup";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
