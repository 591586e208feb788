using System;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using Gui = ConsoleEx.WinConsole;
using Prog = Trasferimenti2.Common.Debug;
using Utils = Trasferimenti2.Common.Utils;
using Set = Trasferimenti2.Common.Settings;
using Cmd = Trasferimenti2.Common.Command;
using Rsp = Trasferimenti2.Common.Response;
using Trasferimenti2.Common;

namespace Trasferimenti2.Client
{
	/// <summary>
	/// Summary description for NetClient.
	/// </summary>
	public class NetClient
	{
        //Funzione per disabilitare la visualizzazione dei dati sullo schemo
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr GetStdHandle(int nStdHandle);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

		//Directory di questo EXE
		static string _PWD = System.IO.Directory.GetParent(Common.Settings.All._Exe_FullName).FullName;

		static NetHelper nethelp = null;
        static bool batch = false;

        static void Stop() 
        {
            //Allo scopo di fare le cose piu' pulite possibile...
            nethelp.Close();
        }

        static void SetUsername(string User) 
        {
			string _user = User;
			// A name that is empty or too long counts as missing. The prompt only appears when no
			// user was stored earlier; otherwise the stored name is kept.
			if (_user == null || _user.Length == 0 || _user.Length > Set.All._MaxUserChar) {
				_user = Set.Client._USER;
				if (Set.Client._USER == null) {
					// Batch mode must never block on the console, so a missing user is an error
					// instead of a prompt.
					if(batch)
						throw new Exception("Per utilizzo batch specificare l'utente");

					Gui.Write("Inserire Nome Utente: ");
					_user = "";
					int _ch_ = 0;
					int _count_ = 0;
					while(true) {
						_ch_ = Gui.Read();
						// The loop stops at a newline. Characters past _MaxUserChar are read but
						// not kept, so they do not reach the next prompt.
						if(_ch_ == Environment.NewLine[0]) {
							// Consumes the rest of the newline sequence, e.g. the '\n' after '\r'
							// on Windows, so the next prompt does not start with a stray
							// character.
							for(int i=1;i<Environment.NewLine.Length;i++) {
								Gui.Read();
							}
							break;
						}
						if((++_count_) > Set.All._MaxUserChar)
							continue;
						_user += (char)_ch_;
					}
				}
			}
        	Set.Client._USER = _user;
		}

		static string GetPass() {
			string _pass = null;
			//Blocco la visualizzazione dei caratteri battuti....
			uint mode;
			GetConsoleMode(GetStdHandle(-10), out mode);
			// Masking with 6 and then XOR with 6 clears ENABLE_ECHO_INPUT and ENABLE_LINE_INPUT on
			// the stdin handle (-10). Typed characters are then not echoed, and each key reaches
			// Gui.Read one at a time instead of after Enter.
			SetConsoleMode(GetStdHandle(-10), (mode | 6 /* ENABLE_ECHO_INPUT|ENABLE_LINE_INPUT */) ^ 6);
			//Ciclo la lettura
			int _ch_;
			_pass = "";
			int _count_ = 0;
			while(true) {
				_ch_ = Gui.Read();
				// Only the first character of Environment.NewLine ends input. With line input off,
				// "\r\n" may arrive as a lone '\r', and any trailing '\n' is left for the next
				// read.
				if(_ch_ == Environment.NewLine[0])
					break;
				// The count is checked before the character is appended. With a limit of N, at
				// most N characters are kept, as _PASS keeps them; keys past it are read up to
				// the newline and dropped.
				if((++_count_) > Set.All._MaxPassChar)
					continue;
				Gui.Write("*");
				_pass += (char)_ch_;
			}
			Gui.WriteLine();
			// Restores the mode saved above. If an exception is thrown inside the read loop, this
			// line never runs and the console stays without echo.
			SetConsoleMode(GetStdHandle(-10), mode);
			return _pass;
		}

        static void SetPassword(string Pass) 
        {
			string _pass = Pass;
			// An empty password is accepted as given. Only a null or over-long password triggers
			// the prompt.
			if (_pass == null || _pass.Length>Set.All._MaxPassChar) {
                    if(batch)
                        throw new Exception("Per utilizzo batch specificare la password");

					Gui.Write("Digitare la password: ");
					_pass = GetPass();
			}
        	Set.Client._PASS = _pass;
		}

		static Response Login(string user, string pass) {
			Header header = new Header();
			SetUsername(user);
			SetPassword(pass);
			header.Cmd = Cmd.user;
			// The login payload is the user name, then "\n", then the password hash. The user name
			// therefore must not contain '\n'.
			nethelp._Invia(header,Set.Client._USER + "\n" + Set.Client._PASSHASH);
			string tmpstr;
			int iread = nethelp._Ricevi(out header,out tmpstr);
			// A zero-byte read means the server sent nothing, and it is treated as a failed login.
			if(iread == 0)
				return Rsp.failed;
			return header.Rsp;
		}

		public static void StartClient(string host, string port, string user, string pass, string percorso, bool invia)
		{
                Gui.Initialize(500,200);
                Console.WriteLine("- Console Trasferimenti " + Common.Settings.All.Version + "\n");
				//Lasciamo nella directory dell'eseguibile...
				Directory.SetCurrentDirectory(_PWD);

            // A path on the command line switches to batch mode. The invia flag decides whether
            // the path is the source to upload or the destination to download into.
            if (percorso != null)
            {
                //Niente domande all'utente!
                batch = true;
                //Siamo in modalita' batch
                if (invia)
                {
                    Common.Settings.Client._SORG = percorso;
                }
                else
                {
                    Common.Settings.Client._DEST = percorso;
                }
            }

			if(host != null && host.Length>0) {
				Set.Client.Host = host;
			} else {
				Console.Write("Inserire host: ");
				Set.Client.Host = Console.ReadLine();
			}

			if(port != null && port.Length>0) {
				// int.Parse throws on a bad or empty port. That happens before the try below, so
				// the exception is not caught here.
				Set.Client.Port = int.Parse(port);
			} else {
				Console.Write("Inserire porta: ");
				Set.Client.Port = int.Parse(Console.ReadLine());
			}

			try 
			{
				//Apro il socket di connessione alla porta remota
				Utils.ClientConnect(Set.Client.Host, Set.Client.Port, out nethelp);

                //Instaura la comprensione delle istruzioni
				Header header = new Header();

				if(nethelp._CanWrite && nethelp._CanRead) 
				{
					string output = "";
					int iread = 0;

					//Header
					//Username
					//Password

					if(Login(user, pass) == Response.success) {
						Prog.PrintMsg("Login riuscito");
					} else {
						Prog.PrintMsg("Login fallito!");
						Stop();
						return;
					}

                    //Skip the dance if necessary!
                    if (Set.Client._SORG != null)
                    {
                        //File _SORG -> host
                        Utils._InviaFile(nethelp, Set.Client._SORG, out output, null);
                        // iread is still 0 at this point; it is printed only as-is.
                        Prog.PrintMsg("This is what the host returned to you: " + output + " " + iread);
                    }
                    else if (Set.Client._DEST != null)
                    {
                        header.Initialize();
                        header.Cmd = Cmd.dbget;
                        nethelp._Invia(header, null);
                        // Ping frames can arrive before the real reply and are skipped. The first
                        // non-ping header decides what happens next.
                        do
                        {
                            iread = nethelp._Ricevi(out header, out output);
                        } while (header.Cmd == Cmd.ping);
                        // The server answers a dbget with lput, and its payload is the byte length
                        // of the file that follows. Any other reply is ignored in batch mode.
                        if (header.Cmd == Cmd.lput)
                        {
                            Prog.PrintMsg("This is what the host returned to you: " + output + " " + iread);
                            output = Utils._RiceviFile(nethelp, int.Parse(output), Set.Client._DEST, null).ToString();
                            Prog.PrintMsg("This is what the host returned to you: " + output + " " + iread);
                        }
                    }
                    else
                    {

                        //Inizializzo dicendo che non ho ancora ricevuto risposta
                        Cmd _cmd_ = Cmd.NULL;
                        string args = null;
                        string u = Set.Client._USER;

                        //Ciclo di ricezione dati
                        while (true)
                        {
                            Gui.Write(u + "> ");
                            output = Gui.ReadLine();
                            // la fine dello standard input chiude la sessione come quit
                            if (output == null)
                            {
                                output = Cmd.quit.ToString();
                            }
                            Utils._ParseInput(output, out _cmd_, out args);

                            //Processa la stringa di input
                            if (_cmd_ == Cmd.lput)
                            {
                                /*************************** INVIA FILE ******************************/
                                header.Rsp = Utils._InviaFile(nethelp, args, out output, null);
                            }
                            else if (_cmd_ == Cmd.ldir)
                            {
                                try
                                {
                                    if (args == null || args == "")
                                    {
                                        args = Directory.GetCurrentDirectory();
                                    }
                                    // Appending the separator lets a bare drive such as "C:"
                                    // resolve to the drive root instead of that drive's current
                                    // directory.
                                    DirectoryInfo d = new DirectoryInfo(args + Path.DirectorySeparatorChar); //List the directories

                                    Gui.WriteLine(d.FullName);
                                    foreach (FileSystemInfo f in d.GetFileSystemInfos())
                                    {
                                        output = "";
                                        if (File.Exists(f.FullName))
                                        {
                                            // The column width is the digit count of
                                            // 9007199254740991, which is 16 characters. Sizes and
                                            // the "Directory" label line up, e.g. a 2048-byte file
                                            // shows as "2" right-aligned in 16 characters.
                                            output += (((FileInfo)(f)).Length / 1024L/*KB*/).ToString().PadLeft(9007199254740991L.ToString().Length) + " KB  " + ((FileInfo)f).Name;
                                        }
                                        else
                                        {
                                            output += " Directory".PadRight(9007199254740991L.ToString().Length) + "     " + ((DirectoryInfo)f).Name;
                                        }
                                        Gui.WriteLine(output);
                                    }
                                    output = null;
                                }
                                catch (Exception e)
                                {
                                    // On failure, output is null after the listing or holds the
                                    // partial row. The exception text is appended and printed by
                                    // the check at the end of the loop.
                                    output += "\n" + e.ToString();
                                }
                            }
                            else if (_cmd_ == Cmd.lcd)
                            {
                                try
                                {
                                    if (args != null && args != "")
                                    {
                                        Directory.SetCurrentDirectory(args + Path.DirectorySeparatorChar);
                                    }
                                    output = Directory.GetCurrentDirectory();
                                }
                                catch (Exception e)
                                {
                                    output += "\n" + e.ToString();
                                }
                            }
                            else if (_cmd_ == Cmd.user)
                            {
                                if (args == null || args.Length == 0)
                                {
                                    args = u;
                                }
                                // Passing a null password makes SetPassword prompt, except in
                                // batch mode, which never gets here. A failed re-login ends the
                                // whole client.
                                if (Login(args, null) == Response.success)
                                {
                                    u = args;
                                    Prog.PrintMsg("Login riuscito");
                                }
                                else
                                {
                                    Prog.PrintMsg("Login fallito!");
                                    Stop();
                                    return;
                                }
                            }
                            else if (_cmd_ == Cmd.pass)
                            {
                                string utente = args;
                                string passnew;
                                if (utente == null || utente.Length == 0)
                                {
                                    utente = u;
                                }
                                Console.Write("Password: ");
                                passnew = GetPass();
                                Console.Write("Retype Password: ");
                                if (passnew == GetPass())
                                {
                                    // Only the SHA1 hash of the new password is sent, never the
                                    // plain text.
                                    nethelp._Invia(new Header(_cmd_, Rsp.NULL), utente + "\n" + Utils._get_string_SHA1(passnew));
                                    nethelp._Ricevi(out header, out output);
                                }
                                else
                                {
                                    Console.WriteLine("Le password non corrispondono...");
                                }
                            }
                            else if (_cmd_ == Cmd.useradd)
                            {
                                string utente = args;
                                string passnew = null;
                                string type = null;
                                string label = null;
                                bool admin = false;
                                bool active = false;
                                if (utente == null || utente.Length == 0 || utente.Length > Set.All._MaxUserChar)
                                {
                                    do
                                    {
                                        Console.Write("Username: ");
                                        utente = Console.ReadLine();
                                    }
                                    while (utente.Length > Set.All._MaxUserChar);
                                }
                                // An empty name typed at the prompt cancels useradd without
                                // contacting the server.
                                if (utente.Length > 0)
                                {
                                    do
                                    {
                                        Console.Write("Password: ");
                                        passnew = GetPass();
                                    }
                                    while (utente.Length > Set.All._MaxPassChar);
                                    string passconf = null;
                                    do
                                    {
                                        Console.Write("Retype Password: ");
                                        passconf = GetPass();
                                    }
                                    while (utente.Length > Set.All._MaxPassChar);
                                    if (passnew == passconf)
                                    {
                                        passnew = Utils._get_string_SHA1(passnew);
                                        Console.Write("Tipo: ");
                                        type = Console.ReadLine();
                                        Console.Write("Label: ");
                                        label = Console.ReadLine();
                                        try
                                        {
                                            string isys;
                                            Console.Write("Admin (default=FALSE): ");
                                            isys = Console.ReadLine();
                                            // "y", "yes" or "true" in any case give true. Any
                                            // other input makes bool.Parse throw, and the catch
                                            // turns that into false.
                                            admin = string.Compare("y", isys, true) == 0 || string.Compare("yes", isys, true) == 0 || bool.Parse(isys);
                                        }
                                        catch
                                        {
                                            admin = false;
                                        }
                                        try
                                        {
                                            string isys;
                                            Console.Write("Active (default=FALSE): ");
                                            isys = Console.ReadLine();
                                            active = string.Compare("y", isys, true) == 0 || string.Compare("yes", isys, true) == 0 || bool.Parse(isys);
                                        }
                                        catch
                                        {
                                            active = false;
                                        }
                                        // Fields are sent in a fixed order separated by newlines:
                                        // user, hash, type, label, admin, active. None of them may
                                        // contain '\n'.
                                        nethelp._Invia(new Header(_cmd_, Rsp.NULL), utente + "\n" + passnew + "\n" + type + "\n" + label + "\n" + admin + "\n" + active);
                                        nethelp._Ricevi(out header, out output);
                                    }
                                    else
                                    {
                                        Console.WriteLine("Le password non corrispondono...");
                                    }
                                }
                            }
                            else if (_cmd_ == Cmd.userdel)
                            {
                                string utente = args;
                                if (utente == null || utente.Length == 0 || utente.Length > Set.All._MaxUserChar)
                                {
                                    do
                                    {
                                        Console.Write("Username: ");
                                        utente = Console.ReadLine();
                                    }
                                    while (utente.Length > Set.All._MaxUserChar);
                                }
                                if (utente != null && utente.Length != 0)
                                {
                                    nethelp._Invia(new Header(_cmd_, Rsp.NULL), utente);
                                    nethelp._Ricevi(out header, out output);
                                }
                            }
                            else if (_cmd_ == Cmd.connadd)
                            {
                                string conn = args;
                                string connstr = null;
                                if (conn == null || conn.Length == 0)
                                {
                                    Console.Write("Conn: ");
                                    conn = Console.ReadLine();
                                }
                                if (conn.Length != 0)
                                {
                                    Console.Write("ConnStr: ");
                                    connstr = Console.ReadLine();
                                    if (connstr.Length != 0)
                                    {
                                        nethelp._Invia(new Header(_cmd_, Rsp.NULL), conn + Set.All._SepToSend + connstr);
                                        nethelp._Ricevi(out header, out output);
                                    }
                                }
                            }
                            else if (_cmd_ == Cmd.opadd)
                            {
                                string op = args;
                                int ind = -1;
                                string conn = null;
                                string query = null;
                                string table = null;
                                if (op == null || op.Length == 0)
                                {
                                    Console.Write("Op: ");
                                    op = Console.ReadLine();
                                }
                                if (op.Length != 0)
                                {
                                    Console.Write("OpIND (default=last=-1): ");
                                    try
                                    {
                                        // Blank or non-numeric input gives -1, which is sent as-is
                                        // and stands for "last" according to the prompt.
                                        ind = int.Parse(Console.ReadLine());
                                    }
                                    catch
                                    {
                                        ind = -1;
                                    }
                                    Console.Write("Query: ");
                                    query = Console.ReadLine();
                                    if (query.Length != 0)
                                    {
                                        Console.Write("Conn: ");
                                        conn = Console.ReadLine();
                                        if (conn.Length > 0)
                                        {
                                            Console.Write("Tabella: ");
                                            table = Console.ReadLine();
                                            nethelp._Invia(new Header(_cmd_, Rsp.NULL), op + "\n" + ind + "\n" + conn + "\n" + query + "\n" + table);
                                            nethelp._Ricevi(out header, out output);
                                        }
                                    }
                                }
                            }
                            else if (_cmd_ == Cmd.opdel)
                            {
                                int ind = -1;
                                string op = args;
                                if (op == null || op.Length == 0)
                                {
                                    Console.Write("Op: ");
                                    op = Console.ReadLine();
                                }
                                if (op.Length != 0)
                                {
                                    Console.Write("OpIND: ");
                                    try
                                    {
                                        ind = int.Parse(Console.ReadLine());
                                    }
                                    catch
                                    {
                                        ind = -1;
                                    }
                                    // Deletion needs an explicit index. A negative or unparsable
                                    // one silently skips the request.
                                    if (ind >= 0)
                                    {
                                        nethelp._Invia(new Header(_cmd_, Rsp.NULL), op + "\n" + ind);
                                        nethelp._Ricevi(out header, out output);
                                    }
                                }
                            }
                            else if (_cmd_ == Cmd.opdelall)
                            {
                                string op = args;
                                if (op == null || op.Length == 0)
                                {
                                    Console.Write("Op: ");
                                    op = Console.ReadLine();
                                }
                                if (op.Length != 0)
                                {
                                    nethelp._Invia(new Header(_cmd_, Rsp.NULL), op);
                                    nethelp._Ricevi(out header, out output);
                                }
                            }
                            else if (_cmd_ == Cmd.groupadd)
                            {
                                int ind = -1;
                                string group = args;
                                string type = null;
                                if (group == null || group.Length == 0)
                                {
                                    Console.Write("Group: ");
                                    group = Console.ReadLine();
                                }
                                if (group.Length != 0)
                                {
                                    Console.Write("GroupIND (default=last=-1): ");
                                    try
                                    {
                                        ind = int.Parse(Console.ReadLine());
                                    }
                                    catch
                                    {
                                        ind = -1;
                                    }
                                    Console.Write("Tipo: ");
                                    type = Console.ReadLine();
                                    if (type.Length != 0)
                                    {
                                        nethelp._Invia(new Header(_cmd_, Rsp.NULL), group + "\n" + ind + "\n" + type);
                                        nethelp._Ricevi(out header, out output);
                                    }
                                }
                            }
                            else if (_cmd_ == Cmd.groupdel)
                            {
                                int ind = -1;
                                string group = args;
                                if (group == null || group.Length == 0)
                                {
                                    Console.Write("Group: ");
                                    group = Console.ReadLine();
                                }
                                if (group.Length != 0)
                                {
                                    Console.Write("GroupIND: ");
                                    try
                                    {
                                        ind = int.Parse(Console.ReadLine());
                                    }
                                    catch
                                    {
                                        ind = -1;
                                    }
                                    if (ind >= 0)
                                    {
                                        nethelp._Invia(new Header(_cmd_, Rsp.NULL), group + "\n" + ind);
                                        nethelp._Ricevi(out header, out output);
                                    }
                                }
                            }
                            else if (_cmd_ == Cmd.groupdelall)
                            {
                                string group = args;
                                if (group == null || group.Length == 0)
                                {
                                    Console.Write("Group: ");
                                    group = Console.ReadLine();
                                }
                                if (group.Length != 0)
                                {
                                    nethelp._Invia(new Header(_cmd_, Rsp.NULL), group);
                                    nethelp._Ricevi(out header, out output);
                                }
                            }
                            else if (_cmd_ == Cmd.lset || _cmd_ == Cmd.lsetall)
                            {
                                Type type = null;
                                string key = null;
                                string value = null;
                                if (_cmd_ == Cmd.lset)
                                {
                                    type = typeof(ClientSettings);
                                }
                                else
                                {
                                    type = typeof(AllSettings);
                                }

                                if (args != null && args != "")
                                {
                                    key = args;
                                    Console.WriteLine("Valore: ");
                                    value = Console.ReadLine();
                                }
                                // With no argument, key and value stay null and SetVar receives
                                // nulls.
                                output = Utils.SetVar(key, value, type);
                            }
                            else if (_cmd_ == Cmd.lload)
                            {
                                Common.Settings.Load(false, args);
                            }
                            else if (_cmd_ == Cmd.lsave)
                            {
                                Common.Settings.Save(false, args);
                            }
                            else
                            {
                                //Verifica se il parametro fornitoti riguardi il settaggio del percorso con il server
                                if (args != null && args != "")
                                {
                                    // For a download, the argument is saved locally as the
                                    // destination path and is also sent to the server.
                                    if (_cmd_ == Cmd.dbget || _cmd_ == Cmd.lget)
                                    {
                                        Common.Settings.Client._DEST = args;
                                    }
                                    else if (_cmd_ == Cmd.rsetall || _cmd_ == Cmd.rset)
                                    {
                                        Console.WriteLine("Valore: ");
                                        args += Common.Settings.All._SepToSend + Console.ReadLine();
                                    }
                                }
                                header.Initialize();
                                header.Cmd = _cmd_;
                                nethelp._Invia(header, args);
                                // The quit command is sent before the loop exits, and no reply is
                                // awaited.
                                if (_cmd_ == Cmd.quit)
                                {
                                    Gui.WriteLine("Uscita");
                                    break;
                                }
                                //Ricevi risposta
                                while (true)
                                {
                                    iread = nethelp._Ricevi(out header, out output);
                                    if (header.Cmd != Cmd.ping)
                                    {
                                        if (header.Cmd == Cmd.actas)
                                        {
                                            u = output;
                                            break;
                                        }
                                        else if (header.Cmd == Cmd.lput)
                                        {
											// The payload is the file size in bytes. The bar is
											// sized for 50 marks before the transfer starts.
											InitProgresso(int.Parse(output),50);
											output = Utils._RiceviFile(nethelp, int.Parse(output), Set.Client._DEST, new ProgressoDelegate(Progresso)) + "\n";
											Console.WriteLine();
                                        }
                                        if (output != null)
                                        {
                                            Gui.Write(output);
                                        }
                                        if (header.Rsp != Rsp.cont) { break; }
                                    }
                                }
                                // Everything was already printed inside the loop, so clearing
                                // output keeps the check below from printing it twice.
                                output = null;
                            }
                            if (output != null && output.Length!=0)
                            {
                                Gui.WriteLine(output);
                            }
                        }
                    }

                    // The connection is closed at the end of the session, and after a failed login.
                    Stop();
				} 
				else if(!nethelp._CanRead) 
				{
					Prog.PrintMsg ( "You can not read data from this stream" );
                    Stop();
				} 
				else if(!nethelp._CanWrite) 
				{
					Prog.PrintMsg ( "You can not write data to this stream" );
                    Stop();
				}//End of if(nethelp._CanWrite && nethelp._CanRead)
			}
			catch(SocketException) 
			{
				Prog.PrintMsg ( "Server not available!" );
			}
			catch(IOException)
			{
				Prog.PrintMsg ( "Server not available!" );
			}
			catch (Exception e) 
			{
				Prog.PrintMsg ( e.ToString() );
			}
		}

		static int step = 0;
		static int totletti = 0;
		static int scritti = 0;
		static void InitProgresso(int tot, int totstep) {
			Console.WriteLine(string.Format("|{0,"+(-totstep)+"}|","Progresso"));
			Console.Write("|");
			// Bytes per mark. For a 1000-byte file and 50 steps this is 20. A file under 50 bytes
			// makes it 0, and the division in Progresso then throws and is swallowed.
			step = tot/totstep;
			totletti = 0;
			scritti = 0;
		}
		static void Progresso(int letti) {
			try {
				totletti += letti;
				// Prints marks until their count passes totletti/step. With step 20, after 100
				// bytes read, marks 0 to 5 are printed, so the bar runs one mark ahead.
				for(int i=scritti;i<=totletti/step;i++) {
					scritti++;
					Console.Write("X");
				}
			}catch {/*Ignoro il fatto che non riesco a scrivere..*/}
		}
    }
}
