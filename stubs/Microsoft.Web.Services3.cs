// Stand-in for Microsoft.Web.Services3 (WSE 3.0), which no package registry serves.
// Only what src/ names: the client protocol base class that WebService.WebServiceClient
// derives from, and the Messaging namespace that src/WebService.cs imports.
namespace Microsoft.Web.Services3
{
    public class WebServicesClientProtocol : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
    }
}

namespace Microsoft.Web.Services3.Messaging
{
}
