/*
 * Checks CTrataFilaPositions through single passes run by CAmbiente.Passo against the local
 * database and web service. It covers which Base tables receive each fetched row under the
 * TipoCentral, Lote and ModCom settings, and how tIpSeqWS.NroSeq advances so the next pass resumes
 * after the last row. It also covers how tele-command answers update tTelecomando in MR and what
 * the defaults are when settings are missing or empty. Each test sets the settings file and the
 * stored sequence, then writes the rows the service hands out. Each row holds tab-separated
 * sequence, vehicle, post type, a number and the post text.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace RepliCliWS.Tests
{
    [Collection("Ambiente")]
    public class CTrataFilaPositionsTests
    {
        private readonly CAmbiente Amb;

        public CTrataFilaPositionsTests(CAmbiente Amb)
        {
            this.Amb = Amb;
        }

        /// <summary>
        /// Returns the count as text, such as "1". The table name is joined into the SQL, and only
        /// the post is passed as a parameter.
        /// </summary>
        private string Conta(CSQL Bd, string Tabela, string Post)
        {
            return Amb.Le(Bd, "select count(*) from " + Tabela + " where Post = @p0", Post);
        }

        /// <summary>
        /// Sets the last sequence already replicated. Because the database is shared, each test
        /// sets its own starting point.
        /// </summary>
        private void Sequencial(long NroSeq)
        {
            Amb.Executa(Amb.Base, "update tIpSeqWS set NroSeq = @p0", NroSeq);
        }

        [Fact]
        public void ReplicaEventosLinhaALinhaEContinuaDoUltimoSequencial()
        {
            Amb.Configura();
            // With NroSeq at 100, row 99 is older than the stored sequence and is skipped, while
            // rows 101 to 104 are handled.
            Sequencial(100);
            // This pending command for vehicle 501 supplies 777, which replaces the -19 in row
            // 104's post. The command row is then deleted.
            Amb.Executa(Amb.Base, "insert into tComandoJupter (idVeiculo, idOperacao) values (@p0, @p1)", 501, 777);
            File.WriteAllLines(Amb.Arquivo("eventos.txt"), new[] {
                "99\t500\tP\t145000\t>linha antigo<",
                "101\t500\tP\t145000\t>linha normal<",
                "102\t500\tP\t146000\t>linha posicao<",
                "103\t500\tR\t0\tlinha R 0A0B",
                "104\t501\tP\t159000\t>linha #65,3,-19 fim<" });
            Amb.Passo();

            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", ">linha antigo<"));
            // A 145000 row under the default ModCom 1,3 goes to both the ModCom01 control table
            // and the partition control table.
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostCtrl01", ">linha normal<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostPartitionCtrl", ">linha normal<"));
            // The 146000 row goes elsewhere. It lands in tEvtPost01 with CodMsg 146 and in
            // tEvtPostPartition tagged ModCom03, and it gets no control row.
            Assert.Equal("ModCom03", Amb.Le(Amb.Base, "select ModCom from tEvtPostPartition where Post = @p0", ">linha posicao<"));
            Assert.Equal("146", Amb.Le(Amb.Base, "select CodMsg from tEvtPost01 where Post = @p0", ">linha posicao<"));
            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", ">linha posicao<"));
            // An R row is stored in tPost under its own sequence and gets no event control row.
            Assert.Equal("103", Amb.Le(Amb.Base, "select NroSeq from tPost where TipoPost = @p0 and Post = @p1", "R", "linha R 0A0B"));
            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", "linha R 0A0B"));
            Assert.Equal("1", Conta(Amb.Base, "tPost", ">linha #65,3,777 fim<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPost01", ">linha #65,3,777 fim<"));
            Assert.Equal("0", Amb.Le(Amb.Base, "select count(*) from tComandoJupter where idVeiculo = @p0", 501));
            // The stored sequence ends at the last row handled, 104.
            Assert.Equal("104", Amb.Le(Amb.Base, "select NroSeq from tIpSeqWS"));

            // The next pass resumes after 104. The earlier row keeps its single control entry, and
            // only row 105 is added.
            File.AppendAllText(Amb.Arquivo("eventos.txt"), "105\t500\tP\t145000\t>linha seguinte<\n");
            Amb.Passo();
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostCtrl01", ">linha normal<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostCtrl01", ">linha seguinte<"));
            Assert.Equal("105", Amb.Le(Amb.Base, "select NroSeq from tIpSeqWS"));
        }

        [Fact]
        public void ReplicaAcksDeComandos()
        {
            // With TipoCentral 1 the pass stores the rows from the acks list and not the event
            // row, and the sequence ends at the last ack, 202.
            Amb.Configura("TipoCentral", "1");
            Sequencial(200);
            File.WriteAllLines(Amb.Arquivo("eventos.txt"), new[] { "201\t600\tP\t145000\t>comando evento<" });
            File.WriteAllLines(Amb.Arquivo("acks.txt"), new[] {
                "201\t600\tP\t145000\t>comando ack 1<",
                "202\t600\tR\t0\tcomando ack R" });
            Amb.Passo();

            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", ">comando evento<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostCtrl01", ">comando ack 1<"));
            Assert.Equal("1", Conta(Amb.Base, "tPost", "comando ack R"));
            Assert.Equal("202", Amb.Le(Amb.Base, "select NroSeq from tIpSeqWS"));
        }

        [Fact]
        public void ReplicaEmLotePelaTabelaDeParametros()
        {
            // With Lote 1, rows of the same kinds still reach the same tables as in the row-by-row
            // test.
            Amb.Configura("Lote", "1");
            Sequencial(300);
            File.WriteAllLines(Amb.Arquivo("eventos.txt"), new[] {
                "301\t510\tP\t145000\t>lote normal<",
                "302\t510\tP\t146000\t>lote posicao<",
                "303\tXX\tP\t145000\t>lote veiculo invalido<",
                "304\t510\tR\t0\t02900100000000000000000703" });
            Amb.Passo();

            // The 145000 row is stored with CodMsg 145 under ModCom01, and also in the partition
            // control table under ModCom03.
            Assert.Equal("145", Amb.Le(Amb.Base, "select CodMsg from tEvtPostCtrl01 where ModCom = @p0 and Post = @p1", "ModCom01", ">lote normal<"));
            Assert.Equal("1", Amb.Le(Amb.Base, "select count(*) from tEvtPostPartitionCtrl where ModCom = @p0 and Post = @p1", "ModCom03", ">lote normal<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPost01", ">lote posicao<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostPartition", ">lote posicao<"));
            // Row 303 has a vehicle that is not a number, so nothing is stored for it; the
            // sequence still reaches 304.
            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", ">lote veiculo invalido<"));
            Assert.Equal("304", Amb.Le(Amb.Base, "select NroSeq from tPost where Post = @p0", "02900100000000000000000703"));
            Assert.Equal("304", Amb.Le(Amb.Base, "select NroSeq from tIpSeqWS"));
        }

        [Fact]
        public void TeleComandos_ProgressoConfirmacaoEDescarteAtualizamTTelecomando()
        {
            Amb.Configura("Lote", "1");
            Sequencial(500);
            // These are four command posts for vehicle 900, keyed by idCC. The number after #1,3,
            // in each post is the tTelecomando IdSequencia that the matching answer updates.
            string Insere = "insert into tPost (NroSeq, idVeic, TipoPost, idCC, Post) values (@p0, @p1, @p2, @p3, @p4)";
            Amb.Executa(Amb.Base, Insere, 5001, 900, "C", 16, "#1,3,801#2,ModCom01");
            Amb.Executa(Amb.Base, Insere, 5002, 900, "C", 42, "#1,3,802#2,ModCom02");
            Amb.Executa(Amb.Base, Insere, 5003, 900, "C", 44, "#1,3,803#9,ModCom01");
            Amb.Executa(Amb.Base, Insere, 5004, 900, "C", 45, "#1,3,804#2,ModCom01");
            // Links message 44 to command 5003; the 75 answer must remove this link.
            Amb.Executa(Amb.Base, "insert into tComandoSegmentado (idMsgCC, idVeiculo, NroSeq) values (@p0, @p1, @p2)", 44, 900, 5003);
            // Every row starts with CallProgress 0 and one attempt.
            string Tele = "insert into tTelecomando (IdSequencia, StatusEnvio, CallProgress, Tentativas) values (@p0, @p1, 0, 1)";
            Amb.Executa(Amb.MR, Tele, 801, 16);
            Amb.Executa(Amb.MR, Tele, 802, 200);
            Amb.Executa(Amb.MR, Tele, 803, 16);
            Amb.Executa(Amb.MR, Tele, 804, 1);
            // 80 for idMsg 0x10, sent stuffed; 71 for idMsg 0x2A (Meio 3, Canal 5, Status 64); 75 for the
            // segmented idMsg 0x2C; 71 for idMsg 0x2D, whose row is not waiting (StatusEnvio 1).
            File.WriteAllLines(Amb.Arquivo("eventos.txt"), new[] {
                "501\t900\tR\t0\t02801010000000000000000703",
                "502\t900\tR\t0\t02712A00000000000000030000000005006403",
                "503\t900\tR\t0\t02752C00000000000000030000000000000003",
                "504\t900\tR\t0\t02712D00000000000000030000000005006403" });
            Amb.Passo();

            string Le = "select StatusEnvio || ',' || ifnull(Operadora, '-') || ',' || CallProgress || ',' || Tentativas from tTelecomando where IdSequencia = @p0";
            // Row 801, answered by 80, keeps StatusEnvio 16, moves to CallProgress 7 and a second
            // attempt, and its Operadora stays null.
            Assert.Equal("16,-,7,2", Amb.Le(Amb.MR, Le, 801));
            // Row 802, answered by 71, takes Status 64 as StatusEnvio, Canal 5 as Operadora and
            // Meio 3 as CallProgress.
            Assert.Equal("64,5,3,1", Amb.Le(Amb.MR, Le, 802));
            // Row 803, answered by the segmented 75, becomes StatusEnvio 132, Operadora 0 and
            // CallProgress 2.
            Assert.Equal("132,0,2,1", Amb.Le(Amb.MR, Le, 803));
            // Row 804 is left as it was because it was not waiting.
            Assert.Equal("1,-,0,1", Amb.Le(Amb.MR, Le, 804));
            Assert.Equal("0", Amb.Le(Amb.Base, "select count(*) from tComandoSegmentado where idMsgCC = @p0", 44));
            // Where the command's post names ModCom01, 71 and 75 delete it and the 'R' post is not stored.
            string Posts = "select group_concat(NroSeq) from tPost where idVeic = @p0 and TipoPost = @p1";
            Assert.Equal("5001,5002", Amb.Le(Amb.Base, Posts, 900, "C"));
            // Of the four answers, only row 502 is kept as an R post.
            Assert.Equal("502", Amb.Le(Amb.Base, Posts, 900, "R"));
        }

        [Fact]
        public void ObtemDelayDoServico()
        {
            Amb.Configura();
            CTrataFilaPositions Positions = new CTrataFilaPositions();
            Positions.Log = Amb.Log;
            // The local service was started with 30 as its setting, and the call returns 30000,
            // that value times 1000. A refused password gives -1 instead of an exception.
            Assert.Equal(30000, Positions.ObtemDadosConfiguracoes("teste", "segredo"));
            Assert.Equal(-1, Positions.ObtemDadosConfiguracoes("teste", "errada"));
        }

        [Fact]
        public void LeituraDasMensagens_StufsCamposBinariosEValorDoPost()
        {
            CTrataFilaPositions Positions = new CTrataFilaPositions();
            Positions.Log = Amb.Log;
            // RetirarStufs and PegaDadosBinario are private, so they are reached by name through
            // reflection; renaming either one breaks this test.
            BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Instance;
            MethodInfo RetirarStufs = typeof(CTrataFilaPositions).GetMethod("RetirarStufs", Privado);
            // Removing the stuffing shortens this answer from 14 to 12 characters.
            Assert.Equal("028010000703", RetirarStufs.Invoke(Positions, new object[] { "02801010000703" }));

            // Canal and Status are read for CodMsg 71 only.
            object[] Campos = { "028010000000000000000703", 0, 0L, 0, -1, -1 };
            // Invoke copies the by-reference results back into Campos, so slots 1 to 5 then hold
            // CodMsg 80, idMsg 16, a third value of 7, and two untouched -1 values.
            typeof(CTrataFilaPositions).GetMethod("PegaDadosBinario", Privado).Invoke(Positions, Campos);
            Assert.Equal(new object[] { 80, 16L, 7, -1, -1 }, new[] { Campos[1], Campos[2], Campos[3], Campos[4], Campos[5] });

            // The value is the last comma-separated item in the section opened by #N. "#1,3,801"
            // gives 801, "#2,2,77" gives 77, and a missing section gives "0".
            Assert.Equal("801", Positions.ObtemValorPost("1", "#1,3,801#2,ModCom01"));
            Assert.Equal("77", Positions.ObtemValorPost("2", "#1,3,801#2,2,77"));
            Assert.Equal("0", Positions.ObtemValorPost("5", "#1,3,801"));
        }

        [Fact]
        public void ConfiguracoesAusentesOuVaziasUsamOPadrao()
        {
            // With an empty ModCom and the other switches left out, the event row reaches the
            // ModCom01 control table but not the partition one, and the acks list is not read.
            Amb.Configura("ModCom", "", "TipoCentral", null, "Lote", null, "LogaXML", null, "GravaLogXML", null);
            Sequencial(400);
            File.WriteAllLines(Amb.Arquivo("eventos.txt"), new[] { "401\t520\tP\t145000\t>F evento<" });
            File.WriteAllLines(Amb.Arquivo("acks.txt"), new[] { "401\t520\tP\t145000\t>F ack<" });
            Amb.Passo();
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostCtrl01", ">F evento<"));
            Assert.Equal("0", Conta(Amb.Base, "tEvtPostPartitionCtrl", ">F evento<"));
            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", ">F ack<"));

            // With an empty NmDirComandos the loop falls back to the relative folder
            // ..\RepliCli\Comandos and prints it.
            Amb.Configura("NmDirComandos", "");
            StringWriter Tela = new StringWriter();
            TextWriter Console = System.Console.Out;
            // Console.Out is swapped to capture that line and restored in finally, so later tests
            // write to the real console.
            System.Console.SetOut(Tela);
            try
            {
                CTrataFilaComandos Comandos = new CTrataFilaComandos();
                Comandos.Log = Amb.Log;
                // Setting Finaliza before the call makes the call return instead of looping, so it
                // can run on this thread.
                Comandos.Finaliza = true;
                Comandos.LoopingMensagens();
            }
            finally
            {
                System.Console.SetOut(Console);
            }
            Assert.Contains(@"Verificando diretorio: ..\RepliCli\Comandos", Tela.ToString());
        }
    }
}
