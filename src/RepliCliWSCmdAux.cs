namespace RepliCliWS
{
    /// <summary>
    /// SOAP client of the command path; it shares the request code of RepliCliWSAux.
    /// </summary>
    class RepliCliWSCmdAux : RepliCliWSAux
    {
        public string EnviaComandos(string Usuario, string Senha, string Dados)
        {
            return Chama("EnviaComandos", "Usuario", Usuario, "Senha", Senha, "Dados", Dados);
        }
    }
}
