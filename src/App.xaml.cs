/*
 * Starts and stops the WPF application around a single LoggingService, exposed to the rest of the
 * program through the static Logger property. The logger exists only after OnStartup has created
 * it, so callers reach it through null-conditional calls.
 */
using System;
using System.Windows;
using RainDropConnectClient.Services;

namespace RainDropConnectClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static LoggingService? _loggingService;

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // The logger is created before base.OnStartup so that startup itself is logged. If
                // either step throws, a message box reports the error and Shutdown(1) ends the
                // process with exit code 1.
                _loggingService = new LoggingService();
                _loggingService.LogInfo("Application starting up");
                
                base.OnStartup(e);
                
                _loggingService.LogInfo("Application startup completed successfully");
            }
            catch (Exception ex)
            {
                // Fallback reporting if startup fails
                System.Windows.Forms.MessageBox.Show(
                    $"Failed to start application: {ex.Message}", 
                    "Startup Error", 
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Error);
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Both calls are null-conditional because startup may have failed before the
                // logger existed.
                _loggingService?.LogInfo($"Application exiting with code: {e.ApplicationExitCode}");
                _loggingService?.Dispose();
            }
            catch (Exception ex)
            {
                // Silent fallback - don't show message boxes during shutdown
                Console.WriteLine($"Error during application shutdown: {ex.Message}");
            }
            finally
            {
                // Runs whether or not logging or disposal threw, so the base shutdown always
                // proceeds.
                base.OnExit(e);
            }
        }

        public static LoggingService? Logger => _loggingService;
    }
}
