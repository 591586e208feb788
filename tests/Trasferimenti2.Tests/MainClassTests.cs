using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Trasferimenti2.Common;
using Xunit;

namespace Trasferimenti2.Tests
{
	public class MainClassTests
	{
		/// <summary>
		/// Chiama MainClass.Main come fa il programma, raccogliendo quello che scrive.
		/// </summary>
		internal static int Main(out string output, params string[] args)
		{
			TextWriter outPrima = Console.Out;
			TextReader inPrima = Console.In;
			StringWriter sw = new StringWriter();
			Console.SetOut(sw);
			Console.SetIn(new StringReader(""));
			try
			{
				return (int)typeof(Settings).Assembly.EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(outPrima);
				Console.SetIn(inPrima);
				output = sw.ToString();
			}
		}

		[Fact]
		public void Help_StampaUsoEdEsceCon1()
		{
			string output;
			Assert.Equal(1, Main(out output, "-help"));
			Assert.Contains("Uso:", output);
			Assert.Contains("-console [-host HOST]", output);
			Assert.Equal(1, Main(out output, "-send"));
			Assert.Contains("Uso:", output);
		}

		[Fact]
		public void InstallUninstall_RegistraETogliIlServizio()
		{
			string output;
			string file = Path.Combine(Settings.All._Exe_Dir, "services", Settings.Server.ServiceName);
			Main(out output, "-uninstall");

			Assert.Equal(0, Main(out output, "-install", "-user", "utente", "-pass", "segreta"));
			string registro = File.ReadAllText(file);
			Assert.Contains(Settings.All._Exe_FullName + " -runservice", registro);
			Assert.Contains("utente", registro);
			Assert.DoesNotContain("segreta", registro);

			Assert.Equal(0, Main(out output, "-uninstall"));
			Assert.False(File.Exists(file));
		}

		[Fact]
		public void Finestra_AnnullaOSedeVuotaEsce_SecondoAvvioLasciaIlPrimo_IlServerNonConta()
		{
			File.Delete(Settings.Client.SettingsFile);
			foreach (string tasto in new string[] { "Escape", "Return" })
				using (Programma p = new Programma("-winclient"))
				{
					Thread.Sleep(3000);
					Process.Start("xdotool", "key " + tasto).WaitForExit();
					Assert.True(p.P.WaitForExit(10000));
				}

			using (Programma.Server(11631, false))
			using (Programma primo = new Programma("-winclient"))
			{
				Thread.Sleep(3000);
				using (Programma secondo = new Programma("-winclient"))
				{
					Assert.True(secondo.P.WaitForExit(10000));
					Assert.Equal(1, secondo.P.ExitCode);
				}
				Assert.False(primo.P.HasExited);
				primo.P.Kill();
			}
		}
	}
}
