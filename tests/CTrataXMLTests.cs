/*
 * Checks CTrataXML on a temporary file. Reading a number and a string works. A missing node, an
 * empty node read as a number and non-numeric text all throw. GravaPropriedade saves to disk, so a
 * fresh instance reads the new value.
 */
using System;
using System.IO;
using Xunit;

namespace RepliCliWS.Tests
{
    public class CTrataXMLTests
    {
        [Fact]
        public void LeGravaELancaQuandoFaltaOuNaoENumero()
        {
            string Arq = Path.GetTempFileName();
            File.WriteAllText(Arq, "<R><C><Delay>7</Delay><Vazio></Vazio><Nome>abc</Nome></C></R>");
            CTrataXML Xml = new CTrataXML(Arq);
            Assert.Equal(7, Xml.LePropriedadeTipoInt("/R/C/Delay"));
            Assert.Equal("abc", Xml.LePropriedadeTipoString("/R/C/Nome"));
            Assert.ThrowsAny<Exception>(() => Xml.LePropriedadeTipoString("/R/C/Falta"));
            Assert.ThrowsAny<Exception>(() => Xml.LePropriedadeTipoInt("/R/C/Vazio"));
            Assert.ThrowsAny<Exception>(() => Xml.LePropriedadeTipoInt("/R/C/Nome"));

            Xml.GravaPropriedade("/R/C/Delay", 30);
            Assert.Equal(30, new CTrataXML(Arq).LePropriedadeTipoInt("/R/C/Delay"));
            File.Delete(Arq);
        }
    }
}
