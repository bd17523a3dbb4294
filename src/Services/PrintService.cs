/*
 * Prints a queue of jobs one at a time to a chosen printer and records each job's outcome on the
 * job object itself. PrintQueueAsync picks out the pending jobs and hands each one to
 * PrintJobAsync. PrintJobAsync dispatches by file extension to the PDF, Word, text or image
 * handler, then waits briefly for the printer to report ready. PDFs are rendered page by page
 * through PdfiumViewer, with the shell's printto verb as fallback; Word files go through
 * late-bound Word automation; text and images are drawn through PrintDocument. Each handler loops
 * over the copy count and submits one copy per pass. The running flag and the cancellation source
 * are the only shared state, and they exist only while a queue run is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BatchPrinter.Models;

using PdfiumViewer;

namespace BatchPrinter.Services;

public class PrintService
{
    /// <summary>
    /// Created at the start of each queue run, then disposed and cleared in that run's finally
    /// block, so it is non-null only while PrintQueueAsync is running. StopPrinting cancels it, and
    /// the queue loop checks it before each job.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Guards against overlapping queue runs. It is set before the first job and reset in the
    /// finally block, including when the run throws.
    /// </summary>
    private bool _isPrinting;

    // Windows API 函数声明
    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPTStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// Returns the spooler's job id, or zero on failure. The DOC_INFO_1 instance is passed as a
    /// pointer to its marshalled fields.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOC_INFO_1 di);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBuf, int cbBuf, out int pcWritten);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool EnumJobs(IntPtr hPrinter, int FirstJob, int NoJobs, int Level, IntPtr pJob, int cbBuf, out int pcbNeeded, out int pcReturned);

    /// <summary>
    /// Called twice by CheckPrintJobStatus: first with no buffer to learn the size needed, then
    /// with a buffer of that size.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetJob(IntPtr hPrinter, int JobId, int Level, IntPtr pJob, int cbBuf, out int pcbNeeded);

    // 隐藏打印进程窗口
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string? lpszClass, string? lpszWindow);

    /// <summary>
    /// Used by HidePrintDialog to find which process owns a found window before hiding it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;

    /// <summary>
    /// Polls for a print progress window and hides it with ShowWindow. Each of the 50 rounds sleeps
    /// 100 ms, tries the listed window titles in turn and then the generic dialog class, and sleeps
    /// another 500 ms after a hide. A round that hides something therefore takes 600 ms, and the
    /// worst case is 30 s. It runs on a background task started just before Word's PrintOut call
    /// and is never awaited, so it works alongside the print. Any exception, such as the owning
    /// process vanishing before GetProcessById, ends all remaining rounds and is only logged.
    /// </summary>
    private void HidePrintDialog()
    {
        try
        {
            for (int i = 0; i < 50; i++)
            {
                System.Threading.Thread.Sleep(100);

                // 查找所有可能的打印对话框窗口
                IntPtr hwnd = FindWindow(null, "打印进程");
                if (hwnd == IntPtr.Zero)
                {
                    hwnd = FindWindow(null, "Printing");
                }
                if (hwnd == IntPtr.Zero)
                {
                    hwnd = FindWindow(null, "打印");
                }
                if (hwnd == IntPtr.Zero)
                {
                    // Last resort: any top-level window of the standard dialog class, whichever
                    // one FindWindow returns first. The owner check below narrows it down.
                    hwnd = FindWindow("#32770", null); // 对话框类名
                }
                
                // Only a window of Word's own process is hidden; dialogs of other programs are left alone.
                if (hwnd != IntPtr.Zero)
                {
                    GetWindowThreadProcessId(hwnd, out uint processId);
                    // Process is disposable, so the owner lookup sits in a using. ProcessName
                    // carries no .exe suffix, and the comparison ignores case.
                    using var owner = Process.GetProcessById((int)processId);
                    if (!owner.ProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase))
                    {
                        hwnd = IntPtr.Zero;
                    }
                }

                if (hwnd != IntPtr.Zero)
                {
                    Logger.LogInfo($"找到打印对话框窗口，尝试隐藏 (尝试 {i + 1}/50)");
                    // SW_HIDE only hides the window; the print itself carries on inside Word.
                    ShowWindow(hwnd, SW_HIDE);
                    Logger.LogInfo("打印对话框已隐藏");
                    // 隐藏后等待一下,避免重复查找
                    System.Threading.Thread.Sleep(500);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("隐藏打印对话框时出错: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs every job whose status is Pending, in queue order, awaiting each one before the next.
    /// Jobs in other states are skipped, so running the same queue again retries nothing that
    /// already completed or failed. A failing job does not stop the queue, because PrintJobAsync
    /// records the failure on the job and returns; only cancellation ends the loop early. Calling
    /// this while a run is in progress throws InvalidOperationException before any state changes.
    /// </summary>
    public async Task PrintQueueAsync(List<PrintJob> queue, PrinterInfo printer)
    {
        Logger.LogInfo("========== 开始打印队列 ==========");
        Logger.LogState("PrintService", "PrintQueueAsync 开始", $"队列数量: {queue.Count}, 打印机: {printer.Name}");
        
        if (_isPrinting)
        {
            Logger.LogWarning("打印任务正在进行中，拒绝新任务");
            throw new InvalidOperationException("打印任务正在进行中");
        }

        Logger.LogDecision("PrintService", "是否可以开始打印", true, "当前无打印任务");
        // The flag and the token source are set only after the guard passes. The finally block
        // below undoes both whatever happens.
        _isPrinting = true;
        _cancellationTokenSource = new CancellationTokenSource();
        Logger.LogState("PrintService", "_isPrinting", true);
        Logger.LogState("PrintService", "CancellationTokenSource", "已创建");

        try
        {
            // ToList takes a snapshot, so changes to the queue list during the run do not disturb
            // the loop. The job objects themselves are shared, so the caller sees their status
            // changes.
            var pendingJobs = queue.Where(j => j.Status == PrintJobStatus.Pending).ToList();
            Logger.LogState("PrintService", "待打印任务数量", pendingJobs.Count);
            Logger.LogState("PrintService", "总任务数量", queue.Count);
            
            foreach (var job in pendingJobs)
            {
                Logger.LogInfo($"处理任务: {job.FileName} (ID: {job.Id})");
                Logger.LogState("PrintJob", "状态", job.Status);
                Logger.LogState("PrintJob", "文件路径", job.FilePath);
                Logger.LogState("PrintJob", "份数", job.Copies);
                Logger.LogState("PrintJob", "双面打印", job.Duplex);
                
                // Cancellation is seen only between jobs, so a job already printing runs to its
                // end. On cancel, the job about to start is marked Failed with a cancellation
                // message, and later pending jobs keep their Pending status.
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    Logger.LogWarning("检测到取消请求");
                    job.Status = PrintJobStatus.Failed;
                    job.ErrorMessage = "用户取消";
                    Logger.LogState("PrintJob", "状态更新", PrintJobStatus.Failed);
                    break;
                }
                
                Logger.LogDecision("PrintService", "是否继续打印", true, "未收到取消请求");
                await PrintJobAsync(job, printer);
                
                // 每个任务之间稍作延迟
                Logger.LogDebug("等待 500ms 后处理下一个任务");
                // The half-second pause runs after every job, including the last.
                await Task.Delay(500);
            }

            Logger.LogInfo("========== 打印队列完成 ==========");
        }
        catch (Exception ex)
        {
            Logger.LogException("PrintService.PrintQueueAsync", ex);
            // Rethrown after logging; the finally block resets the running state before the caller
            // sees the exception.
            throw;
        }
        finally
        {
            Logger.LogState("PrintService", "_isPrinting", false);
            _isPrinting = false;
            // Disposing and nulling the source turns a later StopPrinting call into a no-op
            // through its null-conditional Cancel.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            Logger.LogState("PrintService", "资源清理", "完成");
        }
    }

    /// <summary>
    /// Prints one job and sets its status: Printing on entry, then Completed or Failed. Every
    /// exception, including a missing file or an unsupported extension, is caught here and stored
    /// in ErrorMessage, so this method never throws to the queue. The extension is compared in
    /// lower case. For example, "Report.PDF" goes down the PDF path, while "notes.md" fails with
    /// NotSupportedException.
    /// </summary>
    private async Task PrintJobAsync(PrintJob job, PrinterInfo printer)
    {
        Logger.LogInfo($"开始打印任务: {job.FileName}");
        job.Status = PrintJobStatus.Printing;
        Logger.LogState("PrintJob", "状态", PrintJobStatus.Printing);

        try
        {
            Logger.LogDecision("PrintJob", "文件是否存在", File.Exists(job.FilePath), job.FilePath);
            // The file is checked here, before dispatch, so every format fails the same way when
            // its file is missing.
            if (!File.Exists(job.FilePath))
            {
                throw new FileNotFoundException($"文件不存在：{job.FilePath}");
            }

            var extension = Path.GetExtension(job.FilePath).ToLower();
            Logger.LogInfo($"文件类型: {extension}");

            if (extension == ".pdf")
            {
                Logger.LogInfo("调用 PrintPDFAsync");
                await PrintPDFAsync(job.FilePath, printer.Name, job.Copies, job.Duplex);
                Logger.LogInfo("PrintPDFAsync 完成");
            }
            else if (extension == ".doc" || extension == ".docx")
            {
                Logger.LogInfo("调用 PrintWordAsync");
                await PrintWordAsync(job.FilePath, printer.Name, job.Copies, job.Duplex);
                Logger.LogInfo("PrintWordAsync 完成");
            }
            else if (extension == ".txt")
            {
                Logger.LogInfo("调用 PrintTxtAsync");
                await PrintTxtAsync(job.FilePath, printer.Name, job.Copies, job.Duplex);
                Logger.LogInfo("PrintTxtAsync 完成");
            }
            else if (IsImageFile(extension))
            {
                Logger.LogInfo("调用 PrintImageAsync");
                await PrintImageAsync(job.FilePath, printer.Name, job.Copies, job.Duplex);
                Logger.LogInfo("PrintImageAsync 完成");
            }
            else
            {
                throw new NotSupportedException($"不支持的文件类型: {extension}");
            }

            // 等待打印任务提交
            Logger.LogDebug("等待 1000ms 确保打印任务提交");
            // A fixed one-second pause after the handler returns and before the printer is polled.
            await Task.Delay(1000);

            // 检查打印机状态
            Logger.LogInfo("等待打印机就绪");
            // Ten checks of one second each. The call returns either way, so the job is marked
            // Completed whether or not the printer reported ready in time.
            await WaitForPrinterReadyAsync(printer.Name, 10);
            Logger.LogInfo("打印机就绪检查完成");

            job.Status = PrintJobStatus.Completed;
            Logger.LogState("PrintJob", "状态", PrintJobStatus.Completed);
            Logger.LogInfo($"打印任务完成: {job.FileName}");
        }
        catch (Exception ex)
        {
            job.Status = PrintJobStatus.Failed;
            job.ErrorMessage = ex.Message;
            Logger.LogState("PrintJob", "状态", PrintJobStatus.Failed);
            Logger.LogException("PrintJobAsync", ex);
        }
    }

    /// <summary>
    /// Runs the blocking PDF printing on a thread-pool thread. PdfiumViewer rendering is tried
    /// first; if it returns false or throws, the shell printto path runs. Only when that also
    /// throws does this method throw, with a message naming the last error, which PrintJobAsync
    /// then records on the job.
    /// </summary>
    private async Task PrintPDFAsync(string filePath, string printerName, int copies, bool duplex)
    {
        Logger.LogInfo($"PrintPDFAsync 开始: {Path.GetFileName(filePath)}");
        Logger.LogState("PrintPDFAsync", "文件路径", filePath);
        Logger.LogState("PrintPDFAsync", "打印机", printerName);
        Logger.LogState("PrintPDFAsync", "份数", copies);
        Logger.LogState("PrintPDFAsync", "双面打印", duplex);
        
        await Task.Run(() =>
        {
            try
            {
                // PdfiumViewer 渲染为图片再打印（静默打印）
                Logger.LogInfo("尝试使用 PdfiumViewer 渲染 PDF 并打印");
                Logger.LogDecision("PrintPDFAsync", "使用 PdfiumViewer", true, "静默打印");
                // A true result returns from the lambda at once and skips the fallback.
                if (PrintPDFViaPdfiumViewer(filePath, printerName, copies, duplex))
                {
                    Logger.LogInfo("PdfiumViewer 打印成功");
                    return;
                }
                Logger.LogWarning("PdfiumViewer 打印失败，尝试备用方法");
            }
            catch (Exception ex)
            {
                Logger.LogException("PrintPDFAsync.PdfiumViewer", ex);
                Logger.LogWarning("PdfiumViewer 失败，尝试备用方法");
            }

            // 备用方法：使用系统默认方式
            try
            {
                Logger.LogDecision("PrintPDFAsync", "使用备用方法", true, "PdfiumViewer 失败");
                // Runs after either a false result or an exception from the Pdfium path. A failure
                // here is the one that reaches PrintJobAsync.
                PrintPDFViaSystemDefault(filePath, printerName, copies, duplex);
                Logger.LogInfo("备用方法执行成功");
            }
            catch (Exception ex)
            {
                Logger.LogException("PrintPDFAsync.备用方法", ex);
                throw new Exception($"打印失败：所有方法都失败。最后错误：{ex.Message}");
            }
        });
        
        Logger.LogInfo("PrintPDFAsync 完成");
    }

    /// <summary>
    /// Loads the PDF once and prints one PrintDocument per copy, drawing one rendered page per
    /// PrintPage call. It reports failure by returning false rather than by throwing: missing
    /// native libraries, an invalid printer and any error during Print all end in false, which
    /// sends PrintPDFAsync to its fallback. The loaded document stays open across all copies and is
    /// disposed when the method leaves.
    /// </summary>
    private bool PrintPDFViaPdfiumViewer(string filePath, string printerName, int copies, bool duplex)
    {
        Logger.LogInfo("使用 PdfiumViewer 渲染 PDF 并打印");
        Logger.LogState("PrintPDFViaPdfiumViewer", "文件路径", filePath);
        Logger.LogState("PrintPDFViaPdfiumViewer", "打印机", printerName);
        Logger.LogState("PrintPDFViaPdfiumViewer", "份数", copies);
        Logger.LogState("PrintPDFViaPdfiumViewer", "双面打印", duplex);
        
        try
        {
            Logger.LogInfo("步骤1：加载 PDF 文件");
            using (var document = PdfDocument.Load(filePath))
            {
                var pageCount = document.PageCount;
                // Page sizes are read once up front and indexed by page number in the PrintPage
                // handler.
                var pageSizes = document.PageSizes;
                Logger.LogState("PDF", "总页数", pageCount);

                // 为每份创建新的 PrintDocument
                for (int copy = 0; copy < copies; copy++)
                {
                    Logger.LogInfo($"打印第 {copy + 1}/{copies} 份");

                    Logger.LogInfo("步骤2：创建 PrintDocument");
                    using (var printDocument = new PrintDocument())
                    {
                        // Setting PrinterName first is what lets IsValid below report whether that
                        // printer is installed.
                        printDocument.PrinterSettings.PrinterName = printerName;
                        // 每个 PrintDocument 设置为 1 份
                        printDocument.PrinterSettings.Copies = 1;
                        // Vertical is the long-edge flip for portrait pages. Simplex turns duplex
                        // off explicitly instead of leaving the printer's default.
                        printDocument.PrinterSettings.Duplex = duplex ? Duplex.Vertical : Duplex.Simplex;

                        // Checked for each copy before printing; false here returns before
                        // anything of that copy is printed.
                        if (!printDocument.PrinterSettings.IsValid)
                        {
                            Logger.LogError($"打印机无效: {printerName}");
                            return false;
                        }

                        Logger.LogState("PrintDocument", "打印机", printDocument.PrinterSettings.PrinterName);
                        Logger.LogState("PrintDocument", "份数", printDocument.PrinterSettings.Copies);
                        Logger.LogState("PrintDocument", "双面打印", printDocument.PrinterSettings.Duplex);

                        // Captured by the handler and declared fresh for each copy, so every copy
                        // starts from page zero; it advances by one per PrintPage call.
                        int currentPageIndex = 0;

                        printDocument.PrintPage += (sender, e) =>
                        {
                            try
                            {
                                // Covers a PDF with no pages. PrintDocument calls PrintPage at
                                // least once, so an empty PDF yields one blank page.
                                if (currentPageIndex >= pageCount)
                                {
                                    e.HasMorePages = false;
                                    Logger.LogInfo("所有页面已打印完成");
                                    return;
                                }

                                Logger.LogInfo($"打印第 {currentPageIndex + 1}/{pageCount} 页");

                                // The page is fitted into the paper with its own aspect ratio and
                                // centred, as images are.
                                var pageSize = pageSizes[currentPageIndex];
                                // PageBounds is an integer rectangle and pageSize holds floats, so
                                // the ratio is computed in floating point and the smaller ratio
                                // fits both sides. For a 600 by 800 page on 850 by 1100 bounds,
                                // the ratios are about 1.417 and 1.375. The scale is therefore
                                // 1.375, giving 825 by 1100.
                                var scale = Math.Min(e.PageBounds.Width / pageSize.Width, e.PageBounds.Height / pageSize.Height);
                                var width = (int)(pageSize.Width * scale);
                                var height = (int)(pageSize.Height * scale);

                                // 渲染 PDF 页面为图片
                                using (var image = document.Render(currentPageIndex, width, height, 96, 96, PdfRenderFlags.ForPrinting))
                                {
                                    if (image != null && e.Graphics != null)
                                    {
                                        // The offsets use integer division. In the 825 by 1100
                                        // example, the left offset is (850 - 825) / 2 = 12 and the
                                        // top offset is 0.
                                        e.Graphics.DrawImage(image, (e.PageBounds.Width - width) / 2, (e.PageBounds.Height - height) / 2, width, height);
                                    }
                                }

                                currentPageIndex++;
                                // A true value makes PrintDocument call the handler again for the
                                // next page; the last page sets it false and ends the copy.
                                e.HasMorePages = currentPageIndex < pageCount;

                                if (e.HasMorePages)
                                {
                                    Logger.LogDebug("还有更多页面需要打印");
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException("PrintPDFViaPdfiumViewer.PrintPage", ex);
                                e.HasMorePages = false;
                                // Print() then fails, so the job is not reported as printed.
                                throw;
                            }
                        };

                        Logger.LogInfo("步骤4：开始打印");
                        // Print runs the whole copy synchronously, calling PrintPage once per
                        // page, and any exception from the handler surfaces here.
                        printDocument.Print();
                        Logger.LogInfo("PrintDocument.Print() 完成");
                        
                        // 等待打印任务提交
                        Logger.LogDebug("等待 1000ms 确保打印任务提交");
                        // Blocks the worker thread for a second after each copy, before the next
                        // PrintDocument is created.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }

            Logger.LogInfo("PdfiumViewer 打印完成");
            return true;
        }
        catch (DllNotFoundException ex)
        {
            // Kept apart from the general catch so the log can point at the native dependency;
            // both cases return false.
            Logger.LogError($"PdfiumViewer 缺少必要的 DLL: {ex.Message}");
            Logger.LogError("请确保 PdfiumViewer 的依赖项已正确安装");
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogException("PrintPDFViaPdfiumViewer", ex);
            return false;
        }
    }

    /// <summary>
    /// Sends the file's bytes unchanged to the spooler as one document per copy, using the winspool
    /// functions. For each copy it tries the data types XPS_PASS, EMF and RAW in that order until
    /// StartDocPrinter accepts one. It then runs StartPage, WritePrinter, EndPage and EndDoc,
    /// pauses two seconds and logs the job status. Failures are reported as false, and the printer
    /// handle is closed in the finally block.
    /// </summary>
    private bool PrintPDFViaSpoolerAPI(string filePath, string printerName, int copies, bool duplex)
    {
        Logger.LogInfo("使用 Windows Print Spooler API 打印");
        Logger.LogState("PrintPDFViaSpoolerAPI", "文件路径", filePath);
        Logger.LogState("PrintPDFViaSpoolerAPI", "打印机", printerName);
        Logger.LogState("PrintPDFViaSpoolerAPI", "份数", copies);
        Logger.LogState("PrintPDFViaSpoolerAPI", "双面打印", duplex);
        
        IntPtr hPrinter = IntPtr.Zero;
        try
        {
            Logger.LogInfo("步骤1：打开打印机");
            // No defaults structure is passed, so the printer's own settings apply to the opened
            // handle.
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            {
                int error = Marshal.GetLastWin32Error();
                Logger.LogError($"OpenPrinter 失败，错误代码: {error}");
                return false;
            }
            Logger.LogInfo($"打印机已打开，句柄: {hPrinter}");

            // 读取文件内容
            var fileBytes = File.ReadAllBytes(filePath);
            // The file is read once, before the copy loop, and the same bytes are written for
            // every copy.
            Logger.LogState("PrintPDFViaSpoolerAPI", "文件大小", $"{fileBytes.Length} 字节");

            // 为每份打印创建新的打印作业
            for (int copy = 0; copy < copies; copy++)
            {
                Logger.LogInfo($"打印第 {copy + 1}/{copies} 份");

                Logger.LogInfo("步骤2：开始文档");
                
                // 尝试不同的数据类型
                string[] dataTypes = { "XPS_PASS", "EMF", "RAW" };
                bool success = false;
                // Holds the id of the document started for this copy; it is handed to
                // CheckPrintJobStatus after EndDocPrinter.
                int jobId = 0;
                
                foreach (var dataType in dataTypes)
                {
                    Logger.LogInfo($"尝试数据类型: {dataType}");
                    DOC_INFO_1 docInfo = new DOC_INFO_1
                    {
                        pDocName = Path.GetFileName(filePath),
                        pOutputFile = null,
                        pDatatype = dataType
                    };
                    
                    Logger.LogState("DOC_INFO_1", "pDocName", docInfo.pDocName);
                    Logger.LogState("DOC_INFO_1", "pDatatype", docInfo.pDatatype);
                    
                    // A positive return is the job id and ends the search; zero means the data
                    // type was refused, and the next one is tried. If all three are refused, the
                    // method returns false without writing anything for this copy.
                    jobId = StartDocPrinter(hPrinter, 1, docInfo);
                    if (jobId > 0)
                    {
                        Logger.LogInfo($"文档已开始，作业ID: {jobId}");
                        Logger.LogState("StartDocPrinter", "作业ID", jobId);
                        success = true;
                        break;
                    }
                    else
                    {
                        int error = Marshal.GetLastWin32Error();
                        Logger.LogWarning($"StartDocPrinter 失败（数据类型: {dataType}），错误代码: {error}");
                    }
                }
                
                if (!success)
                {
                    Logger.LogError("所有数据类型都失败，无法开始文档");
                    return false;
                }

                try
                {
                    Logger.LogInfo("步骤3：开始页面");
                    if (!StartPagePrinter(hPrinter))
                    {
                        int error = Marshal.GetLastWin32Error();
                        Logger.LogError($"StartPagePrinter 失败，错误代码: {error}");
                        EndDocPrinter(hPrinter);
                        return false;
                    }
                    Logger.LogInfo("页面已开始");

                    try
                    {
                        Logger.LogInfo("步骤4：写入打印数据");
                        // The managed array is copied into unmanaged memory because WritePrinter
                        // takes a raw pointer. The finally below frees the block even when the
                        // write fails.
                        IntPtr pBuf = Marshal.AllocHGlobal(fileBytes.Length);
                        try
                        {
                            Marshal.Copy(fileBytes, 0, pBuf, fileBytes.Length);
                            int written;
                            // The whole file goes in one call. A short count in written is only
                            // logged, not retried.
                            if (!WritePrinter(hPrinter, pBuf, fileBytes.Length, out written))
                            {
                                int error = Marshal.GetLastWin32Error();
                                Logger.LogError($"WritePrinter 失败，错误代码: {error}");
                                return false;
                            }
                            Logger.LogState("WritePrinter", "已写入字节数", written);
                            Logger.LogState("WritePrinter", "总字节数", fileBytes.Length);
                            
                            if (written != fileBytes.Length)
                            {
                                Logger.LogWarning($"写入字节数不匹配：期望 {fileBytes.Length}，实际 {written}");
                            }
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(pBuf);
                        }

                        Logger.LogInfo("步骤5：结束页面");
                        if (!EndPagePrinter(hPrinter))
                        {
                            int error = Marshal.GetLastWin32Error();
                            Logger.LogError($"EndPagePrinter 失败，错误代码: {error}");
                            return false;
                        }
                        Logger.LogInfo("页面已结束");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException("PrintPDFViaSpoolerAPI.WritePrinter", ex);
                        EndPagePrinter(hPrinter);
                        throw;
                    }

                    // 每份结束后立即提交
                    Logger.LogInfo("步骤6：结束文档");
                    // Ending the document releases it to the spooler as a finished job. Each copy
                    // is therefore a separate job.
                    if (!EndDocPrinter(hPrinter))
                    {
                        int error = Marshal.GetLastWin32Error();
                        Logger.LogError($"EndDocPrinter 失败，错误代码: {error}");
                        return false;
                    }
                    Logger.LogInfo($"文档已结束，打印任务已提交（作业ID: {jobId}）");
                    
                    // 等待打印后台处理程序处理任务
                    Logger.LogDebug("等待 2000ms 让打印后台处理程序处理任务");
                    System.Threading.Thread.Sleep(2000);
                    
                    // 检查打印作业状态
                    Logger.LogInfo("检查打印作业状态");
                    // Purely diagnostic: CheckPrintJobStatus logs and swallows its own errors, so
                    // the copy counts as done whatever it finds.
                    CheckPrintJobStatus(hPrinter, jobId);
                }
                catch (Exception ex)
                {
                    Logger.LogException("PrintPDFViaSpoolerAPI.Document", ex);
                    // Any exception after the document started ends the document before
                    // rethrowing. The outer catch then turns it into false.
                    EndDocPrinter(hPrinter);
                    throw;
                }
                
                // 多份之间等待
                if (copy < copies - 1)
                {
                    Logger.LogDebug("多份打印之间等待 1000ms");
                    System.Threading.Thread.Sleep(1000);
                }
            }

            Logger.LogInfo("Print Spooler API 打印完成");
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogException("PrintPDFViaSpoolerAPI", ex);
            return false;
        }
        finally
        {
            // Runs on every return and exception path after OpenPrinter, so the early false
            // returns inside the copy loop still close the handle.
            if (hPrinter != IntPtr.Zero)
            {
                Logger.LogInfo("步骤7：关闭打印机句柄");
                ClosePrinter(hPrinter);
                Logger.LogInfo("打印机句柄已关闭");
            }
        }
    }

    /// <summary>
    /// Prints each copy by running a PowerShell script that calls Start-Process with the PrintTo
    /// verb. That verb hands the file and printer name to the application registered for the file
    /// type. The file path and printer name reach the script through environment variables set on
    /// the child process, so they never appear in the command text. A non-zero exit code or any
    /// exception returns false at once, abandoning the remaining copies.
    /// </summary>
    private bool PrintPDFViaPowerShell(string filePath, string printerName, int copies)
    {
        Logger.LogInfo("尝试使用 PowerShell PrintTo 方法");
        Logger.LogState("PrintPDFViaPowerShell", "文件路径", filePath);
        Logger.LogState("PrintPDFViaPowerShell", "打印机", printerName);
        Logger.LogState("PrintPDFViaPowerShell", "份数", copies);
        
        // 为每份单独打印
        for (int copy = 0; copy < copies; copy++)
        {
            Logger.LogInfo($"打印第 {copy + 1}/{copies} 份");
            try
            {
                // 使用 PowerShell 的 PrintTo 方法（文件与打印机通过环境变量传入）
                var psScript = $@"
                        $file = $env:PRINT_JOB_FILE
                        $printer = $env:PRINT_JOB_PRINTER
                        try {{
                            Start-Process -FilePath $file -Verb PrintTo -ArgumentList $printer -WindowStyle Hidden -ErrorAction Stop
                            Start-Sleep -Milliseconds 500
                        }} catch {{
                            Write-Error $_.Exception.Message
                            exit 1
                        }}
                    ";
                Logger.LogInfo("使用 PowerShell Start-Process PrintTo");
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{psScript}\"",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };
                // Environment is honoured only because UseShellExecute is false above; the
                // variables exist only in the child process.
                proc.StartInfo.Environment["PRINT_JOB_FILE"] = filePath;
                proc.StartInfo.Environment["PRINT_JOB_PRINTER"] = printerName;

                Logger.LogState("PowerShell", "Arguments", proc.StartInfo.Arguments);
                proc.Start();
                Logger.LogState("PowerShell", "进程ID", proc.Id);
                // Waits at most five seconds. If PowerShell is still running by then, reading
                // ExitCode throws InvalidOperationException, which the catch turns into false.
                proc.WaitForExit(5000);
                if (proc.ExitCode == 0)
                {
                    Logger.LogInfo("PowerShell PrintTo 成功");
                    System.Threading.Thread.Sleep(1000); // 等待打印任务提交
                }
                else
                {
                    // Standard error is redirected above so that its text can be read here and
                    // logged with the exit code.
                    var error = proc.StandardError.ReadToEnd();
                    Logger.LogError($"PowerShell PrintTo 失败，退出代码: {proc.ExitCode}, 错误: {error}");
                    return false;
                }
                proc.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogException("PrintPDFViaPowerShell.PowerShell", ex);
                return false;
            }
            
            // 多份之间等待
            if (copy < copies - 1)
            {
                Logger.LogDebug("多份打印之间等待 500ms");
                System.Threading.Thread.Sleep(500);
            }
        }
        
        Logger.LogInfo("PowerShell PrintTo 打印完成");
        return true;
    }

    /// <summary>
    /// Prints each copy through the shell's printto verb, which opens the file in the application
    /// registered for its type and passes it the quoted printer name. After starting it, the method
    /// waits a second and logs matching viewer processes. It then waits up to thirty polls for them
    /// to exit and pauses two more seconds, so one copy takes at least about five seconds. Any
    /// exception is wrapped and rethrown, which ends the remaining copies and reaches the job
    /// through PrintPDFAsync.
    /// </summary>
    private void PrintPDFViaSystemDefault(string filePath, string printerName, int copies, bool duplex)
    {
        Logger.LogInfo("使用系统默认打印方法（尝试隐藏窗口）");
        Logger.LogState("PrintPDFViaSystemDefault", "文件路径", filePath);
        Logger.LogState("PrintPDFViaSystemDefault", "打印机", printerName);
        Logger.LogState("PrintPDFViaSystemDefault", "份数", copies);
        Logger.LogState("PrintPDFViaSystemDefault", "双面打印", duplex);
        
        for (int copy = 0; copy < copies; copy++)
        {
            Logger.LogInfo($"打印第 {copy + 1}/{copies} 份");

            Process? process = null;
            try
            {
                // 尝试隐藏窗口
                var startInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Verb = "printto",
                    Arguments = $"\"{printerName}\"",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                };

                Logger.LogState("Process", "FileName", startInfo.FileName);
                Logger.LogState("Process", "Verb", startInfo.Verb);
                Logger.LogState("Process", "CreateNoWindow", startInfo.CreateNoWindow);
                Logger.LogState("Process", "WindowStyle", startInfo.WindowStyle);

                Logger.LogInfo("启动打印进程（会打开默认 PDF 查看器，但尝试隐藏窗口）");
                // A viewer that is already running takes the file itself, and no process is returned.
                process = Process.Start(startInfo);
                // Process.Start can return null here, so the id is logged through a
                // null-conditional, and nothing below depends on the process object.
                Logger.LogState("Process", "进程ID", process?.Id);
                Logger.LogState("Process", "进程已启动", true);

                // 尝试隐藏 PDF 查看器窗口
                System.Threading.Thread.Sleep(1000); // 等待窗口出现
                TryHidePDFViewerWindows();

                // 等待 PDF 查看器进程完成打印任务
                WaitForPDFViewerToComplete();

                // 等待打印任务提交到打印机
                Logger.LogDebug("等待 2000ms 确保打印任务提交到打印机");
                // This fixed pause follows the viewer wait for every copy.
                System.Threading.Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                Logger.LogException("PrintPDFViaSystemDefault", ex);
                throw new Exception($"使用系统默认方法打印失败：{ex.Message}");
            }
            finally
            {
                if (process != null)
                {
                    try
                    {
                        // Disposing releases only the handle held here; it does not close the
                        // viewer.
                        process.Dispose();
                    }
                    catch { }
                }
            }

            // 多份之间等待
            if (copy < copies - 1)
            {
                Logger.LogDebug("多份打印之间等待 1000ms");
                System.Threading.Thread.Sleep(1000);
            }
        }

        Logger.LogInfo("系统默认打印方法完成");
    }

    /// <summary>
    /// Looks up running processes for each name in the fixed list and logs each one found. Errors
    /// from a single process are ignored, and any other error is logged as a warning.
    /// </summary>
    private void TryHidePDFViewerWindows()
    {
        try
        {
            // 检测常见的 PDF 查看器进程
            var pdfViewerProcesses = new[] { "wps", "wpsoffice", "acrord32", "acrobat", "sumatrapdf", "foxitreader" };
            
            foreach (var processName in pdfViewerProcesses)
            {
                var processes = Process.GetProcessesByName(processName);
                foreach (var proc in processes)
                {
                    try
                    {
                        Logger.LogDebug($"检测到 PDF 查看器进程: {proc.ProcessName} (ID: {proc.Id})");
                        
                        // 注意：隐藏窗口需要额外的 Win32 API 调用，这里仅记录检测
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"尝试隐藏 PDF 查看器窗口时出错: {ex.Message}");
        }
    }

    /// <summary>
    /// Polls, once a second for at most thirty polls, until every running process matching the
    /// viewer name list has exited. The list is taken once, one second after entry, so it includes
    /// viewers that were already open before this print and misses any that start later. With no
    /// matching process the list is empty, and the first poll ends the wait about two seconds after
    /// entry. A viewer that stays open makes it wait all thirty polls and then log a timeout.
    /// Errors are logged as warnings, never thrown.
    /// </summary>
    private void WaitForPDFViewerToComplete()
    {
        try
        {
            // 查找所有 PDF 查看器进程
            var pdfViewerProcesses = new[] { "wps", "wpsoffice", "acrord32", "acrobat", "sumatrapdf", "foxitreader" };
            var processesToWait = new List<Process>();

            // 等待进程启动
            System.Threading.Thread.Sleep(1000);

            foreach (var processName in pdfViewerProcesses)
            {
                var processes = Process.GetProcessesByName(processName);
                if (processes.Length > 0)
                {
                    Logger.LogInfo($"检测到 PDF 查看器进程: {processName} (共 {processes.Length} 个)");
                    processesToWait.AddRange(processes);
                }
            }

            // 等待所有检测到的 PDF 查看器进程完成
            int maxWaitTime = 30; // 最多等待 30 秒
            int waitTime = 0;
            bool allCompleted = false;

            while (waitTime < maxWaitTime && !allCompleted)
            {
                System.Threading.Thread.Sleep(1000);
                waitTime++;

                allCompleted = true;
                // Iterates over a copy of the list so that exited processes can be removed inside
                // the loop. The scan stops at the first process still running, so later entries
                // are checked on a later poll.
                foreach (var proc in processesToWait.ToList())
                {
                    try
                    {
                        if (!proc.HasExited)
                        {
                            allCompleted = false;
                            Logger.LogDebug($"PDF 查看器进程 {proc.ProcessName} (ID: {proc.Id}) 仍在运行，已等待 {waitTime} 秒");
                            break;
                        }
                        else
                        {
                            Logger.LogInfo($"PDF 查看器进程 {proc.ProcessName} (ID: {proc.Id}) 已退出");
                            processesToWait.Remove(proc);
                            proc.Dispose();
                        }
                    }
                    catch
                    {
                        // A process whose state cannot be read is dropped from the wait instead of
                        // holding it open.
                        processesToWait.Remove(proc);
                    }
                }

                // Also ends the wait when the list was empty from the start, since the scan then
                // finds nothing to check.
                if (processesToWait.Count == 0)
                {
                    allCompleted = true;
                    break;
                }
            }

            if (allCompleted)
            {
                Logger.LogInfo($"PDF 查看器进程已完成，等待时间: {waitTime} 秒");
            }
            else
            {
                Logger.LogWarning($"PDF 查看器进程超时（{maxWaitTime} 秒），继续执行");
            }

            // 清理剩余的进程对象
            foreach (var proc in processesToWait)
            {
                try
                {
                    // Disposes only the processes still listed; exited ones were disposed as they
                    // were removed.
                    proc.Dispose();
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"等待 PDF 查看器完成时出错: {ex.Message}");
        }
    }

    /// <summary>
    /// Prints each copy with the shell's print verb, then waits for matching viewer processes to
    /// exit. It uses the same thirty-poll loop as WaitForPDFViewerToComplete, written inline and
    /// preceded by a two-second wait. Each copy ends with a two-second pause, and there is another
    /// second between copies. Any exception is wrapped in a new exception carrying its message and
    /// rethrown, which stops the remaining copies.
    /// </summary>
    private void PrintPDFViaCommandLine(string filePath, string printerName, int copies)
    {
        Logger.LogInfo("使用 Windows ShellExecute 打印（备用方法）");
        Logger.LogState("PrintPDFViaCommandLine", "文件路径", filePath);
        Logger.LogState("PrintPDFViaCommandLine", "打印机", printerName);
        Logger.LogState("PrintPDFViaCommandLine", "份数", copies);
        Logger.LogWarning("注意：此方法会打开默认 PDF 查看器，但会等待其完成");

        // 为每份单独打印
        for (int copy = 0; copy < copies; copy++)
        {
            Logger.LogInfo($"打印第 {copy + 1}/{copies} 份");
            Process? process = null;
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Verb = "print",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                };

                Logger.LogState("Process", "FileName", startInfo.FileName);
                Logger.LogState("Process", "Verb", startInfo.Verb);
                Logger.LogState("Process", "CreateNoWindow", startInfo.CreateNoWindow);
                Logger.LogState("Process", "WindowStyle", startInfo.WindowStyle);

                Logger.LogInfo("启动打印进程（会打开默认 PDF 查看器）");
                process = Process.Start(startInfo);
                Logger.LogState("Process", "进程ID", process.Id);
                Logger.LogState("Process", "进程已启动", true);

                // 等待 PDF 查看器进程完成打印任务
                // ShellExecute 会启动 PDF 查看器进程，如 WPS、Adobe Reader 等
                // 我们需要等待这些进程完成
                Logger.LogInfo("等待 PDF 查看器进程完成打印任务...");
                
                // 查找所有可能的 PDF 查看器进程
                var pdfViewerProcesses = new[] { "wps", "wpsoffice", "acrord32", "acrobat", "sumatrapdf", "foxitreader" };
                var processesToWait = new List<Process>();

                // 等待进程启动
                System.Threading.Thread.Sleep(2000);

                foreach (var processName in pdfViewerProcesses)
                {
                    var processes = Process.GetProcessesByName(processName);
                    if (processes.Length > 0)
                    {
                        Logger.LogInfo($"检测到 PDF 查看器进程: {processName} (共 {processes.Length} 个)");
                        processesToWait.AddRange(processes);
                    }
                }

                // 等待所有检测到的 PDF 查看器进程完成
                int maxWaitTime = 30; // 最多等待 30 秒
                int waitTime = 0;
                bool allCompleted = false;

                while (waitTime < maxWaitTime && !allCompleted)
                {
                    System.Threading.Thread.Sleep(1000);
                    waitTime++;

                    allCompleted = true;
                    foreach (var proc in processesToWait.ToList())
                    {
                        try
                        {
                            if (!proc.HasExited)
                            {
                                allCompleted = false;
                                Logger.LogDebug($"PDF 查看器进程 {proc.ProcessName} (ID: {proc.Id}) 仍在运行，已等待 {waitTime} 秒");
                                break;
                            }
                            else
                            {
                                Logger.LogInfo($"PDF 查看器进程 {proc.ProcessName} (ID: {proc.Id}) 已退出");
                                processesToWait.Remove(proc);
                                proc.Dispose();
                            }
                        }
                        catch
                        {
                            processesToWait.Remove(proc);
                        }
                    }

                    if (processesToWait.Count == 0)
                    {
                        allCompleted = true;
                        break;
                    }
                }

                if (allCompleted)
                {
                    Logger.LogInfo($"PDF 查看器进程已完成，等待时间: {waitTime} 秒");
                }
                else
                {
                    Logger.LogWarning($"PDF 查看器进程超时（{maxWaitTime} 秒），继续执行");
                }

                // 清理剩余的进程对象
                foreach (var proc in processesToWait)
                {
                    try
                    {
                        proc.Dispose();
                    }
                    catch { }
                }

                // 等待打印任务提交到打印机
                Logger.LogDebug("等待 2000ms 确保打印任务提交到打印机");
                System.Threading.Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                Logger.LogException("PrintPDFViaCommandLine", ex);
                throw new Exception($"使用命令行打印失败：{ex.Message}");
            }
            finally
            {
                if (process != null)
                {
                    try
                    {
                        // 如果主进程还在运行，不等待其退出
                        if (!process.HasExited)
                        {
                            Logger.LogDebug("主进程仍在运行，但不等待其退出");
                        }
                        process.Dispose();
                    }
                    catch { }
                }
            }

            // 多份之间等待
            if (copy < copies - 1)
            {
                Logger.LogDebug("多份打印之间等待 1000ms");
                System.Threading.Thread.Sleep(1000);
            }
        }

        Logger.LogInfo("命令行打印完成");
    }

    /// <summary>
    /// Logs the spooler's JOB_INFO_1 record for a job. It reads the record with a two-call pattern:
    /// first with no buffer to learn the size needed, then into an unmanaged buffer of that size.
    /// It only logs; every failure, including a job that has already left the queue, ends in a
    /// warning or a logged exception and never throws to the caller.
    /// </summary>
    private void CheckPrintJobStatus(IntPtr hPrinter, int jobId)
    {
        try
        {
            Logger.LogInfo($"检查打印作业状态，作业ID: {jobId}");
            
            // 先获取需要的缓冲区大小
            int needed = 0;
            if (GetJob(hPrinter, jobId, 1, IntPtr.Zero, 0, out needed))
            {
                Logger.LogInfo("可以获取作业信息");
                if (needed > 0)
                {
                    IntPtr buffer = Marshal.AllocHGlobal(needed);
                    try
                    {
                        int bytesNeeded;
                        if (GetJob(hPrinter, jobId, 1, buffer, needed, out bytesNeeded))
                        {
                            // The buffer holds the fixed record followed by its strings.
                            // PtrToStructure copies both the record and the strings it points to
                            // before the finally frees the buffer.
                            var jobInfo = Marshal.PtrToStructure<JOB_INFO_1>(buffer);
                            Logger.LogState("PrintJob", "作业ID", jobInfo.JobId);
                            Logger.LogState("PrintJob", "文档名", jobInfo.pDocument);
                            Logger.LogState("PrintJob", "状态", jobInfo.Status);
                            Logger.LogState("PrintJob", "状态文本", jobInfo.pStatus ?? "无");
                            Logger.LogState("PrintJob", "总页数", jobInfo.TotalPages);
                            Logger.LogState("PrintJob", "已打印页数", jobInfo.PagesPrinted);
                            
                            if (jobInfo.Status != 0)
                            {
                                Logger.LogWarning($"打印作业状态码: {jobInfo.Status}");
                                if ((jobInfo.Status & 0x00000002) != 0) // JOB_STATUS_ERROR
                                {
                                    Logger.LogError("打印作业处于错误状态");
                                }
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            else
            {
                int error = Marshal.GetLastWin32Error();
                Logger.LogWarning($"无法获取作业信息，错误代码: {error}（这可能正常，如果作业已完成）");
            }
        }
        catch (Exception ex)
        {
            Logger.LogException("CheckPrintJobStatus", ex);
        }
    }

    /// <summary>
    /// Polls PrinterService.IsPrinterReadyAsync once a second, for up to timeoutSeconds checks,
    /// waiting before each check. On the first ready result it waits one more second and stops. It
    /// returns nothing and does not throw on timeout. With the 10 passed by PrintJobAsync, a
    /// printer ready at the first check costs about two seconds, and one never ready costs about
    /// ten.
    /// </summary>
    private async Task WaitForPrinterReadyAsync(string printerName, int timeoutSeconds = 60)
    {
        Logger.LogInfo($"等待打印机就绪: {printerName} (超时: {timeoutSeconds}秒)");
        // A new PrinterService is created for each call, and nothing of it is kept after the wait.
        var printerService = new PrinterService();
        for (int i = 0; i < timeoutSeconds; i++)
        {
            await Task.Delay(1000);
            Logger.LogDebug($"检查打印机状态 ({i + 1}/{timeoutSeconds})");
            bool isReady = await printerService.IsPrinterReadyAsync(printerName);
            Logger.LogState("PrinterService", "打印机就绪", isReady);
            if (isReady)
            {
                Logger.LogInfo("打印机已就绪");
                // 额外等待一下，确保打印任务提交
                Logger.LogDebug("等待 1000ms 确保打印任务提交");
                await Task.Delay(1000);
                break;
            }
        }
        Logger.LogInfo("打印机就绪检查完成");
    }


    /// <summary>
    /// Declared as a class so that the LPStruct parameter of StartDocPrinter passes a pointer to
    /// its marshalled fields, laid out in declaration order. The strings marshal with the same
    /// CharSet.Auto as the import. pOutputFile stays null, so the job is not redirected to a file.
    /// The caller replaces pDatatype's default with each data type it tries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class DOC_INFO_1
    {
        public string pDocName = string.Empty;
        public string? pOutputFile;
        public string pDatatype = "RAW";
    }

    /// <summary>
    /// Filled from native memory by PtrToStructure in declaration order, so the order here decides
    /// which native field lands in each member. CheckPrintJobStatus logs only some of the fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct JOB_INFO_1
    {
        public int JobId;
        public string pPrinterName;
        public string pMachineName;
        public string pUserName;
        public string pDocument;
        public string pDatatype;
        public string pStatus;
        public int Status;
        public int Priority;
        public int Position;
        public int TotalPages;
        public int PagesPrinted;
        public System.Runtime.InteropServices.ComTypes.FILETIME Submitted;
    }

    /// <summary>
    /// Case-insensitive lookup in a fixed list of seven extensions, each with the leading dot that
    /// Path.GetExtension returns. ".JPG" matches, while "jpg" without the dot does not.
    /// </summary>
    private bool IsImageFile(string extension)
    {
        var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif" };
        return imageExtensions.Contains(extension.ToLower());
    }

    /// <summary>
    /// Prints a .doc or .docx file through Word's COM automation object, created by ProgID and
    /// driven entirely by reflection and InvokeMember. On a worker thread it starts Word hidden
    /// with alerts and screen updating off, then opens the document through Documents.Open. For
    /// each copy it sets ActivePrinter and calls PrintOut with Background false, so the call blocks
    /// instead of returning while Word prints. A failure on the first copy aborts the job, while
    /// later ones are logged and skipped. The finally block closes the document without saving,
    /// quits Word and forces garbage collection.
    /// </summary>
    private async Task PrintWordAsync(string filePath, string printerName, int copies, bool duplex)
    {
        Logger.LogInfo($"PrintWordAsync 开始: {Path.GetFileName(filePath)}");
        Logger.LogState("PrintWordAsync", "文件路径", filePath);
        Logger.LogState("PrintWordAsync", "打印机", printerName);
        Logger.LogState("PrintWordAsync", "份数", copies);
        Logger.LogState("PrintWordAsync", "双面打印", duplex);
        
        await Task.Run(() =>
        {
            // Both are held outside the try so that the finally block can close and quit whatever
            // was created, whichever step failed.
            object? wordApp = null;
            object? document = null;
            
            try
            {
                Logger.LogInfo("使用 Microsoft Office Interop Word 打印");
                Logger.LogInfo("注意：需要安装 Microsoft Word");
                
                // 获取或创建 Word 应用程序实例
                // 注意：使用反射而不是 dynamic
                Type? wordType = null;
                try
                {
                    // Returns null when the ProgID is not registered. That null case is thrown
                    // inside this try, so the catch below rewraps it with the installation
                    // message.
                    wordType = Type.GetTypeFromProgID("Word.Application");
                    if (wordType == null)
                    {
                        throw new Exception("无法找到 Microsoft Word COM 类型。请确保已安装 Microsoft Word。");
                    }
                    Logger.LogInfo("找到 Microsoft Word COM 类型");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"无法加载 Microsoft Word COM 类型: {ex.Message}");
                    throw new Exception("Microsoft Word 未安装或未正确注册。请安装 Microsoft Word 后再试。", ex);
                }
                
                Logger.LogInfo("创建 Word Application 实例");
                // Starts a separate Word server for this job; the finally block quits it.
                wordApp = Activator.CreateInstance(wordType);
                if (wordApp == null)
                {
                    throw new Exception("无法创建 Word Application 实例");
                }
                
                // 设置 Visible 为 false（隐藏主窗口）
                var visibleProp = wordType.GetProperty("Visible");
                if (visibleProp != null)
                {
                    visibleProp.SetValue(wordApp, false);
                    Logger.LogInfo("设置 Word Application.Visible = false（隐藏主窗口）");
                }
                
                // 设置 DisplayAlerts 为 wdAlertsNone（0），禁用所有可能弹出的对话框
                try
                {
                    var displayAlertsProp = wordType.GetProperty("DisplayAlerts");
                    if (displayAlertsProp != null)
                    {
                        var enumType = displayAlertsProp.PropertyType;
                        if (enumType.IsEnum)
                        {
                            // Enum.ToObject converts 0 into the property's own enum type so that
                            // SetValue accepts it.
                            var wdAlertsNone = Enum.ToObject(enumType, 0);
                            displayAlertsProp.SetValue(wordApp, wdAlertsNone);
                            Logger.LogInfo("设置 Word Application.DisplayAlerts = wdAlertsNone（禁用所有对话框）");
                        }
                        else
                        {
                            displayAlertsProp.SetValue(wordApp, false);
                            Logger.LogInfo("设置 Word Application.DisplayAlerts = false（禁用所有对话框）");
                        }
                    }
                    else
                    {
                        try
                        {
                            // Sets the property by name through IDispatch when reflection finds
                            // none. A failure is only a warning, and printing goes on with alerts
                            // at their default.
                            wordType.InvokeMember("DisplayAlerts",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.SetProperty,
                                null, wordApp, new object[] { 0 }); // wdAlertsNone = 0
                            Logger.LogInfo("通过 InvokeMember 设置 DisplayAlerts = 0");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning($"设置 DisplayAlerts 失败: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"设置 DisplayAlerts 时出错: {ex.Message}");
                }
                
                // 禁用屏幕更新（减少资源占用）
                try
                {
                    var screenUpdatingProp = wordType.GetProperty("ScreenUpdating");
                    if (screenUpdatingProp != null)
                    {
                        screenUpdatingProp.SetValue(wordApp, false);
                        Logger.LogInfo("设置 Word Application.ScreenUpdating = false（禁用屏幕更新）");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"设置 ScreenUpdating 失败: {ex.Message}");
                }
                
                // 获取 Documents 集合
                // 尝试多种方式获取 Documents 属性
                object? documents = null;
                // Documents is fetched as a property first and by IDispatch name second. The
                // nested error path logs up to ten properties for diagnosis and then throws, and
                // the outer catch rewraps that.
                try
                {
                    var documentsProp = wordType.GetProperty("Documents", 
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    if (documentsProp != null)
                    {
                        documents = documentsProp.GetValue(wordApp);
                        Logger.LogInfo("通过 Documents 属性获取 Documents 集合（方法1）");
                    }
                    else
                    {
                        // 尝试使用 InvokeMember
                        Logger.LogWarning("方法1失败，尝试使用 InvokeMember");
                        try
                        {
                            documents = wordType.InvokeMember("Documents", 
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty,
                                null, wordApp, null);
                            Logger.LogInfo("通过 InvokeMember 获取 Documents 集合（方法2）");
                        }
                        catch (Exception ex2)
                        {
                            Logger.LogError($"InvokeMember 失败: {ex2.Message}");
                            // 列出所有可用的属性
                            var allProps = wordType.GetProperties(
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                            Logger.LogInfo($"Word Application 共有 {allProps.Length} 个属性");
                            foreach (var prop in allProps.Take(10))
                            {
                                Logger.LogInfo($"  属性: {prop.Name} (类型: {prop.PropertyType.Name})");
                            }
                            throw new Exception("无法找到 Documents 属性。请确保 Microsoft Word 已正确安装。", ex2);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"获取 Documents 属性时出错: {ex.Message}");
                    Logger.LogError($"异常类型: {ex.GetType().Name}");
                    Logger.LogError($"堆栈跟踪: {ex.StackTrace}");
                    // Every failure in this block, including the one thrown just above, lands here
                    // and is rethrown inside a new exception.
                    throw new Exception($"无法访问 Word Application 的 Documents 属性: {ex.Message}。请确保 Microsoft Word 已正确安装。", ex);
                }
                
                if (documents == null)
                {
                    throw new Exception("无法获取 Documents 集合。请确保 Microsoft Word 已正确安装。");
                }
                
                Logger.LogInfo($"成功获取 Documents 集合，类型: {documents.GetType().Name}");
                
                // 打开 Word 文档
                Logger.LogInfo($"打开 Word 文档: {filePath}");
                var documentsType = documents.GetType();
                // Type.Missing in an optional COM argument slot tells Word to use that parameter's
                // default.
                object missing = Type.Missing;
                
                // 使用 InvokeMember 调用 Open 方法
                try
                {
                    Logger.LogInfo("使用 InvokeMember 调用 Documents.Open 方法");
                    // Passes all sixteen positional arguments of Documents.Open: the path followed
                    // by fifteen Type.Missing values, so the file opens with Word's defaults.
                    document = documentsType.InvokeMember("Open",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        documents,
                        new object[] { 
                            filePath,  // FileName
                            missing,   // ConfirmConversions
                            missing,   // ReadOnly
                            missing,   // AddToRecentFiles
                            missing,   // PasswordDocument
                            missing,   // PasswordTemplate
                            missing,   // Revert
                            missing,   // WritePasswordDocument
                            missing,   // WritePasswordTemplate
                            missing,   // Format
                            missing,   // Encoding
                            missing,   // Visible
                            missing,   // OpenAndRepair
                            missing,   // DocumentDirection
                            missing,   // NoEncodingDialog
                            missing    // XMLTransform
                        });
                    Logger.LogInfo("Word 文档已打开（通过 InvokeMember）");
                }
                catch (Exception invokeEx)
                {
                    Logger.LogError($"InvokeMember Open 失败: {invokeEx.Message}");
                    Logger.LogError($"异常类型: {invokeEx.GetType().Name}");
                    
                    // 列出 Documents 的方法以便诊断
                    try
                    {
                        var methods = documentsType.GetMethods(
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        Logger.LogInfo($"Documents 共有 {methods.Length} 个方法");
                        // Takes the first ten methods and only then filters for names containing
                        // Open, so an Open overload beyond the tenth is not listed.
                        var openMethods = methods.Take(10).Where(m => m.Name.Contains("Open", StringComparison.OrdinalIgnoreCase)).ToArray();
                        foreach (var method in openMethods)
                        {
                            Logger.LogInfo($"  方法: {method.Name} (参数: {method.GetParameters().Length})");
                        }
                    }
                    catch { }
                    
                    throw new Exception($"无法调用 Documents.Open 方法: {invokeEx.Message}。请确保 Microsoft Word 已正确安装。", invokeEx);
                }
                
                if (document == null)
                {
                    throw new Exception("无法打开 Word 文档");
                }
                Logger.LogInfo("Word 文档已打开（静默模式，无窗口）");
                
                // 获取 Document 类型
                var docType = document.GetType();
                Logger.LogInfo($"Document 类型: {docType.Name}");
                
                // 逐份打印
                for (int copy = 0; copy < copies; copy++)
                {
                    Logger.LogInfo($"打印第 {copy + 1}/{copies} 份");
                    
                    try
                    {
                        // 设置打印机
                        try
                        {
                            // ActivePrinter belongs to the application rather than the document,
                            // and it is set again before every copy. If setting it fails, only a
                            // warning is logged and printing goes ahead.
                            Logger.LogInfo($"设置 ActivePrinter 属性: {printerName}");
                            var activePrinterProp = wordType.GetProperty("ActivePrinter");
                            if (activePrinterProp != null)
                            {
                                activePrinterProp.SetValue(wordApp, printerName);
                                Logger.LogInfo("ActivePrinter 已设置");
                            }
                            else
                            {
                                // Word's late-bound COM type exposes no properties to reflection,
                                // so ActivePrinter is set through IDispatch.
                                wordType.InvokeMember("ActivePrinter",
                                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.SetProperty,
                                    null, wordApp, new object[] { printerName });
                                Logger.LogInfo("通过 InvokeMember 设置 ActivePrinter");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning($"设置 ActivePrinter 失败: {ex.Message}，将使用默认打印机");
                        }
                        
                        // 使用 Document.PrintOut() 打印（静默打印，无对话框）
                        // 参数：Background=false（阻塞直到打印完成）
                        Logger.LogInfo("使用 InvokeMember 调用 Document.PrintOut 方法");
                        Logger.LogInfo("设置 Background = false（等待打印完成）");
                        // 隐藏打印进程对话框（后台任务）
                        Task.Run(() => HidePrintDialog());
                        
                        // HidePrintDialog, started just above and not awaited, runs alongside this
                        // blocking call and keeps polling after it returns; each copy starts its
                        // own watcher. Only the Background argument is passed, so all other
                        // PrintOut options, such as copy count and page range, use Word's
                        // defaults.
                        docType.InvokeMember("PrintOut",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            document,
                            new object[] { 
                                false     // Background: 设置为 false 表示等待打印完成，这样可以确保打印任务完成
                            });
                        
                        Logger.LogInfo($"第 {copy + 1} 份打印任务已提交");
                        
                        // 多份之间等待，确保打印任务提交
                        if (copy < copies - 1)
                        {
                            // The one-second pause is skipped after the last copy.
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                    catch (Exception ex)
                    {
                        // InvokeMember wraps the COM error in TargetInvocationException, so the
                        // inner exception carries Word's own message.
                        var innerError = ex.InnerException ?? ex;
                        Logger.LogError($"打印第 {copy + 1} 份时出错: {innerError.Message}");
                        Logger.LogError($"异常类型: {innerError.GetType().Name}");
                        
                        // 第一份失败时抛出异常；否则继续处理剩余份数
                        if (copy == 0)
                        {
                            // Thrown out of the loop to the outer catch, which unwraps one level
                            // again, so the final exception still carries the original Word error
                            // as its inner exception. With three copies where copy two fails, copy
                            // three is still attempted.
                            throw new Exception($"Word printing failed: {innerError.Message}", innerError);
                        }
                        Logger.LogWarning($"第 {copy + 1} 份打印失败，但继续处理剩余任务");
                    }
                }
                
                Logger.LogInfo("Word 文档打印完成（静默模式，无窗口弹出）");
            }
            catch (Exception ex)
            {
                Logger.LogException("PrintWordAsync", ex);
                var innerException = ex.InnerException ?? ex;
                // Uses ex.InnerException when there is one. A wrapped failure from any earlier
                // step is therefore reported with the message of the exception it wrapped.
                throw new Exception($"Word printing failed: {innerException.Message}. Please ensure Microsoft Word is installed.", innerException);
            }
            finally
            {
                // 清理：关闭文档和退出 Word
                try
                {
                    // The document is closed before Word quits, and both calls pass false so that
                    // nothing is saved.
                    if (document != null)
                    {
                        Logger.LogInfo("关闭 Word 文档");
                        var docType = document.GetType();
                        var closeMethod = docType.GetMethod("Close");
                        if (closeMethod != null)
                        {
                            var closeParams = closeMethod.GetParameters();
                            if (closeParams.Length > 0)
                            {
                                // 不保存更改
                                closeMethod.Invoke(document, new object[] { false });
                            }
                            else
                            {
                                closeMethod.Invoke(document, null);
                            }
                        }
                        else
                        {
                            // 后期绑定的 COM 对象无法通过反射找到 Close，改用 InvokeMember（不保存更改）
                            docType.InvokeMember("Close",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                                null, document, new object[] { false });
                        }
                    }
                    
                    if (wordApp != null)
                    {
                        Logger.LogInfo("退出 Word Application");
                        var wordType = wordApp.GetType();
                        var quitMethod = wordType.GetMethod("Quit");
                        if (quitMethod != null)
                        {
                            var quitParams = quitMethod.GetParameters();
                            if (quitParams.Length > 0)
                            {
                                // 不保存更改
                                quitMethod.Invoke(wordApp, new object[] { false });
                            }
                            else
                            {
                                quitMethod.Invoke(wordApp, null);
                            }
                        }
                        else
                        {
                            // 同上，改用 InvokeMember 退出 Word（不保存更改）
                            wordType.InvokeMember("Quit",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                                null, wordApp, new object[] { false });
                        }
                        // 释放 COM 对象
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(wordApp);
                    }
                    
                    // 强制垃圾回收
                    System.GC.Collect();
                    // The first collection queues finalizers for COM wrappers that are no longer
                    // referenced, such as the document and the Documents collection, which are not
                    // released explicitly. WaitForPendingFinalizers runs those finalizers, and the
                    // second collection reclaims what they freed.
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                    
                    Logger.LogInfo("Word COM 对象已释放");
                }
                catch (Exception ex)
                {
                    // Cleanup errors are logged only as warnings, so they never replace the print
                    // result or its exception.
                    Logger.LogWarning($"清理 Word 资源时出错: {ex.Message}");
                }
            }
        });
    }

    /// <summary>
    /// Starts the shell's print verb on the file once per copy, with a one-second gap between
    /// copies. It does not wait for the handling application or check whether it printed. Start
    /// failures are logged and rethrown.
    /// </summary>
    private void PrintWordViaSystemDefault(string filePath, string printerName, int copies, bool duplex)
    {
        Logger.LogInfo("使用系统默认方法打印 Word 文档");
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = filePath,
                Verb = "print",
                UseShellExecute = true,
                CreateNoWindow = true
            };
            
            for (int copy = 0; copy < copies; copy++)
            {
                Logger.LogInfo($"打印第 {copy + 1}/{copies} 份");
                Process.Start(startInfo);
                if (copy < copies - 1)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogException("PrintWordViaSystemDefault", ex);
            throw;
        }
    }

    /// <summary>
    /// Prints a text file in a 10-point monospaced font, through one PrintDocument per copy. The
    /// text is split into lines, and the PrintPage handler fills each page from a running line
    /// index. For lines too wide for the page it also keeps a running character index, so a wrapped
    /// line can continue on the next page. Any failure is rethrown as an exception whose inner
    /// exception is the original.
    /// </summary>
    private async Task PrintTxtAsync(string filePath, string printerName, int copies, bool duplex)
    {
        Logger.LogInfo($"PrintTxtAsync 开始: {Path.GetFileName(filePath)}");
        Logger.LogState("PrintTxtAsync", "文件路径", filePath);
        Logger.LogState("PrintTxtAsync", "打印机", printerName);
        Logger.LogState("PrintTxtAsync", "份数", copies);
        Logger.LogState("PrintTxtAsync", "双面打印", duplex);
        
        await Task.Run(() =>
        {
            try
            {
                // 使用 .NET 内置方法读取文本文件
                string text;
                try
                {
                    // Each later encoding is tried only if the previous read threw.
                    text = File.ReadAllText(filePath, Encoding.UTF8);
                }
                catch
                {
                    // 如果 UTF-8 失败，尝试系统默认编码
                    try
                    {
                        text = File.ReadAllText(filePath, Encoding.Default);
                    }
                    catch
                    {
                        // 最后尝试 ASCII
                        text = File.ReadAllText(filePath, Encoding.ASCII);
                    }
                }
                
                // The separator list puts \r\n first, so a Windows line break counts as one break,
                // not two. StringSplitOptions.None keeps blank lines, so "a\r\n\r\nb" gives three
                // lines with an empty one between.
                Logger.LogInfo($"TXT 文件内容长度: {text.Length} 字符");
                
                // 按行分割文本
                var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                Logger.LogInfo($"TXT 文件总行数: {lines.Length}");
                
                // 为每份打印创建新的 PrintDocument 并打印
                for (int copy = 0; copy < copies; copy++)
                {
                    Logger.LogInfo($"打印第 {copy + 1}/{copies} 份");

                    using (var printDocument = new PrintDocument())
                    {
                        printDocument.PrinterSettings.PrinterName = printerName;
                        // 每个 PrintDocument 只打印 1 份
                        printDocument.PrinterSettings.Copies = 1;
                    
                        if (duplex)
                        {
                            printDocument.PrinterSettings.Duplex = Duplex.Vertical;
                        }
                        else
                        {
                            printDocument.PrinterSettings.Duplex = Duplex.Simplex;
                        }
                        
                        // Both indexes are declared inside the copy loop, so each copy's handler
                        // starts from the first character of the first line.
                        int currentLineIndex = 0;
                        // Where the current line goes on when a page filled in the middle of it.
                        int currentCharIndex = 0;
                        using var font = new Font("Courier New", 10);
                        // Called without a Graphics, GetHeight gives the line spacing used for
                        // every row, wrapped rows included.
                        float lineHeight = font.GetHeight();
                        // Measured in the same units as PageBounds, which are hundredths of an
                        // inch under PrintDocument's default page unit, so 50 leaves half an inch
                        // on each side.
                        float margin = 50;
                        
                        printDocument.PrintPage += (sender, e) =>
                        {
                            var graphics = e.Graphics;
                            var pageBounds = e.PageBounds;
                            var printableArea = new RectangleF(
                                margin, 
                                margin, 
                                pageBounds.Width - 2 * margin, 
                                pageBounds.Height - 2 * margin
                            );
                            
                            float y = printableArea.Top;
                            // The number of rows that fit in the printable height, truncated. For
                            // example, a printable height of 1000 with a line height of 16 gives
                            // 62 rows.
                            int linesPerPage = (int)(printableArea.Height / lineHeight);
                            int linesOnThisPage = 0;
                            
                            while (currentLineIndex < lines.Length && linesOnThisPage < linesPerPage)
                            {
                                // Each line is measured whole, even one resumed part way through
                                // from an earlier page, so a line that needed wrapping goes on
                                // wrapping from currentCharIndex.
                                var line = lines[currentLineIndex];
                                
                                // 如果行太长，需要换行
                                if (graphics.MeasureString(line, font).Width > printableArea.Width)
                                {
                                    // 简单处理：按固定字符数拆分超长行（字符宽按 0.6 倍字号的磅值，换算为 1/100 英寸）
                                    var maxChars = (int)(printableArea.Width / (font.Size * 0.6f * 100 / 72));
                                    while (currentCharIndex < line.Length)
                                    {
                                        // On an 850-wide page, the printable width is 750 and a
                                        // character is estimated at 10 × 0.6 × 100 / 72 ≈ 8.33, so
                                        // maxChars is 90. A 200-character line then prints as rows
                                        // of 90, 90 and 20.
                                        int chunkSize = Math.Min(maxChars, line.Length - currentCharIndex);
                                        var chunk = line.Substring(currentCharIndex, chunkSize);
                                        graphics.DrawString(chunk, font, Brushes.Black, printableArea.Left, y);
                                        y += lineHeight;
                                        linesOnThisPage++;
                                        currentCharIndex += chunkSize;
                                        // Stops filling once the page's row budget is used.
                                        if (linesOnThisPage >= linesPerPage) break;
                                    }

                                    // The page filled in the middle of this line: the next page
                                    // goes on with the rest of it.
                                    if (currentCharIndex < line.Length) break;
                                    // The whole line was drawn, so the next line starts at its
                                    // first character.
                                    currentCharIndex = 0;
                                }
                                else
                                {
                                    graphics.DrawString(line, font, Brushes.Black, printableArea.Left, y);
                                    y += lineHeight;
                                    linesOnThisPage++;
                                }
                                
                                // Reached only when the current line is finished, so a line cut at
                                // the end of a page keeps this index for the next page.
                                currentLineIndex++;
                            }
                            
                            // PrintDocument keeps calling the handler until every line is drawn.
                            // An empty file still prints one blank page, because splitting an
                            // empty string gives one empty line.
                            e.HasMorePages = currentLineIndex < lines.Length;
                        };
                        
                        // Print runs the handler page by page and returns once this copy's pages
                        // are done.
                        printDocument.Print();
                        Logger.LogInfo($"TXT 文件第 {copy + 1} 份打印完成");

                        // 重置行索引，为下一份准备
                        currentLineIndex = 0;
                    }
                    
                    // 多份之间等待
                    if (copy < copies - 1)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }
                
                Logger.LogInfo("PrintTxtAsync 完成");
            }
            catch (Exception ex)
            {
                Logger.LogException("PrintTxtAsync", ex);
                throw new Exception($"TXT printing failed: {ex.Message}", ex);
            }
        });
    }

    /// <summary>
    /// Prints an image file as a single page per copy, scaled to fit the page bounds with its
    /// aspect ratio kept, and centred. The image is loaded once and shared by every copy's
    /// PrintPage handler. GDI+ keeps the file open until the image is disposed at the end. Failures
    /// are rethrown with the original as the inner exception.
    /// </summary>
    private async Task PrintImageAsync(string filePath, string printerName, int copies, bool duplex)
    {
        Logger.LogInfo($"PrintImageAsync 开始: {Path.GetFileName(filePath)}");
        Logger.LogState("PrintImageAsync", "文件路径", filePath);
        Logger.LogState("PrintImageAsync", "打印机", printerName);
        Logger.LogState("PrintImageAsync", "份数", copies);
        Logger.LogState("PrintImageAsync", "双面打印", duplex);
        
        await Task.Run(() =>
        {
            try
            {
                using (var image = System.Drawing.Image.FromFile(filePath))
                {
                    for (int copy = 0; copy < copies; copy++)
                    {
                        Logger.LogInfo($"打印第 {copy + 1}/{copies} 份");

                        using (var printDocument = new System.Drawing.Printing.PrintDocument())
                        {
                            printDocument.PrinterSettings.PrinterName = printerName;
                            // 每次只打印 1 份，因为我们要循环多次
                            printDocument.PrinterSettings.Copies = 1;
                        
                            if (duplex)
                            {
                                printDocument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Vertical;
                            }
                            else
                            {
                                printDocument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Simplex;
                            }
                            
                            printDocument.PrintPage += (sender, e) =>
                            {
                            var graphics = e.Graphics;
                            var pageBounds = e.PageBounds;
                            var imageSize = image.Size;
                            
                            // 计算缩放比例以适应页面
                            var scaleX = (float)pageBounds.Width / imageSize.Width;
                            var scaleY = (float)pageBounds.Height / imageSize.Height;
                            // The smaller ratio fits both sides. A 1000 by 500 image on 850 by
                            // 1100 bounds gives ratios of 0.85 and 2.2, so it prints at 850 by
                            // 425.
                            var scale = Math.Min(scaleX, scaleY);
                            
                            var scaledWidth = (int)(imageSize.Width * scale);
                            var scaledHeight = (int)(imageSize.Height * scale);
                            // Integer offsets centre the image. In that example, x is 0 and y is
                            // (1100 - 425) / 2 = 337.
                            var x = (pageBounds.Width - scaledWidth) / 2;
                            var y = (pageBounds.Height - scaledHeight) / 2;
                            
                            graphics.DrawImage(image, x, y, scaledWidth, scaledHeight);
                            // Every copy is exactly one page.
                            e.HasMorePages = false;
                                };
                            
                            printDocument.Print();
                            Logger.LogInfo("图片打印完成");
                        }
                    }
                }
                
                Logger.LogInfo("PrintImageAsync 完成");
            }
            catch (Exception ex)
            {
                Logger.LogException("PrintImageAsync", ex);
                throw new Exception($"Image printing failed: {ex.Message}", ex);
            }
        });
    }

    /// <summary>
    /// Requests cancellation of the current queue run. The queue checks only before starting each
    /// job, so the job in progress finishes first. When no run is active the source is null and the
    /// call does nothing.
    /// </summary>
    public void StopPrinting()
    {
        Logger.LogInfo("用户请求停止打印");
        Logger.LogState("PrintService", "StopPrinting 调用", true);
        _cancellationTokenSource?.Cancel();
        Logger.LogState("PrintService", "取消令牌已设置", true);
    }

    /// <summary>
    /// Reports _isPrinting, which is true from the start of a run until its finally block.
    /// </summary>
    public bool IsPrinting => _isPrinting;
}
