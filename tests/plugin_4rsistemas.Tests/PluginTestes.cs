/*
 * Calls the plugin through IPluginSolucao against an in-process ServicoNfse, which the constructor
 * starts on a free loopback URL and Dispose stops before the base class restores the working
 * directory. Requests are deserialized from XML samples beside the test binaries, sometimes
 * adjusted, and the string returned through ref is loaded as XML and queried by tag name. For
 * replies the substitute doesn't give, RespondeUmaVez raises a one-shot listener that wraps the
 * given text in a SOAP envelope. Every test starts with an empty working directory and a new
 * service, so tests that query or cancel first send lote1 themselves.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;
using webservice_4rsistemas;
using Xunit;

namespace testes
{
    /// <summary>
    /// O plugin chamado pela IPluginSolucao, como o gerenciador faz, contra o substituto do web service
    /// iniciado neste processo, numa porta livre de 127.0.0.1.
    /// </summary>
    public class PluginTestes : PastaDeTrabalho
    {
        /// <summary>
        /// Names the files written under lotes and the configurador.ini section that applies to
        /// these samples.
        /// </summary>
        private const string CNPJ = "12345678000195";

        /// <summary>
        /// Typed as the interface so the calls go through the same members the manager uses.
        /// </summary>
        private readonly IPluginSolucao plugin = new plugin_4rsistemas();
        private readonly ServicoNfse servico = new ServicoNfse();
        private readonly string url;

        public PluginTestes()
        {
            url = UrlLivre();
            // Each test gets its own service on its own port, so emitted NFSe numbers restart at 1
            // per test.
            servico.Inicia(url);
        }

        private static string UrlLivre()
        {
            // Binding port 0 makes the OS pick an unused port; the listener is stopped right away
            // so HttpListener can claim it, and the trailing slash is required for an HttpListener
            // prefix.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            string endereco = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/abrasf/";
            livre.Stop();
            return endereco;
        }

        // No lugar do web service, responde uma vez ao serviço de produção dado (o envio de lote, se nenhum)
        // com o texto dado, para as respostas que o substituto não dá.
        private static string RespondeUmaVez(string retorno, string servico = "RecepcionarLoteRpsSincrono")
        {
            string endereco = UrlLivre();
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(endereco);
            ouvinte.Start();
            // Serves exactly one request with GetContext and then closes the listener, so each URL
            // returned answers a single call.
            Task.Run(() =>
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                // SecurityElement.Escape turns the reply into text content of Resposta rather than
                // child elements; the response element is named after the service given, inside
                // the Abrasf2 namespace.
                byte[] bytes = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                    "<" + servico + ".ExecuteResponse xmlns=\"Abrasf2\"><Resposta>" + SecurityElement.Escape(retorno) + "</Resposta>" +
                    "</" + servico + ".ExecuteResponse></soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.KeepAlive = false;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
                ouvinte.Close();
            });
            return endereco;
        }

        public override void Dispose()
        {
            // Stops the service before base.Dispose moves the working directory back.
            servico.Para();
            base.Dispose();
        }

        private static T Exemplo<T>(string nome)
        {
            // Reads from the binaries' folder, since the working directory now points at the
            // temporary folder.
            using (StreamReader leitor = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplos", nome + ".xml")))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        private static XmlDocument Xml(string resposta)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);
            return doc;
        }

        private static string Primeiro(XmlDocument doc, string tag)
        {
            // XmlNodeList returns null for a missing index, so an absent tag gives null here and
            // tests use Assert.Null to check absence.
            return doc.GetElementsByTagName(tag)[0]?.InnerText;
        }

        private string EnviaLote(string nome, string ambiente = "p", X509Certificate2 certificado = null)
        {
            BeltaroEnviarLoteRpsEnvio envio = Exemplo<BeltaroEnviarLoteRpsEnvio>(nome);
            // "p" is the default; the homologation test passes "h".
            envio.Ambiente = ambiente;
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            return resposta;
        }

        private string ConsultaLote(string ambiente)
        {
            BeltaroConsultarLoteRpsEnvio envio = Exemplo<BeltaroConsultarLoteRpsEnvio>("consultarlote");
            envio.Ambiente = ambiente;
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
            return resposta;
        }

        private string Cancela(string numero)
        {
            BeltaroCancelarNfseEnvio envio = Exemplo<BeltaroCancelarNfseEnvio>("cancelarnfse");
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            string resposta = "";
            plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
            return resposta;
        }

        [Fact]
        public void Versao_e_RetornaURLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);

            Assert.Equal("5", versao);
            Assert.Equal("http://municipio.sistemas4r.com.br/abrasf/", producao);
            Assert.Equal("http://municipio.sistemas4r.com.br/abrasf/", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_responde_NumeroLote_e_Protocolo_e_grava_os_lotes()
        {
            XmlDocument resposta = Xml(EnviaLote("lote1"));

            Assert.Equal("1", Primeiro(resposta, "NumeroLote"));
            Assert.Equal("1.A", Primeiro(resposta, "Protocolo"));
            // Protocolo 1.A from lote1 matches the suffix of the first file name, and the test
            // pins the exact lines written to both files.
            Assert.Equal(new[] { "1", "A", "1", "1" }, File.ReadAllLines(Path.Combine("lotes", CNPJ + ".1.A")));
            Assert.Equal(new[] { "1", "A", "1", "1" }, File.ReadAllLines(Path.Combine("lotes", CNPJ + ".1")));
            Assert.True(File.Exists(Path.Combine("lotes", CNPJ)));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_responde_a_NFSe_emitida()
        {
            BeltaroEnviarLoteRpsEnvio envio = Exemplo<BeltaroEnviarLoteRpsEnvio>("lote2");
            // The Competencia asserted below is one day after the DataEmissao set here.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao = new DateTime(2026, 12, 9);
            string resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(envio, url, null, 1, 0, ref resposta);

            XmlDocument doc = Xml(resposta);
            Assert.Equal("4", Primeiro(doc, "Situacao"));
            // NFSe number 1 is the first emitted by this service, while the RPS number echoed is
            // 2, taken from lote2.
            Assert.Equal("1", Primeiro(doc, "Numero"));
            // Exactly nine uppercase hexadecimal characters.
            Assert.Matches("^[0-9A-F]{9}$", Primeiro(doc, "CodigoVerificacao"));
            Assert.Equal("2", doc.GetElementsByTagName("IdentificacaoRps")[0]["Numero"].InnerText);
            Assert.Equal("2026-12-09", doc.GetElementsByTagName("Rps")[0]["DataEmissao"].InnerText);
            Assert.Equal("2026-12-10", Primeiro(doc, "Competencia"));
        }

        [Fact]
        public void ConsultarLoteRps_pelo_protocolo_traz_situacao_4_e_a_NFSe()
        {
            EnviaLote("lote1");

            XmlDocument resposta = Xml(ConsultaLote("p"));

            Assert.Equal("4", Primeiro(resposta, "Situacao"));
            Assert.Equal("1", Primeiro(resposta, "Numero"));
            Assert.NotEmpty(Primeiro(resposta, "CodigoVerificacao"));

            // resposta que não é XML: o erro chega ao gerenciador, em vez de uma resposta lida do documento vazio
            string semXml = "";
            // The one-shot reply uses the ConsultarNfsePorRps response element for the lote query
            // here as well as for the NFSe query further down.
            Assert.Throws<XmlException>(() => plugin.BeltaroConsultarLoteRps(Exemplo<BeltaroConsultarLoteRpsEnvio>("consultarlote"),
                RespondeUmaVez("Erro interno do servidor", "ConsultarNfsePorRps"), null, ref semXml));
        }

        [Fact]
        public void ConsultarNfseRps_traz_a_NFSe_do_RPS_ou_a_recusa_do_RPS_desconhecido()
        {
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(Exemplo<BeltaroConsultarNfseRpsEnvio>("consultarnfserps"), url, null, ref resposta);
            // Before anything is sent, the RPS in the sample is unknown and comes back as code
            // E92.
            Assert.Equal("E92", Primeiro(Xml(resposta), "Codigo"));

            EnviaLote("lote1");
            EnviaLote("lote2");

            // The queried RPS belongs to lote2, sent second, so its NFSe is number 2, and the
            // taker's Cpf and the service values come from lote2.
            plugin.BeltaroConsultarNfseRps(Exemplo<BeltaroConsultarNfseRpsEnvio>("consultarnfserps"), url, null, ref resposta);

            XmlDocument doc = Xml(resposta);
            Assert.Equal("2", Primeiro(doc, "Numero"));
            Assert.Equal("2", doc.GetElementsByTagName("IdentificacaoRps")[0]["Numero"].InnerText);
            Assert.Equal("12345678909", Primeiro(doc, "Cpf"));
            Assert.Equal("12.25", doc.GetElementsByTagName("Servico")[0]["Valores"]["ValorIss"].InnerText);
            Assert.Equal("1", Primeiro(doc, "ResponsavelRetencao"));
        }

        [Fact]
        public void ConsultarNfse_pelo_numero_traz_a_NFSe()
        {
            EnviaLote("lote1");

            string resposta = "";
            plugin.BeltaroConsultarNfse(Exemplo<BeltaroConsultarNfseEnvio>("consultarnfse"), url, null, ref resposta);

            XmlDocument doc = Xml(resposta);
            // The answer uses the range response root even though the query is by number.
            Assert.Equal("ConsultarNfseFaixaResposta", doc.DocumentElement.LocalName);
            Assert.Equal("1", Primeiro(doc, "Numero"));
            Assert.Equal("A", Primeiro(doc, "Serie"));

            // resposta que não é XML: o erro chega ao gerenciador, em vez de uma resposta lida do documento vazio
            string semXml = "";
            Assert.Throws<XmlException>(() => plugin.BeltaroConsultarNfse(Exemplo<BeltaroConsultarNfseEnvio>("consultarnfse"),
                RespondeUmaVez("Erro interno do servidor", "ConsultarNfsePorRps"), null, ref semXml));
        }

        [Fact]
        public void CancelarNfse_responde_RetCancelamento()
        {
            EnviaLote("lote1");

            XmlDocument resposta = Xml(Cancela("1"));

            Assert.Equal(1, resposta.GetElementsByTagName("RetCancelamento").Count);
            Assert.Equal("1", Primeiro(resposta, "Numero"));
            // The Id comes from the cancelarnfse sample and is echoed back inside RetCancelamento.
            Assert.Equal("cancelamento2", ((XmlElement)resposta.GetElementsByTagName("InfPedidoCancelamento")[0]).GetAttribute("Id"));
            Assert.NotEmpty(Primeiro(resposta, "DataHora"));
        }

        [Fact]
        public void RPS_enviado_duas_vezes_volta_em_ListaMensagemRetorno_mesmo_sem_a_pasta_lotes()
        {
            EnviaLote("lote1");
            // Deleting lotes still yields E10 on the resend, so duplicate detection doesn't depend
            // on those files.
            Directory.Delete("lotes", true);

            XmlDocument resposta = Xml(EnviaLote("lote1"));

            Assert.Equal(1, resposta.GetElementsByTagName("ListaMensagemRetorno").Count);
            Assert.Equal("E10", Primeiro(resposta, "Codigo"));
            Assert.Null(Primeiro(resposta, "Protocolo"));
        }

        [Fact]
        public void Recusa_sem_Protocolo_nem_Correcao_e_resposta_que_nao_e_XML_voltam_em_ListaMensagemRetorno_nos_dois_envios()
        {
            string recusa = "<EnviarLoteRpsSincronoResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                "<Codigo>E4</Codigo><Mensagem>Lote recusado.</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsSincronoResposta>";
            // Runs a rejection with no Protocolo and a non-XML body through both send methods;
            // unlike the queries, which throw XmlException, both sends wrap the problem in exactly
            // one ListaMensagemRetorno, with code E4 only for the rejection.
            foreach (string retorno in new[] { recusa, "Erro interno do servidor" })
            {
                string resposta = "";
                plugin.BeltaroEnviarLoteRps(Exemplo<BeltaroEnviarLoteRpsEnvio>("lote1"), RespondeUmaVez(retorno), null, ref resposta);
                string respostaSincrono = "";
                plugin.BeltaroEnviarLoteRpsSincrono(Exemplo<BeltaroEnviarLoteRpsEnvio>("lote1"), RespondeUmaVez(retorno), null, 1, 0, ref respostaSincrono);

                foreach (XmlDocument doc in new[] { Xml(resposta), Xml(respostaSincrono) })
                {
                    Assert.Equal(1, doc.GetElementsByTagName("ListaMensagemRetorno").Count);
                    Assert.Equal(retorno == recusa ? "E4" : null, Primeiro(doc, "Codigo"));
                }
            }
        }

        [Fact]
        public void Tomador_sem_endereco_e_lote_sem_tomador_sao_enviados_e_consultados()
        {
            BeltaroEnviarLoteRpsEnvio semEndereco = Exemplo<BeltaroEnviarLoteRpsEnvio>("lote2");
            semEndereco.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco = null;
            BeltaroEnviarLoteRpsEnvio semTomador = Exemplo<BeltaroEnviarLoteRpsEnvio>("lote1");
            semTomador.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador = null;
            string resposta = "";

            plugin.BeltaroEnviarLoteRps(semEndereco, url, null, ref resposta);
            // lote2 sent first still gets 2.A and lote1 sent afterwards gets 1.A, so the protocol
            // follows the lote sent, not the order of sending.
            Assert.Equal("2.A", Primeiro(Xml(resposta), "Protocolo"));
            plugin.BeltaroEnviarLoteRps(semTomador, url, null, ref resposta);
            Assert.Equal("1.A", Primeiro(Xml(resposta), "Protocolo"));

            BeltaroConsultarNfseRpsEnvio consulta = Exemplo<BeltaroConsultarNfseRpsEnvio>("consultarnfserps");
            consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "1";
            // RPS 1 belongs to the lote without a taker, emitted second, hence NFSe number 2 and
            // no IdentificacaoTomador.
            plugin.BeltaroConsultarNfseRps(consulta, url, null, ref resposta);
            XmlDocument doc = Xml(resposta);
            Assert.Equal("2", Primeiro(doc, "Numero"));
            Assert.Null(Primeiro(doc, "IdentificacaoTomador"));
        }

        [Fact]
        public void Homologacao_fica_separada_de_producao_e_protocolo_de_RPS_desconhecido_da_situacao_3()
        {
            EnviaLote("lote1", "h");

            // The lote went to homologation, so the production query for the same protocol finds
            // no RPS and answers situation 3 with a message.
            XmlDocument producao = Xml(ConsultaLote("p"));
            Assert.Equal("3", Primeiro(producao, "Situacao"));
            Assert.Equal(1, producao.GetElementsByTagName("ListaMensagemRetorno").Count);
            Assert.NotEmpty(Primeiro(producao, "Mensagem"));

            Assert.Equal("4", Primeiro(Xml(ConsultaLote("h")), "Situacao"));
        }

        [Fact]
        public void Cancelamento_recusado_com_e_sem_formataRespostaCancelamento_e_aceito_com_sim()
        {
            // With no configurador.ini and no NFSe sent, the cancellation comes back as E78
            // without RetCancelamento.
            XmlDocument desconhecida = Xml(Cancela("9"));
            Assert.Equal(0, desconhecida.GetElementsByTagName("RetCancelamento").Count);
            Assert.Equal("E78", Primeiro(desconhecida, "Codigo"));

            EnviaLote("lote1");
            // With formataRespostaCancelamento=sim in the CNPJ section, a successful cancellation
            // comes back under a CancelarNfseResposta root with no error code.
            File.WriteAllText("configurador.ini", "[" + CNPJ + "]\nformataRespostaCancelamento=sim\n");
            XmlDocument cancelada = Xml(Cancela("1"));
            Assert.Equal("CancelarNfseResposta", cancelada.DocumentElement.LocalName);
            Assert.Null(Primeiro(cancelada, "Codigo"));

            // A second cancellation of the same NFSe gives E79 with a Correcao asking to retry
            // later.
            XmlDocument jaCancelada = Xml(Cancela("1"));
            Assert.Equal("E79", Primeiro(jaCancelada, "Codigo"));
            Assert.Equal("Tente cancelar essa nfse novamente mais tarde para atualizar o status da nfse", Primeiro(jaCancelada, "Correcao"));
        }

        [Fact]
        public void adicionaWSDL_sim_acrescenta_wsdl_a_URL()
        {
            File.WriteAllText("configurador.ini", "[" + CNPJ + "]\nadicionaWSDL=sim\n");

            Assert.Equal("1.A", Primeiro(Xml(EnviaLote("lote1")), "Protocolo"));
            // The logged URL is the synchronous reception endpoint with ?wsdl appended, even
            // though the asynchronous send method was called.
            Assert.Contains("URL:" + url + "arecepcionarloterpssincrono.aspx?wsdl", File.ReadAllText("nfse.log"));
        }

        [Fact]
        public void Lote_assinado_com_certificado_e_aceito()
        {
            Assert.Equal("1.A", Primeiro(Xml(EnviaLote("lote1", "p", Certificado())), "Protocolo"));

            string[] linhas = File.ReadAllLines("nfse.log");
            // The line logged right after the one ending in "ENVIO assinado" holds the signed XML
            // that was sent.
            XmlDocument enviado = Xml(linhas[Array.FindIndex(linhas, l => l.EndsWith("ENVIO assinado")) + 1]);
            XmlNodeList assinaturas = enviado.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            // Two Signature elements are expected, and each must verify on its own against the
            // test certificate.
            Assert.Equal(2, assinaturas.Count);
            foreach (XmlElement assinatura in assinaturas)
                Assert.True(Verifica(enviado, assinatura));
        }

        [Fact]
        public void Campo_obrigatorio_vazio_e_recusado_pelo_ValidaXML_antes_do_envio()
        {
            BeltaroConsultarNfseRpsEnvio envio = Exemplo<BeltaroConsultarNfseRpsEnvio>("consultarnfserps");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = "";
            string resposta = "";

            Assert.ThrowsAny<XmlSchemaException>(() => plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta));
            // No "URL:" entry in the log shows that validation threw before any request was made.
            Assert.DoesNotContain("URL:", File.ReadAllText("nfse.log"));
        }

        [Fact]
        public void retornaNumeroNfse_de_mais_de_11_digitos_fica_com_o_numero_apos_os_7_primeiros()
        {
            plugin_4rsistemas p = new plugin_4rsistemas();

            // Fifteen digits exceed eleven, so the first seven are dropped, leaving 00000000123,
            // which comes back as 123; with five digits, 00042 comes back as 42.
            Assert.Equal("123", p.retornaNumeroNfse("202600000000123"));
            Assert.Equal("42", p.retornaNumeroNfse("00042"));
        }
    }
}
