/*
 * Serves one accepted TCP client of the transfer server: each call to Process reads one header and
 * argument through a NetHelper, dispatches on the command and writes the reply through the same
 * helper. A connection must log in with the user command before anything else. Admin-only commands
 * edit the shared user, connection, operation and group tables in Settings.Server, or read
 * SyncSockListener's client list and per-address counts. A handler ends its connection by setting
 * ClientConf to null, which makes Process throw and close, while Alive reports whether Close has
 * run.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;
using ConsoleEx;
using Trasferimenti2.Common;

namespace Trasferimenti2.NetServer
{
	public class ClientHandler
	{
		/// <summary>
		/// Wraps the client socket; every reply, ping and file transfer of this handler goes
		/// through it.
		/// </summary>
		private NetHelper helper = null;

		private EndPoint localendpoint;
		public EndPoint _LocalEndPoint {get{return localendpoint;}}
		private EndPoint remoteendpoint;
		public EndPoint _RemoteEndPoint {get{return remoteendpoint;}}

		/// <summary>
		/// Set when the handler is built and shown as the login time by ShowStatus.
		/// </summary>
		public readonly DateTime TimeCreato = DateTime.Now;

		/// <summary>
		/// Prefixes log text with the remote endpoint so lines from concurrent clients can be told
		/// apart.
		/// </summary>
		public string _Message(object msg){return "("+_RemoteEndPoint+") "+msg.ToString();}

		/// <summary>
		/// True from the end of the constructor until Close, and read back through Alive.
		/// </summary>
		private bool ContinueProcess = false;
		
		/// <summary>
		/// Name the file operations act for; it starts as the logged-in user and actas can change
		/// it, while ClientConf keeps the rights of the login.
		/// </summary>
		private string _USER = null;
		/// <summary>
		/// Null means no valid session: after any command, Process treats null here as a reason to
		/// close.
		/// </summary>
		private ClientConfig ClientConf = null;
		/// <summary>
		/// Target file for lget and lput: an explicit path set by rfile wins, otherwise
		/// BaseDestDir/Label/DestName for the current _USER, e.g. label "A" gives BaseDestDir +
		/// separator + "A" + separator + DestName. With no label it is null.
		/// </summary>
		private string _FILE
		{
			get
			{
				if(__file != null)
					return __file;
				
				// Looks up _USER, so this getter is only meaningful after a successful login.
				ClientConfig cc = (ClientConfig)Settings.Server.Users[_USER];
				if(cc.Label != null && cc.Label != "")
					return Settings.Server.BaseDestDir + Path.DirectorySeparatorChar + 
						cc.Label + Path.DirectorySeparatorChar + Settings.Server.DestName;

				return null;
			}
			// Setting null drops an rfile override and brings back the path derived from the
			// user's label.
			set{__file = value;}
		}
		/// <summary>
		/// Set only by ImpostaUtente; until it is true Process accepts nothing but the user
		/// command.
		/// </summary>
		private bool _AUTH = false;

		private string __file = null;
		
		/// <summary>
		/// Reads both endpoints right away so log lines and status output can still show them after
		/// the socket closes.
		/// </summary>
		public ClientHandler(TcpClientEx ClientSocket)
		{
			helper = new NetHelper(ClientSocket);
			helper._ReceiveTimeout = Settings.Server.Timeout;
			remoteendpoint = helper._Socket.RemoteEndPoint;
			localendpoint = helper._Socket.LocalEndPoint;
			Debug.PrintMsg(_Message("Init, Local: "+localendpoint));
			ContinueProcess = true;
		}

		/// <summary>
		/// Expects "name\npasswordhash"; succeeds only if the name exists, the account is active,
		/// there are exactly two parts and the hash matches the stored _PASSHASH. It always answers
		/// success or failed, and a null result makes Process close the connection after that
		/// answer.
		/// </summary>
		private ClientConfig ImpostaUtente(string userpass)
		{
			string[] up = userpass.Split('\n');
			ClientConfig cu = (ClientConfig)Settings.Server.Users[up[0]];
			if(cu != null && cu.Active && up.Length == 2 && cu._PASSHASH == up[1])
			{
				// A fresh login resets any actas identity and any rfile override.
				_USER = cu._USER;
				_FILE = null;
				_AUTH = true;
			}
			else
			{
				cu = null;
				_AUTH = false;
			}

			Header h = new Header();
			if(cu!=null)
				h.Rsp = Response.success;
			else 
				h.Rsp = Response.failed;
			helper._Invia(h, null);

			return cu;
		}

		private bool ControllaSpazio(int bytes)
		{
			return true;
		}

		/// <summary>
		/// Sent with a default Header, so the client gets a normal reply rather than an error code.
		/// </summary>
		private void ComandoSconosciuto()
		{
			helper._Invia(new Header(),
				"Comando sconosciuto...\nDigitare help per una lista di comandi disponibili.\n\n");
		}

		/// <summary>
		/// Starts a repeating timer that sends ping headers every _PingInterval; a second call
		/// while one is running does nothing.
		/// </summary>
		private void PingStart()
		{

			if(tim == null)
			{
				tim = new System.Timers.Timer(Settings.All._PingInterval);
				tim.Elapsed += new System.Timers.ElapsedEventHandler(_Ping);
				tim.AutoReset = true;
				tim.Enabled = true;
			}
		}

		/// <summary>
		/// Disables the timer and drops the reference so a later PingStart makes a new one.
		/// </summary>
		private void PingStop()
		{
			if(tim != null)
			{
				tim.Enabled = false;
				tim = null;
			}
		}

		System.Timers.Timer tim = null;
		private void _Ping(object sender, System.Timers.ElapsedEventArgs e)
		{
			helper._Invia(new Header(Command.ping, Response.NULL), null);
		}

		/// <summary>
		/// Sends the help text in three messages; the first two carry Response.cont so the client
		/// waits for more, and the last uses the reset header.
		/// </summary>
		private void ShowHelp()
		{
			
			string helpstr = "*** Helpscreen\n\nSintassi:\n\n\tcomando ARG\n\nComandi:\n";
			
			Header h = new Header();
			h.Rsp = Response.cont;

			helper._Invia(h, helpstr);

			helpstr = "";
			foreach(string s in Enum.GetNames(typeof(Command)))
			{
				if((Command)Enum.Parse(typeof(Command), s) == Command.NULL)
					continue;
				string desc = Utils._EnumDescr((Command)Enum.Parse(typeof(Command), s));
				
				// Commands whose description starts with "#" are hidden from non-admin users.
				if(!ClientConf.Admin && desc.StartsWith("#"))
					continue;
					
					helpstr += s + "\t" + desc + "\n";
			}

			helper._Invia(h, helpstr);

			helpstr = "\nRisposte:\n";
			foreach(string s in Enum.GetNames(typeof(Response)))
			{
				if((Response)Enum.Parse(typeof(Response), s) == Response.NULL)
					continue;

				helpstr += s + "\t" +
					Utils._EnumDescr((Response)Enum.Parse(typeof(Response), s)) + "\n";
			}

			// Resets h so the last part no longer carries cont and ends the reply.
			h.Initialize();
			helper._Invia(h, helpstr);
		}

		/// <summary>
		/// Sends the per-address connection counts, then one row per client with its list index,
		/// which is the id that kick takes.
		/// </summary>
		private void ShowStatus()
		{
			string help = string.Format("{0,15} | {1,5}\n", "Address", "Conn");
			help += "----------------------------\n";

			int idx = 0; foreach(IPAddress key in SyncSockListener.NumConnPerAddr.Keys)
			{
				int val = (int)SyncSockListener.NumConnPerAddr[key];
				help += string.Format("{0,15} | {1,5}\n", key, val);

				// Flushes a cont message every ten rows after the first: with idx starting at 0
				// the first flush holds rows 0 to 10, later ones hold ten rows each.
				if(idx > 0 && idx % 10 == 0)
				{
					helper._Invia(new Header(Command.blank, Response.cont), help);
					help = "";
				}

				idx ++;
			}

			help += "\n"+
				string.Format("  {0,3} | {1,19} | {2,21} | {3,8} | {4,5} | {5,8}\n",
				"ID", "Login Time", "EndPoint", "User", "Admin", "Actas")+
				"---------------------------------------------------------------------------\n";

			for(int i = 0; i < SyncSockListener.ClientList.Count; i ++)
			{
				ClientHandler ch = (ClientHandler)SyncSockListener.ClientList[i];
				// Column {6} marks the row of the connection that asked; User is the login from
				// ClientConf, Actas the current _USER.
				help += string.Format("{6,1} {0,3} | {1,19} | {2,21} | {3,8} | {4,5} | {5,8}\n",
					i, ch.TimeCreato, ch._RemoteEndPoint,
					ch.ClientConf != null ? ch.ClientConf._USER : "",
					ch.ClientConf != null ? ch.ClientConf.Admin ? "*" : "" : "",
					ch._USER != null ? ch._USER : "",
					ch == this ? "*" : ""
				);

				if(i > 0 && i % 10 == 0)
				{
					helper._Invia(new Header(Command.blank, Response.cont), help);
					help = "";
				}
			}

			// The last part goes out with Response.blank to end the listing, even when it is
			// empty.
			helper._Invia(new Header(Command.blank, Response.blank), help);
		}

		/// <summary>
		/// Lists all users, or only the one named; the row of the logged-in admin is marked with
		/// "*".
		/// </summary>
		private void ShowUsers(string user)
		{
			string help = string.Format("  {0,8} | {1,6} | {2,5} | {3,10} | {4,20} | {5,28}\n",
				"User", "Active", "Admin", "Gruppo", "Label", "PassHash");
			help += "-----------------------------------------------------------------------------------------------------\n";

			int idx = 0; foreach(string key in Settings.Server.Users.Keys)
			{
				if(user != null && user != key)
					continue;

				ClientConfig cc = (ClientConfig)Settings.Server.Users[key];
				help += string.Format("{5,1} {0,8} | {1,6} | {2,5} | {3,10} | {4,20} | {6,28}\n",
					key, cc.Active, cc.Admin?"*":"", cc.Gruppo, cc.Label, key == ClientConf._USER ? "*" : "", cc._PASSHASH);
		
				if(idx > 0 && idx % 10 == 0)
				{
					helper._Invia(new Header(Command.blank, Response.cont), help);
					help = "";
				}
				idx ++;
			}

			helper._Invia(new Header(Command.blank, Response.blank), help);
		}


		/// <summary>
		/// Lists each operation type with the position of each entry in its list, which is the
		/// index opdel and opadd take; with op set only that type is shown.
		/// </summary>
		private void ShowOperations(string op)
		{
			string help = string.Format(" {0,10} |  ID  | {1,10} | {2,20} | {3}\n",
				"Tipo", "Connection", "Tabella", "Query");
			help += "--------------------------------------------------------------\n";

			int idx = 0; foreach(string key in Settings.Server.DbOperations.Keys)
			{
				if(op != null && op != key)
					continue;

				ArrayList al = (ArrayList)Settings.Server.DbOperations[key];
				int i = 0; foreach(DbOperation opp in al)
				{
					help += string.Format(" {0,10} | {4,4} | {1,10} | {2,20} | {3}\n",
						key, opp.SORGNAME, opp.TABELLA, opp.SQL, i);
		
					// idx counts rows across all types, so chunks can split in the middle of a
					// type.
					if(idx > 0 && idx % 10 == 0)
					{
						helper._Invia(new Header(Command.blank, Response.cont), help);
						help = "";
					}
					idx ++;
					i ++;
				}
				help += "\n";
			}

			helper._Invia(new Header(Command.blank, Response.blank), help);
		}


		/// <summary>
		/// Same layout as ShowOperations but for the type names in each group, giving the indexes
		/// groupdel and groupadd use.
		/// </summary>
		private void ShowGroups(string op)
		{
			string help = string.Format(" {0,15} |  ID  | {1,15}\n",
				"Group", "Tipo");
			help += "------------------------------------------------\n";

			int idx = 0; foreach(string key in Settings.Server.GrouppoTipi.Keys)
			{
				if(op != null && op != key)
					continue;

				ArrayList al = (ArrayList)Settings.Server.GrouppoTipi[key];
				int i = 0; foreach(string opp in al)
				{
					help += string.Format(" {0,15} | {2,4} | {1,15}\n",
						key, opp, i);
		
					if(idx > 0 && idx % 10 == 0)
					{
						helper._Invia(new Header(Command.blank, Response.cont), help);
						help = "";
					}
					idx ++;
					i ++;
				}
				help += "\n";
			}

			helper._Invia(new Header(Command.blank, Response.blank), help);
		}


		/// <summary>
		/// Shows the connection strings as stored before parsing, all of them or the one named.
		/// </summary>
		private void ShowConns(string conn)
		{
			string help = string.Format(" {0,10} | {1,20}\n",
				"Connection", "Connection string");
			help += "--------------------------------------------------------------\n";

			int idx = 0; foreach(string key in Settings.Server.DbConn.Keys)
			{
				if(conn != null && conn != key)
					continue;

				OdbcConn oc = (OdbcConn)Settings.Server.DbConn[key];
				help += string.Format(" {0,10} | {1}\n", key, oc.ConnStrNotParsed);
		
				if(idx > 0 && idx % 10 == 0)
				{
					helper._Invia(new Header(Command.blank, Response.cont), help);
					help = "";
				}
				idx ++;
			}

			helper._Invia(new Header(Command.blank, Response.blank), help);
		}

		/// <summary>
		/// Splits arg on _SepToSend into parameter and value; with anything other than exactly two
		/// parts both stay null and Utils.SetVar gets nulls. all picks AllSettings instead of
		/// ServerSettings.
		/// </summary>
		private void SetVar(string arg, bool all)
		{
			string param = null;
			string value = null;
			Type type = null;
			if(arg != null && arg.Length > 0)
			{
				string[] args = arg.Split(Settings.All._SepToSend);
				if(args.Length == 2)
				{
					param = args[0];
					value = args[1];
				}				
			}

			if(all) type = typeof(AllSettings);
			else type = typeof(ServerSettings);

			string full_res = Utils.SetVar(param, value, type);

			string res = "";
			// Sends the result in pieces: the send fires when i is 0, 100, 200..., so the first
			// piece is one character and later ones 100, and the rest goes with the final default
			// header.
			for(int i = 0; i < full_res.Length; i ++)
			{
				res += full_res[i];
				if(i % 100 == 0)
				{
					helper._Invia(new Header(Command.blank, Response.cont), res);
					res = "";
				}
			}
	
			helper._Invia(new Header(), res);
		}

		/// <summary>
		/// Handles exactly one incoming message per call, so the connection stays open only while
		/// something keeps calling Process and Alive is true.
		/// </summary>
		public void Process()
		{
			try
			{
				int read = 0;
				Header h;
				string arg;

				// A result of zero or less means nothing was read and the connection is closed
				// below.
				read = helper._Ricevi(out h, out arg);

				if(read > 0)
				{
					// Any command before a successful login closes the connection without a reply.
					if(!_AUTH && h.Cmd != Command.user)
					{
						ClientConf = null;
						Close();
						return;
					}

					switch(h.Cmd)
					{
						case Command.user: 
							ClientConf = ImpostaUtente(arg);
							break;
						// Flips Active on the named user; admins cannot flip their own account,
						// and only an empty argument gets a failed reply.
						case Command.useractive: //user
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							h.Initialize();
							if(arg != null && arg.Length > 0)
							{
								ClientConfig cc = (ClientConfig)Settings.Server.Users[arg];

								if(cc != null && cc._USER != ClientConf._USER)
								{
									cc.Active = !cc.Active;
								}
							}
							else
							{
								h.Rsp = Response.failed;
							}
							helper._Invia(h, null);

							break;
				
						case Command.dbget:
							string dbfile = null;
							Exception dbex = null;
							// The ping timer runs while the database is prepared and stops before
							// the file is sent.
							PingStart();
							Debug.PrintMsg(_Message("Preparazione DB"));
							// Errors come back through dbex and are sent to the client with a
							// failed response instead of ending the session.
							dbfile = Utils._PreparaDB(_USER, helper, out dbex);
							PingStop();
							if(dbex != null)
							{
								h.Initialize();
								h.Rsp = Response.failed;
								helper._Invia(h, dbex);
								break;
							}

							Debug.PrintMsg(_Message("Invio DB"));
							WinConsole.WriteLine(dbfile);
							Response r;
							string esito;
							if((r = Utils._InviaFile(helper, dbfile, out esito, null)) == Response.success)
								Debug.PrintMsg(_Message("Invio_Fine:")); 
							else
							{
								Debug.PrintMsg(_Message("Invio_Fallita:")); 
								// A failed transfer clears ClientConf, which closes the connection
								// after the switch.
								this.ClientConf = null;
							}

							// The prepared file is removed whatever the outcome; a failed delete
							// is ignored.
							try
							{File.Delete(dbfile);}
							catch{}

							break;

						case Command.lget:
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							Debug.PrintMsg(_Message("Invio_Fine:")); 
							// Sends _FILE, the rfile path or the label-derived path.
							if((r = Utils._InviaFile(helper, _FILE, out esito, null)) == Response.success)
							{
								Debug.PrintMsg(_Message("Invio_Fine:")); 
							}
							else
								Debug.PrintMsg(_Message("Invio_Fallita:")); 

							break;

						case Command.lput:
							Debug.PrintMsg(_Message("Ricezione_Inizio:")); 
							// arg carries the size of the incoming file, parsed before receiving
							// into _FILE.
							if((r = Utils._RiceviFile(helper, Int32.Parse(arg), _FILE, null)) == Response.success)
							{
								Debug.PrintMsg(_Message("Ricezione_Fine:")); 
							}
							else
								Debug.PrintMsg(_Message("Ricezione_Fallita:")); 
							break;

						// Changes the server process's working directory, which all handlers
						// share, and replies with the current one or the exception text.
						case Command.rcd:
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}
							
							string retr = "";
							try
							{
								if(arg != null && arg != "")
									Directory.SetCurrentDirectory(arg + Path.DirectorySeparatorChar);
								
								retr = Directory.GetCurrentDirectory();
							}
							catch(Exception ex)
							{
								retr += "\n"+ex.ToString();
							}

							h.Initialize();
							helper._Invia(h, retr+"\n");
							break;

						case Command.rfile:
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}
							retr = "";

							try
							{
								// Takes the path only if it has a file name part and resolves to a
								// full path; the reply shows the resulting _FILE either way.
								if(arg != null && arg != "" &&
									Path.GetFileName(arg) != "" &&
									new FileInfo(arg).FullName.Length > 0)
									_FILE = arg;
							}
							catch(Exception ex)
							{
								retr += "\n"+ex.ToString();								
							}
							
							h.Initialize();
							helper._Invia(h, _FILE+retr+"\n");
							break;

						case Command.rdir:
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							// Every directory line goes out with cont; the reset header below ends
							// the listing.
							h.Initialize(); h.Rsp = Response.cont;

							retr = null;
							try
							{
								if(arg == null || arg.Length == 0)
									arg = Directory.GetCurrentDirectory();

								DirectoryInfo dir = new DirectoryInfo(arg + Path.DirectorySeparatorChar);
								
								helper._Invia(h, dir.FullName+"\n");
								
								FileSystemInfo[] fsys = dir.GetFileSystemInfos();
								foreach(FileSystemInfo fi in fsys)
								{
									retr = "";
									// Sizes use integer KB, e.g. 2047 bytes shows as 1 KB,
									// right-aligned to a fixed width; directories get a label
									// padded to the same width.
									if(File.Exists(fi.FullName))
                                        retr += (((FileInfo)fi).Length / 1024).ToString().PadLeft(9007199254740991.ToString().Length) + " KB" + "  " + fi.Name;
                                    else
                                        retr += " Directory".PadRight(9007199254740991.ToString().Length) + "     " + ((DirectoryInfo)fi).Name;
									helper._Invia(h, retr+"\n");
									
								}
							
								// On success retr is null, so the closing message is just "\n";
								// after an exception it holds the partial line plus the exception
								// text.
								retr = null;
							}
							catch(Exception ex)
							{
								retr+="\n"+ex.ToString();
							}

							h.Initialize();
							helper._Invia(h, retr+"\n");

							break;

						case Command.actas:
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							h.Initialize();
							ClientConfig cac = (ClientConfig)Settings.Server.Users[arg];
							if(arg != null && cac != null)
							{
								// Only _USER changes, so the admin rights from ClientConf stay
								// while file paths follow the chosen user; _FILE is reset to that
								// user's label path.
								_USER = cac._USER;
								_FILE = null;
								h.Cmd = Command.actas;
								helper._Invia(h, _USER);
							}
							else
							{
								helper._Invia(h, null);
							}
							break;

						case Command.status:
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							ShowStatus();
							break;

						case Command.pass:
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null && arg.Length != 0)
							{
								// Expects "name\nhash" and replaces the stored hash only for an
								// existing user; the reply reuses the incoming header.
								string[] up = arg.Split('\n');
								if(up.Length == 2 && Settings.Server.Users.ContainsKey(up[0]))
								{
									((ClientConfig)Settings.Server.Users[up[0]])._PASSHASH = up[1];
								}
							}
							helper._Invia(h, null);
							break;

						case Command.kick: //id
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							// With no argument every other connection is closed; otherwise arg is
							// a list index as shown by status. The caller's own connection is
							// never closed here.
							if(arg == null || arg.Length == 0)
							{
								foreach(ClientHandler ch in SyncSockListener.ClientList)
								{
									if(ch != this)
									ch.Close();
								}
							}
							else
							{
								ClientHandler ch = (ClientHandler)SyncSockListener.ClientList[Int32.Parse(arg)];
								if(ch != this)
									ch.Close();
							}

							helper._Invia(new Header(), null);
							break;

						case Command.userlist: //user
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							ShowUsers(arg);

							break;

						case Command.userdel: //user
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							// An admin cannot delete the account they logged in with.
							if(arg != null && arg.Length != 0 && ClientConf._USER != arg)
							{
								Settings.Server.Users.Remove(arg);
							}

							helper._Invia(new Header(), null);

							break;

						case Command.useradd: //user pass gruppo label ladmin isactive
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null && arg.Length != 0)
							{
								// Six newline-separated fields: user, password hash, group, label,
								// admin flag, active flag. An existing user with the same name is
								// replaced.
								string[] clarg = arg.Split('\n');
								if(clarg.Length == 6)
								{
									bool lAdmin = bool.Parse(clarg[4]);
									bool isActive = bool.Parse(clarg[5]);

									Settings.Server.Users[clarg[0]] = 
										new ClientConfig(clarg[0], "", clarg[2], clarg[3], 
										lAdmin, false);
									((ClientConfig)Settings.Server.Users[clarg[0]])._PASSHASH = clarg[1];
									((ClientConfig)Settings.Server.Users[clarg[0]]).Active = isActive;
								}
							}

							helper._Invia(new Header(), null);
							break;

						case Command.connlist: //conn
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							ShowConns(arg);
							break;

						case Command.conndel: //conn
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null && arg.Length != 0)
							{
								Settings.Server.DbConn.Remove(arg);
							}

							helper._Invia(new Header(), null);
							break;

						case Command.connadd: //conn connstr
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null && arg.Length != 0)
							{
								string[] conargs = arg.Split('\n');
								if(conargs.Length == 2)
								{
									// Adds or replaces the named connection.
									Settings.Server.DbConn[conargs[0]] = new OdbcConn(conargs[1]);
								}
							}

							helper._Invia(new Header(), null);
							break;

						case Command.oplist: //tipo
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							ShowOperations(arg);

							break;

						case Command.opdel: //tipo idx
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null)
							{
								// Expects "type\nindex"; indexes past the end of the list are
								// ignored.
								string[] opdarg = arg.Split('\n');
								int idx = Int32.Parse(opdarg[1]);
								if(Settings.Server.DbOperations.ContainsKey(opdarg[0]))
								{
									ArrayList al = (ArrayList)Settings.Server.DbOperations[opdarg[0]];
									if(idx < al.Count)
										al.RemoveAt(idx);
								}
							}

							helper._Invia(new Header(), null);
							break;
						
						case Command.opdelall: //tipo
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null)
							{
								// Removes the whole operation type with all its entries.
								Settings.Server.DbOperations.Remove(arg);
							}

							helper._Invia(new Header(), null);
							break;

						case Command.opadd: //tipo idx connct tab sql
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null && arg.Length != 0)
							{
								// Five fields: type, index, connection, table, SQL. A missing type
								// gets a new empty list first.
								string[] opargs = arg.Split('\n');
								if(opargs.Length == 5)
								{
									int idx = Int32.Parse(opargs[1]);

									if(!Settings.Server.DbOperations.ContainsKey(opargs[0]))
										Settings.Server.DbOperations[opargs[0]] = 
											new ArrayList();

									ArrayList al = (ArrayList)Settings.Server.DbOperations[opargs[0]];
									DbOperation dbop = 
										new DbOperation(opargs[2], opargs[3], opargs[4]);
									// An index outside 0..Count appends, e.g. with three entries 5
									// or -1 go to the end, while 1 inserts before the current
									// second entry.
									if(idx < 0 || idx > al.Count)
										al.Add(dbop);
									else
										al.Insert(idx, dbop);
								}
							}

							helper._Invia(new Header(), null);
							break;



						case Command.grouplist: //group
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}
							ShowGroups(arg);

							break;

						case Command.groupdel: //group idx
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null)
							{
								// Same "group\nindex" rule as opdel, applied to GrouppoTipi.
								string[] opdarg = arg.Split('\n');
								
								int idx = Int32.Parse(opdarg[1]);
								if(Settings.Server.GrouppoTipi.ContainsKey(opdarg[0]))
								{
									ArrayList al = (ArrayList)Settings.Server.GrouppoTipi[opdarg[0]];
									if(idx < al.Count)
										al.RemoveAt(idx);
								}
							}

							helper._Invia(new Header(), null);
							break;
						
						case Command.groupdelall: //group
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null)
							{
								Settings.Server.GrouppoTipi.Remove(arg);
							}

							helper._Invia(new Header(), null);
							break;

						case Command.groupadd: //group idx tipo
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							if(arg != null && arg.Length != 0)
							{
								// Three fields: group, index, type name, with the same
								// append-or-insert rule as opadd.
								string[] opargs = arg.Split('\n');
								if(opargs.Length == 3)
								{
									int idx = Int32.Parse(opargs[1]);

									if(!Settings.Server.GrouppoTipi.ContainsKey(opargs[0]))
										Settings.Server.GrouppoTipi[opargs[0]] = 
											new ArrayList();

									ArrayList al = (ArrayList)Settings.Server.GrouppoTipi[opargs[0]];
									if(idx < 0 || idx > al.Count)
										al.Add(opargs[2]);
									else
										al.Insert(idx, opargs[2]);
								}
							}

							helper._Invia(new Header(), null);
							break;

						case Command.rset: //param=value
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							SetVar(arg, false);
							break;
							
						case Command.rsetall: //param=value
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							SetVar(arg, true);
							break;
		
						case Command.rload:
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							// Reloads settings from arg, replacing the shared tables every handler
							// reads.
							Settings.Load(true, arg);
							h.Initialize();
							helper._Invia(h, null);
							break;

						case Command.rsave:
							if(!ClientConf.Admin)
							{ComandoSconosciuto(); break;}

							Settings.Save(true, arg);
							h.Initialize();
							helper._Invia(h, null);
							break;

						case Command.quit:
							// Clearing ClientConf makes the check after the switch throw and close
							// the connection.
							ClientConf = null;
							break;
						case Command.help: //help
							ShowHelp();
							break;
						// Echoes an empty blank header back.
						case Command.blank:
							h.Initialize();
							h.Cmd = Command.blank;
							helper._Invia(h, null);
							break;
						default:
							// Authenticated sessions just get the unknown-command text; otherwise
							// the connection is ended.
							if(_AUTH && (ClientConf == null || ClientConf._USER != null))
							{
								ComandoSconosciuto();
							}
							else ClientConf = null;
							break;
					}

					// This SocketException goes to the general catch below, which logs it and
					// calls Close.
					if(ClientConf == null)
						throw new SocketException();
				}
				else
				{
					Close();
					return;
				}

				// A socket found disconnected after handling is closed here instead of on the next
				// read.
				if(!helper._Socket.Connected)
				{
					Close();
					return;
				}
			}
			catch(Common.TimeoutException)
			{
			}
			catch(Exception ex)
			{
				Debug.PrintMsg(_Message(ex));
				Debug.PrintMsg(_Message("Connessione interrotta!"));
				Close();
			}
		}

		/// <summary>
		/// Stops pings before closing the helper so no timer send reaches a closed socket; Alive
		/// turns false afterwards.
		/// </summary>
		public void Close()
		{
			Debug.PrintMsg(_Message("Chiusura"));
			PingStop();
			helper.Close();
			ContinueProcess = false;
		}

		public bool Alive{get{return ContinueProcess;}}
	}
}
