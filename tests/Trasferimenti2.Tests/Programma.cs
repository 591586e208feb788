using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Trasferimenti2.Common;

namespace Trasferimenti2.Tests
{
	/// <summary>
	/// Avvia Trasferimenti2.exe sotto mono come lo avvia l'utente, dalla cartella del programma.
	/// </summary>
	class Programma : IDisposable
	{
		public readonly Process P;
		readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

		public Programma(params string[] args)
		{
			ProcessStartInfo si = new ProcessStartInfo("mono", "Trasferimenti2.exe " + string.Join(" ", args));
			si.WorkingDirectory = Settings.All._Exe_Dir;
			si.EnvironmentVariables["ODBCSYSINI"] = Settings.All._Exe_Dir;
			si.UseShellExecute = false;
			si.RedirectStandardInput = si.RedirectStandardOutput = si.RedirectStandardError = true;
			P = Process.Start(si);
			P.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			P.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			P.BeginOutputReadLine();
			P.BeginErrorReadLine();
		}

		public string Output { get { lock (output) return output.ToString(); } }

		/// <summary>
		/// Scrive le righe sullo standard input, lo chiude e attende la fine; restituisce l'output.
		/// </summary>
		public static string Esegui(string input, params string[] args)
		{
			using (Programma p = new Programma(args))
			{
				p.P.StandardInput.Write(input);
				p.P.StandardInput.Close();
				if (!p.P.WaitForExit(60000))
					throw new System.TimeoutException(p.Output);
				p.P.WaitForExit();
				return p.Output;
			}
		}

		/// <summary>
		/// Gli argomenti di -console verso il server su questa macchina.
		/// </summary>
		public static string[] Console(int porta, string utente, string pass)
		{
			return new string[] { "-console", "-host", "localhost", "-port", porta.ToString(), "-user", utente, "-pass", pass };
		}

		/// <summary>
		/// Una sessione della console come admin (password vuota); restituisce l'output.
		/// </summary>
		public static string Admin(int porta, string input)
		{
			return Esegui(input, Console(porta, "admin", "\"\""));
		}

		/// <summary>
		/// Avvia un server sulla porta, con le impostazioni salvate cancellate se richiesto.
		/// </summary>
		public static Programma Server(int porta, bool nuovo)
		{
			if (nuovo)
				File.Delete(Settings.Server.SettingsFile);
			Programma s = new Programma("-server", "-port", porta.ToString());
			s.Attendi("Waiting for a connection");
			return s;
		}

		/// <summary>
		/// Una sessione admin aperta che lascia al server una sola connessione per indirizzo, la
		/// sua: chi si collega dopo viene chiuso durante il login.
		/// </summary>
		public static Programma SolaConnessione(int porta)
		{
			Programma p = new Programma(Console(porta, "admin", "\"\""));
			p.P.StandardInput.Write("rset MaxConnPerAddr\n1\n");
			p.Attendi("MaxConnPerAddr 1");
			return p;
		}

		/// <summary>
		/// Attende, al piu' 10 secondi, che l'output contenga il testo.
		/// </summary>
		void Attendi(string testo)
		{
			for (int i = 0; i < 100 && !Output.Contains(testo); i++)
				Thread.Sleep(100);
		}

		/// <summary>
		/// Le tre pressioni di Invio del server (sospende, riprende, ferma), poi la fine dello
		/// standard input, che chiude una console.
		/// </summary>
		public void Dispose()
		{
			if (!P.HasExited)
			{
				try { P.StandardInput.Write("\n\n\n"); P.StandardInput.Close(); } catch { }
				if (!P.WaitForExit(15000))
					P.Kill();
			}
		}
	}
}
