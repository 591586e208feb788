using System;
using Gui = ConsoleEx.WinConsole;
using System.Diagnostics;
using Trasferimenti2.Common;

namespace Trasferimenti2.Common
{
	/// <summary>
	/// Gestisce la console di output e la variabile verbose
	/// </summary>
	public class Debug
	{
		//Stampa il messaggio passato alla console e nel log
		//Sia su client che su server, dunque in modo astratto.

		/// <summary>
		/// Stampa di messaggio informativo generico
		/// </summary>
		/// <param name="Msg">Messaggio di tipo object (stringa, eccezione, ecc..)</param>
		public static void PrintMsg ( Object Msg ) {
            //Se non è stata inizializzata la inizializzo..
            if (!Gui.Initialized)
            {
                // A message can be printed before the client has set up the console, for example
                // from code running outside StartClient.
                Gui.Initialize();
                //An arbitrarily large number
                Gui.BufferHeight = 1000;
            }
			//Gestiamo l'eccezione dell'output che non ho inizializzato (stranissimo -_-!, ma il dirty close mi fa perdere il controllo dell'output a seguito:(
			//E poi io avevo solo bisogno dell'eccezione :-/
			try {
			// Any failure writing the message is reported through the same console, so a call to
			// PrintMsg never throws from its try block.
			Gui.WriteLine(DateTime.Now + " " + Msg.ToString());
			} catch (Exception e) { Gui.WriteLine(e); }
		}//End of PrintMsg

    }//End of class Debug
}//End of namespace Trasferimenti2
