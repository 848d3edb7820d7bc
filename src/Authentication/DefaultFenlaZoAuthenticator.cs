/*
 * Gets an event ID and an access token for the FenlaZo API, and caches them in memory and in
 * auth.json so the browser sign-in runs only when no usable token or refresh token is left.
 * AuthenticateAsync tries three sources in order. First is the in-memory token, renewed through
 * RefreshAsync within 300 seconds of expiry. Next is the saved file, whose token is returned as it
 * is or refreshed. Last is an OAuth authorization-code login in the default browser, with a local
 * HttpListener catching the redirect, followed by an events lookup that binds to the first event.
 * Each successful refresh or login rewrites auth.json, with the expiry taken from the JWT by
 * GetAccessTokenExpiry.
 */
using JamCast.Protocol;
using JamCast.Runtime.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;

namespace JamCast.Runtime.Authentication
{
    public class DefaultFenlaZoAuthenticator : IFenlaZoAuthenticator
    {
        private readonly ICommonEndpointConfiguration _endpointConfiguration;
        private readonly ILogger<DefaultFenlaZoAuthenticator> _logger;
        private readonly string _tokenPath;

        /// <summary>
        /// Set only after a token has been loaded, refreshed or obtained. While it is true,
        /// AuthenticateAsync skips the file and the browser and serves the in-memory token.
        /// </summary>
        private bool _authenticated;
        private string _eventId;
        private string _accessToken;
        private string _refreshToken;
        /// <summary>
        /// Unix seconds at which the access token expires, read from the JWT; renewal starts 300
        /// seconds before it. The long.MaxValue start is always overwritten before _authenticated
        /// becomes true.
        /// </summary>
        private long _renewAt = long.MaxValue;

        private const string _clientId = "YOUR_CLIENT_ID";
        private const string _clientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// {__PORT__} is replaced with the same chosen port for both the listener prefix and the
        /// redirect URI, so the browser is sent back to the port being listened on.
        /// </summary>
        private const string _listeningPrefix = "http://localhost:{__PORT__}/";
        /// <summary>
        /// Set from _listeningPrefix each time a port is chosen, so it is not const.
        /// </summary>
        private string _redirectUri = "http://localhost:{__PORT__}/callback";

        public DefaultFenlaZoAuthenticator(ICommonEndpointConfiguration endpointConfiguration, ILogger<DefaultFenlaZoAuthenticator> logger)
        {
            this._endpointConfiguration = endpointConfiguration;
            this._logger = logger;
            // The folder is "JamCast" on Windows and "jamcast" elsewhere, under the local
            // application data folder.
            this._tokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                    ? "JamCast"
                    : "jamcast",
                "auth.json");
            // Created up front so later writes of auth.json don't fail for a missing folder; this
            // does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(this._tokenPath));
        }

        /// <summary>
        /// On an error status this returns a null access token, and the caller signs in through the
        /// browser again. A success body without refresh_token keeps the given refresh token.
        /// </summary>
        private async Task<(string, string)> RefreshAsync(string refreshToken)
        {
            using (var client = new HttpClient())
            {
                // Standard OAuth refresh_token grant, posted as form fields together with the
                // client credentials.
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "client_id", _clientId },
                    { "client_secret", _clientSecret },
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refreshToken },
                });
                var tokenResponse = await client.PostAsync("https://id.login.example/connect/token", content);
                if (tokenResponse.IsSuccessStatusCode)
                {
                    using (var json = JsonDocument.Parse(await tokenResponse.Content.ReadAsStringAsync()))
                    {
                        _logger.LogInformation("Successfully updated user's refresh and access token from refresh_token grant.");
                        return (json.RootElement.GetProperty("access_token").GetString(), json.RootElement.TryGetProperty("refresh_token", out var rotated) ? rotated.GetString() : refreshToken);
                    }
                }
                else
                {
                    _logger.LogError("Failed to use refresh token to obtain new access token! Got error: " + await tokenResponse.Content.ReadAsStringAsync());
                    // Returning the old refresh token means the runtime caller, which assigns both
                    // items to its fields, keeps a refresh token even after a refusal.
                    return (null!, refreshToken);
                }
            }
        }

        private long GetAccessTokenExpiry(string accessToken)
        {
            // ReadJwtToken only parses the token and does not check its signature; ValidTo comes
            // from the exp claim, so exp 1000 yields 1000 here.
            var jwt = new JwtSecurityTokenHandler().ReadJwtToken(accessToken);
            var expires = new DateTimeOffset(jwt.ValidTo.ToUniversalTime(), TimeSpan.Zero);
            return expires.ToUnixTimeSeconds();
        }

        public async Task<(string,string)> AuthenticateAsync()
        {
            // Taken once and reused for the whole call, including the sanity check after a browser
            // login.
            var currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (_authenticated)
            {
                // Renew our authentication as part of this process if it's about to run out anyway.
                if ((_renewAt - 300) < currentTime)
                {
                    this._logger.LogInformation("Need to refresh access token during runtime...");
                    (_accessToken, _refreshToken) = await RefreshAsync(_refreshToken);
                    if (_accessToken == null)
                    {
                        // Refused: start again from auth.json, and from there the browser login.
                        this._authenticated = false;
                        // auth.json still holds the old tokens, so the recursive call may try the
                        // same refresh once more before it opens the browser.
                        return await AuthenticateAsync();
                    }
                    _renewAt = GetAccessTokenExpiry(_accessToken);

                    var newContents = JsonConvert.SerializeObject(new SerializedToken
                    {
                        EventId = _eventId,
                        AccessToken = _accessToken,
                        RefreshToken = _refreshToken,
                        ExpiresAtUtc = _renewAt,
                    });
                    // Persisting the rotated refresh token matters, because the next start-up
                    // refreshes from this file.
                    await File.WriteAllTextAsync(_tokenPath, newContents);
                    _logger.LogInformation("Wrote new authentication information to disk.");
                }
                return (_eventId, _accessToken);
            }

            if (File.Exists(_tokenPath))
            {
                SerializedToken? savedToken = null;
                try
                {
                    // Only JSON parse errors are swallowed; an exception from reading the file
                    // still propagates.
                    savedToken = JsonConvert.DeserializeObject<SerializedToken>(await File.ReadAllTextAsync(_tokenPath));
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }
                // A file that deserializes to null, or does not parse, falls through to the browser login.
                if (savedToken != null)
                {
                    this._logger.LogInformation("Loaded authentication information from disk.");
                    _eventId = savedToken.EventId;
                    _accessToken = savedToken.AccessToken;
                    _refreshToken = savedToken.RefreshToken;
                    _renewAt = savedToken.ExpiresAtUtc;

                    // Three outcomes: a near-expiry token with a refresh token is refreshed; a
                    // token more than 300 seconds from expiry is returned; anything else,
                    // including no refresh token near expiry or exactly 300 seconds left, goes to
                    // the browser.
                    if (!string.IsNullOrWhiteSpace(this._refreshToken) && (_renewAt - 300) < currentTime)
                    {
                        this._logger.LogInformation("Obtaining new access token with refresh token, because the access token has (maybe almost) expired.");
                        (var newAccessToken, var newRefreshToken) = await RefreshAsync(savedToken.RefreshToken);

                        // A refused refresh falls through to the browser login.
                        if (newAccessToken != null)
                        {
                            this._logger.LogInformation("Refreshed access token on load.");
                            _accessToken = newAccessToken;
                            _refreshToken = newRefreshToken;
                            // The new expiry must come from the new token, or the next call would
                            // see the old one and refresh again at once.
                            _renewAt = GetAccessTokenExpiry(_accessToken);
                            this._authenticated = true;

                            var newContents = JsonConvert.SerializeObject(new SerializedToken
                            {
                                EventId = _eventId,
                                AccessToken = _accessToken,
                                RefreshToken = _refreshToken,
                                ExpiresAtUtc = _renewAt,
                            });
                            await File.WriteAllTextAsync(_tokenPath, newContents);

                            return (_eventId, _accessToken);
                        }
                    }
                    else if ((_renewAt - 300) > currentTime)
                    {
                        this._logger.LogInformation("Returning access token that was on disk, because it's still up-to-date.");
                        this._authenticated = true;
                        return (_eventId, _accessToken);
                    }
                    else
                    {
                        this._logger.LogInformation($"Need to perform full login flow, because the renew at time of {_renewAt - 300} was earlier than {currentTime}.");
                    }
                }
            }

            this._logger.LogInformation("Require authentication, opening the login screen in your web browser...");

            // Try and find an appropriate port before launching our web browser so that
            // we know ahead of time that we're going to be able to catch the authentication code.
            HttpListener listener = null;
            int usePort = 0;
            // Tries ports 51947 to 51952, six in all, and keeps the first on which the listener
            // starts.
            for (var port = 51947; port < 51953; port++)
            {
                try
                {
                    // The listener is assigned before Start, so after six failures it is still
                    // non-null; usePort staying 0 is what marks that failure below.
                    listener = new HttpListener();
                    listener.Prefixes.Add(_listeningPrefix.Replace("{__PORT__}", port.ToString()));
                    listener.Start();
                    usePort = port;
                    break;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
            }
            if (listener == null || usePort == 0)
            {
                this._logger.LogError("No ports were available for authentication!");
                throw new Exception("No ports were available for authentication!");
            }

            // Continue with opening the browser...
            this._redirectUri = _listeningPrefix.Replace("{__PORT__}", usePort.ToString()) + "callback";
            // Under the OAuth scope rules, offline_access asks the server for a refresh token as
            // well as an access token.
            string authUrl = $"https://id.login.example/connect/authorize?client_id={HttpUtility.UrlEncode(_clientId)}&scope=offline_access&response_type=code&redirect_uri={HttpUtility.UrlEncode(this._redirectUri)}";
            // UseShellExecute = true lets the operating system open the URL in the default browser
            // instead of running it as a program.
            Process.Start(new ProcessStartInfo(authUrl)
            {
                UseShellExecute = true,
            });

            this._logger.LogInformation("Waiting for the login code callback...");
            string authorizationCode = null!;
            // Runs until a /callback request arrives; requests to any other path get an empty
            // response and the wait goes on.
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                try
                {
                    if (context.Request.Url?.AbsolutePath == "/callback")
                    {
                        var query = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
                        // Null when the redirect carries no code, as on an error redirect; that
                        // case throws after the loop.
                        authorizationCode = query["code"];

                        context.Response.StatusCode = (int)HttpStatusCode.OK;
                        context.Response.AddHeader("Content-Type", "text/html");
                        // leaveOpen keeps disposing the writer from closing the stream; the
                        // finally block closes it.
                        using (var writer = new StreamWriter(context.Response.OutputStream, Encoding.UTF8, 2048, leaveOpen: true))
                        {
                            await writer.WriteLineAsync("<html><body style='width: 100vw; height: 100vh; margin: 0; padding: 0; display: flex; justify-content: center; align-items: center; align-content: center; font-family: sans-serif;'><span>Success! You can now close this window.</span></body></html>");
                            // Leaving the using block flushes the page into the stream before the
                            // finally block closes it, so the browser gets the full page.
                            break;
                        }
                    }
                }
                finally
                {
                    context.Response.OutputStream.Close();
                }
            }

            listener.Stop();

            if (authorizationCode == null)
            {
                this._logger.LogError("Unable to authorize you.");
                throw new InvalidOperationException("Failed to authorize user!");
            }
            else
            {
                this._logger.LogInformation($"Obtained the authorization code.");
            }

            Newtonsoft.Json.Linq.JObject tokenResponse;
            string accessToken, refreshToken;
            // Authorization-code exchange; its redirect_uri must equal the one sent to the
            // authorize endpoint.
            using (var client = new HttpClient())
            using (var reply = await client.PostAsync("https://id.login.example/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "redirect_uri", this._redirectUri },
                { "client_id", _clientId },
                { "client_secret", _clientSecret },
                { "code", authorizationCode },
            })))
            {
                // The body is parsed whatever the status; an error body or a null result leaves
                // accessToken null, and that throws below.
                tokenResponse = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(await reply.Content.ReadAsStringAsync());
                accessToken = tokenResponse?.Property("access_token")?.ToObject<string>();
                // May be null if the server sends no refresh token; such a token is saved as is,
                // and a later start-up then needs the browser again.
                refreshToken = tokenResponse?.Property("refresh_token")?.ToObject<string>();
            }

            if (accessToken == null)
            {
                this._logger.LogError("Unable to authorize you.");
                throw new InvalidOperationException("Failed to authorize user!");
            }
            else
            {
                this._logger.LogInformation($"Obtained the access token.");
            }

            // Now "connect" to a fenlazo instance by determining which event ID we're bound to
            string eventId = null!;
            using (var client = new HttpClient())
            {
                try
                {
                    // GetStringAsync throws HttpRequestException on a non-success status. An empty
                    // or null events array throws below, and otherwise the first event is used.
                    eventId = JsonConvert.DeserializeObject<ClientEvent[]>(
                        await client.GetStringAsync($"{_endpointConfiguration.FenlaZoApiURL}/events?jwt={HttpUtility.UrlEncode(accessToken)}"))
                            ?.FirstOrDefault()?.Id;
                    if (eventId == null)
                    {
                        this._logger.LogError("You're not authorized for any events.");
                        throw new InvalidOperationException("Not connected to any events!");
                    }
                }
                catch (HttpRequestException)
                {
                    this._logger.LogError("Unable to connect to FenlaZo.");
                    throw;
                }
            }

            // State is set only after every check has passed, so a failed login leaves
            // _authenticated false and the next call starts over.
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _renewAt = GetAccessTokenExpiry(accessToken);
            // An expiry already in the past means the JWT time could not be trusted, so nothing is
            // stored.
            if (_renewAt < currentTime)
            {
                throw new InvalidOperationException($"Time conversion is bogus!");
            }
            _eventId = eventId;
            this._authenticated = true;
            _logger.LogInformation("Successfully authorized you for event '" + eventId + "'.");

            var serialized = JsonConvert.SerializeObject(new SerializedToken
            {
                EventId = _eventId,
                AccessToken = accessToken,
                RefreshToken = _refreshToken,
                ExpiresAtUtc = _renewAt,
            });
            await File.WriteAllTextAsync(_tokenPath, serialized);

            return (_eventId, _accessToken);
        }

        /// <summary>
        /// Shape of auth.json; the camelCase names are what both the reads and the writes here use.
        /// </summary>
        public class SerializedToken
        {
            [JsonProperty("eventId")]
            public string EventId { get; set; } = null!;

            [JsonProperty("accessToken")]
            public string AccessToken { get; set; } = null!;

            [JsonProperty("refreshToken")]
            public string RefreshToken { get; set; } = null!;

            /// <summary>
            /// Unix seconds, the same value as _renewAt.
            /// </summary>
            [JsonProperty("expiresAtUtc")]
            public long ExpiresAtUtc { get; set; }
        }
    }
}
