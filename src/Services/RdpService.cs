using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace RainDropConnectClient.Services
{
    /// <summary>
    /// Opens a Remote Desktop session: Windows' cmdkey stores the credential for the host, then
    /// mstsc connects with it.
    /// </summary>
    public class RdpService
    {
        /// <summary>
        /// Waits for cmdkey without blocking the caller and throws when it fails, so that mstsc is
        /// started only with a stored credential. It does not wait for the session itself.
        /// </summary>
        public async Task StartRdpAsync(string host, string username, string password)
        {
            var storeCredential = new ProcessStartInfo("cmdkey") { UseShellExecute = false, CreateNoWindow = true };
            storeCredential.ArgumentList.Add($"/generic:TERMSRV/{host}");
            storeCredential.ArgumentList.Add($"/user:{username}");
            storeCredential.ArgumentList.Add($"/pass:{password}");

            using (var cmdkey = Process.Start(storeCredential)!)
            {
                await cmdkey.WaitForExitAsync();
                if (cmdkey.ExitCode != 0)
                {
                    throw new InvalidOperationException($"cmdkey could not store the credential for {host} (exit code {cmdkey.ExitCode})");
                }
            }

            var connect = new ProcessStartInfo("mstsc") { UseShellExecute = false };
            connect.ArgumentList.Add($"/v:{host}");
            Process.Start(connect)?.Dispose();
        }
    }
}
