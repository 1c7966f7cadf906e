using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace RepliCliWS.Tests
{
    /// <summary>
    /// Starts both stand-ins on free ports with a folder of their own, and connects one CSQL to Base
    /// and one to MR, as Program does. Configura writes the RepliCliWS.xml that the code reads.
    /// </summary>
    public class CAmbiente : IDisposable
    {
        internal readonly string Raiz;
        internal readonly string Pasta;
        internal readonly CLog Log = new CLog(9);
        internal readonly CSQL Base;
        internal readonly CSQL MR;
        private readonly int PortaSql = PortaLivre();
        private readonly int PortaWS = PortaLivre();
        private readonly Process Sql;
        private readonly Process WS;

        public CAmbiente()
        {
            Raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Raiz, "stubs")))
            {
                Raiz = Path.GetDirectoryName(Raiz.TrimEnd('/'));
            }
            // The log files of an earlier run would blur what the tests read in them.
            File.Delete("RepliCliWS.log");
            File.Delete("RepliCliWSXML.log");
            Pasta = Path.Combine(Path.GetTempPath(), "RepliCliWS-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Pasta);
            Sql = Inicia("sqlserver.py " + PortaSql + " " + Path.Combine(Pasta, "bd") + " sql/Base.sql sql/MR.sql");
            WS = Inicia("repliws.py " + PortaWS + " teste segredo 30 " + Arquivo("eventos.txt") + " " + Arquivo("acks.txt") + " " + Arquivo("comandos.txt"));
            Base = Conecta("Base");
            MR = Conecta("MR");
        }

        internal string Arquivo(string Nome)
        {
            return Path.Combine(Pasta, Nome);
        }

        /// <summary>
        /// Writes RepliCliWS.xml with the test's settings; Trocas holds name, value pairs that
        /// replace them, and a null value leaves the setting out.
        /// </summary>
        internal void Configura(params string[] Trocas)
        {
            XElement Config = new XElement("Config",
                new XElement("UrlWS", "http://127.0.0.1:" + PortaWS + "/RepliCliWS.asmx"),
                new XElement("Usuario", "teste"), new XElement("Senha", "segredo"),
                new XElement("TipoCentral", 0), new XElement("Lote", 0), new XElement("ModCom", "1,3"),
                new XElement("Delay", 0), new XElement("LogaXML", 0), new XElement("GravaLogXML", 0),
                new XElement("NmDirComandos", Arquivo("cmd")), new XElement("DelayComandos", 1));
            for (int x = 0; x < Trocas.Length; x += 2)
            {
                Config.SetElementValue(Trocas[x], Trocas[x + 1]);
            }
            new XElement("RepliCliWS", Config).Save("RepliCliWS.xml");
        }

        /// <summary>Runs one pass of CTrataFilaPositions.LoopingMensagens, joined as Program joins it.</summary>
        internal void Passo()
        {
            CTrataFilaPositions Positions = new CTrataFilaPositions();
            Positions.Log = Log;
            Positions.sql_princBase = Base;
            Positions.sql_princMR = MR;
            Positions.Finaliza = true;
            Positions.LoopingMensagens();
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
            WS.Kill();
            Directory.Delete(Pasta, true);
        }
    }

    [CollectionDefinition("Ambiente")]
    public class ColecaoAmbiente : ICollectionFixture<CAmbiente>
    {
    }
}
