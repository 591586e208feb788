/*
 * Reads the command line and starts one mode of the program: the socket server; a network client
 * that sends, receives or opens a console; the Windows client; installation or removal of the
 * Windows service; or the service itself. confronta matches arguments to Args members, and a loop
 * keeps a pending option in pre and the chosen mode in val. A validation step shows the usage text
 * and exits with 1 on a bad combination. With no arguments the Windows client starts, unless
 * another window of the program is running, which is brought forward instead. Exceptions from any
 * mode are logged and give exit code 1.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Diagnostics;

namespace Trasferimenti2
{
	/// <summary>
	/// Riconosce le istruzioni e gestisce le chiamate ai moduli principali.
	/// </summary>
	class MainClass
	{
		/// <summary>
		/// Each member's name, matched ignoring case and with an optional argprefix, is the switch
		/// typed by the user; renaming a member changes both the accepted switch and the usage
		/// text.
		/// </summary>
		private enum Args
		{
			server,
			runservice,
			install,
			uninstall,
			port,
			host,
			send,
			recv,
			console,
			user,
			pass,
			update,
			winclient,
			help
		}

		/// <summary>
		/// Parametro come stringa di prefisso con slash or dash.
		/// </summary>
		private static string argprefix = @"-";

		#region Metodi e costati per la gestione di una sola istanza

		/// <summary>
		/// Values for the nCmdShow argument of ShowWindowAsync; the single-instance path passes
		/// SW_RESTORE to un-minimise the other window.
		/// </summary>
		const int SW_HIDE = 0;
		const int SW_SHOWNORMAL = 1;
		const int SW_SHOWMINIMIZED = 2;

		const int SW_SHOWMAXIMIZED = 3;
		const int SW_SHOWNOACTIVATE = 4;
		const int SW_RESTORE = 9;
		const int SW_SHOWDEFAULT = 10;

		[DllImportAttribute("User32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);
		[DllImportAttribute("User32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
		[DllImportAttribute("User32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);

		/// <summary>
		/// Vero se il processo e' una finestra del programma proc: sotto Mono gli altri processi hanno
		/// il nome del runtime, e il programma e' il primo .exe della loro riga di comando, senza
		/// argomenti o con -winclient (un server, una console o il servizio dello stesso programma no).
		/// </summary>
		private static bool Finestra(Process p, string proc)
		{
			try
			{
				// cmdline holds the arguments separated and ended by NUL, so a program started
				// with no arguments splits into the runtime, the .exe and a final empty string;
				// the a[i + 1] == "" test sees that empty element.
				string[] a = File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0');
				// Only the first element ending in .exe decides. If it is the last element, a[i +
				// 1] throws and the catch falls back to the process name.
				for (int i = 0; i < a.Length; i++)
					if (a[i].EndsWith(".exe"))
						return Path.GetFileNameWithoutExtension(a[i]) == proc && (a[i + 1] == "" || confronta(a[i + 1], Args.winclient));
			}
			catch { }
			// Reached when /proc cannot be read, as on Windows, or when no argument ends in .exe;
			// then any process with the same name counts, whatever its arguments.
			return p.ProcessName == proc;
		}

		#endregion ----------------------------------------------------

		/// <summary>
		/// Stampa su console l'help
		/// </summary>
		private static void erroreargs()
		{
			// One line per mode is built from argprefix and the Args names, so the text follows
			// any renaming; the final ReadLine keeps the console open until Enter.
			ConsoleEx.WinConsole.Initialize();

			ConsoleEx.WinConsole.WriteLine("Uso:");

			ConsoleEx.WinConsole.WriteLine(
                Path.GetFileName(Common.Settings.All._Exe_FullName) + @" " + argprefix + Args.server.ToString() + @" [" + argprefix + Args.port.ToString() + @" PORT]");

			ConsoleEx.WinConsole.WriteLine(
                Path.GetFileName(Common.Settings.All._Exe_FullName) + @" " + argprefix + Args.winclient.ToString());

			ConsoleEx.WinConsole.WriteLine(
                Path.GetFileName(Common.Settings.All._Exe_FullName) + @" " + argprefix + Args.send + "|" + argprefix + Args.recv + @" FILE [" +
				argprefix + Args.host.ToString() + @" HOST] [" + argprefix + Args.port.ToString() + @" PORT] [" + argprefix + Args.user.ToString() + @" USER] [" +
				argprefix + Args.pass.ToString() + @" PASS]");

			ConsoleEx.WinConsole.WriteLine(
                Path.GetFileName(Common.Settings.All._Exe_FullName) + @" " + argprefix + Args.console.ToString() + @" [" +
				argprefix + Args.host.ToString() + @" HOST] [" + argprefix + Args.port.ToString() + @" PORT] [" + argprefix + Args.user.ToString() + @" USER] [" +
				argprefix + Args.pass.ToString() + @" PASS]");

			ConsoleEx.WinConsole.WriteLine(
                Path.GetFileName(Common.Settings.All._Exe_FullName) + @" " + argprefix + Args.install.ToString() + @" [" +
				argprefix + Args.user.ToString() + @" USER] [" + argprefix + Args.pass.ToString() + @" PASS]");

			ConsoleEx.WinConsole.WriteLine(
                Path.GetFileName(Common.Settings.All._Exe_FullName) + @" " + argprefix + Args.uninstall.ToString());

            ConsoleEx.WinConsole.WriteLine(
                Path.GetFileName(Common.Settings.All._Exe_FullName) + @" " + argprefix + Args.help.ToString());

			ConsoleEx.WinConsole.ReadLine();
		}

		/// <summary>
		/// confronta l'enumeratore con una stringa
		/// </summary>
		/// <param name="Arg">Stringa com'è scritta dall'utente</param>
		/// <param name="Val">Stringa dell'enumeratore</param>
		/// <returns>Vero se e solo se i due insiemi di caratteri sono uguali</returns>
		public static bool confronta(string Arg, Enum Val)
		{
			// A null Arg gives false, which lets Main test the pending option pre even when none
			// is set.
			if (Arg == null)
				return false;
			string _App = Arg;
			// Only one leading prefix is removed and the rest compared ignoring case: "-SEND" and
			// "send" both match Args.send, "--send" does not.
			if (_App.StartsWith(argprefix))
				_App = _App.Substring(argprefix.Length);
			return string.Compare(_App, Val.ToString(), true) == 0;
		}

		/// <summary>
		/// Classe principale del programma
		/// </summary>
		/// <example>
		/// An example using this class.
		/// <code>
		/// -server [-port PORT]
		/// 
		/// [Service] -winclient
		/// 
		/// -send|-recv FILE [-host HOST] [-port PORT] [-user USER] [-pass PASS]
		/// 
		/// -console [-host HOST] [-port PORT] [-user USER] [-pass PASS]
		/// 
		/// -install [-user USER] [-pass PASS]
		/// [Service] -uninstall
		/// 
		/// [Service] -help
		/// 
		/// </code>
		/// </example>
		[STAThread]
        public static int Main(string[] args)
        {
            try
            {
                #region ANALISI PARAMETRI

                // Options not given stay null and are passed on as null to the chosen mode.
                string port = null, host = null, user = null, pass = null, file = null;

                // pre holds an option still waiting for its value; val holds the mode switch,
                // which for -send and -recv is set only once their FILE has arrived.
                string pre = null, val = null;

                for (int i = 0; i < args.Length; i++)
                {

                    // A value-taking switch is recorded only when no option is pending; -send and
                    // -recv are taken only before a mode is chosen.
                    if (pre == null && (
                            (val == null && (confronta(args[i], Args.send) || confronta(args[i], Args.recv))) ||
                            (confronta(args[i], Args.user) || confronta(args[i], Args.pass) || confronta(args[i], Args.host) || confronta(args[i], Args.port))
                        ))
                    { pre = args[i]; continue; }

                    // -help counts only where a switch is expected, so "-user -help" makes the
                    // user name "-help".
                    if (pre == null && confronta(args[i], Args.help))
                    { erroreargs(); return 1; }

                    if (pre == null && val == null && confronta(args[i], Args.server))
                    { val = args[i]; pre = null; }
                    else if (pre == null && val == null && confronta(args[i], Args.console))
                    { val = args[i]; pre = null; }
                    else if (pre == null && val == null && (
                            confronta(args[i], Args.winclient) ||
                            confronta(args[i], Args.install) || confronta(args[i], Args.uninstall) || confronta(args[i], Args.runservice)
                        ))
                    { val = args[i]; pre = null; }
                    else if (val == null && file == null && i < args.Length && (
                            confronta(pre, Args.send) || confronta(pre, Args.recv))
                        )
                    { val = pre; file = args[i]; pre = null; }
                    else if (pre != null && i < args.Length && confronta(pre, Args.user))
                    { user = args[i]; pre = null; }
                    else if (pre != null && i < args.Length && confronta(pre, Args.pass))
                    { pass = args[i]; pre = null; }
                    else if (pre != null && i < args.Length && confronta(pre, Args.port))
                    { port = args[i]; pre = null; }
                    else if (pre != null && i < args.Length && confronta(pre, Args.host))
                    { host = args[i]; pre = null; }

                }

                // Set after the loop, so a bare start means the Windows client.
                if (args.Length == 0)
                    val = argprefix + Args.winclient;

                // Rejected: an option left without a value, no mode, a file with -server or
                // -console, -send or -recv without one, and any option with -winclient, -uninstall
                // or -runservice. For -server and -install, options outside their usage are
                // accepted and left unused.
                if (pre != null || val == null ||
                    (confronta(val, Args.server) && file != null) ||
                    ((confronta(val, Args.send) || confronta(val, Args.recv)) && file == null) ||
                    (confronta(val, Args.console) && file != null) ||

                    ((
                        confronta(val, Args.winclient) ||
                        confronta(val, Args.uninstall) || confronta(val, Args.runservice)
                     ) && (file != null || port != null || host != null || user != null || pass != null))
                   )
                {
                    erroreargs();
                    return 1;
                }

                #endregion

                // Runs once for every valid mode, before that mode starts.
                Common.Utils._delTempFiles();

                if (confronta(val, Args.server))
                {
                    NetServer.SyncSockListener.StartListening(port);
                }
                else if (confronta(val, Args.send) || confronta(val, Args.recv) || confronta(val, Args.console))
                {
                    // The last argument is true only for -send; -recv and -console both pass
                    // false, and -console always passes a null file.
                    Client.NetClient.StartClient(host, port, user, pass, file, confronta(val, Args.send));
                }
                else if (confronta(val, Args.winclient))
                {

                    #region Meccanismo di gestione di una sola istanza per volta

                    // Every process for which Finestra is true counts as a window of this program,
                    // normally the current one included.
                    string proc = Process.GetCurrentProcess().ProcessName;
                    Process[] pl = Array.FindAll(Process.GetProcesses(), p => Finestra(p, proc));

                    if (pl.Length > 1)
                    {
                        // esiste già... portiamolo in primo piano
                        Process cur = Process.GetCurrentProcess();
                        // The other window is taken from the first two entries: other is 1 when
                        // this process is pl[0], else 0.
                        int other = 0;

                        if (pl[0].Id == cur.Id)
                            other = 1;

                        // bring it to the foreground

                        IntPtr frmHdl = pl[other].MainWindowHandle;

                        // A minimised window is restored before being brought to the front; this
                        // instance then exits with 1 without opening its own window.
                        if (MainClass.IsIconic(frmHdl))
                            MainClass.ShowWindowAsync(frmHdl, SW_RESTORE);

                        MainClass.SetForegroundWindow(frmHdl);

                        return 1;
                    }

                    #endregion
		
                    // Exceptions escaping the message loop are discarded, so the program still
                    // returns 0.
                    try 
                    {
                        // avvia l'interfaccia Windows
                        Application.Run(new WindowsClient.WinClient());
                    }
                    catch { }
					
                }
                else if (confronta(val, Args.install))
                {
                    SvcInstaller.ServiceInstaller si = new SvcInstaller.ServiceInstaller();
                    // The service command line is this executable followed by -runservice, so the
                    // service control manager starts this same program in the runservice branch
                    // below. SERVICE_DEMAND_START makes the service start manually, and user and
                    // pass go to the installer as given, possibly null.
                    si.InstallService(Common.Settings.All._Exe_FullName + " " + argprefix + Args.runservice, Common.Settings.Server.ServiceName, Common.Settings.Server.ServiceDisplayName, SvcInstaller.StartType.SERVICE_DEMAND_START, user, pass);
                }
                else if (confronta(val, Args.uninstall))
                {
                    SvcInstaller.ServiceInstaller si = new SvcInstaller.ServiceInstaller();
                    // Removes the service by the same ServiceName used at install.
                    si.UnInstallService(Common.Settings.Server.ServiceName);
                }
                else if (confronta(val, Args.runservice))
                {
                    // avvia il Servizio di rete per il trasferimento dati
                    NetServer.SyncSockListener s = new NetServer.SyncSockListener();
                    // The listener itself is the ServiceBase; Run returns only when the service
                    // process ends.
                    ServiceBase.Run(s);
                }

                // 0 means the mode finished; 1 means usage shown, another window found or an
                // exception.
                return 0;
            }
            catch (Exception e)
            {
                // Exceptions from parsing or from any mode are reported through
                // Common.Debug.PrintMsg instead of ending the process unhandled.
                Common.Debug.PrintMsg(e);
                return 1;
            }
		}
	}
}
