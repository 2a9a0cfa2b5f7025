/*
 * Declares the calls a plugin answers: its version, its production and homologation URLs, and one
 * call per ABRASF operation. Each operation call takes an nfsetipos envelope, the service URL and
 * a certificate. Every result comes back through a ref string instead of a return value.
 */
using nfsetipos;
using System.Security.Cryptography.X509Certificates;

namespace nfsecomum
{
    /// <summary>
    /// Metodos que constituem a interface entre o gerenciador e o plugin.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);

        void RetornaURLs(ref string producao, ref string homologacao);

        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);

        /// <summary>
        /// Takes the same arguments as BeltaroEnviarLoteRps plus two int values.
        /// </summary>
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);

        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);

        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);

        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);

        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }
}
