/*
 * Declares an empty page class that nests a Web Services Enhancements client proxy. The proxy is
 * bound to 'LocalBinding' and adds nothing to its base class.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Messaging;

public class WebService : System.Web.UI.Page
{
    public WebService()
    {
    }

    [WebServiceBindingAttribute(Name = "LocalBinding")]
    public class WebServiceClient : Microsoft.Web.Services3.WebServicesClientProtocol
    {
        public WebServiceClient() : base() { }
    }
}
