/*
 * Checks the plugin_bravolin_zensarix_v204 plugin in two ways. Conversions from the common
 * nfsetipos request types to nfse_bravolin types are serialized and inspected as XML, and web
 * service calls go to a local zensarix.Servidor stub built with a notes file path. Helpers build a
 * prestador, a batch of declarations and an XmlDocument to query. Each network test starts the
 * stub before its calls and stops it in a finally block, so the fixed port is freed even when an
 * assertion fails.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

public class PluginTests
{
    private const string CNPJ = "11222333000181";
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own plugin object.
    /// </summary>
    private readonly plugin_bravolin_zensarix_v204 plugin = new plugin_bravolin_zensarix_v204();

    private static tcIdentificacaoPrestador Prestador()
    {
        // Returns a new object on each call, so the batches and requests built from it share no
        // instances.
        return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ }, InscricaoMunicipal = "123456" };
    }

    private static XmlDocument Serializa<T>(T objeto)
    {
        // Serializes to text and then parses it, so tests can query elements by namespace and read
        // attributes through the DOM.
        StringWriter texto = new StringWriter();
        new XmlSerializer(typeof(T)).Serialize(texto, objeto);
        XmlDocument documento = new XmlDocument();
        documento.LoadXml(texto.ToString());
        return documento;
    }

    private static string[] Textos(XmlDocument documento, string elemento)
    {
        // Matches elements with this local name in this namespace anywhere in the tree, in
        // document order, so nested matches are all returned; an absent element gives an empty
        // array.
        XmlNodeList nos = documento.GetElementsByTagName(elemento, "http:/www.abrasf.org.br/nfse.xsd");
        string[] textos = new string[nos.Count];
        for (int i = 0; i < nos.Count; i++) textos[i] = nos[i].InnerText;
        return textos;
    }

    private static zensarix.Servidor Servidor()
    {
        // Listens on fixed port 18089, the URL the network tests pass to the plugin; the notes
        // file path climbs four folders up from the test binaries.
        zensarix.Servidor servidor = new zensarix.Servidor("http://127.0.0.1:18089/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/zensarix/notas.xml"));
        servidor.Inicia();
        return servidor;
    }

    [Fact]
    public void ConsultarLoteRps_consulta_o_webservice()
    {
        zensarix.Servidor servidor = Servidor();
        try
        {
            Func<string, string, string> consulta = (protocolo, url) =>
            {
                // Prefilled so the assertions show that the plugin replaces what the caller
                // already held in the ref argument.
                string resposta = "<resposta que o integrador tinha/>";
                BeltaroConsultarLoteRpsEnvio envio = new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = protocolo } };
                plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
                return resposta;
            };
            string lote = consulta("2026110001", "http://127.0.0.1:18089/");
            // Protocol 2026110001 is expected to hold at least two notes in the stub data; both
            // note numbers are checked below.
            Assert.StartsWith("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse>", lote);
            Assert.Contains("<Numero>2026000101</Numero>", lote);
            Assert.Contains("<Numero>2026000102</Numero>", lote);

            // An unknown protocol yields a single E10 message built from the protocol and the
            // prestador's CNPJ, compared as the whole string.
            Assert.Equal("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo>" +
                "<Mensagem>Lote de protocolo 77 do prestador " + CNPJ + " não encontrado.</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>", consulta("77", "http://127.0.0.1:18089/"));

            // Nothing listens on port 1, so the connection fails and the plugin is expected to
            // answer with code E99 rather than throw.
            Assert.Contains("<Codigo>E99</Codigo>", consulta("2026110001", "http://127.0.0.1:1/"));
        }
        finally
        {
            servidor.Para();
        }
    }

    [Fact]
    public void Operacoes_que_o_webservice_nao_tem_respondem_com_a_rotina_do_integrador()
    {
        // The URL is unreachable, yet the expected results are the integrator's not-implemented
        // text, not the E99 a failed connection gives above.
        string enviar = null, consultar = null;
        plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "http://127.0.0.1:1/", null, 1, 0, ref enviar);
        plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), "http://127.0.0.1:1/", null, ref consultar);
        Assert.Equal(Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono"), enviar);
        Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfse"), consultar);
    }

    private static BeltaroEnviarLoteRpsEnvio Lote(params tcInfDeclaracaoPrestacaoServico[] declaracoes)
    {
        // QuantidadeRps and the ListaRps array size both come from the number of declarations
        // passed in.
        BeltaroEnviarLoteRpsEnvio lote = new BeltaroEnviarLoteRpsEnvio
        {
            EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio { LoteRps = new tcLoteRps { Id = "L1", NumeroLote = "1", CpfCnpj = new tcCpfCnpj { Item = CNPJ }, QuantidadeRps = declaracoes.Length, ListaRps = new tcDeclaracaoPrestacaoServico[declaracoes.Length] } },
            ComplementoLote = new ComplementoLote { DadosPrestador = new tcDadosPrestador { Endereco = new tcEndereco { CodigoMunicipio = 4314902 } } }
        };
        for (int i = 0; i < declaracoes.Length; i++)
        {
            // Mutates the caller's declarations: each gets a new prestador and an RPS in series A1
            // numbered from 1, so the second declaration becomes RPS 2.
            declaracoes[i].Prestador = Prestador();
            declaracoes[i].Rps = new tcInfRps { IdentificacaoRps = new tcIdentificacaoRps { Numero = (i + 1).ToString(), Serie = "A1", Tipo = 1 }, Status = 1 };
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico { InfDeclaracaoPrestacaoServico = declaracoes[i] };
        }
        return lote;
    }

    private static tcInfDeclaracaoPrestacaoServico Declaracao(sbyte exigibilidade, int municipio, sbyte issRetido, tcValoresDeclaracaoServico valores)
    {
        // Sets only the service fields; Lote adds the prestador and the RPS.
        return new tcInfDeclaracaoPrestacaoServico { Servico = new tcDadosServico { ExigibilidadeISS = exigibilidade, CodigoMunicipio = municipio, IssRetido = issRetido, Valores = valores } };
    }

    [Fact]
    public void ConverteEnviarLoteRpsEnvio_monta_o_lote_do_webservice()
    {
        XmlDocument lote = Serializa(plugin.ConverteEnviarLoteRpsEnvio(Lote(
            Declaracao(5, 4314902, 2, new tcValoresDeclaracaoServico { ValorServicos = 1000, ValorDeducoes = 100, ValorDeducoesSpecified = true, DescontoIncondicionado = 50, DescontoIncondicionadoSpecified = true }),
            Declaracao(1, 4305108, 1, new tcValoresDeclaracaoServico { ValorServicos = 1000, ValorIss = 50, ValorPis = 10, ValorPisSpecified = true, ValorIr = 15, ValorIrSpecified = true, DescontoCondicionado = 20, DescontoCondicionadoSpecified = true }))));

        // The batch element is found in any namespace, and its versao attribute is expected to
        // read 1.00.
        Assert.Equal("1.00", ((XmlElement)lote.GetElementsByTagName("LoteRps", "*")[0]).GetAttribute("versao"));
        Assert.Equal(new[] { "1", "2" }, Textos(lote, "Numero"));
        // Exigibilidade 5 becomes natureza 4, and exigibilidade 1 becomes natureza 2.
        Assert.Equal(new[] { "4", "2" }, Textos(lote, "NaturezaOperacao"));
        // 850 is 1000 less deductions of 100 and an unconditional discount of 50; the second
        // declaration has neither, so its base stays at 1000.
        Assert.Equal(new[] { "850", "1000" }, Textos(lote, "BaseCalculo"));
        // 950 is 1000 less the unconditional discount of 50; 905 is 1000 less PIS 10, IR 15,
        // conditional discount 20 and ISS 50 on the second declaration, whose IssRetido is 1.
        Assert.Equal(new[] { "950", "905" }, Textos(lote, "ValorLiquidoNfse"));
        // Only one ValorIssRetido appears, from the declaration with IssRetido 1 and ValorIss 50.
        Assert.Equal(new[] { "50" }, Textos(lote, "ValorIssRetido"));
    }

    [Theory]
    [InlineData(4, 1)]
    [InlineData(2, 3)]
    [InlineData(6, 5)]
    [InlineData(7, 6)]
    public void ConverteEnviarLoteRpsEnvio_traduz_a_exigibilidade_em_natureza_da_operacao(sbyte exigibilidade, sbyte natureza)
    {
        // A single declaration with ValorServicos 1 keeps each case about the mapping alone.
        nfse_bravolin.EnviarLoteRpsEnvio lote = plugin.ConverteEnviarLoteRpsEnvio(Lote(Declaracao(exigibilidade, 4314902, 2, new tcValoresDeclaracaoServico { ValorServicos = 1 })));
        Assert.Equal(natureza, lote.LoteRps.ListaRps[0].InfRps.NaturezaOperacao);
    }

    private nfsetipos.ConsultarNfseRpsResposta ConverteResposta(string corpo)
    {
        // Wraps the body in the response root with the namespace the nfse_bravolin types are read
        // with, deserializes it and passes the result to the plugin's converter.
        XmlSerializer leitor = new XmlSerializer(typeof(nfse_bravolin.ConsultarNfseRpsResposta));
        return plugin.ConverteConsultarNfseRpsResposta((nfse_bravolin.ConsultarNfseRpsResposta)leitor.Deserialize(new StringReader(
            "<ConsultarNfseRpsResposta xmlns=\"http:/www.abrasf.org.br/nfse.xsd\">" + corpo + "</ConsultarNfseRpsResposta>")));
    }

    [Fact]
    public void ConverteConsultarNfseRpsResposta_devolve_a_nota_ou_as_mensagens()
    {
        tcInfNfse nota = ((tcCompNfse)ConverteResposta("<CompNfse><Nfse><InfNfse Id=\"n55\"><Numero>55</Numero><NaturezaOperacao>4</NaturezaOperacao>" +
            "<Servico><Valores><ValorServicos>1000</ValorServicos><ValorPis>10</ValorPis><IssRetido>2</IssRetido></Valores><CodigoMunicipio>4314902</CodigoMunicipio></Servico>" +
            "<PrestadorServico><IdentificacaoPrestador><Cnpj>" + CNPJ + "</Cnpj></IdentificacaoPrestador></PrestadorServico>" +
            "<TomadorServico><IdentificacaoTomador><CpfCnpj><Cpf>12345678909</Cpf></CpfCnpj></IdentificacaoTomador><Endereco><Uf>RS</Uf><Cep>90160093</Cep></Endereco></TomadorServico>" +
            "</InfNfse></Nfse></CompNfse>").Item).Nfse.InfNfse;
        Assert.Equal("55", nota.Numero);
        // 990 is ValorServicos 1000 less PIS 10.
        Assert.Equal(990m, nota.ValoresNfse.ValorLiquidoNfse);
        // Natureza 4 comes back as exigibilidade 5, the reverse of the request mapping tested
        // above.
        Assert.Equal(5, nota.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS);
        Assert.Equal(CNPJ, nota.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item);
        tcDadosTomador tomador = nota.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador;
        // A Cpf element in the source is kept as a Cpf choice through ItemElementName.
        Assert.Equal(ItemChoiceType.Cpf, tomador.IdentificacaoTomador.CpfCnpj.ItemElementName);
        Assert.Equal("90160093", tomador.Endereco.Cep);

        // An error body puts a ListaMensagemRetorno in Item instead of a note.
        tcMensagemRetorno mensagem = ((ListaMensagemRetorno)ConverteResposta(
            "<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS inexistente</Mensagem></MensagemRetorno></ListaMensagemRetorno>").Item).MensagemRetorno[0];
        Assert.Equal("E10", mensagem.Codigo);
        Assert.Equal("RPS inexistente", mensagem.Mensagem);
    }

    [Fact]
    public void ConverteConsultarNfseEnvio_e_ConverteCancelarNfseEnvio_montam_os_pedidos_do_webservice()
    {
        XmlDocument consulta = Serializa(plugin.ConverteConsultarNfseEnvio(new BeltaroConsultarNfseEnvio
        {
            ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio { Prestador = Prestador(), Faixa = new ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = "2026000101" } }
        }));
        Assert.Equal(new[] { CNPJ }, Textos(consulta, "Cnpj"));
        Assert.Equal(new[] { "2026000101" }, Textos(consulta, "NumeroNfse"));
        // DataInicial is expected to be today's date, even though the request gave none.
        Assert.Equal(new[] { DateTime.Now.ToString("yyyy-MM-dd") }, Textos(consulta, "DataInicial"));

        XmlDocument cancelamento = Serializa(plugin.ConverteCancelarNfseEnvio(new BeltaroCancelarNfseEnvio
        {
            CancelarNfseEnvio = new CancelarNfseEnvio { Pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento {
                IdentificacaoNfse = new tcIdentificacaoNfse { Numero = "2026000101", CpfCnpj = new tcCpfCnpj { Item = CNPJ }, InscricaoMunicipal = "123456", CodigoMunicipio = 4314902 },
                CodigoCancelamento = 2 } } }
        }));
        // Replace drops the namespace declarations from the child elements, so the comparison
        // checks names, order and values; CpfCnpj is expected to come out as a bare Cnpj element.
        Assert.Equal("<IdentificacaoNfse><Numero>2026000101</Numero><Cnpj>" + CNPJ + "</Cnpj><InscricaoMunicipal>123456</InscricaoMunicipal><CodigoMunicipio>4314902</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento>",
            cancelamento.GetElementsByTagName("InfPedidoCancelamento", "*")[0].InnerXml.Replace(" xmlns=\"http:/www.abrasf.org.br/nfse.xsd\"", ""));
    }

    [Fact]
    public void ConsultarNfseRps_consulta_o_webservice()
    {
        zensarix.Servidor servidor = Servidor();
        try
        {
            Func<string, string> consulta = numero =>
            {
                // Starts null here, so the test shows that the plugin fills the ref argument
                // itself.
                string resposta = null;
                BeltaroConsultarNfseRpsEnvio envio = new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio { Prestador = Prestador(), IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "A1", Tipo = 1 } } };
                plugin.BeltaroConsultarNfseRps(envio, "http://127.0.0.1:18089/", null, ref resposta);
                return resposta;
            };
            // RPS 102 in series A1, type 1, is expected to match note 2026000102 in the stub data.
            string achada = consulta("102");
            Assert.StartsWith("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse>", achada);
            Assert.Contains("<Numero>2026000102</Numero>", achada);

            // A missing RPS yields an E10 message naming the RPS number, series, type and the
            // prestador's CNPJ.
            Assert.Equal("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo>" +
                "<Mensagem>RPS 999 série A1 tipo 1 do prestador " + CNPJ + " não encontrado.</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>", consulta("999"));
        }
        finally
        {
            // Runs even after a failed assertion, so the next test can bind port 18089.
            servidor.Para();
        }
    }
}
