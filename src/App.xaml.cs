/*
 * Starts the app by running a trial/license gate before WPF's normal startup, then checks for
 * updates in the background about three seconds later. The update check reads the running
 * assembly's version and a skipped version stored in the current user's registry, asks
 * UpdateService for newer release info, and shows UpdateWindow on the UI thread, owned by the main
 * window, unless that release was skipped. Each step catches and logs its own exceptions, so none
 * of them can stop startup or exit.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using BatchPrinter.Services;
using BatchPrinter.Windows;

namespace BatchPrinter
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Logger.LogInfo("========== 应用程序启动 ==========");
            Logger.LogState("App", "OnStartup", "开始");

            // 主窗口关闭时退出
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            Logger.LogState("App", "ShutdownMode", "OnMainWindowClose");

            // Runs before base.OnStartup, so an expired trial can end the app or flag activation
            // before the normal startup sequence continues.
            CheckLicenseAndTrialStatus();

            base.OnStartup(e);
            Logger.LogState("App", "OnStartup", "完成");

            // 启动后延迟检查更新
            Task.Delay(3000).ContinueWith(async _ =>
            {
                await CheckForUpdatesAsync();
            });
        }

        private void CheckLicenseAndTrialStatus()
        {
            try
            {
                var trialService = new TrialService();
                trialService.InitializeTrialIfNeeded();

                // Any exception from the trial service is swallowed by the catch below, so if the
                // check fails the app carries on as though it had passed.
                if (!trialService.CanUseSoftware())
                {
                    var result = MessageBox.Show(
                        "Your 7-day trial has expired. Please purchase a license to continue using BatchPrinter Pro.\n\nWould you like to activate your license now?",
                        "Trial Expired",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Records the user's choice in the application-wide Properties dictionary,
                        // and the app keeps running.
                        Properties["ShowActivationWindow"] = true;
                    }
                    else
                    {
                        Logger.LogInfo("User chose not to activate license, exiting application");
                        Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("App.CheckLicenseAndTrialStatus", ex);
            }
        }

        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var currentVersion = GetCurrentVersion();
                Logger.LogInfo("Current application version: " + currentVersion);

                var skippedVersion = GetSkippedVersion();
                if (!string.IsNullOrEmpty(skippedVersion))
                {
                    Logger.LogInfo("Skipped version: " + skippedVersion);
                }

                var updateService = new UpdateService();
                var updateInfo = await updateService.CheckForUpdatesAsync(currentVersion);

                if (updateInfo != null)
                {
                    // This is an exact string comparison. A skip stored as "1.2.0" hides only an
                    // offer whose Version is exactly "1.2.0", so a newer release is still shown.
                    // When nothing was skipped, skippedVersion is null and cannot match a non-null
                    // version.
                    if (updateInfo.Version == skippedVersion)
                    {
                        Logger.LogInfo("Update " + updateInfo.Version + " was skipped, not showing update dialog");
                        return;
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            // The main window may not exist yet three seconds after startup. One
                            // retry is made two seconds later, and if MainWindow is still null
                            // then, ShowUpdateWindow shows the dialog without an owner.
                            if (MainWindow == null)
                            {
                                // 主窗口尚未就绪，稍后再显示
                                Logger.LogWarning("MainWindow is null, waiting...");
                                Task.Delay(2000).ContinueWith(async _ =>
                                {
                                    await Dispatcher.InvokeAsync(() => ShowUpdateWindow(updateInfo, currentVersion));
                                });
                                return;
                            }

                            ShowUpdateWindow(updateInfo, currentVersion);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException("App.CheckForUpdatesAsync (ShowDialog)", ex);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("App.CheckForUpdatesAsync", ex);
            }
        }

        private string GetCurrentVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                {
                    return $"{version.Major}.{version.Minor}.{version.Build}";
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("App.GetCurrentVersion (Assembly)", ex);
            }

            // Reached when the assembly version is null or reading it throws.
            return "1.10.0";
        }

        private void ShowUpdateWindow(UpdateInfo updateInfo, string currentVersion)
        {
            try
            {
                var updateWindow = new UpdateWindow(updateInfo, currentVersion);
                if (MainWindow != null)
                {
                    updateWindow.Owner = MainWindow;
                }
                // ShowDialog blocks until the update window closes. When an owner is set, the
                // window stays modal to the main window.
                updateWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.LogException("App.ShowUpdateWindow", ex);
            }
        }

        private string? GetSkippedVersion()
        {
            try
            {
                // OpenSubKey opens the key read-only and returns null when it does not exist,
                // which falls through to return null.
                using (var key = Registry.CurrentUser.OpenSubKey("Software\\BatchPrinter"))
                {
                    if (key != null)
                    {
                        return key.GetValue("SkippedVersion")?.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("App.GetSkippedVersion", ex);
            }

            return null;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.LogInfo("========== 应用程序退出 ==========");
            Logger.LogState("App", "OnExit", "触发");
            // Logs the code passed to Shutdown, which WPF sets to zero when none was given.
            Logger.LogState("App", "退出代码", e.ApplicationExitCode);
            base.OnExit(e);
        }
    }
}
