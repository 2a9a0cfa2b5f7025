/*
 * SOAP client proxies over SoapHttpClientProtocol, one class per remote operation and endpoint.
 * Each operation appears twice: once plainly named, and once with an h prefix on the class,
 * binding, element names, action and endpoint path. Execute hands the request XML as the single
 * Entrada string to Invoke, which wraps it in the request element named by the method attribute.
 * It then returns the text of the Resposta element from the reply. The constructors only set a
 * default endpoint, so a caller can assign Url afterwards to send elsewhere.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Proxies SOAP (referências web) dos serviços ABRASF da 4R Sistemas, como o wsdl.exe os gera:
// Execute envia o XML do pedido como um único texto em Entrada (SOAP 1.1, document/literal, namespace Abrasf2)
// e devolve o XML da resposta, que vem em Resposta.

namespace proxy_recepcionarloterpssincrono
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "RecepcionarLoteRpsSincronoSoapBinding", Namespace = "Abrasf2")]
    public partial class RecepcionarLoteRpsSincrono : SoapHttpClientProtocol
    {
        /// <summary>
        /// Sets the default endpoint; any instance whose Url is not reassigned posts here.
        /// </summary>
        public RecepcionarLoteRpsSincrono()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/arecepcionarloterpssincrono.aspx";
        }

        /// <summary>
        /// The action string becomes the SOAPAction header. The request and response element names
        /// and namespace must match the service exactly, or the call is rejected or the reply
        /// cannot be read. Wrapped style places Entrada as a child of the
        /// "RecepcionarLoteRpsSincrono.Execute" element.
        /// </summary>
        [SoapDocumentMethod("Abrasf2action/ARECEPCIONARLOTERPSSINCRONO.Execute", RequestElementName = "RecepcionarLoteRpsSincrono.Execute", RequestNamespace = "Abrasf2", ResponseElementName = "RecepcionarLoteRpsSincrono.ExecuteResponse", ResponseNamespace = "Abrasf2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Resposta")]
        public string Execute(string Entrada)
        {
            // Invoke finds this method's SOAP metadata by the name "Execute", so the string must
            // stay equal to the method name. The returned array holds the reply values in order.
            object[] results = this.Invoke("Execute", new object[] { Entrada });
            // results[0] is the Resposta value, already converted from XML to a string.
            return ((string)(results[0]));
        }
    }
}

namespace proxy_arecepcionarloterpssincrono
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "hRecepcionarLoteRpsSincronoSoapBinding", Namespace = "Abrasf2")]
    public partial class hRecepcionarLoteRpsSincrono : SoapHttpClientProtocol
    {
        /// <summary>
        /// Default endpoint for the h-prefixed variant of the synchronous batch operation.
        /// </summary>
        public hRecepcionarLoteRpsSincrono()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/ahrecepcionarloterpssincrono.aspx";
        }

        /// <summary>
        /// Same shape as the plain class; only the h prefix differs in the action and the element
        /// names.
        /// </summary>
        [SoapDocumentMethod("Abrasf2action/AHRECEPCIONARLOTERPSSINCRONO.Execute", RequestElementName = "hRecepcionarLoteRpsSincrono.Execute", RequestNamespace = "Abrasf2", ResponseElementName = "hRecepcionarLoteRpsSincrono.ExecuteResponse", ResponseNamespace = "Abrasf2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Resposta")]
        public string Execute(string Entrada)
        {
            // Same call path as the other proxies: one string in, Resposta out.
            object[] results = this.Invoke("Execute", new object[] { Entrada });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_consultarnfseporrps
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "ConsultarNfsePorRpsSoapBinding", Namespace = "Abrasf2")]
    public partial class ConsultarNfsePorRps : SoapHttpClientProtocol
    {
        /// <summary>
        /// Default endpoint for looking up an NFS-e by its RPS.
        /// </summary>
        public ConsultarNfsePorRps()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/aconsultarnfseporrps.aspx";
        }

        /// <summary>
        /// The request wrapper is "ConsultarNfsePorRps.Execute"; the Entrada string is expected to
        /// carry the lookup document.
        /// </summary>
        [SoapDocumentMethod("Abrasf2action/ACONSULTARNFSEPORRPS.Execute", RequestElementName = "ConsultarNfsePorRps.Execute", RequestNamespace = "Abrasf2", ResponseElementName = "ConsultarNfsePorRps.ExecuteResponse", ResponseNamespace = "Abrasf2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Resposta")]
        public string Execute(string Entrada)
        {
            object[] results = this.Invoke("Execute", new object[] { Entrada });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_caconsultarnfseporrps
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "hConsultarNfsePorRpsSoapBinding", Namespace = "Abrasf2")]
    public partial class hConsultarNfsePorRps : SoapHttpClientProtocol
    {
        /// <summary>
        /// Default endpoint for the h-prefixed lookup by RPS.
        /// </summary>
        public hConsultarNfsePorRps()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/ahconsultarnfseporrps.aspx";
        }

        /// <summary>
        /// Differs from ConsultarNfsePorRps only in the h prefix on the action and the element
        /// names.
        /// </summary>
        [SoapDocumentMethod("Abrasf2action/AHCONSULTARNFSEPORRPS.Execute", RequestElementName = "hConsultarNfsePorRps.Execute", RequestNamespace = "Abrasf2", ResponseElementName = "hConsultarNfsePorRps.ExecuteResponse", ResponseNamespace = "Abrasf2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Resposta")]
        public string Execute(string Entrada)
        {
            object[] results = this.Invoke("Execute", new object[] { Entrada });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_cancelarnfse
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "CancelarNfseSoapBinding", Namespace = "Abrasf2")]
    public partial class CancelarNfse : SoapHttpClientProtocol
    {
        /// <summary>
        /// Default endpoint for cancellation.
        /// </summary>
        public CancelarNfse()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/acancelarnfse.aspx";
        }

        /// <summary>
        /// The request wrapper is "CancelarNfse.Execute"; the reply's Resposta carries the
        /// cancellation result as XML text.
        /// </summary>
        [SoapDocumentMethod("Abrasf2action/ACANCELARNFSE.Execute", RequestElementName = "CancelarNfse.Execute", RequestNamespace = "Abrasf2", ResponseElementName = "CancelarNfse.ExecuteResponse", ResponseNamespace = "Abrasf2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Resposta")]
        public string Execute(string Entrada)
        {
            object[] results = this.Invoke("Execute", new object[] { Entrada });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_acancelarnfse
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "hCancelarNfseSoapBinding", Namespace = "Abrasf2")]
    public partial class hCancelarNfse : SoapHttpClientProtocol
    {
        /// <summary>
        /// Default endpoint for the h-prefixed cancellation.
        /// </summary>
        public hCancelarNfse()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/ahcancelarnfse.aspx";
        }

        /// <summary>
        /// Differs from CancelarNfse only in the h prefix on the action and the element names.
        /// </summary>
        [SoapDocumentMethod("Abrasf2action/AHCANCELARNFSE.Execute", RequestElementName = "hCancelarNfse.Execute", RequestNamespace = "Abrasf2", ResponseElementName = "hCancelarNfse.ExecuteResponse", ResponseNamespace = "Abrasf2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Resposta")]
        public string Execute(string Entrada)
        {
            // Returns whatever text the service put in Resposta, with no parsing here.
            object[] results = this.Invoke("Execute", new object[] { Entrada });
            return ((string)(results[0]));
        }
    }
}
