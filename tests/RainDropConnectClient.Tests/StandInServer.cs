using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace RainDropConnectClient.Tests
{
    /// <summary>
    /// Runs the stand-in API server (stubs/RainDropServer, built beside the tests) on a free
    /// loopback port, points RAINDROP_API_URL at it, and reads what it prints on its console.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _output = new();

        public StandInServer()
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RainDropServer.dll"));
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add("http://127.0.0.1:0");
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    _output.Add(e.Data);
                }
            };
            _process.Start();
            _process.BeginOutputReadLine();

            Environment.SetEnvironmentVariable("RAINDROP_API_URL", NextLine(@"Now listening on: (http://\S+)") + "/api/");
        }

        /// <summary>
        /// The code in the next mail that the server sends to this email.
        /// </summary>
        public string MailedCode(string email)
        {
            return NextLine($@"Mail to {Regex.Escape(email)}: .* code is (\d{{6}})");
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }

        private string NextLine(string pattern)
        {
            while (_output.TryTake(out var line, TimeSpan.FromSeconds(30)))
            {
                var match = Regex.Match(line, pattern);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            throw new TimeoutException($"The stand-in server printed no line matching {pattern}");
        }
    }
}
