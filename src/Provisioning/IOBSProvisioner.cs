using Microsoft.Extensions.Hosting;
using System;
using System.Threading.Tasks;

namespace JamCast.Runtime.Provisioning
{
    public interface IOBSProvisioner : IHostedService
    {
        /// <summary>
        /// Returns the named instance's WebSocket URL, its WebSocket password and the path of its
        /// no-screen PNG. The progress callback is optional.
        /// </summary>
        Task<(string webSocketUrl, string webSocketPassword, string noScreenPngPath)> ProvisionOBSInstance(string instanceName, int port, Action<double>? provisioningProgress = null, bool noLaunch = false);
    }
}
