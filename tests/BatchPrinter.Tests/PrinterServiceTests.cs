/*
 * Expects exactly one printer named PDF, marked as default, whose status comes from
 * GetPrinterStatus's not-found path and so reads "Unknown".
 */
using BatchPrinter.Services;
using Xunit;

namespace BatchPrinter.Tests;

public class PrinterServiceTests
{
    [Fact]
    public async Task ListsTheStandInPrinterAsDefault()
    {
        var printers = await new PrinterService().GetPrintersAsync();

        var pdf = Assert.Single(printers, p => p.Name == "PDF");
        Assert.True(pdf.IsDefault);
        // WMI, which GetPrinterStatus reads, is absent here.
        Assert.Equal("Unknown", pdf.Status);
    }
}
