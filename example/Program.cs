/*
 * Builds a generic host whose services depend on the role from the first argument and on whether
 * the environment is Development, starts it, signs in, and only then asks for an OBS instance. A
 * single DefaultOBSProvisioner object serves both as the background service the host runs and as
 * the IOBSProvisioner that answers the provisioning call. On platforms other than Windows and
 * macOS the host is stopped right after sign-in, and the program returns 0.
 */
using System;
using System.Diagnostics;
using JamCast.Runtime.Authentication;
using JamCast.Runtime.Configuration;
using JamCast.Runtime.Configuration.Client;
using JamCast.Runtime.Configuration.Controller;
using JamCast.Runtime.Logging;
using JamCast.Runtime.Provisioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// The host's part of the streaming client or controller: joins the library's classes, signs in
// and, on Windows and macOS, provisions the role's OBS instance.
// Usage: dotnet run --project example -- client|controller
var role = args.Length > 0 ? args[0] : "client";
// With no argument the role defaults to "client"; any other value exits with code 1 before a host
// is built.
if (role != "client" && role != "controller")
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- client|controller");
    return 1;
}

var builder = Host.CreateApplicationBuilder();
builder.Services.AddSingleton<ILoggerProvider, FileLoggerProvider>();
var development = builder.Environment.IsDevelopment();
// One of four configurations is chosen from role and environment, so a controller run in
// Development gets DevelopmentControllerEndpointConfiguration.
builder.Services.AddSingleton<ICommonEndpointConfiguration>(role == "client"
    ? (development ? new DevelopmentClientEndpointConfiguration() : new ProductionClientEndpointConfiguration())
    : (development ? new DevelopmentControllerEndpointConfiguration() : new ProductionControllerEndpointConfiguration()));
builder.Services.AddSingleton<IFenlaZoAuthenticator, DefaultFenlaZoAuthenticator>();
// Any service asking for an Action<Process> receives this delegate, which resolves the logger on
// each call.
builder.Services.AddSingleton<Action<Process>>(services => process =>
    services.GetRequiredService<ILogger<Program>>().LogInformation("Tracking OBS process {ProcessId}.", process.Id));
builder.Services.AddSingleton<DefaultOBSProvisioner>();
// Both registrations forward to the one DefaultOBSProvisioner singleton; registering the type
// separately in each would give the hosted service and the provisioner used below two different
// instances.
builder.Services.AddSingleton<IOBSProvisioner>(services => services.GetRequiredService<DefaultOBSProvisioner>());
builder.Services.AddHostedService(services => services.GetRequiredService<DefaultOBSProvisioner>());

using var host = builder.Build();
// The host is started before sign-in, so its hosted services are already running when provisioning
// is requested.
await host.StartAsync();

var (eventId, _) = await host.Services.GetRequiredService<IFenlaZoAuthenticator>().AuthenticateAsync();
Console.WriteLine($"Signed in for event {eventId}.");

if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
{
    var instanceName = role == "client" ? "Client" : "Controller";
    // 14456 matches the ServerPort line that the provisioning tests require in each role's shipped
    // basic.ini.
    var (webSocketUrl, _, _) = await host.Services.GetRequiredService<IOBSProvisioner>().ProvisionOBSInstance(instanceName, 14456);
    Console.WriteLine($"OBS instance {instanceName} is up; its WebSocket is {webSocketUrl}.");
    // Runs until the host stops: OBS exiting stops it.
    await host.WaitForShutdownAsync();
}
else
{
    await host.StopAsync();
}
return 0;
