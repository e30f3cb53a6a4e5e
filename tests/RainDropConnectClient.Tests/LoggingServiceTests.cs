/*
 * Checks that each logging method writes a line tagged with its kind into the current day's file.
 * It does this by pointing the local application data folder at a fresh temporary directory.
 */
using System;
using System.IO;
using RainDropConnectClient.Services;
using Xunit;

namespace RainDropConnectClient.Tests
{
    public class LoggingServiceTests
    {
        [Fact]
        public void WhatTheAppLogsReachesTheDaysFileWithItsKind()
        {
            // On Linux the local application data folder is $XDG_DATA_HOME.
            var dataHome = Directory.CreateTempSubdirectory().FullName;
            // The variable is set before LoggingService is created, because its constructor
            // resolves the folder only once.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

            // Disposing closes the writer, so the file can be read back below.
            using (var logger = new LoggingService())
            {
                logger.LogInfo("Application starting up");
                logger.LogWarning("Invalid email address entered");
                logger.LogError("Failed to load RainDrops", new InvalidOperationException("server unreachable"));
                logger.LogUiEvent("SendCodeButton clicked", "Email: alice@example.com");
                logger.LogTimerEvent("Timer tick", 59);
            }

            var log = File.ReadAllText(Path.Combine(dataHome, "RainDropConnect", $"RainDropConnect-{DateTime.Now:yyyy-MM-dd}.log"));
            Assert.Contains("[INFO] Application starting up", log);
            Assert.Contains("[WARNING] Invalid email address entered", log);
            // The exception is written through its ToString, which begins with its type name and
            // message.
            Assert.Contains("[ERROR] Failed to load RainDrops: System.InvalidOperationException: server unreachable", log);
            Assert.Contains("[UI] SendCodeButton clicked - Email: alice@example.com", log);
            Assert.Contains("[TIMER] Timer tick (59s left)", log);
        }
    }
}
