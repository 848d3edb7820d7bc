/*
 * Checks FileLoggerProvider's file under jamcast/logs in LocalApplicationData. An existing Log.txt
 * must be renamed aside with a timestamped name. The new file must start with a build-version
 * header followed by entries in a fixed layout, and entries from several threads must never
 * interleave.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using JamCast.Runtime.Logging;
using Microsoft.Extensions.Logging;
using Xunit;

namespace JamCast.Runtime.Tests
{
    [Collection("Environment")]
    public class LoggingTests
    {
        [Fact]
        public void ProviderMovesOldLogAsideAndWritesVersionAndFormattedEntries()
        {
            var logs = Path.Combine(FreshLocalApplicationData.Create(), "jamcast", "logs");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "Log.txt"), "previous run");

            // The using block disposes the provider before the file is read, and the assertions
            // rely on every entry being in the file by then.
            using (var provider = new FileLoggerProvider())
            {
                var logger = provider.CreateLogger("JamCast.Category");
                logger.LogError(new EventId(7), new InvalidOperationException("boom"), "first line\nsecond line");
            }

            var movedAside = Directory.GetFiles(logs, "Log-*.txt");
            Assert.Single(movedAside);
            // The name must be "Log-", then four digits, then five dash-separated pairs of digits,
            // then ".txt".
            Assert.Matches(@"Log-\d{4}(-\d\d){5}\.txt$", movedAside[0]);
            Assert.Equal("previous run", File.ReadAllText(movedAside[0]));

            var log = File.ReadAllText(Path.Combine(logs, "Log.txt"));
            var version = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "version.txt"));
            Assert.StartsWith("Running build version: " + version + Environment.NewLine, log);
            // The header line is "level: category[event id]", and each message line and the
            // exception text follow on their own lines, indented six spaces.
            Assert.Contains("fail: JamCast.Category[7]\n      first line\n      second line\n      System.InvalidOperationException: boom", log);
        }

        [Fact]
        public void LoggersOnSeveralThreadsWriteWholeEntries()
        {
            var logs = Path.Combine(FreshLocalApplicationData.Create(), "jamcast", "logs");

            using (var provider = new FileLoggerProvider())
            {
                var threads = Enumerable.Range(0, 4).Select(thread => new Thread(() =>
                {
                    var logger = provider.CreateLogger("Thread" + thread);
                    for (var entry = 0; entry < 20000; entry++)
                    {
                        logger.LogInformation("entry {Entry}", entry);
                    }
                })).ToList();
                threads.ForEach(thread => thread.Start());
                threads.ForEach(thread => thread.Join());
            }

            var lines = File.ReadAllLines(Path.Combine(logs, "Log.txt"));
            // One version line plus 4 threads × 20000 entries × 2 lines each (header and message),
            // for 160001 lines in all. An entry split by another thread's write would break the
            // count or the pattern below.
            Assert.Equal(1 + 4 * 20000 * 2, lines.Length);
            // LogInformation is given no event id, so every header ends in "[0]".
            Assert.Equal(4 * 20000, lines.Count(line => Regex.IsMatch(line, @"^info: Thread\d\[0\]$")));
        }
    }
}
