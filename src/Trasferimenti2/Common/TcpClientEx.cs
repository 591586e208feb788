using System;
using System.Text;

using System.Net.Sockets;
using System.Net;
using Org.Mentalis.Security.Ssl;

namespace Trasferimenti2.Common
{
	/// <summary>
	/// Summary description for TcpClientEx.
	/// </summary>
	public class TcpClientEx : SecureTcpClient
	{
		public TcpClientEx(SecureSocket socket)
		{
			this.CleanedUp = false;
			this.Client = socket;
			this.Active = true;
		}

		public TcpClientEx() : base(sec) { /* empty*/ }
		public TcpClientEx(System.Net.IPEndPoint localEP) : base(localEP, sec) { /* empty */ }
		public TcpClientEx(string hostname, int port) : base(hostname, port, CreateOptions(hostname)) { /* empty */ }

		static SecurityOptions sec = CreateOptions("client");

		private static SecurityOptions CreateOptions(string commonName)
		{
			return new SecurityOptions(SecureProtocol.Tls1, null, ConnectionEnd.Client,
				CredentialVerification.Auto, null, commonName, SecurityFlags.Default, SslAlgorithms.ALL, null);
		}

		public SecureSocket _Socket {
			get {
				return this.Client;
			}
		}
		public EndPoint _LocalEndPoint {
			get {
				return this.Client.LocalEndPoint;
			}
		}
		public EndPoint _RemoteEndPoint {
			get {
				return this.Client.RemoteEndPoint;
			}
		}
	}

	/// <summary>
	/// Helper class to facilitate transfers
	/// </summary>
	public class NetHelper
	{
		public bool _CanRead {
			get {
				return networkStream.CanRead;
			}
		}
		public bool _CanWrite {
			get {
				return networkStream.CanWrite;
			}
		}
		public int _ReceiveBufferSize {
			get {
				return tcpClient.ReceiveBufferSize;
			}
		}
		public int _ReceiveTimeout {
			get {
				return tcpClient.ReceiveTimeout;
			}
			set {
				tcpClient.ReceiveTimeout = value;
			}
		}
		public SecureSocket _Socket {
			get {
				return tcpClient._Socket;
			}
		}
		public SecureNetworkStream _Stream {
			get {
				return networkStream;
			}
		}
		public TcpClientEx _TcpClientEx {
			get {
				return tcpClient;
			}
		}

		SecureNetworkStream networkStream = null;
		TcpClientEx tcpClient = null;

		public NetHelper(TcpClientEx sock)
		{
			tcpClient = sock;

			networkStream = tcpClient.GetStream();
		}
		public void Close()
		{
			if (networkStream != null)
			{
				networkStream.Close();
			}
			networkStream = null;

			if (tcpClient != null)
			{
				tcpClient.Close();
			}
			tcpClient = null;
		}
		~NetHelper()
		{
			this.Close();
		}


		public void _Invia(Header Head, byte[] Data, int start, int count)
		{
			if (count - start < 0 || (Data != null && count - start > Data.Length))
			{
				throw new Exception("Data error...");
			}
			System.IO.MemoryStream m = null;
			if (count - start > 0 && Data != null && Data.Length > 0)
			{
				// Data must not be longer than 2^32 bytes
				if (Settings.All._Compression)
				{
					m = new System.IO.MemoryStream();

					ICSharpCode.SharpZipLib.GZip.GZipOutputStream gzo = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(m);

					gzo.Write(Data, start, count);

					gzo.Finish();
					byte[] buff = m.ToArray();

					Utils._Invia_Raw(this, Head, buff);
				}
				else
				{
					m = new System.IO.MemoryStream(Data, start, count);
					Utils._Invia_Raw(this, Head, m.ToArray());
				}
			}
			else
			{
				Utils._Invia_Raw(this, Head, null);
			}
		}
		public void _Invia(Header Head, object Data)
		{
			byte[] bytes = null;
			if (Data != null)
			{
				bytes = System.Text.Encoding.Unicode.GetBytes(Data.ToString());
				this._Invia(Head, bytes, 0, bytes.Length);
				return;
			}
			this._Invia(Head, null, 0, 0);
		}


		public int _Ricevi(out Header Head, out byte[] Data)
		{
			int cont = Utils._Ricevi_Raw(this, out Head, out Data);
			if (cont > 0 && Data != null && Data.Length > 0)
			{
				// Data must not be longer than 2^32 bytes
				if (Settings.All._Compression)
				{
					System.IO.MemoryStream m = new System.IO.MemoryStream(Data);
					ICSharpCode.SharpZipLib.GZip.GZipInputStream gzi = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(m);

					System.IO.MemoryStream outstr= new System.IO.MemoryStream();
					int b = -1;
					cont = 0;
					while ((b = gzi.ReadByte()) != -1)
					{
						outstr.WriteByte((byte)b);
						cont++;
					}
					Data = outstr.ToArray();
				}
			}
			return cont;
		}
		public int _Ricevi(out Header Head, out string Data)
		{
			byte[] buff = null;
			int tot = this._Ricevi(out Head, out buff);
			if (buff != null)
			{
				// Data must not be longer than 2^32 bytes
				Data = System.Text.Encoding.Unicode.GetString(buff);
			}
			else
			{
				Data = null;
			}
			return tot;
		}

	}


	/// <summary>
	/// Summary description for Utils.
	/// </summary>
	public class Utils
	{
		public static string SetVar(string varname, string valore, Type tset)
		{
			string ret = null;
			object obj = null;
			System.Reflection.FieldInfo[] infos = null;

			if (tset == typeof(AllSettings))
			{
				ret += "All:\n";
				obj = Settings.All;
			}
			else if (tset == typeof(ClientSettings))
			{
				ret += "Client:\n";
				obj = Settings.Client;
			}
			else if (tset == typeof(ServerSettings))
			{
				ret += "Server:\n";
				obj = Settings.Server;
			}
			else
			{
				return ret;
			}

			if (varname == null || varname.Length == 0)
			{
				ret += string.Format("{0,-15} {1,-3} {2,-10}\n", "Name", "Ser", "Value");
				infos = tset.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				foreach (System.Reflection.FieldInfo fi in infos)
				{
					ret += string.Format("{0,15} {1,3} {2}\n", fi.Name, ((fi.Attributes & System.Reflection.FieldAttributes.NotSerialized) == 0) ? "*" : "", fi.GetValue(obj));
				}
			}
			else
			{
				infos = tset.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				foreach (System.Reflection.FieldInfo fi in infos)
				{
					if (string.Compare(fi.Name, varname, true) == 0)
					{
						try
						{
							var val = fi.FieldType.IsEnum ? Enum.Parse(fi.FieldType, valore) : Convert.ChangeType(valore, fi.FieldType);
							fi.SetValue(obj, val);
							ret = fi.Name + " " + val + "\n";
						}
						catch
						{
							ret = "Errore di conversione\n";
						}
					}
				}
			}

			return ret;
		}

		public static bool _ControllaSpazio(int filelen)
		{
			return true;
		}

		public static void ClientConnect(string host, int port, out NetHelper nethelp)
		{
			nethelp = new NetHelper(new TcpClientEx(host, port));
			nethelp._ReceiveTimeout = Settings.Client.Timeout;
		}
		public static void ClientDisconnect(NetHelper nethelp)
		{
			nethelp._Invia(new Header(Command.close, Response.NULL), null);
			nethelp.Close();
		}
		public static Response ClientLogin(NetHelper nethelp, delClientChiediInput ChiediInput)
		{
			Header Head = new Header();
			// invio username
			// attesa risposta
			// invio password
			// attesa risposta
			// login username
			Settings.Client._USER = ChiediInput(Settings.Client._USER, null, false);
			if (Settings.Client._USER == null) { return Response.failed; }

			// login password (only if PASSHASH is not already provided
			if (Settings.Client._PASSHASH == null) { Settings.Client._PASS = ChiediInput(null, Settings.Client._USER, false); }
			if (Settings.Client._PASSHASH == null) { return Response.failed; }

			Head.Cmd = Command.user;

			nethelp._Invia(Head, Settings.Client._USER + "\n" + Settings.Client._PASSHASH);

			string t;
			int l = nethelp._Ricevi(out Head, out t);

			if (l == 0) {
				return Response.failed;
			}
			return Head.Rsp;
		}
		public static string _ParseVar(string data, System.Collections.Hashtable Vars)
		{
			if (data == null)
			{
				return null;
			}
			System.Random rnd = new Random((int)System.DateTime.Now.Ticks);
			string ret = data;
			ret = ret.Replace("%DATE_yyyy%", System.DateTime.Now.ToString("yyyy"));
			ret = ret.Replace("%DATE_yy%", System.DateTime.Now.ToString("yy"));
			ret = ret.Replace("%DATE_MM%", System.DateTime.Now.ToString("MM"));
			ret = ret.Replace("%DATE_dd%", System.DateTime.Now.ToString("dd"));
			ret = ret.Replace("%DATE_HH%", System.DateTime.Now.ToString("HH"));
			ret = ret.Replace("%DATE_hh%", System.DateTime.Now.ToString("hh"));
			ret = ret.Replace("%DATE_mm%", System.DateTime.Now.ToString("mm"));
			ret = ret.Replace("%DATE_ss%", System.DateTime.Now.ToString("ss"));
			ret = ret.Replace("%DATE_MILLISECOND%", System.DateTime.Now.ToString("fff"));

			ret = ret.Replace("%DATE_TICKS%", System.DateTime.Now.Ticks.ToString());

			ret = ret.Replace("%RANDOM%", rnd.Next(999999999).ToString("000000000"));

			if (Vars != null)
			{
				foreach (string k in Vars.Keys)
				{
					ret = ret.Replace("%" + k + "%", Vars[k].ToString());
				}
			}

			string matching = "%MATH_(?<espr>[\\d()+*/-]*)%";

			if (System.Text.RegularExpressions.Regex.Match(ret, matching).Success)
			{
				info.lundin.Math.ExpressionParser ep = new info.lundin.Math.ExpressionParser();
				// ogni segnaposto prende il valore della sua espressione
				ret = System.Text.RegularExpressions.Regex.Replace(ret, matching, m => ep.Parse(m.Groups["espr"].Value, null).ToString());
			}
			return ret;
		}

		public static Response _InviaFile(NetHelper hl, string _SORG, out string arg, ProgressoDelegate progr)
		{
			Header Head = new Header();

			arg = null;
			System.IO.FileStream fis = null;

			if (_SORG == null || _SORG == "")
			{
				return Response.nofile;
			}

			System.IO.FileInfo fi = new System.IO.FileInfo(_SORG);

			if (!fi.Exists)
			{
				return Response.nofile;
			}

			Head.Cmd = Command.lput;

			hl._Invia(Head, fi.Length);

			int l = hl._Ricevi(out Head, out arg);

			if (l == 0)
			{
				return Response.failed;
			}
			if (Head.Rsp != Response.success)
			{
				return Head.Rsp;
			}

			fis = new System.IO.FileStream(fi.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 8, false);

			byte[] buff = new byte[Settings.All.BufferInvio];

			Head.Initialize();
			Head.Rsp = Response.cont;

			try
			{
				while ((l = fis.Read(buff, 0, buff.Length)) > 0)
				{
					if (progr != null)
					{
						progr(l);
					}
					hl._Invia(Head, buff, 0, l);
				}
			}
			finally
			{
				fis.Close();
			}

			Head.Initialize();
			hl._Invia(Head, null);

			l = hl._Ricevi(out Head, out arg);

			return l == 0 ? Response.failed : Head.Rsp;
		}
		public static Response _RiceviFile(NetHelper hl, int filelen, string _DEST, ProgressoDelegate progr)
		{

			string TMPfile = null;


			System.IO.FileStream fos = null;
			Header Head = new Header();

			try
			{
				if (_DEST != null && _DEST.Length > 0 && _ControllaSpazio(filelen))
				{
					if (System.IO.Directory.GetParent(_DEST).Parent == null || System.IO.Directory.GetParent(_DEST).Parent.Exists)
					{
						Head.Rsp = Response.success;
						hl._Invia(Head, null);

						TMPfile = _getTempFile(System.IO.Directory.GetParent(_DEST).ToString(), System.IO.Path.GetFileName(_DEST), null, true);
						fos = System.IO.File.Open(TMPfile, System.IO.FileMode.Create);

						byte[] data = null;
						int l = 0;

						while (true)
						{
							l = hl._Ricevi(out Head, out data);
							if (l == 0)
							{
								throw new Exception("Ricezione Fallita");
							}
							if (Head.Rsp != Response.cont)
							{
								break;
							}
							if (progr != null)
							{
								progr(data.Length);
							}
							fos.Write(data, 0, data.Length);
						}
						fos.Close();
						fos = null;

						Head.Initialize();
						Head.Rsp = Response.success;
						hl._Invia(Head, null);
						System.IO.File.Delete(_DEST);
						System.IO.File.Move(TMPfile, _DEST);
						TMPfile = null;
						return Response.success;
					}
				}

				Head.Initialize();
				Head.Rsp = Response.failed;
				hl._Invia(Head, null);
				return Response.failed;
			}
			catch (Exception e)
			{
				Debug.PrintMsg(e);
				try
				{
					if (fos != null)
					{
						fos.Close();
						fos = null;
					}
				}
				catch (Exception e1) { Debug.PrintMsg(e1); }
				try
				{
					if (TMPfile != null && System.IO.File.Exists(TMPfile))
					{
						try { System.IO.File.SetAttributes(TMPfile, System.IO.FileAttributes.Normal); }
						catch (Exception E1) { Debug.PrintMsg(E1); }
						try
						{
							System.IO.File.Delete(TMPfile);
						}
						catch (Exception E1) { Debug.PrintMsg(E1); }
					}
				}
				catch (Exception e1) { Debug.PrintMsg(e1); }

				Head.Initialize();
				Head.Rsp = Response.failed;
				hl._Invia(Head, null);
				return Response.failed;
			}
		}
		public static void _delTempFiles()
		{
			try
			{
				string[] files = System.IO.Directory.GetFiles(Settings.All.TmpDir);
				foreach (string f in files)
				{
					try
					{
						System.IO.File.SetAttributes(f, System.IO.FileAttributes.Normal);
					}
					catch { }
					try
					{
						System.IO.File.Delete(f);
					}
					catch { }
				}
			}
			catch { }
		}
		public static string _getTempFile(string tmpdir, string basename, string estensione, bool crea)
		{
			string TMPDIR = tmpdir;
			string BASENAME = basename;
			string EXT = estensione;

			if (EXT == null || EXT == "")
			{
				EXT = "tmp";
			}
			if (BASENAME == null)
			{
				BASENAME = "tempfile";
			}
			if (TMPDIR == null)
			{
				TMPDIR = Settings.All.TmpDir;
			}

			System.Random rnd = new Random((int)System.DateTime.Now.Ticks);
			if (!System.IO.Directory.Exists(TMPDIR))
			{
				System.IO.Directory.CreateDirectory(TMPDIR);
			}
			string name = null;
			while (System.IO.File.Exists((name = TMPDIR + System.IO.Path.DirectorySeparatorChar + BASENAME + "." + rnd.Next(999999999).ToString("000000000") + "." + DateTime.Now.Ticks + "." + EXT))) ;

			if (crea)
			{
				System.IO.File.Create(name).Close();
			}
			return name;
		}

		public static string _PreparaDB(string user, NetHelper cli, out Exception ex)
		{
			string dbpath = null;
			ex = null;
			try
			{
				new PrepDB(user, cli, out dbpath);
			}
			catch (Exception e)
			{
				dbpath = null;
				ex = e;
			}
			return dbpath;
		}
		class PrepDB
		{
			string user = null;
			string dbpath = null;
			Exception errore = null;
			public PrepDB(string User, NetHelper cli, out string DBpath)
			{
				user = User;
				System.Threading.Thread t = new System.Threading.Thread(PreparaDBstart);
				t.Start();

				do {
					System.Threading.Thread.Sleep(100);
					if (!cli._Socket.Connected || NetServer.SyncSockListener.closing)
					{
						t.Abort();
					}
				} while(t.IsAlive);

				// the thread ended up...
				DBpath = dbpath;
				if (errore != null) throw errore;
			}
			void PreparaDBstart()
			{
				string tmp = null;
				try
				{
					tmp = Utils._getTempFile(null, null, null, false);
					if (!Sql.ElaboraMDB(tmp, Settings.Server.CreateMDBVer))
					{
						dbpath = null;
						return;
					}

					ClientConfig clicfg = (ClientConfig)Settings.Server.Users[user];
					if (clicfg.Gruppo != null)
					{
						System.Collections.ArrayList tipi = (System.Collections.ArrayList)Settings.Server.GrouppoTipi[clicfg.Gruppo];
						if (tipi != null)
						{
							foreach (string tipoDBImp in tipi)
							{
								System.Collections.ArrayList ops = (System.Collections.ArrayList)Settings.Server.DbOperations[tipoDBImp];
								if (ops != null)
								{
									foreach (DbOperation op in ops)
									{
										if (op != null)
										{
											OdbcConn sorgconn = null;
											if (op.SORGNAME != null)
											{
												sorgconn = (OdbcConn)Settings.Server.DbConn[op.SORGNAME];
											}
											Sql.OdbcNonQuery(clicfg._USER, new string[] { op.SQL }, new string[] { op.TABELLA }, sorgconn, tmp);
										}
									}
								}
							}
						}
					}
					if (!Sql.ElaboraMDB(tmp, Sql.MdbOperation.REPAIR_DB))
					{
						dbpath = null;
						return;
					}
					if (!Sql.ElaboraMDB(tmp, Sql.MdbOperation.COMPACT_DB))
					{
						dbpath = null;
						return;
					}

					dbpath = tmp;
				}
				catch (Exception e)
				{
					try
					{
						System.IO.File.Delete(tmp);
					}
					catch { }
					dbpath = null;
					errore = e;
				}

			}
		}


		public static void _ParseInput(string data, out Command cmd, out string arg)
		{
			cmd = Command.NULL;
			arg = null;

			if (data == null)
			{
				return;
			}

			if (data.Length == 0)
			{
				cmd = Command.blank;
				return;
			}

			string[] d = data.Split(Settings.All._CommandSep, 2);

			cmd = (Command)_myEnumFromString(d[0], typeof(Command));
			if (d.Length > 1)
			{
				arg = d[1];
			}
		}

		public static Enum _myEnumFromString(string val, Type EnumType)
		{
			if (val == null || val.Length == 0)
			{
				return Base.NULL;
			}

			string f = val;
			if (f.Length > Settings.All._CommandLength)
			{
				f = f.Substring(0, Settings.All._CommandLength);
			}
			f = f.Split(Settings.All._CommandSep, 1)[0];

			if (!Enum.IsDefined(EnumType, f))
			{
				return Base.NULL;
			}
			return (Enum)Enum.Parse(EnumType, f);
		}

		public static string _EnumDescr(Enum val)
		{
			System.Reflection.FieldInfo fi =
				val.GetType().GetField(val.ToString());
			System.ComponentModel.DescriptionAttribute[] d =
				(System.ComponentModel.DescriptionAttribute[])fi.GetCustomAttributes(
				typeof(System.ComponentModel.DescriptionAttribute), false);

			if (d.Length > 0)
			{
				return d[0].Description;
			}
			else
			{
				return val.ToString();
			}
		}

		public static void _Invia_Raw(NetHelper s, Header head, byte[] bytes)
		{
			if (bytes != null)
			{
				head.DataSize = bytes.Length;
			}
			else
			{
				head.DataSize = 0;
			}

			byte[] data = new byte[Settings.All._TcpHeaderSize + head.DataSize];
			System.Buffer.BlockCopy(head.Head, 0, data, 0, Settings.All._TcpHeaderSize);
			if (head.DataSize > 0)
			{
				System.Buffer.BlockCopy(bytes, 0, data, Settings.All._TcpHeaderSize, bytes.Length);
			}

			s._Stream.Write(data, 0, data.Length);
		}
		public static int _Ricevi_Raw(NetHelper s, out Header head, byte[] bytes, int start, int count)
		{
			if (bytes == null || bytes.Length == 0 || count - start > bytes.Length || count - start < 0)
			{
				throw new Exception("Data error...");
			}
			byte[] buff = null;

			int l = Utils._Ricevi_Raw(s, out head, out buff);

			if (buff != null)
			{
				System.Buffer.BlockCopy(buff, 0, bytes, start, Math.Min(count, buff.Length));
			}
			else
			{
				bytes = buff;
			}
			return l;
		}

		public static int _Ricevi_Raw(NetHelper s, out Header head, out byte[] bytes)
		{
			int cont = 0;
			int di = 50;
			bytes = null;
			head = null;
			byte[] headbuff = new byte[Settings.All._TcpHeaderSize];

			do
			{
				int transto = s._ReceiveTimeout;
				while (!s._Stream.DataAvailable)
				{
					transto -= di;
					System.Threading.Thread.Sleep(di);
					if (transto < 0) { throw new TimeoutException(); }
				}
				int proc = s._Stream.Read(headbuff, cont, headbuff.Length - cont);
				if (proc == 0) break;
				cont += proc;
			} while (cont < Settings.All._TcpHeaderSize);

			if (cont == 0)
			{
				return cont;
			}
			head = new Header(headbuff);
			if (head.DataSize > Settings.All._TcpMaxDataSize)
			{
				throw new System.IO.IOException();
			}
			if (head.DataSize > 0)
			{
				bytes = new byte[head.DataSize];

				cont = 0;
				do
				{
					int transto = s._ReceiveTimeout;
					while (!s._Stream.DataAvailable)
					{
						transto -= di;
						System.Threading.Thread.Sleep(di);
						if (transto < 0) { throw new TimeoutException(); }
					}
					int proc = s._Stream.Read(bytes, cont, bytes.Length - cont);
					if (proc == 0) break;
					cont += proc;
				} while (cont < head.DataSize);
			}
			return cont;
		}

		public static string _get_string_SHA1(string data)
		{
			return Convert.ToBase64String(Utils._get_bytes_SHA1(data));
		}
		public static string _get_string_SHA1(byte[] data)
		{
			return Convert.ToBase64String(Utils._get_bytes_SHA1(data));
		}
		public static byte[] _get_bytes_SHA1(string data)
		{
			byte[] bytes = System.Text.Encoding.Unicode.GetBytes(data);
			return _get_bytes_SHA1(bytes);
		}
		public static byte[] _get_bytes_SHA1(byte[] data)
		{
			return new System.Security.Cryptography.SHA1CryptoServiceProvider().ComputeHash(data, 0, data.Length);
		}
	}
}
