namespace Trasferimenti2.WindowsClient
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Threading;
	using System.Windows.Forms;
	using System.Timers;
	using System.IO;
	using System.Data.OleDb;

	using Trasferimenti2.Common;

	/// <summary>
	/// Dialog that runs one transfer on a worker thread: upload when the constructor flag is true,
	/// download when it is false.
	/// </summary>
	public class Azione : System.Windows.Forms.Form
	{
		private BarraAzione progressBarAzione;
		private System.Windows.Forms.Button btnUscita;
		private System.Windows.Forms.RichTextBox richAzione;
		private System.Windows.Forms.Button btnStart;

		private bool Invia	= false;
		private System.Threading.Thread thAzione	= null;

		public Azione(bool invia)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			Invia = invia;
		}

		/// <summary>
		/// Disegna la form
		/// </summary>
		private void InitializeComponent() {
			this.btnStart = new System.Windows.Forms.Button();
			this.richAzione = new TestoAzione();
			this.btnUscita = new System.Windows.Forms.Button();
			this.progressBarAzione = new BarraAzione();
			this.SuspendLayout();
			// 
			// btnStart
			// 
			this.btnStart.Location = new System.Drawing.Point(424, 320);
			this.btnStart.Name = "btnStart";
			this.btnStart.Size = new System.Drawing.Size(56, 24);
			this.btnStart.TabIndex = 1;
			this.btnStart.Text = "Start";
			this.btnStart.Click += new System.EventHandler(this.BtnStartClick);
			// 
			// richAzione
			// 
			this.richAzione.AutoWordSelection = true;
			this.richAzione.Location = new System.Drawing.Point(8, 8);
			this.richAzione.Name = "richAzione";
			this.richAzione.ReadOnly = true;
			this.richAzione.Size = new System.Drawing.Size(536, 272);
			this.richAzione.TabIndex = 5;
			this.richAzione.Text = "";
			// 
			// btnUscita
			// 
			this.btnUscita.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnUscita.Location = new System.Drawing.Point(488, 320);
			this.btnUscita.Name = "btnUscita";
			this.btnUscita.Size = new System.Drawing.Size(56, 24);
			this.btnUscita.TabIndex = 3;
			this.btnUscita.Text = "Uscita";
			this.btnUscita.Click += new System.EventHandler(this.BtnUscitaClick);
			// 
			// progressBarAzione
			// 
			this.progressBarAzione.Location = new System.Drawing.Point(8, 288);
			this.progressBarAzione.Name = "progressBarAzione";
			this.progressBarAzione.Size = new System.Drawing.Size(536, 24);
			this.progressBarAzione.TabIndex = 4;
			// 
			// Azione
			// 
			this.AcceptButton = this.btnStart;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnUscita;
			this.ClientSize = new System.Drawing.Size(554, 354);
			this.Controls.Add(this.btnStart);
			this.Controls.Add(this.btnUscita);
			this.Controls.Add(this.progressBarAzione);
			this.Controls.Add(this.richAzione);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Name = "Azione";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "frmAzione";
			this.TopMost = true;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.AzioneClosing);
			this.Load += new System.EventHandler(this.AzioneLoad);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Esegue f sul thread che ha creato il controllo c.
		/// </summary>
		static T SulThread<T>(Control c, Func<T> f) {
			return c.InvokeRequired ? (T)c.Invoke(f) : f();
		}

		/// <summary>
		/// Il testo e' scritto dal thread del trasferimento: lo si legge e lo si cambia sul thread
		/// della form.
		/// </summary>
		class TestoAzione : System.Windows.Forms.RichTextBox {
			public override string Text {
				get { return SulThread(this, () => base.Text); }
				set { SulThread(this, () => base.Text = value); }
			}
		}

		/// <summary>
		/// La barra e' aggiornata dal thread del trasferimento: la si legge e la si cambia sul thread
		/// della form.
		/// </summary>
		class BarraAzione : System.Windows.Forms.ProgressBar {
			public new int Value {
				get { return SulThread(this, () => base.Value); }
				set { SulThread(this, () => base.Value = value); }
			}
			public new int Maximum {
				get { return SulThread(this, () => base.Maximum); }
				set { SulThread(this, () => base.Maximum = value); }
			}
		}

		/// <summary>
		/// Uscita dalla form
		/// </summary>
		private void BtnUscitaClick(object sender, System.EventArgs e) {
			DialogResult	= DialogResult.Cancel;
		}

		/// <summary>
		/// Quando si apre la form
		/// </summary>
		private void AzioneLoad(object sender, EventArgs e) {
			if (Invia) {
				Text	= "Invia";
			}
			else {
				Text	= "Ricevi";
			}
		}

		/// <summary>
		/// funzione di connessione al server
		/// </summary>
		private void Connessione(out NetHelper nethelp) {
			richAzione.Text	+= "Connessione...";
			Utils.ClientConnect(Settings.Client.Host, Settings.Client.Port, out nethelp);
			richAzione.Text	+= "OK\n";

			richAzione.Text	+= "Login...";
			if (Response.success != Utils.ClientLogin(nethelp, new delClientChiediInput(WinClient.ChiediInput))) {
				richAzione.Text	+= "FALLITO\n";
				// A null nethelp tells the caller that login failed, and the transfer is skipped.
				nethelp.Close();
				nethelp= null;
				return;
			}
			richAzione.Text	+= "OK\n";
		}

		/// <summary>
		/// Aggiorna la progressbar
		/// </summary>
		private void Progresso(int letti) {
			// The running total must stay within Maximum, since ProgressBar.Value throws
			// ArgumentOutOfRangeException beyond it.
			progressBarAzione.Value += letti;
		}

		/// <summary>
		/// Start/Stop
		/// </summary>
		private void BtnStartClick(object sender, System.EventArgs e) {
			// btnStart has no DialogResult of its own, so the modal dialog stays open.
			DialogResult	= DialogResult.None;
			if (((Button)sender).Text == "Start") {
				#region Start
				btnUscita.Enabled	= false;
				((Button)sender).Text		= "Annulla";

					thAzione	= new Thread(new ThreadStart(this.thAzioneStart));
					thAzione.Start();
				#endregion
			}
			else {
				#region Stop
				try {
					thAzione.Abort();
				}
				catch {
				}
				// Start is disabled after a cancel and nothing re-enables it, so each dialog
				// instance runs at most one transfer.
				richAzione.Text	+= "\nInterrotto...";
				((Button)sender).Enabled	= false;
				((Button)sender).Text		= "Start";
				btnUscita.Enabled	= true;
				#endregion
			}
		}

		private void AzioneClosing(object sender, System.ComponentModel.CancelEventArgs e) {
			// While a transfer runs the button reads "Annulla", and closing is refused until it
			// finishes or is cancelled.
			if (btnStart.Text != "Start") {
				e.Cancel	= true;
			}
		}

		/// <summary>
		/// Blink della progressbar
		/// </summary>
		private void BlinkProgressBar(object sender, ElapsedEventArgs e) {
			// un evento gia' in coda quando il timer si ferma non tocca piu' la barra
			if (!((System.Timers.Timer)sender).Enabled) {
				return;
			}
			if (progressBarAzione.Value != 0) {
				progressBarAzione.Value	= 0;
			}
			else {
				progressBarAzione.Value	= progressBarAzione.Maximum;
			}
		}

		/// <summary>
		/// Si connette al server e avvia le operazioni di ricezione/invio
		/// </summary>
		private void thAzioneStart() {
			progressBarAzione.Value	= 0;

			// Fires every 500 ms while enabled, on the form's thread, and toggles the bar between
			// empty and full during steps with no measurable progress.
			System.Timers.Timer	tm	= new System.Timers.Timer(500);
			tm.SynchronizingObject	= this;
			NetHelper	nethelp	= null;
			string		msg	= null;


            try {
			if (Invia) {
				#region SEZIONE INVIO
				if (Settings.Client._SORG != null && Settings.Client._USER != null) {
					#region preparazione
					Connessione(out nethelp);
					if (nethelp != null) {
						progressBarAzione.Value	= 0;
						progressBarAzione.Maximum	= 100;
						tm.Elapsed	+= new ElapsedEventHandler(this.BlinkProgressBar);
						tm.AutoReset	= true;
						tm.Enabled	= true;

						// Riparazione Database
						richAzione.Text	+= "Ripristino DB...";
						if (!Sql.ElaboraMDB(Settings.Client._SORG, Sql.MdbOperation.REPAIR_DB)) {
							richAzione.Text	+= "FALLITO\n" + msg;
							// Aborting the current thread ends the run here, and the abort handler
							// disconnects.
							thAzione.Abort(Sql.MdbOperation.REPAIR_DB);
						}
						else {
							richAzione.Text	+= "OK\n";
						}

						// Compressione
						richAzione.Text	+= "Compressione DB...";
						if (!Sql.ElaboraMDB(Settings.Client._SORG, Sql.MdbOperation.COMPACT_DB)) {
							richAzione.Text	+= "FALLITO\n" + msg;
							thAzione.Abort(Sql.MdbOperation.COMPACT_DB);
						}
						else {
							richAzione.Text	+= "OK\n";
						}
						tm.Enabled	= false;
						#endregion

						#region invio database
						richAzione.Text	+= "Invio...";
						// Maximum is the file length in bytes. Progresso adds each chunk's byte
						// count, so the bar fills when the whole file is sent.
						progressBarAzione.Maximum	= (int)(new FileInfo(Settings.Client._SORG).Length);
						progressBarAzione.Value		= 0;

						if (Response.success != Utils._InviaFile(nethelp, Settings.Client._SORG, out msg, new ProgressoDelegate(this.Progresso))) {
							richAzione.Text	+= "FALLITO\n" + msg;
						}
						else {
							richAzione.Text	+= "OK\n";
							Settings.Save(false);
						}
						#endregion

						richAzione.Text	+= "Disconnessione\n";
						Utils.ClientDisconnect(nethelp);
					}
				}
				else {
					richAzione.Text	+= "ERRORE: Impostazione Errate!\n";
				}
				#endregion
			}
			else {
				#region RICEZIONE DATABASE
				if (Settings.Client._DEST != null && Settings.Client._USER != null) {
					Connessione(out nethelp);
					if (nethelp != null) {

						#region preliminari
						Header		hd	= new Header();
						richAzione.Text	+= "Preparazione DB...";

						progressBarAzione.Value	= 0;
						progressBarAzione.Maximum	= 100;
						tm.Elapsed	+= new ElapsedEventHandler(this.BlinkProgressBar);
						tm.AutoReset	= true;
						tm.Enabled	= true;

						hd.Cmd	= Command.dbget;
						nethelp._Invia(hd, null);
						do {
							nethelp._Ricevi(out hd, out msg);
						} while (hd.Cmd == Command.ping);// Ignoro le richieste di ping
						tm.Enabled	= false;
						progressBarAzione.Value	= 0;
						#endregion

						#region Ricezione dati
						if (hd.Cmd == Command.lput) {
							richAzione.Text	+= "OK\n";
							richAzione.Text	+= "Ricezione...";

							// For lput, msg carries the byte count as text. It sizes the bar and
							// the read, e.g. "1048576" means 1,048,576 bytes.
							progressBarAzione.Maximum	= Int32.Parse(msg);
							progressBarAzione.Value		= 0;

							if (Response.success != Utils._RiceviFile(nethelp, Int32.Parse(msg), Settings.Client._DEST, new ProgressoDelegate(this.Progresso))) {
								richAzione.Text	+= "FALLITO\n";
							}
							else {
								richAzione.Text	+= "OK\n";
								Settings.Save(false);
							}
						}
						else {
							richAzione.Text	+= "FALLITO\n" + msg + "\n";
						}
						#endregion

						richAzione.Text	+= "Disconnessione\n";
						Utils.ClientDisconnect(nethelp);
					}
				}
				else {
					richAzione.Text	+= "ERRORE: Impostazione Errate!\n";
				}
				#endregion
			}
			Invoke(new MethodInvoker(() => btnStart.Enabled	= false));
			}
			catch (System.Threading.ThreadAbortException ex) {
				// The thread's own abort, after a failed repair or compaction, carries the
				// operation and is reset here: the disconnect below completes, and the lines after
				// this catch reset the buttons.
				if (ex.ExceptionState != null) {
					Thread.ResetAbort();
				}
				// The timer is stopped here because an abort from Annulla never reaches the final
				// cleanup.
				tm.Enabled	= false;
				try {
					if (nethelp != null) {
						Utils.ClientDisconnect(nethelp);
					}
				}
				catch {
				}
			}
			catch (Exception ex) {
				richAzione.Text	+= "ERRORE:\n" + ex + "\n";
			}
			// A ThreadAbortException from Annulla is raised again at the end of its catch block, so
			// these lines are skipped after a cancel. BtnStartClick resets the buttons in that case.
			tm.Enabled	= false;
			Invoke(new MethodInvoker(delegate {
				btnStart.Text		= "Start";
				btnUscita.Enabled	= true;
			}));
		}
	}
}
