/*
 * Runs a single window through a sign-in and connect flow: enter an email, receive a code, verify
 * it, pick a machine from the list fetched for that email, then connect to it or reboot it. One
 * ApiService carries every request. The email saved when the code is sent is passed to each later
 * call, so that step must succeed before the others. Screens are switched by toggling section
 * Visibility, and ShowEmailSection is the shared reset that clears all per-session fields. A
 * one-second DispatcherTimer counts down from 60; at zero it clears the service's auth token and
 * returns to the email screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RainDropConnectClient.Models;
using RainDropConnectClient.Services;

namespace RainDropConnectClient
{
    public partial class MainWindow : Window
    {
        private readonly ApiService _apiService;
        private readonly RdpService _rdpService;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Seconds left in the countdown. It is set back to 60 whenever the timer is started or the
        /// session is reset, and Timer_Tick lowers it by one each second.
        /// </summary>
        private int _timeRemaining = 60;
        /// <summary>
        /// Set only after SendEmailAsync reports success. Later requests pass it with a
        /// null-forgiving operator, so they rely on that step having run first.
        /// </summary>
        private string? _currentEmail;
        private List<RainDrop>? _rainDrops;
        /// <summary>
        /// Set when a real machine is picked and nulled by ShowEmailSection. After an await,
        /// comparing it with the machine that started the request shows whether that request has
        /// been overtaken.
        /// </summary>
        private RainDrop? _selectedRainDrop;
        /// <summary>
        /// Assigned only when both Username and Password came back non-empty. Its RainDropStatus
        /// also decides the button labels restored after Connect and Reboot.
        /// </summary>
        private ManagementResponse? _cachedCredentials; // Store credentials from deviceconnect

        /// <summary>
        /// The timer is configured here but does not tick until something calls Start.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            App.Logger?.LogUiEvent("MainWindow initialized");
            
            _apiService = new ApiService();
            _rdpService = new RdpService();
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
            
            SetupWindow();
            
            // Setup window dragging
            MouseLeftButtonDown += (s, e) => DragMove();
            
            App.Logger?.LogUiEvent("MainWindow setup completed");
        }

        private void SetupWindow()
        {
            // Show email section initially
            ShowEmailSection();
        }

        /// <summary>
        /// Success text uses the SecondaryBrush resource and failure text uses PrimaryBrush.
        /// FindResource throws if the window cannot resolve either key.
        /// </summary>
        private void ShowMessage(string message, bool isSuccess = true)
        {
            MessageText.Text = message;
            MessageText.Foreground = isSuccess ? (Brush)FindResource("SecondaryBrush") : (Brush)FindResource("PrimaryBrush");
            MessageText.Visibility = Visibility.Visible;
        }

        private void HideMessage()
        {
            MessageText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Swaps the logo for the loading section. Callers undo this with HideLoadingAnimation in a
        /// finally block, so the logo returns even when the request fails.
        /// </summary>
        private void ShowLoadingAnimation()
        {
            // Hide logo and show loading animation (animated GIF)
            LogoImage.Visibility = Visibility.Collapsed;
            LoadingSection.Visibility = Visibility.Visible;
            App.Logger?.LogInfo("Loading animation started (animated GIF)");
            App.Logger?.LogInfo($"LogoImage.Visibility: {LogoImage.Visibility}");
            App.Logger?.LogInfo($"LoadingSection.Visibility: {LoadingSection.Visibility}");
        }

        private void HideLoadingAnimation()
        {
            // Show logo and hide loading animation
            LoadingSection.Visibility = Visibility.Collapsed;
            LogoImage.Visibility = Visibility.Visible;
            App.Logger?.LogInfo("Loading animation stopped");
        }

        /// <summary>
        /// Full session reset, used at start, on timer expiry and on credential failure. It hides
        /// every other section, clears the email box and all per-session fields, stops the
        /// countdown and resets it to 60. The combo box items are left in place until LoadRainDrops
        /// refills them.
        /// </summary>
        private void ShowEmailSection()
        {
            EmailSection.Visibility = Visibility.Visible;
            CodeSection.Visibility = Visibility.Collapsed;
            RainDropSection.Visibility = Visibility.Collapsed;
            ActionButtonsSection.Visibility = Visibility.Collapsed;
            TimerSection.Visibility = Visibility.Collapsed;
            
            // Don't focus on email text box - let user naturally tab to it
            EmailTextBox.Clear();
            
            // Reset state
            _currentEmail = null;
            _rainDrops = null;
            _selectedRainDrop = null;
            _cachedCredentials = null;
            _timer.Stop();
            _timeRemaining = 60;
            HideMessage();
            HideLoadingAnimation();
        }

        /// <summary>
        /// The message area is not hidden here, so the "code sent" notice shown by
        /// SendCodeButton_Click stays visible above the code box.
        /// </summary>
        private void ShowCodeSection()
        {
            EmailSection.Visibility = Visibility.Collapsed;
            CodeSection.Visibility = Visibility.Visible;
            RainDropSection.Visibility = Visibility.Collapsed;
            ActionButtonsSection.Visibility = Visibility.Collapsed;
            TimerSection.Visibility = Visibility.Collapsed;
            
            // Clear the text box
            CodeTextBox.Clear();
        }

        /// <summary>
        /// Action buttons and the timer stay hidden until a machine is picked in the combo box.
        /// </summary>
        private void ShowRainDropSection()
        {
            EmailSection.Visibility = Visibility.Collapsed;
            CodeSection.Visibility = Visibility.Collapsed;
            RainDropSection.Visibility = Visibility.Visible;
            ActionButtonsSection.Visibility = Visibility.Collapsed;
            TimerSection.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resets the countdown to 60 before starting it, so the display begins at the full minute.
        /// </summary>
        private void ShowActionButtons()
        {
            ActionButtonsSection.Visibility = Visibility.Visible;
            TimerSection.Visibility = Visibility.Visible;
            _timeRemaining = 60;
            _timer.Start();
            UpdateTimerDisplay();
        }

        /// <summary>
        /// Validates the email, then asks the API to send a code. The button is disabled for the
        /// whole request, so repeated clicks cannot send overlapping requests.
        /// </summary>
        private async void SendCodeButton_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailTextBox.Text.Trim();
            App.Logger?.LogUiEvent("SendCodeButton clicked", $"Email: {email}");

            // Blank input is rejected before IsValidEmail runs. Input that fails validation leaves
            // the screen unchanged.
            if (string.IsNullOrEmpty(email) || !IsValidEmail(email))
            {
                App.Logger?.LogWarning("Invalid email address entered");
                MessageBox.Show("Please enter a valid email address.", "Invalid Email", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SendCodeButton.IsEnabled = false;
            SendCodeButton.Content = "Sending...";

            try
            {
                var response = await _apiService.SendEmailAsync(email);
                
                if (response.Success)
                {
                    // The email is stored only on success. A failed send leaves _currentEmail
                    // unchanged and keeps the user on the email screen.
                    _currentEmail = email;
                    App.Logger?.LogInfo($"Email code sent successfully to {email}");
                    ShowMessage("A code sent to your email, please enter that code here", true);
                    ShowCodeSection();
                }
                else
                {
                    App.Logger?.LogError($"Failed to send code: {response.Message}");
                    ShowMessage($"Failed to send code: {response.Message}", false);
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("Error in SendCodeButton_Click", ex);
                ShowMessage($"An error occurred: {ex.Message}", false);
            }
            finally
            {
                SendCodeButton.IsEnabled = true;
                SendCodeButton.Content = "Send Code";
            }
        }

        /// <summary>
        /// Checks the entered code against the stored email and, on success, loads the machine
        /// list. A wrong code keeps the user on the code screen so they can try again.
        /// </summary>
        private async void VerifyCodeButton_Click(object sender, RoutedEventArgs e)
        {
            var code = CodeTextBox.Text.Trim();
            App.Logger?.LogUiEvent("VerifyCodeButton clicked", $"Code length: {code?.Length ?? 0}");

            if (string.IsNullOrEmpty(code))
            {
                App.Logger?.LogWarning("Empty verification code entered");
                MessageBox.Show("Please enter the verification code.", "Invalid Code", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            VerifyCodeButton.IsEnabled = false;
            VerifyCodeButton.Content = "Verifying...";

            try
            {
                var response = await _apiService.VerifyCodeAsync(code, _currentEmail!);
                
                if (response.Success)
                {
                    App.Logger?.LogInfo("Code verification successful, loading RainDrops");
                    // Awaited inside the try, so the Verify button stays disabled and labelled
                    // "Verifying..." until the list has loaded or failed.
                    await LoadRainDrops();
                }
                else
                {
                    App.Logger?.LogError("Code verification failed");
                    MessageBox.Show("Failed to verify code. Please try again.", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("Error in VerifyCodeButton_Click", ex);
                MessageBox.Show($"An error occurred: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                VerifyCodeButton.IsEnabled = true;
                VerifyCodeButton.Content = "Verify Code";
            }
        }

        /// <summary>
        /// Fetches the machines for the stored email and fills the combo box. On an empty or failed
        /// result it reports the problem and stays on the code screen.
        /// </summary>
        private async Task LoadRainDrops()
        {
            try
            {
                // Show loading animation instead of text
                ShowLoadingAnimation();
                App.Logger?.LogInfo($"Loading RainDrops for email: {_currentEmail}");

                var response = await _apiService.GetRainDropsAsync(_currentEmail!);
                
                // All three conditions must hold. A successful reply with a null or empty list is
                // treated the same as a failure.
                if (response.Success && response.Data != null && response.Data.Any())
                {
                    _rainDrops = response.Data;
                    App.Logger?.LogInfo($"Successfully loaded {response.Data.Count} RainDrops");
                    
                    // Log logo URL for the first RainDrop (all RainDrops from same account have same logo)
                    var firstRainDrop = response.Data.First();
                    if (!string.IsNullOrEmpty(firstRainDrop.AccountId))
                    {
                        // The URL is built from the first machine's AccountId and is only written
                        // to the log.
                        var logoUrl = $"https://webapp.example/logos/{firstRainDrop.AccountId}.png";
                        App.Logger?.LogInfo($"Account logo URL: {logoUrl}");
                    }
                    
                    // Populate combobox
                    RainDropComboBox.Items.Clear();
                    // A placeholder with a null Tag sits at index 0, so the list opens with
                    // nothing chosen.
                    RainDropComboBox.Items.Add(new ComboBoxItem { Content = "Select a RainDrop", Tag = null });
                    
                    foreach (var rainDrop in response.Data)
                    {
                        RainDropComboBox.Items.Add(new ComboBoxItem 
                        { 
                            Content = rainDrop.InstanceName, 
                            Tag = rainDrop 
                        });
                        App.Logger?.LogInfo($"Added RainDrop to dropdown: {rainDrop.InstanceName} (Status: {rainDrop.RainDropStatus})");
                    }
                    
                    // Selecting index 0 raises SelectionChanged, but the placeholder's null Tag
                    // fails the type check there, so no credential request is sent.
                    RainDropComboBox.SelectedIndex = 0;
                    ShowRainDropSection();
                }
                else
                {
                    App.Logger?.LogWarning("No RainDrops found for user account");
                    MessageBox.Show("No RainDrops found for your account.", "No RainDrops", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("Failed to load RainDrops", ex);
                MessageBox.Show($"Failed to load RainDrops: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Hide loading animation
                HideLoadingAnimation();
            }
        }

        /// <summary>
        /// Picking a machine fetches its credentials at once and caches them for Connect. The
        /// countdown starts before the request, so its 60 seconds cover the fetch as well as the
        /// user's next click. Any failure returns to the email screen. A reply or failure that a
        /// later pick or a reset has overtaken is dropped.
        /// </summary>
        private async void RainDropComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only items whose Tag is a RainDrop pass this check. The placeholder, and a null
            // selection while the list is cleared, do nothing.
            if (RainDropComboBox.SelectedItem is ComboBoxItem item && item.Tag is RainDrop rainDrop)
            {
                _selectedRainDrop = rainDrop;
                App.Logger?.LogUiEvent("RainDrop selected", $"Instance: {rainDrop.InstanceName}, Status: {rainDrop.RainDropStatus}");
                
                // Show loading animation and hide action buttons while checking connection
                ShowLoadingAnimation();
                // Both action buttons are hidden until the credential reply decides which ones
                // apply to this machine.
                ConnectButton.Visibility = Visibility.Collapsed;
                RebootButton.Visibility = Visibility.Collapsed;
                TimerSection.Visibility = Visibility.Visible; // Show timer during connection
                
                // Start 60-second timer for connection
                _timeRemaining = 60;
                _timer.Start();
                UpdateTimerDisplay();
                
                try
                {
                    // Automatically try to connect and get management credentials
                    App.Logger?.LogInfo($"Making deviceconnect request for RainDrop {rainDrop.InstanceName}");
                    // Uses the InstanceId of the machine just picked together with the email
                    // stored at send time.
                    var connectionResponse = await _apiService.GetManagementCredentialsAsync(_selectedRainDrop.InstanceId, _currentEmail!);
                    // A reply that a later pick or a reset has overtaken is dropped.
                    if (_selectedRainDrop != rainDrop)
                    {
                        return;
                    }

                    // Credentials are cached only when both Username and Password are present.
                    // Otherwise the session is abandoned.
                    if (!string.IsNullOrEmpty(connectionResponse.Username) && !string.IsNullOrEmpty(connectionResponse.Password))
                    {
                        // Cache the credentials for later use during RDP connection
                        _cachedCredentials = connectionResponse;
                        
                        App.Logger?.LogInfo($"Deviceconnect successful for {rainDrop.InstanceName}, credentials cached, showing appropriate buttons");
                        
                        // Show appropriate buttons based on RainDrop status
                        if (connectionResponse.RainDropStatus?.ToLower() == "stopped")
                        {
                            // RainDrop is stopped - show only Reboot button as "Start RainDrop"
                            ConnectButton.Visibility = Visibility.Collapsed;
                            RebootButton.Visibility = Visibility.Visible;
                            RebootButton.Content = "Start RainDrop";
                            App.Logger?.LogInfo($"RainDrop status from API: {connectionResponse.RainDropStatus} - showing only Reboot button with 'Start RainDrop' text");
                        }
                        else
                        {
                            // RainDrop is running or unknown - show both buttons
                            ConnectButton.Visibility = Visibility.Visible;
                            RebootButton.Visibility = Visibility.Visible;
                            RebootButton.Content = "Reboot";
                            
                            // Set button text based on status
                            if (connectionResponse.RainDropStatus?.ToLower() != "running")
                            {
                                ConnectButton.Content = "Start RainDrop";
                            }
                            else
                            {
                                ConnectButton.Content = "Connect";
                            }
                            App.Logger?.LogInfo($"RainDrop status from API: {connectionResponse.RainDropStatus} - showing Connect and Reboot buttons");
                        }

                        ActionButtonsSection.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        App.Logger?.LogError($"Deviceconnect failed for RainDrop {rainDrop.InstanceName}: Missing credentials");
                        MessageBox.Show($"Failed to connect to RainDrop: Missing credentials", "Connection Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        // This path is reached only after the staleness check, so the reset
                        // applies to the current pick.
                        ShowEmailSection(); // Return to email section on failure
                    }
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError($"Error in deviceconnect request for RainDrop {rainDrop.InstanceName}", ex);
                    // The failure is logged even when stale, but the dialog and reset are skipped,
                    // so an overtaken request cannot discard a newer selection.
                    if (_selectedRainDrop != rainDrop)
                    {
                        return;
                    }
                    MessageBox.Show($"Failed to connect to RainDrop: {ex.Message}", "Connection Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    ShowEmailSection(); // Return to email section on failure
                }
                finally
                {
                    // Hide loading animation
                    HideLoadingAnimation();
                }
            }
        }

        /// <summary>
        /// Starts a remote session using the credentials cached when the machine was picked,
        /// without another API request.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedRainDrop == null)
            {
                App.Logger?.LogWarning("Connect button clicked without selecting a RainDrop");
                MessageBox.Show("Please select a RainDrop first.", "No Selection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            App.Logger?.LogUiEvent("ConnectButton clicked", $"RainDrop: {_selectedRainDrop.InstanceName}");
            ConnectButton.IsEnabled = false;
            ConnectButton.Content = "Connecting...";

            try
            {
                // Use cached credentials from deviceconnect (no second API call needed)
                if (_cachedCredentials != null && 
                    !string.IsNullOrEmpty(_cachedCredentials.Username) && 
                    !string.IsNullOrEmpty(_cachedCredentials.Password))
                {
                    App.Logger?.LogInfo($"Using cached credentials for RainDrop {_selectedRainDrop.InstanceName}, starting RDP connection");
                    // Prefers Ip and falls back to Hostname only when Ip is null or empty.
                    var connectIp = !string.IsNullOrEmpty(_cachedCredentials.Ip) ? _cachedCredentials.Ip : _cachedCredentials.Hostname;
                    await _rdpService.StartRdpAsync(connectIp, _cachedCredentials.Username, _cachedCredentials.Password);
                }
                else
                {
                    App.Logger?.LogError($"No cached credentials available for RainDrop {_selectedRainDrop.InstanceId}");
                    MessageBox.Show("No connection credentials available. Please select the RainDrop again.", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("Error in ConnectButton_Click", ex);
                MessageBox.Show($"Failed to connect: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // A null cache or any status other than "running" restores the "Start RainDrop"
                // label, matching the labelling rule used at selection.
                ConnectButton.IsEnabled = true;
                // Reset button text based on cached status
                if (_cachedCredentials?.RainDropStatus?.ToLower() != "running")
                {
                    ConnectButton.Content = "Start RainDrop";
                }
                else
                {
                    ConnectButton.Content = "Connect";
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, then requests a reboot of the selected machine for the stored
        /// email. On success the window closes.
        /// </summary>
        private async void RebootButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedRainDrop == null)
            {
                App.Logger?.LogWarning("Reboot button clicked without selecting a RainDrop");
                MessageBox.Show("Please select a RainDrop first.", "No Selection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            App.Logger?.LogUiEvent("RebootButton clicked", $"RainDrop: {_selectedRainDrop.InstanceName}");
            
            // Confirm reboot
            var result = MessageBox.Show(
                "Are you sure you want to reboot this RainDrop?", 
                "Confirm Reboot", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Question);
            
            // Any answer other than Yes, including closing the dialog, cancels without sending a
            // request.
            if (result != MessageBoxResult.Yes)
            {
                App.Logger?.LogInfo("User cancelled RainDrop reboot");
                return;
            }

            RebootButton.IsEnabled = false;
            RebootButton.Content = "Rebooting...";

            try
            {
                var response = await _apiService.RebootRainDropAsync(_selectedRainDrop.InstanceId, _currentEmail!);
                
                if (response.Success)
                {
                    App.Logger?.LogInfo($"RainDrop reboot initiated successfully for {_selectedRainDrop.InstanceName}");
                    MessageBox.Show("Your RainDrop is Rebooting, please wait a few minutes before logging in again.", "Reboot Started", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    // Close the application
                    App.Logger?.LogInfo("Application closing after successful reboot");
                    // Close runs OnClosing, which stops the timer and disposes the API service.
                    // The finally block below still resets the button label.
                    Close();
                }
                else
                {
                    App.Logger?.LogError($"Failed to reboot RainDrop {_selectedRainDrop.InstanceId}: {response.Message}");
                    MessageBox.Show($"Failed to reboot RainDrop: {response.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("Error in RebootButton_Click", ex);
                MessageBox.Show($"Failed to reboot: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Only a cached status of "stopped" (in any case) restores "Start RainDrop". Any
                // other status, or no cache at all, shows "Reboot".
                RebootButton.IsEnabled = true;
                // Reset button text based on cached status
                if (_cachedCredentials?.RainDropStatus?.ToLower() == "stopped")
                {
                    RebootButton.Content = "Start RainDrop";
                }
                else
                {
                    RebootButton.Content = "Reboot";
                }
            }
        }

        /// <summary>
        /// Fires once a second while the timer runs. Starting from 60, the 60th tick brings the
        /// count to 0 and ends the session.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            _timeRemaining--;
            UpdateTimerDisplay();
            App.Logger?.LogTimerEvent("Timer tick", _timeRemaining);

            // Checks with <= rather than == so a count that is already at or below zero also ends
            // the session.
            if (_timeRemaining <= 0)
            {
                // Time expired, return to email input
                App.Logger?.LogTimerEvent("Timer expired", _timeRemaining);
                _timer.Stop();
                // Clears the service's auth token before the reset, so the next user must request
                // and verify a new code.
                _apiService.ClearAuthToken();
                App.Logger?.LogInfo("Session expired, returning to email input");
                ShowEmailSection();
            }
        }

        private void UpdateTimerDisplay()
        {
            TimerText.Text = _timeRemaining.ToString();
        }

        /// <summary>
        /// Lets MailAddress parse the input and treats any exception it throws as invalid.
        /// </summary>
        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            App.Logger?.LogUiEvent("Close button clicked");
            Close();
        }

        /// <summary>
        /// Stops the countdown and disposes the API service before the base close logic runs. Both
        /// calls run whether the window closes from the close button or after a successful reboot.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            App.Logger?.LogUiEvent("MainWindow closing");
            _timer?.Stop();
            _apiService?.Dispose();
            base.OnClosing(e);
        }
    }
}
