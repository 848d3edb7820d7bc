/*
 * Controller endpoints for production on fenlazo.example, with streaming sent over TLS-wrapped
 * RTMP (rtmps) on port 1936 of the rtmp subdomain.
 */
using Microsoft.Extensions.Logging;

namespace JamCast.Runtime.Configuration.Controller
{
    public class ProductionControllerEndpointConfiguration : IControllerEndpointConfiguration
    {
        public string FenlaZoTopBarURL => "https://fenlazo.example/stream/header";

        public string FenlaZoWebSocketURL => "wss://fenlazo.example/api/jamcast/controller/ws";

        public string FenlaZoApiURL => "https://fenlazo.example/api/jamcast";

        public string RTMPBaseURL => "rtmps://rtmp.fenlazo.example:1936";
    }
}
