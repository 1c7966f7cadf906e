/*
 * Pulls vehicle events or command acknowledgements from a remote web service, starting from a
 * stored sequence number, and writes them into SQL Server tables. LoopingMensagens reads its
 * settings from an XML file and then repeats rounds. Each round takes either the per-event path
 * (ObtemDadosRepliSrvWS, then InsereEventoVeic) or the batch path (ObtemDadosRepliSrvWSLote, then
 * InsereEventoVeicLote and ExecutaLote), sleeps, and about once a minute asks the service for a
 * new delay. Responses are records separated by "<quebral>", with fields separated by "<quebra>".
 * The batch path also decodes binary "R" posts to update command status in tTelecomando through
 * LeTeleComando and PegaDadosBinario. The two DataTables are shared state: LoopingMensagens
 * defines their columns, the batch path fills them, and ExecutaLote writes them out.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using RabbitMQ.Client;

namespace RepliCliWS
{
    class CTrataFilaPositions
    {

        private string IP_DC = "203.0.113.18";

        /// <summary>
        /// LoopingMensagens keeps running rounds until this is true. It is checked only after each
        /// round's sleep and delay refresh, so a stop request takes effect up to one full Delay
        /// later.
        /// </summary>
        public bool Finaliza;

        /// <summary>
        /// Every method logs through this, so it must be assigned before LoopingMensagens or any
        /// fetch method is called.
        /// </summary>
        public CLog Log;


        private ConnectionFactory factory;
        private IConnection connection;
        private IModel channel;

        /// <summary>
        /// Used only for the tTelecomando status updates in InsereEventoVeicLote.
        /// </summary>
        public CSQL sql_princMR;
        /// <summary>
        /// Used for every other query. ExecutaLote and LeTeleComando also use its conn directly to
        /// build SqlCommand objects, so that connection must already be open.
        /// </summary>
        public CSQL sql_princBase;

        /// <summary>
        /// Number of entries in TabModCom. It is filled from the comma-separated ModCom setting,
        /// and falls back to a single module 1 when that setting cannot be parsed.
        /// </summary>
        private int qtModCom;
        private int[] TabModCom;
        /// <summary>
        /// Any TabModCom entry equal to this value is skipped, both in the per-event fan-out and in
        /// ExecutaLote.
        /// </summary>
        private int ModComCCRO;
        /// <summary>
        /// When true, the finally blocks log the request XML and response XML of every web-service
        /// call, including retried ones.
        /// </summary>
        private bool GravaLogXML;

        /// <summary>
        /// When 1, the response XML is written through Log.GravaLogXML right after each events or
        /// acks call. This is independent of GravaLogXML.
        /// </summary>
        private int LogaXML;


        /// <summary>
        /// Buffers non-R events whose Comando is 146000 or 159000. tableCtrl buffers all other
        /// non-R events. Both tables are cleared at the start of each batch round and flushed by
        /// ExecutaLote. Their column order (IdBase, Post, CodMsg) is the order the table-valued
        /// parameter sends.
        /// </summary>
        private DataTable table = new DataTable();
        private DataTable tableCtrl = new DataTable();

        /// <summary>
        /// Win32 call used by FlushMemory. Passing -1 for both sizes asks Windows to trim the
        /// process working set.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "SetProcessWorkingSetSize", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        internal static extern bool SetProcessWorkingSetSize(IntPtr pProcess, long dwMinimumWorkingSetSize, long dwMaximumWorkingSetSize);

        /// <summary>
        /// Stores the last processed sequence. The update has no filter, so every row of tIpSeqWS
        /// gets NroSeq.
        /// </summary>
        private void AtualizaUltimoSequencial(Int64 NroSeq)
        {
            string strSql = "Update tIpSeqWS set NroSeq = " + NroSeq.ToString();
            sql_princBase.ExecSqlCmd(strSql);
        }

        /// <summary>
        /// Returns the stored sequence. If the query throws, it logs the error and returns -1, so
        /// the next request then starts from -1.
        /// </summary>
        private long ObtemUltimoSequencial()
        {
            Int64 ret = -1;
            try
            {
                ret = sql_princBase.ExecSqlRetLong("select NroSeq from tIpSeqWS");
            }
            catch (Exception e)
            {
                Log.GravaLogNivel1(1, "Erro obtendo ultimo sequencial " + e.Message);
            }



            return ret;
        }

        /// <summary>
        /// Walks a hex string two characters at a time. Whenever a pair is "10", that pair is
        /// dropped and the pair after it is kept as data. Example: "0110107F" gives 01, then "10"
        /// is skipped and the next "10" is kept, then 7F, so the result is "01107F". An odd length,
        /// or a "10" as the final pair, makes Substring throw.
        /// </summary>
        private string RetirarStufs(string buffer)
        {
            string str = "";
            for (int x = 0; x < buffer.Length; x += 2)
            {
                if (buffer.Substring(x, 2) == "10")
                {
                    x += 2;
                }
                str += buffer.Substring(x, 2);
            }
            return str;
        }

        /// <summary>
        /// Decodes fields from the destuffed hex string by fixed character offsets. CodMsg (chars
        /// 2-3), Meio (chars 20-21) and Status (chars 34-35) are parsed as decimal text. idMsg and
        /// Canal are little-endian hex. A parse failure is logged as "Erro 4", and any ref values
        /// not yet assigned keep what the caller passed in.
        /// </summary>
        private void PegaDadosBinario(string buffer, ref int CodMsg, ref long idMsg, ref int Meio, ref int Canal, ref int Status)
        {

            try
            {
                CodMsg = int.Parse(buffer.Substring(2, 2));
                // Bytes 2..5 are read in reverse order. Example: chars 4..11 "01020000" are
                // reordered to "00000201", which is hex 0x201, so idMsg is 513.
                idMsg = long.Parse(buffer.Substring(10, 2) + buffer.Substring(8, 2) + buffer.Substring(6, 2) + buffer.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                Meio = int.Parse(buffer.Substring(20, 2));
                if (CodMsg == 71)
                {
                    // Only message 71 carries Canal (bytes 15..16, low byte first) and Status. For
                    // other codes these keep their caller values.
                    Canal = int.Parse(buffer.Substring(32, 2) + buffer.Substring(30, 2), System.Globalization.NumberStyles.HexNumber);
                    Status = int.Parse(buffer.Substring(34, 2));
                }
            }
            catch (Exception e)
            {
                Log.GravaLogNivel1(1, "Erro 4 " + e.Message + " " + e.HResult);
            }

        }
        /// <summary>
        /// Per-event writer. It escapes single quotes and strips line breaks from Post. Posts
        /// containing "#65," go to spEInserePostRep whatever their TipoPost, and so do "R" posts.
        /// Every non-R post is then inserted once per module in TabModCom. Last, the stored
        /// sequence is advanced. Exceptions are not caught here, so they propagate to
        /// ObtemDadosRepliSrvWS.
        /// </summary>
        private void InsereEventoVeic(Int64 idVeic, string TipoPost, Int64 NrUltSeq, string Post, string Comando)
        {
            Log.GravaLogNivel1(6, "InsereEventoVeic INICIO");

            string ins = "";
            Post = Post.Replace("'", "''");
            Post = Post.Replace("\n", "");
            Post = Post.Replace("\r", "");
            TipoPost = TipoPost?.Replace("'", "''");
            if (Post.IndexOf("#65,") >= 0)
            {
                // codigoOp is "#65," plus the next five characters, for example "#65,3,-19".
                // idOperacaoRemota is the three characters at offset 6, here "-19". If fewer than
                // nine characters follow the marker, Substring throws.
                string codigoOp = Post.Substring(Post.IndexOf("#65,"), 9);
                string idOperacaoRemota = Post.Substring(Post.IndexOf("#65,") + 6, 3);
                Log.GravaLogNivel1(1, "idOperacaoRemota=" + idOperacaoRemota);
                if ((idOperacaoRemota == "-19") || (idOperacaoRemota == "-20") || (idOperacaoRemota == "-21") || (idOperacaoRemota == "-22") || (idOperacaoRemota == "-23") || (idOperacaoRemota == "-24"))
                {//operacao remota modo fabrica


                    // For codes -19 to -24, the post is rewritten to carry the vehicle's stored
                    // idOperacao as a success. Example: idOperacao 1234 turns "#65,3,-19" into
                    // "#65,4,1234", where the length prefix comes from the digit count.
                    Int64 idOperacao = sql_princBase.ExecSqlRetLong("select top 1 idOperacao from tComandoJupter where idVeiculo =" + idVeic.ToString());
                    Log.GravaLogNivel1(1, "Erro " + idOperacaoRemota + " operação remota. veiculo=" + idVeic.ToString());

                    //gera como sucesso sempre
                    Post = Post.Replace(codigoOp, "#65," + idOperacao.ToString().Length + "," + idOperacao.ToString());
                }

                ins = "exec spEInserePostRep 600, '" + TipoPost + "', " + idVeic.ToString() + ", 0, " + NrUltSeq + ", '" + Post + "', '', 0, 0";
                sql_princBase.ExecSqlCmd(ins);
                // After a "#65," post is stored, that vehicle's pending rows in tComandoJupter are
                // removed, whether or not the code was rewritten.
                sql_princBase.ExecSqlCmd("delete from tComandoJupter where idVeiculo=" + idVeic.ToString());

            }
            else if (TipoPost == "R")
            {
                ins = "exec spEInserePostRep 600, '" + TipoPost + "', " + idVeic.ToString() + ", 0, " + NrUltSeq + ", '" + Post + "', '', 0, 0";
                sql_princBase.ExecSqlCmd(ins);
            }
            // Non-R posts, including "#65," posts that are not R, fan out to each module. Comando
            // 146000 or 159000 goes to tEvtPost0N, and any other Comando goes to tEvtPostCtrl0N.
            // Module 3 instead uses the partition tables. CodMsg is Comando/1000, so 146000
            // becomes 146. A non-numeric Comando makes int.Parse throw.
            if (TipoPost != "R")
            {
                for (int x = 0; x < qtModCom; x++)
                {
                    if (TabModCom[x] != ModComCCRO)
                    {
                        if ((Comando == "146000") || (Comando == "159000"))
                        {
                            if (TabModCom[x] == 3)
                                ins = "insert into tEvtPostPartition (idBase, ModCom, Post, DHEntrada,CodMsg) values (600, 'ModCom0" + TabModCom[x].ToString() + "', '" + Post + "', GetDate()," + (int.Parse(Comando) / 1000).ToString() + ")";
                            else
                                ins = "insert into tEvtPost0" + TabModCom[x].ToString() + " (idBase, ModCom, Post, DHEntrada,CodMsg) values (600, 'ModCom0" + TabModCom[x].ToString() + "', '" + Post + "', GetDate()," + (int.Parse(Comando) / 1000).ToString() + ")";
                        }
                        else
                        {
                            if (TabModCom[x] == 3)
                                ins = "insert into tEvtPostPartitionCtrl (idBase, ModCom, Post, DHEntrada,CodMsg) values (600, 'ModCom0" + TabModCom[x].ToString() + "', '" + Post + "', GetDate()," + (int.Parse(Comando) / 1000).ToString() + ")";
                            else
                                ins = "insert into tEvtPostCtrl0" + TabModCom[x].ToString() + " (idBase, ModCom, Post, DHEntrada,CodMsg) values (600, 'ModCom0" + TabModCom[x].ToString() + "', '" + Post + "', GetDate()," + (int.Parse(Comando) / 1000).ToString() + ")";
                        }
                        sql_princBase.ExecSqlCmd(ins);
                    }
                }

            }


            // The sequence is saved after each event, so if processing fails partway through a
            // response, the events already written stay counted.
            if (NrUltSeq > 0)
            {
                AtualizaUltimoSequencial(NrUltSeq);
            }

            Log.GravaLogNivel1(6, "InsereEventoVeic FINAL");
        }

        /// <summary>
        /// Per-event fetch. Tipo 1 requests command acks, and any other value requests events, both
        /// starting after UltimoSequencial. The loop normally runs once. Only an exception whose
        /// message contains "There is an error in the XML" causes a retry, with the sequence moved
        /// 1000 ahead. Any other exception, including a bad record, ends the round and skips the
        /// remaining records of that response.
        /// </summary>
        public void ObtemDadosRepliSrvWS(string Usuario, string Senha, int Tipo)
        {
            String reponse;

            Int64 UltimoSequencial = 0;


            RepliCliWSAux lib = new RepliCliWSAux();
            UltimoSequencial = ObtemUltimoSequencial();

            DateTime inicio = DateTime.Now;
            TimeSpan diff = new TimeSpan();


            Log.GravaLogNivel1(1, "Iniciando transferencia - UltimoSequencial=" + UltimoSequencial.ToString());
            bool Continuar = true;
            while (Continuar)
            {
                try
                {
                    if (Tipo == 1)
                    {
                        reponse = lib.ObtemAckComandos(Usuario, Senha, UltimoSequencial);
                    }
                    else
                    {
                        reponse = lib.ObtemEventos(Usuario, Senha, UltimoSequencial);
                    }

                    if (LogaXML == 1)
                    {
                        Log.GravaLogXML(lib.XmlOut);
                    }

                    if (reponse != "")
                    {
                        Log.GravaLogNivel1(1, "response=" + reponse);
                        string[] delimiterStrings = { "<quebral>" };
                        // RemoveEmptyEntries drops empty fields and records. Because of that, an
                        // empty field shifts the later indexes, and a record with fewer than five
                        // fields throws IndexOutOfRange.
                        string[] LstEventos = reponse.Split(delimiterStrings, StringSplitOptions.RemoveEmptyEntries);
                        int x = 0;
                        for (x = 0; x < LstEventos.Length; x++)
                        {
                            string[] delimiterStrings2 = { "<quebra>" };
                            string[] DadosEvento = LstEventos[x].Split(delimiterStrings2, StringSplitOptions.RemoveEmptyEntries);
                            //idmsg + "<quebra>" + idveiculo + "<quebra>" + Status + "<quebra>" + tpPost + "<quebra>" + posicao + "<quebral>";
                            UltimoSequencial = Int64.Parse(DadosEvento[0]);

                            // Index 0 is the sequence, 1 the vehicle, 2 is passed as TipoPost, 3
                            // as Comando, and 4 as Post.
                            InsereEventoVeic(Int64.Parse(DadosEvento[1]), DadosEvento[2], Int64.Parse(DadosEvento[0]), DadosEvento[4], DadosEvento[3]);
                        }

                        diff = (DateTime.Now) - inicio;
                        Log.MostraMsgTela("Eventos processados = " + LstEventos.Length + " em " + diff.TotalSeconds + " s");
                        // This is int divided by double, so a zero elapsed time prints Infinity
                        // rather than throwing.
                        Log.MostraMsgTela("Eventos por segundo = " + (LstEventos.Length / diff.TotalSeconds));
                    }

                    Continuar = false;
                    continue;
                }
                catch (Exception e)
                {
                    Log.GravaLogNivel1(1, "Erro 2 " + e.Message + " " + e.HResult);
                    if ((e.Message.IndexOf("There is an error in the XML") >= 0))
                    {
                        Log.GravaLogXML(lib.XmlOut);
                        // This skips past the bad stretch of sequences. Example: if the last
                        // sequence was 5000, the retry requests from 6000. The skip is held only
                        // in this local variable; it is persisted only if a later event gets
                        // saved.
                        UltimoSequencial = UltimoSequencial + 1000;
                        Log.GravaLogNivel1(1, "Evento invalido novo sequencial= " + UltimoSequencial.ToString());
                        Log.MostraMsgTela("Evento invalido novo sequencial= " + UltimoSequencial.ToString());
                    }
                    else
                    {
                        Continuar = false;
                    }
                    continue;
                }
                finally
                {
                    // The finally block runs on every pass, including XML-error retries, so each
                    // attempt gets its XML logged.
                    if (GravaLogXML)
                    {
                        Log.GravaLogNivel1(1, "[transferencia] Entrada]" + lib.XmlIn);
                        Log.GravaLogNivel1(1, "[transferencia] Retorno]" + lib.XmlOut);
                    }
                }



            }
            Log.GravaLogNivel1(1, "Finalizando transferencia - UltimoSequencial=" + UltimoSequencial.ToString());
        }

        /// <summary>
        /// Bulk-writes the buffered rows. For each module except ModComCCRO, the table rows go to
        /// tEvtPost0N and the tableCtrl rows go to tEvtPostCtrl0N; for module 3 they go to the
        /// partition tables instead. Each module receives the same full set of rows. Empty tables
        /// are skipped. Rows are not cleared here. Any SQL error propagates to
        /// ObtemDadosRepliSrvWSLote, before the sequence is saved.
        /// </summary>
        private void ExecutaLote()
        {

            Log.GravaLogNivel1(6, "ExecutaLote INICIO");

            for (int x = 0; x < qtModCom; x++)
            {
                if (TabModCom[x] != ModComCCRO)
                {
                    if (TabModCom[x] == 3)
                    {
                        Log.GravaLogNivel1(6, "InsereEventoVeicLote [3] table.Rows.Count=" + table.Rows.Count);
                        if (table.Rows.Count > 0)
                        {
                            // The table-valued parameter supplies idBase, Post and CodMsg. The
                            // module label 'ModCom0N' and the entry time are added in SQL.
                            SqlCommand cmd = new SqlCommand("insert into tEvtPostPartition (idBase, ModCom, Post, DHEntrada,CodMsg) " +
                                                             "SELECT idBase, 'ModCom0" + TabModCom[x].ToString() + "', Post, GetDate(),CodMsg FROM @TestTvp", sql_princBase.conn);

                            SqlParameter tvpParam = new SqlParameter();
                            tvpParam.ParameterName = "@TestTvp";
                            tvpParam.SqlDbType = SqlDbType.Structured;
                            tvpParam.TypeName = "MyTableType"; // NOTE: must specify database qualified name (esp. when not in 'dbo' schema)
                            tvpParam.Value = table;

                            cmd.Parameters.Add(tvpParam);
                            cmd.ExecuteNonQuery();
                        }
                        Log.GravaLogNivel1(6, "InsereEventoVeicLote[3] tableCtrl.Rows.Count=" + tableCtrl.Rows.Count);
                        if (tableCtrl.Rows.Count > 0)
                        {
                            SqlCommand cmd = new SqlCommand("insert into tEvtPostPartitionCtrl (idBase, ModCom, Post, DHEntrada,CodMsg) " +
                                                             "SELECT idBase, 'ModCom0" + TabModCom[x].ToString() + "', Post, GetDate(),CodMsg FROM @TestTvp", sql_princBase.conn);

                            SqlParameter tvpParam = new SqlParameter();
                            tvpParam.ParameterName = "@TestTvp";
                            tvpParam.SqlDbType = SqlDbType.Structured;
                            tvpParam.TypeName = "MyTableType"; // NOTE: must specify database qualified name (esp. when not in 'dbo' schema)
                            tvpParam.Value = tableCtrl;

                            cmd.Parameters.Add(tvpParam);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        Log.GravaLogNivel1(6, "InsereEventoVeicLote table.Rows.Count=" + table.Rows.Count);
                        if (table.Rows.Count > 0)
                        {
                            SqlCommand cmd = new SqlCommand("insert into tEvtPost0" + TabModCom[x].ToString() + " (idBase, ModCom, Post, DHEntrada,CodMsg) " +
                                                             "SELECT idBase, 'ModCom0" + TabModCom[x].ToString() + "', Post, getdate(),CodMsg FROM @TestTvp", sql_princBase.conn);

                            SqlParameter tvpParam = new SqlParameter();
                            tvpParam.ParameterName = "@TestTvp";
                            tvpParam.SqlDbType = SqlDbType.Structured;
                            tvpParam.TypeName = "MyTableType"; // NOTE: must specify database qualified name (esp. when not in 'dbo' schema)
                            tvpParam.Value = table;

                            cmd.Parameters.Add(tvpParam);
                            cmd.ExecuteNonQuery();
                        }
                        Log.GravaLogNivel1(6, "InsereEventoVeicLote tableCtrl.Rows.Count=" + tableCtrl.Rows.Count);
                        if (tableCtrl.Rows.Count > 0)
                        {
                            SqlCommand cmd = new SqlCommand("insert into tEvtPostCtrl0" + TabModCom[x].ToString() + " (idBase, ModCom, Post, DHEntrada,CodMsg) " +
                                                             "SELECT idBase, 'ModCom0" + TabModCom[x].ToString() + "', Post, getdate(),CodMsg FROM @TestTvp", sql_princBase.conn);

                            SqlParameter tvpParam = new SqlParameter();
                            tvpParam.ParameterName = "@TestTvp";
                            tvpParam.SqlDbType = SqlDbType.Structured;
                            tvpParam.TypeName = "MyTableType"; // NOTE: must specify database qualified name (esp. when not in 'dbo' schema)
                            tvpParam.Value = tableCtrl;

                            cmd.Parameters.Add(tvpParam);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

            }
            Log.GravaLogNivel1(6, "ExecutaLote FINAL");

        }

        /// <summary>
        /// Returns the third comma field of the "#codigo," item, up to the next '#'. Example:
        /// codigo "1" in "...#1,3,123#5,..." narrows the text to "1,3,123" and returns "123". If
        /// the code is absent, it returns "0". An item with fewer than three fields throws
        /// IndexOutOfRange.
        /// </summary>
        public string ObtemValorPost(string codigo, string linha)
        {
            string ret = "0";
            int i;
            i = linha.IndexOf("#" + codigo + ",");
            if (i >= 0)
            {
                string Linha = linha.Substring(i + 1);
                // Linha starts just after the '#', so any later '#' marks the next item. If no
                // later '#' exists, the rest of the string is kept.
                i = Linha.IndexOf("#");
                if (i > 0)
                {
                    Linha = Linha.Substring(0, i);
                }
                string[] Dados = Linha.Split(',');
                ret = Dados[2];
            }

            return ret;
        }
        /// <summary>
        /// Finds the command post that matches a reply. Unless ForcaNaoSegmentado is set, it first
        /// looks up tComandoSegmentado for (idMsgCC, vehicle) and, when Apaga is set, deletes that
        /// row. A positive NroSeq selects tPost by sequence; otherwise it selects the 'C' post by
        /// idCC. It returns field "1" of that post, and sets idCC and InsereTPost. If no tPost row
        /// is found, the return value stays the segmented NroSeq, or 0.
        /// </summary>
        private long LeTeleComando(long idVeiculo, long idMsgCC, ref int idCC, bool ForcaNaoSegmentado, bool Apaga, ref bool InsereTPost)
        {
            long ret = 0;

            InsereTPost = false;
            Log.GravaLogNivel1(3, "LeTelecomando idVeiculo=" + idVeiculo.ToString() + " idMsgCC=" + idMsgCC.ToString());
            //Primero ve se esta mensagem é segmentada
            if (ForcaNaoSegmentado == false)
            {
                ret = sql_princBase.ExecSqlRetLong("Select isnull(NroSeq,0) From tComandoSegmentado Where (idMsgCC=" + idMsgCC.ToString() + ") And (idVeiculo = " + idVeiculo.ToString() + ")");

                if (ret > 0)
                {
                    if (Apaga)
                    {
                        sql_princBase.ExecSqlCmd("delete From tComandoSegmentado Where (idMsgCC=" + idMsgCC.ToString() + ") And (idVeiculo =  " + idVeiculo.ToString() + ")");
                    }
                }
                else
                {
                    // Negative results are also reset to 0, so a non-positive segment value falls
                    // through to the idCC lookup.
                    ret = 0;
                }
            }
            string strSql = "";

            if (ret > 0)
            {
                strSql = "Select Top 1 NroSeq, isnull(idCC, 0) as idCC, Post From tPost Where (NroSeq=" + ret.ToString() + ") And (idVeic = " + idVeiculo.ToString() + ")";
            }
            else
            {
                strSql = "Select Top 1 NroSeq, isnull(idCC, 0) as idCC, Post  From tPost Where (TipoPost='C') And (idCC=" + idMsgCC.ToString() + ") And (idVeic = " + idVeiculo.ToString() + ")";
            }
            SqlDataReader RS = null;
            try
            {
                SqlCommand objCmd = new SqlCommand(strSql, sql_princBase.conn);
                RS = objCmd.ExecuteReader();
                if (RS.Read() == true)
                {
                    string Post = RS["Post"].ToString();
                    ret = long.Parse(ObtemValorPost("1", Post));
                    idCC = int.Parse(RS["idCC"].ToString());
                    // InsereTPost is set only when the command post lacks ",ModCom01". If no row
                    // is found, it stays false.
                    if (Post.IndexOf(",ModCom01") < 0)
                    { //só inclui o post do comando caso venga algum valor do modem do veiculo..
                        Log.GravaLogNivel1(1, "[LeTelecomando] - InsereTPost=true");
                        InsereTPost = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.GravaLogNivel1(1, "[LeTelecomando - ERRO]" + e.Message);
                Log.GravaLogNivel1(1, "[LeTelecomando - ERRO]" + strSql);

                //caso de algum erro não valida a mensagem no post para não danificar o comando..
                Log.GravaLogNivel1(1, "[LeTelecomando] - InsereTPost=true");
                // On any error, InsereTPost is set to true so the caller still stores the reply
                // post. ret keeps whatever value it had before the failure.
                InsereTPost = true;
            }
            finally
            {
                if (RS != null)
                {
                    RS.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Batch variant of InsereEventoVeic. "#65," posts are handled the same way. "R" posts are
        /// decoded, and command replies update tTelecomando. Non-R posts are only buffered in table
        /// or tableCtrl for ExecutaLote. The sequence is saved later by the caller, not per event.
        /// </summary>
        private void InsereEventoVeicLote(Int64 idVeic, string TipoPost, Int64 NrUltSeq, string Post, string Comando)
        {
            string ins = "";
            Post = Post.Replace("'", "''");
            Post = Post.Replace("\n", "");
            Post = Post.Replace("\r", "");
            TipoPost = TipoPost?.Replace("'", "''");
            if (Post.IndexOf("#65,") >= 0)
            {
                string codigoOp = Post.Substring(Post.IndexOf("#65,"), 9);
                string idOperacaoRemota = Post.Substring(Post.IndexOf("#65,") + 6, 3);
                Log.GravaLogNivel1(1, "idOperacaoRemota=" + idOperacaoRemota);
                if ((idOperacaoRemota == "-19") || (idOperacaoRemota == "-20") || (idOperacaoRemota == "-21") || (idOperacaoRemota == "-22") || (idOperacaoRemota == "-23") || (idOperacaoRemota == "-24"))
                {//operacao remota modo fabrica


                    Int64 idOperacao = sql_princBase.ExecSqlRetLong("select top 1 idOperacao from tComandoJupter where idVeiculo =" + idVeic.ToString());
                    Log.GravaLogNivel1(1, "Erro " + idOperacaoRemota + " operação remota. veiculo=" + idVeic.ToString());

                    //gera como sucesso sempre
                    Post = Post.Replace(codigoOp, "#65," + idOperacao.ToString().Length + "," + idOperacao.ToString());
                }

                ins = "exec spEInserePostRep 600, '" + TipoPost + "', " + idVeic.ToString() + ", 0, " + NrUltSeq + ", '" + Post + "', '', 0, 0";
                sql_princBase.ExecSqlCmd(ins);
                sql_princBase.ExecSqlCmd("delete from tComandoJupter where idVeiculo=" + idVeic.ToString());


            }
            else if (TipoPost == "R")
            {
                // Destuffing must happen before decoding, because PegaDadosBinario's offsets refer
                // to the destuffed bytes. The original escaped hex is still what gets stored.
                string strMsg = RetirarStufs(Post);
                int CodMsg = 0;
                int idCC = 0;
                Int64 idMsgCC = 0;
                int CodMeio = 0;
                int Operadora = 0;
                int Status = 0;
                long nroseq = 0;

                bool InsereTPost = false;
                // If decoding fails, CodMsg stays 0 and the post falls to the plain position
                // branch.
                PegaDadosBinario(strMsg, ref CodMsg, ref idMsgCC, ref CodMeio, ref Operadora, ref Status);

                // Call progress (80): the matching command's CallProgress is set to CodMeio and
                // its Tentativas is incremented, but only while its StatusEnvio is 16 or 200.
                // Apaga is false, so the segmented row is kept for the later confirmation or
                // discard.
                if (CodMsg == 80)//Call Progress
                {
                    nroseq = LeTeleComando(idVeic, idMsgCC, ref idCC, false, false, ref InsereTPost);
                    if (nroseq == 0)
                    {
                        // Retry that bypasses the segment table, for when the segmented lookup
                        // yielded 0.
                        nroseq = LeTeleComando(idVeic, idMsgCC, ref idCC, true, false, ref InsereTPost);
                        if (nroseq == 0)
                        {
                            Log.GravaLogNivel1(5, "GeraCallProgress ponto 1");
                            Log.MostraMsgTela("GeraCallProgress ponto 1");

                        }
                        else
                        {
                            Log.GravaLogNivel1(5, "GeraCallProgress Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                            Log.MostraMsgTela("GeraCallProgress Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());

                            sql_princMR.ExecSqlCmd("update tTelecomando set CallProgress = " + CodMeio.ToString() + ", Tentativas = isnull(Tentativas, 0) + 1 where IdSequencia = " + nroseq.ToString() + " and (StatusEnvio = 16 or StatusEnvio = 200)");
                        }

                    }
                    else
                    {

                        Log.GravaLogNivel1(5, "GeraCallProgress  2 Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                        Log.MostraMsgTela("GeraCallProgress  2 Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());

                        sql_princMR.ExecSqlCmd("update tTelecomando set CallProgress = " + CodMeio.ToString() + ", Tentativas = isnull(Tentativas, 0) + 1 where IdSequencia = " + nroseq.ToString() + " and (StatusEnvio = 16 or StatusEnvio = 200)");
                    }
                    // The reply post is stored only when LeTeleComando asked for it. If no command
                    // was found, InsereTPost is normally false and the post is not stored.
                    if (InsereTPost)
                    {
                        ins = "exec spEInserePostRep 600, '" + TipoPost + "', " + idVeic.ToString() + ", 0, " + NrUltSeq + ", '" + Post + "', '', 0, 0";
                        sql_princBase.ExecSqlCmd(ins);
                    }
                }
                else if (CodMsg == 71)
                {   //Atualiza a tabela de Telecomando

                    // Confirmation (71): the segment row is deleted (Apaga true). The command then
                    // gets the decoded Status, the receive time, Operadora (the decoded Canal
                    // value) and CallProgress.
                    nroseq = LeTeleComando(idVeic, idMsgCC, ref idCC, false, true, ref InsereTPost);
                    if (nroseq == 0)
                    {
                        nroseq = LeTeleComando(idVeic, idMsgCC, ref idCC, true, true, ref InsereTPost);
                        if (nroseq == 0)
                        {
                            Log.GravaLogNivel1(5, "confirmacao de comando ponto 1");
                            Log.GravaLogNivel1(5, "confirmacao de comando ponto 1");
                        }
                        else
                        {
                            Log.GravaLogNivel1(5, "confirmacao de comando Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                            Log.MostraMsgTela("confirmacao de comando Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                            sql_princMR.ExecSqlCmd("update tTelecomando set StatusEnvio  = " + Status.ToString() + ",  DataHoraRec  = GETDATE(),  IP = '',  Port = 0,  Operadora = " + Operadora.ToString() + ",  CallProgress = " + CodMeio.ToString() + " where IdSequencia = " + nroseq.ToString() + " and (StatusEnvio = 16 or StatusEnvio = 200)");
                            // When the reply post is not being stored, the command post for this
                            // idCC is removed from tpost.
                            if (InsereTPost == false)
                            {
                                sql_princBase.ExecSqlCmd("delete from tpost where idCC=" + idMsgCC.ToString());
                            }
                        }
                    }
                    else
                    {
                        Log.GravaLogNivel1(5, "confirmacao de comando 2 Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                        Log.MostraMsgTela("confirmacao de comando 2 Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                        sql_princMR.ExecSqlCmd("update tTelecomando set StatusEnvio  = " + Status.ToString() + ",  DataHoraRec  = GETDATE(),  IP = '',  Port = 0,  Operadora = " + Operadora.ToString() + ",  CallProgress = " + CodMeio.ToString() + " where IdSequencia = " + nroseq.ToString() + " and (StatusEnvio = 16 or StatusEnvio = 200)");
                        if (InsereTPost == false)
                        {
                            sql_princBase.ExecSqlCmd("delete from tpost where idCC=" + idMsgCC.ToString());
                        }
                    }
                    if (InsereTPost)
                    {
                        ins = "exec spEInserePostRep 600, '" + TipoPost + "', " + idVeic.ToString() + ", 0, " + NrUltSeq + ", '" + Post + "', '', 0, 0";
                        sql_princBase.ExecSqlCmd(ins);
                    }
                }
                else if (CodMsg == 75)
                {
                    //Atualiza a tabela de Telecomando
                    //Descarte de comando	        = 132,
                    Status = 132;

                    nroseq = LeTeleComando(idVeic, idMsgCC, ref idCC, false, true, ref InsereTPost);
                    if (nroseq == 0)
                    {
                        nroseq = LeTeleComando(idVeic, idMsgCC, ref idCC, true, true, ref InsereTPost);
                        if (nroseq == 0)
                        {
                            Log.GravaLogNivel1(5, "descarte de comando ponto 1");
                            Log.MostraMsgTela("descarte de comando ponto 1");
                        }
                        else
                        {
                            Log.GravaLogNivel1(5, "descarte de comando Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                            Log.MostraMsgTela("descarte de comando Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                            sql_princMR.ExecSqlCmd("update tTelecomando set StatusEnvio  = " + Status.ToString() + ",  DataHoraRec  = GETDATE(),  IP = '',  Port = 0,  Operadora = 0,  CallProgress = 2 where IdSequencia = " + nroseq.ToString() + " and (StatusEnvio = 16 or StatusEnvio = 200)");
                            if (InsereTPost == false)
                            {
                                sql_princBase.ExecSqlCmd("delete from tpost where idCC=" + idMsgCC.ToString());
                            }
                        }
                    }
                    else
                    {
                        Log.GravaLogNivel1(5, "descarte de comando 2 Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                        Log.MostraMsgTela("descarte de comando 2 Nroseq=" + nroseq.ToString() + " idVeic=" + idVeic.ToString() + " IdSequencia=" + nroseq.ToString());
                        sql_princMR.ExecSqlCmd("update tTelecomando set StatusEnvio  = " + Status.ToString() + ",  DataHoraRec  = GETDATE(),  IP = '',  Port = 0,  Operadora = 0,  CallProgress = 2 where IdSequencia = " + nroseq.ToString() + " and (StatusEnvio = 16 or StatusEnvio = 200)");
                        if (InsereTPost == false)
                        {
                            sql_princBase.ExecSqlCmd("delete from tpost where idCC=" + idMsgCC.ToString());
                        }
                    }
                    if (InsereTPost)
                    {
                        ins = "exec spEInserePostRep 600, '" + TipoPost + "', " + idVeic.ToString() + ", 0, " + NrUltSeq + ", '" + Post + "', '', 0, 0";
                        sql_princBase.ExecSqlCmd(ins);
                    }
                }
                else
                {
                    //posição
                    ins = "exec spEInserePostRep 600, '" + TipoPost + "', " + idVeic.ToString() + ", 0, " + NrUltSeq + ", '" + Post + "', '', 0, 0";
                    sql_princBase.ExecSqlCmd(ins);
                }
            }

            // Rows go into the shared DataTables as (600, Post, Comando/1000). A non-numeric
            // Comando throws after any SQL above has already run.
            if (TipoPost != "R")
            {
                if ((Comando == "146000") || (Comando == "159000"))
                {
                    table.Rows.Add(new object[] { 600, Post, int.Parse(Comando) / 1000 });
                }
                else
                {
                    tableCtrl.Rows.Add(new object[] { 600, Post, int.Parse(Comando) / 1000 });
                }
            }



        }

        /// <summary>
        /// Batch fetch. It clears both buffers, fetches once from UltimoSequencial, and processes
        /// each record inside its own try, so one bad record is logged as "Erro 3" and skipped. It
        /// then runs ExecutaLote and only afterwards saves the last sequence. The XML-error retry
        /// also matches the Portuguese message text.
        /// </summary>
        public void ObtemDadosRepliSrvWSLote(string Usuario, string Senha, int Tipo)
        {
            String reponse;

            Int64 UltimoSequencial = 0;

            table.Clear();
            tableCtrl.Clear();


            RepliCliWSAux lib = new RepliCliWSAux();
            UltimoSequencial = ObtemUltimoSequencial();

            DateTime inicio = DateTime.Now;
            TimeSpan diff = new TimeSpan();

            Log.GravaLogNivel1(1, "Iniciando transferencia - UltimoSequencial=" + UltimoSequencial.ToString());
            bool Continuar = true;
            while (Continuar)
            {
                try
                {
                    if (Tipo == 1)
                    {
                        reponse = lib.ObtemAckComandos(Usuario, Senha, UltimoSequencial);
                    }
                    else
                    {
                        reponse = lib.ObtemEventos(Usuario, Senha, UltimoSequencial);
                    }

                    if (LogaXML == 1)
                    {
                        Log.GravaLogXML(lib.XmlOut);
                    }

                    if (reponse != "")
                    {
                        Log.GravaLogNivel1(1, "response=" + reponse);
                        string[] delimiterStrings = { "<quebral>" };
                        string[] LstEventos = reponse.Split(delimiterStrings, StringSplitOptions.RemoveEmptyEntries);
                        int x = 0;
                        for (x = 0; x < LstEventos.Length; x++)
                        {
                            string[] delimiterStrings2 = { "<quebra>" };
                            string[] DadosEvento = LstEventos[x].Split(delimiterStrings2, StringSplitOptions.RemoveEmptyEntries);
                            //idmsg + "<quebra>" + idveiculo + "<quebra>" + Status + "<quebra>" + tpPost + "<quebra>" + posicao + "<quebral>";
                            try
                            {
                                // The sequence is taken before processing, so a record that fails
                                // still advances the saved position past it.
                                UltimoSequencial = Int64.Parse(DadosEvento[0]);

                                InsereEventoVeicLote(Int64.Parse(DadosEvento[1]), DadosEvento[2], Int64.Parse(DadosEvento[0]), DadosEvento[4], DadosEvento[3]);
                            }
                            catch (Exception e)
                            {
                                Log.GravaLogNivel1(1, "Erro 3 " + e.Message + " " + e.HResult);
                            }
                        }
                        // ExecutaLote runs before the save, so if the bulk insert fails the stored
                        // sequence is unchanged. The next round then re-requests these events, and
                        // their individual SQL writes run again.
                        ExecutaLote();
                        if (UltimoSequencial > 0)
                        {
                            AtualizaUltimoSequencial(UltimoSequencial);
                        }
                        diff = (DateTime.Now) - inicio;
                        Log.MostraMsgTela("Eventos processados = " + LstEventos.Length + " em " + diff.TotalSeconds + " s");
                        Log.MostraMsgTela("Eventos por segundo = " + (LstEventos.Length / diff.TotalSeconds));
                    }

                    Continuar = false;
                    continue;
                }
                catch (Exception e)
                {
                    Log.GravaLogNivel1(1, "Erro 2 " + e.Message + " " + e.HResult);
                    if ((e.Message.IndexOf("There is an error in the XML") >= 0) ||
                        (e.Message.IndexOf("Erro no documento XML") >= 0))
                    {
                        Log.GravaLogXML(lib.XmlOut);
                        UltimoSequencial = UltimoSequencial + 1000;
                        Log.GravaLogNivel1(1, "Evento invalido novo sequencial= " + UltimoSequencial.ToString());
                        Log.MostraMsgTela("Evento invalido novo sequencial= " + UltimoSequencial.ToString());
                    }
                    else
                    {
                        Continuar = false;
                    }
                    continue;
                }
                finally
                {
                    if (GravaLogXML)
                    {
                        Log.GravaLogNivel1(1, "[transferencia] Entrada]" + lib.XmlIn);
                        Log.GravaLogNivel1(1, "[transferencia] Retorno]" + lib.XmlOut);
                    }
                }



            }
            Log.GravaLogNivel1(1, "Finalizando transferencia - UltimoSequencial=" + UltimoSequencial.ToString());
        }

        /// <summary>
        /// Asks the service for the polling delay. A response "OK&lt;quebra&gt;15" returns 15000
        /// ms. Any other response, an empty response, or an error returns -1.
        /// </summary>
        public int ObtemDadosConfiguracoes(string Usuario, string Senha)
        {
            String reponse;

            int ret = -1;

            RepliCliWSAux lib = new RepliCliWSAux();



            Log.GravaLogNivel1(1, "ObtemDadosConfiguracoes Inicio");
            try
            {
                reponse = lib.ObtemConfiguracoes(Usuario, Senha);
                if (reponse != "")
                {
                    Log.GravaLogNivel1(1, "ObtemDadosConfiguracoes response=" + reponse);
                    string[] delimiterStrings = { "<quebra>" };
                    string[] dados = reponse.Split(delimiterStrings, StringSplitOptions.RemoveEmptyEntries);
                    // dados[1] is read here before the length check, so a single-field response
                    // throws, is caught below, and yields -1.
                    Log.GravaLogNivel1(1, "ObtemDadosConfiguracoes dados.Length= " + dados.Length + " Dados[0]=" + dados[0] + " Dados[1]=[" + dados[1] + "]");
                    if (dados.Length > 1)
                    {
                        if (dados[0] == "OK")
                        {
                            ret = Int32.Parse(dados[1]) * 1000;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.GravaLogNivel1(1, "ObtemDadosConfiguracoes Erro " + e.Message);
            }
            finally
            {
                if (GravaLogXML)
                {
                    Log.GravaLogNivel1(1, "[transferencia] Entrada]" + lib.XmlIn);
                    Log.GravaLogNivel1(1, "[transferencia] Retorno]" + lib.XmlOut);
                }
            }


            Log.GravaLogNivel1(1, "Finalizando ObtemDadosConfiguracoes - Delay=" + ret.ToString());
            return ret;
        }

        /// <summary>
        /// Forces a full collection and waits for finalizers before trimming, so the memory they
        /// free is released before the working set shrinks.
        /// </summary>
        public void FlushMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();

            //carrega o process atual zerado na memoria.

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Passing -1 and -1 asks Windows to trim the working set. The Win32NT check keeps
                // this call off other platforms.
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            }
        }


        /// <summary>
        /// Main loop. It reads the XML settings with fallbacks for each one, defines the DataTable
        /// columns, and then repeats fetch rounds until Finaliza is set. Column creation happens
        /// here, so calling this a second time on the same instance throws, because those column
        /// names already exist.
        /// </summary>
        public void LoopingMensagens()
        {
            CTrataXML XmlDoc = new CTrataXML(@".\RepliCliWS.xml");

            int TipoCentral = 0;

            try
            {
                // TipoCentral 1 selects the command-ack fetch. Any other value, or a missing
                // setting, fetches events.
                TipoCentral = XmlDoc.LePropriedadeTipoInt("/RepliCliWS/Config/TipoCentral");
            }
            catch (Exception)
            {
                TipoCentral = 0;//normal
            }

            try
            {
                GravaLogXML = XmlDoc.LePropriedadeTipoInt("/RepliCliWS/Config/GravaLogXML") == 1;
            }
            catch (Exception)
            {
                GravaLogXML = false;//normal
            }



            try
            {
                // Example: "1,2,3" gives TabModCom {1,2,3}. An empty or non-numeric entry makes
                // int.Parse throw and falls to the catch, which leaves the single module 1.
                string[] ARRModCom = XmlDoc.LePropriedadeTipoString("/RepliCliWS/Config/ModCom").Split(',');
                qtModCom = ARRModCom.Length;
                if (qtModCom > 0)
                {
                    TabModCom = new int[qtModCom];
                    for (int x = 0; x < qtModCom; x++)
                    {
                        TabModCom[x] = int.Parse(ARRModCom[x]);
                    }
                }
                else
                {
                    qtModCom = 1;
                    TabModCom = new int[qtModCom];
                    TabModCom[0] = 1;
                }
            }
            catch (Exception)
            {
                qtModCom = 1;
                TabModCom = new int[qtModCom];
                TabModCom[0] = 1;
            }

            String Usuario = XmlDoc.LePropriedadeTipoString("/RepliCliWS/Config/Usuario");
            String Senha = XmlDoc.LePropriedadeTipoString("/RepliCliWS/Config/Senha");
            int Delay = 10000; //10 segundos..
            try
            {
                // The setting is in seconds. Example: 30 becomes 30000 ms.
                Delay = XmlDoc.LePropriedadeTipoInt("/RepliCliWS/Config/Delay") * 1000;
            }
            catch (Exception)
            {
                Delay = 10000;
            }
            int Lote = 0;
            try
            {
                // Lote 1 selects the batch path. Any other value uses the per-event path.
                Lote = XmlDoc.LePropriedadeTipoInt("/RepliCliWS/Config/Lote");
            }
            catch (Exception)
            {
                Lote = 0;
            }


            LogaXML = 0;
            try
            {
                LogaXML = XmlDoc.LePropriedadeTipoInt("/RepliCliWS/Config/LogaXML");
            }
            catch (Exception)
            {
                LogaXML = 0;
            }

            // Names, types and order must match the server's MyTableType, because ExecutaLote
            // passes the whole table as the parameter.
            table.Columns.Add("IdBase", typeof(int));
            table.Columns.Add("Post", typeof(string));
            table.Columns.Add("CodMsg", typeof(int));



            tableCtrl.Columns.Add("IdBase", typeof(int));
            tableCtrl.Columns.Add("Post", typeof(string));
            tableCtrl.Columns.Add("CodMsg", typeof(int));


            Log.MostraMsgTela("Iniciando TipoCetral = " + (TipoCentral == 1 ? "Comandos" : "Normal"));

            Log.GravaLogNivel1(1, "Iniciando TipoCetral = " + TipoCentral.ToString());


            TimeSpan time;
            DateTime DataGravacao = DateTime.Now;

            int delaybd = 0;
            do
            {
                if (Lote == 1)
                {
                    ObtemDadosRepliSrvWSLote(Usuario, Senha, TipoCentral);
                }
                else
                {
                    ObtemDadosRepliSrvWS(Usuario, Senha, TipoCentral);
                }

                // The sleep follows every round, including rounds that failed, so a failing
                // service is retried at the Delay rate.
                System.Threading.Thread.Sleep(Delay);

                time = (DateTime.Now) - DataGravacao;

                // The refresh is checked only after a sleep. With Delay 10000 it happens roughly
                // every six or seven rounds.
                if (time.TotalSeconds > 60)
                {
                    //atualiza datahora para nova solicitacao
                    delaybd = ObtemDadosConfiguracoes(Usuario, Senha);
                    // A -1 keeps the current Delay, but DataGravacao is still reset, so the next
                    // attempt waits another minute.
                    if (delaybd != -1)
                    {
                        if (delaybd != Delay)
                        {
                            Delay = delaybd;
                            // The new value is persisted back in seconds, so 15000 ms is written
                            // as 15.
                            XmlDoc.GravaPropriedade("/RepliCliWS/Config/Delay", Delay / 1000);
                        }
                    }
                    DataGravacao = DateTime.Now;


                }
            }
            while (Finaliza == false);
        }


    }
}
