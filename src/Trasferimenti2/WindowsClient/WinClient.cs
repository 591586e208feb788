/*
 * Runs the main window. On Load it hides itself, reads settings and asks for credentials through
 * ChiediInput, which wraps the UserInput dialog. Only after a successful login does it show itself
 * and start a 100 ms timer that repaints the title and user label. Credentials go into the
 * Shared.Client fields. Invia and Ricevi each open a modal Azione, passing true or false.
 */
#region Using directives


using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Shared = Trasferimenti2.Common.Settings;
using System.Threading;
using System.Timers;

#endregion

namespace Trasferimenti2.WindowsClient
{
	public class WinClient : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnUscita;
		private System.Windows.Forms.Button btnInvia;
		private System.Windows.Forms.MenuItem menuFile;
		private System.Windows.Forms.Button btnRicevi;
		private System.Windows.Forms.MenuItem menuNewLogin;
		private System.Windows.Forms.MainMenu menuMainMenu;
		private System.Windows.Forms.MenuItem menuImpostazioni;
		private System.Windows.Forms.Label lblUser;
		private System.Windows.Forms.MenuItem menusep1;
		private System.Windows.Forms.MenuItem menuUscita;

		System.Timers.Timer t = new System.Timers.Timer(100); // msec

		
		
		public WinClient()
		{
			InitializeComponent();
		}
		
		protected override void Dispose(bool disposing) {
			// il timer di Rinfresca si ferma con la form
			if (disposing) {
				t.Dispose();
			}
			base.Dispose(disposing);
		}
		
		
		/// <summary>
		/// This method is required for Windows Forms designer support. Do not change
		/// the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent() {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Trasferimenti2.WindowsClient.WinClient));
			this.menuUscita = new System.Windows.Forms.MenuItem();
			this.menusep1 = new System.Windows.Forms.MenuItem();
			this.lblUser = new System.Windows.Forms.Label();
			this.menuImpostazioni = new System.Windows.Forms.MenuItem();
			this.menuMainMenu = new System.Windows.Forms.MainMenu();
			this.menuNewLogin = new System.Windows.Forms.MenuItem();
			this.btnRicevi = new System.Windows.Forms.Button();
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.btnInvia = new System.Windows.Forms.Button();
			this.btnUscita = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// menuUscita
			// 
			this.menuUscita.Index = 3;
			this.menuUscita.Text = "&Uscita";
			this.menuUscita.Click += new System.EventHandler(this.MenuUscitaClick);
			// 
			// menusep1
			// 
			this.menusep1.Index = 2;
			this.menusep1.Text = "-";
			// 
			// lblUser
			// 
			this.lblUser.BackColor = System.Drawing.Color.Black;
			this.lblUser.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblUser.ForeColor = System.Drawing.Color.Red;
			this.lblUser.Location = new System.Drawing.Point(0, 0);
			this.lblUser.Name = "lblUser";
			this.lblUser.Size = new System.Drawing.Size(376, 40);
			this.lblUser.TabIndex = 0;
			this.lblUser.Text = "PI";
			this.lblUser.TextAlign = System.Drawing.ContentAlignment.BottomRight;
			// 
			// menuImpostazioni
			// 
			this.menuImpostazioni.Index = 0;
			this.menuImpostazioni.Text = "&Impostazioni";
			this.menuImpostazioni.Click += new System.EventHandler(this.MenuImpostazioniClick);
			// 
			// menuMainMenu
			// 
			this.menuMainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
									this.menuFile});
			// 
			// menuNewLogin
			// 
			this.menuNewLogin.Index = 1;
			this.menuNewLogin.Text = "&Nuovo Login";
			this.menuNewLogin.Click += new System.EventHandler(this.MenuNewLoginClick);
			// 
			// btnRicevi
			// 
			this.btnRicevi.Location = new System.Drawing.Point(120, 56);
			this.btnRicevi.Name = "btnRicevi";
			this.btnRicevi.Size = new System.Drawing.Size(88, 32);
			this.btnRicevi.TabIndex = 2;
			this.btnRicevi.Text = "Ricevi";
			this.btnRicevi.Click += new System.EventHandler(this.BtnRiceviClick);
			// 
			// menuFile
			// 
			this.menuFile.Index = 0;
			this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
									this.menuImpostazioni,
									this.menuNewLogin,
									this.menusep1,
									this.menuUscita});
			this.menuFile.Text = "&File";
			// 
			// btnInvia
			// 
			this.btnInvia.Location = new System.Drawing.Point(16, 56);
			this.btnInvia.Name = "btnInvia";
			this.btnInvia.Size = new System.Drawing.Size(88, 32);
			this.btnInvia.TabIndex = 1;
			this.btnInvia.Text = "Invia";
			this.btnInvia.Click += new System.EventHandler(this.BtnInviaClick);
			// 
			// btnUscita
			// 
			this.btnUscita.Location = new System.Drawing.Point(224, 56);
			this.btnUscita.Name = "btnUscita";
			this.btnUscita.Size = new System.Drawing.Size(88, 32);
			this.btnUscita.TabIndex = 3;
			this.btnUscita.Text = "Uscita";
			this.btnUscita.Click += new System.EventHandler(this.BtnUscitaClick);
			// 
			// WinClient
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(330, 103);
			this.Controls.Add(this.btnUscita);
			this.Controls.Add(this.btnRicevi);
			this.Controls.Add(this.btnInvia);
			this.Controls.Add(this.lblUser);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Menu = this.menuMainMenu;
			this.MinimizeBox = false;
			this.Name = "WinClient";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Trasferimenti2";
			this.Load += new System.EventHandler(this.WinClientLoad);
			this.Activated += new System.EventHandler(this.WinClientActivated);
			this.ResumeLayout(false);
		}
		
		/// <summary>
		/// ChiediInput returns any argument that is already non-null without prompting, and a null
		/// one is asked for. The password prompt shows the chosen user as its big label. Both
		/// shared fields are written only after both values are obtained, so a cancel leaves them
		/// untouched.
		/// </summary>
		bool Login(string user, string pass) {
			string s1 = ChiediInput(user, null, false);
			if (s1 == null) {
				return false;
			}
			
			string s2 = ChiediInput(pass, s1, true);
			if (s2 == null) {
				return false;
			}
			
			Shared.Client._USER		= s1;
			Shared.Client._PASS		= s2;
			
			return true;
		}
		
		private void WinClientLoad(object sender, System.EventArgs e) {
			this.Visible = false;
			
			// carica impostazioni da file config
			Shared.Load(false);
			
			// When the settings already hold a user, only the password is asked for. A cancel or
			// an empty user closes the form before the timer is started.
			if (!Login(Shared.Client._USER, null)) {
				this.Close();
				return;
			}

			this.Visible = true;
			this.TopMost = true;
			
			// The refresh handler is attached only after a successful login; it then runs every
			// 100 ms, on the form's thread, as well as on activation.
			t.SynchronizingObject = this;
			t.Elapsed += new ElapsedEventHandler(Rinfresca);
			t.Enabled = true;
		}
		
		void Rinfresca(object sender, ElapsedEventArgs e) {
			this.Text = "Trasferimenti2   v" + Shared.All.Version;
			string user = Shared.Client._USER;
			if (user != null) {
				this.lblUser.Text = user;
			} else {
				this.lblUser.Text = "";
			}
			
			// Focus is moved back to Ricevi on every tick and on every activation.
			btnRicevi.Focus();
		}
		
		public static string ChiediInput(string Inp, string Label, bool password) {
			// A non-null Inp is returned unchanged. The dialog is still created and disposed but
			// never shown.
			string t = Inp;
			
			UserInput ui = new UserInput();
			if (Label != null) {
				ui.LabelBig = Label;
			}
			
			if (t == null) {
				if (password) {
				
					ui.isPassword = true;
					ui.Text = "Password";
					ui.Label = "Inserire Password";
					
				} else {
				
					ui.Text = "User";
					ui.Label = "Inserire Sede";
				
				}
				if (DialogResult.OK == ui.ShowDialog()) {
					// An empty password is accepted but an empty user is not. For example, OK with
					// a blank user field yields null, so Login returns false.
					if (ui.Input != null && (password || ui.Input.Length > 0)) {
						t = ui.Input;
					} else {
						t = null;
					}
				} else {
					t = null;
				}
			}
			
			ui.Dispose();
			return t;
		}

		void BtnUscitaClick(object sender, System.EventArgs e) {
			this.Close();
		}
		void MenuUscitaClick(object sender, System.EventArgs e) {
			this.Close();
		}
		
		void MenuImpostazioniClick(object sender, System.EventArgs e) {
			Impostazioni im = new Impostazioni();
			im.ShowDialog();
		}
		
		void BtnInviaClick(object sender, System.EventArgs e) {
		
			Azione cr = new Azione(true);
			cr.ShowDialog();
		}
		void BtnRiceviClick(object sender, System.EventArgs e) {
			
			Azione cr = new Azione(false);
			cr.ShowDialog();
		}
		void MenuNewLoginClick(object sender, System.EventArgs e) {
			if (!Login(null, null)) {
				Shared.Client._USER = Shared.Client._PASSHASH = null;
			}
		}
		void WinClientActivated(object sender, System.EventArgs e) {
			// Called directly with null arguments, which Rinfresca does not read.
			Rinfresca(null, null);
		}
	}
}
