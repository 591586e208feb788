/*
 * Shows a small modal prompt that collects one line of text, optionally masked, and returns it
 * through Input with a DialogResult of OK or Cancel. While the text is masked, the
 * Application.Idle handler reads a key state through GetKeyState on each idle pass. When that
 * state changes, it starts or stops a 500 ms timer whose ticks toggle the red warning label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Timers;



namespace Trasferimenti2.WindowsClient
{
	public class UserInput : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Label lblBig;
		private System.Windows.Forms.TextBox txtInput;
		private System.Windows.Forms.Label lblInput;
		private System.Windows.Forms.Label lblCaps;
		private System.Windows.Forms.Button btnCancel;

		/// <summary>
		/// GetKeyState returns a short whose high bit is set while the key is held down and whose
		/// low bit is set while it is toggled on.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetKeyState", ExactSpelling=true, CharSet=CharSet.Auto)]
		  public static extern short GetKeyState(int keyCode);

		
		System.Timers.Timer t = new System.Timers.Timer(500); // msec

		public UserInput()
		{
			InitializeComponent();

			t.AutoReset = true;
			// Binding the timer to the form makes its Elapsed handler run on the UI thread, where
			// it may touch lblCaps.
			t.SynchronizingObject = this;
			t.Elapsed += new ElapsedEventHandler(capsBlink);
			t.Enabled = false;
			Application.Idle += new EventHandler(this.OnIdle);
		}
		
		protected override void Dispose(bool disposing) {
			// Application.Idle e' statico: senza questo terrebbe in vita la form e il suo timer
			if (disposing) {
				Application.Idle -= new EventHandler(this.OnIdle);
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
			this.btnCancel = new System.Windows.Forms.Button();
			this.lblCaps = new System.Windows.Forms.Label();
			this.lblInput = new System.Windows.Forms.Label();
			this.txtInput = new System.Windows.Forms.TextBox();
			this.lblBig = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(184, 88);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(56, 24);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.BtnCancelClick);
			// 
			// lblCaps
			// 
			this.lblCaps.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblCaps.ForeColor = System.Drawing.Color.Red;
			this.lblCaps.Location = new System.Drawing.Point(8, 88);
			this.lblCaps.Name = "lblCaps";
			this.lblCaps.Size = new System.Drawing.Size(104, 16);
			this.lblCaps.TabIndex = 5;
			this.lblCaps.Text = "BLOC MAIUSC";
			this.lblCaps.Visible = false;
			// 
			// lblInput
			// 
			this.lblInput.Location = new System.Drawing.Point(8, 32);
			this.lblInput.Name = "lblInput";
			this.lblInput.Size = new System.Drawing.Size(232, 16);
			this.lblInput.TabIndex = 3;
			// 
			// txtInput
			// 
			this.txtInput.Location = new System.Drawing.Point(8, 56);
			this.txtInput.Name = "txtInput";
			this.txtInput.Size = new System.Drawing.Size(232, 20);
			this.txtInput.TabIndex = 0;
			this.txtInput.Text = "";
			// 
			// lblBig
			// 
			this.lblBig.BackColor = System.Drawing.Color.Black;
			this.lblBig.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblBig.ForeColor = System.Drawing.Color.Red;
			this.lblBig.Location = new System.Drawing.Point(0, 0);
			this.lblBig.Name = "lblBig";
			this.lblBig.Size = new System.Drawing.Size(240, 24);
			this.lblBig.TabIndex = 4;
			this.lblBig.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(120, 88);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(56, 24);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.BtnOKClick);
			// 
			// UserInput
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(242, 122);
			this.Controls.Add(this.lblCaps);
			this.Controls.Add(this.lblBig);
			this.Controls.Add(this.lblInput);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.txtInput);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "UserInput";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Load += new System.EventHandler(this.UserInputLoad);
			this.ResumeLayout(false);
		}
		public bool isPassword {
			get {
				// Masking is read back from PasswordChar itself, where '\0' means plain text, so
				// no separate flag can disagree with the control.
				return txtInput.PasswordChar != '\0';
			}
			set {
				txtInput.PasswordChar = value ? '*' : '\0';
			}
		}
		public string Label {
			get {
				return lblInput.Text;
			}
			set {
				lblInput.Text = value;
			}
		}
		public string LabelBig {
			get {
				return lblBig.Text;
			}
			set {
				lblBig.Text = value;
			}
		}
		public string Input {
			get {
				return txtInput.Text;
			}
			set {
				txtInput.Text = value;
			}
		}
		
		void BtnOKClick(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}
		void BtnCancelClick(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
		
		void UserInputLoad(object sender, System.EventArgs e) {
			this.txtInput.Focus();
		}
		
		/// <summary>
		/// At 500 ms per toggle, this gives one on/off cycle per second, on the form's thread.
		/// </summary>
		void capsBlink(object sender, ElapsedEventArgs e) {
			this.lblCaps.Visible = !this.lblCaps.Visible;
		}
		
		void OnIdle(object sender, EventArgs e) {
			if (this.isPassword) {
				// Masking with 0xFFFF keeps both bits, so on is true while the key is toggled on
				// or merely held.
				bool on = (GetKeyState(0x14) & 0xFFFF) != 0;
				// The timer is switched only on a change, so a running blink is not restarted on
				// every idle pass. Setting Visible to on shows the label at once or hides it,
				// whatever the blink phase was.
				if (t.Enabled != on) {
					t.Enabled = on;
					lblCaps.Visible = on;

				}

			}
		}

}
}
