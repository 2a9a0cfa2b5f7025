/*
 * Converts the program's generic NFS-e requests and replies (nfsetipos) to one municipal web
 * service's own types and back, as an IPluginSolucao. Each public operation builds the request
 * XML, either by converting and serialising or by concatenating text, then signs it when a
 * certificate is given and validates it against the schema. It then calls the production or
 * homologation SOAP proxy chosen by Ambiente and turns the reply into the XML string returned
 * through resposta. Sending a lot writes small text records under a 'lotes' folder, keyed by
 * provider id and RPS or NFS-e number. The lot and NFS-e queries read those records back to
 * rebuild the RPS identification, so a send must come before them.
 */
using nfsecomum;
using nfsetipos;
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using proxy_recepcionarloterpssincrono;
using proxy_arecepcionarloterpssincrono;
using proxy_consultarnfseporrps;
using proxy_caconsultarnfseporrps;
using proxy_cancelarnfse;
using proxy_acancelarnfse;
using Funcoes;

namespace plugins
{
    /// <summary>
    /// Metodos que constituem a interface entre o gerenciador e o plugin.
    /// </summary>
    public class plugin_4rsistemas : IPluginSolucao
    {

        /// <summary>
        /// Short code handed to the manager by Versao; VERSAO below is the longer text that each
        /// operation writes to the log when it starts.
        /// </summary>
        private const string VERSAONOVA = "5";
        private const string VERSAO = "v5 30/10/2023";
        /// <summary>
        /// Target namespace passed with the schema file to ValidadorXml for every request. The
        /// replies and requests built by hand in this class repeat the same URI as literal text, so
        /// the two must change together.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        private const string CABECALHO = "";

        private string protocolo;

        /// <summary>
        /// Identificação da versão do plugin.
        /// </summary>
        public void Versao(ref string versao)
        {
            // Reports the short code, not the longer logged text in VERSAO.
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both environments get the same base address. The operations tell them apart by appending
        /// a page name that begins with 'a' for production and 'ah' for homologation. They join the
        /// base and the page name directly, so the base must end with a slash.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            //Os metodos retornam a URL padrão de Requisição

            producao = "http://municipio.sistemas4r.com.br/abrasf/";
            homologacao = "http://municipio.sistemas4r.com.br/abrasf/";
        }

        /// <summary>
        /// Turns an NFS-e number into its plain integer text. A value longer than 11 characters
        /// after trimming is treated as carrying a 7-character prefix. For example
        /// '123456700000042' (15 characters) gives Substring(7) = '00000042', which long.Parse
        /// reads as 42. Shorter values go straight to int.Parse, so '0042' also gives '42', and an
        /// empty string gives '0'. The result names lotes records and fills the cancel request, so
        /// it has to match the form those records were written with.
        /// </summary>
        public string retornaNumeroNfse(string numeroNfse)
        {
            int n = 0;
            if (numeroNfse.Trim().Length > 11)
                numeroNfse = long.Parse(numeroNfse.Substring(7)).ToString();
            if (numeroNfse != null && numeroNfse != "")
                n = int.Parse(numeroNfse);
            return n.ToString();
        }

        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Maps a file name to a path inside the 'lotes' folder under the current working directory
        /// and refuses any name that resolves elsewhere. GetFullPath collapses '..' segments, so a
        /// name such as '..\x' resolves to the parent folder, fails the prefix test and throws
        /// ArgumentException. A rooted name makes Path.Combine return it unchanged, which fails the
        /// same test. The trailing separator added to pasta stops a sibling folder such as 'lotes2'
        /// from passing StartsWith.
        /// </summary>
        private static string CaminhoLote(string nomearquivo)
        {
            string pasta = Path.GetFullPath("lotes").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string caminho = Path.GetFullPath(Path.Combine(pasta, nomearquivo));
            if (!caminho.StartsWith(pasta, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Nome de arquivo fora da pasta de lotes: " + nomearquivo);
            return caminho;
        }

        /// <summary>
        /// Sends a lot through the synchronous reception service and reports the outcome in an
        /// EnviarLoteRpsResposta built by hand. Only the first entry of ListaRps names the stored
        /// records and the returned protocol. On success Protocolo is '&lt;RPS
        /// number&gt;.&lt;serie&gt;', the same suffix as the first record's file name, so
        /// BeltaroConsultarLoteRps can reopen that record from the protocol and the provider id.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_4rsistemas BeltaroEnviarLoteRps " + VERSAO);

            //Converte o objeto para o formato do Padrão da cidade
            nfse_4rsistemas.EnviarLoteRpsSincronoEnvio enviarLoteRpsEnvio;
            // The converter reads ComplementoLote.DadosPrestador.Endereco as well as the lot, so
            // envio must carry both.
            enviarLoteRpsEnvio = ConverteEnviarLoteRpsEnvio(envio);

            //Gera o XML do LoteRps em uma string.
            Stream stream = new MemoryStream(512000);
            // Serialises into an in-memory buffer, rewinds it and decodes the bytes as UTF-8. The
            // 512000 given to MemoryStream is only its starting capacity, so larger documents
            // still fit.
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_4rsistemas.EnviarLoteRpsSincronoEnvio));
            serializer.Serialize(stream, enviarLoteRpsEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string xml = Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            //Assina o xml do Lote Rps
            XmlDocument xmldoc = new XmlDocument();
            // Loading into an XmlDocument gives the signer a DOM to insert signatures into. xml is
            // then taken back from OuterXml, so the text sent is the signed, re-serialised
            // document.
            xmldoc.LoadXml(xml);

            if (certificado != null)
            {
                // The RPS declarations are signed before the lot, so any signature the first call
                // inserts is already in place when the lot signature is computed. With no
                // certificate both calls are skipped and the document is sent unsigned.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmldoc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmldoc);
            }

            // The text is refreshed from the DOM even when nothing was signed.
            xml = xmldoc.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + xml);

            //Valida o xml do Lote Rps

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_4rsistemas.xsd", xmldoc);

            //Envia a string gerada para a Prefeitura por BeltaroEnviarLoteRps
            RecepcionarLoteRpsSincrono servico = new RecepcionarLoteRpsSincrono();
            // Both proxies are created, but only the one that matches Ambiente gets a URL and is
            // called.
            hRecepcionarLoteRpsSincrono servico2 = new hRecepcionarLoteRpsSincrono();
            String retorno = "";
            // Only the exact, case-sensitive value 'p' selects production. Any other value goes to
            // the homologation proxy and its 'ah' page.
            if (envio.Ambiente.Equals("p"))
            {
                // The 'adicionaWSDL' setting is looked up for the provider id. After Trim and
                // ToLower, only 'sim' appends '?wsdl', so a setting of 'Sim ' gives base +
                // 'arecepcionarloterpssincrono.aspx?wsdl'. Any other text, including empty, gives
                // the plain page.
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    servico.Url = url + "arecepcionarloterpssincrono.aspx?wsdl";
                else
                    servico.Url = url + "arecepcionarloterpssincrono.aspx";
                Log.WriteLine("URL:" + servico.Url);
                // The client certificate is attached only when the address begins with the
                // lowercase text 'https'. StartsWith is case-sensitive here, so an address
                // beginning 'HTTPS' goes without it.
                if (url.StartsWith("https"))
                {
                    servico.ClientCertificates.Add(certificado);
                }

                // The call is outside the try below. An exception from the service therefore
                // leaves the method with resposta unassigned and no lotes record written.
                retorno = servico.Execute(xml);
            }
            else
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    servico2.Url = url + "ahrecepcionarloterpssincrono.aspx?wsdl";
                else
                    servico2.Url = url + "ahrecepcionarloterpssincrono.aspx";
                Log.WriteLine("URL_Homologação:" + servico2.Url);
                if (url.StartsWith("https"))
                {
                    servico2.ClientCertificates.Add(certificado);
                }

                retorno = servico2.Execute(xml);
            }

            Log.WriteLine("RESPOSTA\r\n" + retorno);

            XmlDocument xRetorno = new XmlDocument();
            XmlNodeList xNumero = null;
            XmlNodeList xProtocolo = null;
            XmlNodeList xCompNfse = null;
            // The folder is created relative to the working directory, the same base CaminhoLote
            // resolves against, so the writers below find it.
            if (!Directory.Exists("lotes"))
                Directory.CreateDirectory("lotes");
            // Any failure inside this try goes to the catch, which records the RPS as not issued.
            // That covers a reply that is not XML, a missing element or a file error.
            try
            {
                xRetorno.LoadXml(retorno);

                // GetElementsByTagName matches the qualified name anywhere in the tree, in
                // document order. xNumero[0] is therefore the first Numero element in the reply,
                // however deeply it is nested, and a prefixed 'x:Numero' would not match.
                xProtocolo = xRetorno.GetElementsByTagName("Protocolo");

                xNumero = xRetorno.GetElementsByTagName("Numero");

                xCompNfse = xRetorno.GetElementsByTagName("CompNfse");

                // Success needs at least one Numero and at least one CompNfse. A reply that has a
                // Numero but no CompNfse takes the error branch.
                if (xNumero != null && xNumero.Count > 0 && xCompNfse != null && xCompNfse.Count > 0)
                {
                    Log.WriteLine("Nota efetivada");

                    // First record is '<id>.<RPS number>.<serie>'. long.Parse drops leading zeros,
                    // so provider id '111' with RPS '000123' and serie 'A' gives '111.123.A'.
                    // StreamWriter replaces an existing file of that name, so sending the same RPS
                    // again overwrites the earlier result.
                    string arquivo1 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                    StreamWriter sarquivo1 = new StreamWriter(CaminhoLote(arquivo1));
                    // Each record holds four lines in this order: RPS number without leading
                    // zeros, serie, tipo, NFS-e number. The readers in BeltaroConsultarLoteRps and
                    // BeltaroConsultarNfse depend on that order.
                    sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    sarquivo1.WriteLine(xNumero[0].InnerText);
                    sarquivo1.Close();
                    // Second record is keyed by the NFS-e number exactly as the service returned
                    // it, linking an NFS-e back to its RPS. BeltaroConsultarNfse builds its lookup
                    // name through retornaNumeroNfse, so it finds this file only when the returned
                    // text has the same digits with no leading zeros or prefix.
                    string arquivo2 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + xNumero[0].InnerText;
                    sarquivo1 = new StreamWriter(CaminhoLote(arquivo2));
                    sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    sarquivo1.WriteLine(xNumero[0].InnerText);
                    sarquivo1.Close();
                    // Third record is named by the provider id alone. Each send of this method
                    // that reaches the success or error branch replaces it, so it holds that
                    // provider's latest such send.
                    string arquivo3 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                    sarquivo1 = new StreamWriter(CaminhoLote(arquivo3));
                    sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    sarquivo1.WriteLine(xNumero[0].InnerText);
                    sarquivo1.Close();


                    // Reply built as text. NumeroLote carries the NFS-e number and DataRecebimento
                    // the first RPS's DataEmissao in 'yyyy-MM-ddTHH:mm:ss'. Protocolo carries the
                    // '<RPS number>.<serie>' key, for example '123.A', which
                    // BeltaroConsultarLoteRps joins to provider id '111' to reopen '111.123.A'.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + xNumero[0].InnerText + "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "</Protocolo></EnviarLoteRpsResposta>";

                    Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
                }
                else
                {
                    // On error the RPS is recorded with '0' as its NFS-e number. No record keyed
                    // by NFS-e number is written, because no number was issued.
                    Log.WriteLine("Nota com erro");
                    string arquivo1 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                    StreamWriter sarquivo1 = new StreamWriter(CaminhoLote(arquivo1));
                    sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    sarquivo1.WriteLine("0");
                    sarquivo1.Close();
                    // The provider-id record is also overwritten, here with '0' in the fourth
                    // line.
                    string arquivo2 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                    sarquivo1 = new StreamWriter(CaminhoLote(arquivo2));
                    sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    sarquivo1.WriteLine("0");
                    sarquivo1.Close();
                    string xmlProt = xProtocolo?[0]?.InnerText;
                    string protocoloRPS = (long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                    if (xmlProt != null)
                        retorno = retorno.Replace(xmlProt, protocoloRPS);

                    // Each MensagemRetorno is rebuilt by child position: first child as Codigo,
                    // second as Mensagem, optional third as Correcao. Item returns null for a
                    // missing child, so ?. leaves Correcao empty. A node with fewer than two
                    // children throws here and again in the catch's identical loop, so that
                    // exception leaves the method.
                    XmlNodeList xLista_Erro = xRetorno.GetElementsByTagName("MensagemRetorno");
                    retorno = "";
                    foreach (XmlNode node in xLista_Erro)
                    {
                        retorno = retorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + node.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";
                    }
                    // Both outcomes share the root EnviarLoteRpsResposta. Success carries
                    // NumeroLote and Protocolo; this path carries only ListaMensagemRetorno.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch (Exception)
            {
                // Reached when the reply cannot be parsed or any step above throws, even after
                // some records were already written. The first record is rewritten with '0', so a
                // success that failed halfway ends up recorded as not issued. If LoadXml was what
                // failed, xRetorno is empty and the message list comes out empty.
                Log.WriteLine("Nota com erro 2: catch");
                // This catch has no handler of its own. If long.Parse or CaminhoLote throws here,
                // that exception leaves the method.
                string arquivo1 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                StreamWriter sarquivo1 = new StreamWriter(CaminhoLote(arquivo1));
                sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                sarquivo1.WriteLine("0");
                sarquivo1.Close();
                string xmlProt = xProtocolo?[0]?.InnerText;
                string protocoloRPS = (long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                if (xmlProt != null)
                    retorno = retorno.Replace(xmlProt, protocoloRPS);

                XmlNodeList xLista_Erro = xRetorno.GetElementsByTagName("MensagemRetorno");
                retorno = "";
                foreach (XmlNode node in xLista_Erro)
                {
                    retorno = retorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + node.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";
                }
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }


        }

        /// <summary>
        /// Performs the same send as BeltaroEnviarLoteRps, but reshapes a successful reply into a
        /// ConsultarLoteRpsResposta with Situacao 4, carrying the NFS-e number, verification code,
        /// emission date and RPS identification. Failures come back as message lists under
        /// EnviarLoteRpsResposta, or under EnviarLoteRpsSincronoResposta when the catch runs. On
        /// success it writes the RPS and NFS-e records but no provider-id-only record.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_4rsistemas BeltaroEnviarLoteRpsSincrono " + VERSAO);

            nfse_4rsistemas.EnviarLoteRpsSincronoEnvio enviarLoteRpsEnvio;
            enviarLoteRpsEnvio = ConverteEnviarLoteRpsEnvio(envio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_4rsistemas.EnviarLoteRpsSincronoEnvio));
            // Serialised the same way as in BeltaroEnviarLoteRps.
            serializer.Serialize(stream, enviarLoteRpsEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            // Every occurrence of 'EnviarLoteRpsEnvio' in the text is renamed before signing.
            // 'EnviarLoteRpsSincronoEnvio' does not contain that substring, so names already in
            // the synchronous form are left as they are.
            string xml = Encoding.UTF8.GetString(bytes).Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            //Assina o xml do Lote Rps
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xml);

            if (certificado != null)
            {
                // Same two-step signing as in BeltaroEnviarLoteRps: RPS declarations first, then
                // the lot.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmldoc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmldoc);
            }

            xml = xmldoc.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + xml);

            //Valida o xml do Lote Rps

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_4rsistemas.xsd", xmldoc);

            //Envia a string gerada para a Prefeitura por BeltaroEnviarLoteRps

            RecepcionarLoteRpsSincrono servico = new RecepcionarLoteRpsSincrono();
            hRecepcionarLoteRpsSincrono servico2 = new hRecepcionarLoteRpsSincrono();



            String retorno = "";
            // Same environment, '?wsdl' and certificate rules as in BeltaroEnviarLoteRps.
            if (envio.Ambiente.Equals("p"))
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    servico.Url = url + "arecepcionarloterpssincrono.aspx?wsdl";
                else
                    servico.Url = url + "arecepcionarloterpssincrono.aspx";
                Log.WriteLine("URL:" + servico.Url);
                if (url.StartsWith("https"))
                {
                    servico.ClientCertificates.Add(certificado);
                }

                retorno = servico.Execute(xml);
            }
            else
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    servico2.Url = url + "ahrecepcionarloterpssincrono.aspx?wsdl";
                else
                    servico2.Url = url + "ahrecepcionarloterpssincrono.aspx";
                Log.WriteLine("URL_Homologação:" + servico2.Url);
                if (url.StartsWith("https"))
                {
                    servico2.ClientCertificates.Add(certificado);
                }

                retorno = servico2.Execute(xml);
            }

            Log.WriteLine("RESPOSTA\r\n" + retorno);

            XmlDocument xRetorno = new XmlDocument();
            XmlNodeList xNumero = null;
            XmlNodeList xProtocolo = null;
            XmlNodeList xCompNfse = null;
            XmlNodeList xCodigoVerificacao = null;
            XmlNodeList xDataEmissao = null;
            XmlNodeList xIdentificacaoRps = null;
            XmlNodeList xCompetencia = null;
            XmlNodeList xOptanteSimplesNacional = null;
            XmlNodeList xIncentivo = null;
            XmlNodeList xInfDeclaracaoPrestacaoServico = null;
            if (!Directory.Exists("lotes"))
                Directory.CreateDirectory("lotes");
            try
            {
                xRetorno.LoadXml(retorno);

                xProtocolo = xRetorno.GetElementsByTagName("Protocolo");

                xNumero = xRetorno.GetElementsByTagName("Numero");

                xCompNfse = xRetorno.GetElementsByTagName("CompNfse");

                // These lists are read at index 0 in the success branch. A reply without
                // CodigoVerificacao, DataEmissao, IdentificacaoRps, Competencia or
                // InfDeclaracaoPrestacaoServico therefore throws there and ends in the catch.
                xCodigoVerificacao = xRetorno.GetElementsByTagName("CodigoVerificacao");

                xDataEmissao = xRetorno.GetElementsByTagName("DataEmissao");

                xIdentificacaoRps = xRetorno.GetElementsByTagName("IdentificacaoRps");

                xCompetencia = xRetorno.GetElementsByTagName("Competencia");

                xOptanteSimplesNacional = xRetorno.GetElementsByTagName("OptanteSimplesNacional");

                xIncentivo = xRetorno.GetElementsByTagName("IncentivoFiscal");

                xInfDeclaracaoPrestacaoServico = xRetorno.GetElementsByTagName("InfDeclaracaoPrestacaoServico");

                // Same success test as in BeltaroEnviarLoteRps: at least one Numero and at least
                // one CompNfse.
                if (xNumero != null && xNumero.Count > 0 && xCompNfse != null && xCompNfse.Count > 0)
                {
                    Log.WriteLine("Nota efetivada");

                    // Writes the same two records as BeltaroEnviarLoteRps, '<id>.<RPS
                    // number>.<serie>' and '<id>.<NFS-e number>', each holding the four lines
                    // number, serie, tipo and NFS-e number.
                    string arquivo1 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                    StreamWriter sarquivo1 = new StreamWriter(CaminhoLote(arquivo1));
                    sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    sarquivo1.WriteLine(xNumero[0].InnerText);
                    sarquivo1.Close();
                    string arquivo2 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + xNumero[0].InnerText;
                    sarquivo1 = new StreamWriter(CaminhoLote(arquivo2));
                    sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    sarquivo1.WriteLine(xNumero[0].InnerText);
                    sarquivo1.Close();

                    // The RPS identification is read by child position under the first
                    // IdentificacaoRps: 0 is Numero, 1 is Serie, 2 is Tipo. Children in another
                    // order would fill the wrong fields.
                    string rpsNumero = xIdentificacaoRps[0].ChildNodes[0].InnerText;
                    string rpsSerie = xIdentificacaoRps[0].ChildNodes[1].InnerText;
                    string rpsTipo = xIdentificacaoRps[0].ChildNodes[2].InnerText;
                    // The RPS emission date is the second child of the first child of the first
                    // InfDeclaracaoPrestacaoServico, found purely by position, not by element
                    // name.
                    string rpsDataEmissao = xInfDeclaracaoPrestacaoServico[0].ChildNodes[0].ChildNodes[1].InnerText;

                    // Reply text with Situacao 4. Status is written as 0. The NFS-e DataEmissao is
                    // the first DataEmissao in the reply, whichever element comes first in
                    // document order.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>" +
                               "<Numero>" + xNumero[0].InnerText + "</Numero>" +
                               "<CodigoVerificacao>" + xCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                               "<DataEmissao>" + xDataEmissao[0].InnerText + "</DataEmissao>" +
                               "<DeclaracaoPrestacaoServico>" +
                               "<InfDeclaracaoPrestacaoServico>" +
                               "<Rps>" +
                               "<IdentificacaoRps>" +
                               "<Numero>" + rpsNumero + "</Numero>" +
                               "<Serie>" + rpsSerie + "</Serie>" +
                               "<Tipo>" + rpsTipo + "</Tipo>" +
                               "</IdentificacaoRps>" +
                               "<DataEmissao>" + rpsDataEmissao + "</DataEmissao> <Status>0</Status>" +
                               "</Rps>" +
                               "<Competencia>" + xCompetencia[0].InnerText + "</Competencia>" +
                               "</InfDeclaracaoPrestacaoServico>" +
                               "</DeclaracaoPrestacaoServico>" +
                               "</InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

                    Log.WriteLine("RESPOSTA convertida\r\n" + resposta);


                }
                else
                {
                    // Error path: only the '<id>.<RPS number>.<serie>' record is written, with '0'
                    // in the fourth line.
                    Log.WriteLine("Nota com erro");
                    string arquivo1 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                    StreamWriter sarquivo1 = new StreamWriter(CaminhoLote(arquivo1));
                    sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    sarquivo1.WriteLine("0");
                    sarquivo1.Close();
                    string xmlProt = xProtocolo?[0]?.InnerText;
                    string protocoloRPS = (long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                    if (xmlProt != null)
                        retorno = retorno.Replace(xmlProt, protocoloRPS);

                    // Messages are rebuilt by child position, as in BeltaroEnviarLoteRps.
                    XmlNodeList xLista_Erro = xRetorno.GetElementsByTagName("MensagemRetorno");
                    retorno = "";
                    foreach (XmlNode node in xLista_Erro)
                    {
                        retorno = retorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + node.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";
                    }
                    // This branch uses the root EnviarLoteRpsResposta, while the catch below uses
                    // EnviarLoteRpsSincronoResposta, so failures from this method arrive under two
                    // root names.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch (Exception)
            {
                // Same recovery as in BeltaroEnviarLoteRps. The first record is rewritten with '0'
                // even if the success branch wrote it just before and then failed, for example on
                // a missing CodigoVerificacao.
                Log.WriteLine("Nota com erro 2: catch");
                string arquivo1 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                StreamWriter sarquivo1 = new StreamWriter(CaminhoLote(arquivo1));
                sarquivo1.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                sarquivo1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                sarquivo1.WriteLine("0");
                sarquivo1.Close();
                string xmlProt = xProtocolo?[0]?.InnerText;
                string protocoloRPS = (long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                if (xmlProt != null)
                    retorno = retorno.Replace(xmlProt, protocoloRPS);

                XmlNodeList xLista_Erro = xRetorno.GetElementsByTagName("MensagemRetorno");
                retorno = "";
                foreach (XmlNode node in xLista_Erro)
                {
                    retorno = retorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + node.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";
                }
                resposta = "<EnviarLoteRpsSincronoResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retorno + "</ListaMensagemRetorno></EnviarLoteRpsSincronoResposta>";
            }


        }

        /// <summary>
        /// Answers a lot query by asking for the NFS-e of its RPS. The protocol returned at send
        /// time ('&lt;RPS number&gt;.&lt;serie&gt;') is joined to the provider id to open the lotes
        /// record, whose lines rebuild the RPS identification for a ConsultarNfseRpsEnvio. The
        /// reply is mapped to ConsultarLoteRpsResposta: Situacao 3 with messages on INCONSISTENCIA
        /// or Codigo, otherwise 4 with one CompNfse. A missing record makes StreamReader throw
        /// before anything is sent.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_4rsistemas BeltaroConsultarLoteRps " + VERSAO);

            BeltaroConsultarNfseRpsEnvio consulta = new BeltaroConsultarNfseRpsEnvio();

            //lendo o arquivo do Protocolo

            string nomearquivo = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;

            // Lines are read in the order the send methods wrote them: RPS number, serie, tipo,
            // NFS-e number.
            StreamReader sarquivo1 = new StreamReader(CaminhoLote(nomearquivo));
            string nota = sarquivo1.ReadLine();
            string serie = sarquivo1.ReadLine();
            string tipo = sarquivo1.ReadLine();
            string numero = sarquivo1.ReadLine();
            sarquivo1.Close();

            //gerando o xml
            string xml = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>" +
                        "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<IdentificacaoRps>" +
                                "<Numero>" + nota + "</Numero>" +
                                "<Serie>" + serie + "</Serie>" +
                                "<Tipo>" + tipo + "</Tipo>" +
                            "</IdentificacaoRps>" +
                            "<Prestador>" +
                                "<CpfCnpj>" +
                                    "<Cnpj>" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "</Cnpj>" +
                                "</CpfCnpj>" +
                                "<InscricaoMunicipal>" + envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal + "</InscricaoMunicipal>" +
                            "</Prestador>" +
                        "</ConsultarNfseRpsEnvio>";

            //Valida o xml da consulta
            XmlDocument xmldoc = new XmlDocument();
            // The request text is parsed here so it can be validated. The provider id always goes
            // into a Cnpj element, whatever its length.
            xmldoc.LoadXml(xml);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_4rsistemas.xsd", xmldoc);

            //Envia a string gerada para a Prefeitura
            string retorno;
            // Queries go to the consultarnfseporrps pages, the same service
            // BeltaroConsultarNfseRps and BeltaroConsultarNfse use.
            proxy_consultarnfseporrps.ConsultarNfsePorRps cons_nfsem = new proxy_consultarnfseporrps.ConsultarNfsePorRps();
            proxy_caconsultarnfseporrps.hConsultarNfsePorRps hcons_nfsem = new proxy_caconsultarnfseporrps.hConsultarNfsePorRps();

            if (envio.Ambiente.Equals("p"))
            {
                // Address and certificate rules match the send methods, with the setting looked up
                // by the Prestador id.
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    cons_nfsem.Url = url + "aconsultarnfseporrps.aspx?wsdl";
                else
                    cons_nfsem.Url = url + "aconsultarnfseporrps.aspx";
                Log.WriteLine("URL:" + cons_nfsem.Url);
                if (url.StartsWith("https"))
                {
                    cons_nfsem.ClientCertificates.Add(certificado);
                }

                retorno = cons_nfsem.Execute(xml);
            }
            else
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    hcons_nfsem.Url = url + "ahconsultarnfseporrps.aspx?wsdl";
                else
                    hcons_nfsem.Url = url + "ahconsultarnfseporrps.aspx";
                Log.WriteLine("URL_Homologação:" + hcons_nfsem.Url);
                if (url.StartsWith("https"))
                {
                    hcons_nfsem.ClientCertificates.Add(certificado);
                }

                retorno = hcons_nfsem.Execute(xml);
            }

            // The request is logged only after the call returns, so a call that throws leaves no
            // request text in the log from this method.
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            // A reply that is not well-formed XML goes out through the bare throw with its
            // original stack trace, and resposta is not assigned.
            try
            {
                xmldoc.LoadXml(retorno);
            }
            catch
            {
                throw;
            }
            ConsultarLoteRpsResposta resp = new ConsultarLoteRpsResposta();

            // INCONSISTENCIA is matched by local name in any namespace ('*'). Its first occurrence
            // becomes a single E99 message listing every child as name:text, and Situacao becomes
            // 3.
            XmlNodeList incosistencia = xmldoc.GetElementsByTagName("INCONSISTENCIA", "*");
            if (incosistencia != null && incosistencia.Count > 0)
            {
                Log.WriteLine("incosistencia:" + incosistencia[0].InnerText);
                resp.Situacao = 3;
                resp.Item = new ListaMensagemRetorno();
                ConverteInconsistencias(incosistencia[0], (ListaMensagemRetorno)resp.Item);
            }
            else
            {
                // Situacao starts at 4 and drops to 3 only when the reply has a
                // ListaMensagemRetorno that holds a Codigo.
                resp.Situacao = 4;

                XmlNodeList resposta1 = xmldoc.GetElementsByTagName("ConsultarNfseRpsResposta");
                XmlNodeList MensagemRetorno = xmldoc.GetElementsByTagName("ListaMensagemRetorno");
                if (MensagemRetorno != null && MensagemRetorno.Count > 0)
                {
                    // Only the first Codigo, Mensagem and Correcao found anywhere in the reply are
                    // used, so several messages are reported as one. Index 0 of each list is read
                    // without a check, so all three elements must be present.
                    XmlNodeList codigo = xmldoc.GetElementsByTagName("Codigo");
                    XmlNodeList mensagem = xmldoc.GetElementsByTagName("Mensagem");
                    XmlNodeList correcao = xmldoc.GetElementsByTagName("Correcao");
                    if (codigo != null && codigo.Count > 0)
                    {
                        resp.Situacao = 3;
                        resp.Item = new ListaMensagemRetorno();
                        ((ListaMensagemRetorno)resp.Item).MensagemRetorno = new tcMensagemRetorno[1];
                        ((ListaMensagemRetorno)resp.Item).MensagemRetorno[0] = new tcMensagemRetorno();
                        ((ListaMensagemRetorno)resp.Item).MensagemRetorno[0].Codigo = codigo[0].InnerText;
                        ((ListaMensagemRetorno)resp.Item).MensagemRetorno[0].Mensagem = mensagem[0].InnerText;
                        ((ListaMensagemRetorno)resp.Item).MensagemRetorno[0].Correcao = correcao[0].InnerText;
                    }

                }

                Log.WriteLine("Situacao:" + resp.Situacao);
                if (resp.Situacao == 4)
                {
                    XmlNodeList codigoVerificacao = null;
                    resp.Item = new ConsultarLoteRpsRespostaListaNfse();
                    ConsultarLoteRpsRespostaListaNfse respDentro = new ConsultarLoteRpsRespostaListaNfse();
                    respDentro.CompNfse = new tcCompNfse[1];
                    respDentro.CompNfse[0] = (new tcCompNfse());
                    respDentro.CompNfse[0].Nfse = new tcNfse();
                    respDentro.CompNfse[0].Nfse.InfNfse = new tcInfNfse();

                    // COD, matched in any namespace, supplies a first Numero. It is also recorded
                    // in '<id>.cod.<COD>', whose only line is the query's protocol, linking that
                    // code to the RPS record. An existing file of that name is deleted first.
                    XmlNodeList COD = xmldoc.GetElementsByTagName("COD", "*");
                    if (COD != null && COD.Count > 0)
                    {
                        respDentro.CompNfse[0].Nfse.InfNfse.Numero = COD[0].InnerText;

                        nomearquivo = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + ".cod." + COD[0].InnerText;

                        string caminhoCod = CaminhoLote(nomearquivo);

                        if (File.Exists(caminhoCod))
                        {
                            File.Delete(caminhoCod);
                        }

                        StreamWriter sarquivo2 = new StreamWriter(caminhoCod);
                        sarquivo2.WriteLine(envio.ConsultarLoteRpsEnvio.Protocolo);
                        sarquivo2.Close();
                    }

                    // GetElementsByTagName returns an empty list rather than null, so the block
                    // below runs whenever Situacao is 4. It reads index 0 of these lists, so the
                    // reply must carry Numero, IdentificacaoRps, Serie, Tipo, DataEmissao,
                    // Competencia, OptanteSimplesNacional and IncentivoFiscal.
                    XmlNodeList xNumero = xmldoc.GetElementsByTagName("Numero");
                    XmlNodeList rps = xmldoc.GetElementsByTagName("IdentificacaoRps");
                    XmlNodeList serieRps = xmldoc.GetElementsByTagName("Serie");
                    XmlNodeList tipoRps = xmldoc.GetElementsByTagName("Tipo");
                    XmlNodeList dataEmissao = xmldoc.GetElementsByTagName("DataEmissao");
                    XmlNodeList competencia = xmldoc.GetElementsByTagName("Competencia");
                    XmlNodeList optanteSimplesNacional = xmldoc.GetElementsByTagName("OptanteSimplesNacional");
                    XmlNodeList incentivo = xmldoc.GetElementsByTagName("IncentivoFiscal");

                    codigoVerificacao = xmldoc.GetElementsByTagName("CodigoVerificacao");

                    if (xNumero != null)
                    {
                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();

                        // Numero from the first Numero element overrides any value taken from COD.
                        // The RPS number is the first child of the first IdentificacaoRps, while
                        // Serie and Tipo are the first such elements anywhere in the reply.
                        respDentro.CompNfse[0].Nfse.InfNfse.Numero = xNumero[0].InnerText;
                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = rps[0].ChildNodes[0].InnerText;

                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = serieRps[0].InnerText;

                        string strEmi = dataEmissao[0].InnerText;
                        string strComp = competencia[0].InnerText;

                        respDentro.CompNfse[0].Nfse.InfNfse.DataEmissao = Convert.ToDateTime(strEmi);

                        // The zero date cannot be held in a DateTime, so a Competencia of
                        // '0000-00-00T00:00:00' is replaced by the emission date. Other texts go
                        // through Convert.ToDateTime with the current culture.
                        if (strComp == "0000-00-00T00:00:00")
                            respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia = Convert.ToDateTime(strEmi);
                        else
                            respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia = Convert.ToDateTime(strComp);

                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao =
                            respDentro.CompNfse[0].Nfse.InfNfse.DataEmissao;

                        string incent = incentivo[0].InnerText;
                        string optante = optanteSimplesNacional[0].InnerText;
                        string tRps = tipoRps[0].InnerText;


                        // Only the first character of each text is used. It becomes a digit by
                        // subtracting 48, the character code of '0': '1' (49) gives 1, '2' gives 2
                        // and '0' gives 0. A non-digit keeps its offset, so 'S' (83) gives 35, and
                        // '10' gives 1.
                        sbyte iIncent = (sbyte)incent[0];
                        sbyte itRps = (sbyte)tRps[0];
                        sbyte ioptante = (sbyte)optante[0];

                        iIncent = (sbyte)(iIncent - 48);
                        itRps = (sbyte)(itRps - 48);
                        ioptante = (sbyte)(ioptante - 48);

                        // A result of 0 or less for IncentivoFiscal or OptanteSimplesNacional is
                        // stored as 2, while Tipo keeps the computed value. IncentivoFiscal text
                        // '0' gives 0 and is stored as 2; '1' stays 1.
                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal
                            = iIncent > 0 ? iIncent : sbyte.Parse("2");

                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional
                            = ioptante > 0 ? ioptante : sbyte.Parse("2");

                        respDentro.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo
                            = itRps;

                    }

                    // CodigoVerificacao is optional here and is copied only when the reply has
                    // one.
                    if (codigoVerificacao != null && codigoVerificacao.Count > 0)
                    {
                        respDentro.CompNfse[0].Nfse.InfNfse.CodigoVerificacao = codigoVerificacao[0].InnerText;
                    }

                    resp.Item = respDentro;
                }
            }

            // Serialises resp to the generic format with the same buffer-and-rewind steps used for
            // requests.
            MemoryStream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
            serializer.Serialize(stream, resp);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);

            resposta = Encoding.UTF8.GetString(bytes);
            // Removes the OptanteSimplesNacional and IncentivoFiscal elements whose text is
            // exactly 0. The match is on literal text, so an element with an attribute or extra
            // whitespace is not removed.
            resposta = resposta.Replace("<OptanteSimplesNacional>0</OptanteSimplesNacional>", "");
            resposta = resposta.Replace("<IncentivoFiscal>0</IncentivoFiscal>", "");
        }

        /// <summary>
        /// Round-trips an RPS query through the typed classes. It converts and serialises the
        /// request, validates it without signing and sends it. It then patches zero dates in the
        /// reply text, deserialises into the service's reply type, converts with
        /// ConverteConsultarNfseRpsResposta and serialises the generic result into resposta.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_4rsistemas BeltaroConsultarNfseRps " + VERSAO);

            //Converte o objeto para o formato da prefeitura.
            nfse_4rsistemas.ConsultarNfseRpsEnvio consulta;
            consulta = ConverteConsultarNfseRpsEnvio(envio);

            //Gera o XML em uma string.
            Stream stream = new MemoryStream(512000);
            // Same serialisation steps as the send methods; the request is validated but never
            // signed.
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_4rsistemas.ConsultarNfseRpsEnvio));
            serializer.Serialize(stream, consulta);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string xml = Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            //Valida o xml da consulta
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xml);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_4rsistemas.xsd", xmldoc);

            //Envia a consulta para a Prefeitura
            proxy_consultarnfseporrps.ConsultarNfsePorRps cons_nfsem = new proxy_consultarnfseporrps.ConsultarNfsePorRps();
            proxy_caconsultarnfseporrps.hConsultarNfsePorRps hcons_nfsem = new proxy_caconsultarnfseporrps.hConsultarNfsePorRps();
            string retorno = "";

            if (envio.Ambiente.Equals("p"))
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    cons_nfsem.Url = url + "aconsultarnfseporrps.aspx?wsdl";
                else
                    cons_nfsem.Url = url + "aconsultarnfseporrps.aspx";
                Log.WriteLine("URL:" + cons_nfsem.Url);
                if (url.StartsWith("https"))
                {
                    cons_nfsem.ClientCertificates.Add(certificado);
                }

                retorno = cons_nfsem.Execute(xml);
            }
            else
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    hcons_nfsem.Url = url + "ahconsultarnfseporrps.aspx?wsdl";
                else
                    hcons_nfsem.Url = url + "ahconsultarnfseporrps.aspx";
                Log.WriteLine("URL:" + hcons_nfsem.Url);
                if (url.StartsWith("https"))
                {
                    hcons_nfsem.ClientCertificates.Add(certificado);
                }

                retorno = hcons_nfsem.Execute(xml);

            }

            Log.WriteLine("RESPOSTA\r\n" + retorno);


            XmlDocument xRetorno = new XmlDocument();
            // The reply is parsed here only to find its first DataEmissao. A failure here, or in
            // Deserialize below, leaves the method with resposta unassigned.
            xRetorno.LoadXml(retorno);

            XmlNodeList xDataEmissao = null;
            xDataEmissao = xRetorno.GetElementsByTagName("DataEmissao");

            // Every '0000-00-00T00:00:00' in the raw text is replaced by the first DataEmissao
            // text, because a DateTime field cannot hold year 0 or month 0. When the reply has no
            // DataEmissao the zeros stay, and deserialising a DateTime field that holds them
            // fails.
            if (xDataEmissao.Count > 0)
                retorno = retorno.Replace("0000-00-00T00:00:00", xDataEmissao[0].InnerText);
            // The patched text is written to a new stream and rewound, so Deserialize reads it
            // from the start.
            stream = new MemoryStream(512000);
            byte[] byteArray = Encoding.UTF8.GetBytes(retorno);
            stream.Write(byteArray, 0, byteArray.Length);
            stream.Seek(0, SeekOrigin.Begin);

            //Converte a Resposta de Consulta na prefeitura, para o formato do gerenciador.
            serializer = new XmlSerializer(typeof(nfse_4rsistemas.ConsultarNfseRpsResposta));

            nfse_4rsistemas.ConsultarNfseRpsResposta resp = (nfse_4rsistemas.ConsultarNfseRpsResposta)serializer.Deserialize(stream);

            nfsetipos.ConsultarNfseRpsResposta respDentro;
            respDentro = ConverteConsultarNfseRpsResposta(resp);

            //Retorna a string da consulta.
            stream = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            serializer.Serialize(stream, respDentro);
            stream.Seek(0, SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = Encoding.UTF8.GetString(bytes);
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Answers a range query for a single NFS-e. Only NumeroNfseFinal is used: normalised by
        /// retornaNumeroNfse and joined to the provider id, '0042' opens the record '&lt;id&gt;.42'
        /// written at send time. The RPS identification from that record drives a
        /// ConsultarNfseRpsEnvio. The reply becomes a ConsultarNfseFaixaResposta built as text, or
        /// a message list. If it holds neither Numero nor MensagemRetorno, resposta keeps whatever
        /// value the caller passed in.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_4rsistemas BeltaroConsultarNfse " + VERSAO);

            BeltaroConsultarNfseRpsEnvio consulta = new BeltaroConsultarNfseRpsEnvio();

            //lendo o arquivo do numero

            string numeroNfse = retornaNumeroNfse(envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal);

            string nomearquivo = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + numeroNfse;

            // Same four-line record layout as the send methods write, read in the same order.
            StreamReader sarquivo1 = new StreamReader(CaminhoLote(nomearquivo));
            string nota = sarquivo1.ReadLine();
            string serie = sarquivo1.ReadLine();
            string tipo = sarquivo1.ReadLine();
            string numero = sarquivo1.ReadLine();
            sarquivo1.Close();

            // Same request text as in BeltaroConsultarLoteRps, with Prestador taken from
            // ConsultarNfseFaixaEnvio.
            string xml = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>" +
                        "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<IdentificacaoRps>" +
                                "<Numero>" + nota + "</Numero>" +
                                "<Serie>" + serie + "</Serie>" +
                                "<Tipo>" + tipo + "</Tipo>" +
                            "</IdentificacaoRps>" +
                            "<Prestador>" +
                                "<CpfCnpj>" +
                                    "<Cnpj>" + envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "</Cnpj>" +
                                "</CpfCnpj>" +
                                "<InscricaoMunicipal>" + envio.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal + "</InscricaoMunicipal>" +
                            "</Prestador>" +
                        "</ConsultarNfseRpsEnvio>";

            //Valida o xml da consulta
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xml);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_4rsistemas.xsd", xmldoc);

            //Envia a string gerada para a Prefeitura
            proxy_consultarnfseporrps.ConsultarNfsePorRps cons_nfsem = new proxy_consultarnfseporrps.ConsultarNfsePorRps();
            proxy_caconsultarnfseporrps.hConsultarNfsePorRps hcons_nfsem = new proxy_caconsultarnfseporrps.hConsultarNfsePorRps();

            string retorno;

            if (envio.Ambiente.Equals("p"))
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    cons_nfsem.Url = url + "aconsultarnfseporrps.aspx?wsdl";
                else
                    cons_nfsem.Url = url + "aconsultarnfseporrps.aspx";
                Log.WriteLine("URL:" + cons_nfsem.Url);
                if (url.StartsWith("https"))
                {
                    cons_nfsem.ClientCertificates.Add(certificado);
                }

                retorno = cons_nfsem.Execute(xml);
            }
            else
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    hcons_nfsem.Url = url + "ahconsultarnfseporrps.aspx?wsdl";
                else
                    hcons_nfsem.Url = url + "ahconsultarnfseporrps.aspx";
                Log.WriteLine("URL_Homologação:" + hcons_nfsem.Url);
                if (url.StartsWith("https"))
                {
                    hcons_nfsem.ClientCertificates.Add(certificado);
                }

                retorno = hcons_nfsem.Execute(xml);
            }

            Log.WriteLine("RESPOSTA\r\n" + retorno);

            try
            {
                xmldoc.LoadXml(retorno);
            }
            catch
            {
                throw;
            }

            // Numero, CodigoVerificacao and DataEmissao are matched by local name in any
            // namespace. IdentificacaoRps, Serie and Tipo are matched by qualified name only, so a
            // reply with prefixed elements finds the first three but not the others.
            XmlNodeList nnnumero = xmldoc.GetElementsByTagName("Numero", "*");
            XmlNodeList ncodigo = xmldoc.GetElementsByTagName("CodigoVerificacao", "*");
            XmlNodeList dataemissao = xmldoc.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList rps = xmldoc.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList serieRps = xmldoc.GetElementsByTagName("Serie");
            XmlNodeList tipoRps = xmldoc.GetElementsByTagName("Tipo");

            // Success needs only a Numero, but the text below reads index 0 of all six lists. A
            // reply lacking CodigoVerificacao, IdentificacaoRps, Serie or Tipo therefore throws
            // and leaves resposta unchanged.
            if (nnnumero != null && nnnumero.Count > 0)
            {
                // The first DataEmissao is reused for the NFS-e date, the RPS date and
                // Competencia, and the RPS Status is written as 0.
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse>" +
                           "<Numero>" + nnnumero[0].InnerText + "</Numero>" +
                           "<CodigoVerificacao>" + ncodigo[0].InnerText + "</CodigoVerificacao>" +
                           "<DataEmissao>" + dataemissao[0].InnerText + "</DataEmissao>" +
                           "<DeclaracaoPrestacaoServico>" +
                           "<InfDeclaracaoPrestacaoServico>" +
                           "<Rps>" +
                           "<IdentificacaoRps>" +
                           "<Numero>" + rps[0].ChildNodes[0].InnerText + "</Numero>" +
                           "<Serie>" + serieRps[0].InnerText + "</Serie>" +
                           "<Tipo>" + tipoRps[0].InnerText + "</Tipo>" +
                           "</IdentificacaoRps>" +
                           "<DataEmissao>" + dataemissao[0].InnerText + "</DataEmissao> <Status>0</Status>" +
                           "</Rps>" +
                           "<Competencia>" + dataemissao[0].InnerText + "</Competencia>" +
                           "</InfDeclaracaoPrestacaoServico>" +
                           "</DeclaracaoPrestacaoServico>" +
                           "</InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
            }
            else
            {
                // Only the first MensagemRetorno, in any namespace, is used.
                // ConverteInconsistencias turns it into one E99 message whose text lists its
                // children, for example 'Codigo:X\r\nMensagem:Y\r\n'.
                XmlNodeList MensagemRetorno = xmldoc.GetElementsByTagName("MensagemRetorno", "*");
                if (MensagemRetorno != null && MensagemRetorno.Count > 0)
                {

                    nfsetipos.ConsultarNfseFaixaResposta respDentro = new ConsultarNfseFaixaResposta();
                    respDentro.Item = new ListaMensagemRetorno();
                    ConverteInconsistencias(MensagemRetorno[0], (ListaMensagemRetorno)respDentro.Item);

                    //Retorna a string da consulta.
                    MemoryStream stream = new MemoryStream(512000);
                    XmlSerializer serializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
                    serializer.Serialize(stream, respDentro);
                    stream.Seek(0, SeekOrigin.Begin);
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    resposta = Encoding.UTF8.GetString(bytes);
                }
            }
        }

        /// <summary>
        /// Cancels an NFS-e. The request is converted, its InfPedidoCancelamento is signed when a
        /// certificate is given, and it is validated and sent. The 'formataRespostaCancelamento'
        /// setting for the provider id then decides the reply. Exactly 'sim' returns the service
        /// XML as edited by formataRespostaCancelamento. Anything else deserialises the reply and
        /// converts it to the generic CancelarNfseResposta.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Unlike adicionaWSDL, this setting is trimmed but not lower-cased, so 'Sim' takes the
            // conversion path.
            string formataResposta = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "formataRespostaCancelamento").Trim();
            #region PASSO Z: ENVIO DA INFORMAÇÃO DE CANCELAMENTO
            Log.WriteLine("plugin_4rsistemas BeltaroCancelarNfse " + VERSAO);

            //Converte o objeto para o formato da prefeitura.
            nfse_4rsistemas.CancelarNfseEnvio cancelarNfseEnvio;
            // The converter passes the NFS-e number through retornaNumeroNfse, so a long prefixed
            // number goes out as its plain integer.
            cancelarNfseEnvio = ConverteCancelarNfseEnvio(envio);

            //Gera o XML em uma string.
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_4rsistemas.CancelarNfseEnvio));
            serializer.Serialize(stream, cancelarNfseEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string xml = Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            //Assina o xml da consulta, se certificado estiver neste formato
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xml);

            if (certificado != null)
            {
                // xml is refreshed only when signing happens. Without a certificate the serialised
                // text is sent as it was, and validation still runs on the unsigned DOM.
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmldoc);
                xml = xmldoc.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + xml);

            //Valida o xml da consulta
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_4rsistemas.xsd", xmldoc);

            proxy_cancelarnfse.CancelarNfse servico = new proxy_cancelarnfse.CancelarNfse();
            proxy_acancelarnfse.hCancelarNfse servico2 = new proxy_acancelarnfse.hCancelarNfse();

            string retorno = "";
            // Production and homologation use the acancelarnfse or ahcancelarnfse page, with the
            // same '?wsdl' and certificate rules as the other operations.
            if (envio.Ambiente.Equals("p"))
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    servico.Url = url + "acancelarnfse.aspx?wsdl";
                else
                    servico.Url = url + "acancelarnfse.aspx";
                Log.WriteLine("URL:" + servico.Url);
                if (url.StartsWith("https"))
                {
                    servico.ClientCertificates.Add(certificado);
                }

                retorno = servico.Execute(xml);
            }
            else
            {
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "adicionaWSDL").Trim().ToLower().Equals("sim"))
                    servico2.Url = url + "ahcancelarnfse.aspx?wsdl";
                else
                    servico2.Url = url + "ahcancelarnfse.aspx";
                Log.WriteLine("URL:" + servico2.Url);
                if (url.StartsWith("https"))
                {
                    servico2.ClientCertificates.Add(certificado);
                }

                retorno = servico2.Execute(xml);
            }

            Log.WriteLine("RESPOSTA\r\n" + retorno);
            #endregion FIM DO PASSO Z
            if (formataResposta.Equals("sim"))
            {
                resposta = formataRespostaCancelamento(retorno);
            }
            else
            {
                //Converte a Resposta de Consulta na prefeitura, para o formato do gerenciador.
                stream = new MemoryStream(512000);
                // The reply text is fed back through a rewound stream for deserialising into the
                // service's CancelarNfseResposta.
                byte[] byteArray = Encoding.UTF8.GetBytes(retorno);
                stream.Write(byteArray, 0, byteArray.Length);
                stream.Seek(0, SeekOrigin.Begin);

                serializer = new XmlSerializer(typeof(nfse_4rsistemas.CancelarNfseResposta));

                // Deserialize throws when the reply does not fit the service's type, leaving
                // resposta unassigned. The provider id passed to the converter fills a blank
                // CpfCnpj in the confirmation.
                nfse_4rsistemas.CancelarNfseResposta resp = (nfse_4rsistemas.CancelarNfseResposta)serializer.Deserialize(stream);

                nfsetipos.CancelarNfseResposta respDentro;
                respDentro = ConverteCancelarNfseResposta(resp, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);

                //Retorna a string da consulta.
                stream = new MemoryStream(512000);
                serializer = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
                serializer.Serialize(stream, respDentro);
                stream.Seek(0, SeekOrigin.Begin);
                bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);

                resposta = Encoding.UTF8.GetString(bytes);
            }

            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            String retorno = "";

            return retorno;
        }

        /// <summary>
        /// Copies a generic lot into the service's EnviarLoteRpsSincronoEnvio field by field. Along
        /// the way it applies the service's rules on dates, ISS retention, incidence municipality,
        /// the tomador's registration, and when to send Aliquota and ValorIss.
        /// orig.ComplementoLote.DadosPrestador.Endereco must be present, because its
        /// CodigoMunicipio decides two of those rules.
        /// </summary>
        public nfse_4rsistemas.EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_4rsistemas.EnviarLoteRpsSincronoEnvio dest = new nfse_4rsistemas.EnviarLoteRpsSincronoEnvio();
            dest.LoteRps = new nfse_4rsistemas.tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_4rsistemas.tcCpfCnpj();
            // Cnpj maps to Cnpj; every other choice maps to Cpf.
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_4rsistemas.ItemChoiceType.Cnpj : nfse_4rsistemas.ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            //Converte Lote RPS
            dest.LoteRps.ListaRps = new nfse_4rsistemas.tcLoteRpsListaRps();
            // The loop bound is QuantidadeRps, and orig's ListaRps is indexed with the same
            // counter, so QuantidadeRps must not exceed that list's length or the index throws.
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps.Rps = new nfse_4rsistemas.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps.Rps.InfDeclaracaoPrestacaoServico = new nfse_4rsistemas.tcInfDeclaracaoPrestacaoServico();

                nfse_4rsistemas.tcInfDeclaracaoPrestacaoServico destInfDecl = dest.LoteRps.ListaRps.Rps.InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origInfDecl = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                destInfDecl.Rps = new nfse_4rsistemas.tcInfRps();
                nfse_4rsistemas.tcInfRps destInfRps = destInfDecl.Rps;
                nfsetipos.tcInfRps origInfRps = origInfDecl.Rps;

                string data = (origInfDecl.Competencia.ToString("dd/MM/yyyy"));
                System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.InvariantCulture;
                // The text is rebuilt from separate parts joined by literal slashes. In a custom
                // format '/' stands for the current culture's date separator, which the invariant
                // ParseExact below might not accept. The round trip keeps only the date, so a
                // value at 14:30 becomes the same day at 00:00.
                data = origInfDecl.Competencia.ToString("dd") + "/" + origInfDecl.Competencia.ToString("MM") + "/" + origInfDecl.Competencia.ToString("yyyy");
                destInfDecl.Competencia = DateTime.ParseExact(data, "dd/MM/yyyy", provider);
                destInfDecl.Servico = new nfse_4rsistemas.tcDadosServico();
                nfse_4rsistemas.tcDadosServico destInfServ = destInfDecl.Servico;
                nfsetipos.tcDadosServico origInfServ = origInfDecl.Servico;

                //INFORMAÇÕES DO RPS DECLARADO
                destInfRps.Id = origInfRps.Id;
                destInfRps.IdentificacaoRps = new nfse_4rsistemas.tcIdentificacaoRps();
                destInfRps.IdentificacaoRps.Numero = origInfRps.IdentificacaoRps.Numero;
                destInfRps.IdentificacaoRps.Serie = origInfRps.IdentificacaoRps.Serie;
                destInfRps.IdentificacaoRps.Tipo = origInfRps.IdentificacaoRps.Tipo;
                data = origInfRps.DataEmissao.ToString("dd/MM/yyyy");
                // Same rebuild for the RPS DataEmissao, which also loses its time of day.
                data = origInfRps.DataEmissao.ToString("dd") + "/" + origInfRps.DataEmissao.ToString("MM") + "/" + origInfRps.DataEmissao.ToString("yyyy");
                destInfRps.DataEmissao = DateTime.ParseExact(data, "dd/MM/yyyy", provider);
                destInfRps.Status = origInfRps.Status;
                // RpsSubstituido here, and Intermediario further down, are always left out of the
                // request.
                destInfRps.RpsSubstituido = null;
                destInfDecl.RegimeEspecialTributacaoSpecified = origInfDecl.RegimeEspecialTributacaoSpecified;
                destInfDecl.RegimeEspecialTributacao = origInfDecl.RegimeEspecialTributacao;
                destInfDecl.OptanteSimplesNacional = origInfDecl.OptanteSimplesNacional;
                destInfDecl.IncentivoFiscal = origInfDecl.IncentivoFiscal;

                //INFORMAÇÕES DO SERVIÇO DECLARADO
                destInfServ.Valores = new nfse_4rsistemas.tcValoresDeclaracaoServico();
                nfse_4rsistemas.tcValoresDeclaracaoServico destInfServVal = destInfServ.Valores;
                nfsetipos.tcValoresDeclaracaoServico origInfServVal = origInfServ.Valores;

                //INFORMAÇÕES DO SERVIÇO DECLARADO - VALORES DO SERVICO
                destInfServVal.ValorServicos = origInfServVal.ValorServicos;
                destInfServVal.ValorDeducoes = origInfServVal.ValorDeducoes;
                destInfServVal.ValorDeducoesSpecified = origInfServVal.ValorDeducoesSpecified;
                destInfServVal.ValorPis = origInfServVal.ValorPis;
                destInfServVal.ValorPisSpecified = origInfServVal.ValorPisSpecified;
                destInfServVal.ValorCofins = origInfServVal.ValorCofins;
                destInfServVal.ValorCofinsSpecified = origInfServVal.ValorCofinsSpecified;
                destInfServVal.ValorInss = origInfServVal.ValorInss;
                destInfServVal.ValorInssSpecified = origInfServVal.ValorInssSpecified;
                destInfServVal.ValorIr = origInfServVal.ValorIr;
                destInfServVal.ValorIrSpecified = origInfServVal.ValorIrSpecified;
                destInfServVal.ValorCsll = origInfServVal.ValorCsll;
                destInfServVal.ValorCsllSpecified = origInfServVal.ValorCsllSpecified;
                destInfServVal.OutrasRetencoes = origInfServVal.OutrasRetencoes;
                destInfServVal.OutrasRetencoesSpecified = origInfServVal.OutrasRetencoesSpecified;
                destInfServVal.DescontoIncondicionado = origInfServVal.DescontoIncondicionado;
                destInfServVal.DescontoIncondicionadoSpecified = origInfServVal.DescontoIncondicionadoSpecified;
                destInfServVal.DescontoCondicionado = origInfServVal.DescontoCondicionado;
                destInfServVal.DescontoCondicionadoSpecified = origInfServVal.DescontoCondicionadoSpecified;


                //INFORMAÇÕES DO SERVIÇO DECLARADO  - OUTRAS INFORMAÇÕES
                destInfServ.IssRetido = origInfServ.IssRetido;
                // With IssRetido equal to 1 the responsible party is always sent: the original
                // ResponsavelRetencao when it is above 0, otherwise 1. For any other IssRetido,
                // ResponsavelRetencaoSpecified stays false and the element is omitted.
                if (destInfServ.IssRetido == 1)
                {
                    destInfServ.ResponsavelRetencaoSpecified = true;
                    if (origInfServ.ResponsavelRetencao > 0)
                        destInfServ.ResponsavelRetencao = origInfServ.ResponsavelRetencao;
                    else
                        destInfServ.ResponsavelRetencao = 1;
                }
                // Item, CNAE, municipal tax code, description, service municipality,
                // ExigibilidadeISS and process number are copied as they stand.
                destInfServ.ItemListaServico = origInfServ.ItemListaServico;
                destInfServ.CodigoCnaeSpecified = origInfServ.CodigoCnaeSpecified;
                destInfServ.CodigoCnae = origInfServ.CodigoCnae;
                destInfServ.CodigoTributacaoMunicipio = origInfServ.CodigoTributacaoMunicipio;
                destInfServ.Discriminacao = origInfServ.Discriminacao;
                destInfServ.CodigoMunicipio = origInfServ.CodigoMunicipio;
                destInfServ.ExigibilidadeISS = origInfServ.ExigibilidadeISS;
                // MunicipioIncidencia is sent only when ExigibilidadeISS is 1, 6 or 7, and then
                // carries the service's CodigoMunicipio rather than the original
                // MunicipioIncidencia. ExigibilidadeISS 6 with CodigoMunicipio 1234567 sends
                // MunicipioIncidencia 1234567.
                destInfServ.MunicipioIncidenciaSpecified = false;
                if (origInfServ.ExigibilidadeISS == 1 || origInfServ.ExigibilidadeISS == 6 || origInfServ.ExigibilidadeISS == 7)
                {
                    destInfServ.MunicipioIncidenciaSpecified = true;
                    destInfServ.MunicipioIncidencia = origInfServ.CodigoMunicipio;
                }
                destInfServ.NumeroProcesso = origInfServ.NumeroProcesso;

                //INFORMAÇÕES DO PRESTADOR DECLARADO
                destInfDecl.Prestador = new nfse_4rsistemas.tcIdentificacaoPrestador();
                destInfDecl.Prestador.CpfCnpj = new nfse_4rsistemas.tcCpfCnpj();
                // The provider inside each declaration keeps its own Cpf or Cnpj choice from the
                // generic data.
                destInfDecl.Prestador.CpfCnpj.ItemElementName = (origInfDecl.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_4rsistemas.ItemChoiceType.Cnpj : nfse_4rsistemas.ItemChoiceType.Cpf;
                destInfDecl.Prestador.CpfCnpj.Item = origInfDecl.Prestador.CpfCnpj.Item;
                destInfDecl.Prestador.InscricaoMunicipal = origInfDecl.Prestador.InscricaoMunicipal;

                //INFORMAÇÕES DO TOMADOR DECLARADO
                destInfDecl.Tomador = new nfse_4rsistemas.tcDadosTomador();
                // destInfDecl.Tomador is created before this test, so it stays as an empty object
                // when orig has no tomador.
                if (origInfDecl.Tomador != null)
                {
                    nfse_4rsistemas.tcDadosTomador destTomador = destInfDecl.Tomador;
                    nfsetipos.tcDadosTomador origTomador = origInfDecl.Tomador;

                    if (origTomador.IdentificacaoTomador != null)
                    {
                        destTomador.IdentificacaoTomador = new nfse_4rsistemas.tcIdentificacaoTomador();

                        if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTomador.IdentificacaoTomador.CpfCnpj = new nfse_4rsistemas.tcCpfCnpj();
                            destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_4rsistemas.ItemChoiceType.Cnpj : nfse_4rsistemas.ItemChoiceType.Cpf;
                            destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        // The tomador's InscricaoMunicipal is passed only when its address has the
                        // same CodigoMunicipio as the provider's address in ComplementoLote. With
                        // no address it is dropped.
                        if (origTomador.Endereco != null && origTomador.Endereco.CodigoMunicipio == orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                            destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    destTomador.RazaoSocial = origTomador.RazaoSocial;

                    // When an address exists, its fields are copied as they stand.
                    if (origTomador.Endereco != null)
                    {
                        destTomador.Endereco = new nfse_4rsistemas.tcEndereco();
                        destTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                        destTomador.Endereco.Numero = origTomador.Endereco.Numero;
                        destTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                        destTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                        destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                        destTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                        destTomador.Endereco.Uf = origTomador.Endereco.Uf;
                        destTomador.Endereco.CodigoPaisSpecified = origTomador.Endereco.CodigoPaisSpecified;
                        destTomador.Endereco.Cep = origTomador.Endereco.Cep;
                        // CodigoPais, on both the service and the address, is copied only for a
                        // tomador whose Uf is 'EX'.
                        if (destTomador.Endereco.Uf == "EX")
                        {
                            destInfServ.CodigoPais = origInfServ.CodigoPais;
                            destTomador.Endereco.CodigoPais = origTomador.Endereco.CodigoPais;
                        }
                    }

                    if (origTomador.Contato != null)
                    {
                        destTomador.Contato = new nfse_4rsistemas.tcContato();
                        destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                        destTomador.Contato.Email = origTomador.Contato.Email;
                    }
                }

                //INTERMEDIARIO
                destInfDecl.Intermediario = null;

                // Aliquota and ValorIss are sent when the service municipality differs from the
                // provider's, or when OptanteSimplesNacional is 1 and IssRetido is 1. Otherwise
                // their Specified flags stay false and both are left out.
                if (orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio != origInfServ.CodigoMunicipio)
                {
                    destInfServVal.Aliquota = origInfServVal.Aliquota;
                    destInfServVal.AliquotaSpecified = true;
                    destInfServVal.ValorIss = origInfServVal.ValorIss;
                    destInfServVal.ValorIssSpecified = true;
                }

                if (destInfDecl.OptanteSimplesNacional == 1 && destInfServ.IssRetido == 1)
                {
                    destInfServVal.Aliquota = origInfServVal.Aliquota;
                    destInfServVal.AliquotaSpecified = true;
                    destInfServVal.ValorIss = origInfServVal.ValorIss;
                    destInfServVal.ValorIssSpecified = true;
                }
            }

            //Retorna o XML convertido.
            return dest;
        }

        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_4rsistemas.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_4rsistemas.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else
                {
                    if (orig.ItemsElementName[i] == nfse_4rsistemas.ItemsChoiceType3.DataRecebimento)
                    {
                        dest.ItemsElementName[i] = ItemsChoiceType3.DataRecebimento;
                        dest.Items[i] = orig.Items[i];
                    }
                    else
                    {
                        if (orig.ItemsElementName[i] == nfse_4rsistemas.ItemsChoiceType3.Protocolo)
                        {
                            dest.ItemsElementName[i] = ItemsChoiceType3.Protocolo;
                            dest.Items[i] = orig.Items[i];

                            protocolo = (String)orig.Items[i];

                        }
                        else
                        {
                            if (orig.ItemsElementName[i] == nfse_4rsistemas.ItemsChoiceType3.ListaMensagemRetorno)
                            {
                                dest.ItemsElementName[i] = ItemsChoiceType3.ListaMensagemRetorno;
                                dest.Items[i] = new ListaMensagemRetorno();
                                ConverteListaMensagemRetorno((nfse_4rsistemas.ListaMensagemRetorno)orig.Items[i], (ListaMensagemRetorno)dest.Items[i]);
                            }
                        }
                    }
                }
            }

            return dest;
        }

        public nfse_4rsistemas.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {

            //lendo o arquivo do Protocolo
            string nomearquivo = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + orig.ConsultarLoteRpsEnvio.Protocolo;

            StreamReader sarquivo1 = new StreamReader(CaminhoLote(nomearquivo));
            string nota = sarquivo1.ReadLine();
            string serie = sarquivo1.ReadLine();
            string tipo = sarquivo1.ReadLine();
            string numero = sarquivo1.ReadLine();
            string cnpjPrestador = sarquivo1.ReadLine();
            string inscMunicipal = sarquivo1.ReadLine();
            string lote = sarquivo1.ReadLine();
            sarquivo1.Close();

            nfse_4rsistemas.ConsultarNfseRpsEnvio dest = new nfse_4rsistemas.ConsultarNfseRpsEnvio();
            dest.IdentificacaoRps = new nfse_4rsistemas.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = nota;
            dest.IdentificacaoRps.Serie = serie;
            dest.IdentificacaoRps.Tipo = (sbyte)Int32.Parse(tipo);
            dest.Prestador = new nfse_4rsistemas.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_4rsistemas.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_4rsistemas.ItemChoiceType.Cnpj : nfse_4rsistemas.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            nfse_4rsistemas.ConsultarLoteRpsEnvio dest2 = new nfse_4rsistemas.ConsultarLoteRpsEnvio();
            return dest2;
        }

        /// <summary>
        /// Maps the service's lot-query reply to the generic type. orig.Item must not be null,
        /// because its type is tested directly. A message list is copied, and a lot message list is
        /// copied with its RPS identifications. From an NFS-e list only the first CompNfse is
        /// converted, tagged with versao '2.00'.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_4rsistemas.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = orig.Situacao;
            if (orig.Item.GetType() == typeof(nfse_4rsistemas.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_4rsistemas.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_4rsistemas.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_4rsistemas.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else
            {
                if (orig.Item.GetType() == typeof(nfse_4rsistemas.ConsultarLoteRpsRespostaListaNfse))
                {
                    dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                    nfsetipos.tcCompNfse[] destListaCompNfse;
                    destListaCompNfse = new tcCompNfse[1];
                    destListaCompNfse[0] = new nfsetipos.tcCompNfse();

                    nfse_4rsistemas.ConsultarLoteRpsRespostaListaNfse origListaNfse;
                    origListaNfse = (nfse_4rsistemas.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                    destListaCompNfse[0].Nfse = new nfsetipos.tcNfse();
                    destListaCompNfse[0].Nfse.versao = "2.00";
                    destListaCompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                    nfse_4rsistemas.tcInfNfse origNfse;
                    origNfse = origListaNfse.CompNfse[0].Nfse.InfNfse;
                    nfsetipos.tcInfNfse destNfse;
                    destNfse = destListaCompNfse[0].Nfse.InfNfse;
                    ConverteNfse(origNfse, destNfse);
                    ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = destListaCompNfse;
                }
            }

            return dest;
        }

        /// <summary>
        /// Copies provider and RPS identification unchanged; Cnpj maps to Cnpj and any other choice
        /// to Cpf.
        /// </summary>
        public nfse_4rsistemas.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_4rsistemas.ConsultarNfseRpsEnvio dest = new nfse_4rsistemas.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_4rsistemas.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_4rsistemas.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_4rsistemas.ItemChoiceType.Cnpj : nfse_4rsistemas.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;

            dest.IdentificacaoRps = new nfse_4rsistemas.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Copies a message list, or converts the InfNfse of a single CompNfse with ConverteNfse.
        /// For any other Item type dest.Item stays null. orig.Item must not be null.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_4rsistemas.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_4rsistemas.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_4rsistemas.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_4rsistemas.tcCompNfse))
            {
                nfsetipos.tcCompNfse destCompNfse;
                destCompNfse = new nfsetipos.tcCompNfse();
                destCompNfse.Nfse = new tcNfse();
                destCompNfse.Nfse.InfNfse = new tcInfNfse();
                nfse_4rsistemas.tcInfNfse origNfse;
                origNfse = ((nfse_4rsistemas.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse destNfse;
                destNfse = destCompNfse.Nfse.InfNfse;
                ConverteNfse(origNfse, destNfse);
                dest.Item = destCompNfse;
            }

            return dest;

        }

        /// <summary>
        /// Copies provider, the NFS-e number range and the page as they stand. Unlike the cancel
        /// request, these numbers do not go through retornaNumeroNfse.
        /// </summary>
        public nfse_4rsistemas.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            nfse_4rsistemas.ConsultarNfseFaixaEnvio dest = new nfse_4rsistemas.ConsultarNfseFaixaEnvio();

            dest.Prestador = new nfse_4rsistemas.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_4rsistemas.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_4rsistemas.ItemChoiceType.Cnpj : nfse_4rsistemas.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;

            dest.Faixa = new nfse_4rsistemas.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;

            return dest;
        }

        /// <summary>
        /// Same shape as ConverteConsultarLoteRpsResponsta for range replies: messages are copied,
        /// and from an NFS-e list only the first CompNfse is converted, with versao '2.00'.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_4rsistemas.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_4rsistemas.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_4rsistemas.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_4rsistemas.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] destListaCompNfse;
                destListaCompNfse = new tcCompNfse[1];
                destListaCompNfse[0] = new nfsetipos.tcCompNfse();

                nfse_4rsistemas.ConsultarNfseFaixaRespostaListaNfse origListaNfse;
                origListaNfse = (nfse_4rsistemas.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                destListaCompNfse[0].Nfse = new nfsetipos.tcNfse();
                destListaCompNfse[0].Nfse.versao = "2.00";
                destListaCompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_4rsistemas.tcInfNfse origNfse;
                origNfse = origListaNfse.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse destNfse;
                destNfse = destListaCompNfse[0].Nfse.InfNfse;
                ConverteNfse(origNfse, destNfse);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = destListaCompNfse;
            }

            return dest;
        }

        /// <summary>
        /// Builds the cancel request. Id becomes text through ToString, and the NFS-e number is
        /// normalised by retornaNumeroNfse, so '123456700000042' becomes '42'. CodigoCancelamento
        /// is always marked as present.
        /// </summary>
        public nfse_4rsistemas.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            nfse_4rsistemas.CancelarNfseEnvio dest = new nfse_4rsistemas.CancelarNfseEnvio();
            dest.Pedido = new nfse_4rsistemas.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_4rsistemas.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id.ToString();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_4rsistemas.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_4rsistemas.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_4rsistemas.ItemChoiceType.Cnpj : nfse_4rsistemas.ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

            string numeroNfse;

            numeroNfse = retornaNumeroNfse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numeroNfse.Trim();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

            return dest;
        }

        /// <summary>
        /// Maps the cancel reply and copies a message list when there is one. A RetCancelamento
        /// without any NfseCancelamento returns dest with Item null. Otherwise only its first entry
        /// is converted, with versao '2.00'. That entry's Confirmacao must be present, because its
        /// Pedido and DataHora are read without a check.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_4rsistemas.CancelarNfseResposta orig, string cnpjPrestador)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_4rsistemas.ListaMensagemRetorno))
            {
                dest.Item = new ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_4rsistemas.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_4rsistemas.RetCancelamento))
            {
                nfse_4rsistemas.RetCancelamento origRetCanc;
                origRetCanc = (nfse_4rsistemas.RetCancelamento)orig.Item;
                if (origRetCanc.NfseCancelamento == null || origRetCanc.NfseCancelamento.Length == 0)
                    return dest;

                nfsetipos.RetCancelamento destRetCanc;
                destRetCanc = new RetCancelamento();
                destRetCanc.NfseCancelamento = new tcCancelamentoNfse[1];
                destRetCanc.NfseCancelamento[0] = new tcCancelamentoNfse();
                destRetCanc.NfseCancelamento[0].versao = "2.00";
                nfsetipos.tcConfirmacaoCancelamento destConfCanc;
                destConfCanc = new tcConfirmacaoCancelamento();
                nfse_4rsistemas.tcCancelamentoNfse origCanc;
                origCanc = origRetCanc.NfseCancelamento[0];
                nfse_4rsistemas.tcConfirmacaoCancelamento origConfCanc;
                origConfCanc = origCanc.Confirmacao;
                // The pedido is copied only when both Pedido and InfPedidoCancelamento are
                // present; DataHora is copied either way.
                if (origConfCanc.Pedido != null && origConfCanc.Pedido.InfPedidoCancelamento != null)
                {
                    destConfCanc.Pedido = new tcPedidoCancelamento();
                    destConfCanc.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    nfsetipos.tcInfPedidoCancelamento destInfPedidoCanc;
                    destInfPedidoCanc = destConfCanc.Pedido.InfPedidoCancelamento;
                    nfse_4rsistemas.tcInfPedidoCancelamento origInfPedidoCanc;
                    origInfPedidoCanc = origConfCanc.Pedido.InfPedidoCancelamento;
                    destInfPedidoCanc.Id = origInfPedidoCanc.Id;
                    destInfPedidoCanc.CodigoCancelamento = origInfPedidoCanc.CodigoCancelamento;
                    destInfPedidoCanc.CodigoCancelamentoSpecified = true;
                    if (origInfPedidoCanc.IdentificacaoNfse != null)
                    {
                        destInfPedidoCanc.IdentificacaoNfse = new tcIdentificacaoNfse();
                        if (origInfPedidoCanc.IdentificacaoNfse.CpfCnpj != null)
                        {
                            destInfPedidoCanc.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                            // The identification is always tagged Cnpj. An empty Item is filled
                            // with cnpjPrestador, the provider id taken from the caller's own
                            // request. A null Item is not equal to "" and stays null.
                            destInfPedidoCanc.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                            destInfPedidoCanc.IdentificacaoNfse.CpfCnpj.Item = origInfPedidoCanc.IdentificacaoNfse.CpfCnpj.Item;
                            if (destInfPedidoCanc.IdentificacaoNfse.CpfCnpj.Item == "")
                            {
                                destInfPedidoCanc.IdentificacaoNfse.CpfCnpj.Item = cnpjPrestador;
                            }
                        }
                        destInfPedidoCanc.IdentificacaoNfse.InscricaoMunicipal = origInfPedidoCanc.IdentificacaoNfse.InscricaoMunicipal;
                        destInfPedidoCanc.IdentificacaoNfse.CodigoMunicipio = origInfPedidoCanc.IdentificacaoNfse.CodigoMunicipio;
                        destInfPedidoCanc.IdentificacaoNfse.Numero = origInfPedidoCanc.IdentificacaoNfse.Numero;
                    }
                }
                destConfCanc.DataHora = origConfCanc.DataHora;
                destRetCanc.NfseCancelamento[0].Confirmacao = destConfCanc;
                dest.Item = destRetCanc;
            }

            return dest;
        }

        /// <summary>
        /// Copies Codigo, Mensagem and Correcao one to one. A null or empty source list leaves
        /// dest.MensagemRetorno as it was, which is null for a new dest.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_4rsistemas.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length != 0)
            {
                dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];
                for (int i = 0; i < orig.MensagemRetorno.Length; i++)
                {
                    dest.MensagemRetorno[i] = new tcMensagemRetorno();
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                    dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
                }
            }
        }

        /// <summary>
        /// Lot messages are copied with IdentificacaoRps, Codigo and Mensagem. Every source message
        /// must have an IdentificacaoRps, because it is read without a check.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_4rsistemas.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length != 0)
            {
                dest.MensagemRetorno = new tcMensagemRetornoLote[orig.MensagemRetorno.Length];
                for (int i = 0; i < orig.MensagemRetorno.Length; i++)
                {
                    dest.MensagemRetorno[i] = new tcMensagemRetornoLote();
                    dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                    dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                    dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                    dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                }
            }
        }

        /// <summary>
        /// Fills an existing generic InfNfse from the service's one. Optional blocks, such as
        /// ValoresNfse, the provider address, OrgaoGerador and DeclaracaoPrestacaoServico with its
        /// parts, are copied only when present. NfseSubstituida and OutrasInformacoes are always
        /// cleared.
        /// </summary>
        private void ConverteNfse(nfse_4rsistemas.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            // Only base, rate, ISS and net value are taken from ValoresNfse.
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            if (nfseOrig.EnderecoPrestadorServico != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.EnderecoPrestadorServico.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.EnderecoPrestadorServico.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.EnderecoPrestadorServico.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.EnderecoPrestadorServico.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.EnderecoPrestadorServico.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.EnderecoPrestadorServico.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.EnderecoPrestadorServico.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPais = nfseOrig.EnderecoPrestadorServico.CodigoPais;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseOrig.EnderecoPrestadorServico.CodigoPaisSpecified;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.EnderecoPrestadorServico.Cep;
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            if (nfseOrig.DeclaracaoPrestacaoServico != null)
            {
                nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
                nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();

                nfsetipos.tcInfDeclaracaoPrestacaoServico destInfDecl;
                destInfDecl = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
                nfse_4rsistemas.tcInfDeclaracaoPrestacaoServico origInfDecl;
                origInfDecl = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

                //INFORMAÇÕES DO rps DECLARADO
                destInfDecl.Rps = new nfsetipos.tcInfRps();
                destInfDecl.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                // Inside a declaration, Rps and its IdentificacaoRps must be present, because they
                // are read without a check.
                destInfDecl.Rps.IdentificacaoRps.Numero = origInfDecl.Rps.IdentificacaoRps.Numero;
                destInfDecl.Rps.IdentificacaoRps.Serie = origInfDecl.Rps.IdentificacaoRps.Serie;
                destInfDecl.Rps.IdentificacaoRps.Tipo = origInfDecl.Rps.IdentificacaoRps.Tipo;
                destInfDecl.Rps.DataEmissao = origInfDecl.Rps.DataEmissao;
                // Status is set to 1 whatever the service reported.
                destInfDecl.Rps.Status = 1;
                destInfDecl.Rps.RpsSubstituido = null;
                destInfDecl.Competencia = origInfDecl.Competencia;

                // Service values and their Specified flags are copied as the service reported
                // them, including Aliquota, ValorIss and MunicipioIncidencia, which the request
                // side decides for itself.
                if (origInfDecl.Servico != null)
                {
                    destInfDecl.Servico = new nfsetipos.tcDadosServico();
                    nfse_4rsistemas.tcDadosServico origServico;
                    origServico = origInfDecl.Servico;
                    nfsetipos.tcDadosServico destServico;
                    destServico = destInfDecl.Servico;

                    if (origServico.Valores != null)
                    {
                        destInfDecl.Servico.Valores = new tcValoresDeclaracaoServico();
                        nfse_4rsistemas.tcValoresDeclaracaoServico origValores;
                        origValores = origServico.Valores;
                        nfsetipos.tcValoresDeclaracaoServico destValores;
                        destValores = destServico.Valores;
                        destValores.ValorServicos = origValores.ValorServicos;
                        destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                        destValores.ValorDeducoes = origValores.ValorDeducoes;
                        destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                        destValores.ValorPis = origValores.ValorPis;
                        destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                        destValores.ValorCofins = origValores.ValorCofins;
                        destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                        destValores.ValorInss = origValores.ValorInss;
                        destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                        destValores.ValorIr = origValores.ValorIr;
                        destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                        destValores.ValorCsll = origValores.ValorCsll;
                        destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                        destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                        destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                        destValores.ValorIss = origValores.ValorIss;
                        destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                        destValores.Aliquota = origValores.Aliquota;
                        destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                        destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                        destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;
                        destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                    }

                    destServico.IssRetido = origServico.IssRetido;
                    destServico.ResponsavelRetencaoSpecified = origServico.ResponsavelRetencaoSpecified;
                    destServico.ResponsavelRetencao = origServico.ResponsavelRetencao;
                    destServico.ItemListaServico = origServico.ItemListaServico;
                    destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                    destServico.CodigoCnae = origServico.CodigoCnae;
                    destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                    destServico.Discriminacao = origServico.Discriminacao;
                    destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                    destServico.CodigoPais = origServico.CodigoPais;
                    destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                    destServico.MunicipioIncidenciaSpecified = origServico.MunicipioIncidenciaSpecified;
                    destServico.MunicipioIncidencia = origServico.MunicipioIncidencia;
                    destServico.NumeroProcesso = origServico.NumeroProcesso;
                }

                if (origInfDecl.Prestador != null)
                {
                    destInfDecl.Prestador = new tcIdentificacaoPrestador();
                    destInfDecl.Prestador.CpfCnpj = new tcCpfCnpj();
                    // The provider identification is always tagged Cnpj.
                    destInfDecl.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    destInfDecl.Prestador.CpfCnpj.Item = origInfDecl.Prestador.CpfCnpj.Item;
                    destInfDecl.Prestador.InscricaoMunicipal = origInfDecl.Prestador.InscricaoMunicipal;

                }

                if (origInfDecl.Tomador != null)
                {
                    destInfDecl.Tomador = new nfsetipos.tcDadosTomador();
                    if (origInfDecl.Tomador.IdentificacaoTomador != null)
                    {
                        destInfDecl.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                        // When IdentificacaoTomador exists, its CpfCnpj must exist too, because
                        // ItemElementName is read from it directly.
                        destInfDecl.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        destInfDecl.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origInfDecl.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_4rsistemas.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                        destInfDecl.Tomador.IdentificacaoTomador.CpfCnpj.Item = origInfDecl.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                        destInfDecl.Tomador.IdentificacaoTomador.InscricaoMunicipal = origInfDecl.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    destInfDecl.Tomador.RazaoSocial = origInfDecl.Tomador.RazaoSocial;
                    if (origInfDecl.Tomador.Endereco != null)
                    {
                        destInfDecl.Tomador.Endereco = new nfsetipos.tcEndereco();
                        destInfDecl.Tomador.Endereco.Endereco = origInfDecl.Tomador.Endereco.Endereco;
                        destInfDecl.Tomador.Endereco.Numero = origInfDecl.Tomador.Endereco.Numero;
                        destInfDecl.Tomador.Endereco.Complemento = origInfDecl.Tomador.Endereco.Complemento;
                        destInfDecl.Tomador.Endereco.Bairro = origInfDecl.Tomador.Endereco.Bairro;
                        destInfDecl.Tomador.Endereco.CodigoMunicipioSpecified = origInfDecl.Tomador.Endereco.CodigoMunicipioSpecified;
                        destInfDecl.Tomador.Endereco.CodigoMunicipio = origInfDecl.Tomador.Endereco.CodigoMunicipio;
                        destInfDecl.Tomador.Endereco.Uf = origInfDecl.Tomador.Endereco.Uf;
                        destInfDecl.Tomador.Endereco.CodigoPaisSpecified = origInfDecl.Tomador.Endereco.CodigoPaisSpecified;
                        destInfDecl.Tomador.Endereco.CodigoPais = origInfDecl.Tomador.Endereco.CodigoPais;
                        destInfDecl.Tomador.Endereco.Cep = origInfDecl.Tomador.Endereco.Cep.ToString();
                    }
                    if (origInfDecl.Tomador.Contato != null)
                    {
                        destInfDecl.Tomador.Contato = new nfsetipos.tcContato();
                        destInfDecl.Tomador.Contato.Email = origInfDecl.Tomador.Contato.Email;
                        destInfDecl.Tomador.Contato.Telefone = origInfDecl.Tomador.Contato.Telefone;
                    }
                }

                destInfDecl.Intermediario = null;
                destInfDecl.ConstrucaoCivil = null;
                // RegimeEspecialTributacao keeps its Specified flag only when its value is above
                // 0. OptanteSimplesNacional and IncentivoFiscal at 0 or below become 2, so 0
                // becomes 2 and 1 stays 1.
                destInfDecl.RegimeEspecialTributacaoSpecified = origInfDecl.RegimeEspecialTributacao > 0 ? origInfDecl.RegimeEspecialTributacaoSpecified : false;
                destInfDecl.RegimeEspecialTributacao = origInfDecl.RegimeEspecialTributacao;
                destInfDecl.OptanteSimplesNacional = origInfDecl.OptanteSimplesNacional > 0 ? origInfDecl.OptanteSimplesNacional : (sbyte)2;
                destInfDecl.IncentivoFiscal = origInfDecl.IncentivoFiscal > 0 ? origInfDecl.IncentivoFiscal : (sbyte)2;
            }
        }

        /// <summary>
        /// Collapses a node into one message with code 'E99'. Its Mensagem lists every child as
        /// LocalName:InnerText followed by CRLF, so a child CAMPO holding X and a child ERRO
        /// holding Y give 'CAMPO:X\r\nERRO:Y\r\n'. A node without children leaves lista unchanged;
        /// otherwise any earlier MensagemRetorno array is replaced.
        /// </summary>
        private void ConverteInconsistencias(XmlNode inconsistencia, ListaMensagemRetorno lista)
        {
            XmlNodeList listInconsistencia = inconsistencia.ChildNodes;

            if (listInconsistencia != null && listInconsistencia.Count > 0)
            {
                lista.MensagemRetorno = new tcMensagemRetorno[1];
                lista.MensagemRetorno[0] = new tcMensagemRetorno();
                lista.MensagemRetorno[0].Codigo = "E99";
                lista.MensagemRetorno[0].Mensagem = "";
                for (int i = 0; i < listInconsistencia.Count; i++)
                {
                    lista.MensagemRetorno[0].Mensagem = lista.MensagemRetorno[0].Mensagem + listInconsistencia[i].LocalName + ":" + listInconsistencia[i].InnerText + "\r\n";
                }
            }
        }

        /// <summary>
        /// Edits the raw cancel reply. It removes the first RetCancelamento found anywhere and
        /// fills the first Correcao with a retry hint when that Correcao is empty. Everything else
        /// comes back as parsed and re-serialised by OuterXml. Text that is not XML throws from
        /// LoadXml.
        /// </summary>
        private string formataRespostaCancelamento(string xml)
        {
            XmlDocument xmldata = new XmlDocument();

            xmldata.LoadXml(xml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmldata.NameTable);
            // XPath 1.0 cannot match an element in a default namespace without a prefix, so the
            // root's unprefixed namespace is registered under 'ns' and the queries use 'ns:'.
            nsmgr.AddNamespace("ns", xmldata.DocumentElement.GetNamespaceOfPrefix(""));

            XmlNode nfcanc = xmldata.SelectSingleNode("//ns:RetCancelamento", nsmgr);
            XmlNode corrnfcanc = xmldata.SelectSingleNode("//ns:Correcao", nsmgr);

            if (nfcanc != null)
            {
                nfcanc.ParentNode.RemoveChild(nfcanc);
            }

            // Only an existing, empty Correcao is filled; a missing Correcao is not added.
            if (corrnfcanc != null && String.IsNullOrEmpty(corrnfcanc.InnerText))
            {
                corrnfcanc.InnerText = "Tente cancelar essa nfse novamente mais tarde para atualizar o status da nfse";
            }

            return xmldata.OuterXml;
        }
    }
}
