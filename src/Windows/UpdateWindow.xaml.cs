/*
 * Shows a dialog with the current and latest version and the release notes, and offers three
 * exits. The download exit opens the download link and closes with DialogResult true. The later
 * exit closes with false. The skip exit records the latest version as skipped in the per-user
 * registry and closes with false.
 */
using System;
using System.Diagnostics;
using System.Windows;
using BatchPrinter.Services;

namespace BatchPrinter.Windows
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        private readonly string _currentVersion;

        public UpdateWindow(UpdateInfo updateInfo, string currentVersion)
        {
            InitializeComponent();
            _updateInfo = updateInfo;
            _currentVersion = currentVersion;
            // Runs after InitializeComponent because the text blocks it fills exist only once the
            // XAML has been loaded.
            LoadUpdateInfo();
        }

        private void LoadUpdateInfo()
        {
            CurrentVersionTextBlock.Text = _currentVersion;
            LatestVersionTextBlock.Text = _updateInfo.Version;

            // 加载更新说明
            if (!string.IsNullOrEmpty(_updateInfo.ReleaseNotes))
            {
                ReleaseNotesTextBlock.Text = _updateInfo.ReleaseNotes;
            }
            else
            {
                // Null or empty release notes are replaced by a generic line.
                ReleaseNotesTextBlock.Text = "Bug fixes and improvements";
            }
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.LogInfo($"Opening download URL: {_updateInfo.DownloadUrl}");

                // UseShellExecute hands the link to the shell so the default handler opens it. A
                // failure keeps the window open and shows the error in a message box.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _updateInfo.DownloadUrl,
                    UseShellExecute = true
                });

                // Assigning DialogResult requires the window to have been opened with ShowDialog,
                // and it throws otherwise.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Logger.LogException("UpdateWindow.DownloadButton_Click", ex);
                MessageBox.Show($"Failed to open download page: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // 保存跳过的版本到注册表
            try
            {
                // Writes SkippedVersion under the same Software\BatchPrinter subkey that
                // LicenseConfig uses. A registry failure is only logged, and the window still
                // closes with false.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\BatchPrinter"))
                {
                    key?.SetValue("SkippedVersion", _updateInfo.Version);
                }
                Logger.LogInfo($"Skipped version: {_updateInfo.Version}");
            }
            catch (Exception ex)
            {
                Logger.LogException("UpdateWindow.SkipButton_Click", ex);
            }

            DialogResult = false;
            Close();
        }
    }
}
