/*
 * Takes one server address and warns, keeping the dialog open, unless RemoteServerDefinition.Parse
 * accepts it. Otherwise it sends the address through SendDataToService as serverAddress JSON and
 * closes; Cancel only closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BelvoVik.Tac.ClientServices.Gui.Helpers;

namespace BelvoVik.Tac.ClientServices.Gui
{
    /// <summary>
    /// Asks for the remote server's address and sends it once it parses as a
    /// <see cref="RemoteServerDefinition"/>.
    /// </summary>
    internal class RemoteServerAddressForm : BaseForm
    {
        #region Constructor
        public RemoteServerAddressForm()
        {
            InitializeComponent();
        }
        #endregion

        #region Form Events

        private void btnOk_Click(Object sender, EventArgs e)
        {
            // The trimmed text is both checked and sent, so "  host:80 " goes out as "host:80".
            var address = txtAddress.Text.Trim();
            if (RemoteServerDefinition.Parse(address) == null)
            {
                MessageBox.Show(this, "The server address \"" + address + "\" is not valid.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning here leaves the dialog open so the entry can be corrected.
                return;
            }
            SendDataToService("{\"serverAddress\": \"" + address + "\"}");
            Close();
        }

        private void btnCancel_Click(Object sender, EventArgs e)
        {
            Close();
        }
        #endregion

        #region Designer

        private Label lblAddress;
        private TextBox txtAddress;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lblAddress = new Label();
            this.txtAddress = new TextBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblAddress
            // 
            this.lblAddress.Location = new Point(12, 9);
            this.lblAddress.Name = "lblAddress";
            this.lblAddress.Size = new Size(400, 42);
            this.lblAddress.TabIndex = 0;
            this.lblAddress.Text = "Enter the address of the remote server as host:port, host:start-end, ip/mask:port or ip/mask:start-end.";
            // 
            // txtAddress
            // 
            this.txtAddress.Location = new Point(15, 54);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new Size(397, 21);
            this.txtAddress.TabIndex = 1;
            // 
            // btnOk
            // 
            this.btnOk.Location = new Point(256, 87);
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
            this.btnCancel.Location = new Point(337, 87);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // RemoteServerAddressForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(424, 122);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.lblAddress);
            this.Font = new Font("Tahoma", 8.25F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RemoteServerAddressForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "BelvoVik TAC Gateway - Server Address";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
