using System.Net;
using System.Threading;
using Trasferimenti2.Common;

namespace Trasferimenti2.NetServer
{
	/// <summary>
	/// Gruppo di thread che servono a turno i client in coda nel pool.
	/// </summary>
	public class ClientService
	{
		private ClientConnectionPool ConnectionPool;
		private Thread[] Threads = null;
		private bool ContinueProcess = false;

		public ClientService(ClientConnectionPool ConnectionPool)
		{
			this.ConnectionPool = ConnectionPool;
		}

		public void Start()
		{
			ContinueProcess = true;
			Threads = new Thread[Settings.Server._NUM_OF_THREADS];
			for (int i = 0; i < Threads.Length; i++)
			{
				Threads[i] = new Thread(new ThreadStart(Process));
				Threads[i].IsBackground = true;
				Threads[i].Start();
			}
		}

		private void Process()
		{
			while (ContinueProcess)
			{
				ClientHandler client = null;
				lock (ConnectionPool.SyncRoot)
				{
					if (ConnectionPool.Count > 0)
						client = ConnectionPool.Dequeue();
				}

				if (client == null)
				{
					Thread.Sleep(100);
					continue;
				}

				client.Process();

				if (client.Alive)
				{
					ConnectionPool.Enqueue(client);
					continue;
				}

				// il client ha chiuso: libera il suo posto
				lock (SyncSockListener.ClientList.SyncRoot)
					SyncSockListener.ClientList.Remove(client);
				lock (SyncSockListener.NumConnPerAddr.SyncRoot)
				{
					IPAddress addr = ((IPEndPoint)client._RemoteEndPoint).Address;
					if (SyncSockListener.NumConnPerAddr[addr] != null)
					{
						int n = (int)SyncSockListener.NumConnPerAddr[addr] - 1;
						if (n > 0)
							SyncSockListener.NumConnPerAddr[addr] = n;
						else
							SyncSockListener.NumConnPerAddr.Remove(addr);
					}
				}
			}
		}

		public void Stop()
		{
			ContinueProcess = false;
			if (Threads == null)
				return;
			foreach (Thread t in Threads)
				t.Join(Settings.Server.Timeout * 2);
		}
	}
}
