using System;
using System.Collections;
using System.IO;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization.Formatters;

namespace Trasferimenti2.Common {
	public class Settings {
		public static ClientSettings 	Client;
		public static ServerSettings 	Server;
		public static AllSettings		All;

		static Settings() {
			Client=new ClientSettings();
			Server=new ServerSettings();
			All = new AllSettings();
		}

		public static void Save(bool Server) {
			Save(Server, null);
		}

		public static void Save(bool Server, string sfile) {
			object s=null;

			if (Server) {
				if (sfile==null || sfile.Length==0) 
				   sfile=Settings.Server.SettingsFile;
				s=Settings.Server;
			}
			else {
				if (sfile==null || sfile.Length==0) 
				   sfile=Client.SettingsFile;
				s=Client;
			}

			object[] arr=new Object[2];
			arr[0]=s;
			arr[1]=All;
			
			Stream	fs=File.Open(sfile, FileMode.Create);
			SoapFormatter sf=new  SoapFormatter();

			try {
				sf.Serialize(fs,arr);
			}
			finally {
				fs.Close();
			}
		}

		public static void Load(bool Server) {
			Load(Server, null);
		}

		public static void Load(bool Server, string sfile) {
			if (sfile==null || sfile.Length==0) {
				if (Server) sfile=Settings.Server.SettingsFile;
				else sfile=Client.SettingsFile;
			}

			if (!File.Exists(sfile)) 
				return;

			Stream	fs=File.Open(sfile, FileMode.Open);
			
			SoapFormatter sf=new  SoapFormatter();

			object[] arr;
			try {
				arr=(object[])sf.Deserialize(fs);
			}
			finally {
				fs.Close();
			}

			All=(AllSettings)arr[1];
			if (Server)
				Settings.Server=(ServerSettings)arr[0];
			else
				Client=(ClientSettings)arr[0];
		}
	}


	[Serializable]
	public class ClientSettings : mySerializationBase {

		public ClientSettings(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base (info,context) {}
		public ClientSettings() {}
		
		
		private string settingsfile=null;
		public string SettingsFile {
			get {
				if (settingsfile!=null && settingsfile!="") return settingsfile;
				return Settings.All._Exe_Dir + Path.DirectorySeparatorChar + "ClientSettings.ini";
			}
		}

		public int Port=11000; 
		public string Host="127.0.0.1";
		public int Timeout=5000;

		private string user=null;
		public String _USER {
			get {
				return user;
			}
			set {
				if (value==null) {
					user=null;
					return;
				}

				user=value;
				if (user.Length > Settings.All._MaxUserChar)
					user=user.Substring(0,Settings.All._MaxUserChar);
			}
		}

		[NonSerialized] private string passhash=null;

		public String _PASSHASH {
			get {
				return passhash;
			}
			set {
				passhash=value;
			}
		}

		public String _PASS {
			set {
				if (value==null) {
					passhash=Utils._get_string_SHA1("");
					return;
				}
				string val=value;

				if (val.Length > Settings.All._MaxPassChar)
					val=val.Substring(0,Settings.All._MaxPassChar);

				passhash=Utils._get_string_SHA1(val);
			}
		}

		private string dest=null;
		public String _DEST {
			get {
				return dest;
			}
			set {
				if (value!=null && value.Length>0) {
					if (new FileInfo(value).FullName.Length==0)
						throw new Exception("Invalid destination file");
				}

				dest=value;
			}
		}

		private string sorg=null;
		public String _SORG {
			get {
				return sorg;
			}
			set {
				if (value!=null && value.Length>0) {
					if (new FileInfo(value).FullName.Length==0)
						throw new Exception("Invalid source file");
				}
				sorg=value;
			}
		}		
	};

	[Serializable]
	public class ServerSettings : mySerializationBase {
		public Hashtable Vars = new Hashtable();
  		public Hashtable Users = new Hashtable();
		public Hashtable GrouppoTipi = new Hashtable();
		public Hashtable DbConn = new Hashtable();
		public Hashtable DbOperations= new Hashtable();

		public int _NUM_OF_THREADS=10;
		public int Port=11000;
		public int Timeout=3000;
		public int MaxConnPerAddr=5;
		public Sql.MdbOperation CreateMDBVer=Sql.MdbOperation.CREATE_DBV3;

		public string BaseDestDir="D:\\_Documenti\\SharpDevelop Projects\\_Gioielli\\Peldatra";
		public string DestName="DaFuori.mdb";

		public ServerSettings(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base (info,context) {}
		public ServerSettings() {
			Users["admin"]=new ClientConfig("admin","",null,null,true,true);
		}

		private string settingsfile=null;
		public string SettingsFile {
			get {
				if (settingsfile!=null && settingsfile!="") return settingsfile;
				return Settings.All._Exe_Dir + Path.DirectorySeparatorChar + "ServerSettings.ini";
			}
		}

		public string ServiceName {
			get { return "Trasferimenti2";}
		}

		public string ServiceDisplayName {
			get { return "Trasferimenti2 Server";}
		}

		private string certfile=null;
		public string CertificatePfx {
			get {
			    if (certfile!=null && certfile!="") return certfile;
				return Settings.All._Exe_Dir+Path.DirectorySeparatorChar+"cert.pfx";
			}
		}

		public string CertificatePass="CERTIFICATE_PASSWORD";
	}

	[Serializable]
	public class AllSettings : mySerializationBase
	{
		public int BufferInvio=32768;
		public int _TcpMaxDataSize=131072;

		public System.Version Version {
			get {
				System.Reflection.Assembly assembly = typeof(MainClass).Assembly;
				System.Version version = assembly.GetName().Version;
				return version;
			}
		}

		public double _PingInterval { get { return 1500;}}

		public string _Exe_FullName {
			get {
				System.Reflection.Assembly assembly = typeof(MainClass).Assembly;
				return assembly.Location;
			}
		}

		public string _Exe_Dir {
			get {
				return Directory.GetParent(_Exe_FullName).FullName;
			}
		}

		public string TmpDirName {
			get { return "Temp";}
		}

		public string TmpDir {
			get { return Directory.GetParent(Settings.All._Exe_FullName).ToString() + Path.DirectorySeparatorChar + Settings.All.TmpDirName;}
		}


		/// <summary>
		/// Use std compression
		/// </summary>
		public bool _Compression { get { return true; } }
		/// <summary>
		/// Maximum length of default user's password
		/// if greater the password is truncated
		/// </summary>
		public int _MaxPassChar {get {return 50;}}
		/// <summary>
		/// Maximum length of default username
		/// if greater the username is truncated
		/// </summary>
		public int _MaxUserChar {get{return 50;}}

		public AllSettings(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base (info,context) {}
		public AllSettings() {}

		public int _TcpBufferSize {
			get {
				return 8192;
				}
		}

		public int _TcpHeaderSize {
			get {
				Header _h=new Header();
				return _h.Head.Length;
			}
		}

		public int _CommandLength {get{return 11;}}
		public char _CommandPad {get{return '_';}}
		public char _SepToSend {get {return '\n';}}
		public char[] _CommandSep {get { return new char[2] {'\t',' ' }; } }
	}

}
