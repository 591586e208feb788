using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Trasferimenti2.Common;
using Trasferimenti2.WindowsClient;
using Xunit;

namespace Trasferimenti2.Tests
{
	/// <summary>
	/// Un server con l'utente sede1 (password pw) e la sua destinazione, per tutta la classe.
	/// </summary>
	public class ServerFinestra : IDisposable
	{
		public const int Porta = 11621;
		public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly Programma server;

		public ServerFinestra()
		{
			Directory.CreateDirectory(Dir);
			server = Programma.Server(Porta, true);
			Programma.Admin(Porta, DatabaseTests.Configura + "rset BaseDestDir\n" + Dir + "\nquit\n");
		}

		public void Dispose()
		{
			server.Dispose();
			Directory.Delete(Dir, true);
		}
	}

	public class WindowsClientTests : IClassFixture<ServerFinestra>
	{
		readonly ServerFinestra srv;

		public WindowsClientTests(ServerFinestra srv)
		{
			this.srv = srv;
			// un controllo toccato fuori dal thread della form fa eccezione
			Control.CheckForIllegalCrossThreadCalls = true;
			Settings.Client = new ClientSettings();
			Settings.Client.Port = ServerFinestra.Porta;
			Settings.Save(false);
		}

		static T Campo<T>(object o, string nome)
		{
			return (T)o.GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
		}

		static F Aperta<F>() where F : Form
		{
			for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
				if (Application.OpenForms[i] is F && Application.OpenForms[i].Visible)
					return (F)Application.OpenForms[i];
			return null;
		}

		/// <summary>
		/// Risponde al dialogo di login aperto con il testo dato, o con Cancel se e' null.
		/// </summary>
		static Func<WinClient, bool> Rispondi(string testo)
		{
			return w => {
				UserInput ui = Aperta<UserInput>();
				if (ui == null) return false;
				if (testo == null) Campo<Button>(ui, "btnCancel").PerformClick();
				else { ui.Input = testo; Campo<Button>(ui, "btnOK").PerformClick(); }
				return true;
			};
		}

		/// <summary>
		/// Preme un bottone o una voce di menu della finestra, dopo il passo in corso.
		/// </summary>
		static Func<WinClient, bool> Premi(string nome)
		{
			return w => {
				object c = Campo<object>(w, nome);
				w.BeginInvoke(new Action(() => { if (c is Button) ((Button)c).PerformClick(); else ((MenuItem)c).PerformClick(); }));
				return true;
			};
		}

		/// <summary>
		/// Nel dialogo Invia o Ricevi aperto preme Start (e Annulla), attende la fine del lavoro e
		/// la chiusura con Uscita, passando il testo mostrato.
		/// </summary>
		static Func<WinClient, bool> Trasferisci(bool annulla, Action<string> esito)
		{
			Thread lavoro = null;
			bool chiuso = false;
			return w => {
				Azione a = Aperta<Azione>();
				if (a == null) return chiuso;
				Button start = Campo<Button>(a, "btnStart");
				if (lavoro == null)
				{
					start.PerformClick();
					if (annulla) start.PerformClick();
					lavoro = Campo<Thread>(a, "thAzione");
					return false;
				}
				if (lavoro.IsAlive) return false;
				esito(Campo<RichTextBox>(a, "richAzione").Text);
				Campo<Button>(a, "btnUscita").PerformClick();
				chiuso = true;
				return false;
			};
		}

		/// <summary>
		/// Apre la finestra del client come fa il programma e ne esegue i passi uno dopo l'altro,
		/// ciascuno finche' non restituisce true; poi la chiude. Restituisce i passi rimasti quando
		/// la finestra si e' chiusa da se', -1 se e' scaduto il tempo.
		/// </summary>
		static int Avvia(params Func<WinClient, bool>[] passi)
		{
			WinClient w = new WinClient();
			Queue<Func<WinClient, bool>> coda = new Queue<Func<WinClient, bool>>(passi);
			DateTime limite = DateTime.Now.AddSeconds(60);
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
			t.Interval = 200;
			t.Tick += (s, e) => {
				if (coda.Count > 0 && DateTime.Now < limite && coda.Peek()(w))
					coda.Dequeue();
				if (coda.Count == 0 || DateTime.Now > limite)
				{
					t.Stop();
					w.Close();
				}
			};
			t.Start();
			try { Application.Run(w); } catch { } // come MainClass.Main
			t.Dispose();
			return DateTime.Now > limite ? -1 : coda.Count;
		}

		[Fact]
		public void Login_SedeEPassword_MostraLUtente()
		{
			Assert.Equal(0, Avvia(Rispondi("sede1"), Rispondi("pw"), f => Campo<Label>(f, "lblUser").Text == "sede1",
				f => { if (Settings.Client._USER != "sede1") return false; Settings.Client._USER = "sede9"; return true; },
				f => Campo<Label>(f, "lblUser").Text == "sede9"));
		}

		[Fact]
		public void Impostazioni_SalvaHostPortaSorgenteDestinazione()
		{
			bool ok = false;
			Assert.Equal(0, Avvia(Rispondi("sede1"), Rispondi("pw"), Premi("menuImpostazioni"), w => {
				Impostazioni im = Aperta<Impostazioni>();
				if (im == null) return ok;
				Campo<TextBox>(im, "txtHost").Text = "localhost";
				Campo<TextBox>(im, "txtSorgente").Text = "/tmp/sorgente.mdb";
				Campo<TextBox>(im, "txtDestinazione").Text = "/tmp/destinazione.mdb";
				Campo<Button>(im, "btnOK").PerformClick();
				ok = true;
				return false;
			}));
			Settings.Client = new ClientSettings();
			Settings.Load(false);
			Assert.Equal("localhost", Settings.Client.Host);
			Assert.Equal(ServerFinestra.Porta, Settings.Client.Port);
			Assert.Equal("/tmp/sorgente.mdb", Settings.Client._SORG);
			Assert.Equal("/tmp/destinazione.mdb", Settings.Client._DEST);
		}

		[Fact]
		public void Invia_RiparaCompattaEInviaIlDatabase_EAnnullaLoFerma()
		{
			string sorg = Path.Combine(srv.Dir, "sorgente.mdb");
			Assert.True(Sql.ElaboraMDB(sorg, Sql.MdbOperation.CREATE_DBV3));
			Settings.Client._SORG = sorg;
			Settings.Save(false);
			string esito = null;
			Assert.Equal(0, Avvia(Rispondi("sede1"), Rispondi("pw"), Premi("btnInvia"), Trasferisci(false, t => esito = t)));
			Assert.Contains("Ripristino DB...OK\nCompressione DB...OK\nInvio...OK", esito);
			Assert.Equal(File.ReadAllBytes(sorg), File.ReadAllBytes(Path.Combine(srv.Dir, "Sede1", "DaFuori.mdb")));

			Assert.Equal(0, Avvia(Rispondi("pw"), Premi("btnInvia"), Trasferisci(true, t => esito = t)));
			Assert.Contains("Interrotto", esito);
		}

		[Fact]
		public void Ricevi_IlDatabasePreparato_EFallitoConPasswordSbagliata()
		{
			string dest = Path.Combine(srv.Dir, "ricevuto.mdb");
			Settings.Client._DEST = dest;
			Settings.Save(false);
			string esito = null;
			Assert.Equal(0, Avvia(Rispondi("sede1"), Rispondi("pw"), Premi("btnRicevi"), Trasferisci(false, t => esito = t)));
			Assert.Contains("Ricezione...OK", esito);
			Assert.Contains("CREATE TABLE [dati]", File.ReadAllText(dest));

			Assert.Equal(0, Avvia(Rispondi("sbagliata"), Premi("btnRicevi"), Trasferisci(false, t => esito = t)));
			Assert.Contains("Login...FALLITO", esito);

			using (Programma.Server(ServerFinestra.Porta + 1, false))
			using (Programma.SolaConnessione(ServerFinestra.Porta + 1))
			{
				Settings.Client.Port = ServerFinestra.Porta + 1;
				Settings.Save(false);
				Assert.Equal(0, Avvia(Rispondi("pw"), Premi("btnRicevi"), Trasferisci(false, t => esito = t)));
				Assert.Contains("Login...FALLITO", esito);
			}
		}

		[Fact]
		public void SenzaSorgenteODestinazione_ImpostazioniErrate()
		{
			string esito = null;
			Assert.Equal(0, Avvia(Rispondi("sede1"), Rispondi("pw"), Premi("btnInvia"), Trasferisci(false, t => esito = t)));
			Assert.Contains("ERRORE: Impostazione Errate!", esito);
			Assert.Equal(0, Avvia(Rispondi("sede1"), Rispondi("pw"), Premi("btnRicevi"), Trasferisci(false, t => esito = t)));
			Assert.Contains("ERRORE: Impostazione Errate!", esito);
		}

		[Fact]
		public void NuovoLogin_CambiaUtente_EUscitaChiude()
		{
			Assert.Equal(1, Avvia(Rispondi("sede1"), Rispondi("pw"), Premi("menuNewLogin"), Rispondi("sede2"), Rispondi("pw2"),
				f => Campo<Label>(f, "lblUser").Text == "sede2", Premi("btnUscita"), f => false));
		}
	}
}
