using System.Net;
using System.Net.Sockets;
using Org.Mentalis.Security.Ssl;

using Trasferimenti2.Common;

namespace Trasferimenti2.Common
{
	/// <summary>
	/// Descrizione di riepilogo per SecureTcpListenerEx.
	/// </summary>
	public class SecureTcpListenerEx : SecureTcpListener
	{
		public SecureTcpListenerEx(IPAddress ipa, int port, SecurityOptions sec) : base(ipa,port,sec) {}
		/// <summary>
		/// Exposes the protected listening socket, which is null until Start is called and again
		/// after Stop.
		/// </summary>
		public SecureSocket _Server { get { return base.Server;} }
	}
}
