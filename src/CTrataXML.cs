using System;
using System.Xml;

namespace RepliCliWS
{
    /// <summary>
    /// Reads and writes the settings file by XPath. A missing node or a value that is not a number
    /// throws; the callers catch it and fall back.
    /// </summary>
    class CTrataXML
    {
        private string Arquivo;
        private XmlDocument Doc = new XmlDocument();

        public CTrataXML(string Arquivo)
        {
            this.Arquivo = Arquivo;
            Doc.Load(Arquivo);
        }

        private XmlNode LeNo(string XPath)
        {
            XmlNode No = Doc.SelectSingleNode(XPath);
            if (No == null)
            {
                throw new Exception("Propriedade nao encontrada: " + XPath);
            }
            return No;
        }

        public string LePropriedadeTipoString(string XPath)
        {
            return LeNo(XPath).InnerText;
        }

        public int LePropriedadeTipoInt(string XPath)
        {
            return int.Parse(LeNo(XPath).InnerText);
        }

        public void GravaPropriedade(string XPath, int Valor)
        {
            LeNo(XPath).InnerText = Valor.ToString();
            Doc.Save(Arquivo);
        }
    }
}
