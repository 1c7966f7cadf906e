using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RepliCliWS.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free port with a folder of its own, and connects one CSQL
    /// to Base and one to MR, as Program does.
    /// </summary>
    public class CAmbiente : IDisposable
    {
        internal readonly string Raiz;
        internal readonly string Pasta;
        internal readonly CLog Log = new CLog(9);
        internal readonly CSQL Base;
        internal readonly CSQL MR;
        private readonly int PortaSql = PortaLivre();
        private readonly Process Sql;

        public CAmbiente()
        {
            Raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Raiz, "stubs")))
            {
                Raiz = Path.GetDirectoryName(Raiz.TrimEnd('/'));
            }
            Pasta = Path.Combine(Path.GetTempPath(), "RepliCliWS-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Pasta);
            Sql = Inicia("sqlserver.py " + PortaSql + " " + Path.Combine(Pasta, "bd") + " sql/Base.sql sql/MR.sql");
            Base = Conecta("Base");
            MR = Conecta("MR");
        }

        private static int PortaLivre()
        {
            TcpListener Escuta = new TcpListener(IPAddress.Loopback, 0);
            Escuta.Start();
            int Porta = ((IPEndPoint)Escuta.LocalEndpoint).Port;
            Escuta.Stop();
            return Porta;
        }

        /// <summary>Starts a stand-in and waits for the line it prints once it listens.</summary>
        private Process Inicia(string Argumentos)
        {
            ProcessStartInfo Info = new ProcessStartInfo("python3", "stubs/" + Argumentos);
            Info.WorkingDirectory = Raiz;
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            Process Stub = Process.Start(Info);
            Stub.StandardOutput.ReadLine();
            return Stub;
        }

        private CSQL Conecta(string Nome)
        {
            CSQL Bd = new CSQL();
            Bd.Log = Log;
            Bd.Conecta(Nome, "sa", "sa", "127.0.0.1," + PortaSql);
            return Bd;
        }

        private static SqlCommand Comando(CSQL Bd, string Sql, object[] Valores)
        {
            SqlCommand Cmd = new SqlCommand(Sql, Bd.conn);
            for (int x = 0; x < Valores.Length; x++)
            {
                Cmd.Parameters.AddWithValue("@p" + x, Valores[x]);
            }
            return Cmd;
        }

        /// <summary>Runs Sql with @p0, @p1... taken from Valores; gives the affected row count.</summary>
        internal int Executa(CSQL Bd, string Sql, params object[] Valores)
        {
            return Comando(Bd, Sql, Valores).ExecuteNonQuery();
        }

        /// <summary>The first column of the first row as text, or null with no row.</summary>
        internal string Le(CSQL Bd, string Sql, params object[] Valores)
        {
            return Comando(Bd, Sql, Valores).ExecuteScalar()?.ToString();
        }

        public void Dispose()
        {
            Sql.Kill();
            Directory.Delete(Pasta, true);
        }
    }

    [CollectionDefinition("Ambiente")]
    public class ColecaoAmbiente : ICollectionFixture<CAmbiente>
    {
    }
}
