/*
 * Builds SOAP 1.1 envelopes by joining strings, posts them over HTTP to the configured URL and
 * pulls one result element out of the answer. The public calls pass only a method name and
 * name/value pairs to Chama. Chama keeps the request in XmlIn and the raw answer in XmlOut so
 * callers can log them. Calls on one instance share those two fields, so each call overwrites what
 * the previous call left there.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace RepliCliWS
{
    /// <summary>
    /// SOAP 1.1 client of the replication web service at UrlWS of RepliCliWS.xml. XmlIn holds the
    /// last request and XmlOut the last answer. An HTTP error or a SOAP fault throws.
    /// </summary>
    class RepliCliWSAux
    {
        private const string Ns = "http://tempuri.org/";
        private const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        public string XmlIn;
        public string XmlOut;
        private string Url;

        public RepliCliWSAux()
        {
            // The URL is read once per instance, so a missing UrlWS node throws from the
            // constructor.
            Url = new CTrataXML(@".\RepliCliWS.xml").LePropriedadeTipoString("/RepliCliWS/Config/UrlWS");
        }

        public string ObtemEventos(string Usuario, string Senha, long UltimoSequencial)
        {
            // The sequence is sent as its decimal text; for example, 104 becomes
            // <UltimoSequencial>104</UltimoSequencial>.
            return Chama("ObtemEventos", "Usuario", Usuario, "Senha", Senha, "UltimoSequencial", UltimoSequencial.ToString());
        }

        public string ObtemAckComandos(string Usuario, string Senha, long UltimoSequencial)
        {
            return Chama("ObtemAckComandos", "Usuario", Usuario, "Senha", Senha, "UltimoSequencial", UltimoSequencial.ToString());
        }

        public string ObtemConfiguracoes(string Usuario, string Senha)
        {
            return Chama("ObtemConfiguracoes", "Usuario", Usuario, "Senha", Senha);
        }

        /// <summary>
        /// Posts Metodo with one element per argument; Args alternates names and values. Returns
        /// the text of the MetodoResult element.
        /// </summary>
        protected string Chama(string Metodo, params string[] Args)
        {
            StringBuilder Corpo = new StringBuilder();
            // Args is read two items at a time and must hold an even count. With an odd count the
            // last name has no value, and Args[x + 1] throws.
            for (int x = 0; x < Args.Length; x += 2)
            {
                // Only values are escaped, so a value a<b is sent as a&lt;b. Names go in raw and
                // must be valid element names.
                Corpo.Append("<" + Args[x] + ">" + SecurityElement.Escape(Args[x + 1]) + "</" + Args[x] + ">");
            }
            // The method element declares the service namespace as its default, so the argument
            // elements inherit it without a prefix.
            XmlIn = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + NsSoap + "\"><soap:Body><" + Metodo + " xmlns=\"" + Ns + "\">" + Corpo + "</" + Metodo + "></soap:Body></soap:Envelope>";
            // XmlOut is cleared before the post so that a failed call leaves no answer from the
            // call before it.
            XmlOut = null;

            HttpWebRequest Req = (HttpWebRequest)WebRequest.Create(Url);
            Req.Method = "POST";
            Req.ContentType = "text/xml; charset=utf-8";
            // SOAP 1.1 sends the action in quotes; for ObtemEventos the header is the namespace
            // followed by ObtemEventos, inside quotes.
            Req.Headers.Add("SOAPAction", "\"" + Ns + Metodo + "\"");
            byte[] Dados = Encoding.UTF8.GetBytes(XmlIn);
            using (Stream Saida = Req.GetRequestStream())
            {
                Saida.Write(Dados, 0, Dados.Length);
            }

            WebResponse Resp;
            try
            {
                // Any status other than 500, and any network failure, leaves here as a
                // WebException.
                Resp = Req.GetResponse();
            }
            catch (WebException e) when (e.Response != null && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.InternalServerError)
            {
                // A SOAP 1.1 fault comes with status 500; its faultstring is thrown below.
                Resp = e.Response;
            }
            using (StreamReader Leitor = new StreamReader(Resp.GetResponseStream()))
            {
                XmlOut = Leitor.ReadToEnd();
            }

            XmlDocument Doc = new XmlDocument();
            // An answer that is not XML, such as an HTML error page, throws from LoadXml.
            Doc.LoadXml(XmlOut);
            XmlNamespaceManager Nsm = new XmlNamespaceManager(Doc.NameTable);
            Nsm.AddNamespace("soap", NsSoap);
            Nsm.AddNamespace("ws", Ns);
            // The fault is checked before the result, so a fault answer never returns a value.
            XmlNode Falha = Doc.SelectSingleNode("//soap:Fault/faultstring", Nsm);
            if (Falha != null)
            {
                throw new Exception(Falha.InnerText);
            }
            // The result sits in the service namespace as MetodoResult, for example
            // ObtemEventosResult. InnerText returns its text with the XML escapes undone.
            XmlNode Resultado = Doc.SelectSingleNode("//ws:" + Metodo + "Result", Nsm);
            if (Resultado == null)
            {
                throw new Exception("Resposta sem " + Metodo + "Result");
            }
            return Resultado.InnerText;
        }
    }
}
