/*
 * Adapts the program's internal NFS-e request objects (the nfsetipos types) to the nfse_bravolin
 * schema, sends them as SOAP to a municipal webservice, and turns the replies back into XML
 * strings rooted in the ABRASF namespace. Each query method follows the same path: a Converte*
 * method builds the target object, XmlSerializer turns it into text, and transmite posts that text
 * wrapped in CDATA. formataResposta then strips the envelope and decodes the escaped inner XML. If
 * any ListaMensagemRetorno is present, formataRespostaErro flattens it into one message block;
 * otherwise Funcoes.FunGenericas.MontaCompNfse builds the result from the cleaned reply. transmite
 * changes process-wide ServicePointManager settings on every call.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Web.Services.Protocols;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;
using System.Net;

namespace plugins
{
    /// <summary>
    /// Results reach the caller through ref string parameters, not return values. Reply-handling
    /// failures inside each query's try block become an E99 XML reply, but request serialization
    /// and, for ConsultarNfseRps, transport errors propagate as exceptions.
    /// </summary>
    public class plugin_bravolin_zensarix_v204 : IPluginSolucao
    {
        /// <summary>
        /// Reported by Versao and also placed at the front of VERSAO, so changing it changes both.
        /// </summary>
        private const string VERSAONOVA = "3";
        /// <summary>
        /// Built at compile time by prefixing VERSAONOVA with "v"; it is appended to the log line
        /// each public operation writes first.
        /// </summary>
        private const string VERSAO = "v" + VERSAONOVA + " 15/06/2023";
        private const string NAMESPACE = "http:/www.abrasf.org.br/nfse.xsd";
        private const string CABECALHO = "<cabecalho versao=\"2.04\"><versaoDados>2.04</versaoDados></cabecalho>";
        private string protocolo;

        /// <summary>
        /// Overwrites the ref argument with VERSAONOVA; whatever the caller passed in is discarded.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Overwrites both ref arguments with fixed WSDL addresses. The production and homologation
        /// endpoints are on different hosts, so switching environment also changes which server
        /// certificate ValidaCertificado is shown.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://nfse.zensarix.rs.gov.br/webservice/index/producao/?wsdl";
            homologacao = "https://nfse.safeweb.com.br/nfsePrefeituras/webservices/NfseWebService.asmx?wsdl";
        }

        /// <summary>
        /// Installed as the ServicePointManager server certificate callback by transmite. It logs
        /// the certificate name and accepts the TLS handshake only when SslPolicyErrors is None, so
        /// a name mismatch or an untrusted chain makes the HTTP call fail with a WebException.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Logs the call and sets resposta to whatever Rotinas.OperacaoNaoImplementada builds for
        /// the name "EnviarLoteRpsSincrono". No conversion or network call happens.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_bravolin_zensarix_v204 BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Queries a batch by protocol. The request is built by ConverteConsultarLoteRpsEnvio,
        /// serialized, and sent as operation "ConsultarLoteRps". The reply ends up in resposta
        /// either as an error list, a ListaNfse wrapped with Situacao 4, or the E99 fallback. The
        /// transport call sits inside the try, so network failures also end as E99.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_bravolin_zensarix_v204 BeltaroConsultarLoteRps " + VERSAO);
            // converte o objeto de origem para o objeto de destino
            nfse_bravolin.ConsultarLoteRpsEnvio envioOrig = ConverteConsultarLoteRpsEnvio(envio);
            // grava xml de envio
            Stream arqTemp = new MemoryStream(500 * 1024);
            // The 500 * 1024 = 512000 bytes given to the MemoryStream above is only its starting
            // capacity; the stream grows if the serialized request is larger.
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_bravolin.ConsultarLoteRpsEnvio));
            serializer.Serialize(arqTemp, envioOrig);
            // Serialize leaves the position at the end of the written data. Without rewinding,
            // Read would copy nothing and dados would stay all zeros.
            arqTemp.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[arqTemp.Length];
            // A single Read on a MemoryStream returns every remaining byte, so one call fills
            // dados. Length is cast to int, which limits the buffer to int range.
            arqTemp.Read(dados, 0, (int)arqTemp.Length);
            string xmlEnvioOrig = Encoding.UTF8.GetString(dados);
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvioOrig);
            XmlDocument docXmlEnvio = new XmlDocument();
            // Parsing happens before the try block, so request XML that is not well-formed throws
            // out of this method instead of producing the E99 reply.
            docXmlEnvio.LoadXml(xmlEnvioOrig);
            // recebe resposta na variaval resposta
            try
            {
                // The transmite call below runs inside this try, so connection, TLS or HTTP status
                // errors from the webservice are turned into the E99 reply rather than escaping.
                XmlDocument docXML = new XmlDocument();

                // envia para o webservice
                string retornoWebservice = transmite(url, certificado, "ConsultarLoteRps", xmlEnvioOrig);
                Log.WriteLine("RESPOSTA\r\n" + retornoWebservice);
                // After formataResposta the text must be a single well-formed fragment with one
                // root element. Otherwise LoadXml below throws and the catch returns E99.
                resposta = formataResposta(retornoWebservice);
                
                docXML.LoadXml(resposta);
                // The "*" namespace argument matches ListaMensagemRetorno in any namespace,
                // including the unprefixed element left once formataResposta strips "ii:".
                XmlNodeList erros = docXML.GetElementsByTagName("ListaMensagemRetorno", "*");

                // GetElementsByTagName returns an empty list rather than null when nothing
                // matches, so Count decides the branch. An empty self-closing ListaMensagemRetorno
                // was already removed by formataResposta and does not count as an error.
                if((erros != null) && (erros.Count > 0))
                {
                    // formataRespostaErro yields one ListaMensagemRetorno fragment, which gets the
                    // ConsultarLoteRpsResposta root here. No Situacao element is added on the
                    // error path.
                    resposta = formataRespostaErro(docXML);
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + resposta + "</ConsultarLoteRpsResposta>";


                    Log.WriteLine("lista erro - " + erros);
                }
                else
                {
                    // monta response pra validar o schema
                    resposta = resposta.Replace("<Serie/>", "<Serie>xx</Serie>");
                    // The Replace just above matches only the self-closing "<Serie/>" form,
                    // filling an empty series with the text xx; "<Serie></Serie>" is left as it
                    // is. The success reply always carries Situacao 4 and puts MontaCompNfse's
                    // output, built from the reply and the provider's CpfCnpj.Item, inside
                    // ListaNfse. A null Prestador or CpfCnpj throws here and ends as E99.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + 
                               "<Situacao>4</Situacao><ListaNfse>" + Funcoes.FunGenericas.MontaCompNfse(resposta, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse>"
                        + "</ConsultarLoteRpsResposta>";
                }

                Log.WriteLine("RESPOSTA Convertida \r\n" + resposta);
            }
            catch (Exception exc)
            {
                // Catches everything raised in the try, including LoadXml parse errors and
                // failures inside formataRespostaErro. Only exc.Message reaches the log, not the
                // stack trace.
                Log.WriteLine("Nota com erro 2: catch " + exc.Message);
                // A complete ConsultarLoteRpsResposta with code E99. GetType().Name gives the
                // runtime class name, so a subclass would report its own name.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no " + 
                    this.GetType().Name + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Queries one NFS-e by its RPS identification via the "ConsultarNfsePorRps" operation. It
        /// differs from BeltaroConsultarLoteRps in several ways: the serialized request loses its
        /// namespace declarations, and transmite runs before the try. resposta is assigned only
        /// once the whole reply has been processed, and the success reply has no Situacao or
        /// ListaNfse wrapper.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_bravolin_zensarix_v204 BeltaroConsultarNfseRps " + VERSAO);
            // converte o objeto de origem para o objeto de destino
            nfse_bravolin.ConsultarNfseRpsEnvio envioOrig = ConverteConsultarNfseRpsEnvio(envio);
            // grava xml de envio
            Stream arqTemp = new MemoryStream(500 * 1024);
            // Same serialize, rewind and read sequence as in BeltaroConsultarLoteRps; the
            // MemoryStream above again only sets a starting capacity.
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_bravolin.ConsultarNfseRpsEnvio));
            serializer.Serialize(arqTemp, envioOrig);
            arqTemp.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[arqTemp.Length];
            arqTemp.Read(dados, 0, (int)arqTemp.Length);
            string xmlEnvioOrig = Encoding.UTF8.GetString(dados);
            // Removes the xsi, xsd and default namespace declarations from the serialized root, so
            // the request goes out unqualified. The match is literal: if XmlSerializer writes the
            // attributes in another order or spacing, nothing is removed.
            xmlEnvioOrig = xmlEnvioOrig.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http:/www.abrasf.org.br/nfse.xsd\"", "");
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvioOrig);
            XmlDocument docXmlEnvio = new XmlDocument();
            // Outside any try, so malformed request XML throws to the caller.
            docXmlEnvio.LoadXml(xmlEnvioOrig);
            // envia para o webservice
            string retornoWebservice = transmite(url, certificado, "ConsultarNfsePorRps", xmlEnvioOrig);
            // transmite has already run outside the try. Network, TLS and HTTP errors therefore
            // propagate from this method, and resposta keeps whatever value the caller passed in.
            Log.WriteLine("RESPOSTA\r\n" + retornoWebservice);

            // recebe resposta na variaval resposta
            try
            {
                XmlDocument docXML = new XmlDocument();

                // The cleaned text replaces retornoWebservice; resposta stays untouched until the
                // end of the try, so a failure midway is answered only by the catch block.
                retornoWebservice = formataResposta(retornoWebservice);

                docXML.LoadXml(retornoWebservice);
                XmlNodeList erros = docXML.GetElementsByTagName("ListaMensagemRetorno", "*");
                // Same rule as the batch query: any ListaMensagemRetorno left after
                // formataResposta selects the error path.
                if ((erros != null) && (erros.Count > 0))
                {
                    // formataResposta removes the server's own ConsultarNfseRpsResposta tags when
                    // they match literally, so the root added here is the only one in the result.
                    retornoWebservice = formataRespostaErro(docXML);
                    retornoWebservice = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + retornoWebservice + "</ConsultarNfseRpsResposta>";

                }
                else
                {
                    // monta response pra validar o schema
                    retornoWebservice = retornoWebservice.Replace("<Serie/>", "<Serie>xx</Serie>");
                    // MontaCompNfse output sits directly under the ConsultarNfseRpsResposta root.
                    // It is built from the cleaned reply and
                    // ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, and a null link in that chain
                    // throws and ends as E99.
                    retornoWebservice = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + Funcoes.FunGenericas.MontaCompNfse(retornoWebservice, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }

                // The only assignment to resposta on the normal path; both branches above only
                // build retornoWebservice.
                resposta = retornoWebservice;

                Log.WriteLine("RESPOSTA Convertida \r\n" + resposta);
            }
            catch (Exception exc)
            {
                Log.WriteLine("Nota com erro 2: catch " + exc.Message);
                // Same E99 reply shape as in BeltaroConsultarLoteRps, rooted in
                // ConsultarNfseRpsResposta.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no " + 
                    this.GetType().Name + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Logs the call and sets resposta from Rotinas.OperacaoNaoImplementada for the name
        /// "ConsultarNfse". No request is built or sent.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_bravolin_zensarix_v204 BeltaroConsultarNfse " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        /// <summary>
        /// Builds an nfse_bravolin batch from the internal request. It flattens each source
        /// declaration into a target InfRps that holds service, values, provider and taker
        /// directly. It also derives NaturezaOperacao, BaseCalculo, ValorIssRetido and
        /// ValorLiquidoNfse, which the source does not carry. It reads
        /// ComplementoLote.DadosPrestador.Endereco as well, so that chain must be non-null.
        /// </summary>
        public nfse_bravolin.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_bravolin.EnviarLoteRpsEnvio dest = new nfse_bravolin.EnviarLoteRpsEnvio();

            // LoteRps
            dest.LoteRps = new nfse_bravolin.tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            // The Item string is copied into Cnpj whatever kind of document the source choice
            // marks.
            dest.LoteRps.Cnpj = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            // The batch version is fixed at "1.00" here, regardless of the source.
            dest.LoteRps.versao = "1.00";
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            // ListaRps
            dest.LoteRps.ListaRps = new nfse_bravolin.tcRps[dest.LoteRps.QuantidadeRps];
            // The ListaRps allocation above and this loop use QuantidadeRps, not the source list
            // length. The source must hold at least that many entries or indexing throws; any
            // extra entries are dropped, and zero gives an empty list.
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_bravolin.tcRps();
                dest.LoteRps.ListaRps[i].InfRps = new nfse_bravolin.tcInfRps();

                nfse_bravolin.tcInfRps destInfRps = dest.LoteRps.ListaRps[i].InfRps;
                // In the source, Rps sits inside InfDeclaracaoPrestacaoServico next to Servico,
                // Prestador and Tomador. The target keeps all of these under InfRps.
                nfsetipos.tcInfRps origInfRps = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;

                nfsetipos.tcInfDeclaracaoPrestacaoServico origDeclaracao = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                destInfRps.Servico = new nfse_bravolin.tcDadosServico();
                nfse_bravolin.tcDadosServico destServico = destInfRps.Servico;
                nfsetipos.tcDadosServico origServico = origDeclaracao.Servico;

                destInfRps.Id = origInfRps.Id;
                destInfRps.IdentificacaoRps = new nfse_bravolin.tcIdentificacaoRps();
                destInfRps.IdentificacaoRps.Numero = origInfRps.IdentificacaoRps.Numero;
                destInfRps.IdentificacaoRps.Serie = origInfRps.IdentificacaoRps.Serie;
                destInfRps.IdentificacaoRps.Tipo = origInfRps.IdentificacaoRps.Tipo;
                destInfRps.DataEmissao = origInfRps.DataEmissao;

                // Maps ExigibilidadeISS onto NaturezaOperacao: 1 and 4 become 1, 2 and 3 become 3,
                // 5 becomes 4, 6 becomes 5 and 7 becomes 6. Any other value leaves
                // NaturezaOperacao at whatever the new tcInfRps holds.
                switch (origServico.ExigibilidadeISS)
                {
                    case 1:
                    case 4:
                        destInfRps.NaturezaOperacao = 1;
                        break;
                    case 2:
                    case 3:
                        destInfRps.NaturezaOperacao = 3;
                        break;
                    case 5:
                        destInfRps.NaturezaOperacao = 4;
                        break;
                    case 6:
                        destInfRps.NaturezaOperacao = 5;
                        break;
                    case 7:
                        destInfRps.NaturezaOperacao = 6;
                        break;
                }

                // Compares the provider's registered municipality from ComplementoLote with the
                // municipality where the service was performed.
                int municipioPrestador = orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int municipioPrestacao = origDeclaracao.Servico.CodigoMunicipio;
                // This check runs after the switch and overrides it. For example, ExigibilidadeISS
                // 1 first gives NaturezaOperacao 1, but if the two municipality codes differ the
                // value becomes 2.
                if (municipioPrestacao != municipioPrestador)
                {
                    destInfRps.NaturezaOperacao = 2;
                }

                // The Specified flag travels with the value, so an unset special regime stays
                // omitted from the XML.
                destInfRps.RegimeEspecialTributacaoSpecified = origDeclaracao.RegimeEspecialTributacaoSpecified;
                destInfRps.RegimeEspecialTributacao = origDeclaracao.RegimeEspecialTributacao;

                destInfRps.OptanteSimplesNacional = origDeclaracao.OptanteSimplesNacional;
                // The source's IncentivoFiscal is carried into the target's IncentivadorCultural
                // field.
                destInfRps.IncentivadorCultural = origDeclaracao.IncentivoFiscal;
                destInfRps.Status = origInfRps.Status;

                // The substituted RPS block is created only when the source has one; otherwise it
                // stays unset.
                if (origInfRps.RpsSubstituido != null)
                {
                    destInfRps.RpsSubstituido = new nfse_bravolin.tcIdentificacaoRps();
                    destInfRps.RpsSubstituido.Numero = origInfRps.RpsSubstituido.Numero;
                    destInfRps.RpsSubstituido.Serie = origInfRps.RpsSubstituido.Serie;
                    destInfRps.RpsSubstituido.Tipo = origInfRps.RpsSubstituido.Tipo;
                }


                destServico.Valores = new nfse_bravolin.tcValores();
                nfse_bravolin.tcValores destValores = destServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValores = origServico.Valores;

                // IssRetido comes from the source Servico, not from Valores, and it also drives
                // ValorIssRetido below.
                destValores.IssRetido = origServico.IssRetido;

                // Plain copy of each amount together with its Specified flag, so amounts absent in
                // the source stay absent in the target.
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                destValores.ValorIss = origValores.ValorIss;
                destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;

                // Always emitted, even though the source has no base field. Example: ValorServicos
                // 1000 with ValorDeducoes 100 and DescontoIncondicionado 50, both specified, gives
                // BaseCalculo 850; an unspecified item is not subtracted.
                destValores.BaseCalculoSpecified = true;
                destValores.BaseCalculo = origValores.ValorServicos;
                if (origValores.ValorDeducoesSpecified)
                {
                    destValores.BaseCalculo = destValores.BaseCalculo - origValores.ValorDeducoes;
                }
                if (origValores.DescontoIncondicionadoSpecified)
                {
                    destValores.BaseCalculo = destValores.BaseCalculo - origValores.DescontoIncondicionado;
                }
                // The source rate is divided by 100 before it is stored. AliquotaSpecified is
                // copied as-is, so an unspecified rate still has the division applied but stays
                // omitted.
                destValores.Aliquota = origValores.Aliquota / 100;
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;

                // IssRetido 1 marks retained ISS; any other value clears the retained amount to 0
                // and omits it.
                if (origServico.IssRetido == 1)
                {
                    destValores.ValorIssRetidoSpecified = true;
                    // Depends on ValorIss having been copied above. Moving this before that copy
                    // would store the target's default ISS instead.
                    destValores.ValorIssRetido = destValores.ValorIss;
                }
                else
                {
                    destValores.ValorIssRetidoSpecified = false;
                    destValores.ValorIssRetido = 0;
                }

                destValores.ValorLiquidoNfseSpecified = true;
                // Always emitted. Example: ValorServicos 1000, ISS retained with ValorIss 50,
                // ValorIr 15 and DescontoIncondicionado 100 give 1000 - 50 - 15 - 100 = 835. Each
                // deduction below is applied only when its Specified flag is set.
                destValores.ValorLiquidoNfse = origValores.ValorServicos - destValores.ValorIssRetido;
                if (origValores.ValorPisSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorPis;
                }
                if (origValores.ValorCofinsSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorCofins;
                }
                if (origValores.ValorInssSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorInss;
                }
                if (origValores.ValorIrSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorIr;
                }
                if (origValores.ValorCsllSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorCsll;
                }
                if (origValores.OutrasRetencoesSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.OutrasRetencoes;
                }
                if (origValores.DescontoIncondicionadoSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.DescontoIncondicionado;
                }
                if (origValores.DescontoCondicionadoSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.DescontoCondicionado;
                }

                // The discounts are copied after being used in the net value; their Specified
                // flags decide whether they appear in the XML.
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;

                // Service descriptors are copied unchanged; CodigoCnae keeps its own Specified
                // flag.
                destServico.ItemListaServico = origServico.ItemListaServico;
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origServico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;

                // Prestador
                destInfRps.Prestador = new nfse_bravolin.tcIdentificacaoPrestador();
                // As with the batch header, the provider document Item goes into Cnpj regardless
                // of its choice kind.
                destInfRps.Prestador.Cnpj = origDeclaracao.Prestador.CpfCnpj.Item;
                destInfRps.Prestador.InscricaoMunicipal = origDeclaracao.Prestador.InscricaoMunicipal;

                // Tomador
                if (origDeclaracao.Tomador != null)
                {
                    // The taker is optional. Identification, document, address and contact are
                    // each built only when their source object is non-null, so a partial taker
                    // yields a partial target.
                    destInfRps.Tomador = new nfse_bravolin.tcDadosTomador();
                    nfse_bravolin.tcDadosTomador destTomador = destInfRps.Tomador;
                    nfsetipos.tcDadosTomador origTomador = origDeclaracao.Tomador;

                    if (origTomador.IdentificacaoTomador != null)
                    {
                        destTomador.IdentificacaoTomador = new nfse_bravolin.tcIdentificacaoTomador();
                        if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTomador.IdentificacaoTomador.CpfCnpj = new nfse_bravolin.tcCpfCnpj();
                            // Only a Cnpj choice maps to Cnpj; every other source choice becomes
                            // Cpf.
                            destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_bravolin.ItemChoiceType1.Cnpj : nfse_bravolin.ItemChoiceType1.Cpf;
                            destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    destTomador.RazaoSocial = origTomador.RazaoSocial;

                    if (origTomador.Endereco != null)
                    {
                        destTomador.Endereco = new nfse_bravolin.tcEndereco();
                        destTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                        destTomador.Endereco.Numero = origTomador.Endereco.Numero;
                        destTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                        destTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                        destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                        destTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                        destTomador.Endereco.Uf = origTomador.Endereco.Uf;
                        // CepSpecified is forced to true whenever an address exists, so the CEP is
                        // always written, even when the source holds its default value.
                        destTomador.Endereco.CepSpecified = true;
                        destTomador.Endereco.Cep = origTomador.Endereco.Cep;
                    }
                    if (origTomador.Contato != null)
                    {
                        destTomador.Contato = new nfse_bravolin.tcContato();
                        destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                        destTomador.Contato.Email = origTomador.Contato.Email;
                    }
                }

                // Intermediario 
                destInfRps.IntermediarioServico = null;
            }

            // The intermediary is set to null above for every RPS, so it is never carried into the
            // batch.
            return dest;
        }

        /// <summary>
        /// Builds the batch query from the provider's document Item, municipal registration and the
        /// protocol. The request's Prestador and CpfCnpj must be non-null.
        /// </summary>
        public nfse_bravolin.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_bravolin.ConsultarLoteRpsEnvio dest = new nfse_bravolin.ConsultarLoteRpsEnvio();

            // Prestador
            dest.Prestador = new nfse_bravolin.tcIdentificacaoPrestador();
            // CpfCnpj.Item goes into Cnpj regardless of the choice kind.
            dest.Prestador.Cnpj = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;

            // Protocolo
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;

            return dest;
        }

        /// <summary>
        /// Builds the query by RPS from the provider identification and the RPS number, series and
        /// type, copied unchanged.
        /// </summary>
        public nfse_bravolin.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_bravolin.ConsultarNfseRpsEnvio dest = new nfse_bravolin.ConsultarNfseRpsEnvio();

            // Prestador
            dest.Prestador = new nfse_bravolin.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;

            // Dados da identificação
            dest.IdentificacaoRps = new nfse_bravolin.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Maps a parsed query-by-RPS reply back to the internal type by checking which concrete
        /// type orig.Item holds. A null Item throws at the first GetType call.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_bravolin.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            // Exact type comparison, so a subclass of ListaMensagemRetorno would not match.
            if (orig.Item.GetType() == typeof(nfse_bravolin.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_bravolin.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            // The two checks are independent. If Item is neither type, dest.Item stays unset and
            // an empty reply is returned.
            if (orig.Item.GetType() == typeof(nfse_bravolin.tcCompNfse))
            {
                nfsetipos.tcCompNfse destComp = new nfsetipos.tcCompNfse();
                destComp.Nfse = new nfsetipos.tcNfse();
                destComp.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                // Assumes Nfse and InfNfse are present on the composite; a null in that chain
                // throws.
                nfse_bravolin.tcInfNfse nfseOrig = ((nfse_bravolin.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = destComp.Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                dest.Item = destComp;
            }
            return dest;
        }

        /// <summary>
        /// Builds a single-number NFS-e query from a range request; the range's Faixa must be
        /// non-null.
        /// </summary>
        public nfse_bravolin.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            nfse_bravolin.ConsultarNfseEnvio dest = new nfse_bravolin.ConsultarNfseEnvio();

            // Prestador
            dest.Prestador = new nfse_bravolin.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;

            // Only the first number of the range is used; NumeroNfseFinal is not read.
            dest.NumeroNfse = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;

            dest.PeriodoEmissao = new nfse_bravolin.ConsultarNfseEnvioPeriodoEmissao();
            // Both period bounds are the current local time at call time, taken by two separate
            // reads of DateTime.Now.
            dest.PeriodoEmissao.DataInicial = DateTime.Now;
            dest.PeriodoEmissao.DataFinal = DateTime.Now;

            return dest;
        }

        /// <summary>
        /// Builds a cancellation request; every level of orig down to IdentificacaoNfse must be
        /// non-null.
        /// </summary>
        public nfse_bravolin.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            nfse_bravolin.CancelarNfseEnvio dest = new nfse_bravolin.CancelarNfseEnvio();
            dest.Pedido = new nfse_bravolin.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_bravolin.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_bravolin.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            // The numeric cancellation code is sent as its string form.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();

            return dest;
        }

        #region Rotinas de conversão


        /// <summary>
        /// Copies each message's Codigo, Mensagem and Correcao into a new array of the same length.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_bravolin.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            // On a null or empty list, dest.MensagemRetorno is left as it was rather than set to
            // an empty array.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Batch variant of ConverteListaMensagemRetorno. It copies the RPS identification, Codigo
        /// and Mensagem for each message; Correcao is not part of this mapping.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_bravolin.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                // Every source message must carry IdentificacaoRps, or the field copies below
                // throw.
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        /// <summary>
        /// Fills an internal InfNfse from a target-schema one. It copies identification and dates,
        /// rebuilds the declaration (RPS, service, provider, taker, intermediary) and recomputes a
        /// net value. Most optional amounts are marked unspecified instead of copied.
        /// </summary>
        private void ConverteNfse(nfse_bravolin.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            // InfNfse
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            // Substituted note and extra information are always cleared, whatever the source
            // contains.
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            // ValoresNfse is built only when both Servico and Valores are present; otherwise it
            // stays unset.
            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // Net value minus only the federal withholdings that are specified. ISS retention
                // and discounts are not subtracted here. Example: ValorServicos 1000, ValorPis 6
                // and ValorIr 15 specified, ValorCofins not specified, gives 979.
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos - 
                    (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0) -
                    (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0) -
                    (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0) -
                    (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0) -
                    (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                // The CEP is converted with ToString to fit the destination's string field.
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }

            // The generating body is copied only when present.
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // Declaração de Prestação de serviços
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            // The declaration block is always created, even when most of its parts end up unset.
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico infDeclaracaoDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            // RPS
            infDeclaracaoDest.Rps = new nfsetipos.tcInfRps();
            // The RPS identification is copied only when present; DataEmissaoRps is copied either
            // way.
            if (nfseOrig.IdentificacaoRps != null)
            {
                infDeclaracaoDest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                infDeclaracaoDest.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                infDeclaracaoDest.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                infDeclaracaoDest.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            infDeclaracaoDest.Rps.DataEmissao = nfseOrig.DataEmissaoRps;

            // Status is fixed at 1 and RpsSubstituido cleared; the source values are not read.
            infDeclaracaoDest.Rps.Status = 1;
            infDeclaracaoDest.Rps.RpsSubstituido = null;
            infDeclaracaoDest.Competencia = nfseOrig.Competencia;

            infDeclaracaoDest.Servico = new nfsetipos.tcDadosServico();
            // Unlike the ValoresNfse block above, this path assumes Servico is non-null; a null
            // Servico throws at the next line.
            nfse_bravolin.tcDadosServico origServico = nfseOrig.Servico;
            nfsetipos.tcDadosServico destServico = infDeclaracaoDest.Servico;

            if (origServico.Valores != null)
            {
                infDeclaracaoDest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_bravolin.tcValores origValores = origServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico destValores = destServico.Valores;

                // Only ValorServicos is carried. Every other amount and the rate are marked
                // unspecified, so they are left out when serialized.
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoesSpecified = false;
                destValores.ValorPisSpecified = false;
                destValores.ValorCofinsSpecified = false;
                destValores.ValorInssSpecified = false;
                destValores.ValorIrSpecified = false;
                destValores.ValorCsllSpecified = false;
                destValores.OutrasRetencoesSpecified = false;
                destValores.ValorIssSpecified = false;
                destValores.AliquotaSpecified = false;
                destValores.DescontoIncondicionadoSpecified = false;
                destValores.DescontoCondicionadoSpecified = false;

                // IssRetido moves from the target's Valores up to the internal Servico level, and
                // is set only when Valores exists.
                destServico.IssRetido = origServico.Valores.IssRetido;
            }
            destServico.ResponsavelRetencaoSpecified = false;
            destServico.ItemListaServico = origServico.ItemListaServico;
            destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
            destServico.CodigoCnae = origServico.CodigoCnae;
            destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
            destServico.Discriminacao = origServico.Discriminacao;
            destServico.CodigoMunicipio = origServico.CodigoMunicipio;
            // The country code is a fixed literal, not taken from the source.
            destServico.CodigoPais = "1058";
            // Reverses the batch mapping: NaturezaOperacao 1 and 2 give 1, 3 gives 3, 4 gives 5, 5
            // gives 6 and 6 gives 7. The round trip is lossy: ExigibilidadeISS 4 goes out as 1 and
            // comes back as 1. Other values leave ExigibilidadeISS unset.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1:
                case 2:
                    destServico.ExigibilidadeISS = 1;
                    break;
                case 3:
                    destServico.ExigibilidadeISS = 3;
                    break;
                case 4:
                    destServico.ExigibilidadeISS = 5;
                    break;
                case 5:
                    destServico.ExigibilidadeISS = 6;
                    break;
                case 6:
                    destServico.ExigibilidadeISS = 7;
                    break;
            }
            destServico.MunicipioIncidenciaSpecified = false;
            destServico.NumeroProcesso = null;

            // Prestador
            if (nfseOrig.PrestadorServico != null)
            {
                // Assumes IdentificacaoPrestador is non-null whenever PrestadorServico is.
                infDeclaracaoDest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                infDeclaracaoDest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The provider choice is always written as Cnpj, whatever the document is.
                infDeclaracaoDest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                infDeclaracaoDest.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                infDeclaracaoDest.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }

            // Tomador
            if (nfseOrig.TomadorServico != null)
            {
                // Identification and document are created unconditionally, so the source taker
                // must carry IdentificacaoTomador and its CpfCnpj.
                infDeclaracaoDest.Tomador = new nfsetipos.tcDadosTomador();
                infDeclaracaoDest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                infDeclaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Only Cnpj maps to Cnpj; every other source choice becomes Cpf.
                infDeclaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_bravolin.ItemChoiceType1.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                infDeclaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                infDeclaracaoDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                infDeclaracaoDest.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;

                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    infDeclaracaoDest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infDeclaracaoDest.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    infDeclaracaoDest.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    infDeclaracaoDest.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    infDeclaracaoDest.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    infDeclaracaoDest.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                    infDeclaracaoDest.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    infDeclaracaoDest.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    infDeclaracaoDest.Tomador.Endereco.CodigoPaisSpecified = false;
                    // Same string conversion of the CEP as for the provider address.
                    infDeclaracaoDest.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
                }

                if (nfseOrig.TomadorServico.Contato != null)
                {
                    infDeclaracaoDest.Tomador.Contato = new nfsetipos.tcContato();
                    infDeclaracaoDest.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    infDeclaracaoDest.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }

            // Unlike ConverteEnviarLoteRpsEnvio, this direction does carry the intermediary,
            // mapping its choice the same way as the taker's.
            if (nfseOrig.IntermediarioServico != null)
            {
                infDeclaracaoDest.Intermediario = new nfsetipos.tcDadosIntermediario();
                infDeclaracaoDest.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                infDeclaracaoDest.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDeclaracaoDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_bravolin.ItemChoiceType1.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                infDeclaracaoDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                infDeclaracaoDest.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                infDeclaracaoDest.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }

            // Construction data and the special regime are always cleared; the Simples Nacional
            // option and the incentive flag are copied across.
            infDeclaracaoDest.ConstrucaoCivil = null;
            infDeclaracaoDest.RegimeEspecialTributacaoSpecified = false;
            infDeclaracaoDest.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            infDeclaracaoDest.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }

        #endregion

        #region Rotinas de apoio

        /// <summary>
        /// Posts one SOAP call and returns the raw response body. There is no retry here, and any
        /// exception from connection, TLS, writing or reading reaches the caller.
        /// </summary>
        private string transmite(string url, X509Certificate2 certificado, string operacao, string xml)
        {
            // configura segurança para TLS 1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The TLS 1.2 setting above and this certificate callback are static
            // ServicePointManager settings. Setting them affects every later HttpWebRequest in the
            // process, not just this one.
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            // The payload goes inside CDATA, so its markup is not escaped. operacao becomes both
            // the opening and closing element name with no namespace prefix.
            string soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\"><soapenv:Header/><soapenv:Body><" + operacao + "><xml><![CDATA[" + xml + "]]></xml></" + operacao + "></soapenv:Body></soapenv:Envelope>";
            Log.WriteLine("Soap: \n" + soap);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml;charset=UTF-8";

            // GetBytes never prepends a byte order mark, so the body starts directly with the
            // envelope.
            UTF8Encoding utf8WithoutBom = new UTF8Encoding();
            byte[] soapBytes = utf8WithoutBom.GetBytes(soap);
            // ContentLength must be the byte count, not the string length. For example, "ção" is 3
            // characters but 5 bytes in UTF-8.
            request.ContentLength = soapBytes.Length;

            // The request stream must be written fully and closed before GetResponse, or the
            // request is not completed.
            Stream stream = request.GetRequestStream();
            stream.Write(soapBytes, 0, soapBytes.Length);
            stream.Close();

            // GetResponse throws WebException for HTTP error statuses, so a SOAP fault sent with
            // status 500 surfaces as an exception rather than as text.
            WebResponse response = request.GetResponse();
            // StreamReader without an explicit encoding reads UTF-8 unless a byte order mark says
            // otherwise.
            var reader = new StreamReader(response.GetResponseStream());
            string responseString = reader.ReadToEnd();
            reader.Close();

            return responseString;
        }

        /// <summary>
        /// Turns the raw SOAP reply into the bare inner XML that both query methods parse, and
        /// renames the server's error elements into the ListaMensagemRetorno form their error check
        /// looks for.
        /// </summary>
        private string formataResposta(string resp)
        {
            // The order of these replacements matters. The outer declaration is removed first,
            // while the inner reply is still escaped. The inner declaration therefore survives
            // until &lt; and &gt; are decoded, and is then removed together with its <return>
            // wrapper further down. The "ii:" strip must also run after decoding and before the
            // ErroWebServiceResposta, CodigoErro and MensagemErro renames, because those tags only
            // match once the prefix is gone. Every pattern is matched literally, so any change in
            // spacing, prefix or attribute order leaves that piece in place. Only space characters
            // are trimmed at the ends.
            resp = resp.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "")
                       .Replace("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"", "")
                       .Replace("xmlns:ns1=\"http://nfse.zensarix.rs.gov.br/webservice/index/producao\">", "")
                       .Replace(" <SOAP-ENV:Body>", "")
                       .Replace("<ns1:ConsultarNfsePorRpsResponse>", "")
                       .Replace("</ns1:ConsultarNfsePorRpsResponse>", "")
                       .Replace("<ns1:RecepcionarLoteRpsResponse>", "")
                       .Replace("</ns1:RecepcionarLoteRpsResponse>", "")
                       .Replace("<ns1:ConsultarLoteRpsResponse>", "")
                       .Replace("</ns1:ConsultarLoteRpsResponse>", "")
                       .Replace("&lt;", "<")
                       .Replace("&gt;", ">")
                       .Replace("ii:", "")
                       .Replace("<ErroWebServiceResposta xmlns:ii=\"urn:BravoLin\">", "<ListaMensagemRetorno><MensagemRetorno>")
                       .Replace("<CodigoErro>", "<Codigo>")
                       .Replace("</CodigoErro>", "</Codigo>")
                       .Replace("<MensagemErro>", "<Mensagem>")
                       .Replace("</MensagemErro>", "</Mensagem>")
                       .Replace("</ErroWebServiceResposta>", "</MensagemRetorno></ListaMensagemRetorno>")
                       .Replace("<return><?xml version=\"1.0\" encoding=\"UTF-8\"?>", "")
                       .Replace("<ConsultarNfseRpsResposta xmlns:ii=\"urn:BravoLin\">", "")
                       .Replace("</ConsultarNfseRpsResposta>", "")
                       .Replace("</return>", "")
                       .Replace("</SOAP-ENV:Body>", "")
                       .Replace("</SOAP-ENV:Envelope>", "")
                       .Replace("<ListaMensagemRetorno/>", "")
                       .TrimStart(' ')
                       .TrimEnd(' ');
            return resp;
        }

        /// <summary>
        /// Flattens the webservice error list into one ABRASF MensagemRetorno. QtdErros is the
        /// child count of the first ListaMensagemRetorno, and QtdCampos is the child count of
        /// the first MensagemRetorno. Every message is read with that same count, so a later
        /// message with fewer children makes Item(j) return null and the loop throw. All fields
        /// land side by side in a single MensagemRetorno: two messages with Codigo and Mensagem
        /// give four elements in one block. At least one MensagemRetorno must exist, otherwise
        /// mensagens[0] is null and the call throws, which the callers' catch turns into the E99
        /// reply.
        /// </summary>
        private string formataRespostaErro(XmlDocument documento)
        {
            string list_erros = "";
            XmlNodeList mensagens = documento.GetElementsByTagName("MensagemRetorno", "*"); // mensagens ABRASF
            XmlNodeList lista_erro = documento.GetElementsByTagName("ListaMensagemRetorno", "*"); // mensagens presentes no retorno
            int QtdErros = lista_erro[0].ChildNodes.Count;
            int QtdCampos = mensagens[0].ChildNodes.Count;

            for(int i = 0; i < QtdErros; i++ )
            {
                for (int j = 0; j < QtdCampos; j++)
                {
                    XmlNode mensagem = mensagens[i].ChildNodes.Item(j);
                    // Each child is re-emitted by name with only its InnerText, so attributes and
                    // any nested markup are reduced to plain text. TrimEnd trims trailing spaces
                    // from the whole accumulated string, not from the single value.
                    list_erros = (list_erros + "<" + mensagem.Name + ">" + mensagem.InnerText + "</" + mensagem.Name + ">").TrimEnd(' ');
                }
            }

            // Callers add their own response root around this fragment.
            list_erros = "<ListaMensagemRetorno><MensagemRetorno>" + list_erros + "</MensagemRetorno></ListaMensagemRetorno>";

            return list_erros;
        }

        #endregion
    }
}
