/*
 * Drives Microsoft Access .mdb files through ODBC. ElaboraMDB asks the Access ODBC driver, through
 * the setup call SQLConfigDataSource, to create, compact or repair a database. For a compaction it
 * then puts the compacted copy in place of the original. CloneTableSchema reads the column schemas
 * of named tables from any ODBC source and recreates them as empty tables in an .mdb, mapping
 * provider types through MDB97Types. OdbcNonQuery runs a list of command templates against an .mdb
 * after passing each through Utils._ParseVar with a table of named values. All methods are static
 * and share only the read-only type table.
 */
namespace Trasferimenti2.Common
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Odbc;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Classe d'interfaccia utilizzata per la communicazione verso database MDB.
    /// </summary>
    public class Sql
    {
        /// <summary>
        /// Wrapper a SQLConfigDataSource(...)
        /// </summary>
        /// <param name="hwndParent">handle della finestra chiamante</param>
        /// <param name="fRequest">Enumeratore delle operazioni sul DSN</param>
        /// <param name="lpszDriver">Nome del Driver</param>
        /// <param name="lpszAttributes">Parametri passati al DSN</param>
        /// <returns>Vero se l'operazione ha avuto successo</returns>
        [DllImport("ODBCCP32.dll", EntryPoint = "SQLConfigDataSource")]
        private static extern bool SQLConfigDataSource(IntPtr hwndParent, int fRequest, string /*LPCSTR*/ lpszDriver, string /*LPCSTR*/ lpszAttributes);

        /// <summary>
        /// ElaboraMDB writes the member name literally into the driver attribute string, so each
        /// name must be a keyword the Access driver accepts, as COMPACT_DB.
        /// </summary>
        public enum MdbOperation
        {
            CREATE_DB = 1,
            CREATE_DBV2,
            CREATE_DBV3,
            CREATE_DBV4,
            COMPACT_DB,
            REPAIR_DB
        }

        /// <summary>
        /// Request codes for SQLConfigDataSource, passed as int; the Description texts only
        /// document them.
        /// </summary>
        private enum fRequest
        {
            [Description("add a user DSN")]
            ODBC_ADD_DSN = 1,
            [Description("configure a user DSN")]
            ODBC_CONFIG_DSN = 2,
            [Description("remove a user DSN")]
            ODBC_REMOVE_DSN = 3,
            [Description("add a system DSN")]
            ODBC_ADD_SYS_DSN = 4,
            [Description("configure a system DSN")]
            ODBC_CONFIG_SYS_DSN = 5,
            [Description("remove a system DSN")]
            ODBC_REMOVE_SYS_DSN = 6
        }

        /// <summary>
        /// Indexed by the ProviderType value from a reader's schema table; each string is the
        /// Access column type written into CREATE TABLE, and a null entry makes CloneTableSchema
        /// leave the column out. There are 25 entries, so a ProviderType above 24 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string[] MDB97Types = new[] { null, null, "BINARY", "YESNO", "CHAR", "DATE", "CURRENCY", "CURRENCY", "DOUBLE", "OLEOBJECT", "INT", "TEXT", "MEMO", "TEXT", "SINGLE", "GUID", null, "SHORT", "MEMO", null, "BYTE", "VARBINARY", "TEXT", "DATE", "DATE" };

        /// <summary>
        /// Effettua operazioni di compressione e riparazione su un database Microsoft Access.
        /// </summary>
        /// <param name="path">Percorso al database</param>
        /// <param name="oper">Operazione da effettuare</param>
        /// <returns>Vero se l'operazione ha avuto successo</returns>
        public static bool ElaboraMDB(string path, MdbOperation oper)
        {
            // A null path gives false without calling the driver.
            if (path == null) return false;

            string dsn = "Microsoft Access Driver (*.MDB)\0";
            string att;
            string tempfile = null;

            if (oper == MdbOperation.COMPACT_DB)
            {
                // The compacted copy goes in the database's own parent directory, so the later
                // File.Move stays within that directory.
                tempfile = Utils._getTempFile(Directory.GetParent(path).ToString(), null, null, false);

                // With path C:\dati\a.mdb and temp file C:\dati\x.tmp this gives
                // COMPACT_DB="C:\dati\a.mdb" "C:\dati\x.tmp" General; the other operations carry
                // only the database path.
                att = String.Format("{0}=\"{1}\" \"{2}\" General", oper, path, tempfile);
            }
            else
                att = String.Format("{0}=\"{1}\"", oper, path);

            // The operation is named in the attributes, not by the request code; the result is the
            // driver's success flag.
            bool result = SQLConfigDataSource(IntPtr.Zero, (int)fRequest.ODBC_ADD_DSN, dsn, att);

            // The swap happens only after a successful compaction whose temp file exists;
            // otherwise any temp file is deleted and the driver result is returned as is.
            if (result && path != null && File.Exists(path) && tempfile != null && File.Exists(tempfile))
            {
                try
                {
                    // Attributes are cleared first so that a read-only flag cannot make the delete
                    // or the move fail.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.SetAttributes(tempfile, FileAttributes.Normal);
                    // The original is deleted before the move because File.Move does not overwrite
                    // an existing file; any failure here sets result to false and deletes the temp
                    // file.
                    File.Delete(path);

                    File.Move(tempfile, path);
                }
                catch { result = false; try { File.Delete(tempfile); }catch { } }
            }
            else if (tempfile != null)
                try { File.Delete(tempfile); }catch { }


            return result;
        }

        /// <summary>
        /// Recreates in the Access file mdbdest the column layout of each named table read through
        /// the connection string sorgconn; no rows are copied. A table is skipped when its name is
        /// null, its query throws, it reports no columns or none of its types map. A failing CREATE
        /// TABLE throws, and the finally closes both connections in every case.
        /// </summary>
        private static void CloneTableSchema(string[] tabelle, string sorgconn, string mdbdest)
        {
            OdbcConnection cn = new OdbcConnection(sorgconn);
            OdbcConnection cn2 = new OdbcConnection("Driver={Microsoft Access Driver (*.mdb)};Dbq=" + mdbdest);

            try
            {
                cn.Open();
                cn2.Open();

                foreach (string tb in tabelle)
                {
                    if (tb == null) continue;

                    OdbcCommand cm = new OdbcCommand(@"select * from " + tb, cn);

                    OdbcDataReader rd;

                    try
                    {
                        // KeyInfo asks the provider for key and column information along with the
                        // schema.
                        rd = cm.ExecuteReader(CommandBehavior.KeyInfo);

                    }
                    catch { continue; }

                    DataTable schTable = rd.GetSchemaTable();

                    rd.Close();

                    if (schTable.Rows.Count == 0) continue;
                    string cr = @"create table [" + tb + @"] (";

                    bool atleastone = false;

                    foreach (DataRow schRow in schTable.Rows)
                    {
                        int tipo = (int)schRow["ProviderType"];

                        string tipo97 = MDB97Types[tipo];

                        string colName = schRow["ColumnName"].ToString();

                        if (tipo97 == null) continue;

                        cr += @"[" + colName + @"] ";
                        cr += tipo97;

                        // Only CHAR, BINARY, TEXT and VARBINARY get a size. The test compares
                        // string values, so TEXT from entries 11 and 22 also gets one: a TEXT
                        // column with NumericPrecision 50 becomes [Name] TEXT(50).
                        if (tipo97 == MDB97Types[4] || tipo97 == MDB97Types[2] || tipo97 == MDB97Types[13] || tipo97 == MDB97Types[21])
                        {
                            cr += "(" + schRow["NumericPrecision"];
                            cr += ") ";
                        }
                        else
                            cr += @" ";

                        // AllowDBNull false adds NOT NULL; every column then ends with a space, a
                        // comma and a newline.
                        if (!(bool)schRow["AllowDBNull"])
                            cr += @"NOT NULL ";

                        cr += ",\n";

                        atleastone = true;
                    }

                    // Trim drops the final newline and TrimEnd the last comma, so a text ending in
                    // "[B] INT NOT NULL ," and a newline ends as "[B] INT NOT NULL )".
                    cr = cr.Trim().TrimEnd(',') + ")";

                    // If every column was skipped, the column list would be empty, so nothing is
                    // executed.
                    if (atleastone)
                    {
                        cm = new OdbcCommand(cr, cn2);
                        cm.ExecuteNonQuery();
                    }

                }
            }
            finally
            {
                cn.Close();
                cn2.Close();
            }


        }

        /// <summary>
        /// Runs each entry of query in order against the Access file mdbdest. Before running, each
        /// entry goes through Utils._ParseVar with a table holding MDBDEST, CONN (the source
        /// connection string, when sorgconn is given), USER (when given) and TABELLA. A non-null
        /// tabelle is read in parallel with query, so it needs at least as many entries.
        /// </summary>
        public static void OdbcNonQuery(string user, string[] query, string[] tabelle, OdbcConn sorgconn, string mdbdest)
        {
            System.Collections.Hashtable vars = new System.Collections.Hashtable();

            vars.Add("MDBDEST", mdbdest);
            if (sorgconn != null)
                vars.Add("CONN", sorgconn.ConnStr);
            if (user != null)
                vars.Add("USER", user);

            OdbcConnection cn2 = new OdbcConnection("Driver={Microsoft Access Driver (*.mdb)};Dbq=" + mdbdest);

            // Open is outside the try, so a failed open throws before any query. Once open, the
            // first failing command stops the rest and the finally closes the connection.
            cn2.Open();
            try
            {
                for (int i = 0; i < query.Length; i++)
                {
                    string tb = null;
                    if (tabelle != null)
                    {
                        tb = tabelle[i];
                        vars["TABELLA"] = tb;
                    }
                    // With tabelle null, TABELLA is never set and the printed table name is empty.
                    Console.WriteLine("PrepDB: " + tb);

                    string query2 = Utils._ParseVar(query[i], vars);
                    Console.WriteLine(query2);

                    System.Data.Odbc.OdbcCommand cm2 = new System.Data.Odbc.OdbcCommand(query2, cn2);
                    cm2.ExecuteNonQuery();
                }
            }
            finally
            {
                if (cn2 != null)
                    cn2.Close();
            }
        }

    }

}
