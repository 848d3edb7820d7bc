/*
 * Controller endpoints: the common API base URL plus the top-bar page, the controller WebSocket
 * and the RTMP base URL.
 */
namespace JamCast.Runtime.Configuration.Controller
{
    public interface IControllerEndpointConfiguration : ICommonEndpointConfiguration
    {
        string FenlaZoTopBarURL { get; }
        string FenlaZoWebSocketURL { get; }

        string RTMPBaseURL { get; }
    }
}
