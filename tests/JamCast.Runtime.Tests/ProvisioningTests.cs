/*
 * Checks the stream CopyToAsync overload that reports progress, and that each role's embedded OBS
 * resources exist with the expected server port.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JamCast.Runtime.Provisioning;
using Xunit;

namespace JamCast.Runtime.Tests
{
    public class ProvisioningTests
    {
        [Fact]
        public async Task CopyToAsyncCopiesEveryByteAndReportsTheRunningTotal()
        {
            // The byte cast wraps each value modulo 256, so a misplaced chunk would show up in the
            // comparison.
            var bytes = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            var destination = new MemoryStream();
            var reported = new List<long>();

            await new MemoryStream(bytes).CopyToAsync(destination, bytes.Length, reported.Add);

            Assert.Equal(bytes, destination.ToArray());
            // With 10000 bytes the copy reports cumulative totals after chunks of 4096, 4096 and
            // 1808 bytes.
            Assert.Equal(new long[] { 4096, 8192, 10000 }, reported);
        }

        [Theory]
        [InlineData("Client")]
        [InlineData("Controller")]
        public void EachRoleShipsTheInstanceFilesWithThePortThatIsRewritten(string instanceName)
        {
            var assembly = typeof(DefaultOBSProvisioner).Assembly;
            foreach (var file in new[] { "no_screen.png", "global.ini", "basic.ini", "streamEncoder.json" })
            {
                Assert.NotNull(assembly.GetManifestResourceStream("JamCast.Runtime.Resources." + instanceName + "." + file));
            }

            using var basicIni = new StreamReader(assembly.GetManifestResourceStream("JamCast.Runtime.Resources." + instanceName + ".basic.ini")!);
            // Splitting only on '\n' means a line ending in '\r' would fail the match, so the file
            // must use '\n' line endings.
            Assert.Contains("ServerPort=14456", basicIni.ReadToEnd().Split('\n'));
        }
    }
}
