using System;
using System.Drawing;
using System.Windows.Forms;
using Trasferimenti2.Common;

namespace Trasferimenti2.WindowsClient
{
	/// <summary>
	/// Impostazioni del client: server, database da inviare e destinazione di quello ricevuto.
	/// </summary>
	public class Impostazioni : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblHost;
		private System.Windows.Forms.TextBox txtHost;
		private System.Windows.Forms.Label lblPorta;
		private System.Windows.Forms.TextBox txtPorta;
		private System.Windows.Forms.Label lblSorgente;
		private System.Windows.Forms.TextBox txtSorgente;
		private System.Windows.Forms.Label lblDestinazione;
		private System.Windows.Forms.TextBox txtDestinazione;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnAnnulla;

		public Impostazioni()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Disegna la form
		/// </summary>
		private void InitializeComponent() {
			this.lblHost = new System.Windows.Forms.Label();
			this.txtHost = new System.Windows.Forms.TextBox();
			this.lblPorta = new System.Windows.Forms.Label();
			this.txtPorta = new System.Windows.Forms.TextBox();
			this.lblSorgente = new System.Windows.Forms.Label();
			this.txtSorgente = new System.Windows.Forms.TextBox();
			this.lblDestinazione = new System.Windows.Forms.Label();
			this.txtDestinazione = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnAnnulla = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblHost
			// 
			this.lblHost.Location = new System.Drawing.Point(8, 8);
			this.lblHost.Name = "lblHost";
			this.lblHost.Size = new System.Drawing.Size(96, 20);
			this.lblHost.Text = "Host";
			// 
			// txtHost
			// 
			this.txtHost.Location = new System.Drawing.Point(112, 8);
			this.txtHost.Name = "txtHost";
			this.txtHost.Size = new System.Drawing.Size(272, 20);
			this.txtHost.TabIndex = 0;
			// 
			// lblPorta
			// 
			this.lblPorta.Location = new System.Drawing.Point(8, 36);
			this.lblPorta.Name = "lblPorta";
			this.lblPorta.Size = new System.Drawing.Size(96, 20);
			this.lblPorta.Text = "Porta";
			// 
			// txtPorta
			// 
			this.txtPorta.Location = new System.Drawing.Point(112, 36);
			this.txtPorta.Name = "txtPorta";
			this.txtPorta.Size = new System.Drawing.Size(80, 20);
			this.txtPorta.TabIndex = 1;
			// 
			// lblSorgente
			// 
			this.lblSorgente.Location = new System.Drawing.Point(8, 64);
			this.lblSorgente.Name = "lblSorgente";
			this.lblSorgente.Size = new System.Drawing.Size(96, 20);
			this.lblSorgente.Text = "Sorgente";
			// 
			// txtSorgente
			// 
			this.txtSorgente.Location = new System.Drawing.Point(112, 64);
			this.txtSorgente.Name = "txtSorgente";
			this.txtSorgente.Size = new System.Drawing.Size(272, 20);
			this.txtSorgente.TabIndex = 2;
			// 
			// lblDestinazione
			// 
			this.lblDestinazione.Location = new System.Drawing.Point(8, 92);
			this.lblDestinazione.Name = "lblDestinazione";
			this.lblDestinazione.Size = new System.Drawing.Size(96, 20);
			this.lblDestinazione.Text = "Destinazione";
			// 
			// txtDestinazione
			// 
			this.txtDestinazione.Location = new System.Drawing.Point(112, 92);
			this.txtDestinazione.Name = "txtDestinazione";
			this.txtDestinazione.Size = new System.Drawing.Size(272, 20);
			this.txtDestinazione.TabIndex = 3;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(264, 124);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(56, 24);
			this.btnOK.TabIndex = 4;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.BtnOKClick);
			// 
			// btnAnnulla
			// 
			this.btnAnnulla.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnAnnulla.Location = new System.Drawing.Point(328, 124);
			this.btnAnnulla.Name = "btnAnnulla";
			this.btnAnnulla.Size = new System.Drawing.Size(56, 24);
			this.btnAnnulla.TabIndex = 5;
			this.btnAnnulla.Text = "Annulla";
			// 
			// Impostazioni
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnAnnulla;
			this.ClientSize = new System.Drawing.Size(392, 156);
			this.Controls.Add(this.lblHost);
			this.Controls.Add(this.txtHost);
			this.Controls.Add(this.lblPorta);
			this.Controls.Add(this.txtPorta);
			this.Controls.Add(this.lblSorgente);
			this.Controls.Add(this.txtSorgente);
			this.Controls.Add(this.lblDestinazione);
			this.Controls.Add(this.txtDestinazione);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnAnnulla);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "Impostazioni";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Impostazioni";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.ImpostazioniLoad);
			this.ResumeLayout(false);
		}

		void ImpostazioniLoad(object sender, System.EventArgs e) {
			txtHost.Text = Settings.Client.Host;
			txtPorta.Text = Settings.Client.Port.ToString();
			txtSorgente.Text = Settings.Client._SORG;
			txtDestinazione.Text = Settings.Client._DEST;
		}

		void BtnOKClick(object sender, System.EventArgs e) {
			try {
				int porta = Int32.Parse(txtPorta.Text);
				Settings.Client._SORG = txtSorgente.Text;
				Settings.Client._DEST = txtDestinazione.Text;
				Settings.Client.Host = txtHost.Text;
				Settings.Client.Port = porta;
				Settings.Save(false);
				this.DialogResult = DialogResult.OK;
			}
			catch (Exception ex) {
				MessageBox.Show(ex.Message, "Impostazioni");
			}
		}
	}
}
