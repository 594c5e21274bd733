namespace nfse_bravolin {
	using System.Xml.Serialization;
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http:/www.abrasf.org.br/nfse.xsd")]
	[System.Xml.Serialization.XmlRootAttribute("ConsultarNfseRpsEnvio", Namespace="http:/www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public class ConsultarNfseRpsEnvio {
		
		public tcIdentificacaoRps IdentificacaoRps;
		
		public tcIdentificacaoPrestador Prestador;
	}
}
