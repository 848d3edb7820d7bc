/*
 * The API base URL shared by client and controller; the authenticator appends "/events" to it.
 */
namespace JamCast.Runtime.Configuration
{
    public interface ICommonEndpointConfiguration
    {
        string FenlaZoApiURL { get; }
    }
}
