namespace nfse_bravolin {
	using System.Xml.Serialization;
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http:/www.abrasf.org.br/nfse.xsd")]
	[System.Xml.Serialization.XmlRootAttribute("ConsultarNfseRpsResposta", Namespace="http:/www.abrasf.org.br/nfse.xsd", IsNullable=false)]
	public class ConsultarNfseRpsResposta {
		
		[System.Xml.Serialization.XmlElementAttribute("CompNfse", typeof(tcCompNfse))]
		[System.Xml.Serialization.XmlElementAttribute("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
		public object Item;
	}
}
