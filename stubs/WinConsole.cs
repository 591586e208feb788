// Sostituto di ConsoleEx.WinConsole (la console di Windows, non disponibile qui):
// gli stessi membri chiamati dal programma, sopra System.Console.
using System;
using System.Runtime.InteropServices;

namespace ConsoleEx
{
	public static class WinConsole
	{
		static bool initialized = false;
		static int bufferHeight = 0;

		public static bool Initialized { get { return initialized; } }

		public static int BufferHeight
		{
			get { return bufferHeight; }
			set { bufferHeight = value; }
		}

		public static void Initialize() { initialized = true; }

		public static void Initialize(int larghezza, int altezza)
		{
			Initialize();
			bufferHeight = altezza;
		}

		public static void Write(object o) { Console.Write(o); }
		public static void WriteLine(object o) { Console.WriteLine(o); }
		public static void WriteLine() { Console.WriteLine(); }
		[DllImport("kernel32.dll")]
		static extern IntPtr GetStdHandle(int nStdHandle);
		[DllImport("kernel32.dll")]
		static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

		// Sotto il driver di console di Mono (stubs/winapi.c), che ripete da se' i tasti, senza
		// ENABLE_ECHO_INPUT ogni tasto arriva da solo e non si vede.
		public static int Read()
		{
			uint modo;
			if (!Console.IsInputRedirected && !Console.IsOutputRedirected && Environment.GetEnvironmentVariable("TERM") != "dumb"
				&& GetConsoleMode(GetStdHandle(-10), out modo) && (modo & 4 /* ENABLE_ECHO_INPUT */) == 0)
				return Console.ReadKey(true).KeyChar;
			return Console.Read();
		}
		public static string ReadLine() { return Console.ReadLine(); }
	}
}
