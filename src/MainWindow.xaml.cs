/*
 * Runs the main window, where the user builds an ordered queue of files and sends it to a chosen
 * printer, subject to a trial or license check. Files come in through a file dialog, a recursive
 * folder scan or drag-and-drop, and all three go through AddFilesToQueue, which skips missing
 * paths and paths already queued. Because the queue is an ObservableCollection bound to the items
 * control, each add, remove or move shows in the list at once. On load the window shows the
 * license status and opens the activation dialog if an application property asks for it, then
 * fills the printer list. StartPrint_Click checks license, printer and queue before handing a copy
 * of the queue to PrintService, and StopPrint_Click and the closing handler both stop a run
 * through StopPrinting.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using BatchPrinter.Models;
using BatchPrinter.Services;

namespace BatchPrinter
{
    public partial class MainWindow : Window
    {
        private readonly PrintQueueService _printQueueService;
        private readonly PrinterService _printerService;
        private readonly PrintService _printService;
        private readonly TrialService _trialService;
        /// <summary>
        /// Null until ShowActivationWindow first runs, which builds it from LicenseConfig values
        /// and keeps it for every later dialog.
        /// </summary>
        private LicenseService? _licenseService;
        
        /// <summary>
        /// Order in this collection is the order shown on screen and the order of the list passed
        /// to PrintQueueAsync; MoveUp_Click and MoveDown_Click reorder it in place.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<PrintJob> PrintQueue { get; set; }
        /// <summary>
        /// Opened through the shell by PurchaseButton_Click.
        /// </summary>
        private const string PURCHASE_URL = "https://store.example/get-started/";

        public MainWindow()
        {
            Logger.LogInfo("========== MainWindow 初始化 ==========");
            Logger.LogState("MainWindow", "构造函数", "开始");
            
            // Must run before the next lines, because QueueItemsControl and the other named
            // elements are created by the XAML load.
            InitializeComponent();
            
            Logger.LogInfo("InitializeComponent 完成");

            PrintQueue = new System.Collections.ObjectModel.ObservableCollection<PrintJob>();
            QueueItemsControl.ItemsSource = PrintQueue;
            
            Logger.LogState("MainWindow", "PrintQueue", "已初始化");

            _printQueueService = new PrintQueueService();
            _printerService = new PrinterService();
            _printService = new PrintService();
            _trialService = new TrialService();
            
            Logger.LogState("MainWindow", "服务", "已初始化");

            // Event handlers
            Loaded += MainWindow_Loaded;
            // Closing can cancel the close while a print run is active.
            Closing += MainWindow_Closing;
            
            Logger.LogInfo("MainWindow 构造函数完成");
        }
        
        /// <summary>
        /// Runs on every close request. When printing, a No answer sets Cancel so the window stays
        /// open, and a Yes answer stops the run before the window closes; when not printing, the
        /// close goes ahead with no prompt.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            Logger.LogInfo("========== MainWindow 正在关闭 ==========");
            Logger.LogState("MainWindow", "Closing 事件", "触发");
            Logger.LogState("MainWindow", "Cancel", e.Cancel);
            
            // 如果正在打印，询问是否要关闭
            if (_printService.IsPrinting)
            {
                Logger.LogWarning("正在打印中，询问用户是否关闭");
                var result = MessageBox.Show(
                    "Printing is in progress. Are you sure you want to close the window?",
                    "Confirm Close",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                
                if (result == MessageBoxResult.No)
                {
                    Logger.LogInfo("用户取消关闭");
                    e.Cancel = true;
                    return;
                }
                
                Logger.LogInfo("用户确认关闭，停止打印");
                _printService.StopPrinting();
            }
            
            Logger.LogState("MainWindow", "窗口关闭", "允许");
        }

        /// <summary>
        /// async void because it is an event handler; RefreshPrinters catches its own exceptions,
        /// so none escape here.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.LogInfo("MainWindow_Loaded 事件触发");
            Logger.LogState("MainWindow", "窗口已加载", true);
            
            // Update license status
            UpdateLicenseStatus();
            
            // Check if activation window should be shown
            if (Application.Current.Properties.Contains("ShowActivationWindow"))
            {
                var shouldShow = Application.Current.Properties["ShowActivationWindow"];
                // Only a boxed true counts; false or a non-bool value leaves the flag in place and
                // skips the dialog.
                if (shouldShow is bool && (bool)shouldShow)
                {
                    // Removed before the dialog opens, so a later Loaded event does not reopen it
                    // unless the flag is set again.
                    Application.Current.Properties.Remove("ShowActivationWindow");
                    // Show activation window
                    ShowActivationWindow();
                }
            }
            
            // ShowActivationWindow blocks in ShowDialog, so when the activation dialog was opened
            // above, the printer list is filled only after the user closes it.
            await RefreshPrinters();
        }

        /// <summary>
        /// Called on load and after a successful activation. If TrialService throws, the error is
        /// only logged and the text and buttons keep their earlier state.
        /// </summary>
        private void UpdateLicenseStatus()
        {
            try
            {
                var statusText = _trialService.GetLicenseStatusText();
                LicenseStatusTextBlock.Text = statusText;
                
                // Purchase button always visible (official website button)
                PurchaseButton.Visibility = Visibility.Visible;
                
                // Activate License button visibility based on license status
                if (!_trialService.HasValidLicense())
                {
                    // No valid license - show activate button as well
                    ActivateLicenseButton.Visibility = Visibility.Visible;
                }
                else
                {
                    // Valid license - hide activate button, keep official website button
                    ActivateLicenseButton.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("MainWindow.UpdateLicenseStatus", ex);
            }
        }
        
        private void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            ShowActivationWindow();
        }
        
        private void PurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for the shell to open the address with its default
                // handler instead of trying to start it as an executable file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = PURCHASE_URL,
                    UseShellExecute = true
                });
                Logger.LogInfo($"Opened purchase page: {PURCHASE_URL}");
            }
            catch (Exception ex)
            {
                Logger.LogException("MainWindow.PurchaseButton_Click", ex);
                MessageBox.Show($"Failed to open purchase page: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Shared by the Activate button, the load-time flag and the trial-expired prompt. The
        /// config values are read on every call but used only the first time, while _licenseService
        /// is still null. Only a true dialog result refreshes the status area; a false or null
        /// result (cancel, or closing the dialog) changes nothing.
        /// </summary>
        private void ShowActivationWindow()
        {
            try
            {
                var apiBaseUrl = LicenseConfig.GetApiBaseUrl();
                var secretKey = LicenseConfig.GetSecretKey();
                var item_reference = LicenseConfig.GetItemReference();

                // Initialize LicenseService if not already done
                if (_licenseService == null)
                {
                    _licenseService = new LicenseService(apiBaseUrl, secretKey, item_reference);
                }

                // With Owner set, the dialog stays above this window and minimizes with it.
                var activationWindow = new Windows.LicenseActivationWindow(_licenseService, _trialService)
                {
                    Owner = this
                };
                
                var result = activationWindow.ShowDialog();
                if (result == true)
                {
                    // Refresh license status display
                    UpdateLicenseStatus();
                    MessageBox.Show("License activated successfully!", "Success",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("MainWindow.ShowActivationWindow", ex);
                MessageBox.Show($"Failed to open activation window: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the combo box contents with the current printer list and selects the first
        /// entry. An empty list leaves nothing selected, which StartPrint_Click then reports. If
        /// GetPrintersAsync throws, the old items stay, because Clear runs only after it returns.
        /// </summary>
        private async Task RefreshPrinters()
        {
            try
            {
                var printers = await _printerService.GetPrintersAsync();
                PrinterComboBox.Items.Clear();
                
                foreach (var printer in printers)
                {
                    PrinterComboBox.Items.Add(printer);
                }

                if (PrinterComboBox.Items.Count > 0)
                {
                    PrinterComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to refresh printers: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// async void handler; RefreshPrinters already catches and shows its own errors.
        /// </summary>
        private async void RefreshPrinters_Click(object sender, RoutedEventArgs e)
        {
            await RefreshPrinters();
        }

        private void PrinterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Printer selection changed
        }

        private void SelectFiles_Click(object sender, RoutedEventArgs e)
        {
            // Each filter is a label|patterns pair, and the first pair is the default. It lists
            // the same eleven extensions that the folder scan and the drop handler accept.
            var dialog = new OpenFileDialog
            {
                Filter = "All Supported Files|*.pdf;*.doc;*.docx;*.txt;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tiff;*.tif|" +
                        "PDF Files|*.pdf|" +
                        "Word Documents|*.doc;*.docx|" +
                        "Text Files|*.txt|" +
                        "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tiff;*.tif|" +
                        "All Files|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                AddFilesToQueue(dialog.FileNames);
            }
        }

        private void SelectFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Select folder containing files to print",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog(this) == true)
            {
                // One recursive GetFiles call per pattern, with the results concatenated; any
                // repeat paths are dropped later by AddFilesToQueue's duplicate check.
                var supportedExtensions = new[] { "*.pdf", "*.doc", "*.docx", "*.txt", "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif", "*.tiff", "*.tif" };
                var files = new List<string>();

                try
                {
                    foreach (var ext in supportedExtensions)
                    {
                        files.AddRange(System.IO.Directory.GetFiles(dialog.SelectedPath, ext, System.IO.SearchOption.AllDirectories));
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("MainWindow.SelectFolder_Click", ex);
                    MessageBox.Show($"Failed to read folder: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                AddFilesToQueue(files.ToArray());
            }
        }

        /// <summary>
        /// Each path that exists and is not yet queued becomes a Pending job with one copy, no
        /// duplex and a new GUID. The duplicate test compares FilePath with ==, an ordinal,
        /// case-sensitive match, so the same file spelled with different letter case is queued
        /// twice. Example: for [a.pdf, a.pdf] the first is added, and the second is skipped because
        /// the first is already in PrintQueue.
        /// </summary>
        private void AddFilesToQueue(string[] filePaths)
        {
            Logger.LogInfo($"添加文件到队列: {filePaths.Length} 个文件");
            Logger.LogState("MainWindow", "AddFilesToQueue", $"文件数量: {filePaths.Length}");
            
            foreach (var filePath in filePaths)
            {
                Logger.LogState("AddFilesToQueue", "处理文件", System.IO.Path.GetFileName(filePath));
                Logger.LogDecision("AddFilesToQueue", "文件是否存在", System.IO.File.Exists(filePath), filePath);
                Logger.LogDecision("AddFilesToQueue", "文件是否已在队列", !PrintQueue.Any(j => j.FilePath == filePath), null);
                
                // The queue check sees jobs added earlier in this same loop, so duplicates inside
                // one call are caught as well.
                if (System.IO.File.Exists(filePath) && !PrintQueue.Any(j => j.FilePath == filePath))
                {
                    var job = new PrintJob
                    {
                        Id = Guid.NewGuid().ToString(),
                        FileName = System.IO.Path.GetFileName(filePath),
                        FilePath = filePath,
                        Status = PrintJobStatus.Pending,
                        Copies = 1,
                        Duplex = false
                    };
                    
                    Logger.LogState("PrintJob", "ID", job.Id);
                    Logger.LogState("PrintJob", "文件名", job.FileName);
                    Logger.LogState("PrintJob", "状态", job.Status);
                    Logger.LogState("PrintJob", "份数", job.Copies);
                    Logger.LogState("PrintJob", "双面", job.Duplex);
                    
                    PrintQueue.Add(job);
                    Logger.LogInfo($"文件已添加到队列: {job.FileName}");
                }
                else if (!System.IO.File.Exists(filePath))
                {
                    Logger.LogWarning($"文件不存在，跳过: {filePath}");
                }
                else
                {
                    Logger.LogWarning($"文件已在队列中，跳过: {filePath}");
                }
            }
            
            Logger.LogState("MainWindow", "队列总数", PrintQueue.Count);
        }

        /// <summary>
        /// Only file drops get the Copy effect and the highlight; any other data gets None, so the
        /// drop is refused.
        /// </summary>
        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                DropZone.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 37, 99, 235));
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            // The highlight set in DragOver is reset first, whatever data was dropped.
            DropZone.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(249, 250, 251));

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var supportedExtensions = new[] { ".pdf", ".doc", ".docx", ".txt", ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif" };
                
                // Unlike the dialog paths, dropped items are filtered by extension here. The
                // extension is lower-cased, so ".PDF" passes. A dropped folder fails File.Exists
                // and is skipped rather than scanned.
                var filteredFiles = files.Where(f => 
                    System.IO.File.Exists(f) && 
                    supportedExtensions.Contains(System.IO.Path.GetExtension(f).ToLower()))
                    .ToArray();

                AddFilesToQueue(filteredFiles);
            }
        }

        private void DropZone_DragLeave(object sender, DragEventArgs e)
        {
            DropZone.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(249, 250, 251));
        }

        /// <summary>
        /// Each row's button Tag must hold that row's PrintJob; otherwise the click is ignored. The
        /// same applies to both move handlers.
        /// </summary>
        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is PrintJob job)
            {
                PrintQueue.Remove(job);
            }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is PrintJob job)
            {
                var index = PrintQueue.IndexOf(job);
                // Index 0 is already at the top and stays there.
                if (index > 0)
                {
                    PrintQueue.Move(index, index - 1);
                }
            }
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is PrintJob job)
            {
                var index = PrintQueue.IndexOf(job);
                // The last item is already at the bottom and stays there.
                if (index < PrintQueue.Count - 1)
                {
                    PrintQueue.Move(index, index + 1);
                }
            }
        }

        /// <summary>
        /// Checks run in order: license, printer selected, queue not empty, printer type. Each
        /// failure returns before the UI changes. ToList hands PrintService a separate list, so
        /// adding or removing queue items during the run does not change which jobs it gets, though
        /// the PrintJob objects themselves are shared.
        /// </summary>
        private async void StartPrint_Click(object sender, RoutedEventArgs e)
        {
            Logger.LogInfo("========== 用户点击开始打印 ==========");
            Logger.LogState("MainWindow", "StartPrint_Click", "触发");
            
            // Check trial/license first
            if (!_trialService.CanUseSoftware())
            {
                Logger.LogWarning("试用期已过期且无有效许可证，阻止打印");
                var result = MessageBox.Show(
                    "Your 7-day trial has expired. Please purchase and activate a license to continue using BatchPrinter Pro.\n\n" +
                    "Would you like to activate your license now?",
                    "Trial Expired",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    ShowActivationWindow();
                }
                return;
            }

            Logger.LogDecision("MainWindow", "打印机是否已选择", PrinterComboBox.SelectedItem != null, null);
            
            if (PrinterComboBox.SelectedItem == null)
            {
                Logger.LogWarning("打印机未选择");
                MessageBox.Show("Please select a printer first", "Warning", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Logger.LogDecision("MainWindow", "队列是否为空", PrintQueue.Count > 0, $"队列数量: {PrintQueue.Count}");
            
            if (PrintQueue.Count == 0)
            {
                Logger.LogWarning("队列为空");
                MessageBox.Show("Queue is empty. Please add files first", "Warning", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SelectedItem is known to be non-null here, so null means the item is not a
            // PrinterInfo.
            var printer = PrinterComboBox.SelectedItem as PrinterInfo;
            if (printer == null)
            {
                Logger.LogError("打印机选择项类型错误");
                return;
            }
            
            Logger.LogState("MainWindow", "选中的打印机", printer.Name);
            Logger.LogState("MainWindow", "队列文件数", PrintQueue.Count);

            StopPrintButton.Visibility = Visibility.Visible;
            StatusTextBlock.Text = "Printing...";
            Logger.LogState("MainWindow", "UI状态", "正在打印");

            try
            {
                Logger.LogInfo("调用 PrintQueueAsync");
                await _printService.PrintQueueAsync(PrintQueue.ToList(), printer);
                Logger.LogInfo("PrintQueueAsync 完成");
            }
            catch (Exception ex)
            {
                Logger.LogException("MainWindow.StartPrint_Click", ex);
                MessageBox.Show($"Printing failed: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Logger.LogInfo("StartPrint_Click 完成，恢复UI状态");
                StopPrintButton.Visibility = Visibility.Collapsed;
                StatusTextBlock.Text = "Ready";
                Logger.LogState("MainWindow", "UI状态", "就绪");
                Logger.LogInfo("========== 打印流程结束 ==========");
            }
        }

        /// <summary>
        /// Only asks PrintService to stop. When the awaited PrintQueueAsync in StartPrint_Click
        /// returns, its finally block sets the status to Ready, replacing Stopped.
        /// </summary>
        private void StopPrint_Click(object sender, RoutedEventArgs e)
        {
            _printService.StopPrinting();
            StopPrintButton.Visibility = Visibility.Collapsed;
            StatusTextBlock.Text = "Stopped";
        }
    }
}
