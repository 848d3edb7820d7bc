/*
 * Contract for getting the bound event ID and access token, returned as a (eventId, accessToken)
 * tuple.
 */
using System.Threading.Tasks;

namespace JamCast.Runtime.Authentication
{
    public interface IFenlaZoAuthenticator
    {
        Task<(string,string)> AuthenticateAsync();
    }
}
