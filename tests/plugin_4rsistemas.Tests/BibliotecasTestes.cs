/*
 * Exercises the shared signing, schema validation and INI lookup helpers directly, with no plugin
 * or web service involved. Each test inherits a fresh temporary working directory from
 * PastaDeTrabalho, so the configurador.ini written in one test is never seen by another. The
 * signing tests inspect where the Signature element lands and which algorithms it names, then
 * check it with Verifica against the same test certificate.
 */
using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;
using Funcoes;
using nfsecomum;
using Xunit;

namespace testes
{
    public class BibliotecasTestes : PastaDeTrabalho
    {
        /// <summary>
        /// {0} fills Serie and {1} the Prestador block, so one template gives the valid query, the
        /// one with empty Serie and the one missing Prestador.
        /// </summary>
        private const string CONSULTA = "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><IdentificacaoRps><Numero>15</Numero><Serie>{0}</Serie><Tipo>1</Tipo></IdentificacaoRps>{1}</ConsultarNfseRpsEnvio>";
        private const string PRESTADOR = "<Prestador><CpfCnpj><Cnpj>12345678000195</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal></Prestador>";

        [Fact]
        public void AssinaXML_gera_assinatura_que_verifica_e_deixa_de_verificar_quando_o_xml_muda()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<CancelarNfseEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Pedido><InfPedidoCancelamento Id=\"c1\"><IdentificacaoNfse><Numero>7</Numero></IdentificacaoNfse></InfPedidoCancelamento></Pedido></CancelarNfseEnvio>");

            // With no parent tag, the Signature is placed beside the element carrying the Id, so
            // it ends up as a child of Pedido, as asserted below.
            AssinadorXml.AssinaXML(Certificado(), "InfPedidoCancelamento", "Id", null, ref doc);

            XmlElement assinatura = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            Assert.Equal("Pedido", assinatura.ParentNode.LocalName);
            Assert.Equal(SignedXml.XmlDsigRSASHA1Url, assinatura["SignedInfo"]["SignatureMethod"].GetAttribute("Algorithm"));
            Assert.Equal(SignedXml.XmlDsigSHA1Url, assinatura["SignedInfo"]["Reference"]["DigestMethod"].GetAttribute("Algorithm"));
            Assert.Equal("#c1", assinatura["SignedInfo"]["Reference"].GetAttribute("URI"));
            Assert.True(Verifica(doc, assinatura));

            // Numero sits inside the referenced InfPedidoCancelamento, so changing it after
            // signing breaks the digest and the same signature must now fail.
            doc.GetElementsByTagName("Numero")[0].InnerText = "8";
            Assert.False(Verifica(doc, assinatura));
        }

        [Fact]
        public void AssinaXML_com_tag_pai_assina_so_o_Rps_de_dentro_pelo_Id_com_a_assinatura_no_Rps_de_fora()
        {
            XmlDocument doc = new XmlDocument();
            // Two elements share the name Rps, and only the inner one inside
            // InfDeclaracaoPrestacaoServico has the Id.
            doc.LoadXml("<ListaRps xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Rps><InfDeclaracaoPrestacaoServico><Rps Id=\"r1\"><Status>1</Status></Rps></InfDeclaracaoPrestacaoServico></Rps></ListaRps>");

            AssinadorXml.AssinaXML(Certificado(), "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref doc);

            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            Assert.Equal(1, assinaturas.Count);
            // The Signature is the last child of the outer Rps, the first child of ListaRps, while
            // its reference still points to the inner Rps through #r1.
            Assert.Same(doc.DocumentElement.FirstChild.LastChild, assinaturas[0]);
            Assert.Equal("#r1", ((XmlElement)assinaturas[0])["SignedInfo"]["Reference"].GetAttribute("URI"));
            Assert.True(Verifica(doc, (XmlElement)assinaturas[0]));
        }

        [Fact]
        public void ValidaXML_aceita_consulta_valida_e_recusa_texto_vazio_ou_elemento_faltando()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(string.Format(CONSULTA, "A", PRESTADOR));
            // Passing means no exception is thrown.
            ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_4rsistemas.xsd", doc);

            doc.LoadXml(string.Format(CONSULTA, "", PRESTADOR));
            // ThrowsAny also accepts subclasses such as XmlSchemaValidationException, and the
            // message must name the offending element.
            Exception vazio = Assert.ThrowsAny<XmlSchemaException>(() => ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_4rsistemas.xsd", doc));
            Assert.Contains("Serie", vazio.Message);

            doc.LoadXml(string.Format(CONSULTA, "A", ""));
            Exception faltando = Assert.ThrowsAny<XmlSchemaException>(() => ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_4rsistemas.xsd", doc));
            Assert.Contains("Prestador", faltando.Message);
        }

        [Fact]
        public void BuscaComplementosConfigurador_le_a_chave_da_secao_do_cnpj_e_da_vazio_quando_falta()
        {
            // No configurador.ini exists yet in the fresh working directory, and the lookup yields
            // an empty string instead of failing.
            Assert.Equal("", FunGenericas.BuscaComplementosConfigurador("12345678000195", "adicionaWSDL"));

            // Spaces around key and value in the second section check trimming, and
            // formataRespostaCancelamento exists only under the other CNPJ section, so it must not
            // leak into this one.
            File.WriteAllText("configurador.ini", "[11111111000111]\nadicionaWSDL=nao\nformataRespostaCancelamento=sim\n[12345678000195]\n adicionaWSDL = sim \n");

            Assert.Equal("sim", FunGenericas.BuscaComplementosConfigurador("12345678000195", "adicionaWSDL"));
            Assert.Equal("", FunGenericas.BuscaComplementosConfigurador("12345678000195", "formataRespostaCancelamento"));
            Assert.Equal("", FunGenericas.BuscaComplementosConfigurador("99999999000199", "adicionaWSDL"));
        }
    }
}
