using System;

namespace Trasferimenti2.Common {
	[Serializable]
	public class ClientConfig :mySerializationBase {
		private String user=null;
		private String secret=null;

		public string Gruppo=null;
		public Boolean Admin=false;
		public Boolean Active=false;
		public string Label=null;

		public ClientConfig(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base (info,context) {}

		public String _USER {
			get {
				return user;
			}
			set {
				user=value;
			}
		}

		public String _PASSHASH {
			get {
				return secret;
			}
			set {
				secret=value;
			}
		}

		public String _PASS {
			set {
				secret=Utils._get_string_SHA1(value);
			}
		}

		public ClientConfig(String user, String pass, String gruppo, string label, Boolean admin, Boolean active) {
			this._USER=user;
			this._PASS=pass;
			this.Gruppo=gruppo;
			this.Admin=admin;
			this.Active=active;
			this.Label=label;
		}
	}

	[Serializable]
	public class DbOperation : mySerializationBase {
		public string SORGNAME=null;
		public string SQL=null;
		public string TABELLA=null;

		public DbOperation(System.Runtime.Serialization.SerializationInfo info, 
		                   System.Runtime.Serialization.StreamingContext context): base(info,context) {}

		public DbOperation(string sorg,string sql, string tabella) {
			SORGNAME=sorg;
			SQL=sql;
			TABELLA=tabella;
		}
	};

	[Serializable]
	public class OdbcConn : mySerializationBase {
		string connstr=null;

		public OdbcConn(System.Runtime.Serialization.SerializationInfo info, 
		                   System.Runtime.Serialization.StreamingContext context): base(info,context) {}

		public string ConnStrNotParsed {
			get { return connstr;}
		}

		public String ConnStr {
			get {  return Utils._ParseVar(connstr,null);}
			set {connstr=value;}
		}

		public OdbcConn(String connStr) {
			this.ConnStr=connStr;
		}
	}

}
