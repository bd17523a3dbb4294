using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using BatchPrinter.Models;
using BatchPrinter.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatchPrinter.Tests;

/// <summary>
/// Prints through PrintService to the stand-in printer "PDF" (stubs/printer.sh), as
/// MainWindow.StartPrint_Click does, and reads back the PDFs that cups-pdf writes.
/// </summary>
public class PrintServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("batchprinter-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static async Task<PrinterInfo> PdfPrinterAsync() =>
        (await new PrinterService().GetPrintersAsync()).Single(p => p.Name == "PDF");

    private static PrintJob Job(string path) =>
        new PrintJob { FileName = Path.GetFileName(path), FilePath = path, Status = PrintJobStatus.Pending };

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task PrintsTxtImageAndPdfInOrder()
    {
        var lines = Enumerable.Range(1, 100).Select(i => $"line {i:D3} of the text").ToList();
        var txt = Write("pages.txt", string.Join("\n", lines));

        var png = Path.Combine(_folder, "picture.png");
        using (var bitmap = new Bitmap(300, 200))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.FillEllipse(Brushes.Blue, 50, 50, 200, 100);
            bitmap.Save(png, ImageFormat.Png);
        }

        var pdf = Write("two-pages.pdf", TwoPagePdf());

        var jobs = new List<PrintJob> { Job(txt), Job(png), Job(pdf) };
        var before = PrintOutput.Existing();

        await new PrintService().PrintQueueAsync(jobs, await PdfPrinterAsync());

        Assert.All(jobs, job => Assert.Equal(PrintJobStatus.Completed, job.Status));
        var printed = PrintOutput.WaitForNew(before, 3);
        Assert.Equal(3, printed.Count);
        Assert.Equal(2, PrintOutput.Pages(printed[0]));
        Assert.StartsWith(lines[0], PrintOutput.PageText(printed[0], 1));
        Assert.Contains(lines[^1], PrintOutput.PageText(printed[0], 2));
        Assert.Equal(1, PrintOutput.Pages(printed[1]));
        Assert.Equal(2, PrintOutput.Pages(printed[2]));
    }

    /// <summary>
    /// A minimal PDF of two blank Letter pages, with a correct cross-reference table.
    /// </summary>
    private static string TwoPagePdf()
    {
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToString();
    }
}
