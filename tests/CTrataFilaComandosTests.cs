using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace RepliCliWS.Tests
{
    [Collection("Ambiente")]
    public class CTrataFilaComandosTests
    {
        private readonly CAmbiente Amb;

        public CTrataFilaComandosTests(CAmbiente Amb)
        {
            this.Amb = Amb;
        }

        private static void Espera(Func<bool> Condicao)
        {
            Stopwatch Relogio = Stopwatch.StartNew();
            while (!Condicao())
            {
                Assert.True(Relogio.Elapsed.TotalSeconds < 30, "tempo esgotado");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void J5_EnviaEApagaArquivosCmdMesmoSePastaFaltouNoInicio()
        {
            Amb.Configura();
            string Dir = Amb.Arquivo("cmd");
            File.Delete(Amb.Arquivo("comandos.txt"));
            CTrataFilaComandos Comandos = new CTrataFilaComandos();
            Comandos.Log = Amb.Log;
            Thread Loop = new Thread(Comandos.LoopingMensagens);
            Loop.Start();

            Thread.Sleep(1500);
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "a.cmd"), "CMD 1;veic=10");
            File.WriteAllText(Path.Combine(Dir, "nota.txt"), "fica");
            Espera(() => !File.Exists(Path.Combine(Dir, "a.cmd")));
            File.WriteAllText(Path.Combine(Dir, "b.cmd"), "CMD 2;veic=11");
            Espera(() => !File.Exists(Path.Combine(Dir, "b.cmd")));
            Comandos.Finaliza = true;
            Loop.Join();

            Assert.Equal("CMD 1;veic=10\nCMD 2;veic=11\n", File.ReadAllText(Amb.Arquivo("comandos.txt")));
            Assert.True(File.Exists(Path.Combine(Dir, "nota.txt")));
            Assert.Contains("Erro verificando diretorio de arquivos (" + Dir + ")", File.ReadAllText("RepliCliWS.log"));
        }
    }
}
