// Stand-in for the sign-in service (id.login.example) and the FenlaZo service's API, which these
// machines cannot reach; not those services. It issues one-time codes and refresh tokens and
// unsigned JWT access tokens, and lists its events for the access tokens it issued.
// Usage: FenlaZoStandIn CERT.pem KEY.pem EVENT_ID[,EVENT_ID...] (stubs/run starts it).
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
var eventIds = args[2].Split(',');
var tokenLifetime = TimeSpan.FromHours(1);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    // 443 serves id.login.example and fenlazo.example, which /etc/hosts points at 127.0.0.1.
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
    kestrel.ListenLocalhost(5001, listen => listen.UseHttps(certificate));
});
var app = builder.Build();

// Code -> the redirect_uri it was issued for; each code and refresh token is usable once.
var codes = new ConcurrentDictionary<string, string>();
var refreshTokens = new ConcurrentDictionary<string, bool>();
var accessTokens = new ConcurrentDictionary<string, bool>();

string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

string Base64UrlJson(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

app.MapGet("/connect/authorize", (string redirect_uri) =>
{
    var code = NewSecret();
    codes[code] = redirect_uri;
    return Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + "code=" + code);
});

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var granted = form["grant_type"] == "authorization_code"
        ? codes.TryRemove(form["code"].ToString(), out var redirectUri) && redirectUri == form["redirect_uri"]
        : form["grant_type"] == "refresh_token" && refreshTokens.TryRemove(form["refresh_token"].ToString(), out _);
    if (!granted)
    {
        return Results.BadRequest(new { error = "invalid_grant" });
    }

    var expires = DateTimeOffset.UtcNow.Add(tokenLifetime).ToUnixTimeSeconds();
    var accessToken = Base64UrlJson(new { alg = "none", typ = "JWT" }) + "." + Base64UrlJson(new { jti = NewSecret(), exp = expires }) + ".";
    var refreshToken = NewSecret();
    accessTokens[accessToken] = true;
    refreshTokens[refreshToken] = true;
    return Results.Json(new { access_token = accessToken, refresh_token = refreshToken });
});

app.MapGet("/api/jamcast/events", (string? jwt) =>
    jwt != null && accessTokens.ContainsKey(jwt) ? Results.Json(eventIds.Select(id => new { id })) : Results.Unauthorized());

app.Run();
