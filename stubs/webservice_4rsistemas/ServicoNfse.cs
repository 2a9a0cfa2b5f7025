// Substituto (stand-in) do web service ABRASF da 4R Sistemas, para rodar o plugin aqui, onde o
// serviço do município não é alcançável. Fala o SOAP dos serviços (namespace Abrasf2: o XML do
// pedido em texto em Execute/Entrada, o da resposta em ExecuteResponse/Resposta) e faz o trabalho
// do serviço: emite, consulta e cancela NFS-e, guardadas em memória enquanto roda, com produção
// (a*.aspx) e homologação (ah*.aspx) separadas.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace webservice_4rsistemas
{
    public class ServicoNfse
    {
        private static readonly XNamespace ABRASF = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace ABRASF2 = "Abrasf2";

        // Códigos IBGE das UFs: os dois primeiros dígitos do código do município.
        private static readonly string[] UFS = { "11RO", "12AC", "13AM", "14RR", "15PA", "16AP", "17TO", "21MA", "22PI", "23CE", "24RN", "25PB", "26PE", "27AL", "28SE", "29BA", "31MG", "32ES", "33RJ", "35SP", "41PR", "42SC", "43RS", "50MS", "51MT", "52GO", "53DF" };

        private class Nota
        {
            public string Prestador;
            public string NumeroRps;
            public string SerieRps;
            public string TipoRps;
            public string Numero;
            public XElement CompNfse;
        }

        private class Ambiente
        {
            public List<Nota> Notas = new List<Nota>();
            public int Protocolos;
        }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly Ambiente producao = new Ambiente();
        private readonly Ambiente homologacao = new Ambiente();

        public void Inicia(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
            ouvinte.Start();
            Thread atendimento = new Thread(Atende);
            atendimento.IsBackground = true;
            atendimento.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Responde(contexto);
            }
        }

        private void Responde(HttpListenerContext contexto)
        {
            string pagina = contexto.Request.Url.Segments.Last().ToLowerInvariant();
            bool emHomologacao = pagina.StartsWith("ah");
            Ambiente ambiente = emHomologacao ? homologacao : producao;
            string operacao = pagina.Substring(emHomologacao ? 2 : 1).Replace(".aspx", "");
            XElement corpo;
            try
            {
                // Contrato dos serviços: (h)<Servico>.Execute/Entrada e (h)<Servico>.ExecuteResponse/Resposta, no namespace Abrasf2.
                string servico = new[] { "RecepcionarLoteRpsSincrono", "ConsultarNfsePorRps", "CancelarNfse" }.FirstOrDefault(s => s.ToLowerInvariant() == operacao);
                if (servico == null)
                    throw new ArgumentException("Serviço desconhecido: " + pagina);
                string elemento = (emHomologacao ? "h" : "") + servico;

                XDocument soap = XDocument.Load(contexto.Request.InputStream);
                XElement entrada = soap.Root.Element(SOAP + "Body").Elements(ABRASF2 + (elemento + ".Execute")).Elements(ABRASF2 + "Entrada").FirstOrDefault();
                if (entrada == null)
                    throw new ArgumentException("Pedido fora do contrato: esperado " + elemento + ".Execute/Entrada no namespace Abrasf2.");
                XElement envio = XDocument.Parse(entrada.Value.TrimStart('\uFEFF')).Root;

                XElement resposta;
                if (servico == "RecepcionarLoteRpsSincrono")
                    resposta = RecepcionarLoteRpsSincrono(ambiente, envio);
                else if (servico == "ConsultarNfsePorRps")
                    resposta = ConsultarNfsePorRps(ambiente, envio);
                else
                    resposta = CancelarNfse(ambiente, envio);

                corpo = new XElement(ABRASF2 + (elemento + ".ExecuteResponse"), new XElement(ABRASF2 + "Resposta", resposta.ToString(SaveOptions.DisableFormatting)));
            }
            catch (Exception e)
            {
                contexto.Response.StatusCode = 500;
                corpo = new XElement(SOAP + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message));
            }

            XElement envelope = new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP), new XElement(SOAP + "Body", corpo));
            byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private XElement RecepcionarLoteRpsSincrono(Ambiente ambiente, XElement envio)
        {
            XElement lote = envio.Element(ABRASF + "LoteRps");
            string prestador = lote.Element(ABRASF + "CpfCnpj").Value;
            XElement declaracao = lote.Element(ABRASF + "ListaRps").Element(ABRASF + "Rps").Element(ABRASF + "InfDeclaracaoPrestacaoServico");
            XElement identificacaoRps = declaracao.Element(ABRASF + "Rps").Element(ABRASF + "IdentificacaoRps");
            string agora = Agora();

            ambiente.Protocolos++;
            XElement resposta = new XElement(ABRASF + "EnviarLoteRpsSincronoResposta",
                new XElement(ABRASF + "NumeroLote", lote.Element(ABRASF + "NumeroLote").Value),
                new XElement(ABRASF + "DataRecebimento", agora),
                new XElement(ABRASF + "Protocolo", ambiente.Protocolos.ToString("D10")));

            if (BuscaPorRps(ambiente, prestador, identificacaoRps) != null)
            {
                resposta.Add(Mensagem("E10", "RPS já informado: o prestador já enviou este número, série e tipo.", "Envie o RPS com outro número."));
                return resposta;
            }

            Nota nota = new Nota();
            nota.Prestador = prestador;
            nota.NumeroRps = identificacaoRps.Element(ABRASF + "Numero").Value;
            nota.SerieRps = identificacaoRps.Element(ABRASF + "Serie").Value;
            nota.TipoRps = identificacaoRps.Element(ABRASF + "Tipo").Value;
            nota.Numero = (ambiente.Notas.Count(n => n.Prestador == prestador) + 1).ToString();

            string codigoMunicipio = declaracao.Element(ABRASF + "Servico").Element(ABRASF + "CodigoMunicipio").Value;
            string uf = UFS.Where(u => codigoMunicipio.StartsWith(u.Substring(0, 2))).Select(u => u.Substring(2)).FirstOrDefault();

            nota.CompNfse = new XElement(ABRASF + "CompNfse",
                new XElement(ABRASF + "Nfse", new XAttribute("versao", "2.00"),
                    new XElement(ABRASF + "InfNfse",
                        new XElement(ABRASF + "Numero", nota.Numero),
                        new XElement(ABRASF + "CodigoVerificacao", CodigoVerificacao(prestador, nota.Numero)),
                        new XElement(ABRASF + "DataEmissao", agora),
                        ValoresNfse(declaracao.Element(ABRASF + "Servico")),
                        new XElement(ABRASF + "OrgaoGerador",
                            new XElement(ABRASF + "CodigoMunicipio", codigoMunicipio),
                            new XElement(ABRASF + "Uf", uf)),
                        new XElement(ABRASF + "DeclaracaoPrestacaoServico", new XElement(declaracao)))));
            ambiente.Notas.Add(nota);

            resposta.Add(new XElement(ABRASF + "ListaNfse", new XElement(nota.CompNfse)));
            return resposta;
        }

        private XElement ConsultarNfsePorRps(Ambiente ambiente, XElement envio)
        {
            string prestador = envio.Element(ABRASF + "Prestador").Element(ABRASF + "CpfCnpj").Value;
            Nota nota = BuscaPorRps(ambiente, prestador, envio.Element(ABRASF + "IdentificacaoRps"));
            if (nota == null)
                return new XElement(ABRASF + "ConsultarNfseRpsResposta", Mensagem("E92", "Não há NFS-e emitida para este RPS do prestador.", "Confira o número, a série e o tipo do RPS."));

            return new XElement(ABRASF + "ConsultarNfseRpsResposta", new XElement(nota.CompNfse));
        }

        private XElement CancelarNfse(Ambiente ambiente, XElement envio)
        {
            XElement pedido = envio.Element(ABRASF + "Pedido");
            XElement identificacaoNfse = pedido.Element(ABRASF + "InfPedidoCancelamento").Element(ABRASF + "IdentificacaoNfse");
            string prestador = identificacaoNfse.Element(ABRASF + "CpfCnpj").Value;
            string numero = identificacaoNfse.Element(ABRASF + "Numero").Value;

            Nota nota = ambiente.Notas.FirstOrDefault(n => n.Prestador == prestador && MesmoNumero(n.Numero, numero));
            if (nota == null)
                return new XElement(ABRASF + "CancelarNfseResposta", Mensagem("E78", "NFS-e " + numero + " não encontrada para o prestador.", "Informe o número de uma NFS-e emitida pelo prestador."));
            if (nota.CompNfse.Element(ABRASF + "NfseCancelamento") != null)
                return new XElement(ABRASF + "CancelarNfseResposta", Mensagem("E79", "NFS-e " + numero + " já está cancelada.", ""));

            XElement cancelamento = new XElement(ABRASF + "NfseCancelamento", new XAttribute("versao", "2.00"),
                new XElement(ABRASF + "Confirmacao",
                    new XElement(pedido),
                    new XElement(ABRASF + "DataHora", Agora())));
            nota.CompNfse.Add(cancelamento);

            return new XElement(ABRASF + "CancelarNfseResposta", new XElement(ABRASF + "RetCancelamento", new XElement(cancelamento)));
        }

        private static Nota BuscaPorRps(Ambiente ambiente, string prestador, XElement identificacaoRps)
        {
            return ambiente.Notas.FirstOrDefault(n => n.Prestador == prestador
                && MesmoNumero(n.NumeroRps, identificacaoRps.Element(ABRASF + "Numero").Value)
                && n.SerieRps == identificacaoRps.Element(ABRASF + "Serie").Value
                && n.TipoRps == identificacaoRps.Element(ABRASF + "Tipo").Value);
        }

        private static string Agora()
        {
            return XmlConvert.ToString(DateTime.Now, "yyyy-MM-ddTHH:mm:ss");
        }

        // Números comparados pelo valor: "015" é "15".
        private static bool MesmoNumero(string a, string b)
        {
            return a.Trim().TrimStart('0') == b.Trim().TrimStart('0');
        }

        private static string CodigoVerificacao(string prestador, string numero)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] resumo = sha1.ComputeHash(Encoding.UTF8.GetBytes(prestador + "/" + numero));
                return BitConverter.ToString(resumo).Replace("-", "").Substring(0, 9);
            }
        }

        private static XElement ValoresNfse(XElement servico)
        {
            XElement valores = servico.Element(ABRASF + "Valores");
            Func<string, decimal> valor = nome => (decimal?)valores.Element(ABRASF + nome) ?? 0m;

            decimal baseCalculo = valor("ValorServicos") - valor("ValorDeducoes") - valor("DescontoIncondicionado");
            XElement valoresNfse = new XElement(ABRASF + "ValoresNfse", new XElement(ABRASF + "BaseCalculo", baseCalculo));

            decimal valorIss = 0m;
            if (valores.Element(ABRASF + "Aliquota") != null)
            {
                valorIss = Math.Round(baseCalculo * valor("Aliquota") / 100m, 2);
                valoresNfse.Add(new XElement(ABRASF + "Aliquota", valor("Aliquota")), new XElement(ABRASF + "ValorIss", valorIss));
            }

            bool issRetido = servico.Element(ABRASF + "IssRetido").Value == "1";
            decimal liquido = valor("ValorServicos") - valor("ValorPis") - valor("ValorCofins") - valor("ValorInss") - valor("ValorIr")
                - valor("ValorCsll") - valor("OutrasRetencoes") - (issRetido ? valorIss : 0m)
                - valor("DescontoIncondicionado") - valor("DescontoCondicionado");
            valoresNfse.Add(new XElement(ABRASF + "ValorLiquidoNfse", liquido));
            return valoresNfse;
        }

        private static XElement Mensagem(string codigo, string mensagem, string correcao)
        {
            return new XElement(ABRASF + "ListaMensagemRetorno",
                new XElement(ABRASF + "MensagemRetorno",
                    new XElement(ABRASF + "Codigo", codigo),
                    new XElement(ABRASF + "Mensagem", mensagem),
                    new XElement(ABRASF + "Correcao", correcao)));
        }
    }
}
