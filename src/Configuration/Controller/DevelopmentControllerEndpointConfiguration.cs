/*
 * Controller endpoints for local development: the top-bar page, the controller WebSocket and the
 * API on localhost:5001, plus a plain RTMP server on port 1935.
 */
using Microsoft.Extensions.Logging;

namespace JamCast.Runtime.Configuration.Controller
{
    public class DevelopmentControllerEndpointConfiguration : IControllerEndpointConfiguration
    {
        public string FenlaZoTopBarURL => "https://localhost:5001/stream/header";

        public string FenlaZoWebSocketURL => "wss://localhost:5001/api/jamcast/controller/ws";

        public string FenlaZoApiURL => "https://localhost:5001/api/jamcast";

        public string RTMPBaseURL => "rtmp://localhost:1935";
    }
}
