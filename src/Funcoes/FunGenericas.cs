/*
 * Reads per-CNPJ settings from an INI-style file in the working directory. It returns an empty
 * string when the file, the section or the key is absent.
 */
using System;
using System.IO;

namespace Funcoes
{
    public static class FunGenericas
    {
        private const string CONFIGURADOR = "configurador.ini";

        /// <summary>
        /// Lê chave=valor na seção [cnpj] do configurador.ini da pasta de trabalho; "" quando não há.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            if (!File.Exists(CONFIGURADOR))
                return "";

            string secao = null;
            // Lines are scanned in order and the first match wins. The section name must equal
            // cnpj exactly, while the key is compared ignoring case. For example, under [123], the
            // line "Url = x" with chave "url" yields "x". Lines with no '=', or with '=' first,
            // never match.
            foreach (string linha in File.ReadAllLines(CONFIGURADOR))
            {
                string texto = linha.Trim();
                if (texto.StartsWith("[") && texto.EndsWith("]"))
                {
                    secao = texto.Substring(1, texto.Length - 2).Trim();
                    continue;
                }

                int igual = texto.IndexOf('=');
                if (secao == cnpj && igual > 0 && texto.Substring(0, igual).Trim().Equals(chave, StringComparison.OrdinalIgnoreCase))
                    return texto.Substring(igual + 1).Trim();
            }

            return "";
        }
    }
}
