/*
 * Writes all log output to one file that is opened once and shared by every logger the provider
 * creates. On start-up any previous Log.txt is renamed with a timestamp, and if that or the open
 * fails, a file suffixed with the process ID is used instead. A build-version line is written
 * first. Unhandled exceptions, with their inner-exception chain and stack traces, are appended
 * through an AppDomain handler.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace JamCast.Runtime.Logging
{
    public class FileLoggerProvider : ILoggerProvider
    {
        private StreamWriter _writer;

        /// <summary>
        /// The path is LocalApplicationData/JamCast/Logs on Windows and jamcast/logs elsewhere, and
        /// the folder is created if missing.
        /// </summary>
        private static string TryPath(string suffix)
        {
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                    ? "JamCast" : "jamcast",
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                    ? "Logs" : "logs",
                "Log.txt" + suffix);
            if (!Directory.Exists(Path.GetDirectoryName(logPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            }

            if (File.Exists(logPath))
            {
                // Example: with suffix ".1234", GetExtension gives ".1234" and the rename becomes
                // "Log.txt-yyyy-MM-dd-HH-mm-ss.1234".
                var renamedFile = Path.Combine(Path.GetDirectoryName(logPath),
                    Path.GetFileNameWithoutExtension(logPath) + "-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + Path.GetExtension(logPath));
                File.Move(logPath, renamedFile);
            }

            return logPath;
        }

        public FileLoggerProvider()
        {
            try
            {
                this._writer = new StreamWriter(TryPath(string.Empty));
            }
            catch
            {
                // Any exception from the first attempt lands here; the process ID makes the
                // fallback name unique to this process.
                this._writer = new StreamWriter(TryPath("." + System.Diagnostics.Process.GetCurrentProcess().Id));
            }

            this._writer.WriteLine($"Running build version: {BuildVersion.GetBuildVersion()}");
            this._writer.Flush();

            // Flushing at once matters because the process may end right after this handler runs.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Exception ex = (Exception)e.ExceptionObject;
                string exception = "-------------\n";
                exception += $"Unhandled exception: {ex.GetType().FullName}: {ex.Message}\n";

                if (ex.InnerException != null)
                {
                    exception += $"{AppendInnerException(ex.InnerException)}\n";
                }

                exception += $"{ex.StackTrace}\n";
                exception += "-------------";
                // Locks on the shared writer object before writing the exception text.
                lock (this._writer)
                {
                    this._writer.WriteLine(exception);
                    this._writer.Flush();
                }
            };
        }

        /// <summary>
        /// Recurses down the inner-exception chain; each level writes its header, then its own
        /// inner levels, then its stack trace and an end marker.
        /// </summary>
        private string AppendInnerException(Exception ex)
        {
            string exception = $" ---> {ex.GetType().FullName}: {ex.Message}\n";
            if (ex.InnerException != null)
            {
                exception += $"{AppendInnerException(ex.InnerException)}\n";
            }
            exception += $"{ex.StackTrace}\n";
            exception += "--- End of inner exception stack trace ---";
            return exception;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger(this._writer, categoryName);
        }

        public void Dispose()
        {
            this._writer.Dispose();
        }
    }
}
