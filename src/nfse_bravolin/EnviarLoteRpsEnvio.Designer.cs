namespace nfse_bravolin {
	using System.Xml.Serialization;
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http:/www.abrasf.org.br/nfse.xsd")]
	[System.Xml.Serialization.XmlRootAttribute("EnviarLoteRpsEnvio", Namespace="http:/www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public class EnviarLoteRpsEnvio {
		
		public tcLoteRps LoteRps;
	}
}
