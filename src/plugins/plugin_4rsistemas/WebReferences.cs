using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

// Proxies SOAP (referências web) dos serviços ABRASF da 4R Sistemas, como o wsdl.exe os gera:
// Execute envia o XML do pedido como um único texto (SOAP 1.1, document/literal) e devolve o XML da resposta.

namespace proxy_recepcionarloterpssincrono
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "RecepcionarLoteRpsSincronoSoapBinding", Namespace = "http://tempuri.org/")]
    public partial class RecepcionarLoteRpsSincrono : SoapHttpClientProtocol
    {
        public RecepcionarLoteRpsSincrono()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/arecepcionarloterpssincrono.aspx";
        }

        [SoapDocumentMethod("http://tempuri.org/Execute", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string Execute(string xml)
        {
            object[] results = this.Invoke("Execute", new object[] { xml });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_arecepcionarloterpssincrono
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "hRecepcionarLoteRpsSincronoSoapBinding", Namespace = "http://tempuri.org/")]
    public partial class hRecepcionarLoteRpsSincrono : SoapHttpClientProtocol
    {
        public hRecepcionarLoteRpsSincrono()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/ahrecepcionarloterpssincrono.aspx";
        }

        [SoapDocumentMethod("http://tempuri.org/Execute", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string Execute(string xml)
        {
            object[] results = this.Invoke("Execute", new object[] { xml });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_consultarnfseporrps
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "ConsultarNfsePorRpsSoapBinding", Namespace = "http://tempuri.org/")]
    public partial class ConsultarNfsePorRps : SoapHttpClientProtocol
    {
        public ConsultarNfsePorRps()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/aconsultarnfseporrps.aspx";
        }

        [SoapDocumentMethod("http://tempuri.org/Execute", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string Execute(string xml)
        {
            object[] results = this.Invoke("Execute", new object[] { xml });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_caconsultarnfseporrps
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "hConsultarNfsePorRpsSoapBinding", Namespace = "http://tempuri.org/")]
    public partial class hConsultarNfsePorRps : SoapHttpClientProtocol
    {
        public hConsultarNfsePorRps()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/ahconsultarnfseporrps.aspx";
        }

        [SoapDocumentMethod("http://tempuri.org/Execute", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string Execute(string xml)
        {
            object[] results = this.Invoke("Execute", new object[] { xml });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_cancelarnfse
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "CancelarNfseSoapBinding", Namespace = "http://tempuri.org/")]
    public partial class CancelarNfse : SoapHttpClientProtocol
    {
        public CancelarNfse()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/acancelarnfse.aspx";
        }

        [SoapDocumentMethod("http://tempuri.org/Execute", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string Execute(string xml)
        {
            object[] results = this.Invoke("Execute", new object[] { xml });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_acancelarnfse
{
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "hCancelarNfseSoapBinding", Namespace = "http://tempuri.org/")]
    public partial class hCancelarNfse : SoapHttpClientProtocol
    {
        public hCancelarNfse()
        {
            this.Url = "http://municipio.sistemas4r.com.br/abrasf/ahcancelarnfse.aspx";
        }

        [SoapDocumentMethod("http://tempuri.org/Execute", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string Execute(string xml)
        {
            object[] results = this.Invoke("Execute", new object[] { xml });
            return ((string)(results[0]));
        }
    }
}
