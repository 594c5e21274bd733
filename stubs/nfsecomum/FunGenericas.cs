// Stand-in for the integrator's Funcoes.FunGenericas: only MontaCompNfse, which the plug-in calls.
using System.Text;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// The CompNfse elements of xml (any namespace; xml may itself be one), one after another,
        /// whose provider IdentificacaoPrestador holds the given Cnpj.
        /// </summary>
        public static string MontaCompNfse(string xml, string cnpj)
        {
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(xml);
            StringBuilder notas = new StringBuilder();
            foreach (XmlElement comp in documento.GetElementsByTagName("CompNfse", "*"))
            {
                foreach (XmlElement prestador in comp.GetElementsByTagName("IdentificacaoPrestador", "*"))
                {
                    XmlNodeList cnpjs = prestador.GetElementsByTagName("Cnpj", "*");
                    if (cnpjs.Count > 0 && cnpjs[0].InnerText.Trim() == cnpj)
                    {
                        notas.Append(comp.OuterXml);
                        break;
                    }
                }
            }
            return notas.ToString();
        }
    }
}
