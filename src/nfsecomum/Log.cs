using System;
using System.IO;

namespace nfsecomum
{
    /// <summary>
    /// Registro das operações, no arquivo nfse.log da pasta de trabalho.
    /// </summary>
    public static class Log
    {
        private const string ARQUIVO = "nfse.log";

        public static void WriteLine(string linha)
        {
            File.AppendAllText(ARQUIVO, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }
}
