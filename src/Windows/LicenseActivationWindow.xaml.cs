/*
 * Shows a modal dialog that takes a license key, checks it with LicenseService, activates it on
 * this device and, on success, stores it through TrialService and closes with DialogResult true.
 * The two service calls run in sequence, and activation is tried only after the check reports the
 * key valid. Any failure re-enables the button and keeps the dialog open with a red message, so
 * the user can retry.
 */
using System.Windows;
using System.Windows.Controls;
using BatchPrinter.Services;

namespace BatchPrinter.Windows
{
    public partial class LicenseActivationWindow : Window
    {
        private readonly LicenseService _licenseService;
        private readonly TrialService _trialService;

        public LicenseActivationWindow(LicenseService licenseService, TrialService trialService)
        {
            InitializeComponent();
            _licenseService = licenseService;
            _trialService = trialService;
        }

        /// <summary>
        /// Trim makes a key made only of spaces count as empty, so Activate stays disabled until
        /// real text is entered.
        /// </summary>
        private void LicenseKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = LicenseKeyTextBox.Text.Trim();
            ActivateButton.IsEnabled = !string.IsNullOrEmpty(text);
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            var licenseKey = LicenseKeyTextBox.Text.Trim();

            if (string.IsNullOrEmpty(licenseKey))
            {
                ShowStatus("Please enter a License Key.", false);
                return;
            }

            // The button stays disabled while the requests run, so a second click cannot start a
            // parallel activation; every failure branch restores both its state and its label.
            ActivateButton.IsEnabled = false;
            ActivateButton.Content = "Activating...";
            StatusTextBlock.Visibility = Visibility.Visible;
            ShowStatus("Verifying license...", true);

            try
            {
                // Step 1: Check license (verify)
                var checkResult = await _licenseService.CheckLicenseAsync(licenseKey);

                if (!checkResult.IsValid)
                {
                    ShowStatus($"License verification failed: {checkResult.Message}", false);
                    ActivateButton.IsEnabled = true;
                    ActivateButton.Content = "Activate";
                    return;
                }

                // Step 2: Activate license
                ShowStatus("Activating license on this device...", true);
                var activateResult = await _licenseService.ActivateLicenseAsync(licenseKey);

                if (activateResult.Success)
                {
                    // Save license key for future checks
                    _trialService.SaveLicenseKey(licenseKey);

                    ShowStatus("License activated successfully!", true);
                    // Keeps the green message visible for one second before closing; the button
                    // stays disabled during this time.
                    await System.Threading.Tasks.Task.Delay(1000); // Show success message briefly
                    
                    // True makes ShowDialog return true, which tells
                    // MainWindow.ShowActivationWindow to refresh its license status and show its
                    // success message.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowStatus($"Activation failed: {activateResult.Message}", false);
                    ActivateButton.IsEnabled = true;
                    ActivateButton.Content = "Activate";
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("LicenseActivationWindow.ActivateButton_Click", ex);
                ShowStatus($"Error: {ex.Message}", false);
                ActivateButton.IsEnabled = true;
                ActivateButton.Content = "Activate";
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // False makes ShowDialog return false, so the caller shows no success message.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// isSuccess only picks the color: green for progress and success text, red for errors.
        /// </summary>
        private void ShowStatus(string message, bool isSuccess)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Foreground = isSuccess ? 
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green) :
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            StatusTextBlock.Visibility = Visibility.Visible;
        }
    }
}
