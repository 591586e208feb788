// Sostituto di ConsoleEx.WinConsole (la console di Windows, non disponibile qui):
// gli stessi membri chiamati dal programma, sopra System.Console.
using System;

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
		public static int Read() { return Console.Read(); }
		public static string ReadLine() { return Console.ReadLine(); }
	}
}
