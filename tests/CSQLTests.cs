/*
 * Checks CSQL against the shared Base database. It covers the row count ExecSqlCmd returns, how
 * ExecSqlRetLong and ExecSqlRetString read the first column of the first row, and what they give
 * when there is no row. It also checks that ExecSqlCmdNaoDerruba returns -1 on a failing statement
 * instead of throwing.
 */
using Xunit;

namespace RepliCliWS.Tests
{
    [Collection("Ambiente")]
    public class CSQLTests
    {
        private readonly CAmbiente Amb;

        public CSQLTests(CAmbiente Amb)
        {
            this.Amb = Amb;
        }

        [Fact]
        public void ContaLinhasLePrimeiraColunaENaoDerrubaNoErro()
        {
            CSQL Base = Amb.Base;
            // The table is emptied first because the fixture and its database are shared with the
            // other test classes.
            Base.ExecSqlCmd("delete from tComandoJupter");
            Amb.Executa(Base, "insert into tComandoJupter (idVeiculo, idOperacao) values (@p0, @p1)", 7, 41);
            Amb.Executa(Base, "insert into tComandoJupter (idVeiculo, idOperacao) values (@p0, @p1)", 8, 52);

            Assert.Equal(2, Base.ExecSqlCmd("update tComandoJupter set idOperacao = idOperacao + 1"));
            // Both rows are read after the update, so 41 and 52 come back as 42 and 53.
            Assert.Equal(42, Base.ExecSqlRetLong("select top 1 idOperacao from tComandoJupter order by idOperacao"));
            Assert.Equal("53", Base.ExecSqlRetString("select idOperacao from tComandoJupter order by idOperacao desc"));
            // With no row, and with max() over no rows giving null, the long reader returns -1.
            // With no row, the string reader returns an empty string.
            Assert.Equal(-1, Base.ExecSqlRetLong("select idOperacao from tComandoJupter where idOperacao < 0"));
            Assert.Equal(-1, Base.ExecSqlRetLong("select max(idOperacao) from tComandoJupter where idOperacao < 0"));
            Assert.Equal("", Base.ExecSqlRetString("select isnull(idOperacao, 0) from tComandoJupter where idOperacao < 0"));

            Assert.Equal(-1, Base.ExecSqlCmdNaoDerruba("insert into tTabelaQueNaoExiste values (1)"));
            Assert.Equal(2, Base.ExecSqlCmd("delete from tComandoJupter"));
        }
    }
}
