/*
 * Each test points LocalApplicationData at an empty folder and signs in once through the browser
 * flow. It then edits the saved token to drive a different path on a new authenticator: reuse of a
 * valid token, refresh of an expired one, browser sign-in after a refused refresh, and recovery
 * after a failed browser login. The tests share the "Environment" collection because they change a
 * process-wide environment variable.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using JamCast.Runtime.Authentication;
using JamCast.Runtime.Configuration.Client;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace JamCast.Runtime.Tests
{
    /// <summary>
    /// Runs against the stand-ins in stubs/, as README's test command starts them.
    /// </summary>
    [Collection("Environment")]
    public class AuthenticationTests
    {
        private static DefaultFenlaZoAuthenticator NewAuthenticator()
        {
            // Each call yields an instance with no state in memory, so a later instance can only
            // find earlier tokens through auth.json.
            return new DefaultFenlaZoAuthenticator(new DevelopmentClientEndpointConfiguration(), NullLogger<DefaultFenlaZoAuthenticator>.Instance);
        }

        /// <summary>
        /// This must be the same file the authenticator writes. On Linux it lies under the
        /// XDG_DATA_HOME folder that FreshLocalApplicationData sets.
        /// </summary>
        private static string AuthJsonPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jamcast", "auth.json");

        private static DefaultFenlaZoAuthenticator.SerializedToken ReadAuthJson()
        {
            return JsonConvert.DeserializeObject<DefaultFenlaZoAuthenticator.SerializedToken>(File.ReadAllText(AuthJsonPath))!;
        }

        private static void WriteAuthJson(DefaultFenlaZoAuthenticator.SerializedToken token)
        {
            File.WriteAllText(AuthJsonPath, JsonConvert.SerializeObject(token));
        }

        [Fact]
        public async Task SignInThroughTheBrowserWritesAuthJsonThatTheNextStartReuses()
        {
            FreshLocalApplicationData.Create();

            var (eventId, accessToken) = await NewAuthenticator().AuthenticateAsync();

            // With FENLAZO_EVENT_IDS set to "a,b", the event signed into is expected to be "a".
            Assert.Equal(Environment.GetEnvironmentVariable("FENLAZO_EVENT_IDS")!.Split(',')[0], eventId);
            var saved = ReadAuthJson();
            Assert.Equal(eventId, saved.EventId);
            Assert.Equal(accessToken, saved.AccessToken);
            Assert.False(string.IsNullOrEmpty(saved.RefreshToken));
            Assert.True(saved.ExpiresAtUtc > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            // A second instance reads the still-valid token from auth.json and returns the same
            // pair without signing in again.
            Assert.Equal((eventId, accessToken), await NewAuthenticator().AuthenticateAsync());
        }

        [Fact]
        public async Task ExpiringTokenIsRefreshedOnLoadAndSaved()
        {
            FreshLocalApplicationData.Create();
            var (eventId, accessToken) = await NewAuthenticator().AuthenticateAsync();
            var saved = ReadAuthJson();
            // An expiry 10 seconds in the past makes the next load refresh the token instead of
            // reusing it.
            saved.ExpiresAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10;
            WriteAuthJson(saved);

            var (refreshedEventId, refreshedToken) = await NewAuthenticator().AuthenticateAsync();

            Assert.Equal(eventId, refreshedEventId);
            Assert.NotEqual(accessToken, refreshedToken);
            Assert.Equal(refreshedToken, ReadAuthJson().AccessToken);
            // The refresh token is replaced on every refresh, so the saved one has to change too.
            Assert.NotEqual(saved.RefreshToken, ReadAuthJson().RefreshToken);
        }

        [Fact]
        public async Task RefusedRefreshSignsInThroughTheBrowserAgainOnLoadAndWhileRunning()
        {
            FreshLocalApplicationData.Create();
            var (_, accessToken) = await NewAuthenticator().AuthenticateAsync();
            var saved = ReadAuthJson();
            // A refresh token the service never issued gets refused, so loading has to fall back
            // to the browser sign-in.
            saved.RefreshToken = "never-issued";
            saved.ExpiresAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10;
            WriteAuthJson(saved);

            var (_, onLoad) = await NewAuthenticator().AuthenticateAsync();

            Assert.NotEqual(accessToken, onLoad);
            Assert.Equal(onLoad, ReadAuthJson().AccessToken);

            // Still fresh on load, due for renewal on the next call.
            saved = ReadAuthJson();
            saved.RefreshToken = "never-issued";
            // The first call, with about 302 seconds left, must return the saved token unchanged.
            // After the 3-second wait about 299 seconds remain, and the next call on the same
            // instance is expected to renew.
            saved.ExpiresAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 302;
            WriteAuthJson(saved);
            var authenticator = NewAuthenticator();
            Assert.Equal(onLoad, (await authenticator.AuthenticateAsync()).Item2);
            await Task.Delay(TimeSpan.FromSeconds(3));

            var (_, whileRunning) = await authenticator.AuthenticateAsync();

            Assert.NotEqual(onLoad, whileRunning);
            Assert.Equal(whileRunning, ReadAuthJson().AccessToken);
        }

        [Fact]
        public async Task FailedBrowserLoginLeavesTheAuthenticatorSignedOut()
        {
            FreshLocalApplicationData.Create();
            var (_, accessToken) = await NewAuthenticator().AuthenticateAsync();
            var saved = ReadAuthJson();
            // An empty refresh token with an expired access token leaves browser sign-in as the
            // only way to get a token.
            saved.RefreshToken = "";
            saved.ExpiresAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10;
            WriteAuthJson(saved);
            var authenticator = NewAuthenticator();

            // Every callback port taken, so the browser login fails.
            var taken = Enumerable.Range(51947, 6).Select(port =>
            {
                // Holding all six ports from 51947 to 51952 keeps the authenticator's callback
                // listener from binding any of them.
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                return listener;
            }).ToList();
            try
            {
                // Assert.ThrowsAsync<Exception> passes only if the exception's type is exactly
                // Exception, not a subclass.
                await Assert.ThrowsAsync<Exception>(() => authenticator.AuthenticateAsync());
            }
            finally
            {
                // The ports are freed even if the assertion fails, so the retry below can bind one
                // of them.
                taken.ForEach(listener => listener.Close());
            }

            // After the failure, the same instance must not hand back the earlier token; with the
            // ports free it signs in anew.
            Assert.NotEqual(accessToken, (await authenticator.AuthenticateAsync()).Item2);
        }
    }
}
