// Exemplo que faz a parte do gerenciador: carrega o plugin_4rsistemas, lê o envio de um arquivo
// e chama a operação pela interface IPluginSolucao, como o gerenciador faz.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;

namespace host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Only 2, 3 or 5 arguments are accepted: operation and request file, then an optional
            // URL, then a certificate path and password. The certificate can only be given after a
            // URL, and 4 arguments are rejected because path and password come as a pair. Exit
            // code 2 marks a usage error.
            if (args.Length != 2 && args.Length != 3 && args.Length != 5)
            {
                Console.Error.WriteLine("uso: mono host.exe <operação> <envio.xml> [url] [certificado.pfx senha]");
                Console.Error.WriteLine("operações: EnviarLoteRps, EnviarLoteRpsSincrono, ConsultarLoteRps, ConsultarNfseRps, ConsultarNfse, CancelarNfse");
                return 2;
            }

            try
            {
                // The plugin is driven only through IPluginSolucao, so the calls below match what
                // the interface offers.
                IPluginSolucao plugin = new plugin_4rsistemas();

                string versao = "";
                // Versao and RetornaURLs fill their ref strings. The production and homologation
                // URLs printed here are also the defaults used by the url selector below.
                plugin.Versao(ref versao);
                string producao = "", homologacao = "";
                plugin.RetornaURLs(ref producao, ref homologacao);
                Console.WriteLine("Versão do plugin: " + versao);
                Console.WriteLine("URL de produção: " + producao);
                Console.WriteLine("URL de homologação: " + homologacao);

                // Without the five-argument form, certificado stays null and is passed as null to
                // whichever operation runs.
                X509Certificate2 certificado = args.Length == 5 ? new X509Certificate2(args[3], args[4]) : null;
                // An explicit third argument always wins. Otherwise the request's Ambiente picks
                // the URL: "p" gives production and any other value gives homologation. For
                // example, "ConsultarNfse x.xml" with Ambiente "h" goes to the homologation URL.
                Func<string, string> url = ambiente => args.Length >= 3 ? args[2] : (ambiente == "p" ? producao : homologacao);

                string resposta = "";
                // Each case reads the file into the request type of that operation and calls the
                // matching plugin method, which writes its answer into resposta.
                switch (args[0])
                {
                    case "EnviarLoteRps":
                        BeltaroEnviarLoteRpsEnvio lote = Le<BeltaroEnviarLoteRpsEnvio>(args[1]);
                        plugin.BeltaroEnviarLoteRps(lote, url(lote.Ambiente), certificado, ref resposta);
                        break;
                    case "EnviarLoteRpsSincrono":
                        BeltaroEnviarLoteRpsEnvio loteSincrono = Le<BeltaroEnviarLoteRpsEnvio>(args[1]);
                        plugin.BeltaroEnviarLoteRpsSincrono(loteSincrono, url(loteSincrono.Ambiente), certificado, 1, 0, ref resposta);
                        break;
                    case "ConsultarLoteRps":
                        BeltaroConsultarLoteRpsEnvio consultaLote = Le<BeltaroConsultarLoteRpsEnvio>(args[1]);
                        plugin.BeltaroConsultarLoteRps(consultaLote, url(consultaLote.Ambiente), certificado, ref resposta);
                        break;
                    case "ConsultarNfseRps":
                        BeltaroConsultarNfseRpsEnvio consultaRps = Le<BeltaroConsultarNfseRpsEnvio>(args[1]);
                        plugin.BeltaroConsultarNfseRps(consultaRps, url(consultaRps.Ambiente), certificado, ref resposta);
                        break;
                    case "ConsultarNfse":
                        BeltaroConsultarNfseEnvio consultaNfse = Le<BeltaroConsultarNfseEnvio>(args[1]);
                        plugin.BeltaroConsultarNfse(consultaNfse, url(consultaNfse.Ambiente), certificado, ref resposta);
                        break;
                    case "CancelarNfse":
                        BeltaroCancelarNfseEnvio cancelamento = Le<BeltaroCancelarNfseEnvio>(args[1]);
                        plugin.BeltaroCancelarNfse(cancelamento, url(cancelamento.Ambiente), certificado, ref resposta);
                        break;
                    default:
                        Console.Error.WriteLine("Operação desconhecida: " + args[0]);
                        return 2;
                }

                // Reached only when the operation finished without throwing.
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception e)
            {
                // Any failure ends here with exit code 1 and the full exception text on stderr.
                // This covers a missing file, failed deserialization, a bad certificate or
                // password, or an error from the plugin.
                Console.Error.WriteLine(e);
                return 1;
            }
        }

        /// <summary>
        /// Deserializes the whole file as T. If the root element does not match what T's XML
        /// attributes expect, Deserialize throws, and Main turns that into exit code 1. The reader
        /// is disposed even when deserialization fails.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
