using Microsoft.Extensions.Hosting;
using System;
using System.Threading.Tasks;

namespace JamCast.Runtime.Provisioning
{
    public interface IOBSProvisioner : IHostedService
    {
        /// <summary>
        /// Returns both file paths and the WebSocket password for the named instance. The progress
        /// callback is optional.
        /// </summary>
        Task<(string sceneCollectionFilePath, string userJsonFilePath, string webSocketPassword)> ProvisionOBSInstance(string instanceName, int port, Action<double>? provisioningProgress = null, bool noLaunch = false);
    }
}
