using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using Org.Mentalis.Security.Ssl;
using Org.Mentalis.Security.Certificates;
using Trasferimenti2.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Trasferimenti2.Tests
{
	public class CommonTests
	{
		[Fact]
		public void ParseInput_RiconosceComandiLunghiESconosciuti()
		{
			Command cmd; string arg;
			Utils._ParseInput("groupdelall gruppo1", out cmd, out arg);
			Assert.Equal(Command.groupdelall, cmd);
			Assert.Equal("gruppo1", arg);
			Utils._ParseInput("pippo", out cmd, out arg);
			Assert.Equal(Command.NULL, cmd);
			Utils._ParseInput("", out cmd, out arg);
			Assert.Equal(Command.blank, cmd);
		}

		[Fact]
		public void ParseVar_SostituisceVariabiliECalcola()
		{
			Hashtable vars = new Hashtable();
			vars["USER"] = "sede1";
			Assert.Equal("sede1 20", Utils._ParseVar("%USER% %MATH_(2+3)*4%", vars));
		}

		[Fact]
		public void Settings_SalvaECaricaUtentiGruppiOperazioni()
		{
			string file = Path.GetTempFileName();
			Settings.Server = new ServerSettings();
			Settings.Server.Users["sede1"] = new ClientConfig("sede1", "pw", "gruppo1", "Sede1", false, true);
			Settings.Server.GrouppoTipi["gruppo1"] = new ArrayList(new string[] { "tipo1" });
			Settings.Server.DbOperations["tipo1"] = new ArrayList(new DbOperation[] { new DbOperation(null, "CREATE TABLE t (a TEXT)", "t") });
			Settings.Save(true, file);
			Settings.Server = new ServerSettings();
			Settings.Load(true, file);
			File.Delete(file);

			ClientConfig cc = (ClientConfig)Settings.Server.Users["sede1"];
			Assert.Equal(Utils._get_string_SHA1("pw"), cc._PASSHASH);
			Assert.Equal("Sede1", cc.Label);
			Assert.True(cc.Active);
			Assert.Equal("tipo1", ((ArrayList)Settings.Server.GrouppoTipi["gruppo1"])[0]);
			Assert.Equal("t", ((DbOperation)((ArrayList)Settings.Server.DbOperations["tipo1"])[0]).TABELLA);
			Settings.Server = new ServerSettings();
		}

		[Fact]
		public void NetHelper_TrasferisceInTlsEVedeLaChiusura()
		{
			Certificate cert = Certificate.CreateFromPfxFile(Settings.Server.CertificatePfx, Settings.Server.CertificatePass);
			SecurityOptions opt = new SecurityOptions(SecureProtocol.Tls1, cert, ConnectionEnd.Server);
			SecureTcpListenerEx listener = new SecureTcpListenerEx(IPAddress.Loopback, 0, opt);
			listener.Start();
			int port = ((IPEndPoint)listener._Server.LocalEndPoint).Port;

			byte[] dati = new byte[60000];
			new Random(1).NextBytes(dati);
			NetHelper server = null;
			Thread t = new Thread(() => {
				server = new NetHelper(new TcpClientEx(listener.AcceptSocket()));
				server._ReceiveTimeout = 5000;
			});
			t.Start();

			NetHelper client;
			Utils.ClientConnect("localhost", port, out client);
			t.Join();

			// la porta occupata: Start fallisce e il listener resta inattivo
			SecureTcpListenerEx occupato = new SecureTcpListenerEx(IPAddress.Loopback, port, opt);
			Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => occupato.Start());
			Assert.Null(occupato._Server);
			listener.Stop();

			client._Invia(new Header(Command.lput, Response.cont), dati, 0, dati.Length);
			Header h; byte[] ricevuti;
			Assert.Equal(dati.Length, server._Ricevi(out h, out ricevuti));
			Assert.Equal(Command.lput, h.Cmd);
			Assert.Equal(dati, ricevuti);

			client.Close();
			Assert.Equal(0, server._Ricevi(out h, out ricevuti));
			server.Close();
		}
	}
}
