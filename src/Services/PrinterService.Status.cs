/*
 * Looks up one printer's extended status through WMI and turns it into a Chinese label for
 * display. It fetches every Win32_Printer entry and compares names in code, ignoring case, so the
 * first match decides. A printer absent from WMI yields the English "Unknown" rather than a label.
 */
using System;
using System.Management;

namespace BatchPrinter.Services
{
    public partial class PrinterService
    {
        /// <summary>
        /// 通过 WMI 读取打印机状态（Win32_Printer.ExtendedPrinterStatus）
        /// WMI 中找不到该打印机时返回 "Unknown"
        /// </summary>
        private string GetPrinterStatus(string printerName)
        {
            // The name is matched in code, so no printer name is spliced into the WQL text.
            using var searcher = new ManagementObjectSearcher("SELECT Name, ExtendedPrinterStatus FROM Win32_Printer");
            using var printers = searcher.Get();
            foreach (ManagementObject printer in printers)
            {
                // Each enumerated object is disposed, including those skipped by continue and the
                // match left by the early return.
                using (printer)
                {
                    if (!string.Equals(printer["Name"]?.ToString(), printerName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A missing status becomes 2, which has no arm, so it reads "未知"; any value
                    // other than 1 or 3 to 18 lands there too.
                    return Convert.ToInt32(printer["ExtendedPrinterStatus"] ?? 2) switch
                    {
                        1 => "其他",
                        3 => "空闲",
                        4 => "打印中",
                        5 => "预热",
                        6 => "已停止",
                        7 => "脱机",
                        8 => "暂停",
                        9 => "错误",
                        10 => "忙碌",
                        11 => "不可用",
                        12 => "等待",
                        13 => "处理中",
                        14 => "初始化",
                        15 => "节能",
                        16 => "待删除",
                        17 => "读写中",
                        18 => "手动送纸",
                        _ => "未知"
                    };
                }
            }

            return "Unknown";
        }
    }
}
