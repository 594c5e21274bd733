namespace nfse_bravolin {
	using System.Xml.Serialization;
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http:/www.abrasf.org.br/nfse.xsd")]
	[System.Xml.Serialization.XmlRootAttribute("ConsultarNfseEnvio", Namespace="http:/www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public class ConsultarNfseEnvio {
		
		public tcIdentificacaoPrestador Prestador;
		
		public string NumeroNfse;
		
		public ConsultarNfseEnvioPeriodoEmissao PeriodoEmissao;
	}
	
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http:/www.abrasf.org.br/nfse.xsd")]
	public class ConsultarNfseEnvioPeriodoEmissao {
		
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime DataInicial;
		
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime DataFinal;
	}
}
