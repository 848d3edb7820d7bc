/*
 * Client endpoints: the common API base URL plus a client WebSocket URL.
 */
namespace JamCast.Runtime.Configuration.Client
{
    public interface IClientEndpointConfiguration : ICommonEndpointConfiguration
    {
        string FenlaZoWebSocketURL { get; }
    }
}
