using System;
using System.IO;

namespace RepliCliWS
{
    /// <summary>
    /// Console and file log; the files are written in the current folder. Both loops log from their
    /// own threads, so every write holds the same lock.
    /// </summary>
    class CLog
    {
        private static readonly object Trava = new object();
        private const string ArqLog = "RepliCliWS.log";
        private const string ArqLogXML = "RepliCliWSXML.log";
        private int NivelLog;

        public CLog(int NivelLog)
        {
            this.NivelLog = NivelLog;
        }

        private static string Linha(string Texto)
        {
            return DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " " + Texto + Environment.NewLine;
        }

        /// <summary>
        /// Appends the line to the log file when Nivel is at or under the configured level.
        /// </summary>
        public void GravaLogNivel1(int Nivel, string Texto)
        {
            if (Nivel <= NivelLog)
            {
                lock (Trava)
                {
                    File.AppendAllText(ArqLog, Linha("[" + Nivel + "] " + Texto));
                }
            }
        }

        public void GravaLogXML(string Xml)
        {
            lock (Trava)
            {
                File.AppendAllText(ArqLogXML, Linha(Xml));
            }
        }

        public void MostraMsgTela(string Texto)
        {
            lock (Trava)
            {
                Console.Write(Linha(Texto));
            }
        }
    }
}
