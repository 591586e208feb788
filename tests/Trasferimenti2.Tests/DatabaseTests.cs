using System;
using System.IO;
using Trasferimenti2.Common;
using Xunit;

namespace Trasferimenti2.Tests
{
	public class DatabaseTests
	{
		/// <summary>
		/// Un utente sede1 del gruppo1, il cui tipo1 crea una tabella e vi scrive una riga.
		/// </summary>
		internal const string Configura =
			"useradd sede1\npw\npw\ngruppo1\nSede1\nn\ny\n" +
			"opadd tipo1\n-1\nCREATE TABLE [%TABELLA%] (sede TEXT, anno TEXT)\nx\ndati\n" +
			"opadd tipo1\n-1\nINSERT INTO [%TABELLA%] VALUES ('%USER%', '%DATE_yyyy%')\nx\ndati\n" +
			"groupadd gruppo1\n-1\ntipo1\n";

		[Fact]
		public void DbgetERecv_PreparanoIlDatabaseDelGruppo_AncheDopoRsave()
		{
			string dest = Path.GetTempFileName(), dest2 = Path.GetTempFileName();
			using (Programma.Server(11601, true))
			{
				Programma.Admin(11601, Configura + "rsave\nquit\n");
				string o = Programma.Esegui("dbget " + dest + "\nquit\n", Programma.Console(11601, "sede1", "pw"));
				Assert.Contains("success", o);
			}
			Assert.Contains("sede1", File.ReadAllText(dest));

			using (Programma.Server(11601, false))
				Programma.Esegui("", "-recv", dest2, "-host", "localhost", "-port", "11601", "-user", "sede1", "-pass", "pw");
			Assert.True(Sql.ElaboraMDB(dest2, Sql.MdbOperation.REPAIR_DB));
			Assert.Contains("CREATE TABLE [dati]", File.ReadAllText(dest2));
			Assert.Contains("sede1", File.ReadAllText(dest2));
			File.Delete(dest); File.Delete(dest2);
		}

		[Fact]
		public void Dbget_OperazioneFallita_ArrivaAlClienteEIlServerContinua()
		{
			using (Programma s = Programma.Server(11602, true))
			{
				Programma.Admin(11602, Configura.Replace("CREATE TABLE", "CREATE TABLA") + "quit\n");
				string o = Programma.Esegui("dbget /tmp/nessuno.mdb\n", Programma.Console(11602, "sede1", "pw"));
				Assert.Contains("OdbcException", o);
				Assert.Contains("Login riuscito", Programma.Admin(11602, "quit\n"));
				Assert.False(s.P.HasExited);
			}
		}

		[Fact]
		public void ElaboraMDB_RiparaECompatta_EFallisceSuUnFileNonDatabase()
		{
			string db = Path.Combine(Settings.All.TmpDir, "sorgente.mdb");
			Directory.CreateDirectory(Settings.All.TmpDir);
			File.Delete(db);
			Assert.True(Sql.ElaboraMDB(db, Sql.MdbOperation.CREATE_DBV3));
			Assert.True(Sql.ElaboraMDB(db, Sql.MdbOperation.REPAIR_DB));
			Assert.True(Sql.ElaboraMDB(db, Sql.MdbOperation.COMPACT_DB));
			Assert.True(Sql.ElaboraMDB(db, Sql.MdbOperation.REPAIR_DB));

			// un database rovinato a meta': la compressione fallisce e lo lascia com'e'
			Environment.SetEnvironmentVariable("ODBCSYSINI", Settings.All._Exe_Dir);
			Sql.OdbcNonQuery(null, new string[] { "CREATE TABLE t (a TEXT)", "INSERT INTO t VALUES (hex(zeroblob(10000)))" }, null, null, db);
			byte[] rovinato = File.ReadAllBytes(db);
			for (int i = 3 * 4096; i < 4 * 4096; i++) rovinato[i] = 0xAB;
			File.WriteAllBytes(db, rovinato);
			Assert.False(Sql.ElaboraMDB(db, Sql.MdbOperation.COMPACT_DB));
			Assert.Equal(rovinato, File.ReadAllBytes(db));

			File.WriteAllText(db, "non sono un database, solo testo qualunque per riempire la prima pagina");
			Assert.False(Sql.ElaboraMDB(db, Sql.MdbOperation.REPAIR_DB));
			File.Delete(db);
		}
	}
}
