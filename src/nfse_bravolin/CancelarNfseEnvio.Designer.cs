namespace nfse_bravolin {
	using System.Xml.Serialization;
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http:/www.abrasf.org.br/nfse.xsd")]
	[System.Xml.Serialization.XmlRootAttribute("CancelarNfseEnvio", Namespace="http:/www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public class CancelarNfseEnvio {
		
		public tcPedidoCancelamento Pedido;
	}
}
