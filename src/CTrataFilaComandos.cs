/*
 * Polls a directory for *.cmd files and forwards each file's text to a web service through a
 * proxy, deleting each file that was sent. LoopingMensagens reads its settings once from
 * RepliCliWS.xml: the directory, credentials, XML logging flag and delay. It then loops until the
 * public Finaliza flag becomes true, calling EnviaComando for each file and treating 0 as success.
 * EnviaComando reads GravaLogXML, which LoopingMensagens sets before its first pass. Log must be
 * assigned before either method runs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RepliCliWS
{
    class CTrataFilaComandos
    {
        string IP_DC = "203.0.113.18";
        /// <summary>
        /// Checked before each file and again after each pass. Once it is set, the remaining listed
        /// files are skipped, but the full delay still runs before the loop ends.
        /// </summary>
        public bool Finaliza;
        public CLog Log;
        /// <summary>
        /// Defaults to false, so EnviaComando logs no request or response XML until
        /// LoopingMensagens has read the setting.
        /// </summary>
        bool GravaLogXML;

        [DllImport("KERNEL32.DLL", EntryPoint = "SetProcessWorkingSetSize", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool SetProcessWorkingSetSize(IntPtr pProcess, long dwMinimumWorkingSetSize, long dwMaximumWorkingSetSize);
      
        /// <summary>
        /// Sends one file's content to the web service. The result is 0 when the call went through,
        /// and -1 when it failed; errors are logged, not thrown.
        /// </summary>
        public int EnviaComando(string Usuario, string Senha,string Dados)
        {
            string dsRetorno;
            int iRetorno = -1;
           
            // A new proxy is made for each call, so the XmlIn and XmlOut read in finally belong to
            // this call only.
            RepliCliWSCmdAux proxy = new RepliCliWSCmdAux();
            Log.GravaLogNivel1(1, "EnviaComando Inicio");
            try
            {
                dsRetorno = proxy.EnviaComandos(Usuario, Senha, Dados);
                // Success only means the call returned without throwing. The response text does
                // not change the result and is logged only when it is non-empty.
                iRetorno = 0;
                if (dsRetorno != "")
                {
                    Log.GravaLogNivel1(1, "EnviaComando response="+dsRetorno);
                }
                

            }
            catch (System.Exception e)
            {
                Log.GravaLogNivel1(1, "EnviaComando Erro " + e.Message);
            }
            finally
            {
               
                if (GravaLogXML)
                {
                    string xmlIn = proxy.XmlIn;
                    // Both checks are needed: Replace throws on an empty search string, and a null
                    // request has nothing to mask.
                    if (!string.IsNullOrEmpty(xmlIn) && !string.IsNullOrEmpty(Senha))
                    {
                        xmlIn = xmlIn.Replace(Senha, "****");
                    }
                    Log.GravaLogNivel1(1, "[transferencia] Entrada]" + xmlIn);
                    Log.GravaLogNivel1(1, "[transferencia] Retorno]" + proxy.XmlOut);
                }
            }
            Log.GravaLogNivel1(1, "Finalizando EnviaComando - Delay=" + iRetorno.ToString());
            return (iRetorno);
        }

        /// <summary>
        /// Runs until Finaliza is set. Each pass lists *.cmd files, sends each one, then deletes
        /// it once sent.
        /// </summary>
        public void LoopingMensagens()
        {
            string sDirMask;

            string sNomeArq;

            CTrataXML oTrataXml = new CTrataXML(".\\RepliCliWS.xml");


           string sDir = @"..\RepliCli\Comandos";


            try
            {
                // An empty value or a failed read falls back to the default relative path, which
                // is resolved against the current working directory.
                sDir = oTrataXml.LePropriedadeTipoString("/RepliCliWS/Config/NmDirComandos");
                if (sDir == "")
                {
                    sDir = @"..\RepliCli\Comandos";
                }
            }
            catch (System.Exception)
            {
                sDir = @"..\RepliCli\Comandos";
            }

            Log.MostraMsgTela("Verificando diretorio: " + sDir);

            try
            {
                // Only the value 1 turns XML logging on. Any other value, or a failed read, leaves
                // it off.
                GravaLogXML = oTrataXml.LePropriedadeTipoInt("/RepliCliWS/Config/GravaLogXML") == 1;
            }
            catch (System.Exception)
            {

                GravaLogXML = false;
            }
           
         
            // These reads are outside any try block, so a failure here escapes LoopingMensagens
            // before the loop ever starts.
            string sUsuario = oTrataXml.LePropriedadeTipoString("/RepliCliWS/Config/Usuario");             
            string sSenha = oTrataXml.LePropriedadeTipoString("/RepliCliWS/Config/Senha");
            int iDelayComandos;

            try
            {
                // The setting is in seconds. For example, 3 gives 3000 ms and 0 gives 5000 ms,
                // while a failed read gives 10000 ms.
                iDelayComandos = oTrataXml.LePropriedadeTipoInt("/RepliCliWS/Config/DelayComandos") * 1000;
                if (iDelayComandos == 0)
                {
                    iDelayComandos = 5 * 1000;
                }
            }
           catch (System.Exception)
            {
                iDelayComandos = 10 * 1000;
            }
           

            do
            {

                try
                {

                    DirectoryInfo oDirRecebidas;
                    oDirRecebidas = new DirectoryInfo(sDir);
                   
                    sDirMask = "*.cmd";
                    // The list is fixed when the pass starts, so files that arrive during the pass
                    // wait for the next one.
                    FileInfo[] fieRecebidas = oDirRecebidas.GetFiles(sDirMask);
                     
                    Thread.Sleep(1000);
                   
                    foreach (FileInfo file in fieRecebidas)
                    {
                       
                        Log.MostraMsgTela("Processando arquivo: " + file.Name);

                        if (!Finaliza)
                        {
                            
                            Log.GravaLogNivel1(1, "Processando arquivo: "+file.Name);
                            sNomeArq = file.Name;
                   
                            // The whole file is read as one UTF-7 decoded string and sent
                            // unchanged as the Dados argument.
                            string strCmd = File.ReadAllText(sDir+"\\"+sNomeArq,Encoding.UTF7);
                            
                            int iRetorno = EnviaComando(sUsuario, sSenha, strCmd);
                            
                            Thread.Sleep(1000);

                            // A file whose sending failed stays for the next pass. An exception
                            // from reading or deleting aborts the rest of this pass.
                            if (iRetorno == 0)
                            {
                                Log.MostraMsgTela("Removendo arquivo: " + sNomeArq);
                                file.Delete();
                            }
                        }

                    }




                }

                catch (System.Exception e)
                {
                    Log.MostraMsgTela("Erro verificando diretorio de arquivos (" + sDir + ") " + e.Message);
                    Log.GravaLogNivel1(1, "Erro verificando diretorio de arquivos (" + sDir +")" + e.Message);
                }


                // The delay follows every pass, including passes that ended in an error. Each pass
                // therefore also adds 1 s after listing and 1 s after each file sent.
                Thread.Sleep(iDelayComandos);



            } while (!Finaliza);

        }

        public class CComandos
        {
            public long idComando;
            public string Comando;
        }
    }
}
