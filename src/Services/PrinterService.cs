/*
 * Lists the installed printers with a default flag and a status text, and tests whether a named
 * printer is ready. Both methods run on a background thread and rely on GetPrinterStatus for the
 * status.
 */
using BatchPrinter.Models;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Management;
using System.Threading.Tasks;

namespace BatchPrinter.Services
{
    /// <summary>
    /// 打印机服务
    /// </summary>
    public partial class PrinterService
    {
        /// <summary>
        /// 获取系统安装的打印机列表
        /// </summary>
        public async Task<List<PrinterInfo>> GetPrintersAsync()
        {
            // Task.Run keeps printer queries off the caller's thread. An exception while listing
            // returns the printers gathered so far, possibly none.
            return await Task.Run(() =>
            {
                var printers = new List<PrinterInfo>();

                try
                {
                    // 获取所有安装的打印机
                    foreach (string printerName in PrinterSettings.InstalledPrinters)
                    {
                        // A newly constructed PrinterSettings reports the system default printer,
                        // and one is created for each printer in the loop.
                        var printerInfo = new PrinterInfo
                        {
                            Name = printerName,
                            IsDefault = printerName == new PrinterSettings().PrinterName
                        };

                        // 获取打印机状态
                        try
                        {
                            // A failed status lookup marks only that printer as Unknown instead of
                            // dropping it from the list.
                            printerInfo.Status = GetPrinterStatus(printerName);
                        }
                        catch
                        {
                            printerInfo.Status = "Unknown";
                        }

                        printers.Add(printerInfo);
                    }
                }
                catch (Exception ex)
                {
                    // 记录日志，但不抛出异常
                    System.Diagnostics.Debug.WriteLine($"获取打印机列表失败: {ex.Message}");
                }

                return printers;
            });
        }

        /// <summary>
        /// 检查打印机是否就绪
        /// 状态为空闲、打印中或等待时认为已就绪
        /// </summary>
        public async Task<bool> IsPrinterReadyAsync(string printerName)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var status = GetPrinterStatus(printerName);
                    // Ready means the status text is exactly one of the three labels for idle,
                    // printing or waiting. Any other text, or an exception, yields false.
                    return status == "空闲" || status == "打印中" || status == "等待";
                }
                catch
                {
                    return false;
                }
            });
        }
    }
}
