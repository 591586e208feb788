using System.Collections;
using Trasferimenti2.Common;

namespace Trasferimenti2.NetServer
{
	public class ClientConnectionPool
	{
		private Queue SyncdQ=Queue.Synchronized(new Queue());

		public void Enqueue(ClientHandler client) {
			SyncdQ.Enqueue(client);
		}

		public ClientHandler Dequeue() {
			return (ClientHandler)SyncdQ.Dequeue();
		}

		public int Count {
			get {
				return SyncdQ.Count;
			}
		}

		public object SyncRoot { 
			get { 
				return SyncdQ.SyncRoot; 
			}
		}
	}
}
