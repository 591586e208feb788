using System.ComponentModel;

namespace Trasferimenti2.Common
{
	/// <summary>
	/// Valore nullo comune a tutti gli enumeratori del protocollo.
	/// </summary>
	public enum Base : byte
	{
		NULL = 0
	}

	/// <summary>
	/// Comandi del protocollo; una descrizione che inizia con # indica un comando per soli amministratori.
	/// </summary>
	public enum Command : byte
	{
		NULL = 0,
		[Description("Login come utente (user UTENTE)")]
		user,
		[Description("# Attiva o disattiva un utente (useractive UTENTE)")]
		useractive,
		[Description("Riceve il database preparato (dbget DEST)")]
		dbget,
		[Description("# Scarica il file di destinazione dell'utente (lget DEST)")]
		lget,
		[Description("Invia un file (lput FILE)")]
		lput,
		[Description("# Cambia la directory remota (rcd DIR)")]
		rcd,
		[Description("# Imposta il file di destinazione remoto (rfile FILE)")]
		rfile,
		[Description("# Elenca la directory remota (rdir DIR)")]
		rdir,
		[Description("# Agisce come un altro utente (actas UTENTE)")]
		actas,
		[Description("# Stato delle connessioni")]
		status,
		[Description("# Cambia la password di un utente (pass UTENTE)")]
		pass,
		[Description("# Chiude una connessione (kick ID)")]
		kick,
		[Description("# Elenca gli utenti (userlist UTENTE)")]
		userlist,
		[Description("# Elimina un utente (userdel UTENTE)")]
		userdel,
		[Description("# Aggiunge un utente (useradd UTENTE)")]
		useradd,
		[Description("# Elenca le connessioni ODBC (connlist CONN)")]
		connlist,
		[Description("# Elimina una connessione ODBC (conndel CONN)")]
		conndel,
		[Description("# Aggiunge una connessione ODBC (connadd CONN)")]
		connadd,
		[Description("# Elenca le operazioni (oplist TIPO)")]
		oplist,
		[Description("# Elimina un'operazione (opdel TIPO)")]
		opdel,
		[Description("# Elimina tutte le operazioni di un tipo (opdelall TIPO)")]
		opdelall,
		[Description("# Aggiunge un'operazione (opadd TIPO)")]
		opadd,
		[Description("# Elenca i gruppi (grouplist GRUPPO)")]
		grouplist,
		[Description("# Elimina un tipo da un gruppo (groupdel GRUPPO)")]
		groupdel,
		[Description("# Elimina un gruppo (groupdelall GRUPPO)")]
		groupdelall,
		[Description("# Aggiunge un tipo a un gruppo (groupadd GRUPPO)")]
		groupadd,
		[Description("# Imposta o elenca le impostazioni del server (rset CAMPO)")]
		rset,
		[Description("# Imposta o elenca le impostazioni comuni del server (rsetall CAMPO)")]
		rsetall,
		[Description("# Carica le impostazioni del server (rload FILE)")]
		rload,
		[Description("# Salva le impostazioni del server (rsave FILE)")]
		rsave,
		[Description("Termina la sessione")]
		quit,
		[Description("Mostra questo aiuto")]
		help,
		[Description("Comando vuoto")]
		blank,
		[Description("Chiude la connessione")]
		close,
		[Description("Segnale di attivita' del server")]
		ping,
		[Description("Elenca la directory locale (ldir DIR)")]
		ldir,
		[Description("Cambia la directory locale (lcd DIR)")]
		lcd,
		[Description("Imposta o elenca le impostazioni locali (lset CAMPO)")]
		lset,
		[Description("Imposta o elenca le impostazioni comuni locali (lsetall CAMPO)")]
		lsetall,
		[Description("Carica le impostazioni locali (lload FILE)")]
		lload,
		[Description("Salva le impostazioni locali (lsave FILE)")]
		lsave
	}

	/// <summary>
	/// Risposte del protocollo.
	/// </summary>
	public enum Response : byte
	{
		NULL = 0,
		[Description("Operazione riuscita")]
		success,
		[Description("Operazione fallita")]
		failed,
		[Description("Seguono altri dati")]
		cont,
		[Description("File inesistente")]
		nofile,
		[Description("Risposta vuota")]
		blank
	}

	public delegate string delClientChiediInput(string Inp, string Label, bool password);

	public delegate void ProgressoDelegate(int letti);
}
