using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

// Os testes trocam a pasta de trabalho do processo: rodam um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace testes
{
    /// <summary>
    /// Cada teste roda numa pasta de trabalho só sua, onde ficam lotes/, o log e o configurador.ini.
    /// </summary>
    public abstract class PastaDeTrabalho : IDisposable
    {
        /// <summary>
        /// Captured at field initialization, before the constructor changes the current folder.
        /// </summary>
        private readonly string pastaAnterior = Environment.CurrentDirectory;

        protected PastaDeTrabalho()
        {
            // A new GUID per test, in format N (32 hex digits, no hyphens), so lotes/, nfse.log
            // and configurador.ini from one test are never seen by another.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nfse_" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public virtual void Dispose()
        {
            Environment.CurrentDirectory = pastaAnterior;
        }

        // Certificado de teste: openssl req -x509 e openssl pkcs12 -export -legacy, senha 1234.
        protected static X509Certificate2 Certificado()
        {
            // Read from the output folder, because the current folder is the temporary one.
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teste.pfx"), "1234");
        }

        protected static bool Verifica(XmlDocument doc, XmlElement assinatura)
        {
            SignedXml verificador = new SignedXml(doc);
            verificador.LoadXml(assinatura);
            // With true, only the signature is checked against the certificate's key, without
            // validating the certificate's chain.
            return verificador.CheckSignature(Certificado(), true);
        }
    }
}
