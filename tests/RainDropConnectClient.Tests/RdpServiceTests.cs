using System;
using System.IO;
using System.Threading.Tasks;
using RainDropConnectClient.Services;
using Xunit;

// The tests set process-wide environment variables (PATH, RDP_STUB_DIR, RAINDROP_API_URL,
// XDG_DATA_HOME), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RainDropConnectClient.Tests
{
    /// <summary>
    /// Runs RdpService against the cmdkey and mstsc stand-ins in stubs/bin, put first on PATH.
    /// </summary>
    public sealed class RdpServiceTests : IDisposable
    {
        private readonly string _originalPath = Environment.GetEnvironmentVariable("PATH")!;
        private readonly string _sessionsFile;

        public RdpServiceTests()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "RainDropConnectClient.slnx")))
            {
                root = root.Parent!;
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs", "bin") + Path.PathSeparator + _originalPath);

            var storeDir = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("RDP_STUB_DIR", storeDir);
            _sessionsFile = Path.Combine(storeDir, "sessions");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _originalPath);
        }

        [Fact]
        public async Task OpensMstscForTheHostAsTheUser()
        {
            await new RdpService().StartRdpAsync("127.0.0.1", "alice", "alice-workstation-pass");

            Assert.Equal(new[] { "127.0.0.1\talice" }, await SessionsAsync(1));
        }

        [Fact]
        public async Task ThrowsAndStartsNoMstscWhenCmdkeyFails()
        {
            var rdp = new RdpService();
            await rdp.StartRdpAsync("localhost", "alice", "alice-buildbox-pass");
            Assert.Single(await SessionsAsync(1));

            // The stand-in, like cmdkey, refuses an empty user name. The credential stored above
            // would let mstsc open a session if it were started.
            await Assert.ThrowsAsync<InvalidOperationException>(() => rdp.StartRdpAsync("localhost", "", "alice-buildbox-pass"));
            await Task.Delay(500);
            Assert.Single(File.ReadAllLines(_sessionsFile));
        }

        /// <summary>
        /// mstsc runs on after StartRdpAsync returns, so its record is waited for, up to five
        /// seconds.
        /// </summary>
        private async Task<string[]> SessionsAsync(int count)
        {
            for (var i = 0; i < 50 && !(File.Exists(_sessionsFile) && File.ReadAllLines(_sessionsFile).Length >= count); i++)
            {
                await Task.Delay(100);
            }
            return File.Exists(_sessionsFile) ? File.ReadAllLines(_sessionsFile) : Array.Empty<string>();
        }
    }
}
