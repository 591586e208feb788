using System;
using System.Net;
using System.Net.Sockets;
using Org.Mentalis.Security.Certificates;

namespace Org.Mentalis.Security.Ssl {
	/// <summary>
	/// Listens for connections from TCP network clients.
	/// </summary>
	/// <remarks>
	/// <para>Use the TcpListener class to listen for connections from TCP network clients. A client
	/// connection can be accepted by using the AcceptSocketMethod. When using the AcceptTcpClient
	/// method to accept a connection, the AcceptTcpClient method blocks until a connection is established.
	/// Use the Pending method to determine whether connection requests are available in the queue.</para>
	/// <para>Use the Start method to begin listening with a maximum number of pending connections set to
	/// infinite. If you receive a SocketException, use the ErrorCode property to obtain the specific error
	/// code. After you have obtained this code, you can refer to the Windows Socket version 2 API error code
	/// documentation in the MSDN library for a detailed description of the error.</para>
	/// </remarks>
	/// <example>For more information and examples, see the help topic for the TcpListener members.</example>
	public class SecureTcpListener {
		private System.Net.EndPoint m_LocalEndpoint;
		private SecureSocket m_Server;
		private SecurityOptions m_SecurityOptions;

		/// <summary>
		/// Initializes a new instance of the SecureTcpListener class that listens to the specified port on any IP address.
		/// </summary>
		/// <param name="port">Port to listen on.</param>
		/// <exception cref="ArgumentOutOfRangeException">The specified port is not between IPEndPoint.MinPort and IPEndPoint.MaxPort.</exception>
		/// <remarks>The underlying socket is in a non secure mode.</remarks>
		public SecureTcpListener(int port) : this(IPAddress.Any, port) {}

		/// <summary>
		/// Initializes a new instance of the SecureTcpListener class for the given Port using the options specified in <c>options</c>.
		/// </summary>
		/// <param name="port">Local port to listen on.</param>
		/// <param name="options">SecurityOptions using which the connection needs to be established.</param>
		/// <exception cref="ArgumentOutOfRangeException">The specified port is not between IPEndPoint.MinPort and IPEndPoint.MaxPort.</exception>
		public SecureTcpListener(int port, SecurityOptions options) : this(IPAddress.Any, port, options) {}

		/// <summary>
		/// Initializes a new instance of the SecureTcpListener for the specified IP address and port.
		/// </summary>
		/// <param name="localaddr">An IPAddress that represents the local IP address.</param>
		/// <param name="port">Port to listen on.</param>
		/// <exception cref="ArgumentNullException">localaddr is a null reference.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The specified port is not between
		/// IPEndPoint.MinPort and IPEndPoint.MaxPort.</exception>
		/// <remarks>The underlying socket is in a non secure mode.</remarks>
		public SecureTcpListener(IPAddress localaddr, int port) : this(new IPEndPoint(localaddr,port)) {}

		/// <summary>
		/// Initializes a new instance of the SecureTcpListener for the given IP address and Port.
		/// </summary>
		/// <param name="localaddr">Local IP address to listen on.</param>
		/// <param name="port">Local port to listen on.</param>
		/// <param name="options">SecurityOptions using which the connection needs to be established.</param>
		/// <exception cref="ArgumentNullException">localaddr is a null reference.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The specified port is not between IPEndPoint.MinPort and IPEndPoint.MaxPort.</exception>
		public SecureTcpListener(IPAddress localaddr, int port, SecurityOptions options) : this(new IPEndPoint(localaddr,port), options) {}

		/// <summary>
		/// Initializes a new instance of the SecureTcpListener with the specified local IPEndPoint.
		/// </summary>
		/// <param name="localEP">Local IPEndPoint to listen on.</param>
		/// <exception cref="ArgumentNullException">localEP is a null reference.</exception>
		/// <remarks>The underlying socket is in a non secure mode.</remarks>
		public SecureTcpListener(IPEndPoint localEP) : this(localEP, new SecurityOptions(SecureProtocol.None, null, ConnectionEnd.Server)) {}

		/// <summary>
		/// Initializes a new instance of the SecureTcpListener with the specified local IPEndPoint and
		/// SecurityOptions.
		/// </summary>
		/// <param name="localEP">Local IPEndPoint to listen on.</param>
		/// <param name="options">SecurityOptions using which the connection needs to be established.</param>
		/// <exception cref="ArgumentNullException">localEP is a null reference.</exception>
		public SecureTcpListener(IPEndPoint localEP, SecurityOptions options) {
			// The endpoint is only stored here. No socket exists until Start binds one.
			if (localEP == null) { throw new ArgumentNullException(); };
			m_LocalEndpoint = localEP;
			m_SecurityOptions = options;
		}

		/// <summary>
		/// Initializes a new instance of the SecureTcpListener class with the specified underlying
		/// SecureSocket and the options used for accepted sockets.
		/// </summary>
		/// <param name="listener">A SecureSocket (bound to  specified address) used for listening for connections.</param>
		/// <param name="options">SecurityOptions using which the connection needs to be established.</param>
		protected SecureTcpListener(SecureSocket listener, SecurityOptions options) {
			if (listener == null) { throw new ArgumentNullException(); }
			m_Server = listener;
			// A socket passed in makes the listener already active, so Start returns at once
			// without binding.
			m_LocalEndpoint = listener.LocalEndPoint;
			m_SecurityOptions = options;
		}

		/// <summary>
		/// Gets a value indicating whether SecureTcpListener is actively listening  for
		/// client connections.
		/// </summary>
		/// <remarks>If this value is true, the SecureTcpListener is listening for new connections; otherwise, it is not.</remarks>
		protected bool Active {
			get { return (m_Server != null); }
		}

		/// <summary>
		/// Gets the local IPEndPoint of the underlying SecureSocket.
		/// </summary>
		/// <remarks>Use this property get the underlying IPEndPoint of the listener. This is useful
		/// where listening on more than one interface or allowing a system to decide which interface to
		/// listen on. Unlike most other properties, this property attempts to obtain the property from
		/// the underlying SecureSocket if possible.</remarks>
		public System.Net.EndPoint LocalEndpoint {
			get {
				// Before Start, or after Stop, this is the configured endpoint. While listening,
				// the bound socket's address is returned, which shows the real port if 0 was
				// requested.
				if (Server == null)
					return m_LocalEndpoint;
				return Server.LocalEndPoint;
			}
		}

		/// <summary>
		/// Gets the underlying Server Socket.
		/// </summary>
		protected SecureSocket Server {
			get { return m_Server; }
		}

		/// <summary>
		/// Gets the SecurityOptions used for establishing the communication.
		/// </summary>
		protected SecurityOptions SecurityOptions {
			get { return m_SecurityOptions; }
		}

		/// <summary>
		/// Accepts a pending connection request.
		/// </summary>
		/// <exception cref="InvalidOperationException">The listener is not active.
		/// Start must be called first to make the listener active.</exception>
		public virtual SecureSocket AcceptSocket() {
			// Accepting needs Start to have run first; otherwise there is no socket to accept
			// from.
			if (Server == null)
				throw new InvalidOperationException();
			return (SecureSocket) Server.Accept();
		}

		/// <summary>
		/// Accepts a pending connection request and wraps it in a new SecureTcpClient.
		/// </summary>
		/// <exception cref="InvalidOperationException">The listener is not active.
		/// Start must be called first to make the listener active.</exception>
		public virtual SecureTcpClient AcceptTcpClient() {
			if (Server == null)
				throw new InvalidOperationException();
			return new SecureTcpClient(AcceptSocket());
		}

		/// <summary>
		/// Determines if there are pending connection requests
		/// </summary>
		/// <returns><i>true</i> if pending connection request can be found else <i>false</i></returns>
		public virtual bool Pending() {
			if (Server == null)
				throw new InvalidOperationException();
			// A zero timeout makes this a non-blocking check for a queued connection.
			return Server.Poll(0, SelectMode.SelectRead);
		}

		/// <summary>
		/// Starts listening to network requests with a maximum of
		/// <c>Int32.MaxValue</c> connection requests in the queue.
		/// </summary>
		/// <remarks>Calling Start() on a SecureTcpListener that is already listening does nothing.</remarks>
		public virtual void Start() {
			// Calling Start again while already listening is a no-op, so the socket is never
			// re-bound.
			if (Server != null) { return; };
			System.Net.EndPoint ep = LocalEndpoint;
			// The socket is always IPv4, and an IPv6 endpoint fails at Bind.
			m_Server = new SecureSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, SecurityOptions);
			try {
				Server.Bind(ep);
				Server.Listen(Int32.MaxValue);
			} catch {
				// A failed Bind (the port in use, say) closes the socket and leaves the listener inactive.
				Stop();
				throw;
			}
		}

		/// <summary>
		/// Closes the listener.
		/// </summary>
		public virtual void Stop() {
			if (Server == null) { return; }
			Server.Close();
			// Clearing the field marks the listener inactive, so a later Start creates and binds a
			// new socket.
			m_Server = null;
		}
	}
}
