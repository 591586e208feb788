using System;
using System.Threading;
using System.IO;
using System.Collections;
using Trasferimenti2.Common;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Org.Mentalis.Security.Ssl;
using Org.Mentalis.Security.Certificates;

using System.ServiceProcess;

namespace Trasferimenti2.NetServer {

	public class SyncSockListener : ServiceBase {
		public static bool closing=false;
		static Thread Listener_Thread=null;
        static ClientService ClientTask;
		static ClientConnectionPool ConnectionPool;

		static bool ContinueProcessing = true;
		static SecureTcpListenerEx listener;
		public static  ArrayList	ClientList	=new ArrayList();
		public static  Hashtable	NumConnPerAddr	=new Hashtable();

		static SyncSockListener() {
			ConsoleEx.WinConsole.Initialize(500, 200);
		}


		public SyncSockListener() {
			CanPauseAndContinue=true;
		}

		protected override void OnStart(string[] args) {
			System.IO.Directory.SetCurrentDirectory(Settings.All._Exe_Dir);
			Settings.Load(true);
			
			ConnectionPool=new ClientConnectionPool();
			Listener_Thread = new Thread(new ThreadStart(Listener_daemon));
			Listener_Thread.Start();
		}
		
		protected override void OnStop() {
			closing=true;
			//Stop and close client task
			ContinueProcessing = false;
			listener.Stop();
			Listener_Thread.Abort();
			ClientTask.Stop();
		}
		
		protected override void OnPause()
		{
			//suspend thread
			ContinueProcessing=false;
			Listener_Thread.Suspend();
		}
		
		protected override void OnContinue()
		{
			//Resume the thread
			ContinueProcessing=true;
			Listener_Thread.Resume();
		}

		public static void StartListening(string port) {
			Settings.Load(true);

			ConsoleEx.WinConsole.WriteLine("- Trasferimenti Server "+Settings.All.Version+"\n");

			ConsoleEx.WinConsole.WriteLine("\nPremi Invio per terminare...\n");

			if (port!=null && port.Length>0) 
				Settings.Server.Port=Int32.Parse(port);

			ConnectionPool=new ClientConnectionPool();
			Listener_Thread = new Thread(new ThreadStart(Listener_daemon));
			Listener_Thread.Start();

			Console.ReadLine();
			Debug.PrintMsg("interrotto");

			ContinueProcessing = false;
			Debug.PrintMsg("suspend listener");
			try {
				Listener_Thread.Suspend();
			}
			catch (System.Exception e) {
				Debug.PrintMsg(e);
				throw e;
			}
			ConsoleEx.WinConsole.ReadLine();

			Debug.PrintMsg("resume listener");
			ContinueProcessing = true;
			Listener_Thread.Resume();

			ConsoleEx.WinConsole.ReadLine();
			Debug.PrintMsg("stop listener");
			ContinueProcessing = false;

			ClientTask.Stop();

			listener.Stop();
			Listener_Thread.Abort();

			ClientTask.Stop();
		}

		public static  void Listener_daemon() {
			Debug.PrintMsg("Listener_Daemon started...");

            ClientTask = new ClientService(ConnectionPool);
			ClientTask.Start();

//create a certificate
Certificate cert=Certificate.CreateFromPfxFile(Settings.Server.CertificatePfx, Settings.Server.CertificatePass);

// secure the connection using TLS 1.0, as a server.
SecurityOptions options = new SecurityOptions(
   SecureProtocol.Tls1,
      cert, 
      ConnectionEnd.Server, 
      CredentialVerification.None, 
      null, 
      "server", 
      SecurityFlags.Default, 
      SslAlgorithms.ALL, 
      null);

options.VerificationType = CredentialVerification.None;

      		listener = new SecureTcpListenerEx(IPAddress.Any, Settings.Server.Port, options);

			listener.Start();

			Debug.PrintMsg("Waiting for a connection...");

			while (ContinueProcessing) {
				TcpClientEx tcpsock=null;

				try {
					tcpsock=new TcpClientEx(listener.AcceptSocket());
				
					if (tcpsock!=null && tcpsock._Socket!=null) {
						if (NumConnPerAddr[((IPEndPoint)tcpsock._RemoteEndPoint).Address]==null || (int)NumConnPerAddr[((IPEndPoint)tcpsock._RemoteEndPoint).Address]<Settings.Server.MaxConnPerAddr) {
							
							Debug.PrintMsg("("+tcpsock._RemoteEndPoint+") accepted!");

							ClientHandler clientHandler= new ClientHandler(tcpsock);

							ConnectionPool.Enqueue(clientHandler);
							ClientList.Add(clientHandler);

							if (NumConnPerAddr[((IPEndPoint)tcpsock._RemoteEndPoint).Address]!=null) 
								NumConnPerAddr[((IPEndPoint)tcpsock._RemoteEndPoint).Address]=(int)NumConnPerAddr[((IPEndPoint)tcpsock._RemoteEndPoint).Address]+1;
							else
								NumConnPerAddr[((IPEndPoint)tcpsock._RemoteEndPoint).Address]=1;
							
						}
						else
						{
							Debug.PrintMsg("("+tcpsock._RemoteEndPoint+") refused! Too many connections: "+Settings.Server.MaxConnPerAddr);
							tcpsock.Close();
						}					
					}
					else
						Debug.PrintMsg("handler=null");

					Thread.Sleep(100);
				}
				catch(System.Exception e1) {
					Debug.PrintMsg(e1.ToString());
					Thread.Sleep(100);
				}
			}

			listener.Stop();
			ClientTask.Stop();
			Debug.PrintMsg("Listener_Daemon stopped...");
		}
	}
}
