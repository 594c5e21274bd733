// Stand-in for the zensarix NFS-e webservice, which no machine here can reach. It answers the two
// SOAP operations the plug-in posts, ConsultarNfsePorRps and ConsultarLoteRps, from the NFS-e held
// in a data file, in the layout the plug-in's formataResposta takes apart.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace zensarix
{
    public class Servidor
    {
        private const string DECLARACAO = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        private readonly HttpListener ouvinte = new HttpListener();
        private readonly XmlDocument notas = new XmlDocument();

        public Servidor(string prefixo, string arquivoNotas)
        {
            notas.Load(arquivoNotas);
            ouvinte.Prefixes.Add(prefixo);
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: zensarix.exe <prefixo, ex. http://127.0.0.1:8089/> <notas.xml>");
                Environment.Exit(2);
            }
            new Servidor(args[0], args[1]).Inicia();
            Console.WriteLine("zensarix (stand-in) ouvindo em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia()
        {
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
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
                try { contexto = ouvinte.GetContext(); }
                catch (Exception) { return; }
                string corpo;
                try
                {
                    contexto.Response.StatusCode = 200;
                    corpo = Responde(new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd());
                }
                catch (Exception exc)
                {
                    contexto.Response.StatusCode = 500;
                    corpo = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><SOAP-ENV:Fault><faultcode>SOAP-ENV:Client</faultcode><faultstring>" +
                        System.Security.SecurityElement.Escape(exc.Message) + "</faultstring></SOAP-ENV:Fault></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                }
                byte[] dados = new UTF8Encoding(false).GetBytes(corpo);
                contexto.Response.ContentType = "text/xml; charset=UTF-8";
                contexto.Response.ContentLength64 = dados.Length;
                contexto.Response.OutputStream.Write(dados, 0, dados.Length);
                contexto.Response.Close();
            }
        }

        /// <summary>The SOAP reply to one posted envelope; throws on anything but ConsultarNfsePorRps and ConsultarLoteRps.</summary>
        public string Responde(string soap)
        {
            XmlDocument envelope = new XmlDocument();
            envelope.LoadXml(soap);
            XmlNode xml = envelope.SelectSingleNode("//*[local-name()='Body']/*/*[local-name()='xml']");
            string operacao = xml == null ? null : xml.ParentNode.LocalName;
            if (operacao != "ConsultarNfsePorRps" && operacao != "ConsultarLoteRps")
            {
                throw new InvalidOperationException("Operação não atendida por este serviço.");
            }
            XmlDocument pedido = new XmlDocument();
            pedido.LoadXml(xml.InnerText.Trim('\uFEFF', ' ', '\r', '\n'));
            string interna = operacao == "ConsultarLoteRps" ? Lote(pedido) : Rps(pedido);
            return DECLARACAO + "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"http://nfse.zensarix.rs.gov.br/webservice/index/producao\">" +
                "<SOAP-ENV:Body><ns1:" + operacao + "Response><return>" + interna.Replace("<", "&lt;").Replace(">", "&gt;") +
                "</return></ns1:" + operacao + "Response></SOAP-ENV:Body></SOAP-ENV:Envelope>";
        }

        /// <summary>The NFS-e of the RPS and provider asked for, or error E10.</summary>
        private string Rps(XmlDocument pedido)
        {
            string numero = Valor(pedido, "IdentificacaoRps", "Numero");
            string serie = Valor(pedido, "IdentificacaoRps", "Serie");
            string tipo = Valor(pedido, "IdentificacaoRps", "Tipo");
            string cnpj = Valor(pedido, "Prestador", "Cnpj");
            foreach (XmlNode nota in notas.SelectNodes("//*[local-name()='CompNfse']"))
            {
                if (Valor(nota, "IdentificacaoRps", "Numero") == numero && Valor(nota, "IdentificacaoRps", "Serie") == serie &&
                    Valor(nota, "IdentificacaoRps", "Tipo") == tipo && Valor(nota, "IdentificacaoPrestador", "Cnpj") == cnpj)
                {
                    return DECLARACAO + "<ConsultarNfseRpsResposta xmlns:ii=\"urn:BravoLin\">" + nota.OuterXml + "</ConsultarNfseRpsResposta>";
                }
            }
            return Erro("RPS " + numero + " série " + serie + " tipo " + tipo + " do prestador " + cnpj + " não encontrado.");
        }

        /// <summary>The provider's NFS-e in the batch of the protocol asked for, or error E10.</summary>
        private string Lote(XmlDocument pedido)
        {
            string protocolo = pedido.SelectSingleNode("//*[local-name()='Protocolo']").InnerText.Trim();
            string cnpj = Valor(pedido, "Prestador", "Cnpj");
            StringBuilder lista = new StringBuilder();
            foreach (XmlElement lote in notas.SelectNodes("//Lote"))
            {
                if (lote.GetAttribute("Protocolo") != protocolo)
                {
                    continue;
                }
                foreach (XmlNode nota in lote.SelectNodes("*[local-name()='CompNfse']"))
                {
                    if (Valor(nota, "IdentificacaoPrestador", "Cnpj") == cnpj)
                    {
                        lista.Append(nota.OuterXml);
                    }
                }
            }
            if (lista.Length == 0)
            {
                return Erro("Lote de protocolo " + protocolo + " do prestador " + cnpj + " não encontrado.");
            }
            return DECLARACAO + "<ConsultarLoteRpsResposta xmlns:ii=\"urn:BravoLin\"><ListaNfse>" + lista + "</ListaNfse></ConsultarLoteRpsResposta>";
        }

        private static string Erro(string mensagem)
        {
            return DECLARACAO + "<ii:ErroWebServiceResposta xmlns:ii=\"urn:BravoLin\"><ii:CodigoErro>E10</ii:CodigoErro><ii:MensagemErro>" + mensagem + "</ii:MensagemErro></ii:ErroWebServiceResposta>";
        }

        /// <summary>Text of the first pai/filho pair below no, by local names; null when absent.</summary>
        private static string Valor(XmlNode no, string pai, string filho)
        {
            XmlNode achado = no.SelectSingleNode(".//*[local-name()='" + pai + "']/*[local-name()='" + filho + "']");
            return achado == null ? null : achado.InnerText.Trim();
        }
    }
}
