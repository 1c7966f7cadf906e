/*
 * Runs CTrataFilaComandos.LoopingMensagens on its own thread against the local web service and
 * checks the effects through files. Each *.cmd file in the NmDirComandos folder is sent and
 * deleted, while other files stay. A folder that is missing at start is logged and picked up once
 * it appears. A refused password leaves the file in place. With XML logging on, a sent command is
 * logged with its password masked. Each loop is stopped by setting Finaliza and joining the
 * thread.
 */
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

        /// <summary>
        /// Polls every 100 ms and fails the test once 30 seconds pass without the condition
        /// holding.
        /// </summary>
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
        public void EnviaEApagaArquivosCmdMesmoSePastaFaltouNoInicio()
        {
            Amb.Configura();
            string Dir = Amb.Arquivo("cmd");
            if (Directory.Exists(Dir))
            {
                Directory.Delete(Dir, true);
            }
            // Cleared so that the final comparison sees only the commands sent by this test.
            File.Delete(Amb.Arquivo("comandos.txt"));
            CTrataFilaComandos Comandos = new CTrataFilaComandos();
            Comandos.Log = Amb.Log;
            Thread Loop = new Thread(Comandos.LoopingMensagens);
            Loop.Start();

            // Gives the loop time to find the folder missing and log that before the folder is
            // created.
            Thread.Sleep(1500);
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "a.cmd"), "CMD 1;veic=10");
            File.WriteAllText(Path.Combine(Dir, "nota.txt"), "fica");
            // Waiting for a.cmd to vanish before writing b.cmd fixes the order of the two sends
            // for the comparison below.
            Espera(() => !File.Exists(Path.Combine(Dir, "a.cmd")));
            File.WriteAllText(Path.Combine(Dir, "b.cmd"), "CMD 2;veic=11");
            Espera(() => !File.Exists(Path.Combine(Dir, "b.cmd")));
            Comandos.Finaliza = true;
            Loop.Join();

            Assert.Equal("CMD 1;veic=10\nCMD 2;veic=11\n", File.ReadAllText(Amb.Arquivo("comandos.txt")));
            // Only files ending in .cmd are taken, so nota.txt is neither sent nor deleted.
            Assert.True(File.Exists(Path.Combine(Dir, "nota.txt")));
            Assert.Contains("Erro verificando diretorio de arquivos (" + Dir + ")", File.ReadAllText("RepliCliWS.log"));

            // With a wrong password the service refuses the send. The loop logs the error, and
            // c.cmd must still exist afterwards.
            Amb.Configura("Senha", "errada");
            File.WriteAllText(Path.Combine(Dir, "c.cmd"), "CMD 3;veic=12");
            Comandos = new CTrataFilaComandos();
            Comandos.Log = Amb.Log;
            Loop = new Thread(Comandos.LoopingMensagens);
            Loop.Start();
            Espera(() => File.ReadAllText("RepliCliWS.log").Contains("EnviaComando Erro"));
            Comandos.Finaliza = true;
            Loop.Join();
            Assert.True(File.Exists(Path.Combine(Dir, "c.cmd")));
            File.Delete(Path.Combine(Dir, "c.cmd"));
        }
    
        [Fact]
        public void GravaLogPorNivelERegistraXmlComSenhaMascaradaNosComandos()
        {
            CLog Nivel2 = new CLog(2);
            // Both calls write to the RepliCliWS.log read at the end; only the level 2 line passes
            // the level check.
            Nivel2.GravaLogNivel1(2, "log nivel 2");
            Nivel2.GravaLogNivel1(3, "log nivel 3");

            // With both XML switches on, one positions pass logs its ObtemEventos request and
            // writes the service answer to RepliCliWSXML.log.
            Amb.Configura("LogaXML", "1", "GravaLogXML", "1");
            File.WriteAllLines(Amb.Arquivo("eventos.txt"), new[] { "999001\t530\tP\t145000\t>log evento<" });
            Amb.Passo();

            Directory.CreateDirectory(Amb.Arquivo("cmd"));
            File.WriteAllText(Path.Combine(Amb.Arquivo("cmd"), "log.cmd"), "CMD log");
            CTrataFilaComandos Comandos = new CTrataFilaComandos();
            Comandos.Log = Amb.Log;
            Thread Loop = new Thread(Comandos.LoopingMensagens);
            Loop.Start();
            Espera(() => !File.Exists(Path.Combine(Amb.Arquivo("cmd"), "log.cmd")));
            Comandos.Finaliza = true;
            Loop.Join();

            string Log = File.ReadAllText("RepliCliWS.log");
            Assert.Contains("log nivel 2", Log);
            Assert.DoesNotContain("log nivel 3", Log);
            Assert.Contains("<Senha>segredo</Senha><UltimoSequencial>", Log);
            // The events request is logged with the configured password, while the command request
            // shows four asterisks in its place.
            Assert.Contains("<Senha>****</Senha><Dados>CMD log</Dados>", Log);
            Assert.DoesNotContain("<Senha>segredo</Senha><Dados>", Log);
            // The answer is logged still escaped: the post's trailing < shows as &lt;, followed by
            // an escaped quebral element just before the result end tag.
            Assert.Contains("log evento&lt;&lt;quebral&gt;</ObtemEventosResult>", File.ReadAllText("RepliCliWSXML.log"));
        }
    }
}
