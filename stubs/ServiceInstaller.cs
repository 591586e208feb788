// Sostituto semplice di SvcInstaller (il gestore dei servizi di Windows, che qui non c'e'):
// registra il servizio in un file col suo nome nella cartella "services" accanto al programma
// e lo toglie alla disinstallazione. Il servizio vero gira sotto mono-service.
using System.IO;

namespace SvcInstaller
{
	public enum StartType
	{
		SERVICE_DEMAND_START = 3
	}

	public class ServiceInstaller
	{
		static string Cartella
		{
			get { return Path.Combine(Path.GetDirectoryName(typeof(ServiceInstaller).Assembly.Location), "services"); }
		}

		public bool InstallService(string svcPath, string svcName, string svcDispName, StartType tipo, string utente, string password)
		{
			string file = Path.Combine(Cartella, svcName);
			if (File.Exists(file))
				return false;
			Directory.CreateDirectory(Cartella);
			File.WriteAllLines(file, new string[] {
				"Name=" + svcName, "DisplayName=" + svcDispName, "BinaryPath=" + svcPath,
				"StartType=" + tipo, "Account=" + (utente == null ? "LocalSystem" : utente) });
			return true;
		}

		public bool UnInstallService(string svcName)
		{
			string file = Path.Combine(Cartella, svcName);
			if (!File.Exists(file))
				return false;
			File.Delete(file);
			return true;
		}
	}
}
