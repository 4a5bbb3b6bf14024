// Clientes SOAP 1.2 dos web services da SEFAZ usados pelo PrivalioController.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace ErpConsumoRFB
{
    /// <summary>
    /// Base comum dos clientes: SOAP 1.2, documento literal.
    /// </summary>
    public abstract class ClienteSefaz : SoapHttpClientProtocol
    {
        protected ClienteSefaz()
        {
            // Every client below derives from this class, so each one sends SOAP 1.2. The action
            // then travels as the action parameter of the application/soap+xml Content-Type rather
            // than in a SOAPAction header, and the stub's ResponderSoap reads it from there for
            // Bare calls.
            this.SoapVersion = SoapProtocolVersion.Soap12;
        }
    }

    /// <summary>
    /// Campos do cabeçalho SOAP nfeCabecMsg; cada serviço o declara no seu namespace.
    /// </summary>
    public abstract class CabecalhoSefaz : SoapHeader
    {
        /// <summary>
        /// These are public fields, so XmlSerializer writes them as child elements of the header in
        /// this order. A field left null is left out of the header rather than sent empty.
        /// </summary>
        public string cUF;
        public string versaoDados;
    }

    [WebServiceBinding(Name = "NfeStatusServicoSoap12", Namespace = NfeStatusServico.Ns)]
    public class NfeStatusServico : ClienteSefaz
    {
        /// <summary>
        /// Ns feeds the binding namespace, the action (Ns plus "/" plus the operation name) and the
        /// namespaces of the header, the request element and the result element, so changing this
        /// one constant moves all of them together.
        /// </summary>
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NfeStatusServico";

        /// <summary>
        /// Set cUF and versaoDados on this header before calling; while the field is null, no
        /// nfeCabecMsg header is written. Because the direction is InOut, a header that comes back
        /// in the response is read into this same field.
        /// </summary>
        public nfeCabecMsg nfeCabecMsgValue;

        /// <summary>
        /// Bare style puts the nfeDadosMsg element straight into the Body, with no wrapper named
        /// after the method, and expects nfeStatusServicoNFResult directly in the response Body.
        /// The stub names its Bare reply after the last action segment plus Result, so the action
        /// /nfeStatusServicoNF yields exactly this element name.
        /// </summary>
        [SoapHeader("nfeCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "/nfeStatusServicoNF", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeStatusServicoNFResult", Namespace = Ns)]
        public XmlNode nfeStatusServicoNF([XmlElement(Namespace = Ns)] XmlNode nfeDadosMsg)
        {
            // Invoke finds this method's SOAP attributes by the name given, so the string must
            // stay equal to the C# method name. It returns the deserialized outputs with the
            // return value at index 0. A SOAP fault from the server comes out of here as a thrown
            // SoapException, not as a null result.
            return (XmlNode)this.Invoke("nfeStatusServicoNF", new object[] { nfeDadosMsg })[0];
        }

        /// <summary>
        /// This empty nested type only gives the header element, named after the class, this
        /// service's namespace, which is why each service has its own distinct nfeCabecMsg type.
        /// </summary>
        [XmlRoot(Namespace = Ns)]
        public class nfeCabecMsg : CabecalhoSefaz
        {
        }
    }

    [WebServiceBinding(Name = "NfeStatusServico2Soap12", Namespace = NfeStatusServico2.Ns)]
    public class NfeStatusServico2 : ClienteSefaz
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NfeStatusServico2";

        public nfeCabecMsg nfeCabecMsgValue;

        /// <summary>
        /// Same shape as NfeStatusServico, but the operation and result names carry the 2 suffix.
        /// The action /nfeStatusServicoNF2 and the result element nfeStatusServicoNF2Result agree,
        /// as the stub's naming from the action requires.
        /// </summary>
        [SoapHeader("nfeCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "/nfeStatusServicoNF2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeStatusServicoNF2Result", Namespace = Ns)]
        public XmlNode nfeStatusServicoNF2([XmlElement(Namespace = Ns)] XmlNode nfeDadosMsg)
        {
            return (XmlNode)this.Invoke("nfeStatusServicoNF2", new object[] { nfeDadosMsg })[0];
        }

        [XmlRoot(Namespace = Ns)]
        public class nfeCabecMsg : CabecalhoSefaz
        {
        }
    }

    [WebServiceBinding(Name = "NfeStatusServico3Soap12", Namespace = NfeStatusServico3.Ns)]
    public class NfeStatusServico3 : ClienteSefaz
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NfeStatusServico3";

        public nfeCabecMsg nfeCabecMsgValue;

        /// <summary>
        /// Same operation name as NfeStatusServico; only the namespace differs, so the action
        /// becomes .../NfeStatusServico3/nfeStatusServicoNF and every element goes into the
        /// NfeStatusServico3 namespace.
        /// </summary>
        [SoapHeader("nfeCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "/nfeStatusServicoNF", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeStatusServicoNFResult", Namespace = Ns)]
        public XmlNode nfeStatusServicoNF([XmlElement(Namespace = Ns)] XmlNode nfeDadosMsg)
        {
            return (XmlNode)this.Invoke("nfeStatusServicoNF", new object[] { nfeDadosMsg })[0];
        }

        [XmlRoot(Namespace = Ns)]
        public class nfeCabecMsg : CabecalhoSefaz
        {
        }
    }

    [WebServiceBinding(Name = "NfeAutorizacaoSoap12", Namespace = NfeAutorizacao.Ns)]
    public class NfeAutorizacao : ClienteSefaz
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NfeAutorizacao";

        public nfeCabecMsg nfeCabecMsgValue;

        /// <summary>
        /// Sends an enviNFe batch. In the stub, the reply carries only a receipt number (nRec),
        /// whose outcome is then fetched through NfeRetAutorizacao or NfeRetAutorizacao3.
        /// </summary>
        [SoapHeader("nfeCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "/nfeAutorizacaoLote", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeAutorizacaoLoteResult", Namespace = Ns)]
        public XmlNode nfeAutorizacaoLote([XmlElement(Namespace = Ns)] XmlNode nfeDadosMsg)
        {
            return (XmlNode)this.Invoke("nfeAutorizacaoLote", new object[] { nfeDadosMsg })[0];
        }

        [XmlRoot(Namespace = Ns)]
        public class nfeCabecMsg : CabecalhoSefaz
        {
        }
    }

    [WebServiceBinding(Name = "NfeAutorizacao3Soap12", Namespace = NfeAutorizacao3.Ns)]
    public class NfeAutorizacao3 : ClienteSefaz
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NfeAutorizacao3";

        public nfeCabecMsg nfeCabecMsgValue;

        [SoapHeader("nfeCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "/nfeAutorizacaoLote", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeAutorizacaoLoteResult", Namespace = Ns)]
        public XmlNode nfeAutorizacaoLote([XmlElement(Namespace = Ns)] XmlNode nfeDadosMsg)
        {
            return (XmlNode)this.Invoke("nfeAutorizacaoLote", new object[] { nfeDadosMsg })[0];
        }

        [XmlRoot(Namespace = Ns)]
        public class nfeCabecMsg : CabecalhoSefaz
        {
        }
    }

    [WebServiceBinding(Name = "NfeRetAutorizacaoSoap12", Namespace = NfeRetAutorizacao.Ns)]
    public class NfeRetAutorizacao : ClienteSefaz
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NfeRetAutorizacao";

        public nfeCabecMsg nfeCabecMsgValue;

        [SoapHeader("nfeCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "/nfeRetAutorizacaoLote", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeRetAutorizacaoLoteResult", Namespace = Ns)]
        public XmlNode nfeRetAutorizacaoLote([XmlElement(Namespace = Ns)] XmlNode nfeDadosMsg)
        {
            return (XmlNode)this.Invoke("nfeRetAutorizacaoLote", new object[] { nfeDadosMsg })[0];
        }

        [XmlRoot(Namespace = Ns)]
        public class nfeCabecMsg : CabecalhoSefaz
        {
        }
    }

    [WebServiceBinding(Name = "NfeRetAutorizacao3Soap12", Namespace = NfeRetAutorizacao3.Ns)]
    public class NfeRetAutorizacao3 : ClienteSefaz
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NfeRetAutorizacao3";

        public nfeCabecMsg nfeCabecMsgValue;

        /// <summary>
        /// Unlike NfeRetAutorizacao, this operation has no Lote suffix. With the action
        /// .../NfeRetAutorizacao3/nfeRetAutorizacao, the stub replies with nfeRetAutorizacaoResult,
        /// which is the element this method reads.
        /// </summary>
        [SoapHeader("nfeCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "/nfeRetAutorizacao", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeRetAutorizacaoResult", Namespace = Ns)]
        public XmlNode nfeRetAutorizacao([XmlElement(Namespace = Ns)] XmlNode nfeDadosMsg)
        {
            return (XmlNode)this.Invoke("nfeRetAutorizacao", new object[] { nfeDadosMsg })[0];
        }

        [XmlRoot(Namespace = Ns)]
        public class nfeCabecMsg : CabecalhoSefaz
        {
        }
    }

    [WebServiceBinding(Name = "NfeInutilizacao2Soap12", Namespace = NfeInutilizacao2.Ns)]
    public class NfeInutilizacao2 : ClienteSefaz
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NfeInutilizacao2";

        public nfeCabecMsg nfeCabecMsgValue;

        [SoapHeader("nfeCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "/nfeInutilizacaoNF2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeInutilizacaoNF2Result", Namespace = Ns)]
        public XmlNode nfeInutilizacaoNF2([XmlElement(Namespace = Ns)] XmlNode nfeDadosMsg)
        {
            return (XmlNode)this.Invoke("nfeInutilizacaoNF2", new object[] { nfeDadosMsg })[0];
        }

        [XmlRoot(Namespace = Ns)]
        public class nfeCabecMsg : CabecalhoSefaz
        {
        }
    }

    [WebServiceBinding(Name = "RecepcaoEventoSoap12", Namespace = RecepcaoEvento.Ns)]
    public class RecepcaoEvento : ClienteSefaz
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/RecepcaoEvento";

        public nfeCabecMsg nfeCabecMsgValue;

        [SoapHeader("nfeCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
        [SoapDocumentMethod(Ns + "/nfeRecepcaoEvento", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeRecepcaoEventoResult", Namespace = Ns)]
        public XmlNode nfeRecepcaoEvento([XmlElement(Namespace = Ns)] XmlNode nfeDadosMsg)
        {
            // An envEvento may hold several evento elements. The stub returns one result node with
            // one retEvento per event inside it, so each event's cStat has to be checked on its
            // own.
            return (XmlNode)this.Invoke("nfeRecepcaoEvento", new object[] { nfeDadosMsg })[0];
        }

        [XmlRoot(Namespace = Ns)]
        public class nfeCabecMsg : CabecalhoSefaz
        {
        }
    }

    [WebServiceBinding(Name = "NFeDistribuicaoDFeSoap12", Namespace = NFeDistribuicaoDFe.Ns)]
    public class NFeDistribuicaoDFe : ClienteSefaz
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe";

        /// <summary>
        /// Wrapped style with no header: the request Body holds nfeDistDFeInteresse in Ns with
        /// nfeDadosMsg inside it, and the response is read from
        /// nfeDistDFeInteresseResponse/nfeDistDFeInteresseResult. The parameter takes
        /// RequestNamespace, and the stub tells this case apart from the Bare ones because the
        /// first Body child is not named nfeDadosMsg.
        /// </summary>
        [SoapDocumentMethod(Ns + "/nfeDistDFeInteresse", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode nfeDistDFeInteresse(XmlNode nfeDadosMsg)
        {
            return (XmlNode)this.Invoke("nfeDistDFeInteresse", new object[] { nfeDadosMsg })[0];
        }
    }
}
