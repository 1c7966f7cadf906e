using System.IO;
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

        private string Conta(CSQL Bd, string Tabela, string Post)
        {
            return Amb.Le(Bd, "select count(*) from " + Tabela + " where Post = @p0", Post);
        }

        private void Sequencial(long NroSeq)
        {
            Amb.Executa(Amb.Base, "update tIpSeqWS set NroSeq = @p0", NroSeq);
        }

        [Fact]
        public void J1_ReplicaEventosLinhaALinhaEContinuaDoUltimoSequencial()
        {
            Amb.Configura();
            Sequencial(100);
            Amb.Executa(Amb.Base, "insert into tComandoJupter (idVeiculo, idOperacao) values (@p0, @p1)", 501, 777);
            File.WriteAllLines(Amb.Arquivo("eventos.txt"), new[] {
                "99\t500\tP\t145000\t>J1 antigo<",
                "101\t500\tP\t145000\t>J1 normal<",
                "102\t500\tP\t146000\t>J1 posicao<",
                "103\t500\tR\t0\tJ1 R 0A0B",
                "104\t501\tP\t159000\t>J1 #65,3,-19 fim<" });
            Amb.Passo();

            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", ">J1 antigo<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostCtrl01", ">J1 normal<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostPartitionCtrl", ">J1 normal<"));
            Assert.Equal("ModCom03", Amb.Le(Amb.Base, "select ModCom from tEvtPostPartition where Post = @p0", ">J1 posicao<"));
            Assert.Equal("146", Amb.Le(Amb.Base, "select CodMsg from tEvtPost01 where Post = @p0", ">J1 posicao<"));
            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", ">J1 posicao<"));
            Assert.Equal("103", Amb.Le(Amb.Base, "select NroSeq from tPost where TipoPost = @p0 and Post = @p1", "R", "J1 R 0A0B"));
            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", "J1 R 0A0B"));
            Assert.Equal("1", Conta(Amb.Base, "tPost", ">J1 #65,3,777 fim<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPost01", ">J1 #65,3,777 fim<"));
            Assert.Equal("0", Amb.Le(Amb.Base, "select count(*) from tComandoJupter where idVeiculo = @p0", 501));
            Assert.Equal("104", Amb.Le(Amb.Base, "select NroSeq from tIpSeqWS"));

            File.AppendAllText(Amb.Arquivo("eventos.txt"), "105\t500\tP\t145000\t>J1 seguinte<\n");
            Amb.Passo();
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostCtrl01", ">J1 normal<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostCtrl01", ">J1 seguinte<"));
            Assert.Equal("105", Amb.Le(Amb.Base, "select NroSeq from tIpSeqWS"));
        }

        [Fact]
        public void J3_ReplicaAcksDeComandos()
        {
            Amb.Configura("TipoCentral", "1");
            Sequencial(200);
            File.WriteAllLines(Amb.Arquivo("eventos.txt"), new[] { "201\t600\tP\t145000\t>J3 evento<" });
            File.WriteAllLines(Amb.Arquivo("acks.txt"), new[] {
                "201\t600\tP\t145000\t>J3 ack 1<",
                "202\t600\tR\t0\tJ3 ack R" });
            Amb.Passo();

            Assert.Equal("0", Conta(Amb.Base, "tEvtPostCtrl01", ">J3 evento<"));
            Assert.Equal("1", Conta(Amb.Base, "tEvtPostCtrl01", ">J3 ack 1<"));
            Assert.Equal("1", Conta(Amb.Base, "tPost", "J3 ack R"));
            Assert.Equal("202", Amb.Le(Amb.Base, "select NroSeq from tIpSeqWS"));
        }
    }
}
