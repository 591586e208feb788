// Sostituto di Org.Mentalis.Security (la libreria TLS da cui viene il listener in src/Org, non
// disponibile qui): i soli membri chiamati dal programma, con il TLS del framework (SslStream).
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Org.Mentalis.Security.Certificates;

namespace Org.Mentalis.Security.Certificates
{
	public class Certificate
	{
		internal X509Certificate2 X509;

		Certificate(X509Certificate2 cert) { X509 = cert; }

		public static Certificate CreateFromPfxFile(string file, string password)
		{
			return new Certificate(new X509Certificate2(file, password));
		}
	}
}

namespace Org.Mentalis.Security.Ssl
{
	[Flags]
	public enum SecureProtocol { None = 0, Tls1 = 2 }

	public enum ConnectionEnd { Client, Server }

	public enum CredentialVerification { Auto, None }

	public enum SecurityFlags { Default }

	public enum SslAlgorithms { ALL }

	public class SecurityOptions
	{
		public SecureProtocol Protocol;
		public Certificate Certificate;
		public ConnectionEnd Entity;
		public CredentialVerification VerificationType;
		public string CommonName;

		public SecurityOptions(SecureProtocol protocol, Certificate cert, ConnectionEnd entity)
			: this(protocol, cert, entity, CredentialVerification.Auto, null, null, SecurityFlags.Default, SslAlgorithms.ALL, null) {}

		public SecurityOptions(SecureProtocol protocol, Certificate cert, ConnectionEnd entity, CredentialVerification verifyType,
			Delegate verifier, string commonName, SecurityFlags flags, SslAlgorithms allowed, Delegate requestHandler)
		{
			Protocol = protocol;
			Certificate = cert;
			Entity = entity;
			VerificationType = verifyType;
			CommonName = commonName;
		}
	}

	public class SecureSocket
	{
		readonly Socket socket;
		readonly SecurityOptions options;
		internal Stream Stream;

		public SecureSocket(AddressFamily af, SocketType type, ProtocolType proto, SecurityOptions options)
			: this(new Socket(af, type, proto), options) {}

		SecureSocket(Socket socket, SecurityOptions options)
		{
			this.socket = socket;
			this.options = options;
		}

		public bool Connected { get { return socket.Connected; } }
		public EndPoint LocalEndPoint { get { return socket.LocalEndPoint; } }
		public EndPoint RemoteEndPoint { get { return socket.RemoteEndPoint; } }
		internal Socket Socket { get { return socket; } }

		public void Bind(EndPoint ep) { socket.Bind(ep); }
		public void Listen(int backlog) { socket.Listen(backlog); }
		public bool Poll(int microSeconds, SelectMode mode) { return socket.Poll(microSeconds, mode); }

		public SecureSocket Accept()
		{
			SecureSocket s = new SecureSocket(socket.Accept(), options);
			s.Avvia();
			return s;
		}

		public void Connect(EndPoint ep)
		{
			socket.Connect(ep);
			Avvia();
		}

		public void Close()
		{
			if (Stream != null)
				Stream.Close();
			socket.Close();
		}

		/// <summary>
		/// Apre lo stream della connessione, in TLS (handshake compreso) se il protocollo non e' None.
		/// </summary>
		void Avvia()
		{
			Stream = new NetworkStream(socket, true);
			if (options.Protocol == SecureProtocol.None)
				return;
			SslStream ssl = new SslStream(new RecordStream(Stream), false, Verifica);
			Stream = ssl;
			try
			{
				if (options.Entity == ConnectionEnd.Server)
					ssl.AuthenticateAsServer(options.Certificate.X509, false, SslProtocols.Tls, false);
				else
					ssl.AuthenticateAsClient(options.CommonName, null, SslProtocols.Tls, false);
			}
			catch
			{
				Close();
				throw;
			}
		}

		bool Verifica(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errori)
		{
			return options.VerificationType == CredentialVerification.None || errori == SslPolicyErrors.None;
		}

		/// <summary>
		/// Legge dal socket un record TLS alla volta, cosi' lo SslStream non tiene record
		/// gia' letti nascosti dietro un socket vuoto.
		/// </summary>
		class RecordStream : Stream
		{
			readonly Stream inner;
			readonly byte[] testa = new byte[5];
			int posTesta = 5;
			int resto = 0;

			public RecordStream(Stream inner) { this.inner = inner; }

			public override int Read(byte[] buffer, int offset, int count)
			{
				if (posTesta == testa.Length && resto == 0)
				{
					for (int letti = 0; letti < testa.Length; )
					{
						int n = inner.Read(testa, letti, testa.Length - letti);
						if (n == 0)
							return 0;
						letti += n;
					}
					posTesta = 0;
					resto = (testa[3] << 8) | testa[4];
				}
				if (posTesta < testa.Length)
				{
					int n = Math.Min(count, testa.Length - posTesta);
					Buffer.BlockCopy(testa, posTesta, buffer, offset, n);
					posTesta += n;
					return n;
				}
				int r = inner.Read(buffer, offset, Math.Min(count, resto));
				resto -= r;
				return r;
			}

			public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
			public override void Flush() { inner.Flush(); }
			public override void Close() { inner.Close(); base.Close(); }
			public override bool CanRead { get { return true; } }
			public override bool CanWrite { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
		}
	}

	public class SecureNetworkStream
	{
		readonly SecureSocket socket;
		readonly byte[] buffer = new byte[32768];
		int pos = 0, len = 0;

		internal SecureNetworkStream(SecureSocket socket) { this.socket = socket; }

		public bool CanRead { get { return socket.Stream.CanRead; } }
		public bool CanWrite { get { return socket.Stream.CanWrite; } }

		/// <summary>
		/// Vero se ci sono byte gia' decifrati o se il socket e' leggibile (dati, o chiusura del peer).
		/// </summary>
		public bool DataAvailable
		{
			get { return pos < len || socket.Poll(0, SelectMode.SelectRead); }
		}

		public int Read(byte[] dest, int offset, int count)
		{
			if (pos == len)
			{
				pos = 0;
				len = socket.Stream.Read(buffer, 0, buffer.Length);
				if (len == 0)
					return 0;
			}
			int n = Math.Min(count, len - pos);
			Buffer.BlockCopy(buffer, pos, dest, offset, n);
			pos += n;
			return n;
		}

		public void Write(byte[] data, int offset, int count)
		{
			lock (this)
			{
				socket.Stream.Write(data, offset, count);
				socket.Stream.Flush();
			}
		}

		public void Close() { socket.Close(); }
	}

	public class SecureTcpClient
	{
		SecureNetworkStream stream = null;

		protected SecureSocket Client { get; set; }
		protected bool Active { get; set; }
		protected bool CleanedUp { get; set; }

		protected SecureTcpClient() {}

		public SecureTcpClient(SecurityOptions options)
		{
			Client = new SecureSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, options);
		}

		public SecureTcpClient(IPEndPoint localEP, SecurityOptions options) : this(options)
		{
			Client.Bind(localEP);
		}

		public SecureTcpClient(string hostname, int port, SecurityOptions options) : this(options)
		{
			foreach (IPAddress ip in Dns.GetHostAddresses(hostname))
			{
				if (ip.AddressFamily != AddressFamily.InterNetwork)
					continue;
				Client.Connect(new IPEndPoint(ip, port));
				Active = true;
				return;
			}
			throw new SocketException((int)SocketError.HostNotFound);
		}

		public SecureTcpClient(SecureSocket socket)
		{
			Client = socket;
			Active = true;
		}

		public SecureNetworkStream GetStream()
		{
			if (stream == null)
				stream = new SecureNetworkStream(Client);
			return stream;
		}

		public int ReceiveBufferSize { get { return Client.Socket.ReceiveBufferSize; } }

		public int ReceiveTimeout
		{
			get { return Client.Socket.ReceiveTimeout; }
			set { Client.Socket.ReceiveTimeout = value; }
		}

		public void Close()
		{
			if (Client != null)
				Client.Close();
			Active = false;
			CleanedUp = true;
		}
	}
}
