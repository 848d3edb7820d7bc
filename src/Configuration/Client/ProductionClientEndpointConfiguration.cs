/*
 * Client endpoints for production, with the API and WebSocket on the fenlazo.example host.
 */
namespace JamCast.Runtime.Configuration.Client
{
    public class ProductionClientEndpointConfiguration : IClientEndpointConfiguration
    {
        public string FenlaZoWebSocketURL => "wss://fenlazo.example/api/jamcast/client/ws";

        public string FenlaZoApiURL => "https://fenlazo.example/api/jamcast";
    }
}
