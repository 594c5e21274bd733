namespace nfse_bravolin {
	using System.Xml.Serialization;
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http:/www.abrasf.org.br/nfse.xsd")]
	[System.Xml.Serialization.XmlRootAttribute("ConsultarLoteRpsEnvio", Namespace="http:/www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public class ConsultarLoteRpsEnvio {
		
		public tcIdentificacaoPrestador Prestador;
		
		public string Protocolo;
	}
}
