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
        /// Assina cada elemento tag pelo seu atributoId. Quando há tagPai, só os elementos tag cujo pai
        /// se chama tagPai, e a Signature vai no avô, depois do pai (o Rps dentro de
        /// InfDeclaracaoPrestacaoServico, com a Signature no Rps de fora). Senão, todos os elementos tag,
        /// com a Signature no pai de cada um.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagPai, ref XmlDocument doc)
        {
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag))
                elementos.Add(elemento);

            foreach (XmlElement elemento in elementos)
            {
                if (tagPai != null && elemento.ParentNode.Name != tagPai)
                    continue;

                string id = elemento.GetAttribute(atributoId);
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

                XmlNode destino = tagPai == null ? elemento.ParentNode : elemento.ParentNode.ParentNode;
                destino.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            }
        }
    }
}
