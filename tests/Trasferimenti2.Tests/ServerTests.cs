using System.Diagnostics;
using System.IO;
using System.Threading;
using Trasferimenti2.Common;
using Xunit;

namespace Trasferimenti2.Tests
{
	public class ServerTests
	{
		static string Console(int porta, string utente, string pass, string input)
		{
			return Programma.Esegui(input, Programma.Console(porta, utente, pass));
		}

		static string Cartella()
		{
			string d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(d);
			return d;
		}

		[Fact]
		public void Console_Admin_GestisceUtentiConnessioniOperazioniGruppiImpostazioniEFile()
		{
			string dir = Cartella(), file = Path.Combine(dir, "db.mdb");
			File.WriteAllText(file, "contenuto del database");
			using (Programma.Server(11611, true))
			{
				string o = Programma.Admin(11611, DatabaseTests.Configura +
					"userlist sede1\nconnadd c1\nDriver={SQLite3};Database=x.db\nconnlist\noplist tipo1\ngrouplist gruppo1\n" +
					"rset BaseDestDir\n" + dir + "\nrsave\nrload\nrset\nrsetall\nlset Timeout\n7000\nlsetall\n" +
					"rcd " + dir + "\nrdir\nlcd " + dir + "\nldir\nstatus\nblank\n" +
					"actas sede1\nlput " + file + "\nlget " + dir + "/scaricato.mdb\n" +
					"rfile " + dir + "/rfile.mdb\nlput " + file + "\n" +
					"conndel c1\nopdel tipo1\n0\ngroupdel gruppo1\n0\nopdelall tipo1\ngroupdelall gruppo1\nconnlist\noplist\ngrouplist\nuserdel sede1\nuserlist\nquit\n");
				Assert.Contains("sede1 |   True |       |    gruppo1 |                Sede1", o);
				Assert.Contains("c1 | Driver={SQLite3};Database=x.db", o);
				Assert.Contains("tipo1 |    1 |          x |                 dati | INSERT INTO", o);
				Assert.Contains("gruppo1 |    0 |           tipo1", o);
				Assert.Contains("BaseDestDir   * " + dir, o);
				Assert.Contains("BufferInvio   * 32768", o);
				Assert.Contains("Timeout 7000", o);
				Assert.Contains("db.mdb", o);
				Assert.Contains("127.0.0.1 |     1", o);
				Assert.Contains("success", o);
				Assert.Contains("Uscita", o);
				Assert.Equal(1, o.Split(new[] { "c1 | Driver" }, 0).Length - 1);
				Assert.DoesNotContain("sede1 |   True", o.Substring(o.LastIndexOf("PassHash")));
			}
			Assert.Equal("contenuto del database", File.ReadAllText(Path.Combine(dir, "Sede1", "DaFuori.mdb")));
			Assert.Equal("contenuto del database", File.ReadAllText(Path.Combine(dir, "scaricato.mdb")));
			Assert.Equal("contenuto del database", File.ReadAllText(Path.Combine(dir, "rfile.mdb")));
			Directory.Delete(dir, true);
		}

		[Fact]
		public void Console_Utente_Password_Aiuto_Kick_Login()
		{
			using (Programma.Server(11612, true))
			{
				Programma.Admin(11612, DatabaseTests.Configura + "useractive sede1\nuseractive sede1\npass sede1\nnuova\nnuova\nquit\n");
				Assert.Contains("Login fallito!", Console(11612, "sede1", "pw", "quit\n"));
				Assert.Contains("Login fallito!", Console(11612, "admin", "sbagliata", ""));

				string o = Console(11612, "sede1", "nuova", "help\nstatus\nquit\n");
				Assert.Contains("Login riuscito", o);
				Assert.Contains("dbget\t", o);
				Assert.DoesNotContain("useradd\t", o);
				Assert.Contains("Comando sconosciuto", o);

				using (Programma utente = new Programma(Programma.Console(11612, "sede1", "nuova")))
				{
					Thread.Sleep(3000);
					o = Programma.Admin(11612, "kick 0\nstatus\nuser sede1\nnuova\nblank\nquit\n");
					Assert.Contains("sede1> ", o);
					Assert.DoesNotContain("127.0.0.1 |     2", o);
					utente.P.StandardInput.WriteLine("lput " + Settings.All._Exe_FullName);
					utente.P.StandardInput.WriteLine("help");
					Assert.True(utente.P.WaitForExit(10000));
					Assert.DoesNotContain("_InviaFile", utente.Output);
				}

				// una password lunga quanto _MaxPassChar, battuta o passata con -pass
				string lunga = new string('n', Settings.All._MaxPassChar);
				Programma.Admin(11612, "pass sede1\n" + lunga + "\n" + lunga + "\nquit\n");
				Assert.Contains("Login riuscito", Console(11612, "sede1", lunga, "quit\n"));
			}
		}

		/// <summary>
		/// Un comando al server tmux dei test; restituisce il suo output.
		/// </summary>
		static string Tmux(string args)
		{
			ProcessStartInfo si = new ProcessStartInfo("tmux", "-L trasferimenti2-test " + args);
			si.UseShellExecute = false;
			si.RedirectStandardOutput = true;
			using (Process p = Process.Start(si))
			{
				string o = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return o;
			}
		}

		static string Schermo(string atteso)
		{
			string o = "";
			for (int i = 0; i < 100 && !o.Contains(atteso); i++, Thread.Sleep(100))
				o = Tmux("capture-pane -p -t t");
			return o;
		}

		[Fact]
		public void Console_InUnTerminale_PasswordNascostaEComandiComeBattuti()
		{
			using (Programma.Server(11615, true))
			{
				Programma.Admin(11615, DatabaseTests.Configura + "quit\n");
				Tmux("new-session -d -s t -x 100 -y 40 -c " + Settings.All._Exe_Dir + " 'mono Trasferimenti2.exe -console -host localhost -port 11615 -user sede1; sleep 60'");
				Schermo("password:");
				Tmux("send-keys -t t pw Enter");
				Schermo("sede1>");
				Tmux("send-keys -t t lset Enter");
				string o = Schermo("Timeout");
				Tmux("kill-server");
				Assert.Contains("Digitare la password: **\n", o);
				Assert.Contains("Timeout   * 5000", o);
			}
		}

		[Fact]
		public void Send_Batch_EPostiLiberatiOltreMaxConnPerAddr()
		{
			string dir = Cartella(), file = Path.Combine(dir, "db.mdb");
			File.WriteAllText(file, "sede1 invia");
			using (Programma.Server(11613, true))
			{
				Programma.Admin(11613, DatabaseTests.Configura + "rset BaseDestDir\n" + dir + "\nquit\n");
				Assert.Contains("specificare la password", Programma.Esegui("", "-send", file, "-host", "localhost", "-port", "11613", "-user", "sede1"));
				Assert.Contains("specificare l'utente", Programma.Esegui("", "-send", file, "-host", "localhost", "-port", "11613", "-pass", "pw"));
				for (int i = 0; i < 4; i++)
				{
					Assert.Contains("Login riuscito", Programma.Esegui("", "-send", file, "-host", "localhost", "-port", "11613", "-user", "sede1", "-pass", "pw"));
					Assert.Contains("Login riuscito", Console(11613, "sede1", "pw", "quit\n"));
				}
				using (Programma.SolaConnessione(11613))
					Assert.Contains("Login fallito!", Programma.Esegui("", "-send", file, "-host", "localhost", "-port", "11613", "-user", "sede1", "-pass", "pw"));
			}
			Assert.Equal("sede1 invia", File.ReadAllText(Path.Combine(dir, "Sede1", "DaFuori.mdb")));
			Directory.Delete(dir, true);
		}

		[Fact]
		public void Server_InvioSospendeRiprendeEFerma()
		{
			using (Programma s = Programma.Server(11614, true))
			{
				s.P.StandardInput.WriteLine();
				Thread.Sleep(500);
				using (Programma c = new Programma(Programma.Console(11614, "admin", "\"\"")))
				{
					c.P.StandardInput.WriteLine("quit");
					Assert.False(c.P.WaitForExit(3000));
					s.P.StandardInput.WriteLine();
					Assert.True(c.P.WaitForExit(10000));
					Assert.Contains("Login riuscito", c.Output);
				}
				s.P.StandardInput.WriteLine();
				Assert.True(s.P.WaitForExit(10000));
			}
		}

		[Fact]
		public void Servizio_SottoMonoService_PausaContinuaStop()
		{
			File.Delete(Settings.Server.SettingsFile);
			string lck = Path.GetTempFileName();
			File.Delete(lck);
			ProcessStartInfo si = new ProcessStartInfo("mono-service", "-l:" + lck + " -d:. Trasferimenti2.exe -runservice");
			si.WorkingDirectory = Settings.All._Exe_Dir;
			si.UseShellExecute = false;
			Process.Start(si).WaitForExit();
			for (int i = 0; i < 50 && !File.Exists(lck); i++) Thread.Sleep(100);
			string pid = File.ReadAllText(lck).Trim();
			Thread.Sleep(1000);

			Assert.Contains("Login riuscito", Programma.Admin(11000, "quit\n"));
			Process.Start("kill", "-USR1 " + pid).WaitForExit();
			Thread.Sleep(500);
			using (Programma c = new Programma(Programma.Console(11000, "admin", "\"\"")))
			{
				c.P.StandardInput.WriteLine("quit");
				Assert.False(c.P.WaitForExit(3000));
				Process.Start("kill", "-USR2 " + pid).WaitForExit();
				Assert.True(c.P.WaitForExit(10000));
				Assert.Contains("Login riuscito", c.Output);
			}
			Process.Start("kill", "-TERM " + pid).WaitForExit();
			for (int i = 0; i < 100 && File.Exists(lck); i++) Thread.Sleep(100);
			Assert.False(File.Exists(lck));
		}
	}
}
