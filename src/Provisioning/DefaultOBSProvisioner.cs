/*
 * Downloads, unpacks, configures and launches a separate OBS process for each named instance, and
 * kills those processes when the host shuts down. ProvisionOBSInstance holds a one-slot semaphore
 * so only one provisioning runs at a time. It downloads archives into a shared cache folder,
 * reporting progress through the CopyToAsync extension, extracts them into a per-instance folder,
 * copies embedded config resources, patches the port and starts the executable. Launched instances
 * are cached by name in a concurrent dictionary, which later calls answer from and StopAsync walks
 * to kill each process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using JamCast.Runtime.Notification;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JamCast.Runtime.Provisioning;

public static class StreamExtensions
{
    /// <summary>
    /// Copies source to destination until a read returns zero bytes, calling progress with the
    /// running total after each written chunk; e.g. a 10000-byte stream read with the 4096 default
    /// can report 4096, 8192 and 10000.
    /// </summary>
    public static async Task CopyToAsync(this Stream source, Stream destination, long length, Action<long> progress,
        CancellationToken cancellationToken = default, int bufferSize = 4096)
    {
        byte[] buffer = new byte[bufferSize];
        long totalRead = 0;
        int bytesRead;
        while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken);
            // Besides passing the token to each read and write, the loop checks it after every
            // write, so no progress is reported for a chunk once cancellation is requested.
            cancellationToken.ThrowIfCancellationRequested();
            totalRead += bytesRead;
            progress(totalRead);
        }
    }
}

public class DefaultOBSProvisioner : IOBSProvisioner, IHostedService
{
    private readonly ILogger<DefaultOBSProvisioner> _logger;
    private readonly IHostApplicationLifetime _lifetime;
    /// <summary>
    /// Receives the started OBS process; the call is skipped when this is null.
    /// </summary>
    private readonly Action<Process> _trackProcess;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Initial count 1 makes it a mutex, so provisioning for different instance names also runs one
    /// call after another.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    /// <summary>
    /// Keyed by instance name and filled only after a launch, so a noLaunch call leaves nothing
    /// here.
    /// </summary>
    private ConcurrentDictionary<string, OBSInstance> _instances;

    private class OBSInstance
    {
        public Process? Process;
        public string URL;
        public string Password;
        public string NoScreenPNGPath;
    }

    public DefaultOBSProvisioner(ILogger<DefaultOBSProvisioner> logger, IHostApplicationLifetime lifetime, Action<Process> trackProcess, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _lifetime = lifetime;
        _trackProcess = trackProcess;
        _serviceProvider = serviceProvider;

        _semaphore = new SemaphoreSlim(1);
        _instances = new ConcurrentDictionary<string, OBSInstance>();
    }

    /// <summary>
    /// Returns the websocket URL, the password and the no-screen image path, provisioning and
    /// launching the instance first when it is not cached. Progress runs from 0 to at most 0.99,
    /// with downloads taking the first 0.9 and extraction the next 0.09.
    /// </summary>
    public async Task<(string?, string?, string?)> ProvisionOBSInstance(string instanceName, int port, Action<double> provisioningProgress, bool noLaunch = false)
    {
        if (_instances.ContainsKey(instanceName))
        {
            OBSInstance instance = _instances[instanceName];
            return (instance.URL, instance.Password, instance.NoScreenPNGPath);
        }
        
        provisioningProgress?.Invoke(0.0f);
        await _semaphore.WaitAsync();

        try
        {
            // Checked again after the wait because another caller may have provisioned the same
            // name while this one was blocked; without it setup and launch would run twice.
            if (_instances.ContainsKey(instanceName))
            {
                OBSInstance instance = _instances[instanceName];
                return (instance.URL, instance.Password, instance.NoScreenPNGPath);
            }

            // Downloaded archives go to one folder shared by all instances, while the install
            // folder below is per instance, with its name lowercased off Windows.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "JamCast" : "jamcast",
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Downloads" : "downloads");

            // platform-specific installation directory for OBS
            var installationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "JamCast" : "jamcast",
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? instanceName : instanceName.ToLowerInvariant(),
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "OBS" : "obs");
            
            Directory.CreateDirectory(directory);
            Directory.CreateDirectory(installationDirectory);

            List<(string, string)> downloadFiles;
            List<(string, string, string)> extractFiles;
            string obsExecutableName;
            string obsExecutableDirectory;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                downloadFiles = new List<(string, string)>
                {
                    (Path.Combine(directory, "obs-27.1.3.zip"), "https://cdn.provider.example/files/jamcast/OBS-Studio-27.1.3-Full-x64.zip"),
                    (Path.Combine(directory, "obs-websocket-27.1.3.zip"), "https://cdn.provider.example/files/jamcast/obs-websocket-4.9.1-compat-Windows.zip")
                };

                // Each entry is an archive, its target folder and a file whose presence means the
                // archive is already extracted there.
                extractFiles = new List<(string, string, string)>
                {
                    (Path.Combine(directory, "obs-27.1.3.zip"), installationDirectory, Path.Combine(installationDirectory, "bin", "64bit", "obs64.exe")),
                    (Path.Combine(directory, "obs-websocket-27.1.3.zip"), installationDirectory, Path.Combine(installationDirectory, "obs-plugins", "64bit", "obs-websocket-compat.dll"))
                };

                obsExecutableName = Path.Combine(installationDirectory, "bin", "64bit", "obs64.exe");
                obsExecutableDirectory = Path.Combine(installationDirectory, "bin", "64bit");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                downloadFiles = new List<(string, string)>
                {
                    (Path.Combine(directory, "obs-27.1.3.zip"), "https://cdn.provider.example/files/jamcast/obs-mac-27.1.3.zip"),
                    (Path.Combine(directory, "obs-websocket-27.1.3.zip"), "https://cdn.provider.example/files/jamcast/obs-websocket-4.9.1-compat-macOS.zip")
                };

                // On macOS the websocket plugin archive is unpacked into the PlugIns folder inside
                // the app bundle rather than into the install root.
                extractFiles = new List<(string, string, string)>
                {
                    (Path.Combine(directory, "obs-27.1.3.zip"), installationDirectory, Path.Combine(installationDirectory, "OBS.app", "Contents", "Info.plist")),
                    (Path.Combine(directory, "obs-websocket-27.1.3.zip"), Path.Combine(installationDirectory, "OBS.app", "Contents", "PlugIns"), Path.Combine(installationDirectory, "OBS.app", "Contents", "PlugIns", "obs-websocket-compat", "bin", "obs-websocket-compat.so"))
                };

                obsExecutableName = Path.Combine(installationDirectory, "OBS.app", "Contents", "MacOS", "obs");
                obsExecutableDirectory = Path.Combine(installationDirectory, "OBS.app");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                throw new NotImplementedException();
            }
            else
            {
                throw new NotImplementedException();
            }

            _logger.LogInformation(string.Format("{0} files to potentially download...", downloadFiles.Count));
            for (int i=0; i < downloadFiles.Count; i++)
            {
                var file = downloadFiles[i];

                // A download is skipped only when the final file exists; a leftover .tmp file from
                // an interrupted run is overwritten by FileMode.Create.
                if (!File.Exists(file.Item1))
                {
                    _logger.LogInformation(string.Format("#{0}: Downloading {1} because it doesn't exist...", i+1, Path.GetFileName(file.Item1)));
                    using var httpClient = new HttpClient();
                    HttpResponseMessage response = await httpClient.GetAsync(file.Item2);
                    response.EnsureSuccessStatusCode();
                    Stream contentStream = await response.Content.ReadAsStreamAsync();

                    try
                    {
                        using (FileStream stream = new FileStream(file.Item1 + ".tmp", FileMode.Create, FileAccess.Write))
                        {
                            // A missing Content-Length gives 0, which holds the reported progress
                            // at the start of this file's share until the next file begins.
                            var length = response?.Content.Headers.ContentLength ?? 0;
                            await contentStream.CopyToAsync(stream, length, (long bytesRead) =>
                            {
                                double percentCompleteForFile = length > 0 ? (double)bytesRead / length : 0;
                                // Each file gets an equal slice of the first 0.9; with two files
                                // the slice is 0.45, so the second file half done reports 0.45 +
                                // 0.5 * 0.45 = 0.675.
                                float weightForFile = (0.9f / downloadFiles.Count);
                                float baseForFile = i * weightForFile;
                                provisioningProgress?.Invoke(baseForFile + (percentCompleteForFile * weightForFile));
                            });
                        }

                        // Renaming only after the full copy means an interrupted download never
                        // leaves a file under the final name, so the next run retries it.
                        File.Move(file.Item1 + ".tmp", file.Item1);
                    }
                    finally
                    {
                        contentStream.Dispose();
                    }
                }
                else {
                    _logger.LogInformation(string.Format("#{0}: Skipping download because {1} already exists on disk...", i+1, Path.GetFileName(file.Item1)));
                }
            }

            provisioningProgress?.Invoke(0.9f);

            for (int i=0; i < extractFiles.Count; i++)
            {
                var file = extractFiles[i];

                // Extraction is skipped when the marker file exists, and overwriteFiles lets a
                // half-finished earlier extraction be redone. Progress moves only for archives
                // actually extracted: with two, the first reports 0.945 and the second 0.99.
                if (!File.Exists(file.Item3))
                {
                    _logger.LogInformation("Extracting " + Path.GetFileName(file.Item1) + "...");

                    ZipFile.ExtractToDirectory(file.Item1, file.Item2, overwriteFiles: true);

                    provisioningProgress?.Invoke(0.9f+((float)(i+1)/extractFiles.Count)*0.09f);
                }
            }

            // These embedded files are copied on every call and replace any existing copy, so
            // edits made to them in the install folder do not survive reprovisioning.
            foreach (var resourcePath in new Dictionary<string, string>()
            {
                {"no_screen.png", Path.Combine(installationDirectory, "no_screen.png") },
                {"global.ini", Path.Combine(installationDirectory, "config", "obs-studio", "global.ini") },
                {"basic.ini", Path.Combine(installationDirectory, "config", "obs-studio", "basic", "profiles", "Untitled", "basic.ini") },
                {"streamEncoder.json", Path.Combine(installationDirectory, "config", "obs-studio", "basic", "profiles", "Untitled", "streamEncoder.json") },
            })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(resourcePath.Value));

                // Resource names include the instance name, so each instance name needs its own
                // set of the four embedded files.
                using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JamCast.Runtime.Resources." + instanceName + "." + resourcePath.Key))
                {
                    using (FileStream destinationStream = new FileStream(resourcePath.Value, FileMode.Create, FileAccess.Write))
                    {
                        await resourceStream.CopyToAsync(destinationStream);
                    }
                }
            }

            string fileContent = await File.ReadAllTextAsync(Path.Combine(installationDirectory, "config", "obs-studio", "basic", "profiles", "Untitled", "basic.ini"));
            // Only the exact text ServerPort=14456 is replaced, which ties the copied config to
            // the port named in the returned URL.
            fileContent = fileContent.Replace("ServerPort=14456", $"ServerPort={port}");
            await File.WriteAllTextAsync(Path.Combine(installationDirectory, "config", "obs-studio", "basic", "profiles", "Untitled", "basic.ini"), fileContent);

            // With noLaunch the files are prepared but no process starts, empty strings are
            // returned and nothing is cached, so a later call runs the whole setup again.
            if (noLaunch)
                return (string.Empty, string.Empty, string.Empty);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Ends obs64 processes whose command line, read through WMI, carries this
                // instance's marker argument, the same one passed at launch below. A copy left
                // from an earlier run is replaced this way, while instances with other names keep
                // running.
                foreach (Process process in Process.GetProcessesByName("obs64"))
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id.ToString()))
                    using (ManagementObjectCollection results = searcher.Get())
                    {
                        string? commandLine = results.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString();
                        if (commandLine != null && commandLine.Contains("__jamcast_" + instanceName.ToLower() + "__"))
                        {
                            process?.Kill();
                        }
                    }
                }
            }

            // The second argument is the marker matched by the WMI check above, and the process
            // starts without a window.
            var obsStandalone = new ProcessStartInfo
            {
                FileName = obsExecutableName,
                WorkingDirectory = obsExecutableDirectory,
                ArgumentList =
                {
                    "--portable",
                    $"__jamcast_{instanceName.ToLower()}__"
                },
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            var obsProcess = Process.Start(obsStandalone);
            // Exited fires only with EnableRaisingEvents set. When OBS exits, the stream
            // notification service is told if one is registered, and the whole host application is
            // asked to stop.
            obsProcess.EnableRaisingEvents = true;
            obsProcess.Exited += (object? sender, EventArgs e) =>
            {
                _logger.LogInformation("Detected that the OBS process exited. Requesting that the application shutdown.");

                var streamNotification = _serviceProvider.GetService<IStreamNotification>();
                if (streamNotification != null)
                {
                    streamNotification.OBSExited();
                }

                _lifetime.StopApplication();
            };

            if (_trackProcess != null && obsProcess != null)
            {
                _trackProcess(obsProcess);
            }
            // The password is always empty, and the URL targets the patched port on localhost.
            _instances.TryAdd(instanceName, new OBSInstance()
            {
                Process = obsProcess,
                URL = $"ws://localhost:{port}",
                Password = string.Empty,
                NoScreenPNGPath = Path.Combine(installationDirectory, "no_screen.png")
            });

            var addedInstance = _instances[instanceName];

            return (addedInstance.URL, addedInstance.Password, addedInstance.NoScreenPNGPath);
        }
        finally
        {
            // Released on every path, including the cached early return and any failed download or
            // extraction, so later callers are not blocked.
            _semaphore.Release();
        }
    }
    
    /// <summary>
    /// Nothing runs at host start; instances are created only by ProvisionOBSInstance.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Kills every cached process on host shutdown and skips entries without a process.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation(String.Format("OBS provisioner is receiving StopAsync call, attempting to shutdown {0} instances of OBS.", _instances.Count));

        foreach (var instance in _instances)
        {
            instance.Value.Process?.Kill();
        }

        return Task.CompletedTask;
    }
}
