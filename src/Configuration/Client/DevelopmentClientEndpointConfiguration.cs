/*
 * Client endpoints for local development, with the API and WebSocket both served from localhost
 * port 5001.
 */
namespace JamCast.Runtime.Configuration.Client
{
    public class DevelopmentClientEndpointConfiguration : IClientEndpointConfiguration
    {
        public string FenlaZoWebSocketURL => "wss://localhost:5001/api/jamcast/client/ws";

        public string FenlaZoApiURL => "https://localhost:5001/api/jamcast";
    }
}
