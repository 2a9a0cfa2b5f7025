using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    /// <summary>
    /// Assinatura XMLDSig envelopada, como o padrão ABRASF 2 assina: RSA-SHA1 com resumos SHA1.
    /// </summary>
    public static class AssinadorXml
    {
        /// <summary>
        /// Assina cada elemento tag: o filho tagFilha, ou o próprio elemento quando tagFilha é nulo.
        /// A Signature vai dentro do elemento tag quando há tagFilha, senão dentro do pai do elemento tag.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagFilha, ref XmlDocument doc)
        {
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag))
                elementos.Add(elemento);

            foreach (XmlElement elemento in elementos)
            {
                XmlElement assinado = tagFilha == null ? elemento : elemento[tagFilha];
                if (assinado == null)
                    continue;

                string id = assinado.GetAttribute(atributoId);
                Reference referencia = new Reference(id == "" ? "" : "#" + id);
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());

                SignedXml signedXml = new SignedXml(doc);
                signedXml.SigningKey = certificado.PrivateKey;
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                signedXml.AddReference(referencia);
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.ComputeSignature();

                XmlNode destino = tagFilha == null ? elemento.ParentNode : elemento;
                destino.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            }
        }
    }
}
