/*
 * Starts the replicator. It reads the log level and the database settings from RepliCliWS.xml,
 * then opens two CSQL connections, to the Base and MR databases, on one server with the same
 * credentials. It then runs the command loop on a new thread and the positions loop on the main
 * thread, which keeps Main inside that call for as long as the loop runs. A missing or non-numeric
 * setting read here throws out of Main, since nothing in it catches.
 */
using System.Threading;

namespace RepliCliWS
{
    class Program
    {
        static void Main()
        {
            CTrataXML XmlDoc = new CTrataXML(@".\RepliCliWS.xml");
            CLog Log = new CLog(XmlDoc.LePropriedadeTipoInt("/RepliCliWS/Config/NivelLog"));
            Log.MostraMsgTela("Iniciando RepliCliWS");
            Log.GravaLogNivel1(1, "Iniciando RepliCliWS");

            string Servidor = XmlDoc.LePropriedadeTipoString("/RepliCliWS/BD/Servidor");
            string Usuario = XmlDoc.LePropriedadeTipoString("/RepliCliWS/BD/Usuario");
            string Senha = XmlDoc.LePropriedadeTipoString("/RepliCliWS/BD/Senha");

            CSQL sql_princBase = new CSQL();
            sql_princBase.Log = Log;
            sql_princBase.Conecta(XmlDoc.LePropriedadeTipoString("/RepliCliWS/BD/NomeBase"), Usuario, Senha, Servidor);
            CSQL sql_princMR = new CSQL();
            sql_princMR.Log = Log;
            sql_princMR.Conecta(XmlDoc.LePropriedadeTipoString("/RepliCliWS/BD/NomeMR"), Usuario, Senha, Servidor);
            Log.MostraMsgTela("Conectado a Base e MR em " + Servidor);

            CTrataFilaPositions oPositions = new CTrataFilaPositions();
            oPositions.Log = Log;
            oPositions.sql_princBase = sql_princBase;
            oPositions.sql_princMR = sql_princMR;
            CTrataFilaComandos oComandos = new CTrataFilaComandos();
            oComandos.Log = Log;

            // The command loop gets only the log. It is started before the positions call, which
            // blocks, so the two loops run side by side.
            new Thread(oComandos.LoopingMensagens).Start();
            oPositions.LoopingMensagens();
        }
    }
}
