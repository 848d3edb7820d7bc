using System;
using System.IO;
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
            return new DefaultFenlaZoAuthenticator(new DevelopmentClientEndpointConfiguration(), NullLogger<DefaultFenlaZoAuthenticator>.Instance);
        }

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

            Assert.Equal(Environment.GetEnvironmentVariable("FENLAZO_EVENT_IDS")!.Split(',')[0], eventId);
            var saved = ReadAuthJson();
            Assert.Equal(eventId, saved.EventId);
            Assert.Equal(accessToken, saved.AccessToken);
            Assert.False(string.IsNullOrEmpty(saved.RefreshToken));
            Assert.True(saved.ExpiresAtUtc > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            Assert.Equal((eventId, accessToken), await NewAuthenticator().AuthenticateAsync());
        }

        [Fact]
        public async Task ExpiringTokenIsRefreshedOnLoadAndSaved()
        {
            FreshLocalApplicationData.Create();
            var (eventId, accessToken) = await NewAuthenticator().AuthenticateAsync();
            var saved = ReadAuthJson();
            saved.ExpiresAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10;
            WriteAuthJson(saved);

            var (refreshedEventId, refreshedToken) = await NewAuthenticator().AuthenticateAsync();

            Assert.Equal(eventId, refreshedEventId);
            Assert.NotEqual(accessToken, refreshedToken);
            Assert.Equal(refreshedToken, ReadAuthJson().AccessToken);
            Assert.NotEqual(saved.RefreshToken, ReadAuthJson().RefreshToken);
        }

        [Fact]
        public async Task RefusedRefreshKeepsTheSavedAccessToken()
        {
            FreshLocalApplicationData.Create();
            var (_, accessToken) = await NewAuthenticator().AuthenticateAsync();
            var saved = ReadAuthJson();
            saved.RefreshToken = "never-issued";
            saved.ExpiresAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10;
            WriteAuthJson(saved);

            var (_, kept) = await NewAuthenticator().AuthenticateAsync();

            Assert.Equal(accessToken, kept);
            Assert.Equal(accessToken, ReadAuthJson().AccessToken);
        }
    }
}
