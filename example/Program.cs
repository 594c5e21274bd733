/*
 * Runs one NFS-e operation through the plug-in from the command line: Main prints the plug-in's
 * version and URLs to standard error, Le deserializes the request file into the type the chosen
 * operation takes, and the reply the plug-in fills in goes to standard output.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;

namespace integrador
{
    /// <summary>
    /// The integrator's part: creates the plug-in, reads a request file, calls the plug-in and
    /// prints its reply.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Needs the operation name, the request file and the URL; with fewer, or with an
            // unknown operation below, it exits with code 2 and prints nothing to standard output.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("uso: integrador.exe <EnviarLoteRpsSincrono|ConsultarLoteRps|ConsultarNfseRps|ConsultarNfse> <pedido.xml> <url>");
                return 2;
            }
            IPluginSolucao plugin = new plugins.plugin_bravolin_zensarix_v204();
            string versao = null, producao = null, homologacao = null;
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.Error.WriteLine("Versao: " + versao);
            Console.Error.WriteLine("Producao: " + producao);
            Console.Error.WriteLine("Homologacao: " + homologacao);

            string resposta = null;
            switch (args[0])
            {
                case "EnviarLoteRpsSincrono":
                    // No operation gets a certificate (null); only the send call takes tentativas
                    // and intervalo, given here as 1 and 0.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, 1, 0, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], null, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], null, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), args[2], null, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("operação desconhecida: " + args[0]);
                    return 2;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// The file's root element must match T's XmlRoot name and namespace, or XmlSerializer
        /// throws InvalidOperationException.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (Stream leitor = File.OpenRead(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
