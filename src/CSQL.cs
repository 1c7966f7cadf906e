/*
 * Wraps one SqlConnection, opened by Conecta, and runs text commands on it, logging each command
 * at level 5 through the Log field before it runs. Conecta must succeed first and Log must be
 * assigned before any Exec method is called, since every Exec method uses both. On any exception,
 * every method except ExecSqlCmdNaoDerruba logs the message and command text and then kills the
 * current process; ExecSqlCmdNaoDerruba logs and returns -1 instead. Readers are closed in finally
 * blocks, but no method of the class closes the connection.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace RepliCliWS
{

    class CSQL
    {
        /// <summary>
        /// Shared by every Exec method; it stays null until Conecta runs, and it is assigned even
        /// when Open then fails.
        /// </summary>
        public SqlConnection conn;

        /// <summary>
        /// Captured when the object is built; Kill on this handle ends the running program itself,
        /// not a child process.
        /// </summary>
        public Process currentProcess = Process.GetCurrentProcess();
        public CLog Log;

        ~CSQL()
        {
        }

        public int Conecta(string szDbName, string szUserName, string szPassWord, string szIPServidor)
        {
            int iRetorno = -1;
            string szConn;
            // Built by plain concatenation, so Conecta("Db","u","p","srv") gives "Persist Security
            // Info=False;User ID=u;Password=p;Initial Catalog=Db;Server=srv;". With Persist
            // Security Info=False, ADO.NET drops the password from ConnectionString once the
            // connection is open.
            szConn = "Persist Security Info=False;User ID=" + szUserName + ";Password=" + szPassWord + ";Initial Catalog=" + szDbName + ";Server=" + szIPServidor + ";";

            try
            {
                conn = new SqlConnection(szConn);
                conn.Open();
                iRetorno = 0;
            }
            catch (System.Exception)
            {
                iRetorno = -1;
                // A failed open ends the process here, so a caller does not go on with an unopened
                // connection.
                currentProcess.Kill();
            }
            return (iRetorno);
        }

        /// <summary>
        /// Returns the row count from ExecuteNonQuery. For statements other than INSERT, UPDATE and
        /// DELETE that count is -1, which is the same value an error gives.
        /// </summary>
        public int ExecSqlCmd(string strCmd)
        {
            int tuplas;
            tuplas = -1;

            try
            {
                Log.GravaLogNivel1(5, "[ExecSqlCmd]" + strCmd);
                SqlCommand cmd = new SqlCommand(strCmd, conn);
                tuplas = cmd.ExecuteNonQuery();
            }
            catch (System.Exception e)
            {
                Log.GravaLogNivel1(1, "[ExecSqlCmd - ERRO]" + e.Message);
                Log.GravaLogNivel1(1, "[ExecSqlCmd - ERRO]" + strCmd);
                tuplas = -1;
                currentProcess.Kill();
            }
            return (tuplas);
        }

        /// <summary>
        /// Reads only the first column of the first row. A result with no rows or a NULL yields -1,
        /// the same value an error would give.
        /// </summary>
        public long ExecSqlRetLong(string strCmd)
        {
            // Starts as null so the finally block can skip Close when the command fails before a
            // reader exists.
            SqlDataReader dr = null;
            long lRetorno = -1;

            try
            {
                Log.GravaLogNivel1(5, "[ExecSqlCmd]" + strCmd);
                SqlCommand cmd = new SqlCommand(strCmd, conn);
                dr = cmd.ExecuteReader();
                if (dr.Read() && !dr.IsDBNull(0))
                {
                    // The value goes through ToString then Int64.Parse, so a non-integer column
                    // throws and kills the process.
                    lRetorno = System.Int64.Parse(dr[0].ToString());
                }
            }

            catch (System.Exception e)
            {
                Log.GravaLogNivel1(1, "[ExecSqlRetLong - ERRO]" + e.Message);
                Log.GravaLogNivel1(1, "[ExecSqlRetLong - ERRO]" + strCmd);
                lRetorno = -1;
                currentProcess.Kill();
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
            }
            return (lRetorno);
        }

        /// <summary>
        /// Returns the first column of the first row as text, or "" when there are no rows. A NULL
        /// value also yields "", because DBNull.ToString returns an empty string.
        /// </summary>
        public string ExecSqlRetString(string strCmd)
        {
            SqlDataReader dr = null;
            string szRetorno = "";

            try
            {
                Log.GravaLogNivel1(5, "[ExecSqlCmd]" + strCmd);
                SqlCommand cmd = new SqlCommand(strCmd, conn);
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    szRetorno = dr[0].ToString();
                }
            }

            catch (System.Exception e)
            {
                Log.GravaLogNivel1(1, "[ExecSqlRetString - ERRO]" + e.Message);
                Log.GravaLogNivel1(1, "[ExecSqlRetString - ERRO]" + strCmd);
                szRetorno = "";
                currentProcess.Kill();
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
            }
            return (szRetorno);
        }

        /// <summary>
        /// Same steps as ExecSqlCmd, but a failure only logs and returns -1, so the caller keeps
        /// running and must check the result itself.
        /// </summary>
        public int ExecSqlCmdNaoDerruba(string strCmd)
        {
            int tuplas;
            tuplas = -1;

            try
            {
                Log.GravaLogNivel1(5, "[ExecSqlCmdNaoDerruba]" + strCmd);
                SqlCommand cmd = new SqlCommand(strCmd, conn);
                tuplas = cmd.ExecuteNonQuery();
            }
            catch (System.Exception e)
            {
                Log.GravaLogNivel1(1, "[ExecSqlCmdNaoDerruba - ERRO]" + e.Message);
                Log.GravaLogNivel1(1, "[ExecSqlCmdNaoDerruba - ERRO]" + strCmd);
                tuplas = -1;
            }
            return (tuplas);
        }
    }

}
